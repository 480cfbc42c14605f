using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Mailbox;
using Microsoft.Win32;
using utilities;
using Xunit;

namespace Tests.Mailbox
{
    /// <summary>
    /// The shared mailbox through MainMailBox, as its callers use it, over the firmware stand-in's flash folder
    /// and the debug local file. MainMailBox and MBoxCipher are process-wide, so these tests run one at a time.
    /// </summary>
    [Collection("Mailbox")]
    public class MailboxTests : IDisposable
    {
        /// <summary>
        /// Static, so every test in the class shares this one folder; the GUID keeps separate test
        /// runs apart.
        /// </summary>
        static readonly string Root = Path.Combine(Path.GetTempPath(), "mailbox-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Runs once, before the first test of the class touches the mailbox, so every later
        /// instance sees the same system drive and flash folder.
        /// </summary>
        static MailboxTests()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("SystemDrive", Root);
            Environment.SetEnvironmentVariable("STUB_SOS_FLASH_DIR", Path.Combine(Root, "flash"));
            TestMachine.SetIds();
        }

        static MainMailBox Open(bool localFile)
        {
            // The file's path is fixed once per process, from the system drive of the first test that used the mailbox.
            Directory.CreateDirectory(Path.GetDirectoryName(MainMailBox.Local_Flush_Mailbox_File_FullPath));
            // The switch is written before GetInstance, so the instance loads from and saves to
            // the store the switch names; SavedFieldsLoadBackInNewInstance checks this through
            // GetLoadedFormat.
            UseLocalFile(localFile);
            return MainMailBox.GetInstance();
        }

        static void UseLocalFile(bool localFile)
        {
            // bool.ToString writes "True" or "False" as a string value.
            ExcalDebugSwitcher.SetDebugRegistryValue(ExcalDebugSwitcher.Agent_Debug_HKLM_Regsitry_Entry, "UseLocalFileSysForMailbox", localFile.ToString(), RegistryValueKind.String);
        }

        public void Dispose()
        {
            // Turning the switch off after each test means a test that ended on the local file
            // does not hand that store to the next test.
            UseLocalFile(false);
        }

        static WindowsUserSettings LocalUser(int i, string password)
        {
            // The SID, display name and account name all come from i, so two calls with the same i
            // and password build equal users; the overflow test compares its users with
            // Assert.Equal on that basis.
            return new WindowsUserSettings("S-1-5-21-100-" + i, "User " + i, @".\user" + i, UserRole.Admin, 1033, 1031, new WinAcctLocal(@".\user" + i, password));
        }

        /// <summary>
        /// One local account with a password and one MSA account; "secret-1" is one of the values
        /// the save test expects not to find in clear.
        /// </summary>
        static readonly List<WindowsUserSettings> Users = new List<WindowsUserSettings>
        {
            LocalUser(1, "secret-1"),
            new WindowsUserSettings("S-1-5-21-200-1", "Mia", "mia", UserRole.User, 1031, 1033, new WinAcctMSA("mia@mail.example", "12345")),
        };

        /// <summary>
        /// The second network also carries a user name; "wifi-pass-1" is searched for in the stored
        /// bytes.
        /// </summary>
        static readonly List<WifiNetwork> Wifis = new List<WifiNetwork>
        {
            new WifiNetwork("HomeNet", "wifi-pass-1", WifiSecurity.WPA2PSK),
            new WifiNetwork("Office", "wifi-pass-2", WifiSecurity.WEP, "corp-user"),
        };

