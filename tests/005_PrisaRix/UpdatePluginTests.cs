/*
 * Drives the update plug-in through the calls its host makes, with this class as the host context.
 * The constructor fakes the machine in the registry, the environment and a stub SMBIOS file.
 * Publish fills a local backend map, and Download answers the plug-in's requests from that map.
 * CheckForUpdates chains initialize, manifest request, download and file-info request and runs
 * cleanup in every path, so a test only publishes manifests, adjusts the machine and checks the
 * returned requests and deployment file. The last theory tests the OS version range rule alone
 * against a table of named builds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using PrisaRix;
using Torritix.Asimov;
using Torritix.Asimov.Update;
using Torritix.Asimov.Update.Custom;
using utilities;
using xmlhelper;
using Xunit;

namespace PrisaRixTests
{
    /// <summary>
    /// The update plug-in driven as its host drives it: initialize, manifest request, the files "downloaded"
    /// from a local backend, update check. The machine: Windows 10.0.19044, product SampleBook-15, an SMBIOS
    /// table with platform ID 0A1B, no partitions.
    /// </summary>
    public class UpdatePluginTests : IDisposable, IUpdatePluginContext
    {
        /// <summary>
        /// The version values written below this key make the machine 10.0.19044 with update
        /// revision 2000; the last theory's build table names 19044 "21H2".
        /// </summary>
        private const string WindowsKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        /// <summary>
        /// Unique per test instance (GUID without dashes) and holds the backend, the downloads and
        /// smbios.bin; SmbiosTable creates it, not this initializer.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "prisarix-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Maps a backend-relative path such as "sos/manifest_0A1B.xml" to its local file; Download
        /// answers only keys found here.
        /// </summary>
        private readonly Dictionary<string, string> _backend = new Dictionary<string, string>();

        /// <summary>
        /// The plug-in writes below this folder; DeploymentFile and the expected download paths are
        /// derived from it.
        /// </summary>
        public string DownloadPath { get { return Path.Combine(_root, "download"); } }
        /// <summary>
        /// Raised by Download once per request item, before the whole response is returned.
        /// </summary>
        public event StateChangedEventHandler StateChanged;

        public UpdatePluginTests()
        {
            TestSigning.TrustTestCertificate();
            RegistryKey hklm = Registry.LocalMachine;
            using (RegistryKey os = hklm.CreateSubKey(WindowsKey))
            {
                os.SetValue("CurrentMajorVersionNumber", 10);
                os.SetValue("CurrentMinorVersionNumber", 0);
                os.SetValue("CurrentBuildNumber", "19044");
                os.SetValue("UBR", 2000);
            }
            // This product name is why the plug-in asks for
            // "windows/windows_manifest-SampleBook-15.xml".
            hklm.CreateSubKey(@"HARDWARE\DESCRIPTION\System\BIOS").SetValue("SystemProductName", "SampleBook-15");
            hklm.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall").Close();
            // No partition scan results here: from the third request on the plug-in checks without them.
            Utils.SetUpdateRequestCount(3);
            // Set only when absent, so a value already in the environment is kept.
            if (Environment.GetEnvironmentVariable("ProgramW6432") == null)
            {
                Environment.SetEnvironmentVariable("ProgramW6432", Path.Combine(Path.GetTempPath(), "Program Files"));
            }
            // Runs last and also creates _root, which Dispose deletes.
            SmbiosTable(0x800F);
        }

        public void Dispose()
        {
            // Recursive, and depends on the constructor having created _root.
            Directory.Delete(_root, true);
        }

        /// <summary>Raw SMBIOS table: OEM strings with the platform ID, a calling interface with one token.</summary>
        private void SmbiosTable(ushort token)
        {
            // The first structure is followed by its string set "1[0A1B]", "a", "b", each
            // null-terminated and closed by an extra null.
            List<byte> data = new List<byte> { 11, 5, 1, 0, 3 };
            data.AddRange(Encoding.ASCII.GetBytes("1[0A1B]\0a\0b\0\0"));
            // The token goes in low byte first at offsets 11 and 12 of this block: 0x800F gives
            // 0x0F, then 0x80.
            data.AddRange(new byte[] { 218, 23, 2, 0, 0, 0, 0, 0, 0, 0, 0, (byte)token, (byte)(token >> 8), 0, 0, 0, 0, 0xFF, 0xFF, 0, 0, 0, 0, 0, 0 });
            data.AddRange(new byte[] { 127, 4, 3, 0, 0, 0 });
            // Four fixed bytes, then data.Count as four bytes in machine byte order, then the
            // structures.
            byte[] table = new byte[] { 0, 3, 0, 0 }.Concat(BitConverter.GetBytes(data.Count)).Concat(data).ToArray();
            string file = Path.Combine(_root, "smbios.bin");
            Directory.CreateDirectory(_root);
            File.WriteAllBytes(file, table);
            // A second call overwrites both the file and the variable, which is how the
            // unsupported-platform case swaps the token.
            Environment.SetEnvironmentVariable("STUB_SMBIOS_TABLE", file);
        }

        private static string Md5(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                // 32 lowercase hex characters over the UTF-8 bytes, the same format the first
                // theory builds from each item's Hash.Value.
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }

        private void Publish(string relativePath, string content, bool signed = true)
        {
            string file = Path.Combine(_root, "backend", relativePath);
            if (signed)
            {
                // The signed branch leaves writing the file to SignManifest; only the unsigned
                // branch creates the folder itself.
                TestSigning.SignManifest(content, file);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, content);
            }
            // Publishing the same path again replaces the entry and the file, which lets tests
            // override what PublishAll wrote.
            _backend[relativePath] = file;
        }

        private static string SosManifest(string locales = "<locale>*</locale>", string minPluginVersion = "3.0")
        {
            return "<sos><app_version>1.4.0.0</app_version><date>20240601_1200</date><supported_locales>" + locales + "</supported_locales>" +
                "<ReqiredDUPVer MinVersion=\"" + minPluginVersion + "\"/>" +
                "<filenode partition=\"TorritixSupport\"><target_path>\\apps\\bin\\MainUI.exe</target_path><md5>" + Md5("ui") + "</md5><url>apps/MainUI.exe</url></filenode>" +
                "<filenode partition=\"MainOS\"><target_path>\\Program Files\\Torritix\\SARemediation\\sample.cfg</target_path><md5>" + Md5("cfg") + "</md5><url>mainos/sample.cfg</url></filenode></sos>";
        }

        private void PublishAll(string sosManifest)
        {
            // The biosid "any" overrides carry no other setting unless a test republishes them.
            Publish("property_overrides.xml", "<property_overrides><platform><biosids><biosid>any</biosid></biosids></platform></property_overrides>");
            Publish("sos/manifest_0A1B.xml", sosManifest);
            Publish("windows/windows_manifest-SampleBook-15.xml", "<windows><supported_locales><locale>*</locale></supported_locales><installer>" +
                "<program><DisplayName>Sample Agent</DisplayName><DisplayVersion>2.0.0.1</DisplayVersion><Publisher>Sample Publisher</Publisher></program>" +
                "<filenode><target_path>Setup.msi</target_path><md5>" + Md5("msi") + "</md5><url>Setup.msi</url></filenode><priority>1</priority></installer></windows>");
        }

        /// <summary>The URL's path below the backend base URL.</summary>
        private static string Relative(RequestItemInfo item)
        {
            // With a base path "/b/", trimming and the extra character skip "/b/", so
            // "/b/sos/manifest_0A1B.xml" gives "sos/manifest_0A1B.xml".
            return item.Uri.AbsolutePath.Substring(new Uri(Backend.ManifestConfig.BackendBaseURL).AbsolutePath.TrimEnd('/').Length + 1);
        }

        /// <summary>The host's downloads: what the backend holds is saved where the plug-in asked, the rest fails.</summary>
        private ResponseInfo Download(RequestInfo request)
        {
            List<ResponseItemInfo> responses = new List<ResponseItemInfo>();
            foreach (RequestItemInfo item in request.RequestItemList)
            {
                string file;
                bool found = _backend.TryGetValue(Relative(item), out file);
                if (found)
                {
                    // The plug-in's target folder may not exist yet, and overwrite allows the same
                    // file to be served twice.
                    Directory.CreateDirectory(Path.GetDirectoryName(item.FilePathName));
                    File.Copy(file, item.FilePathName, true);
                }
                // Unpublished paths fail, such as "windows/custom_action.xml" and every
                // "previous/..." manifest in these tests.
                ResponseItemInfo response = new ResponseItemInfo(item, found ? ResponseState.Completed : ResponseState.Failed);
                StateChanged?.Invoke(this, new StateChangedEventArgs(response));
                responses.Add(response);
            }
            return new ResponseInfo(responses.AsReadOnly());
        }

        /// <summary>Runs the lifecycle up to the update check; null when the plug-in does not initialize.</summary>
        private RequestInfo CheckForUpdates(out RequestInfo manifestRequest)
        {
            IUpdatePlugin plugin = new DUPluginAdapter();
            manifestRequest = null;
            try
            {
                // Blocks on the task; on false, manifestRequest stays null, which the qualifying
                // theory checks.
                if (!plugin.InitializeAsync(this, CancellationToken.None).Result)
                {
                    return null;
                }
                manifestRequest = plugin.GetManifestInfoAsync(null, CancellationToken.None).Result;
                // The manifest downloads go straight into the file-info call; the files named in
                // its result are never downloaded here.
                return plugin.GetFileInfoAsync(Download(manifestRequest), null, CancellationToken.None).Result;
            }
            finally
            {
                // Runs on the null return and on exceptions too.
                plugin.CleanupAsync(CancellationToken.None).Wait();
            }
        }

        private string DeploymentFile
        {
            get { return Path.Combine(DownloadPath, "SARemediation", "DownloadFiles", "deploy_config.xml"); }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UpdateCheck_GivesTheFilesForThisMachineAndTheirDeployment(bool withWindowsManifest)
        {
            if (withWindowsManifest)
            {
                PublishAll(SosManifest());
            }
            else
            {
                // Without the Windows manifest and the property overrides the SOS release is still checked.
                Publish("sos/manifest_0A1B.xml", SosManifest());
            }

            RequestInfo request = CheckForUpdates(out RequestInfo manifestRequest);

            // The request list is the same in both cases, in this exact order, even when only one
            // manifest is published.
            Assert.Equal(new[] { "windows/custom_action.xml", "property_overrides.xml", "sos/manifest_0A1B.xml", "windows/windows_manifest-SampleBook-15.xml",
                "previous/property_overrides.xml", "previous/sos/manifest_0A1B.xml", "previous/windows/windows_manifest-SampleBook-15.xml" },
                manifestRequest.RequestItemList.Select(Relative));
            // Manifests are requested without an expected hash.
            Assert.All(manifestRequest.RequestItemList, i => Assert.Null(i.Hash));

            // No support partition here: its file is dropped, the MainOS file and the installer stay.
            string baseDir = Path.Combine(DownloadPath, "SARemediation", "DownloadFiles");
            var expected = new List<Tuple<string, string, string>>();
            if (withWindowsManifest)
            {
                expected.Add(Tuple.Create("windows/Setup.msi", Path.Combine(baseDir, "windows", "Setup.msi"), Md5("msi")));
            }
            // The url "mainos/sample.cfg" is taken relative to "sos/", and the local file goes
            // under SOS\MAINOS plus the segments of the manifest's target_path.
            expected.Add(Tuple.Create("sos/mainos/sample.cfg", Path.Combine(baseDir, "SOS", "MAINOS", "Program Files", "Torritix", "SARemediation", "sample.cfg"), Md5("cfg")));
            // Each item is flattened to "path|file|MD5 hex" so order, location and hash are
            // compared in one assertion.
            Assert.Equal(expected.Select(e => e.Item1 + "|" + e.Item2 + "|MD5 " + e.Item3),
                request.RequestItemList.Select(i => Relative(i) + "|" + i.FilePathName
                    + "|" + i.Hash.Algorithm + " " + string.Concat(i.Hash.Value.Select(b => b.ToString("x2")))));

            DUPluginParameters deployment = new DUPluginParameters(baseDir);
            Assert.True(File.Exists(DeploymentFile));
            // Parse fills the parameters object passed by ref from deploy_config.xml below
            // baseDir.
            Assert.True(Deployment.Parse(ref deployment));
            // WindowsInstallers may be null without a Windows manifest, hence the fallback to an
            // empty list.
            Assert.Equal(withWindowsManifest ? new[] { "Sample Agent 2.0.0.1" } : new string[0],
                deployment.WindowsInstallers?.Select(i => i.Program.DisplayName + " " + i.Program.DisplayVersion) ?? new string[0]);
            // Only the MainOS copy remains; the support-partition file is not in the deployment.
            SOSCopyItem copy = Assert.Single(deployment.Copies);
            Assert.Equal(new[] { "MainOS", @"\Program Files\Torritix\SARemediation\sample.cfg" }, new[] { copy.TargetPartition, copy.TargetPath });
            Assert.True(copy.IsMainOSUpdate());
        }

        [Fact]
        public void UpdateCheck_CountsAnInstalledSosVersionThatIsNotPlainAsUnknown()
        {
            PublishAll(SosManifest());
            // Replaces the overrides PublishAll wrote, adding an agent minimum version of 1.0.
            Publish("property_overrides.xml", "<property_overrides><platform><biosids><biosid>any</biosid></biosids></platform>" +
                "<silentupdate.if.agentminversion>1.0</silentupdate.if.agentminversion></property_overrides>");
            using (RegistryKey sos = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\TORRITIX\SARemediation\SOS"))
            {
                sos.SetValue("version", "1.3.0.0 A00");
                sos.SetValue("downgrade", "allow");
            }
            try
            {
                RequestInfo request = CheckForUpdates(out _);
                // Both the installer and the MainOS file are still requested, as if no version
                // were installed.
                Assert.Equal(new[] { "windows/Setup.msi", "sos/mainos/sample.cfg" }, request.RequestItemList.Select(Relative));
            }
            finally
            {
                // Removes the key even when an assertion fails, so later tests see no installed
                // version.
                Registry.LocalMachine.DeleteSubKey(@"SOFTWARE\TORRITIX\SARemediation\SOS");
            }
        }

        [Theory]
        [InlineData("unsupported platform")]
        [InlineData("plug-in too old")]
        [InlineData("locale not supported")]
        [InlineData("unsigned manifest")]
        public void UpdateCheck_EndsWithoutFiles_WhenTheMachineOrManifestDoesNotQualify(string reason)
        {
            // Picks a locale that differs from the machine's UI culture, so the single listed
            // locale never matches.
            string otherLocale = CultureInfo.InstalledUICulture.Name.StartsWith("ja") ? "de" : "ja";
            PublishAll(SosManifest(reason == "locale not supported" ? "<locale>" + otherLocale + "</locale>" : "<locale>*</locale>",
                reason == "plug-in too old" ? "9.0" : "3.0"));
            if (reason == "unsigned manifest")
            {
                // Overwrites the signed SOS manifest from PublishAll with an unsigned copy.
                Publish("sos/manifest_0A1B.xml", SosManifest(), false);
            }
            if (reason == "unsupported platform")
            {
                // Rewrites smbios.bin with token 0x0001 before the plug-in initializes.
                SmbiosTable(0x0001);
            }

            RequestInfo request = CheckForUpdates(out RequestInfo manifestRequest);

            // An unsupported platform stops at InitializeAsync; the others download the manifests and find nothing to install.
            Assert.Equal(reason != "unsupported platform", manifestRequest != null);
            Assert.Null(request);
            // No deployment file is written in any of the four cases.
            Assert.False(File.Exists(DeploymentFile));
        }

        [Fact]
        public async Task Initialize_WritesTheCloudUrlOfTheSystemSettingsToTheFirmware()
        {
            // Under Mono CommonApplicationData is /usr/share: this test needs root, and puts the file back.
            string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "torritix", "saremediation", "settings", "sys_settings_win.xml");
            // Null means no settings file existed before, and the finally block then deletes the
            // one written here.
            byte[] saved = File.Exists(settings) ? File.ReadAllBytes(settings) : null;
            // The settings file is signed like the manifests before the plug-in reads it during
            // InitializeAsync.
            TestSigning.SignManifest("<settings><platform name='any'><setting name='cloudsos.url'>https://cloud.example.test/sos/</setting></platform></settings>", settings);
            IUpdatePlugin plugin = new DUPluginAdapter();
            try
            {
                Assert.True(await plugin.InitializeAsync(this, CancellationToken.None));
                // The cloud URL is read back through OSUtilities, not from the settings file.
                Assert.Equal("https://cloud.example.test/sos/", OSUtilities.GetBcURL());
            }
            finally
            {
                await plugin.CleanupAsync(CancellationToken.None);
                if (saved == null)
                {
                    File.Delete(settings);
                }
                else
                {
                    File.WriteAllBytes(settings, saved);
                }
            }
        }

        [Theory]
        [InlineData("20H2", "22H2", true)]
        [InlineData("20H2", "20H2", false)]
        [InlineData("21H2", "21H2", true)]
        [InlineData("22H2", null, false)]
        [InlineData("20H2", null, true)]
        [InlineData("any", "ANY", true)]
        [InlineData("20H2", "30X1", false)]
        public void OSVersionRange_IsMatchedAgainstTheNamedBuilds(string min, string max, bool inRange)
        {
            // Names three builds; the faked machine, 19044, is "21H2".
            foreach (var build in new[] { Tuple.Create("20H2", 19042), Tuple.Create("21H2", 19044), Tuple.Create("22H2", 19045) })
            {
                Excal.SystemBuildInfo.GetInstace().AddBuildInfo(build.Item1, new Version(10, 0, build.Item2));
            }
            string manifest = Path.Combine(_root, "manifest_sos.xml");
            // A null bound leaves its attribute out of the manifest.
            TestSigning.SignManifest("<sos><RequiredOSVersion" + (min == null ? "" : " minosversion=\"" + min + "\"")
                + (max == null ? "" : " maxosversion=\"" + max + "\"") + "/></sos>", manifest);

            // For 20H2 to 20H2, 19044 lies above 19042, so false; with 22H2 and no max, 19044 is
            // below 19045, so false; "30X1" matches no named build and gives false, without a
            // parse error.
            Assert.Equal(inRange, ResolveOSVersion.VerifyBackendOSRange(null, manifest, out bool parseError));
            Assert.False(parseError);
        }
    }
}
