/*
 * Converts mailbox data between the in-memory IMailBox form and a Protocol Buffers byte array, in
 * both directions. InitFromByteArray parses the bytes into a MailboxProtobuf.Mailbox and copies
 * each section into a new MailboxData. AsByteArray walks the same sections through builders and
 * then serializes the message. Wi-Fi passwords, the chat continuity token, the account refresh
 * token and local user passwords pass through EncryptString and DecryptString, which wrap the
 * shared MBoxCipher instance and UTF-8. The one instance flag, set by
 * ExcludePrivateFieldsFromSave, is read in both directions, so it should be set before either
 * call.
 */
namespace Mailbox {
    using System;
    using System.Collections.Generic;
    using Google.ProtocolBuffers;
    using utilities;

    /// <summary>
    /// Holds no state apart from _excludePrivateFields; every enum converter and crypto helper is
    /// static, and only getWinUser and the two public conversions read the flag.
    /// </summary>
    internal class GProtoBufferPersistableMailbox : IPersistableMailbox {
        /// <summary>
        /// Returned unchanged by GetMailboxVersion; AsByteArray never writes it into the serialized
        /// message.
        /// </summary>
        private const string _version = "1.0";
        /// <summary>
        /// When true, AsByteArray leaves out proxy and Wi-Fi passwords and saves local accounts
        /// with an empty password, and getWinUser blanks local passwords on load.
        /// </summary>
        private bool _excludePrivateFields = false;
        /// <summary>
        /// Fallback returned by ConvertRoleWin2Proto for any role other than Admin, User and Guest.
        /// </summary>
        private const MailboxProtobuf.UserRole Default_Proto_Role = MailboxProtobuf.UserRole.Guest;
        private const Mailbox.UserRole Default_Win_Role = Mailbox.UserRole.Guest;
        /// <summary>
        /// Account type that getPBUser writes when an account is neither Local nor MSA; getWinUser
        /// drops such users when loading.
        /// </summary>
        private const MailboxProtobuf.AcctType Default_Proto_AcctType = MailboxProtobuf.AcctType.Unknown;
        private const Mailbox.AccountType Default_Win_AcctType = Mailbox.AccountType.Unkonwn;
        /// <summary>
        /// Fallback for ConvertWifiSecurityWin2Proto; the reverse converter also falls back to
        /// WPA2PSK, but as a literal.
        /// </summary>
        private const MailboxProtobuf.WifiSecurity Default_Proto_WifiSec = MailboxProtobuf.WifiSecurity.WPA2PSK;

        public string GetMailboxVersion() {
            return _version;
        }

        /// <summary>
        /// Because of the default argument, a call with no argument turns exclusion off.
        /// </summary>
        public void ExcludePrivateFieldsFromSave(bool excludePrivateFields = false) {
            _excludePrivateFields = excludePrivateFields;
        }

        public bool ShouldExcludePrivateFieldsFromSave {
            get {
                return _excludePrivateFields;
            }
        }