        /// <summary>
        /// Every setter must report Success, and afterwards the mailbox is dirty; the values here
        /// are exactly the ones AssertFilled expects back.
        /// </summary>
        static void Fill(MainMailBox mb)
        {
            Assert.Equal(Results.Success, mb.SetWindowsUsers(Users));
            Assert.Equal(Results.Success, mb.SetWifiNetworks(Wifis));
            Assert.Equal(Results.Success, mb.SetIpv4Configurations(new List<IPV4Configuration> { new IPV4Configuration(false, 0x001122334455, new List<uint> { 0x08080808 }, 0xC0A80102, 0xFFFFFF00, 0xC0A80101) }));
            Assert.Equal(Results.Success, mb.SetWiredProxy(new ProxyServer("proxy.example", 8080, true, "pu", "proxy-pass")));
            Assert.Equal(Results.Success, mb.SetChatSettings(new ChatSettings("chat-token", "https://chat.example/x")));
            Assert.Equal(Results.Success, mb.SetWinVersion(new WindowsVersionInfo("Windows 10 Pro", "6.3", "19045", "Professional", "C:\\Windows", "C:\\Windows", "10", "0", "Windows 10")));
            Assert.Equal(Results.Success, mb.SetTimeZone(TimeZoneInfo.Utc));
            Assert.Equal(Results.Success, mb.SetHostName("desk-01"));
            Assert.Equal(Results.Success, mb.SetLocale(1031));
            Assert.Equal(Results.Success, mb.SetMyAccountRefreshToken("refresh-token"));
            Assert.Equal(Results.Success, mb.SetDDVAlterCodes(new List<string> { "A1", "B2" }));
            Assert.Equal(Results.Success, mb.SetSOSReasonCodes(new List<uint> { 3, 4 }));
            Assert.Equal(Results.Success, mb.SetRAIDEnabledFlag(true));
            Assert.Equal(Results.Success, mb.SetDBarLastStatus(7));
            Assert.Equal(Results.Success, mb.SetWebPortalURL("https://portal.example"));
            Assert.Equal(Results.Success, mb.SetHasUserAcceptedEULAFlag(true));
            Assert.Equal(Results.Success, mb.SetDiagsLogNumber("42"));
            Assert.Equal(Results.Success, mb.SetSOSRepairSessionID(11));
            Assert.Equal(Results.Success, mb.SetSOSRepairStatus(SosRepairStatus.Passed));
            Assert.Equal(Results.Success, mb.SetSOSRepairTimeStamp(636000000000000000));
            Assert.Equal(Results.Success, mb.SetLastPassedSOSRepairSessionID(10));
        }

        static void AssertFilled(MainMailBox mb)
        {
            // Loaded objects are new instances, so these list comparisons depend on the element
            // types' own equality.
            Assert.Equal(Users, mb.GetWindowsUsers());
            Assert.Equal(Wifis, mb.GetWifiNetworks());
            Assert.Equal(0xC0A80102u, mb.GetIpv4Configurations().Single().IP);
            Assert.Equal(new List<uint> { 0x08080808 }, mb.GetIpv4Configurations().Single().DNSs);
            // The proxy is compared through its Equal method rather than Assert.Equal.
            Assert.True(mb.GetWiredProxy().Equal(new ProxyServer("proxy.example", 8080, true, "pu", "proxy-pass")));
            Assert.Equal(new ChatSettings("chat-token", "https://chat.example/x"), mb.GetChatSettings());
            Assert.Equal("19045", mb.GetWinVersion().CurrentBuildNumber);
            Assert.Equal(TimeZoneInfo.Utc.Id, mb.GetTimeZone().Id);
            Assert.Equal("desk-01", mb.GetHostName());
            Assert.Equal(1031, mb.GetLocale());
            Assert.Equal("refresh-token", mb.GetMyAccountRefreshToken());
            Assert.Equal(new List<string> { "A1", "B2" }, mb.GetDDVAlterCodes());
            Assert.Equal(new List<uint> { 3, 4 }, mb.GetSOSReasonCodes());
            Assert.True(mb.IsRAIDEnabled());
            Assert.Equal(7u, mb.GetDBarLastStatus());
            Assert.Equal("https://portal.example", mb.GetWebPortalURL());
            Assert.True(mb.HasUserAcceptedEULA());
            Assert.Equal("42", mb.GetDiagsLogNumber());
            Assert.Equal(11u, mb.GetSOSRepairSessionID());
            Assert.Equal(SosRepairStatus.Passed, mb.GetSOSRepairStatus());
            Assert.Equal(636000000000000000, mb.GetSOSRepairTimeStamp());
            Assert.Equal(10u, mb.GetLastPassedRepairSessionID());
        }

