/*
 * Runs each OSRIUtils job against the in-memory StorageMachine and a temporary system drive
 * folder. xUnit makes a new instance for every test: the constructor resets the machine, points
 * SystemDrive into a fresh folder and sets up manifest signing, and Dispose resets the machine
 * again, restores each environment variable changed through Set and deletes the folder. Manifests
 * are signed into that folder by Signed. The jobs under test are manifest parsing and signature
 * checks, fixed partition sizes, disk choice, partition recreation (reached by reflection), USB
 * shrinking, system info, Wi-Fi profile decryption, the audit status store and MSI zip extraction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DorviNorWinRE;
using Ionic.Zip;
using Microsoft.WMI.Storage;
using Newtonsoft.Json;
using OSRIUtils;
using utilities;
using Xunit;

namespace OSRIUtilsTests
{
    /// <summary>The jobs of OSRIUtils, each on a fresh stand-in machine and system drive folder.</summary>
    public class OSRIUtilsTests : IDisposable
    {
        /// <summary>
        /// GiB is computed from MiB, so both stay ulong and GiB is exactly 1024 MiB.
        /// </summary>
        const ulong MiB = 1024UL * 1024, GiB = 1024 * MiB;
        /// <summary>
        /// The GPT partition type GUIDs for basic data and for the Windows recovery environment.
        /// </summary>
        const string BasicData = "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7", Recovery = "DE94BBA4-06D1-4D40-A16A-BFD50179D6AC";

        // Three layouts; the default one has a SHRINK row before its last EXPAND row.
        const string Layouts = @"<disklayouts>
  <disklayout default=""false"" condition=""WIN10S"" mode=""IRST""><partition Index=""1"" type=""SYSTEM"" label=""ESP"" FSType=""FAT32"" kind=""CALCULATE""/></disklayout>
  <disklayout default=""true"" condition=""None"" mode=""Normal"">
    <partition Index=""1"" type=""SYSTEM"" label=""ESP"" FSType=""FAT32"" kind=""CALCULATE""/>
    <partition Index=""2"" type=""RESERVED"" label=""MSR"" FSType=""RAW"" kind=""CALCULATE"" size=""16MB""/>
    <partition Index=""3"" type=""PRIMARY"" label=""OS"" FSType=""NTFS"" kind=""EXPAND"" weight=""50%""/>
    <partition kind=""SHRINK"" size=""1G"" FSType=""RAW""/>
    <partition Index=""4"" type=""RECOVERY"" label=""WINRETOOLS"" FSType=""NTFS"" kind=""CALCULATE""/>
    <partition Index=""5"" type=""PRIMARY"" label=""DATA"" FSType=""NTFS"" kind=""EXPAND""/>
  </disklayout>
  <disklayout default=""false"" condition=""APJ"" mode=""Normal"">
    <partition Index=""1"" type=""PRIMARY"" label=""Tools"" GUID=""{11111111-2222-3333-4444-555555555555}"" FSType=""NTFS"" kind=""EXPAND""/>
    <partition Index=""2"" type=""RECOVERY"" label=""Image"" FSType=""NTFS"" kind=""CALCULATE""/>
  </disklayout>
</disklayouts>";

        /// <summary>
        /// Unique per test instance and deleted with all its contents in Dispose.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "osri-tests-" + Guid.NewGuid().ToString("N"));
        readonly Dictionary<string, string> savedSettings = new Dictionary<string, string>();

        public OSRIUtilsTests()
        {
            Directory.CreateDirectory(folder);
            StorageMachine.Reset();
            // SystemDrive ends with a separator; the audit status file is later looked for under
            // its "sys" folder.
            Set("SystemDrive", Path.Combine(folder, "sys") + Path.DirectorySeparatorChar);
            Directory.CreateDirectory(Environment.GetEnvironmentVariable("SystemDrive"));
            // Recording the trusted-certificate setting through Set before TrustTestCertificate
            // runs means Dispose restores the value it had before the test, whatever the trust
            // step does to it.
            Set(UpdateChecker.TrustedCertificateSetting, null);
            TestSigning.TrustTestCertificate();
        }

        public void Dispose()
        {
            StorageMachine.Reset();
            foreach (var setting in savedSettings) Environment.SetEnvironmentVariable(setting.Key, setting.Value);
            Directory.Delete(folder, true);
        }

        void Set(string name, string value)
        {
            // Only the first call per name records the old value, so repeated calls in one test
            // still restore the pre-test value; a null value removes the variable.
            if (!savedSettings.ContainsKey(name)) savedSettings[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }

        string Signed(string content)
        {
            // A fresh file name each time, so a test can sign several manifests side by side.
            string file = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".xml");
            TestSigning.SignManifest(content, file);
            return file;
        }

        static StorageMachine.MachinePartition AddPartition(StorageMachine.MachineDisk disk, ulong size, string gptType, string fileSystem = null, string label = null, char letter = '\0')
        {
            StorageMachine.MachinePartition partition = StorageMachine.AddPartition(disk.Number, size, gptType);
            // The partition is formatted only when a file system is given and gets a letter only
            // when one other than '\0' is given.
            if (fileSystem != null) StorageMachine.Format(partition, fileSystem, label);
            if (letter != '\0') StorageMachine.AssignLetter(partition, letter);
            return partition;
        }

        [Fact]
        public void ManifestParseFiltersLayoutsAndFillsGuidsFromLabels()
        {
            string file = Signed(Layouts);
            // A manifest freshly signed with the trusted test certificate passes the signature
            // check.
            Assert.True(UpdateChecker.verifyManifest(file));
            PartitionManifestParser parser = new PartitionManifestParser();

            Assert.True(parser.Parse(file));
            // With no condition or mode given, all three layouts are kept in file order.
            Assert.Equal(new[] { false, true, false }, parser.DisklayoutsData.DisklayoutList.Select(l => l.IsDefault));
            List<PartitionSchema> normal = parser.DisklayoutsData.DisklayoutList[1].PartionList;
            // Rows without a GUID are given the standard type GUIDs (EFI system, Microsoft
            // reserved, basic data, recovery), while the SHRINK row gets none; sizes are kept as
            // the strings written.
            Assert.Equal(new[] { "C12A7328-F81F-11D2-BA4B-00A0C93EC93B", "E3C9E316-0B5C-4DB8-817D-F92DF00215AE", BasicData, null, Recovery, BasicData },
                normal.Select(p => p.GUID));
            Assert.Equal(new[] { null, "16MB", null, "1G", null, null }, normal.Select(p => p.Size));

            // A condition keeps only the matching layout, here APJ, whose explicit GUID keeps its
            // braces.
            Assert.True(parser.Parse(file, SchemaCondition.APJ));
            Disklayout apj = Assert.Single(parser.DisklayoutsData.DisklayoutList);
            Assert.Equal(new[] { "{11111111-2222-3333-4444-555555555555}", Recovery }, apj.PartionList.Select(p => p.GUID));
            // IRST mode picks the WIN10S layout even with condition None.
            Assert.True(parser.Parse(file, SchemaCondition.None, SchemaMode.IRST));
            Assert.Equal("WIN10S", Assert.Single(parser.DisklayoutsData.DisklayoutList).Condition);
        }

        [Fact]
        public void ManifestParseRefusesBrokenAndUnsignedManifests()
        {
            PartitionManifestParser parser = new PartitionManifestParser();
            Assert.False(parser.Parse(Path.Combine(folder, "missing.xml")));
            // default must be "true" or "false"; "1" makes the whole parse fail.
            Assert.False(parser.Parse(Signed(Layouts.Replace("default=\"true\"", "default=\"1\""))));
            string notXml = Path.Combine(folder, "not.xml");
            File.WriteAllText(notXml, "<Signature><Object>");
            Assert.False(parser.Parse(notXml));

            // The signature is checked in release builds only.
            string tampered = Signed(Layouts);
            // Changing one weight after signing breaks the signature.
            File.WriteAllText(tampered, File.ReadAllText(tampered).Replace("50%", "90%"));
            Assert.False(UpdateChecker.verifyManifest(tampered));
            // Outside release builds the failed signature is not checked, so the parse still
            // succeeds.
            Assert.Equal(!Utils.IsReleaseBuild(), parser.Parse(tampered));
            Set(UpdateChecker.TrustedCertificateSetting, null);
            // With the trusted-certificate setting cleared, even a correctly signed manifest is
            // accepted only outside release builds.
            Assert.Equal(!Utils.IsReleaseBuild(), parser.Parse(Signed(Layouts)));
        }

        [Fact]
        public void FixedPartitionSizesMatchLabelsIgnoringCase()
        {
            PartitionCalculatingSettingReader reader = new PartitionCalculatingSettingReader();
            long size;
            // Labels match ignoring case: "esp" finds the ESP size of 500 MiB.
            Assert.True(reader.MatchPartitionSize("esp", out size));
            Assert.Equal(500L * 1024 * 1024, size);
            Assert.True(reader.MatchPartitionSize("WINRETOOLS", out size));
            Assert.Equal(459L * 1024 * 1024, size);
            Assert.True(reader.MatchPartitionSize("Image", out size));
            Assert.Equal(10L * 1024 * 1024 * 1024, size);
            // Labels without a fixed size, and the empty label, return false with size 0.
            Assert.False(reader.MatchPartitionSize("OS", out size));
            Assert.False(reader.MatchPartitionSize("", out size));
            Assert.Equal(0, size);
        }

        [Fact]
        public void DiskChoiceKeepsLargeInternalWindowsDisksAndRecommendsTheBlankOne()
        {
            StorageMachine.MachineDisk small = StorageMachine.AddDisk(40 * GiB);
            AddPartition(small, 100 * MiB, StorageMachine.EspGuid, "FAT32", "ESP");
            StorageMachine.MachineDisk used = StorageMachine.AddDisk(100 * GiB);
            AddPartition(used, 100 * MiB, StorageMachine.EspGuid, "FAT32", "ESP");
            AddPartition(used, 16 * MiB, StorageMachine.MsrGuid);
            // Formatted as the C: drive, with 20 GiB reported free.
            AddPartition(used, 0, StorageMachine.BasicDataGuid, "NTFS", "OS", 'C').SizeRemaining = 20 * GiB;
            StorageMachine.AddDisk(200 * GiB, isInternal: false);
            StorageMachine.MachineDisk blank = StorageMachine.AddDisk(120 * GiB);
            AddPartition(blank, 0, StorageMachine.EspGuid, "FAT32", "ESP");
            StorageMachine.MachineDisk msrOnly = StorageMachine.AddDisk(60 * GiB);
            AddPartition(msrOnly, 16 * MiB, StorageMachine.MsrGuid);
            AddPartition(msrOnly, 0, StorageMachine.BasicDataGuid, "NTFS", "Data");
            StorageMachine.AddDisk(500 * GiB);

            int recommended;
            // recommended is an index into the returned list, not a disk number.
            List<OSRIDiskItem> disks = OSRIDiskDetector.GetValidDisks(out recommended);

            // Only three of the six disks come back: the 40 GiB disk, the external disk and the
            // 500 GiB disk with no partitions are all left out.
            Assert.Equal(new uint[] { used.Number, blank.Number, msrOnly.Number }, disks.Select(d => d.Number));
            // The disk holding only an ESP, at index 1, is the recommended one, and only its
            // IsRecommended flag is set.
            Assert.Equal(1, recommended);
            Assert.Equal(new[] { false, true, false }, disks.Select(d => d.IsRecommended));
        }

        [Fact]
        public void PartitionsAreCreatedOnTheChosenDiskFromTheManifest()
        {
            StorageMachine.MachineDisk other = StorageMachine.AddDisk(64 * GiB);
            AddPartition(other, 0, StorageMachine.BasicDataGuid, "NTFS", "Backup", 'D');
            StorageMachine.MachineDisk target = StorageMachine.AddDisk(200 * GiB);
            AddPartition(target, 0, StorageMachine.BasicDataGuid, "NTFS", "Old");
            OSRIDiskDetector.ChooseDisk((int)target.Number);
            PartitionManifestParser parser = new PartitionManifestParser();
            // A size may have a fraction and a space before its unit.
            Assert.True(parser.Parse(Signed(Layouts.Replace("\"16MB\"", "\"16.0 MB\""))));
            // CreatePartitions runs this on the default layout once it has found the manifest by the running
            // program's drive, which a test host has not (it has no entry assembly).
            object[] args = { parser.DisklayoutsData.DisklayoutList.Single(l => l.IsDefault).PartionList, null };
            // RecreatePartitions is private; Invoke writes its out argument back into args[1],
            // where the letter map is read below.
            MethodInfo recreate = typeof(OSRIPartitionWrapper).GetMethod("RecreatePartitions", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.True((bool)recreate.Invoke(new OSRIPartitionWrapper(), args));

            // Five partitions replace the old one, the SHRINK row making no partition of its own;
            // the MSR has neither label nor file system.
            Assert.Equal(new[] { "ESP", null, "OS", "WINRETOOLS", "DATA" }, target.Partitions.Select(p => p.Label));
            Assert.Equal(new[] { "FAT32", null, "NTFS", "NTFS", "NTFS" }, target.Partitions.Select(p => p.FileSystem));
            // Fixed sizes come from the label table: ESP 500 MiB, MSR 16 MiB from the manifest,
            // WINRETOOLS 459 MiB, 975 MiB in all.
            Assert.Equal(new[] { 500 * MiB, 16 * MiB, 459 * MiB }, new[] { 0, 1, 3 }.Select(i => target.Partitions[i].Size));
            // The EXPAND rows share what the fixed rows and the SHRINK row leave; then the OS partition gives up
            // the SHRINK row's size, left unallocated.
            ulong rest = 200 * GiB - 975 * MiB - GiB;
            Assert.InRange(target.Partitions[2].Size, rest / 2 - GiB - MiB, rest / 2 - GiB + MiB);
            // Exactly the SHRINK row's 1 GiB is left unallocated.
            Assert.Equal(GiB, target.Size - target.AllocatedSize);
            // Letters go to ESP, OS and WINRETOOLS; D stays on the other disk and is skipped.
            Assert.Equal(new[] { 'C', '\0', 'E', 'F', '\0' }, target.Partitions.Select(p => p.DriveLetter));
            Assert.Equal(new Dictionary<PartitionType, string> { { PartitionType.ESP, "C" }, { PartitionType.MainOS, "E" }, { PartitionType.WRE, "F" } },
                (Dictionary<PartitionType, string>)args[1]);
            Assert.Equal('D', other.Partitions.Single().DriveLetter);

            // A disk smaller than the layout's fixed sizes is refused before anything on it is deleted.
            StorageMachine.MachineDisk small = StorageMachine.AddDisk(GiB);
            AddPartition(small, 0, StorageMachine.BasicDataGuid, "NTFS", "Old");
            OSRIDiskDetector.ChooseDisk((int)small.Number);
            Assert.True(parser.Parse(Signed(Layouts)));
            // A 1 GiB disk cannot hold the fixed sizes, so the call returns false and the old
            // partition is still there.
            Assert.False((bool)recreate.Invoke(new OSRIPartitionWrapper(), new object[] { parser.DisklayoutsData.DisklayoutList.Single(l => l.IsDefault).PartionList, null }));
            Assert.Equal("Old", small.Partitions.Single().Label);
        }

        [Fact]
        public void UsbStickIsShrunkForAnNtfsMediaPartition()
        {
            AddPartition(StorageMachine.AddDisk(64 * GiB), 0, StorageMachine.BasicDataGuid, "NTFS", "OS", 'C');
            StorageMachine.MachineDisk stick = StorageMachine.AddDisk(16 * GiB, isInternal: false);
            AddPartition(stick, 0, StorageMachine.BasicDataGuid, "FAT32", "BOOT", 'G');
            OSRIPartitionWrapper wrapper = new OSRIPartitionWrapper();
            ulong unallocated;
            // The stick's one FAT32 partition fills it, so it has no unallocated space.
            MSFT_DISK disk = wrapper.getUnallocatedSize((int)stick.Number, out unallocated);
            Assert.Equal(0UL, unallocated);

            Assert.Equal(USB_FAIL_NTFS.No_Error, wrapper.ShrinkAndCreatePartition("G:\\", disk));

            // The 16 GiB stick ends as a 2 GiB FAT32 partition followed by a 14 GiB NTFS partition
            // labelled Media.
            Assert.Equal(new[] { 2 * GiB, 14 * GiB }, stick.Partitions.Select(p => p.Size));
            Assert.Equal("NTFS", stick.Partitions[1].FileSystem);
            Assert.Equal("Media", stick.Partitions[1].Label);
            // A second call on the stick that has already been split is refused with
            // Size_Not_Supported.
            Assert.Equal(USB_FAIL_NTFS.Size_Not_Supported, wrapper.ShrinkAndCreatePartition("G:\\", disk));
        }

        [Fact]
        public void SystemInfoIsReadFromTheBootMedia()
        {
            string source = Path.Combine(folder, "winre", "Source");
            Set("STUB_WINRE_PARTITIONS", Path.Combine(folder, "winre"));
            // With no systeminfo.xml under the folder yet, the parser returns null.
            Assert.Null(OSRISysInfoManifestParser.Instance.GetOSRISystemInfo());
            string file = Path.Combine(source, @"OSRI\Config\systeminfo.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "<systeminfo><BiosID>0A1B</BiosID><ServiceTag>ABC1234</ServiceTag><Make>Maker</Make><Model>Model 15</Model>"
                + "<CreationTime>2024-01-02</CreationTime></systeminfo>");

            OSRISysInfo info = OSRISysInfoManifestParser.Instance.GetOSRISystemInfo();

            // Elements missing from the XML, here ImageUrl, come back as null; CreationTime stays
            // the string written.
            Assert.Equal(new[] { "0A1B", "ABC1234", "Maker", "Model 15", null, "2024-01-02" },
                new[] { info.BiosID, info.ServiceTag, info.Make, info.Model, info.ImageUrl, info.CreationTime });
        }

        [Fact]
        public void WifiJsonIsDecryptedWithTheServiceTagIntoAWlanProfile()
        {
            string profile = @"<?xml version=""1.0""?><WLANProfile xmlns=""http://www.microsoft.com/networking/WLAN/profile/v1""><name>Home</name>"
                + "<SSIDConfig><SSID><hex>486F6D65</hex><name>Home</name></SSID></SSIDConfig><connectionType>ESS</connectionType><connectionMode>auto</connectionMode>"
                + "<MSM><security><authEncryption><authentication>WPA2PSK</authentication><encryption>AES</encryption><useOneX>false</useOneX></authEncryption>"
                + "<sharedKey><keyType>passPhrase</keyType><protected>false</protected><keyMaterial>secret-pass</keyMaterial></sharedKey></security></MSM></WLANProfile>";
            SecureCipher cipher = new SecureCipher();
            // All three seeds are the service tag, as GenDecryptedWifiProfile expects when it is
            // handed that tag.
            cipher.SetCryptoSeeds("ABC1234", "ABC1234", "ABC1234");
            string json = Path.Combine(folder, "wifi.json");
            // The encrypted, Base64-encoded profile sits in the JSON's Data property.
            File.WriteAllText(json, JsonConvert.SerializeObject(new { Data = cipher.EncryptAndEncodeAsBase64(profile) }));
            string xml;

            // Another service tag gives other seeds, so decryption fails and false is returned.
            Assert.False(OSRIWifiUtil.Instance.GenDecryptedWifiProfile(json, out xml, "OTHER99"));
            Assert.True(OSRIWifiUtil.Instance.GenDecryptedWifiProfile(json, out xml, "ABC1234"));
            OSRIWifiUtil.WLANProfile wlan = OSRIWifiUtil.Instance.GenWlanProfileFromXml(xml);

            Assert.Equal(new[] { "Home", "Home", "auto", "WPA2PSK", "AES", "secret-pass" }, new[] { wlan.Name, wlan.SSIDConfig.SSID.Name, wlan.ConnectionMode,
                wlan.MSM.Security.AuthEncryption.Authentication, wlan.MSM.Security.AuthEncryption.Encryption, wlan.MSM.Security.SharedKey.KeyMaterial });
            // A profile with no child elements parses to a null Name rather than failing.
            Assert.Null(OSRIWifiUtil.Instance.GenWlanProfileFromXml("<WLANProfile/>").Name);
        }

        [Fact]
        public void AuditStatusStoreRecordsEachInstallerResult()
        {
            AuditInstallerAdadpter adapter = new AuditInstallerAdadpter();
            int index;
            bool result;
            string error;
            // Before any update, the status reads as Succeed with index 0.
            Assert.Equal(AuditInstllationStatus.Succeed, AuditInstallerAdadpter.GetCurrentStatusIndex(out index, out error));
            Assert.Equal(0, index);

            Assert.True(adapter.UpdateInstallationStatus(0, true, out error));
            Assert.True(adapter.UpdateInstallationStatus(1, false, out error));

            Assert.Equal(AuditInstllationStatus.Succeed, AuditInstallerAdadpter.GetCurrentStatusIndex(out index, out error));
            // After entries 0 and 1 the current index is 2, and each entry returns the result it
            // was given.
            Assert.Equal(2, index);
            Assert.Equal(AuditInstllationStatus.Succeed, AuditInstallerAdadpter.GetInstallationResult(0, out result, out error));
            Assert.True(result);
            Assert.Equal(AuditInstllationStatus.Succeed, AuditInstallerAdadpter.GetInstallationResult(1, out result, out error));
            Assert.False(result);
            // Index 2 has no entry, so the lookup fails with a non-empty error.
            Assert.Equal(AuditInstllationStatus.Failed, AuditInstallerAdadpter.GetInstallationResult(2, out result, out error));
            Assert.NotEmpty(error);
            // The store lives under the system drive folder the constructor set up.
            string statusFile = Path.Combine(folder, "sys", @"torritix\audit", "status.json");
            Assert.True(File.Exists(statusFile));

            // A malformed file fails the update and leaves the lock free for other threads and processes.
            File.WriteAllText(statusFile, "{");
            // A malformed status file makes the update throw.
            Assert.ThrowsAny<Exception>(() => adapter.UpdateInstallationStatus(2, true, out error));
            // Removing the data on another thread only finishes if the throwing update gave the
            // lock back; afterwards both lookups report Unstarted.
            Thread other = new Thread(AuditInstallerAdadpter.RemoveStatusData);
            other.Start();
            other.Join();
            Assert.Equal(AuditInstllationStatus.Unstarted, AuditInstallerAdadpter.GetCurrentStatusIndex(out index, out error));
            Assert.Equal(AuditInstllationStatus.Unstarted, AuditInstallerAdadpter.GetInstallationResult(0, out result, out error));
        }

        [Fact]
        public void MsiZipIsExtractedAndItsDescriptionFollowsTheMsi()
        {
            string sa = Path.Combine(folder, "sa");
            Directory.CreateDirectory(sa);
            using (ZipFile zip = new ZipFile())
            {
                // The MSI sits in a subfolder of the zip and is extracted with that path into the
                // same folder.
                zip.AddEntry("setup/HelperToolSetup.msi", "msi");
                zip.Save(Path.Combine(sa, "HelperTool.zip"));
            }
            string description = AuditInstallerConsts.APPS_INSTALLER_Description_Dicts["HelperTool"];
            try
            {
                Assert.True(AuditUtils.ExtractMSIZipFile(sa));

                Assert.True(File.Exists(Path.Combine(sa, "setup", "HelperToolSetup.msi")));
                // After extraction, the zip's description entry is moved to the key named after
                // the MSI file without its extension.
                Assert.Equal(description, AuditInstallerConsts.APPS_INSTALLER_Description_Dicts["HelperToolSetup"]);
                Assert.False(AuditInstallerConsts.APPS_INSTALLER_Description_Dicts.ContainsKey("HelperTool"));
                // A folder that does not exist gives false.
                Assert.False(AuditUtils.ExtractMSIZipFile(Path.Combine(folder, "missing")));
            }
            finally
            {
                // The description table is static, so its original key is restored for other
                // tests.
                AuditInstallerConsts.APPS_INSTALLER_Description_Dicts.Remove("HelperToolSetup");
                AuditInstallerConsts.APPS_INSTALLER_Description_Dicts["HelperTool"] = description;
            }
        }
    }
}