        /// <summary>
        /// Returns null after a fatal log when the buffer cannot be parsed; otherwise returns a
        /// MailboxData filled section by section. Optional lists and proxies are copied only when
        /// present, so their setters are not called at all for absent data.
        /// </summary>
        public IMailBox InitFromByteArray(byte[] buffer) {
            Utils.Log.Debug("GProtoBufferMailbox InitFromByteArray enter");
            // Shared by every decrypt step below; each DecryptString call resets it to null first,
            // so a failed decrypt never carries over the previous section's value.
            string decryptedStr;
            MailboxData mailboxData = new MailboxData();
            MailboxProtobuf.Mailbox.Builder mailboxBld = MailboxProtobuf.Mailbox.CreateBuilder();
            MailboxProtobuf.Mailbox mailbox;
            try {
                // MergeFrom parses the wire bytes into the builder and Build produces the
                // immutable message; a truncated or malformed buffer throws here and ends the
                // load.
                mailbox = mailboxBld.MergeFrom(buffer).Build();
            } catch(Exception e) {
                Utils.Log.Fatal("mailboxBld.MergeFrom(buffer).Build() failed. Exception:" + e);
                return null;
            }
            Utils.Log.Debug("GProtoBufferMailbox InitFromByteArray after build mailboxData");
            // The OS profile and its Windows version are dereferenced right after these checks.
            Utils.Log.FatalIf(mailbox.MainOSProfile != null, "InitFromByteArray mailboxData.MainOSProfile is null!");
            Utils.Log.FatalIf(mailbox.MainOSProfile.WinVersion != null, "InitFromByteArray mailboxData.MainOSProfile.WinVersion is null!");

            MailboxProtobuf.WindowsVersion winVerPB = mailbox.MainOSProfile.WinVersion;
            Utils.Log.FatalIf(winVerPB != null, "mailboxData.MainOSProfile.WinVersion shouldn't be null!");
            Utils.Log.Debug("OSFriendlyName:" + winVerPB.OsName);

            // Argument order must match the WindowsVersionInfo constructor; AsByteArray writes the
            // same nine values back by property name.
            WindowsVersionInfo winVerWin = new WindowsVersionInfo(
                                               winVerPB.ProductName,
                                               winVerPB.CurrentVersion,
                                               winVerPB.CurrentBuildNumber,
                                               winVerPB.EditionID,
                                               winVerPB.PathName,
                                               winVerPB.SystemRoot,
                                               winVerPB.CurrentMajorVersion,
                                               winVerPB.CurrentMinorVersion,
                                               winVerPB.OsName);
            mailboxData.SetWinVersion(winVerWin);
            Utils.Log.FatalIf(mailbox.MainOSProfile.TimeZone != null, "InitFromByteArray mailboxData.MainOSProfile.TimeZone is null!");
            // The time zone travels as the string made by
            // TimeZoneSARemediation.GenSerializedString in AsByteArray, so both directions depend
            // on that one format.
            TimeZoneInfo timezone = TimeZoneSARemediation.FromSerializedString(mailbox.MainOSProfile.TimeZone.SerializedData);
            mailboxData.SetTimeZone(timezone);
            string hostnamePB = mailbox.MainOSProfile.HostName;
            mailboxData.SetHostName(hostnamePB);
            int localePB = mailbox.MainOSProfile.Locale;
            mailboxData.SetLocale(localePB);
            bool isWinREDisabledByRepair = mailbox.MainOSProfile.IsWinREDisabledByRepair;
            mailboxData.SetWinREDisabledByRepair(isWinREDisabledByRepair);
            MailboxProtobuf.NetworkConfig netConfig = mailbox.NetConfig;
            Utils.Log.FatalIf(netConfig != null, "Coding miss: netConfig is null in protobuf mailboxData");

            // Each wired entry is rebuilt from DHCP flag, MAC, DNS list, IP, mask and gateway; an
            // empty list leaves the mailbox's IPv4 configurations unset rather than set to an
            // empty list.
            IList<MailboxProtobuf.IPV4Configuration> ipv4PBs = netConfig.WiredIPv4List;
            if(ipv4PBs != null && 0 < ipv4PBs.Count) {
                List<IPV4Configuration> ipv4s = new List<IPV4Configuration>();
                foreach(MailboxProtobuf.IPV4Configuration ipv4PB in ipv4PBs) {
                    Mailbox.IPV4Configuration ipv4Win = new Mailbox.IPV4Configuration(ipv4PB.ShouldUseDHCP, ipv4PB.MacAddress, ipv4PB.DNSList, ipv4PB.IP, ipv4PB.Mask, ipv4PB.Gateway);
                    ipv4s.Add(ipv4Win);
                }

                mailboxData.SetIpv4Configurations(ipv4s);
            }

            // wired proxy
            ProxyServer winProxy = null;
            MailboxProtobuf.ProxyConfig pbProxy = netConfig.WiredProxy;
            // A proxy is restored only when it names a server. Credentials are kept only if
            // AuthFlag is set and at least one of user name or password is non-empty; for example
            // AuthFlag true with both empty yields a proxy with auth off and empty credentials.
            if(pbProxy != null && !string.IsNullOrWhiteSpace(pbProxy.ProxyServer)) {
                if(pbProxy.AuthFlag && (!string.IsNullOrEmpty(pbProxy.UserName) || !string.IsNullOrEmpty(pbProxy.Passwd))) {
                    // The server name is trimmed, so "  host  " is stored as "host".
                    winProxy = new ProxyServer(pbProxy.ProxyServer.Trim(), pbProxy.PortNum, true, pbProxy.UserName, pbProxy.Passwd);
                } else {
                    winProxy = new ProxyServer(pbProxy.ProxyServer.Trim(), pbProxy.PortNum, false, "", "");
                }

                mailboxData.SetWiredProxy(winProxy);
            }

            // wifi wireless
            IList<MailboxProtobuf.WifiNetwork> wifiPBs = netConfig.WIFIConnectionList;
            // Each network's password is decrypted on its own; a network whose password fails to
            // decrypt is logged and dropped while the others are kept.
            if(wifiPBs != null && 0 < wifiPBs.Count) {
                List<Mailbox.WifiNetwork> wifis = new List<Mailbox.WifiNetwork>();
                foreach(MailboxProtobuf.WifiNetwork wifiPB in wifiPBs) {
                    bool decryptRet;
                    // An absent or empty password counts as success with a null password, which
                    // matches AsByteArray writing no password for empty values or when private
                    // fields are excluded.
                    if(wifiPB.Password != null && 0 < wifiPB.Password.Length) {
                        decryptRet = DecryptString(wifiPB.Password.ToByteArray(), out decryptedStr);
                    } else {
                        decryptRet = true;
                        decryptedStr = null;
                    }

                    if(decryptRet) {
                        Mailbox.WifiNetwork wifiWin = new Mailbox.WifiNetwork(wifiPB.SSID, decryptedStr, ConvertSecurityProto2Win(wifiPB.Security), wifiPB.UserName);
                        wifis.Add(wifiWin);
                    } else {
                        utilities.Utils.Log.Error("DecryptString failed for WIFI SSID:" + wifiPB.SSID);
                    }
                }

                // The list is set even if every network failed to decrypt, in which case it is
                // empty.
                mailboxData.SetWifiNetworks(wifis);
            }

            // wifi proxy
            pbProxy = netConfig.WifiProxy;
            // Same credential rules as the wired proxy, with IsNullOrEmpty as the server-name
            // test.
            if(pbProxy != null && !string.IsNullOrEmpty(pbProxy.ProxyServer)) {
                if(pbProxy.AuthFlag && (!string.IsNullOrEmpty(pbProxy.UserName) || !string.IsNullOrEmpty(pbProxy.Passwd))) {
                    winProxy = new ProxyServer(pbProxy.ProxyServer.Trim(), pbProxy.PortNum, true, pbProxy.UserName, pbProxy.Passwd);
                } else {
                    winProxy = new ProxyServer(pbProxy.ProxyServer.Trim(), pbProxy.PortNum, false, "", "");
                }

                mailboxData.SetWifiProxy(winProxy);
            }

            // SOSRepairSessionID
            var sosInfoPB = mailbox.SosRepairSessionInfo;
            mailboxData.SetSOSRepairSessionID(sosInfoPB.Repairsessionid);
            // CovertRepairStatusProto2Win turns any status it does not list into Notstarted.
            mailboxData.SetSOSRepairStatus(CovertRepairStatusProto2Win(sosInfoPB.Repairstatus));
            mailboxData.SetSOSRepairTimeStamp(sosInfoPB.Repairtimestamp);
            mailboxData.SetSOSRepairAttempts(sosInfoPB.Repairattempts);
            mailboxData.SetLastPassedSOSRepairSessionID(sosInfoPB.Lastpassedrepairid);

            // windows users and settings.  i.e. prefs
            IList<MailboxProtobuf.UserPreference> usersPB = mailbox.UserPreferencesList;
            // getWinUser returns null for unknown account types, missing account data or a
            // decoding exception; those users are skipped, so the restored list can be shorter
            // than the stored one.
            if(usersPB != null && 0 < usersPB.Count) {
                List<WindowsUserSettings> winUsers = new List<WindowsUserSettings>();
                foreach(MailboxProtobuf.UserPreference userPB in usersPB) {
                    WindowsUserSettings userWin = getWinUser(userPB);
                    if(userWin != null) {
                        winUsers.Add(userWin);
                    }
                }

                // Set whenever the message had users, even when every one was dropped and the list
                // is empty.
                mailboxData.SetWindowsUsers(winUsers);
            }

            ByteString chatContBytes = mailbox.ChatContinuityToken;
            // The decrypt result is ignored: on failure decryptedStr is left null and the chat
            // settings get a null token alongside the URL.
            if(chatContBytes != null && 0 < chatContBytes.Length) {
                DecryptString(chatContBytes.ToByteArray(), out decryptedStr);
            } else {
                decryptedStr = null;
            }

            string chatSpecUrl = mailbox.ChatSpecURL;
            mailboxData.SetChatSettings(new ChatSettings(decryptedStr, chatSpecUrl));

            // web portal
            string webPortalUrl = mailbox.WebportalURL;
            mailboxData.SetWebPortalURL(webPortalUrl);

            // my account refresh token
            DecryptString(mailbox.MyAccountRefreshToken.ToByteArray(), out decryptedStr);
            mailboxData.SetMyAccountRefreshToken(decryptedStr);

            // DDVAlterCodes
            mailboxData.SetDDVAlterCodes(mailbox.DDVAlterCodesList);

            // SOSReasonCodes
            mailboxData.SetSOSReasonCodes(mailbox.SOSReasonCodesList);

            var miscFlags = mailbox.MiscFlags;
            // AsByteArray always writes MiscFlags but sets only flags that are true and a DBar
            // status that is non-zero.
            if(miscFlags != null) {
                mailboxData.SetRAIDEnabledFlag(miscFlags.IsRaidActivated);
                mailboxData.SetSoftwareBasedEncryptionFlag(miscFlags.IsSoftBasedEncryptionUsed);
                mailboxData.SetDBarLastStatus(miscFlags.DBarStatusCode);
            }

            mailboxData.SetUserActivityLogPath(mailbox.UserActivityLogPath);
            mailboxData.SetHasUserAcceptedEULAFlag(mailbox.HasUserAcceptedEULA);

            string heartbeatMsgHash = mailbox.HeartbeatMsgHash;
            mailboxData.SetHeartbeatMsgHash(heartbeatMsgHash);

            var diagsLogNumber = mailbox.DiagsLogNumber;
            // Copied only when the message yields a non-null string; AsByteArray likewise writes
            // it only when it is non-null.
            if (diagsLogNumber != null) {
                 mailboxData.SetDiagsLogNumber(diagsLogNumber);
            }

            return mailboxData;
        }

