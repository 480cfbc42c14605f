/*
 * Drives the installer entry points against real files in a per-test temporary folder, checking
 * only what can finish without mounting partitions or WIM images. Each test writes source files
 * under _dir and wraps them in InstallEntry values. Each entry's MD5 is either taken from the file
 * or replaced to force a mismatch. The test then calls an installer and parses the install result
 * it wrote into _dir. The constructor makes sure ProgramW6432 is set before any MainOS copy, and
 * Dispose removes the whole folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using PrisaRix;
using utilities;
using xmlhelper;
using xmlhelper.Result;
using Xunit;
using static PrisaRix.sosinstaller;

namespace PrisaRixInstallerTests
{
    /// <summary>
    /// sosinstaller, WimScanner and wiminstaller on what runs without real partitions: partitions and
    /// WIM images can't be mounted here (no WMI volumes, no DISM), so those jobs end in their failure
    /// results. One class: the installers keep static state.
    /// </summary>
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the GUID gives each test its own folder
        /// and its own result file.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "prisarix-" + Guid.NewGuid().ToString("N"));

        public InstallerTests()
        {
            Directory.CreateDirectory(_dir);
            // MainOSPartition maps Program Files through ProgramW6432, which only 64-bit Windows sets.
            if (Environment.GetEnvironmentVariable("ProgramW6432") == null)
            {
                // The copy test reads this same variable back, so its expected target matches
                // whichever value is in effect.
                Environment.SetEnvironmentVariable("ProgramW6432", Path.Combine(Path.GetTempPath(), "prisarix-programfiles"));
            }
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private string WriteFile(string relPath, string text)
        {
            // Paths are relative to _dir; parent folders are created first and an existing file is
            // overwritten.
            string path = Path.Combine(_dir, relPath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        private InstallEntry Entry(string partition, string dest, string text, bool md5Matches = true)
        {
            // A random name under src keeps several entries in one test from overwriting each
            // other's source file.
            string src = WriteFile(Path.Combine("src", Guid.NewGuid().ToString("N")), text);
            // With md5Matches false, the expected hash is a fixed 32-character string instead of
            // the file's hash, so the entry no longer matches its source.
            return new InstallEntry(partition, src, dest, md5Matches ? Utils.GenerateMD5FromFile(src) : new string('0', 32), false);
        }

        private InstallResultInfo ReadResult()
        {
            // The result is looked up in _dir, where every test writes install_result.xml; a parse
            // failure fails the test instead of yielding an empty result.
            Assert.True(new InstallResultWrapper().Parse(_dir, out InstallResultInfo info));
            return info;
        }

        [Fact]
        public void NeedStartInstall_WantsEntriesWhoseMd5AllMatch()
        {
            InstallEntry good = Entry("MainOS", @"\Program Files\Torritix\a.txt", "a");
            Assert.True(sosinstaller.needStartInstall(new[] { good }));
            // One matching entry is enough to start, but a single mismatching entry beside it
            // blocks the whole set, and an empty set does not start either.
            Assert.False(sosinstaller.needStartInstall(new[] { good, Entry("ESP", @"\EFI\Torritix\b.efi", "b", md5Matches: false) }));
            Assert.False(sosinstaller.needStartInstall(new InstallEntry[0]));
        }

        [Fact]
        public void Start_CopiesMainOSEntriesAndReportsSuccess()
        {
            string resultPath = Path.Combine(_dir, "install_result.xml");
            InstallEntry[] entries = { Entry("MainOS", @"\Program Files\Torritix\sub\a.txt", "main os file") };

            // A MainOS-only set needs no mount, so start is expected to succeed.
            Assert.True(sosinstaller.start(entries, resultPath));

            string programFiles = Environment.GetEnvironmentVariable("ProgramW6432");
            // The destination's leading \Program Files is mapped onto ProgramW6432, and the
            // missing sub folder is created on the way.
            Assert.Equal("main os file", File.ReadAllText(Path.Combine(programFiles, "Torritix", "sub", "a.txt")));
            InstallResultInfo info = ReadResult();
            Assert.Equal(InstallResultCode.SUCCESS, info.ResultCode);
            Assert.Equal("PrisaRix.SOSInstaller", info.ProgInfo.DisplayName);
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\TORRITIX\SARemediation\SOSEnabler"))
            {
                // A successful start is also expected to leave NeedEnable set to the string True
                // under this key.
                Assert.Equal("True", key.GetValue("NeedEnable"));
            }
        }

        [Fact]
        public void SupportPartitionJobs_FailWhenThePartitionCannotBeMounted()
        {
            // "TorritixSupport" is the name Deployment.xml gives the support partition's entries.
            InstallEntry[] entries = { Entry(Backend.TorritixSupportPart, @"\apps\bin\a.txt", "a"), Entry("MainOS", @"\Program Files\Torritix\b.txt", "b") };
            // The support partition cannot be mounted here, so the whole start fails even though
            // the MainOS entry beside it could have been copied.
            Assert.False(sosinstaller.start(entries, Path.Combine(_dir, "install_result.xml")));
            Assert.Equal(InstallResultCode.FAIL_SOS_PARTITION_MOUNT, ReadResult().ResultCode);

            var nodes = new List<DeleteNodeInfo> { new DeleteNodeInfo(PartitionType.TorritixSupport, false, @"apps\old", null) };
            // Removing a node on the support partition needs the same mount, so uninstall returns
            // the support-partition failure and reports nothing deleted.
            Assert.Equal(InternalInstallResult.INSTALL_DELLSUPPORT_FAIL, sosinstaller.uninstall(nodes, null, out bool isDeleted));
            Assert.False(isDeleted);
        }

        [Fact]
        public void UninstallSimpleNode_DeletesFilesFoldersAndWhatAMirrorNoLongerLists()
        {
            WriteFile("a.txt", "a");
            WriteFile(Path.Combine("old", "x.txt"), "x");
            WriteFile(Path.Combine("EFI", "Torritix", "keep.efi"), "k");
            WriteFile(Path.Combine("EFI", "Torritix", "drop.efi"), "d");
            WriteFile(Path.Combine("EFI", "Torritix", "sub", "drop.efi"), "d");
            // Only keep.efi is listed, so it is the one entry the mirror node may keep.
            var listed = new List<BackendFileInfo> { new BackendFileInfo(new FullFileInfo(@"\EFI\Torritix\keep.efi", null, "keep.efi", null)) };

            // Plain nodes remove a file or a whole folder, given as a path relative to the root
            // passed in.
            Assert.True(sosinstaller.UninstallSimpleNode(_dir, new DeleteNodeInfo(PartitionType.ESP, false, "a.txt", null), listed));
            Assert.True(sosinstaller.UninstallSimpleNode(_dir, new DeleteNodeInfo(PartitionType.ESP, false, "old", null), listed));
            // A mirror node deletes whatever under the mirrored folder the list lacks, including
            // the sub folder and its file.
            Assert.True(sosinstaller.UninstallSimpleNode(_dir, new DeleteNodeInfo(PartitionType.ESP, false, @"EFI\Torritix", null, isMirror: true), listed));

            Assert.False(File.Exists(Path.Combine(_dir, "a.txt")));
            Assert.False(Directory.Exists(Path.Combine(_dir, "old")));
            Assert.Equal(new[] { "keep.efi" }, Directory.GetFileSystemEntries(Path.Combine(_dir, "EFI", "Torritix")).Select(Path.GetFileName));
        }

        [Fact]
        public void GenerateManifest_ListsTheScanFilesOfAFolder()
        {
            string image = Path.Combine(_dir, "image");
            string bootup = Path.Combine("Program Files", "torritix", "saremediation", "bootup", "x", "y.txt");
            WriteFile(Path.Combine("image", "Windows", "System32", "BootupInit.exe"), "init");
            WriteFile(Path.Combine("image", "Windows", "System32", "other.dll"), "not listed");
            WriteFile(Path.Combine("image", bootup), "y");
            string manifest = Path.Combine(_dir, "SOSWIM.xml");

            WimScanner.GetWimScanFile(); // no scan list beside the library: the default one
            WimScanner.generate_manifest(WimScanner.CompID.SOSWIM, image, WimScanner.SoswimFiles, manifest);

            XmlDocument doc = new XmlDocument();
            doc.Load(manifest);
            var nodes = doc.SelectNodes("/localfiles/filenode").Cast<XmlNode>()
                .ToDictionary(n => n["target_path"].InnerText, n => n["md5"].InnerText);
            string sep = Path.DirectorySeparatorChar.ToString();
            // Only BootupInit.exe and the file under the bootup folder are expected; other.dll
            // sits beside BootupInit.exe but is not on the scan list. Keys are relative to the
            // image with a leading separator, and ordinal sorting makes the check independent of
            // file order.
            Assert.Equal(new[] { sep + bootup, sep + Path.Combine("Windows", "System32", "BootupInit.exe") }, nodes.Keys.OrderBy(k => k, StringComparer.Ordinal));
            // The MD5 stored for y.txt is compared against the hash of its single UTF-8 byte,
            // ignoring hex case.
            Assert.Equal(Utils.GetMD5(System.Text.Encoding.UTF8.GetBytes("y")), nodes[sep + bootup], StringComparer.OrdinalIgnoreCase);
        }

        [Fact]
        public void StartWimUpdate_ReportsFailureWhenTheImageCannotBeMounted()
        {
            string resultPath = Path.Combine(_dir, "install_result.xml");
            InstallEntry[] entries = { Entry("soswim", @"\Windows\System32\a.dll", "a") };

            // With sos.wim entries and a target path but no WinRE data, the sos.wim mount fails
            // and its code is written.
            Assert.False(wiminstaller.StartWimUpdate(entries, "/sources/sos.wim", entries, null, resultPath, null, null, null, null, null, null, null));
            Assert.Equal(InstallResultCode.FAIL_SOS_PARTITION_MOUNT, ReadResult().ResultCode);

            // With only WinRE entries and a WinRE path, the failure code names the WinRE partition
            // instead.
            Assert.False(wiminstaller.StartWimUpdate(null, null, entries, @"recovery\windowsre\winre.wim", resultPath, null, null, null, null, null, null, null));
            Assert.Equal(InstallResultCode.FAIL_WINRE_PARTITION_MOUNT, ReadResult().ResultCode);

            // Delete nodes alone start the sos.wim update.
            var nodes = new List<DeleteNodeInfo> { new DeleteNodeInfo(PartitionType.SOSWIM, false, @"Windows\old.dll", null, "/sources/sos.wim") };
            Assert.False(wiminstaller.StartWimUpdate(null, null, null, null, resultPath, null, null, null, null, nodes, null, null));
            Assert.Equal(InstallResultCode.FAIL_SOS_PARTITION_MOUNT, ReadResult().ResultCode);
        }
    }
}