        static byte[] Flash()
        {
            // The raw bytes the bridge keeps in flash, read without going through MainMailBox.
            return DiagDriverBridge.Instance.ReadMailboxFromFlash();
        }

        static bool Contains(byte[] data, string text)
        {
            // A secret stored as plain UTF-8 shows up in the decoded text, whichever format holds
            // it.
            return Encoding.UTF8.GetString(data).Contains(text);
        }

        [Theory]
        [InlineData(false, MailboxType.ProtoBuffer)]
        [InlineData(true, MailboxType.Json)]
        public void SavedFieldsLoadBackInNewInstance(bool localFile, MailboxType format)
        {
            using (MainMailBox mb = Open(localFile))
            {
                // The mailbox is emptied first, so data left by earlier tests in the shared store
                // cannot satisfy the checks.
                Assert.Equal(Results.Success, mb.ResetData(true));
                Fill(mb);
                Assert.True(mb.IsDirty());
                Assert.True(mb.Save(true, true));
                // A save with the first argument true clears the dirty flag; the export test shows
                // a mailbox still dirty after Save(false, false) and an export.
                Assert.False(mb.IsDirty());
            }
            byte[] stored = localFile ? File.ReadAllBytes(MainMailBox.Local_Flush_Mailbox_File_FullPath) : Flash();
            // Neither store may hold the Wi-Fi password, the local account password or the refresh
            // token in clear.
            Assert.False(Contains(stored, "wifi-pass-1") || Contains(stored, "secret-1") || Contains(stored, "refresh-token"));
            // The flash record's proxy password is a plain string field; the JSON file encrypts it.
            Assert.Equal(format == MailboxType.ProtoBuffer, Contains(stored, "proxy-pass"));

            // A second Open after the using block has disposed the first must load from the same
            // store and report the format the theory expects.
            using (MainMailBox mb = Open(localFile))
            {
                Assert.Equal(format, mb.GetLoadedFormat());
                AssertFilled(mb);
            }
        }

        [Fact]
        public void MailboxSavedWithoutRepairSessionLoadsAnEmptySession()
        {
            // The JSON store's own serializer, as JsonPersistableMailbox uses it.
            Type data = typeof(MainMailBox).Assembly.GetType("Mailbox.MailboxData");
            // true lets Activator use MailboxData's non-public constructor.
            string saved = Encoding.UTF8.GetString(Utils.AsJSONBytes(Activator.CreateInstance(data, true)));
            Assert.Contains("\"sosRepairSessionInfo\"", saved);
            // Removes the key together with its flat object and a preceding comma, for example
            // ...,"sosRepairSessionInfo":{"id":0}} becomes ...}; [^}]* only matches an object with
            // no nested braces.
            saved = Regex.Replace(saved, ",?\"sosRepairSessionInfo\":\\{[^}]*\\}", "");
            // MailboxData is cast to IMailBox, so the session id is read through the same
            // interface the mailbox exposes.
            IMailBox loaded = (IMailBox)Utils.AsJSONObject(Encoding.UTF8.GetBytes(saved), data);
            Assert.Equal(0u, loaded.GetSOSRepairSessionID());
        }