        /// <summary>
        /// Builds the protobuf message section by section from mailboxData and returns its bytes,
        /// or null after a fatal log if building or serializing throws. Values that are null,
        /// empty, whitespace or invalid are mostly left unset, and secrets follow
        /// ShouldExcludePrivateFieldsFromSave.
        /// </summary>
        public byte[] AsByteArray(IMailBox mailboxData) {
            MailboxProtobuf.Mailbox.Builder mailboxBld = MailboxProtobuf.Mailbox.CreateBuilder();

            // network config
            MailboxProtobuf.NetworkConfig.Builder netConfigBld = MailboxProtobuf.NetworkConfig.CreateBuilder();

            // wired static ipv4 config
            MailboxProtobuf.IPV4Configuration.Builder pbIPv4Bld;
            List<Mailbox.IPV4Configuration> ipv4Configurations = mailboxData.GetIpv4Configurations();

            if(ipv4Configurations != null && 0 < ipv4Configurations.Count) {
                foreach(Mailbox.IPV4Configuration ipv4Win in ipv4Configurations) {
                    // A fresh builder for each entry keeps values from one configuration from
                    // carrying into the next.
                    pbIPv4Bld = MailboxProtobuf.IPV4Configuration.CreateBuilder();

                    pbIPv4Bld.SetShouldUseDHCP(ipv4Win.DHCP);

                    // Each address is written only when it passes the UInt32 validity check;
                    // otherwise that field stays unset in the message.
                    if(Utils.IsValidIPv4AddressUInt32(ipv4Win.IP)) {
                        pbIPv4Bld.SetIP(ipv4Win.IP);
                    }

                    if(Utils.IsValidIPv4AddressUInt32(ipv4Win.Mask)) {
                        pbIPv4Bld.SetMask(ipv4Win.Mask);
                    }

                    if(Utils.IsValidIPv4AddressUInt32(ipv4Win.Gateway)) {
                        pbIPv4Bld.SetGateway(ipv4Win.Gateway);
                    }

                    if(Utils.IsValidMacAddressUInt64(ipv4Win.MacAddress)) {
                        pbIPv4Bld.SetMacAddress(ipv4Win.MacAddress);
                    }

                    // DNS servers are appended as a repeated field; a null list writes none.
                    if(ipv4Win.DNSs != null) {
                        pbIPv4Bld.AddRangeDNS(ipv4Win.DNSs);
                    }

                    // Entries are added in list order, so a reload returns them in the same order.
                    netConfigBld.AddWiredIPv4(pbIPv4Bld.Build());
                }
            }

            // wired proxy
            MailboxProtobuf.ProxyConfig.Builder pbProxyBld = null;
            var proxyWin = mailboxData.GetWiredProxy();
            // Only proxies that pass IsValid are stored. The user name is written only when
            // authFlag is set, and the password only when private fields are not excluded, so an
            // excluded save keeps the user name but not the password.
            if(proxyWin != null && proxyWin.IsValid()) {
                pbProxyBld = MailboxProtobuf.ProxyConfig.CreateBuilder();

                pbProxyBld.SetProxyServer(proxyWin.proxyName);
                pbProxyBld.SetPortNum(proxyWin.port);
                pbProxyBld.SetAuthFlag(proxyWin.authFlag);
                if(proxyWin.authFlag) {
                    pbProxyBld.SetUserName(proxyWin.loginName);
                    if(!ShouldExcludePrivateFieldsFromSave) {
                        pbProxyBld.SetPasswd(proxyWin.passwd);
                    }
                }

                netConfigBld.SetWiredProxy(pbProxyBld.Build());
            }

            // wifi wireless configs
            List<Mailbox.WifiNetwork> wifiNetworks = mailboxData.GetWifiNetworks();
            if(wifiNetworks != null && 0 < wifiNetworks.Count) {
                foreach(Mailbox.WifiNetwork wifiWin in wifiNetworks) {
                    MailboxProtobuf.WifiNetwork.Builder wifiPBBld = MailboxProtobuf.WifiNetwork.CreateBuilder();

                    wifiPBBld.SetSSID(wifiWin.SSID);

                    // The password is encrypted with the mailbox cipher and stored as bytes; an
                    // excluded or empty password leaves the field unset, and InitFromByteArray
                    // reads that back as a null password.
                    if(!ShouldExcludePrivateFieldsFromSave &&
                        !string.IsNullOrEmpty(wifiWin.Password)) {
                        var cypherText = EncryptString(wifiWin.Password);
                        Google.ProtocolBuffers.ByteString encryptedBlockPB = ByteString.CopyFrom(cypherText);
                        wifiPBBld.SetPassword(encryptedBlockPB);
                    }
                    if(!string.IsNullOrEmpty(wifiWin.User)) {
                        wifiPBBld.SetUserName(wifiWin.User);
                    }

                    // Unknown security values are logged and stored as WPA2PSK.
                    wifiPBBld.SetSecurity(ConvertWifiSecurityWin2Proto(wifiWin.Security));

                    netConfigBld.AddWIFIConnection(wifiPBBld.Build());
                }
            }

            // wifi proxy
            pbProxyBld = null;
            proxyWin = mailboxData.GetWifiProxy();
            // Same rules as the wired proxy above, writing to the Wi-Fi proxy field.
            if(proxyWin != null && proxyWin.IsValid()) {
                pbProxyBld = MailboxProtobuf.ProxyConfig.CreateBuilder();

                pbProxyBld.SetProxyServer(proxyWin.proxyName);
                pbProxyBld.SetPortNum(proxyWin.port);
                pbProxyBld.SetAuthFlag(proxyWin.authFlag);
                if(proxyWin.authFlag) {
                    pbProxyBld.SetUserName(proxyWin.loginName);
                    if(!ShouldExcludePrivateFieldsFromSave) {
                        pbProxyBld.SetPasswd(proxyWin.passwd);
                    }
                }

                netConfigBld.SetWifiProxy(pbProxyBld.Build());
            }

            // NetConfig is set even when every section above was skipped, so the message always
            // carries the network config that InitFromByteArray reads.
            mailboxBld.SetNetConfig(netConfigBld.Build());

            // SOSRepairSessionID
            MailboxProtobuf.SosRepairSessionInfo.Builder sosInfoBld = MailboxProtobuf.SosRepairSessionInfo.CreateBuilder();
            sosInfoBld.Repairsessionid = mailboxData.GetSOSRepairSessionID();
            sosInfoBld.Repairtimestamp = mailboxData.GetSOSRepairTimeStamp();
            sosInfoBld.Repairattempts = mailboxData.GetSOSRepairAttempts();
            sosInfoBld.Repairstatus = CovertRepairStatusWin2Proto(mailboxData.GetSOSRepairStatus());
            sosInfoBld.Lastpassedrepairid = mailboxData.GetLastPassedRepairSessionID();
            mailboxBld.SetSosRepairSessionInfo(sosInfoBld.Build());

            // winver
            MailboxProtobuf.WindowsVersion.Builder pbWinVerBld = MailboxProtobuf.WindowsVersion.CreateBuilder();
            // winVerWin is dereferenced directly, so GetWinVersion must return an object.
            var winVerWin = mailboxData.GetWinVersion();

            pbWinVerBld.ProductName = winVerWin.ProductName;
            pbWinVerBld.CurrentVersion = winVerWin.CurrentVersion;
            pbWinVerBld.CurrentBuildNumber = winVerWin.CurrentBuildNumber;
            pbWinVerBld.EditionID = winVerWin.EditionID;
            pbWinVerBld.PathName = winVerWin.PathName;
            pbWinVerBld.SystemRoot = winVerWin.SystemRoot;
            pbWinVerBld.CurrentMajorVersion = winVerWin.CurrentMajorVersion;
            pbWinVerBld.CurrentMinorVersion = winVerWin.CurrentMinorVersion;
            pbWinVerBld.OsName = winVerWin.OSName;

            // timezone
            MailboxProtobuf.TimeZoneInformation.Builder pbTimeZoneBld = MailboxProtobuf.TimeZoneInformation.CreateBuilder();
            // GenSerializedString is the counterpart of the FromSerializedString call used when
            // loading.
            pbTimeZoneBld.SetSerializedData(TimeZoneSARemediation.GenSerializedString(mailboxData.GetTimeZone()));

            string hostnamePB = mailboxData.GetHostName();
            // A null host name is stored as an empty string, so a reload gives an empty string
            // rather than null.
            if(hostnamePB == null) {
                hostnamePB = string.Empty;
            }

            int localePB = mailboxData.GetLocale();

            bool isWinREDisabledByRepair = mailboxData.IsWinREDisabledByRepair();

            // The OS profile is always written with version, time zone, host name, locale and the
            // WinRE flag, the fields InitFromByteArray reads directly.
            MailboxProtobuf.MainOSProfile.Builder osProfileBld = MailboxProtobuf.MainOSProfile.CreateBuilder();
            osProfileBld.WinVersion = pbWinVerBld.Build();
            osProfileBld.TimeZone = pbTimeZoneBld.Build();
            osProfileBld.SetHostName(hostnamePB);
            osProfileBld.SetLocale(localePB);
            osProfileBld.SetIsWinREDisabledByRepair(isWinREDisabledByRepair);

            mailboxBld.MainOSProfile = osProfileBld.Build();

            // windows users
            List<WindowsUserSettings> winUsers = mailboxData.GetWindowsUsers();

            if(winUsers != null && 0 < winUsers.Count) {
                foreach(WindowsUserSettings userWin in winUsers) {
                    WindowsUserSettings userSettingsWin = userWin;
                    // With exclusion on, a local account is replaced by a copy with an empty
                    // password, so the caller's WindowsUserSettings object is not modified; MSA
                    // accounts are saved as they are.
                    if(ShouldExcludePrivateFieldsFromSave) {
                        if(userWin.AccountInfo.GetAcctType() == Mailbox.AccountType.Local) {
                            utilities.Utils.Log.Debug("Empty password for user name: " + userWin.DisplayName);
                            // If the account reports Local but is not a WinAcctLocal, the cast
                            // yields null and the original settings are passed on unchanged.
                            Mailbox.WinAcctLocal accountinfo = userWin.AccountInfo as Mailbox.WinAcctLocal;
                            if(accountinfo != null) {
                                Mailbox.WinAcctLocal acc = new Mailbox.WinAcctLocal(accountinfo.UserName, "", "");
                                userSettingsWin = new Mailbox.WindowsUserSettings(userWin.SID, userWin.DisplayName, userWin.LocalUserName, userWin.SOSRole, userWin.KeyBoard, userWin.Language, acc);
                            }
                        }
                    }
                    // getPBUser returns null when AccountInfo is missing; such users are left out
                    // of the message.
                    MailboxProtobuf.UserPreference userPB = getPBUser(userSettingsWin);
                    if(userPB != null) {
                        mailboxBld.AddUserPreferences(userPB);
                    }
                }
            }

            // chat settings
            Mailbox.ChatSettings chatSettingWin = mailboxData.GetChatSettings();
            if(chatSettingWin != null) {
                // Only the token is encrypted; the spec URL is stored as plain text.
                // Whitespace-only values are skipped.
                if(!string.IsNullOrWhiteSpace(chatSettingWin.ChatContinuityToken)) {
                    Google.ProtocolBuffers.ByteString cypherBlockPB = Google.ProtocolBuffers.ByteString.CopyFrom(EncryptString(chatSettingWin.ChatContinuityToken));
                    mailboxBld.SetChatContinuityToken(cypherBlockPB);
                }

                if(!string.IsNullOrWhiteSpace(chatSettingWin.ChatSpecURL)) {
                    mailboxBld.SetChatSpecURL(chatSettingWin.ChatSpecURL);
                }
            }

            // web portal
            string webportalUrl = mailboxData.GetWebPortalURL();
            if(!string.IsNullOrWhiteSpace(webportalUrl)) {
                mailboxBld.SetWebportalURL(webportalUrl);
            }

            // my account refresh token
            string myAccountRefreshToken = mailboxData.GetMyAccountRefreshToken();
            // Encrypted like the chat token; a null, empty or whitespace token leaves the field
            // unset, and loading then yields null.
            if(!string.IsNullOrWhiteSpace(myAccountRefreshToken)) {
                Google.ProtocolBuffers.ByteString cypherBlockPB = Google.ProtocolBuffers.ByteString.CopyFrom(EncryptString(myAccountRefreshToken));
                mailboxBld.SetMyAccountRefreshToken(cypherBlockPB);
            }

            // DDVAlterCodes
            List<string> DDVAlterCodes = mailboxData.GetDDVAlterCodes();
            if(DDVAlterCodes != null && 0 < DDVAlterCodes.Count) {
                mailboxBld.AddRangeDDVAlterCodes(DDVAlterCodes);
            }

            // SOSReasonCodes
            List<UInt32> sosReasonCodes = mailboxData.GetSOSReasonCodes();
            if(sosReasonCodes != null && 0 < sosReasonCodes.Count) {
                mailboxBld.AddRangeSOSReasonCodes(sosReasonCodes);
            }

            //MiscFlags
            MailboxProtobuf.MiscFlags.Builder miscFlagsBld = MailboxProtobuf.MiscFlags.CreateBuilder();
            if(mailboxData.IsRAIDEnabled()) {
                miscFlagsBld.IsRaidActivated = true;
            }
            if(mailboxData.IsUsingSoftwareBasedEncryption()) {
                miscFlagsBld.IsSoftBasedEncryptionUsed = true;
            }
            if(0 != mailboxData.GetDBarLastStatus()) {
                miscFlagsBld.DBarStatusCode = mailboxData.GetDBarLastStatus();
            }

            mailboxBld.SetMiscFlags(miscFlagsBld.Build());

            // user activity log path
            string userActLogPath = mailboxData.GetUserActivityLogPath();
            if(!string.IsNullOrWhiteSpace(userActLogPath)) {
                mailboxBld.SetUserActivityLogPath(userActLogPath);
            }

            // user EULA state
            bool userAcceptedEULA = mailboxData.HasUserAcceptedEULA();
            // Written unconditionally, so a false value is stored as well.
            mailboxBld.SetHasUserAcceptedEULA(userAcceptedEULA);

            // smartdiag Heartbeat hash
            string heartbeatHash = mailboxData.GetHeartbeatMsgHash();
            if(!string.IsNullOrWhiteSpace(heartbeatHash)) {
                mailboxBld.SetHeartbeatMsgHash(heartbeatHash);
            }

            String diagsLogNumber = mailboxData.GetDiagsLogNumber();
            // Unlike most strings here, an empty value is still written; only null is skipped.
            if (null != diagsLogNumber) {
                mailboxBld.SetDiagsLogNumber(diagsLogNumber);
            }

            byte[] byteBuffer = null;

            // finally save the mailbox data into buffer
            try {
                // Build and ToByteArray run inside the same try, so a failure in either returns
                // null.
                byteBuffer = mailboxBld.Build().ToByteArray();
            } catch(Exception e) {
                byteBuffer = null;
                Utils.Log.Fatal("mailboxBld.Build().ToByteArray() failed. Exception:" + e);
            }

            return byteBuffer;
        }

