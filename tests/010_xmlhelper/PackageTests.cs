/*
 * Round-trips a deploy package through the update plug-in's own code. The constructor signs two
 * backend manifests into a fresh temp root. BuildPackage parses them per partition, writes each
 * payload file and calls Deployment.Build. The tests then read the result back through
 * Deployment.Parse, SOSAction, the manifest readers and PostInstallConfig, and check every field
 * they care about. BackendManifestsCopy.VerBuildName is static state shared between tests, so each
 * test starts from an empty value, and the end-to-end test expects the parse to fill it in again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Win32;
using utilities;
using xmlhelper;
using xmlhelper.Win;
using Xunit;

namespace XmlHelperTests
{
    /// <summary>
    /// A deploy package as the update plug-in writes it (backend manifests, payload, deploy_config.xml,
    /// SOS\actions.xml, ManifestCopy) and as the Deployer reads it back, through 010's own parsers.
    /// </summary>
    public class PackageTests : IDisposable
    {
        /// <summary>
        /// Covers each route the package sort must take: TorritixSupport with and without the
        /// sos.wim container, ESP, WINREWIM with a container, MainOS, a registry delete node, a
        /// mirrored WIM delete node and one registry change; the AA01 hash of a.exe is the text the
        /// tamper test later edits in the manifest copy.
        /// </summary>
        private const string SosManifest =
            "<sos><app_version>1.2.3.4</app_version><date>20240131_0930</date><ReqiredDUPVer MinVersion=\"\"/>" +
            "<filenode partition=\"TorritixSupport\"><target_path>\\apps\\a.exe</target_path><md5>AA01</md5><url>sos/a.exe</url></filenode>" +
            "<filenode partition=\"TorritixSupport\" container=\"/sources/sos.wim\"><target_path>\\Windows\\x.dll</target_path><md5>BB</md5><url>sos/x.dll</url></filenode>" +
            "<filenode partition=\"ESP\"><target_path>\\EFI\\boot.efi</target_path><md5>CC</md5><url>sos/boot.efi</url></filenode>" +
            "<filenode partition=\"WINREWIM\" container=\"recovery\\windowsre\\winre.wim\"><target_path>\\y.sys</target_path><md5>DD</md5><url>sos/y.sys</url></filenode>" +
            "<filenode partition=\"MainOS\"><target_path>\\z.txt</target_path><md5>EE</md5><url>sos/z.txt</url></filenode>" +
            "<deletenode partition=\"MainOS\" type=\"regkey\" shouldmirror=\"false\"><target_path>HKEY_LOCAL_MACHINE\\SOFTWARE\\K\\Val</target_path><newdata>1</newdata></deletenode>" +
            "<deletenode partition=\"TorritixSupport\" container=\"/sources/sos.wim\" shouldmirror=\"true\"><target_path>\\old.dll</target_path></deletenode>" +
            "<registryChange partition=\"TorritixSupport\" container=\"/sources/sos.wim\"><target hive=\"HKEY_LOCAL_MACHINE\" path=\"SYSTEM\\Setup\">" +
            "<action name=\"set\"><object><name>X</name><kind>DWORD</kind><value>4</value></object></action></target></registryChange></sos>";

        /// <summary>
        /// One installer with program details and one package_list file, so the Windows partition
        /// files come back as setup.msi followed by extra.cab, while only setup.msi becomes an
        /// installer.
        /// </summary>
        private const string WindowsManifest =
            "<windows><installer><program><DisplayName>Test Agent</DisplayName><DisplayVersion>2.0.0.1</DisplayVersion><Publisher>Test Publisher</Publisher></program>" +
            "<filenode><target_path>setup.msi</target_path><md5>FF</md5><url>win/setup.msi</url></filenode>" +
            "<priority>1</priority><arguments>/x</arguments><estimated_seconds>90</estimated_seconds><win_installer>True</win_installer>" +
            "<package_list><filenode><target_path>extra.cab</target_path><md5>AB</md5><url>win/extra.cab</url></filenode></package_list></installer></windows>";

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own root directory and
        /// cannot see files left by another.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "xmlhelper-" + Guid.NewGuid().ToString("N"));

        public PackageTests()
        {
            TestSigning.TrustTestCertificate();
            // The Windows manifest's installers ask the installed-programs list whether they are needed.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall").Close();
            // The signed manifests are written under _root\BackendManifests, the same paths the
            // end-to-end test later hashes and reads the SOS version and date from.
            TestSigning.SignManifest(SosManifest, Path.Combine(_root, "BackendManifests", "manifest_sos.xml"));
            TestSigning.SignManifest(WindowsManifest, Path.Combine(_root, "BackendManifests", "manifest_windows.xml"));
            // Cleared before every test so the check that the parse sets it to the manifest's
            // app_version cannot pass on a value left by an earlier test.
            BackendManifestsCopy.VerBuildName = string.Empty;
        }

        public void Dispose()
        {
            // Recursive delete, run after every test, removes the manifests, payload, package and
            // any directory a test created in place of a file.
            Directory.Delete(_root, true);
        }

        /// <summary>The plug-in side: parse the signed manifests per partition and write the package.</summary>
        private void BuildPackage()
        {
            // These four lists collect the package content across all partitions and are handed
            // together to Deployment.Build at the end.
            var copies = new List<SOSCopyItem>();
            var installers = new List<InstallerInfo>();
            var delNodes = new List<DeleteNodeInfo>();
            var regChanges = new List<RegistryChangeInfo>();
            foreach (Backend.PartitionConfig pc in Backend.Partitions)
            {
                string manifest = Backend.ManifestConfig.GetLocalManifestName(pc.GetManifestConfig().Type, _root);
                // The signed manifest's content node is narrowed to the partition's own root tag,
                // so each partition config only sees its section of the manifest.
                XmlNode root = Utils.SelectSingleNode(UpdateChecker.GetSignedManifestContentNode(manifest), pc.GetManifestConfig().XmlRootNodeTag);
                // The parse must succeed for every partition; dels and regs are used below only
                // for SOSWIM and MainOS.
                Assert.True(pc.ParseAllSubFiles(root, out List<BackendFileInfo> files, out List<DeleteNodeInfo> dels, out List<RegistryChangeInfo> regs));
                Local.LocalFolderConfig folder = Local.LocalFolderConfig.FindLocalFolderConfig(pc.Type);
                foreach (BackendFileInfo f in files)
                {
                    // The downloader saves each file where the local folder config puts it.
                    string saved = folder.GetLocalSavedFileFullPath(_root, f.FileInfo.TargetPath);
                    Directory.CreateDirectory(Path.GetDirectoryName(saved));
                    // Each saved file holds its MD5 text as content, so every copy source exists
                    // on disk when the test later checks File.Exists.
                    File.WriteAllText(saved, f.FileInfo.MD5);
                    // Windows files become installers only when parsed as InstallerInfo; MainOS
                    // files are saved but produce no copy item; every other partition adds a copy
                    // whose source is the folder's sub path plus the target path, e.g. the ESP
                    // boot.efi yields folder.GetSubPath() + \EFI\boot.efi after UnifyFileFullName.
                    if (pc.Type == PartitionType.Windows)
                    {
                        if (f.FileInfo is InstallerInfo)
                        {
                            InstallerInfo inst = new InstallerInfo((InstallerInfo)f.FileInfo);
                            // The parsed-back installer is expected to have TargetPath
                            // windows\setup.msi, with the local folder in front of the manifest's
                            // setup.msi.
                            inst.AddPrevPath(folder.GetFullPath());
                            installers.Add(inst);
                        }
                    }
                    else if (pc.Type != PartitionType.MainOS)
                    {
                        copies.Add(new SOSCopyItem(Utils.UnifyFileFullName(folder.GetSubPath() + f.FileInfo.TargetPath),
                            pc.XmlAttributeValue, f.FileInfo.TargetPath, f.FileInfo.Container, f.FileInfo.DriverInject));
                    }
                }
                // Delete nodes and registry changes are taken only from SOSWIM and MainOS; the
                // test expects exactly two delete nodes and one registry change from the SOS
                // manifest.
                if (pc.Type == PartitionType.SOSWIM || pc.Type == PartitionType.MainOS)
                {
                    delNodes.AddRange(dels);
                    // regs may come back null, and List.AddRange throws on null, so an empty list
                    // stands in its place.
                    regChanges.AddRange(regs ?? new List<RegistryChangeInfo>());
                }
            }
            // The same SOS\ folder is passed for all three folder arguments; the parse later
            // reports it back as Sos_base_folder.
            Assert.True(Deployment.Build(_root, @"SOS\", @"SOS\", @"SOS\", installers, copies, delNodes, regChanges));
        }

        [Fact]
        public void Package_BuiltFromSignedManifests_IsParsedBackEndToEnd()
        {
            BuildPackage();
            var paras = new DUPluginParameters(_root);
            // Parse fills the parameters object passed by ref and returns whether the whole
            // package could be read.
            Assert.True(Deployment.Parse(ref paras));

            Assert.Equal(@"SOS\", paras.Sos_base_folder);
            Assert.Equal(new[] { 30, 37, 32 }, new[] { paras.SOSCopyEstimatedSeconds, paras.SoswimCopyEstimatedSeconds, paras.WinrewimCopyEstimatedSeconds });

            // Only setup.msi is an installer; extra.cab from the package_list is not counted as
            // one.
            InstallerInfo installer = Assert.Single(paras.WindowsInstallers);
            Assert.Equal("2.0.0.1", installer.Program.DisplayVersion);
            Assert.Equal(@"windows\setup.msi", installer.TargetPath);
            // Arguments, priority, estimated seconds and win_installer are read back as string,
            // int, int and bool.
            Assert.Equal(new object[] { "/x", 1, 90, true }, new object[] { installer.Arguments, installer.Priority, installer.EstimatedSeconds, installer.IsWinInstaller });

            // Every copy's source is a file of the package, and the targets sort into plain, sos.wim and winre.wim.
            Assert.Equal(4, paras.Copies.Count);
            // Each copy's source, joined under root\SOS\, must name a file BuildPackage wrote.
            Assert.All(paras.Copies, c => Assert.True(File.Exists(Utils.UnifyFileFullName(_root + @"\" + paras.Sos_base_folder + c.SourcePath))));
            // Two plain copies (a.exe, boot.efi), one sos.wim copy (x.dll) and one winre.wim copy
            // (y.sys); z.txt on MainOS gives no copy, which is why the count is four.
            Assert.Equal(new[] { 2, 1, 1 }, new[] { paras.Copies.Count(c => c.IsNonWimUpdate()), paras.Copies.Count(c => c.IsSosWimUpdate()), paras.Copies.Count(c => c.IsWreWimUpdate()) });

            Assert.Equal(2, paras.DelNodes.Count);
            DeleteNodeInfo reg = paras.DelNodes.Single(d => d.IsRegisterKey);
            // The registry delete node, written on MainOS in the manifest, is expected back with
            // partition Windows, with its key path and new data unchanged.
            Assert.Equal(new object[] { PartitionType.Windows, @"HKEY_LOCAL_MACHINE\SOFTWARE\K\Val", "1" }, new object[] { reg.Partition, reg.TargetPath, reg.NewData });
            DeleteNodeInfo wimDel = paras.DelNodes.Single(d => !d.IsRegisterKey);
            // The delete node written on TorritixSupport with the sos.wim container is expected
            // back as SOSWIM, with shouldmirror true kept as IsMirror.
            Assert.Equal(new object[] { PartitionType.SOSWIM, "/sources/sos.wim", true }, new object[] { wimDel.Partition, wimDel.Container, wimDel.IsMirror });

            RegistryChangeInfo change = Assert.Single(paras.RegistryChanges);
            Assert.Equal(PartitionType.SOSWIM, change.Partition);
            Assert.Equal("/sources/sos.wim", change.Container);
            TargetInfo target = Assert.Single(change.TargetInfos);
            // Hive and path are joined with a bar so one assertion checks both.
            Assert.Equal(@"HKEY_LOCAL_MACHINE|SYSTEM\Setup", target.Hive + "|" + target.Path);
            ActionInfo action = Assert.Single(target.ActionInfos);
            RegObjectInfo obj = Assert.Single(action.ObjInfos);
            // Type and OldName are null because the manifest's object gives neither.
            Assert.Equal(new[] { "set", null, "X", "DWORD", "4", null }, new[] { action.Name, obj.Type, obj.Name, obj.Kind, obj.Value, obj.OldName });

            // Per-partition files of the manifest copies: a container sends a TorritixSupport file to SOSWIM.
            Assert.Equal(new[] { PartitionType.TorritixSupport, PartitionType.ESP, PartitionType.Windows, PartitionType.SOSWIM, PartitionType.WINREWIM, PartitionType.MainOS },
                paras.PartitionFiles.Keys.ToArray());
            // Only a.exe stays under TorritixSupport; x.dll moved to SOSWIM because of its
            // container.
            Assert.Equal(@"\apps\a.exe", Assert.Single(paras.PartitionFiles[PartitionType.TorritixSupport]).FileInfo.TargetPath);
            Assert.Equal(@"\Windows\x.dll", Assert.Single(paras.PartitionFiles[PartitionType.SOSWIM]).FileInfo.TargetPath);
            // Order follows the manifest: the installer's file first, then the package_list file.
            Assert.Equal(new[] { "setup.msi", "extra.cab" }, paras.PartitionFiles[PartitionType.Windows].Select(f => f.FileInfo.TargetPath));

            string sosManifest = Path.Combine(_root, "BackendManifests", "manifest_sos.xml");
            // The parse has set the static build name from the SOS manifest's app_version.
            Assert.Equal("1.2.3.4", BackendManifestsCopy.VerBuildName);
            // The hash string joins the SHA-256 of the Windows manifest and then of the SOS
            // manifest with a colon, Windows first.
            Assert.Equal(Utils.GenSHA256HashStringFromFile(Path.Combine(_root, "BackendManifests", "manifest_windows.xml")) + ":" + Utils.GenSHA256HashStringFromFile(sosManifest),
                BackendManifestsCopy.HashString);
            Assert.Equal(new Version(1, 2, 3, 4), Backend.ManifestConfig.GetBackendSOSVersion(sosManifest));
            // The date element is read as year, month, day, then hour and minute after the
            // underscore.
            Assert.Equal(new DateTime(2024, 1, 31, 9, 30, 0), Backend.ManifestConfig.GetBackendSOSReleaseDate(sosManifest));

            // The local partition manifest is compared with the backend files by name and MD5 (case aside).
            XmlDocument localManifest = new XmlDocument();
            // Three local entries: the same file without the leading backslash and in lower case,
            // the same name with another MD5, and another name with the same MD5.
            localManifest.LoadXml("<localfiles><filenode><target_path>apps\\a.exe</target_path><md5>aa01</md5></filenode>" +
                                  "<filenode><target_path>\\apps\\a.exe</target_path><md5>AA02</md5></filenode><filenode><target_path>\\b.exe</target_path><md5>AA01</md5></filenode></localfiles>");
            Assert.True(Local.ManifestConfig.GetManifestConfig(PartitionType.TorritixSupport).ParseAllSubFiles(localManifest.DocumentElement, out List<LocalFileInfo> local));
            BackendFileInfo backendFile = paras.PartitionFiles[PartitionType.TorritixSupport][0];
            // isSameFile needs both name and MD5 to match, ignoring case and the leading
            // backslash; hasSameFileName checks the name alone.
            Assert.Equal(new[] { true, false, false }, local.Select(l => l.isSameFile(backendFile)));
            Assert.Equal(new[] { true, true, false }, local.Select(l => l.hasSameFileName(backendFile)));
        }

        [Theory]
        [InlineData("tampered")]
        [InlineData("malformed")]
        public void Package_WithBadManifestCopy_FailsToParse(string damage)
        {
            BuildPackage();
            string copy = Path.Combine(_root, "ManifestCopy", "manifest_sos_backend.xml");
            string text = File.ReadAllText(copy);
            // Either one MD5 in the signed copy is changed, or only the first half of the text is
            // kept (for a 2000-character file, the first 1000), leaving the XML unclosed; both
            // must fail.
            File.WriteAllText(copy, damage == "tampered" ? text.Replace("<md5>AA01</md5>", "<md5>AA09</md5>") : text.Substring(0, text.Length / 2));

            var paras = new DUPluginParameters(_root);
            Assert.False(Deployment.Parse(ref paras));
            // On failure no partition files are kept, and the version reader returns null for the
            // same copy.
            Assert.Empty(paras.PartitionFiles);
            Assert.Null(Backend.ManifestConfig.GetBackendSOSVersion(copy));
        }

        [Fact]
        public void Actions_WithBadDeleteNode_KeepCopiesAndDropDeleteNodes()
        {
            Directory.CreateDirectory(Path.Combine(_root, "SOS"));
            // The second delete node lacks ShouldMirror, which is what makes the delete-node
            // section fail while the copy section is still read.
            File.WriteAllText(Path.Combine(_root, "SOS", "actions.xml"),
                "<action><copies><copy><source_file>ESP\\a.efi</source_file><container/><driverInject>false</driverInject><target_path partition=\"ESP\">\\a.efi</target_path></copy></copies>" +
                "<deletenodes><deletenode><partition>ESP</partition><container/><register>False</register><target_path>\\b.efi</target_path><newdata/><ShouldMirror>False</ShouldMirror></deletenode>" +
                "<deletenode><partition>ESP</partition><container/><register>False</register><target_path>\\c.efi</target_path><newdata/></deletenode></deletenodes></action>");

            // The parse reports failure yet keeps the copies; both delete nodes and registry
            // changes come back null.
            Assert.False(SOSAction.Parse(Path.Combine(_root, "SOS"), out List<SOSCopyItem> copies, out List<DeleteNodeInfo> delNodes, out List<RegistryChangeInfo> regs));
            Assert.Equal(@"\a.efi", Assert.Single(copies).TargetPath);
            Assert.Null(delNodes);
            Assert.Null(regs);
        }

        [Fact]
        public void Actions_KeepDirectoryCopies_AndReportFailedSectionsAndSaves()
        {
            string sos = Path.Combine(_root, "SOS");
            var copies = new List<SOSCopyItem> { new SOSCopyItem(@"ESP\fonts", "ESP", @"\EFI\fonts", "", false, false) };
            // Null delete nodes and registry changes are accepted, and the build writes the copies
            // alone.
            Assert.True(SOSAction.Build(sos, copies, null, null));
            Assert.True(SOSAction.Parse(sos, out List<SOSCopyItem> read, out List<DeleteNodeInfo> delNodes, out List<RegistryChangeInfo> regs));
            // A source without a file extension, here a fonts directory, is read back with IsFile
            // false.
            Assert.Equal(new object[] { @"ESP\fonts", false }, new object[] { Assert.Single(read).SourcePath, read[0].IsFile });

            // A copy without its target fails the parse, though the delete nodes after it are read.
            File.WriteAllText(Path.Combine(sos, "actions.xml"),
                "<action><copies><copy><source_file>ESP\\a.efi</source_file><container/><driverInject>false</driverInject></copy></copies>" +
                "<deletenodes><deletenode><partition>ESP</partition><container/><register>False</register><target_path>\\b.efi</target_path><newdata/><ShouldMirror>False</ShouldMirror></deletenode></deletenodes></action>");
            // This time the copy section fails, so read is null, while the delete node after it is
            // still parsed.
            Assert.False(SOSAction.Parse(sos, out read, out delNodes, out regs));
            Assert.Null(read);
            Assert.Single(delNodes);

            // A file that cannot be written fails the build.
            File.Delete(Path.Combine(sos, "actions.xml"));
            // A directory now sits where actions.xml must be written, so the build cannot create
            // the file and returns false.
            Directory.CreateDirectory(Path.Combine(sos, "actions.xml"));
            Assert.False(SOSAction.Build(sos, copies, null, null));
        }

        [Fact]
        public void CustomAction_SignedManifest_GivesTheAnyPlatformSettings()
        {
            string path = Path.Combine(_root, "BackendManifests", "custom_action.xml");
            // A random signature shows that the value asserted below was read from this manifest.
            string signature = Guid.NewGuid().ToString("N");
            // Two platforms are signed: any and 0XYZ; the config is expected to take the any
            // platform's settings, so other.exe must not appear.
            TestSigning.SignManifest("<action><platform name=\"any\"><setting name=\"plugin.custom.installer.path\">tool.exe</setting>" +
                "<setting name=\"plugin.custom.installer.signature\">" + signature + "</setting><setting name=\"plugin.custom.installer.maxruns\">2</setting>" +
                "<setting name=\"plugin.custom.installer.expireafter\">2999-01-01T00:00:00Z</setting></platform>" +
                "<platform name=\"0XYZ\"><setting name=\"plugin.custom.installer.path\">other.exe</setting></platform></action>", path);

            Common.PostInstallConfig config = Common.PostInstallConfig.InitFrom(path);
            // maxruns is read as an unsigned int, and expireafter as a DateTime equal to the given
            // moment.
            Assert.Equal(new object[] { "tool.exe", signature, 2u, new DateTime(2999, 1, 1) }, new object[] { config.Path, config.Signature, config.MaxRuns, config.ExpireAfter });
            // With these values isValid must hold.
            Assert.True(config.isValid());
        }
    }
}
