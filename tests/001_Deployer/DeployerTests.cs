/*
 * Builds a package folder under a fresh temporary root (signed backend manifests,
 * deploy_config.xml, SOS\actions.xml and payload files whose MD5s the manifests carry), then runs
 * XMLWrapper and PowerChecker on it and checks what they return. WritePackage has to run before an
 * XMLWrapper is made on that root, because the wrapper reads the files from it. The GetDeployInfo
 * helper packs the wrapper's many out parameters into arrays in a fixed order, so each test can
 * compare whole sequences at once. Each test also points STUB_POWER_SUPPLY_DIR at its own folder,
 * and Dispose puts the old value back and deletes the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Deployer;
using Microsoft.Win32;
using PrisaRix;
using utilities;
using xmlhelper;
using xmlhelper.Result;
using xmlhelper.Win;
using Xunit;

namespace DeployerTests
{
    /// <summary>
    /// The Deployer's non-WPF classes as Deploy uses them (Deploy and the windows need WPF, which Mono lacks):
    /// XMLWrapper on a download folder laid out as the plug-in writes it, and PowerChecker.
    /// The root is passed as Deploy passes it, with a trailing backslash.
    /// </summary>
    public class DeployerTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own GUID-named root and
        /// no files are shared between tests.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "deployer-" + Guid.NewGuid().ToString("N"));
        private readonly string _powerSupplies;
        /// <summary>
        /// This is read when the field is initialised, before the constructor changes the variable,
        /// so Dispose restores the value the process had before this test.
        /// </summary>
        private readonly string _oldPowerSupplies = Environment.GetEnvironmentVariable("STUB_POWER_SUPPLY_DIR");

        public DeployerTests()
        {
            _powerSupplies = Path.Combine(_root, "power_supply");
            Directory.CreateDirectory(_powerSupplies);
            // Environment variables belong to the whole process, so this setting stays in force
            // until Dispose resets it; the PowerChecker theory writes its supply files into this
            // folder, because _root/power_supply is the same path.
            Environment.SetEnvironmentVariable("STUB_POWER_SUPPLY_DIR", _powerSupplies);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("STUB_POWER_SUPPLY_DIR", _oldPowerSupplies);
            // The recursive delete removes everything that Write and WritePackage created,
            // including the power-supply folder.
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// Returns the MD5 of the file it has just written, and callers put that value into the
        /// manifest md5 elements so that the manifest and the payload agree; relPath is combined
        /// under _root, and any missing folders are created first.
        /// </summary>
        private string Write(string relPath, string text)
        {
            string path = Path.Combine(_root, relPath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return Utils.GenerateMD5FromFile(path);
        }

        /// <summary>
        /// Payload under SOS\ and windows\, deploy_config.xml, SOS\actions.xml and the signed backend manifest copies.
        /// extraCopy names a copy target that the backend manifest does not list.
        /// </summary>
        private void WritePackage(string extraCopy = null)
        {
            // Runs before either manifest below is signed.
            TestSigning.TrustTestCertificate();
            // The Windows manifest's installers ask the installed-programs list whether they are needed.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall").Close();

            // Inside WritePackage, File refers to this local function rather than System.IO.File;
            // the container attribute is left out when container is null, so File("ESP", null,
            // @"\EFI\boot.efi", md5) gives a filenode with only a partition attribute, the target
            // path, the md5 and the url "u".
            string File(string part, string container, string target, string md5) =>
                "<filenode partition=\"" + part + "\"" + (container == null ? "" : " container=\"" + container + "\"") +
                "><target_path>" + target + "</target_path><md5>" + md5 + "</md5><url>u</url></filenode>";
            // Four nodes: two plain ones (a.exe, boot.efi) and two inside containers (sos.wim,
            // winre.wim); each md5 comes from the payload that Write puts under SOS, in the
            // folders that the actions.xml source_file paths name.
            string sos = "<sos><app_version>1.2.3.4</app_version><date>20240131_0930</date>" +
                File("TorritixSupport", null, @"\apps\a.exe", Write("SOS/TorritixSupport/apps/a.exe", "a")) +
                File("TorritixSupport", "/sources/sos.wim", @"\Windows\x.dll", Write("SOS/SOSWIM/Windows/x.dll", "x")) +
                File("WINREWIM", @"recovery\windowsre\winre.wim", @"\y.sys", Write("SOS/WINREWIM/y.sys", "y")) +
                File("ESP", null, @"\EFI\boot.efi", Write("SOS/ESP/EFI/boot.efi", "e")) + "</sos>";
            TestSigning.SignManifest(sos, Path.Combine(_root, "ManifestCopy", "manifest_sos_backend.xml"));
            // The same program element goes into both the Windows backend manifest and
            // deploy_config.xml, so the two describe one installer.
            string program = "<program><DisplayName>Deployer Test Agent</DisplayName><DisplayVersion>2.0.0.1</DisplayVersion><Publisher>P</Publisher></program>";
            TestSigning.SignManifest("<windows><installer>" + program + "<filenode><target_path>setup.msi</target_path><md5>" +
                Write("windows/setup.msi", "msi") + "</md5><url>u</url></filenode></installer></windows>",
                Path.Combine(_root, "ManifestCopy", "manifest_windows_backend.xml"));

            // The estimates 30, 37 and 32 and the installer's 90 are the values the first test
            // expects in seconds; the installer's md5 is left empty here, and the backend manifest
            // holds the real one.
            Write("deploy_config.xml", "<root><sos><estimated_seconds>30</estimated_seconds><soswim_estimated_seconds>37</soswim_estimated_seconds>" +
                "<winrewim_estimated_seconds>32</winrewim_estimated_seconds><sos_base_folder>SOS\\</sos_base_folder><soswim_base_folder>SOS\\</soswim_base_folder>" +
                "<winrewim_base_folder>SOS\\</winrewim_base_folder></sos><windows_installers><installer>" + program +
                "<filenode><target_path>windows\\setup.msi</target_path><md5/><url/></filenode><priority>1</priority><arguments/>" +
                "<estimated_seconds>90</estimated_seconds><win_installer>False</win_installer></installer></windows_installers></root>");

            // An empty container marks a plain copy; a container path sends the copy into that
            // image.
            string Copy(string source, string part, string container, string target) =>
                "<copy><source_file>" + source + "</source_file><container>" + container + "</container><driverInject>false</driverInject>" +
                "<target_path partition=\"" + part + "\">" + target + "</target_path></copy>";
            // Four copies, one for each manifest node, plus an optional ESP copy aimed at
            // extraCopy, which the manifest does not list; then a registry delete on MainOS, a
            // file delete inside sos.wim and one DWORD set in sos.wim's SYSTEM\Setup.
            Write("SOS/actions.xml", "<action><copies>" +
                Copy(@"TorritixSupport\apps\a.exe", "TorritixSupport", "", @"\apps\a.exe") +
                Copy(@"SOSWIM\Windows\x.dll", "TorritixSupport", "/sources/sos.wim", @"\Windows\x.dll") +
                Copy(@"WINREWIM\y.sys", "WINREWIM", @"recovery\windowsre\winre.wim", @"\y.sys") +
                Copy(@"ESP\EFI\boot.efi", "ESP", "", @"\EFI\boot.efi") +
                (extraCopy == null ? "" : Copy(@"ESP\other.efi", "ESP", "", extraCopy)) + "</copies><deletenodes>" +
                "<deletenode><partition>MainOS</partition><container/><register>True</register><target_path>HKEY_LOCAL_MACHINE\\SOFTWARE\\K\\Val</target_path>" +
                "<newdata>1</newdata><ShouldMirror>False</ShouldMirror></deletenode>" +
                "<deletenode><partition>soswim</partition><container>/sources/sos.wim</container><register>False</register>" +
                "<target_path>\\old.dll</target_path><newdata/><ShouldMirror>False</ShouldMirror></deletenode></deletenodes>" +
                "<registryChanges><registryChange><partition>soswim</partition><container>/sources/sos.wim</container><target><hive>HKEY_LOCAL_MACHINE</hive>" +
                "<path>SYSTEM\\Setup</path><action><name>set</name><object><type/><name>X</name><kind>DWORD</kind><value>4</value><name_old/></object></action>" +
                "</target></registryChange></registryChanges></action>");
        }

        /// <summary>
        /// Out arrays in a fixed order: entries is install, sos.wim, winre.wim; containers is sos,
        /// winre; seconds is sos, soswim, winrewim, then the sum of the installers'
        /// EstimatedSeconds.
        /// </summary>
        private bool GetDeployInfo(XMLWrapper wrapper, out List<BackendFileInfo> windowsFiles, out sosinstaller.InstallEntry[][] entries,
            out Dictionary<PartitionType, List<BackendFileInfo>> partitionFiles, out List<DeleteNodeInfo> delNodes,
            out List<RegistryChangeInfo> changes, out string[] containers, out int[] seconds)
        {
            bool ret = wrapper.GetDeployInfo(out List<InstallerInfo> installers, out windowsFiles, out sosinstaller.InstallEntry[] install,
                out sosinstaller.InstallEntry[] soswim, out sosinstaller.InstallEntry[] winrewim, out partitionFiles, out delNodes, out changes,
                out string sosContainer, out string wreContainer, out int sosSeconds, out int soswimSeconds, out int winrewimSeconds);
            entries = new[] { install, soswim, winrewim };
            containers = new[] { sosContainer, wreContainer };
            // A null installer list counts as 0; with the single 90-second installer the last
            // value is 90.
            seconds = new[] { sosSeconds, soswimSeconds, winrewimSeconds, installers?.Sum(i => i.EstimatedSeconds) ?? 0 };
            return ret;
        }

        [Fact]
        public void GetDeployInfo_GivesTheInstallSosWimAndWinreWimEntriesWithTheirChanges()
        {
            WritePackage();
            var wrapper = new XMLWrapper(_root + @"\");
            Assert.True(GetDeployInfo(wrapper, out List<BackendFileInfo> windowsFiles, out sosinstaller.InstallEntry[][] entries,
                out Dictionary<PartitionType, List<BackendFileInfo>> partitionFiles, out List<DeleteNodeInfo> delNodes,
                out List<RegistryChangeInfo> changes, out string[] containers, out int[] seconds));

            // Plain copies go to sosinstaller.start, container copies to wiminstaller.StartWimUpdate, each with
            // its package file and the MD5 of the backend manifest.
            Assert.Equal(new[] { @"TorritixSupport|\apps\a.exe", @"ESP|\EFI\boot.efi" }, entries[0].Select(e => e.partition + "|" + e.dest));
            Assert.Equal(new[] { @"TorritixSupport|\Windows\x.dll" }, entries[1].Select(e => e.partition + "|" + e.dest));
            Assert.Equal(new[] { @"WINREWIM|\y.sys" }, entries[2].Select(e => e.partition + "|" + e.dest));
            Assert.All(entries.SelectMany(e => e), e => Assert.True(Utils.isFileMD5Matched(e.src, e.md5), e.src));
            Assert.Equal(new[] { "/sources/sos.wim", @"recovery\windowsre\winre.wim" }, containers);
            // The last value, 90, is the one installer's estimate summed by the helper.
            Assert.Equal(new[] { 30, 37, 32, 90 }, seconds);
            // The non-empty sos.wim list must be reported as needing an install.
            Assert.True(sosinstaller.needStartInstall(entries[1]));

            // The support partition's own list is what sosinstaller.uninstall gets: it keeps its one file.
            Assert.Equal(@"\apps\a.exe", Assert.Single(partitionFiles[PartitionType.TorritixSupport]).FileInfo.TargetPath);
            Assert.Equal(@"\Windows\x.dll", Assert.Single(partitionFiles[PartitionType.SOSWIM]).FileInfo.TargetPath);

            // The delete node written with partition MainOS comes back as PartitionType.Windows,
            // and the one written as soswim comes back as SOSWIM, in file order.
            Assert.Equal(new[] { PartitionType.Windows, PartitionType.SOSWIM }, delNodes.Select(d => d.Partition).ToArray());
            Assert.True(delNodes[0].IsRegisterKey);
            RegistryChangeInfo change = Assert.Single(changes);
            Assert.Equal(PartitionType.SOSWIM, change.Partition);
            Assert.Equal(@"SYSTEM\Setup", Assert.Single(change.TargetInfos).Path);

            // The Windows installers run only when the downloaded files match the backend MD5s.
            Assert.Equal("setup.msi", Assert.Single(windowsFiles).FileInfo.TargetPath);
            Assert.True(wrapper.AreWindowsFilesSignatureMatched(windowsFiles));
            // Rewriting the payload changes its MD5, so the same list must now fail; this shows
            // that the check reads the file again rather than trusting the list.
            File.WriteAllText(Path.Combine(_root, "windows", "setup.msi"), "changed");
            Assert.False(wrapper.AreWindowsFilesSignatureMatched(windowsFiles));
        }

        [Fact]
        public void GetDeployInfo_WithACopyTheBackendDoesNotList_FailsWithNoEntries()
        {
            // \other.efi is a copy target with no node in the backend manifest, so the whole call
            // must fail.
            WritePackage(@"\other.efi");
            Assert.False(GetDeployInfo(new XMLWrapper(_root + @"\"), out _, out sosinstaller.InstallEntry[][] entries, out _, out _, out _, out _, out _));
            // Assert.Empty would throw on null, so this also requires that all three entry arrays
            // are empty arrays rather than null.
            Assert.All(entries, Assert.Empty);
        }

        [Fact]
        public void PostponedUpdate_ReplacesTheDeployResultWithTheRetryCode()
        {
            // The old result file exists first, so the test can show that CleanDeployerResult
            // removes it.
            string result = Path.Combine(_root, "deploy_result.xml");
            Write("deploy_result.xml", "<result><installers/></result>");
            var wrapper = new XMLWrapper(_root + @"\");
            // Deploy's constructor cleans the old result, the welcome window's 2-hour choice writes the retry code.
            wrapper.CleanDeployerResult();
            Assert.False(File.Exists(result));
            // With no installer results, only the retry code goes into the new file; Parse then
            // reads it back as the code plus an empty list.
            Assert.True(wrapper.BuildDeployResult(null, InstallResultCode.RETRY_AFTER_120M.ToString()));
            Assert.True(new DeployResultWrapper().Parse(_root, out string retry, out List<InstallResultInfo> results));
            Assert.Equal("RETRY_AFTER_120M", retry);
            Assert.Empty(results);
        }

        /// <summary>
        /// Cases: mains online passes even at 10%; on battery, 50 fails and 51 passes with the
        /// support folder; at 10% the ESP folder fails but the SOSWIM folder passes; an unreadable
        /// capacity fails.
        /// </summary>
        [Theory]
        [InlineData("1", "10", "SOS/TorritixSupport", true)]
        [InlineData("0", "50", "SOS/TorritixSupport", false)]
        [InlineData("0", "51", "SOS/TorritixSupport", true)]
        [InlineData("0", "10", "SOS/ESP", false)]
        [InlineData("0", "10", "SOS/SOSWIM", true)]
        [InlineData("0", "unreadable", "SOS/ESP", false)]
        public void PowerChecker_HoldsBackSupportUpdatesOnALowBattery(string mainsOnline, string capacity, string folder, bool expected)
        {
            Write("power_supply/AC/type", "Mains");
            Write("power_supply/AC/online", mainsOnline);
            if (capacity != null)
            {
                Write("power_supply/BAT0/type", "Battery");
                Write("power_supply/BAT0/capacity", capacity);
            }
            Directory.CreateDirectory(Path.Combine(_root, folder));
            // The root is passed with the platform separator here, not with the backslash that the
            // XMLWrapper tests use.
            Assert.Equal(expected, PowerChecker.isPowerSupportUpdate(_root + Path.DirectorySeparatorChar));
        }
    }
}