        /// <summary>
        /// Maps each repair status by name; any other value becomes Notstarted without a log entry.
        /// </summary>
        private static MailboxProtobuf.SosRepairStatus CovertRepairStatusWin2Proto(Mailbox.SosRepairStatus repairStatus) {
            switch(repairStatus) {
            case Mailbox.SosRepairStatus.Notstarted:
                return MailboxProtobuf.SosRepairStatus.Notstarted;
            case Mailbox.SosRepairStatus.Passed:
                return MailboxProtobuf.SosRepairStatus.Passed;
            case Mailbox.SosRepairStatus.Inprogress:
                return MailboxProtobuf.SosRepairStatus.Inprogress;
            case Mailbox.SosRepairStatus.Failed:
                return MailboxProtobuf.SosRepairStatus.Failed;
            case Mailbox.SosRepairStatus.Canceled:
                return MailboxProtobuf.SosRepairStatus.Canceled;
            default:
                return MailboxProtobuf.SosRepairStatus.Notstarted;
            }
        }

        /// <summary>
        /// Reverse of CovertRepairStatusWin2Proto; unlisted values also become Notstarted without
        /// logging.
        /// </summary>
        private static Mailbox.SosRepairStatus CovertRepairStatusProto2Win(MailboxProtobuf.SosRepairStatus repairStatus) {
            switch(repairStatus) {
            case MailboxProtobuf.SosRepairStatus.Notstarted:
                return Mailbox.SosRepairStatus.Notstarted;
            case MailboxProtobuf.SosRepairStatus.Passed:
                return Mailbox.SosRepairStatus.Passed;
            case MailboxProtobuf.SosRepairStatus.Inprogress:
                return Mailbox.SosRepairStatus.Inprogress;
            case MailboxProtobuf.SosRepairStatus.Failed:
                return Mailbox.SosRepairStatus.Failed;
            case MailboxProtobuf.SosRepairStatus.Canceled:
                return Mailbox.SosRepairStatus.Canceled;
            default:
                return Mailbox.SosRepairStatus.Notstarted;
            }
        }