        [Fact]
        public void ExportWithoutPrivateFieldsKeepsLiveMailbox()
        {
            string json = Path.Combine(Root, "export.json");
            using (MainMailBox mb = Open(false))
            {
                Fill(mb);
                // Saves without the flush flag, so the export below runs while the mailbox is
                // still dirty.
                Assert.True(mb.Save(false, false));
                Assert.True(mb.Export2LocalFile(json, MailboxType.Json, true));
                // A one-off export leaves the change to the periodic flush.
                Assert.True(mb.IsDirty());
                Assert.True(mb.Save(true, false));
                Assert.True(mb.Export2LocalFile(json, MailboxType.Json, true));
                // The ProtoBuffer export goes to the debug local file's path, so the Open(true)
                // below loads it as its store.
                Assert.True(mb.Export2LocalFile(MainMailBox.Local_Flush_Mailbox_File_FullPath, MailboxType.ProtoBuffer, true));
                // The live mailbox still holds every private field after both exports.
                AssertFilled(mb);
            }
            // The MSA account's e-mail is private and must be left out of the JSON export.
            Assert.False(Contains(File.ReadAllBytes(json), "mia@mail.example"));

            // A load after an export without private fields still reads the local passwords.
            using (MainMailBox mb = Open(false))
            {
                AssertFilled(mb);
            }

            using (MainMailBox mb = Open(true))
            {
                // The export has no passwords for Wi-Fi or local users and no proxy password, but
                // it keeps the MSA account type and the proxy login name.
                Assert.Equal(MailboxType.ProtoBuffer, mb.GetLoadedFormat());
                Assert.Equal(new[] { "", "" }, mb.GetWifiNetworks().Select(w => w.Password));
                Assert.True(string.IsNullOrEmpty(((WinAcctLocal)mb.GetWindowsUsers()[0].AccountInfo).Password));
                Assert.Equal(AccountType.MSA, mb.GetWindowsUsers()[1].GetAcctType());
                Assert.Equal("pu", mb.GetWiredProxy().loginName);
                Assert.Equal("", mb.GetWiredProxy().passwd);
            }
            // Putting the JSON export in the local file's place shows that the JSON loader also
            // leaves the proxy password empty.
            File.Copy(json, MainMailBox.Local_Flush_Mailbox_File_FullPath, true);
            using (MainMailBox mb = Open(true))
            {
                Assert.Equal(MailboxType.Json, mb.GetLoadedFormat());
                Assert.Equal("", mb.GetWiredProxy().passwd);
            }
        }

        [Fact]
        public void ResetEmptiesFlashAndFileUnlessFlashIsNewer()
        {
            using (MainMailBox mb = Open(true))
            {
                Fill(mb);
                Assert.True(mb.Save(true, false));
                // With the local file as the store, a reset empties the mailbox in memory and
                // deletes the file.
                Assert.Equal(Results.Success, mb.ResetData());
                Assert.Null(mb.GetWindowsUsers());
            }
            Assert.False(File.Exists(MainMailBox.Local_Flush_Mailbox_File_FullPath));

            using (MainMailBox mb = Open(false))
            {
                Fill(mb);
                Assert.True(mb.Save(true, false));
                // With flash as the store, a reset zeroes every flash byte, and a fresh load finds
                // no users.
                Assert.Equal(Results.Success, mb.ResetData());
            }
            Assert.True(Flash().All(b => b == 0));
            using (MainMailBox mb = Open(false))
            {
                Assert.Null(mb.GetWindowsUsers());
            }

            // Data stamped with a newer security number than this code knows is not wiped, unless forced.
            byte[] newer = new byte[64];
            // A 64-byte record whose text header is followed by zeros; only the header matters to
            // ResetDataNVRAM.
            Encoding.ASCII.GetBytes("gpb:1.0:0:0:2").CopyTo(newer, 0);
            Assert.True(DiagDriverBridge.Instance.DumpMailboxToFlash(newer));
            // Without force the newer record is kept and AccessDenied is returned; with force it
            // is zeroed like any other.
            Assert.Equal(Results.AccessDenied, MainMailBox.ResetDataNVRAM());
            Assert.Equal(Results.Success, MainMailBox.ResetDataNVRAM(true));
            Assert.True(Flash().All(b => b == 0));
        }

        [Fact]
        public void OverflowDropsLastWifiNetworksUntilMailboxFits()
        {
            // Ten users with 128-character passwords and ten networks with long names, passwords
            // and user names; the test expects them not to fit in flash all at once.
            List<WindowsUserSettings> users = Enumerable.Range(1, 10).Select(i => LocalUser(i, new string('p', 128))).ToList();
            List<WifiNetwork> wifis = Enumerable.Range(0, 10).Select(i => new WifiNetwork("Network-" + i + new string('n', 20), new string('w', 60), WifiSecurity.WPA2PSK, new string('u', 60))).ToList();
            List<WifiNetwork> kept;
            using (MainMailBox mb = Open(false))
            {
                Assert.Equal(Results.Success, mb.SetWindowsUsers(users));
                Assert.Equal(Results.Success, mb.SetWifiNetworks(wifis));
                Assert.True(mb.Save(true, false));
                kept = mb.GetWifiNetworks();
            }
            // Networks are dropped from the end only: the kept list is a non-empty prefix that is
            // shorter than the one given.
            Assert.InRange(kept.Count, 1, 9);
            Assert.Equal(wifis.Take(kept.Count), kept);
            using (MainMailBox mb = Open(false))
            {
                Assert.Equal(kept, mb.GetWifiNetworks());
                // All ten users survive the trim, and a reload gives the same trimmed network
                // list.
                Assert.Equal(users, mb.GetWindowsUsers());
            }
        }

