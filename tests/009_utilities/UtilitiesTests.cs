/*
 * Tests the shared utilities library: per-platform settings files, signed manifests,
 * platform-support checks, registry-backed backend and update bookkeeping, the cipher, last-status
 * tracking, manifest dumping, zipping and QR codes. Each test class derives from TempFolderTest,
 * which gives every test a fresh folder. WithEnv sets a process variable around a single call
 * only. WriteSmbiosTable writes a firmware table file, and its path goes into STUB_SMBIOS_TABLE to
 * choose the platform seen by the settings parsers and the support check. All three classes share
 * one xUnit collection, so their tests never run in parallel with each other.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using utilities;
using Xunit;

namespace UtilitiesTests
{
    /// <summary>A fresh temp folder per test. The 009 test classes share one collection: they set process environment and registry values.</summary>
    public abstract class TempFolderTest : IDisposable
    {
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "t009-" + Guid.NewGuid().ToString("N"));

        protected TempFolderTest()
        {
            Directory.CreateDirectory(Dir);
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }

        /// <summary>
        /// The previous value is restored even when run throws, and a null old value removes the
        /// variable again. Returning run's result lets callers build an object while the variable
        /// is set.
        /// </summary>
        protected static T WithEnv<T>(string name, string value, Func<T> run)
        {
            string old = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
            try
            {
                return run();
            }
            finally
            {
                Environment.SetEnvironmentVariable(name, old);
            }
        }

        /// <summary>
        /// Raw SMBIOS table (RawSMBIOSData header, then structures) as GetSystemFirmwareTable('RSMB') gives it:
        /// type 11 OEM strings with platform ID "1[PLAT9]", type 218 token list (with token 0x800F when capable), end.
        /// getPlatformID takes the ID from the OEM string that starts with "1"; two other strings follow it.
        /// </summary>
        protected string WriteSmbiosTable(bool capable)
        {
            var data = new List<byte> { 11, 5, 1, 0, 3 };
            data.AddRange(Encoding.ASCII.GetBytes("1[PLAT9]\0" + "2[x]\0" + "3[y]\0\0"));
            // The token structure is built separately so its size can be patched in once all
            // tokens are added.
            var calling = new List<byte> { 218, 0, 2, 0, 0, 0, 0, 0, 0, 0, 0 };
            foreach (ushort token in capable ? new ushort[] { 0x1234, 0x800F, 0xFFFF } : new ushort[] { 0x1234, 0xFFFF })
            {
                // Each token takes six bytes: its two bytes from BitConverter followed by four
                // zero bytes.
                calling.AddRange(BitConverter.GetBytes(token).Concat(new byte[4]));
            }
            // Index 1 is set to the structure's final byte count: 11 + 3 × 6 = 29 when capable, 11
            // + 2 × 6 = 23 otherwise.
            calling[1] = (byte)calling.Count;
            data.AddRange(calling.Concat(new byte[] { 0, 0, 127, 4, 3, 0, 0, 0 }));
            // Separate names let one test write both variants without one replacing the other.
            string file = Path.Combine(Dir, capable ? "smbios-capable.bin" : "smbios.bin");
            // Four fixed bytes come first, then data.Count as four bytes from BitConverter, then
            // the structures, so the stated length covers exactly what follows.
            File.WriteAllBytes(file, new byte[] { 0, 3, 0, 0 }.Concat(BitConverter.GetBytes(data.Count)).Concat(data).ToArray());
            return file;
        }
    }

    [Collection("009_utilities")]
    public class SettingsAndManifestTests : TempFolderTest
    {
        private class WinParser : SysWinSettingsParser
        {
            public WinParser(string file)
            {
                // _file is set before Reload so the parser loads the test's file.
                _file = file;
                Reload();
            }
        }

        /// <summary>
        /// Has no members of its own; it is constructed after ReSetFilePath has pointed the parser
        /// at Dir.
        /// </summary>
        private class SosParser : SysSosSettingsParser
        {
        }

        /// <summary>
        /// Three tiers: any, plat9 and other. The interval of 99 under other must never reach a
        /// parser running on plat9.
        /// </summary>
        private const string WinSettings = "<settings>"
            + "<platform name='any'><setting name='telemetry.disabled'>false</setting><setting name='wimhealthcheck.interval'>7</setting></platform>"
            + "<platform name='plat9'><setting name='telemetry.disabled'>true</setting></platform>"
            + "<platform name='other'><setting name='wimhealthcheck.interval'>99</setting></platform></settings>";

        [Fact]
        public void WinSettings_PlatformFromSmbiosOverridesAny()
        {
            string file = Path.Combine(Dir, "sys_settings_win.xml");
            TestSigning.SignManifest(WinSettings, file);

            // With the table, the platform ID matches plat9. Its telemetry.disabled of true
            // overrides any's false, the interval of 7 still comes from any because plat9 lacks
            // it, and an absent name gives the default.
            SysSettingsParser onPlatform = WithEnv("STUB_SMBIOS_TABLE", WriteSmbiosTable(false), () => new WinParser(file));
            Assert.True(onPlatform.GetBoolValue(SysSettingsConstants.TelemetryDisableTag, false));
            Assert.Equal(7, onPlatform.GetIntValue(SysSettingsConstants.WIMHEALTHCHECK_INTERVAL_TAG, -1));
            Assert.Equal("dflt", onPlatform.GetValue("absent", "dflt"));

            // Without a table only the any tier applies, so telemetry stays enabled.
            SysSettingsParser anyPlatform = WithEnv("STUB_SMBIOS_TABLE", null, () => new WinParser(file));
            Assert.False(anyPlatform.GetBoolValue(SysSettingsConstants.TelemetryDisableTag, true));
        }

        [Fact]
        public void SosSettings_DebugFileOverridesBaseWithinEachTier()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "apps", "bin"));
            Directory.CreateDirectory(Path.Combine(Dir, "data"));
            TestSigning.SignManifest("<settings><platform name='any'><setting name='a'>1</setting><setting name='b'>1</setting></platform>"
                + "<platform name='plat9'><setting name='b'>P</setting></platform></settings>", Path.Combine(Dir, "apps", "bin", "sys_settings_sos.xml"));
            // The debug file is plain XML with its settings wrapped in root/Object and carries no
            // signature.
            File.WriteAllText(Path.Combine(Dir, "data", "sys_settings_sos.xml"),
                "<root><Object><settings><platform name='any'><setting name='a'>2</setting><setting name='b'>2</setting></platform></settings></Object></root>");
            // Static call that makes later SOS parsers read the two files just written under Dir.
            SysSosSettingsParser.ReSetFilePath(Dir);

            SysSosSettingsParser parser = WithEnv("STUB_SMBIOS_TABLE", WriteSmbiosTable(false), () => new SosParser());
            // For a, debug any 2 beats base any 1. For b, base plat9 P beats debug any 2, so the
            // platform tier ranks above the debug file.
            Assert.Equal("2", parser.GetValue("a"));
            Assert.Equal("P", parser.GetValue("b"));
        }

        [Fact]
        public void Manifest_SignedVerifies_TamperedUnsignedAndUncoveredRefused()
        {
            // The signing certificate must be trusted before any verification.
            TestSigning.TrustTestCertificate();
            string signed = Path.Combine(Dir, "manifest.xml");
            TestSigning.SignManifest("<manifest><file name='sos.wim' md5='00'/></manifest>", signed);

            XmlNode content = UpdateChecker.GetSignedManifestContentNode(signed);
            // The content node returned is the Object element, with the manifest as its child.
            Assert.Equal("Object", content.LocalName);
            Assert.Equal("sos.wim", Utils.SelectSingleNode(Utils.SelectSingleNode(content, "manifest"), "file").Attributes["name"].Value);
            Assert.True(UpdateChecker.verifyManifest(signed));

            string text = File.ReadAllText(signed);
            // Each variant must give null. Tampered changes signed content, uncovered adds a
            // second Object ahead of SignedInfo, unsigned has a Signature element with no
            // SignedInfo, and plain has no signature at all.
            var refused = new Dictionary<string, string>
            {
                { "tampered", text.Replace("sos.wim", "evil.wim") },
                { "uncovered", text.Replace("<SignedInfo", "<Object Id=\"other\"><manifest /></Object><SignedInfo") },
                { "unsigned", "<Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\"><Object Id=\"content\"><manifest /></Object></Signature>" },
                { "plain", "<manifest />" },
            };
            foreach (var file in refused)
            {
                string path = Path.Combine(Dir, file.Key + ".xml");
                File.WriteAllText(path, file.Value);
                Assert.Null(UpdateChecker.GetSignedManifestContentNode(path));
            }
            // A missing file gives false rather than an exception.
            Assert.False(UpdateChecker.verifyManifest(Path.Combine(Dir, "missing.xml")));
        }

        [Fact]
        public void PlatformSupport_FromBiosTokenOrDebugSwitch()
        {
            // The value returned here is what finally restores, so the switch ends as it started.
            bool old = ExcalDebugSwitcher.DoNotCheckPlatformSupport(false);
            try
            {
                ExcalDebugSwitcher.SetNotCheckPlatformSupport(false);
                // With the switch off, the answer follows the token list: the token is present in
                // the capable table and absent in the other.
                Assert.True(WithEnv("STUB_SMBIOS_TABLE", WriteSmbiosTable(true), UpdateChecker.isSupported));
                Assert.False(WithEnv("STUB_SMBIOS_TABLE", WriteSmbiosTable(false), UpdateChecker.isSupported));
                ExcalDebugSwitcher.SetNotCheckPlatformSupport(true);
                // With the switch on, the same table without the token is reported as supported.
                Assert.True(WithEnv("STUB_SMBIOS_TABLE", WriteSmbiosTable(false), UpdateChecker.isSupported));
            }
            finally
            {
                ExcalDebugSwitcher.SetNotCheckPlatformSupport(old);
            }
        }
    }

    [Collection("009_utilities")]
    public class RegistrySwitchTests : TempFolderTest
    {
        [Fact]
        public void BackendUrl_ReleasePathThenStagingThenSelector()
        {
            // The reserved .invalid domain never resolves, so a returned fallback cannot be a live
            // address.
            const string fallback = "https://backend.invalid/default/";
            // The registry URL is used once the backend type is the local development one, and a
            // string that is not a URL is refused.
            Assert.True(UpdaterUtils.setBackendType(UpdaterUtils.Dev_Local_Backend));
            Assert.False(UpdaterUtils.SetBackendURLInRegistry("not a url"));
            Assert.True(UpdaterUtils.SetBackendURLInRegistry("http://localhost:8123/backend/"));
            Assert.Equal("http://localhost:8123/backend/", UpdaterUtils.BackendURLInRegistry(fallback));

            UpdaterUtils.SetEnableStaging(true);
            UpdaterUtils.SetStagingBackendVersion("1.2");
            // Enabled staging overrides the registry URL, giving the staging base with /1.2
            // appended.
            Assert.Equal(UpdaterUtils.StagingBackendBaseURL + "/1.2", UpdaterUtils.BackendURLInRegistry(fallback));

            UpdaterUtils.SetBackendReleasePath(true, "http://localhost:8123/release/");
            // An enabled release path overrides staging.
            Assert.Equal("http://localhost:8123/release/", UpdaterUtils.BackendURLInRegistry(fallback));

            // Every switch is reset because registry values outlive the test; the release type
            // then yields the fallback.
            UpdaterUtils.SetBackendReleasePath(false, null);
            UpdaterUtils.SetEnableStaging(false);
            UpdaterUtils.setBackendType(UpdaterUtils.Release_Backend);
            Assert.Equal(fallback, UpdaterUtils.BackendURLInRegistry(fallback));
        }

        [Fact]
        public void UpdateBookkeeping_CountsFailuresOfTheSameManifest()
        {
            // After E1 with hash1 and build1 and then E2, the stored error is E2, the signature
            // and build stay hash1 and build1, and the attempt count is 2.
            UpdaterUtils.SaveUpdateInfo("E1", false, "hash1", "build1");
            UpdaterUtils.SaveUpdateInfo("E2", true);
            string build, error;
            Assert.True(UpdaterUtils.GetManyUpdateInfo(out build, out error));
            Assert.Equal(new[] { "hash1", "build1", "E2", "2" },
                new[] { UpdaterUtils.GetLastUpdateSignature(), build, error, UpdaterUtils.GetCountOfUpdateAttempts().ToString() });

            // A null error with true resets the attempt count to 0.
            UpdaterUtils.SaveUpdateInfo(null, true);
            Assert.Equal(0, UpdaterUtils.GetCountOfUpdateAttempts());
            // A null error code reads back as NA.
            UpdaterUtils.SaveUpdateErrorCode(null);
            Assert.True(UpdaterUtils.GetManyUpdateInfo(out build, out error));
            Assert.Equal("NA", error);

            // Post-installer run counts are kept per signature, and an unknown signature reads 0.
            Assert.True(UpdaterUtils.SetPostInstallerRunCount("sig1", 2));
            Assert.Equal(2u, UpdaterUtils.GetPostInstallerRunCount("sig1"));
            Assert.Equal(0u, UpdaterUtils.GetPostInstallerRunCount("sig2"));
        }

        [Fact]
        public void PluginCounters_PersistInTheRegistry()
        {
            // Both counters are reset first because they live in the registry and persist across
            // runs.
            Utils.SetDownloadFailCount(0);
            Utils.SetUpdateRequestCount(0);
            // Three read-increment-write rounds leave the count at 3.
            for (int i = 0; i < 3; i++)
            {
                Utils.SetDownloadFailCount(Utils.GetDownloadFailCount() + 1);
            }
            Utils.SetUpdateRequestCount(Utils.GetUpdateRequestCount() + 1);
            Assert.Equal(3, Utils.GetDownloadFailCount());
            Assert.Equal(1, Utils.GetUpdateRequestCount());
            Utils.SetDownloadFailCount(0);
            Assert.Equal(0, Utils.GetDownloadFailCount());
        }
    }

    [Collection("009_utilities")]
    public class FileTests : TempFolderTest
    {
        [Fact]
        public void Cipher_RoundTrips_WrongKeyAndTamperedDataFail()
        {
            // Shared instance whose output round-trips, including non-ASCII text.
            CommonCipher cipher = CommonCipher.GetInstance();
            string encoded = cipher.EncryptAndEncodeAsBase64("pässwörd 1");
            Assert.Equal("pässwörd 1", cipher.DecryptBase64EncodedData(encoded));

            string file = Path.Combine(Dir, "node.dat");
            // The file holds raw encrypted bytes, not Base64.
            File.WriteAllBytes(file, cipher.EncryptDataString("<node a='1'/>"));
            Assert.Equal("<node a='1'/>", cipher.DecryptFile(file));

            var other = new SecureCipher();
            // A cipher with other seeds cannot read the data and returns null instead of throwing.
            Assert.True(other.SetCryptoSeeds("one", "two", "three"));
            Assert.Null(other.DecryptBase64EncodedData(encoded));
            byte[] tampered = Convert.FromBase64String(encoded);
            // Flipping the lowest bit of the first byte is enough to make decryption return null.
            tampered[0] ^= 1;
            Assert.Null(cipher.DecryptDataToString(tampered));
        }

        [Fact]
        public void LastStatus_ReportsChangesAndReloadsThem()
        {
            string file = Path.Combine(Dir, "telemetry", "last_status.xml");
            Func<string, List<KeyPair>> evt = ver => new List<KeyPair> { new KeyPair("Component", "SOS"), new KeyPair("CompVer", ver) };
            var status = new LastStatus(file);
            // With no record yet the call gives false and stores the event, and the same event
            // again gives true. A new CompVer gives false and replaces the stored one.
            Assert.False(status.IsSameAsLastStatus("Install", evt("1.0")));
            Assert.True(status.IsSameAsLastStatus("Install", evt("1.0")));
            Assert.False(status.IsSameAsLastStatus("Install", evt("1.1")));

            // A new instance over the same file sees 1.1 as the last status.
            var reloaded = new LastStatus(file);
            Assert.True(reloaded.IsSameAsLastStatus("Install", evt("1.1")));
            Assert.False(reloaded.IsSameAsLastStatus("Install", evt("1.0")));
        }

        [Fact]
        public void ManifestDumper_ListsFilesWithMd5()
        {
            string mount = Path.Combine(Dir, "mp");
            Directory.CreateDirectory(Path.Combine(mount, "sources", "deep"));
            File.WriteAllText(Path.Combine(mount, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(mount, "sources", "deep", "b.bin"), "beta");

            var dumper = new ManifestDumper();
            // Keys are folders relative to the mount, with "" for the root. An asterisk takes
            // every file under the folder recursively, so deep\b.bin is listed, while missing
            // names and folders are skipped.
            dumper.gen_filenode_by_Files(mount, new Dictionary<string, List<string>>
            {
                { "", new List<string> { "a.txt", "missing.txt" } },
                { "sources", new List<string> { "*" } },
                { "nodir", new List<string> { "x" } },
            });
            string manifest = Path.Combine(Dir, "out", "manifest.xml");
            // Its output folder does not exist yet, so dump is expected to create it.
            dumper.dump(manifest);

            var nodes = XDocument.Load(manifest).Root.Elements("filenode").ToDictionary(n => (string)n.Element("target_path"), n => (string)n.Element("md5"));
            string sep = Path.DirectorySeparatorChar.ToString();
            // Order follows the requests, and the pairing with alpha and beta below depends on
            // that.
            Assert.Equal(new[] { sep + "a.txt", Path.Combine(sep + "sources", "deep", "b.bin") }, nodes.Keys);
            using (MD5 md5 = MD5.Create())
            {
                foreach (var pair in new[] { "alpha", "beta" }.Zip(nodes.Values, Tuple.Create))
                {
                    // Uppercase hex without dashes, compared ignoring case.
                    string expected = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(pair.Item1))).Replace("-", "");
                    Assert.Equal(expected, pair.Item2, ignoreCase: true);
                }
            }
        }

        [Fact]
        public void Zip_FolderThenAppendedFile()
        {
            string folder = Path.Combine(Dir, "logs");
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "a.log"), "A");
            File.WriteAllText(Path.Combine(folder, "sub", "b.log"), "B");
            string extra = Path.Combine(Dir, "extra.txt");
            File.WriteAllText(extra, "X");
            string zip = Path.Combine(Dir, "out.zip");

            var zipper = new ZipCompress();
            // Entries of a zipped folder keep the folder's name as a prefix, as in logs/a.log.
            Assert.Equal(0, zipper.ZipFolder(zip, folder));
            // The existing archive is extended, and the file lands at its root beside the folder.
            Assert.Equal(0, zipper.ZipSingleFile(zip, extra));
            // A missing file gives -1 and leaves the archive unchanged, as the exact three-entry
            // check below shows.
            Assert.Equal(-1, zipper.ZipSingleFile(zip, Path.Combine(Dir, "none.txt")));

            using (var archive = Ionic.Zip.ZipFile.Read(zip))
            {
                // Directory entries are skipped, and each file is extracted to memory so its text
                // can be compared.
                var entries = archive.Entries.Where(e => !e.IsDirectory).ToDictionary(e => e.FileName, e =>
                {
                    var stream = new MemoryStream();
                    e.Extract(stream);
                    return Encoding.UTF8.GetString(stream.ToArray());
                });
                Assert.Equal(new Dictionary<string, string> { { "logs/a.log", "A" }, { "logs/sub/b.log", "B" }, { "extra.txt", "X" } }, entries);
            }
        }

        [Fact]
        public void QrCode_FileDecodesToTheText()
        {
            string file = Path.Combine(Dir, "qr", "code.bmp");
            // The bitmap is written at the requested size, creating the qr folder on the way, and
            // decodes back to the same text.
            Assert.True(QRCodeHelper.GenerateQRCodeToFile("service tag ABC1234", 240, 240, file));
            using (var image = new Bitmap(file))
            {
                Assert.Equal(240, image.Width);
                Assert.Equal("service tag ABC1234", new ZXing.BarcodeReader().Decode(image).Text);
            }
            // Empty text gives false.
            Assert.False(QRCodeHelper.GenerateQRCodeToFile("", 240, 240, Path.Combine(Dir, "qr", "empty.bmp")));
        }
    }
}