        /// <summary>
        /// Returns null for null or empty input, otherwise the UTF-8 bytes of plainText encrypted
        /// by the shared MBoxCipher instance. Most callers check for empty input first; getPBUser
        /// does not, and stores an empty string when this returns null.
        /// </summary>
        private static byte[] EncryptString(string plainText) {
            if(!utilities.Utils.IsReleaseBuild()) {
                utilities.Utils.Log.Debug("Enter into GProtoBufferPersistableMailbox.EncryptString");
            }

            byte[] cipherBytes = null;
            if(!String.IsNullOrEmpty(plainText)) {
                cipherBytes = MBoxCipher.GetInstance().EncryptData(System.Text.Encoding.UTF8.GetBytes(plainText));
                if(!utilities.Utils.IsReleaseBuild()) {
                    utilities.Utils.Log.DebugIf(cipherBytes != null, "GProtoBufferPersistableMailbox.EncryptString EncryptData() failed!");
                }
                utilities.Utils.Log.FatalIf(cipherBytes != null, "GProtoBufferPersistableMailbox.EncryptString EncryptData() failed!");
            }

            return cipherBytes;
        }

        /// <summary>
        /// Returns true with a null string for null or empty input, true with the UTF-8 text when
        /// decryption yields bytes, and false when DecryptData returns null or throws. Exception
        /// details are logged only outside release builds.
        /// </summary>
        private static bool DecryptString(byte[] encryptedBytes, out string decryptedString) {
            bool decryptRet = false;
            // Assigned first so that every failing path leaves the caller holding null.
            decryptedString = null;

            if(encryptedBytes != null && 0 != encryptedBytes.Length) {
                try {
                    byte[] bytes = MBoxCipher.GetInstance().DecryptData(encryptedBytes);
                    Utils.Log.FatalIf(bytes != null, "GProtoBufferPersistableMailbox.DecryptString DecryptData() failed!");
                    if(bytes != null) {
                        decryptedString = System.Text.Encoding.UTF8.GetString(bytes);
                        decryptRet = true;
                    }
                } catch(Exception ex) {
                    if(!Utils.IsReleaseBuild()) {
                        Utils.Log.Debug("GProtoBufferPersistableMailbox.DecryptString failed with Exception: " + ex);
                    }
                    Utils.Log.Fatal("GProtoBufferPersistableMailbox.DecryptString failed with Exception!");
                }
            } else {
                decryptRet = true; // no login passwd was set originally
            }

            return decryptRet;
        }