        [Fact]
        public void FirmwareFlagsAreReadBackAndAFailedCallFreesTheMutex()
        {
            DiagDriverBridge bridge = DiagDriverBridge.Instance;
            // Both setters must succeed, and the BIOS-connect flag must read back as set.
            Assert.True(bridge.SetSosEnabled(false));
            Assert.True(bridge.EanbleBIOSConnected(true));
            Assert.True(bridge.IsBIOSConnectEnabled());

            // A flag the firmware cannot read throws on one thread; the next caller still gets the mutex.
            string flag = Path.Combine(Environment.GetEnvironmentVariable("STUB_SOS_FLASH_DIR"), "BiosConnectEnabled");
            // A value that does not parse makes the flag's read throw a FormatException.
            File.WriteAllText(flag, "unreadable");
            Exception thrown = null;
            // The read runs on a thread of its own, which then ends; if the lock that read took
            // were not given back when it threw, the call below would block or fail to get it.
            System.Threading.Thread caller = new System.Threading.Thread(() => { try { bridge.IsBIOSConnectEnabled(); } catch (Exception ex) { thrown = ex; } });
            caller.Start();
            caller.Join();
            Assert.IsType<FormatException>(thrown);
            // The call must come back with a result rather than hang.
            Assert.False(bridge.EanbleBIOSConnected(false));
        }

        [Fact]
        public void LocalAccountCredentialIsCheckedAgainstTheGivenHashOrNameAndPassword()
        {
            WinAcctLocal account = new WinAcctLocal(@".\user1", "secret-1");
            Assert.True(WinAcctLocal.hasSameCredential(account, @".\user1", "secret-1"));
            Assert.False(WinAcctLocal.hasSameCredential(account, @".\user1", "secret-2"));
            // An account built with no password and only the first account's CredHashCode still
            // matches the right name and password, so the check works from the hash alone.
            Assert.True(WinAcctLocal.hasSameCredential(new WinAcctLocal(@".\user1", null, account.CredHashCode), @".\user1", "secret-1"));
        }

        [Fact]
        public void CipherDecryptsOnlyWithTheSeedsItEncryptedWith()
        {
            // No mailbox instance stays open while the cipher's static fields are swapped below.
            MainMailBox.GetInstance().Dispose();
            byte[] plain = Encoding.UTF8.GetBytes("a secret");
            byte[] sealedData = MBoxCipher.GetInstance().EncryptData(plain);
            Assert.NotEqual(plain, sealedData);
            Assert.Equal(plain, MBoxCipher.GetInstance().DecryptData(sealedData));

            // Another machine: other hardware ids give other seeds.
            FieldInfo[] singletons = new[] { "_instance", "_cipher" }.Select(n => typeof(MBoxCipher).GetField(n, BindingFlags.NonPublic | BindingFlags.Static)).ToArray();
            object[] saved = singletons.Select(f => f.GetValue(null)).ToArray();
            try
            {
                Array.ForEach(singletons, f => f.SetValue(null, null));
                Assert.True(MBoxCipher.SetCryptoSeeds("s:OTHERTAG", "s:PPID-0001", "s:0A1B"));
                // A cipher seeded with other ids must not give back the plain text.
                Assert.NotEqual(plain, MBoxCipher.GetInstance().DecryptData(sealedData));
            }
            finally
            {
                // The saved singletons are restored, so later tests decrypt with the seeds this
                // process started with.
                for (int i = 0; i < singletons.Length; i++)
                {
                    singletons[i].SetValue(null, saved[i]);
                }
            }
        }
    }
}