        /// <summary>
        /// Unlisted roles are logged and saved as Guest.
        /// </summary>
        private static MailboxProtobuf.UserRole ConvertRoleWin2Proto(Mailbox.UserRole roleWin) {
            switch(roleWin) {
            case Mailbox.UserRole.Admin:
                return MailboxProtobuf.UserRole.Admin;
            case Mailbox.UserRole.User:
                return MailboxProtobuf.UserRole.User;
            case Mailbox.UserRole.Guest:
                return MailboxProtobuf.UserRole.Guest;
            default:
                Utils.Log.Fatal("ConvertRoleWin2Proto failed. roleWin:" + roleWin);
                return Default_Proto_Role;
            }
        }

        /// <summary>
        /// Unlisted roles are logged and loaded as Invalid, whereas the save direction falls back
        /// to Guest, so the two directions differ for unknown values.
        /// </summary>
        private static Mailbox.UserRole ConvertRoleProto2Win(MailboxProtobuf.UserRole rolePB) {
            switch(rolePB) {
            case MailboxProtobuf.UserRole.Admin:
                return Mailbox.UserRole.Admin;
            case MailboxProtobuf.UserRole.User:
                return Mailbox.UserRole.User;
            case MailboxProtobuf.UserRole.Guest:
                return Mailbox.UserRole.Guest;
            default:
                Utils.Log.Fatal("ConvertRoleProto2Win failed. roleWin:" + rolePB);
                return Mailbox.UserRole.Invalid;
            }
        }

        /// <summary>
        /// Unlisted security values are logged and mapped to Default_Proto_WifiSec.
        /// </summary>
        private static MailboxProtobuf.WifiSecurity ConvertWifiSecurityWin2Proto(Mailbox.WifiSecurity secWin) {
            switch(secWin) {
            case Mailbox.WifiSecurity.None:
                return MailboxProtobuf.WifiSecurity.None;
            case Mailbox.WifiSecurity.WEP:
                return MailboxProtobuf.WifiSecurity.WEP;
            case Mailbox.WifiSecurity.WPA2PSK:
                return MailboxProtobuf.WifiSecurity.WPA2PSK;
            case Mailbox.WifiSecurity.WPAPSK:
                return MailboxProtobuf.WifiSecurity.WPAPSK;
            default:
                Utils.Log.Fatal("ConvertWifiSecurityWin2Proto failed. secWin:" + secWin);
                return Default_Proto_WifiSec;
            }
        }

        /// <summary>
        /// Unlisted values are logged and loaded as WPA2PSK.
        /// </summary>
        private static Mailbox.WifiSecurity ConvertSecurityProto2Win(MailboxProtobuf.WifiSecurity secPB) {
            switch(secPB) {
            case MailboxProtobuf.WifiSecurity.None:
                return Mailbox.WifiSecurity.None;
            case MailboxProtobuf.WifiSecurity.WEP:
                return Mailbox.WifiSecurity.WEP;
            case MailboxProtobuf.WifiSecurity.WPA2PSK:
                return Mailbox.WifiSecurity.WPA2PSK;
            case MailboxProtobuf.WifiSecurity.WPAPSK:
                return Mailbox.WifiSecurity.WPAPSK;
            default:
                Utils.Log.Fatal("ConvertSecurityProto2Win failed. secPB:" + secPB);
                return Mailbox.WifiSecurity.WPA2PSK;
            }
        }

        /// <summary>
        /// Converts one user to a UserPreference, or returns null after a fatal log when
        /// AccountInfo is null. Local accounts store the encrypted password as Base64 in
        /// CredHashCode; MSA accounts store email and ID. The common fields and role are set after
        /// the switch for every account type.
        /// </summary>
        private static MailboxProtobuf.UserPreference getPBUser(Mailbox.WindowsUserSettings userWin) {
            if(userWin.AccountInfo == null) {
                Utils.Log.Fatal("getPBUser() userWin.AccountInfo is null!");
                return null;
            }

            MailboxProtobuf.UserPreference.Builder userPrefBld = MailboxProtobuf.UserPreference.CreateBuilder();

            MailboxProtobuf.AcctType acctTypePB;
            Mailbox.AccountType acctTypeWin = userWin.AccountInfo.GetAcctType();

            switch(acctTypeWin) {
            case Mailbox.AccountType.Local:
                acctTypePB = MailboxProtobuf.AcctType.Local;

                // The local account's user name is not stored in AcctLocal; getWinUser rebuilds it
                // from LocalUserName.
                MailboxProtobuf.AcctLocal.Builder accLocalBld = new MailboxProtobuf.AcctLocal.Builder();
                Mailbox.WinAcctLocal winAcctLocal = userWin.AccountInfo as Mailbox.WinAcctLocal;
                try {
                    if(winAcctLocal != null) {
                        // An empty or null password makes EncryptString return null, so
                        // CredHashCode is saved as an empty string. An exception here is logged
                        // and the user is still saved, but without AcctLocal.
                        byte[] encryptData = EncryptString(winAcctLocal.Password);
                        string str = string.Empty;
                        if(encryptData != null) {
                            str = Convert.ToBase64String(encryptData);
                        }
                        accLocalBld.SetCredHashCode(str);
                        userPrefBld.SetAcctLocal(accLocalBld.Build());
                    }
                } catch(Exception ex) {
                    if(Utils.IsReleaseBuild()) {
                        Utils.Log.Fatal("Encrypt credhashcode throw a exception.");
                    } else {
                        Utils.Log.Fatal("Encrypt credhashcode throw a exception." + ex.ToString());
                    }
                }
                break;

            case Mailbox.AccountType.MSA:
                acctTypePB = MailboxProtobuf.AcctType.MSA;
                MailboxProtobuf.AcctMSA.Builder accMSABld = new MailboxProtobuf.AcctMSA.Builder();
                Mailbox.WinAcctMSA winAcctMSA = userWin.AccountInfo as Mailbox.WinAcctMSA;
                // If the cast fails, an empty AcctMSA is still attached.
                if(winAcctMSA != null) {
                    accMSABld.SetEmail(winAcctMSA.Email);
                    accMSABld.SetID(winAcctMSA.ID);
                }
                userPrefBld.SetAcctMSA(accMSABld.Build());
                break;

            default:
                Utils.Log.Fatal("getPBUser() failed. acctTypeWin:" + acctTypeWin);
                // The user is still built with AcctType Unknown; getWinUser drops it on load.
                acctTypePB = Default_Proto_AcctType;
                break;
            }

            userPrefBld.SetAcctType(acctTypePB);
            userPrefBld.SetSID(userWin.SID);
            userPrefBld.SetDisplayName(userWin.DisplayName);
            userPrefBld.SetLocalUserName(userWin.LocalUserName);
            // Unknown roles fall back to Guest through ConvertRoleWin2Proto.
            MailboxProtobuf.UserRole rolePB = ConvertRoleWin2Proto(userWin.SOSRole);
            userPrefBld.SetRole(rolePB);
            userPrefBld.SetKeyboard(userWin.KeyBoard);
            userPrefBld.SetLanguage(userWin.Language);

            return userPrefBld.Build();
        }

        /// <summary>
        /// An instance method because it reads ShouldExcludePrivateFieldsFromSave. Returns null
        /// when the account type is unknown, the account sub-message is missing or decoding throws;
        /// otherwise builds WindowsUserSettings with the role mapped by ConvertRoleProto2Win.
        /// </summary>
        private Mailbox.WindowsUserSettings getWinUser(MailboxProtobuf.UserPreference userPB) {
            Mailbox.WindowsUserSettings userWin = null;
            Mailbox.IAccountInfo acctInfo = null;

            switch(userPB.AcctType) {
            case MailboxProtobuf.AcctType.Local:
                if(userPB.AcctLocal != null) {
                    try {
                        string decryptedString = "";
                        // CredHashCode holds the cipher bytes as Base64. An empty value decodes to
                        // an empty array, which DecryptString accepts, giving a null password. A
                        // failed decrypt is logged but the account is still created with a null
                        // password; invalid Base64 throws and drops the user.
                        if(!DecryptString(Convert.FromBase64String(userPB.AcctLocal.CredHashCode), out decryptedString)) {
                            Utils.Log.Fatal("Decrypt credHashcode fail.");
                        }
                        // With exclusion on, the loaded password is replaced by an empty string
                        // whatever was stored.
                        if(ShouldExcludePrivateFieldsFromSave) {
                            decryptedString = "";
                        }
                        // The user name comes from LocalUserName, because getPBUser stores only
                        // the credential in AcctLocal.
                        acctInfo = new Mailbox.WinAcctLocal(
                                   userPB.LocalUserName,
                                   decryptedString,
                                   null);
                    } catch(Exception ex) {
                        if(Utils.IsReleaseBuild()) {
                            Utils.Log.Fatal("Decrypt hash code throw a exception.");
                        } else {
                            Utils.Log.Fatal("Decrypt hash code throw a exception." + ex.ToString());
                        }
                    }
                } else {
                    Utils.Log.Fatal("getWinUser() failed. AcctLocal is null for AcctType.Local");
                }
                break;

            case MailboxProtobuf.AcctType.MSA:
                if(userPB.AcctMSA != null) {
                    acctInfo = new Mailbox.WinAcctMSA(
                               userPB.AcctMSA.Email,
                               userPB.AcctMSA.ID);
                } else {
                    Utils.Log.Fatal("getWinUser() failed. AcctMSA is null for AcctType.MSA");
                }
                break;

            default:
                Utils.Log.Fatal("getWinUser() failed. Unknown acctTypePB:" + userPB.AcctType);
                break;
            }

            // No account info means no user: the caller skips the null result.
            if(acctInfo != null) {
                userWin = new Mailbox.WindowsUserSettings(
                          userPB.SID,
                          userPB.DisplayName,
                          userPB.LocalUserName,
                          ConvertRoleProto2Win(userPB.Role),
                          userPB.Keyboard,
                          userPB.Language,
                          acctInfo);
            }

            return userWin;
        }

        /// <summary>
        /// Overload of the role converter, chosen by parameter type, that maps account types;
        /// unlisted values are logged and become Unkonwn.
        /// </summary>
        private static Mailbox.AccountType ConvertRoleProto2Win(MailboxProtobuf.AcctType acctTypePB) {
            switch(acctTypePB) {
            case MailboxProtobuf.AcctType.Local:
                return Mailbox.AccountType.Local;
            case MailboxProtobuf.AcctType.MSA:
                return Mailbox.AccountType.MSA;
            default:
                Utils.Log.Fatal("ConvertRoleProto2Win failed. acctTypePB:" + acctTypePB);
                return Mailbox.AccountType.Unkonwn;
            }
        }
    }
}
