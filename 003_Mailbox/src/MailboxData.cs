/*
 * Holds the settings and status values that the mailbox keeps for a Windows device, in a
 * data-contract form that can be saved and loaded. Public IMailBox getters and setters convert
 * between the program's own types, such as WindowsUserSettings, IPV4Configuration, WifiNetwork,
 * ProxyServer and WindowsVersionInfo, and the private nested contract classes. Before storing,
 * they check counts and string lengths against Constants. The list setters build a temporary list
 * and replace the stored one only after the whole input is accepted, so a rejected call leaves
 * earlier data in place. Passwords, hash codes and tokens pass through EncryptJSONString and
 * DecryptJSONString whenever the serializer writes or reads those members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using utilities;
namespace Mailbox
{
    /// <summary>
    /// The object as a whole is the serialized mailbox record. Each [DataMember] below, public or
    /// private, becomes a named member of it. Plain password and token fields carry no attribute
    /// and are kept only through their encrypted twin properties.
    /// </summary>
    [DataContract]
    internal class MailboxData : IMailBox
    {
        /// <summary>
        /// Defines the Windows Version Info.
        /// </summary>
        [DataContract]
        public class WindowsVersionDC
        {
            //WindowsVersion
            [DataMember(Name = "ProductName", IsRequired = true)]
            public String ProductName { get; private set; }
            /// <summary>
            /// Like ProductName above, this member and the remaining ones are marked IsRequired, so
            /// a stored windowsVersion object missing any of them fails to load instead of coming
            /// back partly filled.
            /// </summary>
            [DataMember(Name = "CurrentVersion", IsRequired = true)]
            public String CurrentVersion { get; private set; }
            [DataMember(Name = "CurrentBuildNumber", IsRequired = true)]
            public String CurrentBuildNumber { get; private set; }
            [DataMember(Name = "CurrentMajorVersion", IsRequired = true)]
            public String CurrentMajorVersion { get; private set; }
            [DataMember(Name = "CurrentMinorVersion", IsRequired = true)]
            public String CurrentMinorVersion { get; private set; }
            [DataMember(Name = "EditionID", IsRequired = true)]
            public String EditionID { get; private set; }
            [DataMember(Name = "PathName", IsRequired = true)]
            public String PathName { get; private set; }
            [DataMember(Name = "SystemRoot", IsRequired = true)]
            public String SystemRoot { get; private set; }
            [DataMember(Name = "OSName", IsRequired = true)]
            public String OSName { get; private set; }

            /// <summary>
            /// Parameter order differs from property order: editionID, pathName and systemRoot come
            /// before currentMajorVersion and currentMinorVersion. The WindowsVersionInfo overload
            /// below passes its arguments in this same order.
            /// </summary>
            public WindowsVersionDC(String productName, String currentVersion,
                String currentBuildNumber, 
                String editionID, String pathName, String systemRoot
                , String currentMajorVersion, String currentMinorVersion, String osName)
            {
                ProductName = productName;
                CurrentVersion = currentVersion;
                CurrentBuildNumber = currentBuildNumber;
                CurrentMajorVersion = currentMajorVersion;
                CurrentMinorVersion = currentMinorVersion;
                EditionID = editionID;
                PathName = pathName;
                SystemRoot = systemRoot;
                OSName = osName;
            }

            /// <summary>
            /// Copies a WindowsVersionInfo field by field through the main constructor. A null
            /// commWinVer throws as soon as its first property is read.
            /// </summary>
            public WindowsVersionDC(WindowsVersionInfo commWinVer)
                : this(commWinVer.ProductName, commWinVer.CurrentVersion,
                commWinVer.CurrentBuildNumber,
                commWinVer.EditionID, commWinVer.PathName, commWinVer.SystemRoot,
                commWinVer.CurrentMajorVersion, commWinVer.CurrentMinorVersion,commWinVer.OSName)
            { }

            /// <summary>
            /// Fills every field with an empty string instead of null, so a fresh MainOSProfileInfo
            /// has a windowsVersion whose ToString and toCommWinVer only ever see strings.
            /// </summary>
            public WindowsVersionDC()
                : this("", "", "", "", "", "","","","")
            { }

            /// <summary>
            /// Builds a new WindowsVersionInfo on each call, so GetWinVersion hands out a fresh
            /// object rather than the stored one.
            /// </summary>
            public WindowsVersionInfo toCommWinVer()
            {
                return new WindowsVersionInfo(ProductName, CurrentVersion, CurrentBuildNumber,
                        EditionID, PathName, SystemRoot,
                    CurrentMajorVersion,CurrentMinorVersion,OSName);
            }

            /// <summary>
            /// Renders all nine fields on one line for logs. A null field adds no text, because
            /// StringBuilder.Append with a null string appends nothing.
            /// </summary>
            public override String ToString()
            {
                StringBuilder strBuf = new StringBuilder(" WindowsVersionDC (");
                strBuf.Append("ProductName:").Append(ProductName).Append(", CurrentVersion:")
                    .Append(CurrentVersion).Append(", CurrentBuildNumber:")
                    .Append(CurrentBuildNumber)
                    .Append(", CurrentMajorVersion:").Append(CurrentMajorVersion).Append(", CurrentMinorVersion:").Append(CurrentMinorVersion)
                    .Append(", EditionID:")
                    .Append(EditionID).Append(", PathName:").Append(PathName).Append(", SystemRoot:").Append(SystemRoot).Append(", OSName:").Append(OSName).Append(")");
                return strBuf.ToString();
            }
        }
        /// <summary>
        /// Tracks one repair session: its ID, the last session that passed, an Int64 time stamp,
        /// the attempt count and a status. Only RepairSessionID and RepairStatus are required on
        /// load; the other three are optional.
        /// </summary>
        [DataContract]
        public class SosRepairSessionInfo
        {
            /// <summary>
            /// The backing fields are private and carry no attributes. The public properties below
            /// hold the DataMember names, so renaming a field changes nothing in saved data, while
            /// changing a Name does.
            /// </summary>
            private UInt32 SessionID;
            /// <summary>
            /// Indicate which session's repair is passed.
            /// </summary>
            private UInt32 LastPassedSessionID;
            private Int64 TimeStamp;
            /// <summary>
            /// Indicate the attempts of trying to repair the same session.
            /// </summary>
            private UInt32 repairAttempts;
            private SosRepairStatus repairStatus;
            [DataMember(Name = "RepairSessionID", IsRequired = true)]
            public UInt32 RepairSessionID
            {
                get { return SessionID; }
                set { SessionID = value; }
            }
            [DataMember(Name = "RepairUtcTimeStamp", IsRequired = false)]
            public Int64 RepairUtcTimeStamp
            {
                get { return TimeStamp; }
                set { TimeStamp = value; }
            }

            [DataMember(Name = "RepairAttempts", IsRequired = false)]
            public UInt32 RepairAttempts
            {
                get { return repairAttempts; }
                set { repairAttempts = value; }
            }

            [DataMember(Name = "RepairStatus", IsRequired = true)]
            public SosRepairStatus RepairStatus
            {
                get { return repairStatus; }
                set { repairStatus = value; }
            }

            [DataMember(Name = "LastPassedRepairSessionID", IsRequired = false)]
            public UInt32 LastPassedRepairSessionID
            {
                get { return LastPassedSessionID; }
                set { LastPassedSessionID = value; }
            }
            public override string ToString()
            {
                return String.Format("SosRepairSessionInfo (repairSessionID:{0} LastPassedRepairSessionID:{1}, repairTimeStamp:{2}, repairAttempts:{3}, repairStatus:{4})",
                    SessionID, LastPassedSessionID, TimeStamp, repairAttempts, repairStatus.ToString());
            }
        }

        /// <summary>
        /// UserRole2String looks up by key and String2UserRole scans the values, so each role
        /// string has to stay unique for the reverse scan to give one answer. GetWindowsUsers
        /// filters with the separate _name2RoleDictList, which holds the same three pairs reversed;
        /// a string added here but not there would make GetWindowsUsers skip users stored with it.
        /// </summary>
        private static readonly Dictionary<UserRole, String> _role2Name = 
            new Dictionary<UserRole, String>
            {
                { UserRole.Admin, "admin" },
                { UserRole.User, "standard" },
                { UserRole.Guest, "guest" }
            };

        /// <summary>
        /// Maps the four Wi-Fi security values to the short strings stored in WifiAccess.Security.
        /// An enum value not listed here ends up stored as an empty string, as traced in
        /// SetWifiNetworks.
        /// </summary>
        private static readonly Dictionary<WifiSecurity, String> _security2Name =
            new Dictionary<WifiSecurity, String>
            {
                { WifiSecurity.None, "none" },
                { WifiSecurity.WEP, "wep" },
                { WifiSecurity.WPA2PSK, "wpa2" },
                { WifiSecurity.WPAPSK, "wpa" }
            };
        /// <summary>
        /// Returns null for a role missing from the table. SetWindowsUsers checks the role against
        /// _role2Name before it builds an ExcaliburUser, so that path never reaches the null
        /// branch.
        /// </summary>
        private static String UserRole2String(UserRole role)
        {
            if (_role2Name.ContainsKey(role))
            {
                return _role2Name[role];
            }
            else
            {
                Utils.Log.Error("Invalid user role! " + role);
                return null;
            }
        }
        /// <summary>
        /// Reverse lookup by a linear scan over the three pairs, using case-sensitive string
        /// Equals. Example: "standard" gives UserRole.User. "Standard" or null matches nothing, so
        /// First throws InvalidOperationException and the result is UserRole.Invalid.
        /// </summary>
        private static UserRole String2UserRole(String roleStr)
        {
            try
            {
                KeyValuePair<UserRole, String> hit = _role2Name.First(e => e.Value.Equals(roleStr));
                return hit.Key;
            }
            catch (InvalidOperationException ex)
            {// No element satisfies the condition in predicate. Or the collection is empty.
                Utils.Log.Fatal("String2UserRole() Invliad role string! " + roleStr + ", exception:" + ex);
                return UserRole.Invalid;
            }
        }
        /// <summary>
        /// Same pattern as UserRole2String: a listed value maps to its short string, and any other
        /// value logs an error and gives null.
        /// </summary>
        private static String WifiSecurity2String(WifiSecurity security)
        {
            if (_security2Name.ContainsKey(security))
            {
                return _security2Name[security];
            }
            else
            {
                Utils.Log.Error("Invalid wifi security! " + security);
                return null;
            }
        }
        /// <summary>
        /// Unlike String2UserRole, an unmatched string falls back to WifiSecurity.WPA2PSK instead
        /// of an invalid marker. Example: a WifiAccess whose Security was stored as an empty string
        /// reads back as WPA2PSK.
        /// </summary>
        private static WifiSecurity String2WifiSecurity(String secStr)
        {
            try
            {
                KeyValuePair<WifiSecurity, String> hit = _security2Name.First(e => e.Value.Equals(secStr));
                return hit.Key;
            }
            catch (InvalidOperationException ex)
            {// No element satisfies the condition in predicate. Or the collection is empty.
                Utils.Log.Fatal("String2WifiSecurity() Invliad wifi security string! " + secStr + ", exception:" + ex);
                return WifiSecurity.WPA2PSK;
            }
        }

        /// <summary>
        /// Chooses the data-contract form by the runtime type: WinAcctLocal becomes AcctLocal and
        /// WinAcctMSA becomes AcctMSA. A null argument fails both is-checks and reaches the
        /// explicit null branch. Any other IAccountInfo type also yields null, and ExcaliburUser's
        /// AccountInfo setter then clears both account slots.
        /// </summary>
        private static IDataAccountInfo convertUserWin2Data(IAccountInfo winAcctInfo)
        {
            if (winAcctInfo is WinAcctLocal)
            {
                return new AcctLocal(winAcctInfo as WinAcctLocal);
            }
            else if (winAcctInfo is WinAcctMSA)
            {
                return new AcctMSA(winAcctInfo as WinAcctMSA);
            }
            else if (winAcctInfo == null)
            {
                Utils.Log.Fatal("convertUserWin2Data() winAcctInfo is null!");
                return null;
            }
            else
            {
                Utils.Log.Fatal("convertUserWin2Data() invalid parameter! winAcctInfo:" + winAcctInfo);
                return null;
            }
        }
        /// <summary>
        /// Delegates to the object's own ToWinAccount, so the reverse mapping lives in AcctLocal
        /// and AcctMSA. A null argument gives null back.
        /// </summary>
        private static IAccountInfo convertUserData2Win(IDataAccountInfo dataAcctInfo)
        {
            if (dataAcctInfo != null)
            {
                return dataAcctInfo.ToWinAccount();
            }
            else
            {
                Utils.Log.Fatal("convertUserData2Win() invalid parameter! dataAcctInfo:" + dataAcctInfo);
                return null;
            }
        }

        /// <summary>
        /// Local-account credentials. Password and HashCode are not serialized directly; the
        /// private Encrypted properties are the DataMembers, encrypting on write and decrypting on
        /// read.
        /// </summary>
        [DataContract]
        public class AcctLocal : IDataAccountInfo
        {
            /// <summary>
            /// The serializer calls this getter while writing, so Password is encrypted on every
            /// save. On load the setter decrypts, and a value that fails to decode or decrypt
            /// leaves Password null.
            /// </summary>
            [DataMember(Name = "password", IsRequired = false)]
            private String EncryptedPassword
            {
                get { return MailboxData.EncryptJSONString(Password); }
                set { Password = MailboxData.DecryptJSONString(value); }
            }

            public String Password { get; private set; }

            /// <summary>
            /// Marked required, so a stored acctLocalInfo without hashCode fails to load. It goes
            /// through the same cipher path as the password.
            /// </summary>
            [DataMember(Name = "hashCode", IsRequired = true)]
            private String EncryptedHashCode
            {
                get { return MailboxData.EncryptJSONString(HashCode); }
                set { HashCode = MailboxData.DecryptJSONString(value); }
            }
            public String HashCode { get; private set; }

            [DataMember(Name = "userName", IsRequired = false)]
            public String UserName { get; private set; }
            public AcctLocal(String userName, String password, String hashCode)
            {
                Password = password;
                UserName = userName;
                HashCode = hashCode;
            }
            /// <summary>
            /// Copies the three values from WinAcctLocal, taking its CredHashCode as HashCode.
            /// </summary>
            public AcctLocal(WinAcctLocal winAcct)
            {
                Utils.Log.FatalIf(winAcct != null, "winAcct is null! in AcctLocal()");
                UserName = winAcct.UserName;
                HashCode = winAcct.CredHashCode;
                Password = winAcct.Password;
            }

            public IAccountInfo ToWinAccount()
            {
                // The hash code is not handed back; the rebuilt WinAcctLocal generates it again
                // from the user name and password.
                return new WinAcctLocal(UserName, Password, null);
            }

            /// <summary>
            /// Logs only the password length, or "null", and never the password text.
            /// </summary>
            public override string ToString()
            {
                return String.Format("AcctLocal (UserName:{0}, P:{1})"
                    , UserName, ((Password == null) ? "null" : Password.Length.ToString()));
            }
        }

        /// <summary>
        /// An account identified by Email and ID. Email is required on load and ID is optional;
        /// neither goes through the cipher.
        /// </summary>
        [DataContract]
        public class AcctMSA : IDataAccountInfo
        {
            [DataMember(Name = "email", IsRequired = true)]
            public String Email { get; private set; }
            [DataMember(Name = "ID", IsRequired = false)]
            public String ID { get; private set; }
            public AcctMSA(String email, String id)
            {
                Email = email;
                ID = id;
            }
            public AcctMSA(WinAcctMSA winAcct)
            {
                Utils.Log.FatalIf(winAcct != null, "winAcct is null! in AcctMSA()");
                Email = winAcct.Email;
                ID = winAcct.ID;
            }
            /// <summary>
            /// Rebuilds a WinAcctMSA from the two stored strings on each call.
            /// </summary>
            public IAccountInfo ToWinAccount()
            {
                return new WinAcctMSA(Email, ID);
            }

            public override string ToString()
            {
                return String.Format("AcctMSA (Email:{0}, ID:{1})"
                    , Email, ID);
            }

        }

        /// <summary>
        /// One stored Windows user: its SID, names, role (held as one of the short strings from
        /// _role2Name), keyboard and language numbers, and at most one account object. It is built
        /// from and turned back into WindowsUserSettings, with role and account converted by the
        /// static helpers above.
        /// </summary>
        [DataContract]
        private class ExcaliburUser
        {
            [DataMember(Name = "SID", IsRequired = true)]
            public String SID { get; private set; }   
            [DataMember(Name = "DisplayName", IsRequired = false)]
            public String DisplayName { get; private set; }   //display_name
            [DataMember(Name = "LocalUserName", IsRequired = true)]
            public String LocalUserName { get; private set; }   //user_name
            [DataMember(Name = "role", IsRequired = true)]
            public String Role { get; private set; }     //role
            private int _keyboard;
            /// <summary>
            /// A stored 0 reads back as 1033, including the 0 left when a loaded record has no
            /// keyboard member. Any other number reads back unchanged.
            /// </summary>
            [DataMember(Name = "keyboard", IsRequired = false)]
            public int Keyboard { get { return (_keyboard == 0) ? 1033 : _keyboard; } private set { _keyboard = value; Utils.Log.WarningIf(value != 0, "keyboard is invalid:" + _keyboard); } }     //keyboard;jsonkey
            
            /// <summary>
            /// acctLocalInfo and acctMSAInfo are both optional members. The AccountInfo property
            /// below keeps at most one of them set whenever it is assigned.
            /// </summary>
            [DataMember(Name = "acctLocalInfo", IsRequired = false)]
            private AcctLocal acctLocalInfo { get; set; }
            [DataMember(Name = "acctMSAInfo", IsRequired = false)]
            private AcctMSA acctMSAInfo { get; set; }
            /// <summary>
            /// _language starts at 1033 for objects built in code. The getter also maps a stored 0
            /// to 1033, so Language never returns 0.
            /// </summary>
            private int _language = 1033;
            [DataMember(Name = "language", IsRequired = false)]
            public int Language { get { return (_language == 0) ? 1033 : _language; } set { _language = value; } }
            [DataMember(Name = "lastSOSLoginTime", IsRequired = false)]
            private Int64 _lastSOSLoginTime { get; set; }

            /// <summary>
            /// The getter prefers the local account if a loaded record has both members set. The
            /// setter picks the slot by runtime type and clears the other one; a null or
            /// unrecognised value clears both. Example: assigning an AcctMSA after an AcctLocal
            /// leaves acctLocalInfo null and acctMSAInfo set.
            /// </summary>
            private IDataAccountInfo AccountInfo
            {
                get
                {
                    if (acctLocalInfo != null)
                    {
                        return acctLocalInfo;
                    }
                    else if (acctMSAInfo != null)
                    {
                        return acctMSAInfo;
                    }
                    else
                    {
                        Utils.Log.Fatal("SARemiUser.AccountInfo.AccountInfo.get() acctLocalInfo is unknown! " + acctLocalInfo);
                        return null;
                    }
                }
                set
                {
                    if (value is AcctLocal)
                    {
                        acctLocalInfo = (value as AcctLocal);
                        acctMSAInfo = null;                        
                    }
                    else if (value is AcctMSA)
                    {
                        acctLocalInfo = null;
                        acctMSAInfo = (value as AcctMSA);
                    }
                    else
                    {
                        acctLocalInfo = null;
                        acctMSAInfo = null;
                        Utils.Log.Fatal("SARemiUser.AccountInfo.AccountInfo.set() unknown type! " + value);
                    }
                }
            }

            /// <summary>
            /// Takes the role as an already-converted string. The WindowsUserSettings overload
            /// below converts the role with UserRole2String and the account with
            /// convertUserWin2Data before this body runs.
            /// </summary>
            public ExcaliburUser(String SID, String displayName, String localUserName,
                String SOSRole, int keyBoard, int language,
                IDataAccountInfo accountInfo)
            {
                this.SID = SID;
                this.DisplayName = displayName;
                this.LocalUserName = localUserName;
                this.Role = SOSRole;
                this.Keyboard = keyBoard;
                this.Language = language;
                this.AccountInfo = accountInfo;
            }

            public ExcaliburUser(WindowsUserSettings winUser)
                :this(winUser.SID,winUser.DisplayName,winUser.LocalUserName,
                    UserRole2String(winUser.SOSRole),winUser.KeyBoard,winUser.Language,
                    convertUserWin2Data(winUser.AccountInfo))
            {}


            /// <summary>
            /// Converts back with String2UserRole, so a Role string not in the table gives
            /// UserRole.Invalid instead of failing. Keyboard and Language are read through their
            /// getters, so stored zeros come out as 1033.
            /// </summary>
            public WindowsUserSettings ToWindowsUserSettings() {
                return new WindowsUserSettings(SID, DisplayName, LocalUserName,
                    String2UserRole(Role), Keyboard,Language ,
                    convertUserData2Win(AccountInfo));
            }

            public override string ToString()
            {
                return "WindowsUserSettings SID:" + SID +
                    ", DisplayName:" + DisplayName +
                    ", LocalUserName:" + LocalUserName +
                    ", SOSRole:" + Role +
                    ", KeyBoard:" + Keyboard +
                    ", AccountInfo:" + AccountInfo +
                    ", language:" + Language +
                    ", lastSOSLoginTime:" + this._lastSOSLoginTime;
            }
        }

        /// <summary>
        /// One IPv4 setup, held as numbers: UInt32 for IP, mask and gateway, a 64-bit value for the
        /// MAC, and a UInt32 list for DNS. Code uses the public numeric properties. The private
        /// string properties are the DataMembers and convert through the Utils helpers on each save
        /// and load.
        /// </summary>
        [DataContract]
        private class IPV4AdderssConfig
        {
            private UInt32 _IP;
            private UInt32 _mask;
            private UInt32 _gateway;
            private ulong _mac;

            [DataMember(Name = "shouldUseDHCP", IsRequired = true)]
            public Boolean DHCP { get; set; }

            /// <summary>
            /// Written as dotted text from _IP on save; on load the text is parsed back into _IP.
            /// The numeric IP property below skips this conversion.
            /// </summary>
            [DataMember(Name = "IP", IsRequired = false)]
            private String IPString
            {
                get { return Utils.ConvertUInt32ToIPv4String(_IP); }
                set {
                    UInt32 tmpIP = Utils.ConvertIPv4StringToUInt32(value);
                    _IP = tmpIP;
                }
            }

            public UInt32 IP
            {
                get { return _IP; }
                set { _IP = value; }
            }

            [DataMember(Name = "mask", IsRequired = false)]
            private String maskString
            {
                get { return Utils.ConvertUInt32ToIPv4String(_mask); }
                set {
                    UInt32 tmp = Utils.ConvertIPv4StringToUInt32(value);
                    _mask = tmp;
                }
            }
            public UInt32 Mask
            {
                get { return _mask; }
                set { _mask = value; }
            }

            [DataMember(Name = "gateway", IsRequired = false)]
            private String gatewayString
            {
                get { return Utils.ConvertUInt32ToIPv4String(_gateway); }
                set {
                    UInt32 tmp = Utils.ConvertIPv4StringToUInt32(value);
                    _gateway = tmp;
                }
            }
            public UInt32 Gateway
            {
                get { return _gateway; }
                set { _gateway = value; }
            }

            /// <summary>
            /// The setter stores the parsed number before running the validity check, so the check
            /// can only log; it never rejects the value.
            /// </summary>
            [DataMember(Name = "macAddress", IsRequired = false)]
            private String macString
            {
                get { return Utils.ConvertUInt64ToMacString(_mac); }
                set
                {
                    UInt64 tmp = Utils.ConvertMacStringToUInt64(value);
                    _mac = tmp;
                    Utils.Log.WarningIf(Utils.IsValidMacAddressUInt64(tmp), "MAC string is invalid:" + value);
                }
            }
            public UInt64 MacAddress
            {
                get { return _mac; }
                set { _mac = value; }
            }

            /// <summary>
            /// On save, a null or empty list is written as a null member. Any number that fails
            /// IsValidIPv4AddressUInt32 is logged and left out of the written list. Example: a
            /// valid address followed by an invalid number writes a one-element list.
            /// </summary>
            [DataMember(Name = "DNS", IsRequired = false)]
            private List<String> DNSStrList
            {
                get
                {
                    if (_dnsList != null && 0 < _dnsList.Count)
                    {
                        List<String> dnsStr = new List<string>();
                        foreach (UInt32 dnsInt in _dnsList)
                        {
                            if (Utils.IsValidIPv4AddressUInt32(dnsInt))
                            {
                                String peer = Utils.ConvertUInt32ToIPv4String(dnsInt);
                                dnsStr.Add(peer);
                            }
                            else
                            {
                                Utils.Log.Fatal("DNS int is invalid :" + dnsInt);
                            }
                        }
                        return dnsStr;
                    }
                    else
                    {
                        return null;
                    }
                }

                // On load, strings that do not parse to a valid address are dropped. A missing or
                // empty DNS member sets _dnsList to null, not to an empty list.
                set
                {
                    if (value != null && 0 < value.Count)
                    {
                        Utils.Log.FatalIf(2 >= value.Count, "Constants.MaxCountDns >= value.Count");
                        List<UInt32> dnsInts= new List<UInt32>();
                        foreach (String dnsStr in value)
                        {
                            UInt32 tmp = Utils.ConvertIPv4StringToUInt32(dnsStr);
                            if(!Utils.IsValidIPv4AddressUInt32(tmp)){
                                Utils.Log.Fatal("DNS string is invalid:" + dnsStr);
                            }
                            else{
                                dnsInts.Add(tmp);
                            }
                        }
                        _dnsList = dnsInts;
                    }
                    else
                    {
                        _dnsList = null;
                    }
                }
            }

            /// <summary>
            /// Starts as an empty list for objects built in code. The public setter copies the
            /// given list, so later changes to the caller's list do not reach this config, and it
            /// turns null into a new empty list.
            /// </summary>
            private List<UInt32> _dnsList = new List<UInt32>();
            public List<UInt32> DNSList {
                get
                {
                    return _dnsList;
                }
                set
                {
                    if (value == null)
                    {
                        _dnsList = new List<UInt32>();
                    }
                    else
                    {
                        _dnsList = new List<UInt32>(value);
                    }
                }
            }

            /// <summary>
            /// Every parameter is optional and defaults to 0 or false. DNSs is copied through the
            /// DNSList setter rather than kept.
            /// </summary>
            public IPV4AdderssConfig(
                    Boolean DHCP = false
                    , UInt32 IP = 0
                    , UInt32 Mask = 0
                    , UInt32 Gateway = 0
                    , UInt64 MacAddress = 0
                    , List<uint> DNSs = null)
            {
                this.DHCP = DHCP;
                this.IP = IP;
                this.MacAddress = MacAddress;
                this.Mask = Mask;
                this.Gateway = Gateway;
                if(DNSs== null){
                    DNSList = new List<UInt32>();
                }
                else {
                    DNSList = new List<uint>(DNSs);
                }
            }

            /// <summary>
            /// Each DNS address is followed by a space. The DNS part is left out entirely when the
            /// list is empty.
            /// </summary>
            public override string ToString()
            {
                String dnsStr;
                if (this.DNSList != null && 0<this.DNSList.Count)
                {
                    dnsStr = ", DNSs:";
                    foreach (UInt32 tmp in this.DNSList)
                    {
                        dnsStr += Utils.ConvertUInt32ToIPv4String(tmp) + " ";
                    }
                }
                else
                {
                    dnsStr = String.Empty;
                }
                return "IPV4AdderssConfig DHCP:" + this.DHCP
                    + ", IP:" + Utils.ConvertUInt32ToIPv4String(IP)
                    + ", MacAddress:" + Utils.ConvertUInt64ToMacString(MacAddress)
                    + ", Mask:" + Utils.ConvertUInt32ToIPv4String(Mask)
                    + ", Gateway:" + Utils.ConvertUInt32ToIPv4String(Gateway)
                    + dnsStr;
            }
            /// <summary>
            /// Two configs are equal when DHCP, IP, mask, gateway and MAC match and the DNS lists
            /// hold the same numbers in the same order. SetIpv4Configurations relies on this
            /// through List.Contains to find duplicates. Example: the same addresses with DNS [x,
            /// y] versus [y, x] count as different.
            /// </summary>
            public override bool Equals(Object obj)
            {
                bool ret = false;
                if (obj != null)
                {
                    IPV4AdderssConfig tobj = obj as IPV4AdderssConfig;
                    if (tobj != null)
                    {
                        ret = this.DHCP.Equals(tobj.DHCP)
                            && this.IP.Equals(tobj.IP)
                            && this.Mask.Equals(tobj.Mask)
                            && this.Gateway.Equals(tobj.Gateway)
                            && this.MacAddress.Equals(tobj.MacAddress)
                            && this.DNSList.SequenceEqual(tobj.DNSList);
                    }
                }
                return ret;
            }
            /// <summary>
            /// XORs the scalar fields only and leaves out the DNS list. Objects that Equals calls
            /// equal still hash alike, because Equals checks all of those scalar fields too.
            /// </summary>
            public override int GetHashCode()
            {
                return DHCP.GetHashCode() ^ IP.GetHashCode() ^ Mask.GetHashCode() ^ Gateway.GetHashCode() ^ MacAddress.GetHashCode();
            }
        }

        [DataContract]
        private class IPV6AdderssConfig
        {
            private IPV6AdderssConfig()
            {
                Utils.Log.Fatal("Hadn't been realized method!");
            }
            public override string ToString()
            {
                Utils.Log.Fatal("Hadn't been realized method!");
                return null;
            }
        }
         
        /// <summary>
        /// Proxy settings as stored. loginPasswd is saved through EncryptJSONString, like the other
        /// secrets in this file.
        /// </summary>
        [DataContract]
        public class ExcalProxySet
        {
            /// <summary>
            /// proxyName and port are required members, so a stored proxy object lacking either one
            /// fails to load.
            /// </summary>
            [DataMember(Name = "proxyName", IsRequired = true)]
            public String proxyName;
            [DataMember(Name = "port", IsRequired = true)]
            public Int32 port;
            [DataMember(Name = "authFlag", IsRequired = false)]
            public Boolean authFlag;
            [DataMember(Name = "loginName", IsRequired = false)]
            public String loginName;
            /// <summary>
            /// loginPasswd has no DataMember of its own; only EncryptedLoginPasswd below is
            /// written.
            /// </summary>
            public String loginPasswd;
            /// <summary>
            /// A password saved in plain text before does not decrypt, and is read as it is.
            /// </summary>
            [DataMember(Name = "loginPasswd", IsRequired = false)]
            private String EncryptedLoginPasswd
            {
                get { return MailboxData.EncryptJSONString(loginPasswd); }
                set { loginPasswd = MailboxData.DecryptJSONString(value) ?? value; }
            }
            /// <summary>
            /// Starts with empty strings and port 0. SetWiredProxy(null) and SetWifiProxy(null)
            /// store this state to mean no proxy, and NetworkConfig.ToString prints a proxy only
            /// when proxyName is non-empty.
            /// </summary>
            public ExcalProxySet()
            {
                proxyName = String.Empty;
                port = 0;
                authFlag = false;
                loginName = String.Empty;
                loginPasswd = String.Empty;
            }
            public override String ToString()
            {
                return String.Format("ExcalProxySet (proxyName:{0}, port{1}, authFlag:{2}, loginName:{3})" 
                    ,proxyName, port,authFlag,loginName);
            }
        }

        /// <summary>
        /// One saved Wi-Fi network: a required SSID, an encrypted password, security as a short
        /// string from _security2Name, a user name and an autoConnect flag.
        /// </summary>
        [DataContract]
        private  class WifiAccess
        {
            private String _password;
            [DataMember(Name = "SSID", IsRequired = true)]
            public String SSID { get; set; }

            [DataMember(Name = "password", IsRequired = false)]
            private String EncryptedPassword
            {
                get { return MailboxData.EncryptJSONString(_password); }
                set { _password = MailboxData.DecryptJSONString(value); }
            }
            public String Password
            {
                get { return _password; }
                set { _password = value; }
            }
            [DataMember(Name = "security", IsRequired = false)]
            public String Security { get; set; }
            [DataMember(Name = "userName", IsRequired = false)]
            public String UserName { get; set; }
            /// <summary>
            /// _autoConnect has no property or constructor parameter. It is written as true for
            /// objects built in code, and otherwise holds whatever a loaded file contained.
            /// </summary>
            [DataMember(Name = "autoConnect", IsRequired = false)]
            private Boolean _autoConnect = true;

            /// <summary>
            /// Null arguments become empty strings. SSID, user and security are trimmed; the
            /// password is kept exactly as given. Example: an SSID of " Home " is stored as "Home".
            /// </summary>
            public WifiAccess(String SSID
                , String Password
                , String Security
                , String User
                )
            {
                Utils.Log.FatalIf(SSID != null && SSID.Trim().Length > 0 && Password != null && String.Empty.Equals(User), "public WifiAccess() parameter error!");
                this.SSID = (SSID == null) ? String.Empty : SSID.Trim();
                this.Password = (Password == null) ? String.Empty : Password;
                this.UserName = (User == null) ? String.Empty : User.Trim();
                this.Security = (Security == null) ? String.Empty : Security.Trim();
            }

            public override String ToString()
            {
                return "WifiAccess SSID:" + SSID + ", User:" + UserName + ", autoConnect:" + _autoConnect;
            }
        }

        /// <summary>
        /// Groups the wired IPv4 list, the wired proxy, the Wi-Fi list and the Wi-Fi proxy. Each
        /// member is optional and initialised for objects built in code. The MailboxData methods
        /// replace the lists as a whole, and either edit the proxy objects in place or replace
        /// them.
        /// </summary>
        [DataContract]
        private class NetworkConfig
        {
            [DataMember(Name = "wiredIPv4", IsRequired = false)]
            public List<IPV4AdderssConfig> wiredIPv4 = new List<IPV4AdderssConfig>();
            [DataMember(Name = "wiredProxy", IsRequired = false)]
            public ExcalProxySet wiredProxy = new ExcalProxySet();

            [DataMember(Name = "WIFIConnection", IsRequired = false)]
            public List<WifiAccess> WIFIConnection = new List<WifiAccess>();
            [DataMember(Name = "wifiProxy", IsRequired = false)]
            public ExcalProxySet wifiProxy = new ExcalProxySet();
            /// <summary>
            /// Lists every IPv4 and Wi-Fi entry on its own line. A proxy is printed only when its
            /// name is non-empty.
            /// </summary>
            public override String ToString()
            {
                StringBuilder strBuf = new StringBuilder("NetworkConfig ");
                if (wiredIPv4 != null && 0 < wiredIPv4.Count)
                {
                    foreach (IPV4AdderssConfig cfg in wiredIPv4)
                    {
                        strBuf.Append("\nIPv4 ");
                        strBuf.Append(cfg.ToString());
                    }
                }
                else
                {
                    strBuf.Append("No IPv4. ");
                }
                if (wiredProxy != null)
                {
                    if (0 < wiredProxy.proxyName.Length)
                    {
                        strBuf.Append("Wired Proxy: " + wiredProxy.proxyName + ": " + wiredProxy.port);
                    }
                }
                else
                {
                    strBuf.Append("No Wired Proxy ");
                }
                if (WIFIConnection != null && 0 < WIFIConnection.Count)
                {
                    foreach (WifiAccess cfg in WIFIConnection)
                    {
                        strBuf.Append("\nWIFI ");
                        strBuf.Append(cfg.ToString());
                    }
                }
                else
                {
                    strBuf.Append("No WIFI. ");
                }

                if (wifiProxy != null)
                {
                    if (0 < wifiProxy.proxyName.Length)
                    {
                        strBuf.Append("WIFI Proxy: " + wifiProxy.proxyName + ": " + wifiProxy.port);
                    }
                }
                else
                {
                    strBuf.Append("No Wired Proxy ");
                }

                return strBuf.ToString();
            }
        }
        /// <summary>
        /// OS-level values: the Windows version, time zone, locale, host name and a flag recording
        /// that WinRE was disabled by repair. All the MailboxData Set and Get methods for these
        /// work through the single _mainOSProfile instance.
        /// </summary>
        [DataContract]
        private class MainOSProfileInfo
        {
            [DataMember(Name = "windowsVersion", IsRequired = true)]
            //required=true, otherwise null for revert opeation.
            public WindowsVersionDC WinVersionValue = new WindowsVersionDC();
            /// <summary>
            /// The TimeZoneInfo is not serialized itself. Instead, this required string member is
            /// produced by TimeZoneSARemediation.GenSerializedString on save and turned back into a
            /// TimeZoneInfo by FromSerializedString on load.
            /// </summary>
            [DataMember(Name = "timezoneSerializedData", IsRequired = true)]
            private String TimezoneSerializedData
            {
                get { return TimeZoneSARemediation.GenSerializedString(TimeZoneValue); }
                set { TimeZoneValue = TimeZoneSARemediation.FromSerializedString(value); }
            }
            public TimeZoneInfo TimeZoneValue = null;

            /// <summary>
            /// Same 0-to-1033 mapping as ExcaliburUser.Keyboard, so Locale never returns 0.
            /// </summary>
            private int _locale = 1033;
            [DataMember(Name = "locale", IsRequired = false)]
            public int Locale { get { return (_locale != 0) ? _locale : 1033; } set { _locale = value; Utils.Log.WarningIf(value != 0, "locale is invalid:" + _locale); } }

            /// <summary>
            /// The getter turns an unset name into an empty string. The setter treats null as
            /// empty, trims the value, and ignores a name longer than
            /// Constants.MaxStringLengthHostName, keeping the previous one. Example: "  pc1 " is
            /// stored as "pc1".
            /// </summary>
            private String _hostName = null;
            [DataMember(Name = "hostName", IsRequired = false)]
            public String HostName
            {
                get { return (_hostName != null) ? _hostName : String.Empty; }
                set
                {
                    String hostName = (value == null) ? String.Empty : value.Trim();
                    if (hostName.Length > Constants.MaxStringLengthHostName)
                    {
                        Utils.Log.Warning("Invalid host name (too long!). Skip the name: " + hostName);
                    }
                    else
                    {
                        _hostName = hostName;
                    }
                }
            }

            private Boolean _isWinREDisabledByRepair = false;
            [DataMember(Name = "isWinREDisabledByRepair", IsRequired = false)]
            public Boolean IsWinREDisabledByRepair
            {
                get { return _isWinREDisabledByRepair; }
                set { _isWinREDisabledByRepair = value; }
            }

            public override String ToString()
            {
                return String.Format("MainOSProfileInfo (\n{0} \nTimeZone:{1}, HostName:{2}, Locale:{3}, IsWinREDisabledByRepair:{4} )"
                    , WinVersionValue, TimeZoneValue, HostName, Locale, IsWinREDisabledByRepair);
            }
        }

        /// <summary>
        /// Null and empty strings pass through unchanged, so an unset secret is written as null or
        /// empty, never as cipher text. Otherwise the UTF-8 bytes go to the shared MBoxCipher
        /// instance and the result becomes Base64 text. If the cipher returns null, the member is
        /// written as null and the secret is not kept in the saved data.
        /// </summary>
        private static String EncryptJSONString(String plainText)
        {
            if (Utils.IsReleaseBuild() != true)
                Utils.Log.Debug("Enter into MailboxData.EncryptJSONString plainText.Length=" + ((plainText == null) ? 0 : plainText.Length));
            if (String.IsNullOrEmpty(plainText))
            {
                return plainText;
            }
            byte[] encryptedByte = MBoxCipher.GetInstance().EncryptData(Encoding.UTF8.GetBytes(plainText));
            if (encryptedByte == null)
            {
                if (Utils.IsReleaseBuild() != true)
                    Utils.Log.Debug("MailboxData.EncryptJSONString EncryptData() failed! plainText.Length:" + plainText.Length);
                Utils.Log.Error("MailboxData.EncryptJSONString EncryptData() failed!");
                return null;
            }
            else
            {
                String encryptedStr = Convert.ToBase64String(encryptedByte);
                return encryptedStr;
            }
        }
        /// <summary>
        /// Reverses EncryptJSONString: it decodes the Base64, decrypts with the same MBoxCipher
        /// instance and reads the bytes as UTF-8. Null or empty input comes back unchanged. Text
        /// that is not Base64, a cipher failure or any other exception gives null, so a failure
        /// looks the same as a stored null; ExcalProxySet uses that null to fall back to the raw
        /// value.
        /// </summary>
        private static String DecryptJSONString(String encryptedBytes)
        {
            if (Utils.IsReleaseBuild() != true)
                Utils.Log.Debug("Enter into MailboxData.DecryptJSONString encryptedBytes=" + encryptedBytes);
            if (String.IsNullOrEmpty(encryptedBytes))
            {
                return encryptedBytes;
            }
            String plainText = null;
            try
            {
                byte[] encryptedByte = Convert.FromBase64String(encryptedBytes);
                if (encryptedByte == null)
                {
                    Utils.Log.Error(" MailboxData.DecryptJSONString rawData can't be null!");
                }
                else
                {
                    byte[] decryptedByte = MBoxCipher.GetInstance().DecryptData(encryptedByte);
                    if (decryptedByte == null)
                    {
                        if (Utils.IsReleaseBuild() != true)
                            Utils.Log.Debug("MailboxData.DecryptJSONString DecryptData() failed! encryptedBytes:" + encryptedBytes);
                        Utils.Log.Error("MailboxData.DecryptJSONString DecryptData() failed!");
                    }
                    else
                    {
                        plainText = Encoding.UTF8.GetString(decryptedByte);
                    }
                }
            }
            catch (FormatException ex)
            {
                if (Utils.IsReleaseBuild() != true)
                    Utils.Log.Debug(String.Format("FormatException when convert string to base64: {0}. Exception: {1}", encryptedBytes, ex));
                Utils.Log.Error("MailboxData.DecryptJSONString DecryptData() failed with FormatException!");
            }
            catch (Exception ex)
            {
                if (Utils.IsReleaseBuild() != true)
                    Utils.Log.Debug(String.Format("Failed to convert string to base64: {0}. Exception: {1}", encryptedBytes, ex));
                Utils.Log.Error("MailboxData.DecryptJSONString DecryptData() failed with Exception!");
            }
            return plainText;
        }

        #region IMailBox interface functions
        // WindowsUserSettings
        [DataMember(Name = "userPreferences", IsRequired = false)]
        private List<ExcaliburUser> userPreferences
        {
            // Creates the list on first read, so a new object or a file without this member still
            // yields an empty list, and the methods below never see null here.
            get
            {
                if (_userPreferences == null)
                {
                    _userPreferences = new List<ExcaliburUser>();
                }
                return _userPreferences;
            }
            set { _userPreferences = value; }
        }

        private List<ExcaliburUser> _userPreferences;
        /// <summary>
        /// Null or empty input clears all users. Otherwise the count limit applies to the input as
        /// given, then each user is checked in order. An unknown role is logged and skipped. A SID
        /// already kept gives Existed, and a user failing IsValid gives StringOverflow; both stop
        /// the loop and leave the stored list unchanged. Example: [A admin, B with an unmapped
        /// role, A again] skips B, stops at the second A and returns Existed.
        /// </summary>
        public Results SetWindowsUsers(List<WindowsUserSettings> users)
        {
            if (users == null || users.Count() == 0)
            {
                userPreferences.Clear();
                return Results.Success;
            }
            if (users.Count() > Constants.MaxCountUsers)
            {
                Utils.Log.Error("users.Count(" + users.Count() + ") exceeds limit " + Constants.MaxCountUsers);
                return Results.Overflow;
            }
            //Duplicate data check.
            Results ret = Results.Success;
            List<ExcaliburUser> tmpList = new List<ExcaliburUser>();
            foreach (WindowsUserSettings user in users)
            {
                String roleStr = String.Empty;
                if (!_role2Name.TryGetValue(user.SOSRole, out roleStr))
                {
                    Utils.Log.Error("Invalid user role, skip this record. " + user.SOSRole);
                    continue;
                }
                // Duplicates are compared only against users kept so far, so a skipped record
                // never blocks a later one.
                if (tmpList.FindIndex(x => x.SID == user.SID) >= 0)
                {//A duplicated user
                    Utils.Log.Error("Duplicated SID was added. " + user.SID);
                    ret = Results.Existed;
                    break;
                }
                else
                {
                    if (user.IsValid())
                    {
                        ExcaliburUser tmpUser = new ExcaliburUser(user);
                        tmpList.Add(tmpUser);
                    }
                    else
                    {
                        Utils.Log.Error("SetWindowsUsers() found Invalid user!");
                        ret = Results.StringOverflow;
                        break;
                    }
                }
            }
            if (ret == Results.Success)
            {
                userPreferences.Clear();
                userPreferences.AddRange(tmpList);
            }
            return ret;
        }

        /// <summary>
        /// Returns null, not an empty list, when no user is stored. Each record's role string is
        /// checked against _name2RoleDictList, and records with an unknown string are left out. The
        /// conversion itself uses String2UserRole through ToWindowsUserSettings.
        /// </summary>
        public List<WindowsUserSettings> GetWindowsUsers()
        {
            if(userPreferences.Count() == 0)
            {
                Utils.Log.Info("No user credential");
                return null;
            }
            List<WindowsUserSettings> users = new List<WindowsUserSettings>();
            foreach (ExcaliburUser tmpCred in userPreferences)
            {
                UserRole role = UserRole.Guest;
                if (!_name2RoleDictList.TryGetValue(tmpCred.Role, out role))
                {
                    Utils.Log.Error("Invalid user role, skip this record. " + tmpCred.Role);
                    continue;
                }
                WindowsUserSettings user = tmpCred.ToWindowsUserSettings();
                users.Add(user);
            }

            return users;
        }

        /// <summary>
        /// Required on load, so a stored mailbox without netConfig fails to deserialize.
        /// </summary>
        [DataMember(Name = "netConfig", IsRequired = true)]
        private NetworkConfig netConfig = new NetworkConfig();
        /// <summary>
        /// Null or empty input resets the wired list. Each entry is copied into an
        /// IPV4AdderssConfig. More DNS servers than Constants.MaxCountDns gives Overflow, and an
        /// entry equal to one already accepted gives Existed; either stops the loop without
        /// touching the stored list. Example: two entries that differ only in DNS order are both
        /// accepted, because Equals compares DNS lists in order.
        /// </summary>
        public Results SetIpv4Configurations(List<IPV4Configuration> ipv4s)
        {
            //clear previous data.
            if (ipv4s == null || ipv4s.Count() == 0)
            {
                netConfig.wiredIPv4 = new List<IPV4AdderssConfig>();
                return Results.Success;
            }
            if (Constants.MaxCountIPv4Settings < ipv4s.Count)
            {
                Utils.Log.Fatal("ipv4s.Count(" + ipv4s.Count + ") exceeds limit " + Constants.MaxCountIPv4Settings);
                return Results.Overflow;
            }
            //save result.

            Results ret = Results.Success;
            List<IPV4AdderssConfig> tmp = new List<IPV4AdderssConfig>();
            foreach (IPV4Configuration cfg in ipv4s)
            {
                if (cfg.DNSs != null && Constants.MaxCountDns < cfg.DNSs.Count)
                {
                    ret = Results.Overflow;
                    Utils.Log.Fatal("DNS.Count(" + cfg.DNSs.Count + ") exceeds limit " + Constants.MaxCountDns);
                    break;
                }
                IPV4AdderssConfig newIpAddress = new IPV4AdderssConfig(cfg.DHCP, cfg.IP, cfg.Mask, cfg.Gateway, cfg.MacAddress, cfg.DNSs);
                //duplicated cfg check.
                if (tmp.Contains(newIpAddress))
                {
                    ret = Results.Existed;
                    break;
                }
                tmp.Add(newIpAddress);
            }
            if (ret == Results.Success)
            {
                netConfig.wiredIPv4 = tmp;
            }
            return ret;
        }
        /// <summary>
        /// Returns a new list on each call, empty when no wired IPv4 setup is stored.
        /// </summary>
        public List<IPV4Configuration> GetIpv4Configurations()
        {
            List<IPV4Configuration> ret = new List<IPV4Configuration>();
            List<IPV4AdderssConfig> excalRet = netConfig.wiredIPv4;
            if (excalRet != null && 0 < excalRet.Count)
            {
                excalRet.ForEach(delegate(IPV4AdderssConfig config)
                {
                    ret.Add(new IPV4Configuration(config.DHCP, config.MacAddress, config.DNSList,config.IP, config.Mask, config.Gateway));
                });
            }
            return ret;

        }
        /// <summary>
        /// A missing wired proxy reads as an empty name, port 80 and no authentication. A proxy
        /// cleared with SetWiredProxy(null) reads as port 0 instead, because that path stores a new
        /// ExcalProxySet.
        /// </summary>
        public ProxyServer GetWiredProxy()
        {
            ExcalProxySet set = netConfig.wiredProxy;
            if (set == null)
            {
                return new ProxyServer(string.Empty, 80, false, "", "");
            }
            else
            {
                return new ProxyServer(set.proxyName, set.port, set.authFlag, set.loginName, set.loginPasswd);
            }
        }
        /// <summary>
        /// Null resets the proxy to an empty ExcalProxySet. A proxy that fails IsValid returns
        /// BadParameter and leaves the stored one untouched, since the check runs before any field
        /// is written. The first guard makes sure an object exists to write into.
        /// </summary>
        public Results SetWiredProxy(ProxyServer proxy)
        {
            if (netConfig.wiredProxy == null)
            {
                netConfig.wiredProxy = new ExcalProxySet();
            }
            if (proxy != null)
            {
                if (!proxy.IsValid())
                {
                    return Results.BadParameter;
                }
                netConfig.wiredProxy.proxyName = proxy.proxyName;
                netConfig.wiredProxy.port = proxy.port;
                netConfig.wiredProxy.authFlag = proxy.authFlag;
                netConfig.wiredProxy.loginName = proxy.loginName;
                netConfig.wiredProxy.loginPasswd = proxy.passwd;
            }
            else
            {
                ExcalProxySet set = new ExcalProxySet();
                netConfig.wiredProxy = set;
            }
            return Results.Success;
        }

        /// <summary>
        /// Returns on the first bad entry without changing the stored list. A null entry or empty
        /// SSID gives BadParameter, an over-long SSID or password gives StringOverflow, and an SSID
        /// equal to one already accepted gives Existed. The new list replaces the old one only when
        /// every entry passes.
        /// </summary>
        public Results SetWifiNetworks(List<WifiNetwork> settings)
        {
            if (settings == null || settings.Count() ==0)
            {
                netConfig.WIFIConnection = new List<WifiAccess>();
                return Results.Success;

            }

            if (Constants.MaxCountWifiSettings < settings.Count())
            {
                Utils.Log.Error("settings.Count(" + settings.Count() + ") exceeds limit " + Constants.MaxCountWifiSettings);
                return Results.Overflow;
            }
            List<WifiAccess> tmpRet = new List<WifiAccess>();
            foreach (WifiNetwork wifiSettings in settings)
            {
                if (wifiSettings == null || string.IsNullOrEmpty(wifiSettings.SSID))
                {
                    return Results.BadParameter;
                }
                if (wifiSettings.SSID.Length > Constants.MaxStringLengthWIFISSID 
                    || (wifiSettings.Password != null && wifiSettings.Password.Length > Constants.MaxStringLengthWIFIPassword))
                {
                    return Results.StringOverflow;
                }
                // The comparison is exact and case-sensitive, against the SSIDs already accepted
                // in this call.
                if (tmpRet.FindIndex(x => x.SSID == wifiSettings.SSID) >= 0)
                {
                    return Results.Existed;
                }
                
                // An unmapped Security value makes WifiSecurity2String return null, which
                // WifiAccess stores as an empty string. GetWifiNetworks later reads that back as
                // WPA2PSK.
                WifiAccess wifiInfo = new WifiAccess(wifiSettings.SSID
                    , wifiSettings.Password
                    , WifiSecurity2String(wifiSettings.Security)
                    , wifiSettings.User);
                tmpRet.Add(wifiInfo);
            }
            netConfig.WIFIConnection = tmpRet;
            return Results.Success;
        }

        /// <summary>
        /// Returns null when no Wi-Fi network is stored, unlike GetIpv4Configurations, which
        /// returns an empty list.
        /// </summary>
        public List<WifiNetwork> GetWifiNetworks()
        {
            List<WifiNetwork> ret = null;
            List<WifiAccess> excalRet = netConfig.WIFIConnection;
            if (excalRet != null && 0 < excalRet.Count())
            {
                ret = new List<WifiNetwork>();
                foreach (WifiAccess wifi in excalRet)
                {
                    WifiNetwork info = new WifiNetwork(wifi.SSID, wifi.Password, String2WifiSecurity(wifi.Security), wifi.UserName);
                    ret.Add(info);
                }
            }
            return ret;
        }

        /// <summary>
        /// Same defaults as GetWiredProxy, applied to the Wi-Fi proxy.
        /// </summary>
        public ProxyServer GetWifiProxy()
        {
            ExcalProxySet set = netConfig.wifiProxy;
            if (set == null)
            {
                return new ProxyServer(string.Empty, 80, false, "", "");
            }
            else
            {
                return new ProxyServer(set.proxyName, set.port, set.authFlag, set.loginName, set.loginPasswd);
            }
        }
        /// <summary>
        /// Mirrors SetWiredProxy, acting on netConfig.wifiProxy.
        /// </summary>
        public Results SetWifiProxy(ProxyServer proxy)
        {
            if (netConfig.wifiProxy == null)
            {
                netConfig.wifiProxy = new ExcalProxySet();
            }
            if (proxy != null)
            {
                if (!proxy.IsValid())
                {
                    return Results.BadParameter;
                }
                netConfig.wifiProxy.proxyName = proxy.proxyName;
                netConfig.wifiProxy.port = proxy.port;
                netConfig.wifiProxy.authFlag = proxy.authFlag;
                netConfig.wifiProxy.loginName = proxy.loginName;
                netConfig.wifiProxy.loginPasswd = proxy.passwd;
            }
            else
            {
                ExcalProxySet set = new ExcalProxySet();
                netConfig.wifiProxy = set;
            }
            return Results.Success;
        }


        /// <summary>
        /// Only the encrypted form is stored. On load the token is decrypted into
        /// _chatContinuityToken, and a failed decrypt leaves it null.
        /// </summary>
        [DataMember(Name = "chatContinuityToken", IsRequired = false)]
        private String EncryptedJSONChatContinuityToken
        {
            get { return EncryptJSONString(_chatContinuityToken); }
            set
            {
                _chatContinuityToken = DecryptJSONString(value);
            }
        }
        /// <summary>
        /// No length check happens here; SetChatSettings applies the limit before assigning.
        /// </summary>
        public String ChatContinuityToken
        {
            get
            {
                return _chatContinuityToken;
            }
            set
            {
                _chatContinuityToken = value;
            }
        }
        private String _chatContinuityToken;

        /// <summary>
        /// Fallback that ChatSpecURL returns while no URL is set, including after it has been set
        /// to null.
        /// </summary>
        private const String DEFAULT_chatSpecURL = "https://support.vendor.example/supportassist/chat";
        [DataMember(Name = "chatSpecURL", IsRequired = false)]
        public String ChatSpecURL
        {
            get
            {
                return (_chatSpecURL != null) ? _chatSpecURL : DEFAULT_chatSpecURL;
            }
            set
            {
                _chatSpecURL = value;
            }
        }
        private String _chatSpecURL;


        /// <summary>
        /// Both strings are checked against their Constants limits before either is stored, so an
        /// over-long URL also leaves the old token in place. A null token or URL is allowed: the
        /// token then becomes null, and ChatSpecURL falls back to the default.
        /// </summary>
        public Results SetChatSettings(ChatSettings settings)
        {
            if (settings == null)
            {
                Utils.Log.Warning("settings == null");
                return Results.BadParameter;
            }
            if ((settings.ChatContinuityToken != null) && (settings.ChatContinuityToken.Length > Constants.MaxStringLengthChatContinuityToken))
            {
                Utils.Log.Error("settings.ChatContinuityToken.Length(" + settings.ChatContinuityToken.Length + " exceeds limit " + Constants.MaxStringLengthChatContinuityToken);
                return Results.StringOverflow;
            }
            if ((settings.ChatSpecURL != null) && (settings.ChatSpecURL.Length > Constants.MaxStringLengthURLChatSpec))
            {
                Utils.Log.Error("settings.ChatSpecURL.Length(" + settings.ChatSpecURL.Length + " exceeds limit " + Constants.MaxStringLengthURLChatSpec);
                return Results.StringOverflow;
            }
            this.ChatContinuityToken = settings.ChatContinuityToken;
            this.ChatSpecURL = settings.ChatSpecURL;
            return Results.Success;
        }

        /// <summary>
        /// Builds a new ChatSettings. Its URL is the default constant when none has been set.
        /// </summary>
        public ChatSettings GetChatSettings()
        {
            return new ChatSettings(this.ChatContinuityToken, this.ChatSpecURL);
        }

        /// <summary>
        /// Stores a fresh WindowsVersionDC copied from winVer, replacing the default one made of
        /// empty strings.
        /// </summary>
        public Results SetWinVersion(WindowsVersionInfo winVer)
        {
            Utils.Log.FatalIf(_mainOSProfile != null, "_mainOSProfile shouldn't be null!");
            _mainOSProfile.WinVersionValue = new WindowsVersionDC(winVer);
            return Results.Success;
        }

        /// <summary>
        /// Converts the stored copy back through toCommWinVer, so each call returns a new
        /// WindowsVersionInfo.
        /// </summary>
        public WindowsVersionInfo GetWinVersion()
        {
            Utils.Log.FatalIf(_mainOSProfile != null, "_mainOSProfile shouldn't be null!");
            Utils.Log.FatalIf(_mainOSProfile.WinVersionValue != null, "_mainOSProfile.WinVersionValue shouldn't be null!");
            return _mainOSProfile.WinVersionValue.toCommWinVer();
        }

        /// <summary>
        /// Stores the TimeZoneInfo reference as given. It is turned into a string only when the
        /// mailbox is saved.
        /// </summary>
        public Results SetTimeZone(TimeZoneInfo timeZone)
        {
            Utils.Log.FatalIf(_mainOSProfile != null, "_mainOSProfile shouldn't be null!");
            _mainOSProfile.TimeZoneValue = timeZone;
            return Results.Success;
        }

        /// <summary>
        /// Session values live in _sosRepairSessionInfo. That member is optional on load, so
        /// OnMailboxDeserialized gives a file without it a fresh object.
        /// </summary>
        public UInt32 GetLastPassedRepairSessionID()
        {
            return _sosRepairSessionInfo.LastPassedRepairSessionID;
        }

        /// <summary>
        /// Each repair-session setter writes one property of _sosRepairSessionInfo and always
        /// returns Success. Nothing here checks the IDs, time stamp, attempts and status against
        /// each other.
        /// </summary>
        public Results SetLastPassedSOSRepairSessionID(UInt32 sessionID)
        {
            _sosRepairSessionInfo.LastPassedRepairSessionID = sessionID;
            return Results.Success;
        }

        public Results SetSOSRepairSessionID(UInt32 sessionID)
        {
            _sosRepairSessionInfo.RepairSessionID = sessionID;
            return Results.Success;
        }

        public UInt32 GetSOSRepairSessionID()
        {
            return _sosRepairSessionInfo.RepairSessionID;
        }

        public Int64 GetSOSRepairTimeStamp()
        {
            return _sosRepairSessionInfo.RepairUtcTimeStamp;
        }

        /// <summary>
        /// Stores the Int64 exactly as given, without any conversion or check.
        /// </summary>
        public Results SetSOSRepairTimeStamp(Int64 utcTimeTicks)
        {
            _sosRepairSessionInfo.RepairUtcTimeStamp = utcTimeTicks;
            return Results.Success;
        }

        public UInt32 GetSOSRepairAttempts()
        {
            return _sosRepairSessionInfo.RepairAttempts;
        }

        public Results SetSOSRepairAttempts(UInt32 attempt)
        {
            _sosRepairSessionInfo.RepairAttempts = attempt;
            return Results.Success;
        }

        public SosRepairStatus GetSOSRepairStatus()
        {
            return _sosRepairSessionInfo.RepairStatus;
        }

        public Results SetSOSRepairStatus(SosRepairStatus type)
        {
            _sosRepairSessionInfo.RepairStatus = type;
            return Results.Success;
        }

        public TimeZoneInfo GetTimeZone()
        {
            Utils.Log.FatalIf(_mainOSProfile != null, "_mainOSProfile shouldn't be null!");
            return _mainOSProfile.TimeZoneValue;
        }

        /// <summary>
        /// Always returns Success, even when HostName's setter drops an over-long name; GetHostName
        /// shows what was actually kept.
        /// </summary>
        public Results SetHostName(String hostName)
        {
            Utils.Log.FatalIf(_mainOSProfile != null, "_mainOSProfile shouldn't be null!");
            _mainOSProfile.HostName = hostName;
            return Results.Success;
        }
        public String GetHostName()
        {
            Utils.Log.FatalIf(_mainOSProfile != null, "_mainOSProfile shouldn't be null!");
            return _mainOSProfile.HostName;
        }
        /// <summary>
        /// A value of 0 is stored as given but read back by GetLocale as 1033.
        /// </summary>
        public Results SetLocale(int local)
        {
            Utils.Log.FatalIf(_mainOSProfile != null, "_mainOSProfile shouldn't be null!");
            _mainOSProfile.Locale = local;
            return Results.Success;
        }
        public int GetLocale()
        {
            Utils.Log.FatalIf(_mainOSProfile != null, "_mainOSProfile shouldn't be null!");
            return _mainOSProfile.Locale;
        }

        public Results SetWinREDisabledByRepair(Boolean bByRepair)
        {
            Utils.Log.FatalIf(_mainOSProfile != null, "_mainOSProfile shouldn't be null!");
            _mainOSProfile.IsWinREDisabledByRepair = bByRepair;
            return Results.Success;
        }
        public Boolean IsWinREDisabledByRepair()
        {
            Utils.Log.FatalIf(_mainOSProfile != null, "_mainOSProfile shouldn't be null!");
            return _mainOSProfile.IsWinREDisabledByRepair;
        }


        /// <summary>
        /// Encrypted like the chat token. On load, a value that cannot be decrypted leaves the
        /// refresh token null.
        /// </summary>
        [DataMember(Name = "MyAccountRefreshToken", IsRequired = false)]
        private String EncryptedJSONMyAccountRefreshToken
        {
            get { return EncryptJSONString(_myAccountRefreshToken); }
            set { _myAccountRefreshToken = DecryptJSONString(value); }
        }
        public String MyAccountRefreshToken
        {
            get { return this._myAccountRefreshToken; }
            set { this._myAccountRefreshToken = value; }
        }

        private String _myAccountRefreshToken;

        /// <summary>
        /// Null is stored as an empty string, so GetMyAccountRefreshToken then returns "" rather
        /// than null. An over-long token returns StringOverflow and keeps the old one.
        /// </summary>
        public Results SetMyAccountRefreshToken(String myAccountRefreshToken)
        {
            if (myAccountRefreshToken == null)
            {
                MyAccountRefreshToken = String.Empty;
                return Results.Success;
            }
            if (myAccountRefreshToken.Length > Constants.MaxStringLengthMyAccountRefreshToken)
            {
                Utils.Log.Info("myAccountRefreshToken.Length(" + myAccountRefreshToken.Length + ") exceeds limit " + Constants.MaxStringLengthMyAccountRefreshToken);
                return Results.StringOverflow;
            }
            MyAccountRefreshToken = myAccountRefreshToken;
            return Results.Success;
        }

        public String GetMyAccountRefreshToken()
        {
            return MyAccountRefreshToken;
        }

        /// <summary>
        /// Created on first read, like userPreferences; only the DataMember name links it to saved
        /// data.
        /// </summary>
        [DataMember(Name = "DDVAlterCodes", IsRequired = false)]
        List<String> DDVAlterCodes
        {
            get
            {
                if (_DDVAlterCodes == null)
                {
                    _DDVAlterCodes = new List<string>();
                }
                return _DDVAlterCodes;
            }
            set { _DDVAlterCodes = value; }
        }
        private List<String> _DDVAlterCodes;
        /// <summary>
        /// Null clears the list, and an empty list clears it too through the Clear and AddRange
        /// path. Every code is checked before anything changes: a null entry gives BadParameter and
        /// an over-long one gives StringOverflow. Example: ["A1", null] returns BadParameter and
        /// keeps the previous codes.
        /// </summary>
        public Results SetDDVAlterCodes(IList<String> alerts)
        {
            if(alerts == null){
                DDVAlterCodes.Clear();
                return Results.Success;
            }
            if (alerts.Count() > Constants.MaxCountDDVAlertCodes)
            {
                Utils.Log.Info("alerts.Count(" + alerts.Count() + ") exceeds limit " + Constants.MaxCountDDVAlertCodes);
                return Results.Overflow;
            }
            Results ret = Results.Success;
            foreach (String tmp in alerts)
            {
                if (tmp == null)
                {
                    ret = Results.BadParameter;
                    Utils.Log.Error("null == alert");
                    break;
                }
                if (tmp.Length > Constants.MaxStringLengthDDVAlertCode)
                {
                    ret = Results.StringOverflow;
                    Utils.Log.Error("alert.Length(" + tmp.Length + ") exceeds limit " + Constants.MaxStringLengthDDVAlertCode);
                    break;
                }
            }
            if (ret == Results.Success)
            {
                DDVAlterCodes.Clear();
                DDVAlterCodes.AddRange(alerts);
            }
            return ret;
        }

        /// <summary>
        /// Returns a copy, so changes made by the caller do not reach the stored list.
        /// </summary>
        public List<String> GetDDVAlterCodes()
        {
            List<String> ret = new List<String>();
            ret.AddRange(this.DDVAlterCodes);
            return ret;
        }

        [DataMember(Name = "SOSReasonCodes", IsRequired = false)]
        List<UInt32> SOSReasonCodes
        {
            get
            {
                if (_SOSReasonCodes == null)
                {
                    _SOSReasonCodes = new List<UInt32>();
                }
                return _SOSReasonCodes;
            }
            set { _SOSReasonCodes = value; }
        }
        private List<UInt32> _SOSReasonCodes;

        /// <summary>
        /// Only the count is checked. The codes themselves are stored as given and replace the
        /// previous ones.
        /// </summary>
        public Results SetSOSReasonCodes(IList<uint> codes)
        {
            if (codes == null)
            {
                SOSReasonCodes.Clear();
                return Results.Success;
            }
            if (codes.Count() > Constants.MaxCountSOSReasonCodes)
            {
                Utils.Log.Info("codes.Count(" + codes.Count() + ") exceeds limit " + Constants.MaxCountSOSReasonCodes);
                return Results.Overflow;
            }
            SOSReasonCodes.Clear();
            SOSReasonCodes.AddRange(codes);
            return Results.Success;
        }

        /// <summary>
        /// Returns a copy. The lazy getter never yields null, so the result is always a list.
        /// </summary>
        public List<UInt32> GetSOSReasonCodes()
        {
            return (SOSReasonCodes == null) ? null : new List<UInt32>(SOSReasonCodes);
        }
        /// <summary>
        /// Three independent status values kept together under one optional member. Each has a
        /// setter that always returns Success and a matching getter.
        /// </summary>
        [DataContract]
        private class MiscFlags
        {
            [DataMember(Name = "isRaidActivated", IsRequired = false)]
            public Boolean IsRaidActivated { get; set; }

            [DataMember(Name = "isSoftBasedEncryptionUsed", IsRequired = false)]
            public Boolean IsSoftBasedEncryptionUsed { get; set; }

            [DataMember(Name = "DBarStatusCode", IsRequired = false)]
            public UInt32 DBarStatusCode { get; set; }
        }
        public Results SetRAIDEnabledFlag(Boolean flag)
        {
            miscFlags.IsRaidActivated = flag;
            return Results.Success;
        }

        public Boolean IsRAIDEnabled()
        {
            return miscFlags.IsRaidActivated;
        }
        public Results SetSoftwareBasedEncryptionFlag(Boolean flag)
        {
            miscFlags.IsSoftBasedEncryptionUsed = flag;
            return Results.Success;
        }

        public Boolean IsUsingSoftwareBasedEncryption()
        {
            return miscFlags.IsSoftBasedEncryptionUsed;
        }

        public Results SetDBarLastStatus(UInt32 state)
        {
            miscFlags.DBarStatusCode = state;
            return Results.Success;
        }

        public UInt32 GetDBarLastStatus()
        {
            return miscFlags.DBarStatusCode;
        }

        /// <summary>
        /// SetUserActivityLogPath stores an empty string when given null. If the path was never
        /// set, it reads as null.
        /// </summary>
        [DataMember(Name = "userActivityLogPath", IsRequired = false)]
        private String UserActivityLogPath { get; set; }

        /// <summary>
        /// Created on first access, so a mailbox loaded without miscFlags reads all three values as
        /// false or 0.
        /// </summary>
        [DataMember(Name = "miscFlags", IsRequired = false)]
        private MiscFlags miscFlags
        {
            get
            {
                if (_miscFlags == null)
                {
                    _miscFlags = new MiscFlags();
                }
                return _miscFlags;
            }
            set { _miscFlags = value; }
        }
        private  MiscFlags _miscFlags;
        public Results SetUserActivityLogPath(String path)
        {
            if (path == null)
            {
                UserActivityLogPath = String.Empty;
                return Results.Success;
            }
            if (path.Length > Constants.MaxStringLengthUserActivityLogPath)
            {
                Utils.Log.Error("path.Length(" + path.Length + ") exceeds limit " + Constants.MaxStringLengthUserActivityLogPath);
                return Results.StringOverflow;
            }
            UserActivityLogPath = path;
            return Results.Success;
        }

        public String GetUserActivityLogPath()
        {
            return UserActivityLogPath;
        }


        /// <summary>
        /// Fallback returned while no URL has been set. SetWebPortalURL(null) stores an empty
        /// string, so GetWebPortalURL then returns "" rather than this default.
        /// </summary>
        private const String DEFAULT_webPortalURL = "https://support.vendor.example/supportassist/webconsole";
        [DataMember(Name = "webportalURL", IsRequired = false)]
        private String WebPortalURL
        {
            get
            {
                return (_webPortalURL != null) ? _webPortalURL : DEFAULT_webPortalURL;
            }
            set
            {
                _webPortalURL = value;
            }
        }
        private String _webPortalURL;

        public Results SetWebPortalURL(String url)
        {
            if (url == null)
            {
                WebPortalURL = String.Empty;
                return Results.Success;
            }

            if (url.Length > Constants.MaxStringLengthURLWebPortal)
            {
                Utils.Log.Error("url.Length(" + url.Length + ") exceeds limit " + Constants.MaxStringLengthURLWebPortal);
                return Results.StringOverflow;
            }
            WebPortalURL = url;
            return Results.Success;
        }

        public String GetWebPortalURL()
        {
            return WebPortalURL;
        }

        /// <summary>
        /// Reads false when it was never set or when a loaded file does not contain it.
        /// </summary>
        [DataMember(Name = "hasUserAcceptedEULA", IsRequired = false)]
        private Boolean hasUserAcceptedEULA { get; set; }

        public Results SetHasUserAcceptedEULAFlag(Boolean hasUserAcceptedEULA)
        {
            this.hasUserAcceptedEULA = hasUserAcceptedEULA;
            return Results.Success;
        }
        public Boolean HasUserAcceptedEULA()
        {
            return hasUserAcceptedEULA;
        }




        /// <summary>
        /// Stored and returned exactly as given, with no length check.
        /// </summary>
        [DataMember(Name = "heartbeatMsgHash", IsRequired = false)]
        private String heartbeatMsgHash { get; set; }

        public String GetHeartbeatMsgHash()
        {
            return heartbeatMsgHash;
        }

        public Results SetHeartbeatMsgHash(String heartbeatMsgHash)
        {
            this.heartbeatMsgHash = heartbeatMsgHash;
            return Results.Success;
        }

        [DataMember(Name = "DiagsLogNumber", IsRequired = false)]
        private String DiagsLogNumber { get; set; }

        public String GetDiagsLogNumber() { return DiagsLogNumber; }

        /// <summary>
        /// Unlike the other string setters, this one rejects null with Failure instead of clearing
        /// the value. A number longer than Constants.MaxDiagsLogNumLen is rejected the same way.
        /// </summary>
        public Results SetDiagsLogNumber(String nr)
        {
            if (nr == null || Constants.MaxDiagsLogNumLen < nr.Length)
                return Results.Failure;
            DiagsLogNumber = nr;
            return Results.Success;
        }

        #endregion

        /// <summary>
        /// Produces a multi-line dump of the whole mailbox for logs. The lists and flags are read
        /// through the lazy getters, so calling it creates any missing lists and miscFlags.
        /// </summary>
        public override String ToString()
        {
            StringBuilder strBuf = new StringBuilder("MailboxData ");

            strBuf.Append("\nMainOSProfile:").Append(_mainOSProfile).Append("\n");
            if (userPreferences != null && 0 < userPreferences.Count)
            {
                strBuf.Append(userPreferences.Count).Append(" users.\n");
                foreach (ExcaliburUser u in userPreferences)
                {
                    strBuf.Append(u.ToString()).Append("\n");
                }
            }
            else
            {
                strBuf.Append("No user.\n");
            }
            if (netConfig != null)
            {
                strBuf.Append(netConfig.ToString());
            }
            else
            {
                strBuf.Append("No NetWorkConfig.\n");
            }
            strBuf.Append("\nChat config. ContinuityToken:" + this._chatContinuityToken + ", ChatSpecURL:" + this.ChatSpecURL);
            if (DDVAlterCodes != null && 0 < DDVAlterCodes.Count)
            {
                strBuf.Append(DDVAlterCodes.Count).Append(" DDVAlerts. ").Append(String.Join(" ", DDVAlterCodes) + "\n");
            }
            else
            {
                strBuf.Append("No DDVAlert.\n");
            }
            if (_myAccountRefreshToken != null)
            {
                strBuf.Append("MyAccountRefreshToken:").Append(_myAccountRefreshToken).Append("\n");
            }
            else
            {
                strBuf.Append("No MyAccountRefreshToken.\n");
            }
            if (SOSReasonCodes != null && 0 < SOSReasonCodes.Count)
            {
                strBuf.Append(SOSReasonCodes.Count).Append(" SOSReasonCodes. ").Append(String.Join(" ", SOSReasonCodes) + "\n");
            }
            else
            {
                strBuf.Append("No SOSReasonCode.\n");
            }
            strBuf.Append("IsRaidActivated:").Append(miscFlags.IsRaidActivated).Append("\n");
            strBuf.Append("IsSoftBasedEncryptionUsed:").Append(miscFlags.IsSoftBasedEncryptionUsed).Append("\n");
            strBuf.Append("DBarStatusCode:").Append(miscFlags.DBarStatusCode).Append("\n");
            strBuf.Append("UserActivityLogPath:").Append(UserActivityLogPath).Append("\n");
            strBuf.Append("WebPortalURL:").Append(WebPortalURL).Append("\n");
            strBuf.Append("hasUserAcceptedEULA:").Append(hasUserAcceptedEULA).Append("\n");
            return strBuf.ToString();
        }


        /// <summary>
        /// Does nothing itself. The field initializers set up netConfig, _mainOSProfile and
        /// _sosRepairSessionInfo for objects built in code.
        /// </summary>
        public MailboxData()
        {
        }

        private static readonly Dictionary<UserRole, String>
            _role2NameDictList = new Dictionary<UserRole, String> {                    
                {UserRole.Admin, "admin"},
                {UserRole.User, "standard"},
                {UserRole.Guest, "guest"}
            };
        /// <summary>
        /// Reverse of _role2Name. GetWindowsUsers uses it to drop records whose role string it does
        /// not list.
        /// </summary>
        private static readonly Dictionary<String, UserRole> _name2RoleDictList = new Dictionary<String, UserRole>
        {                    
            {"admin", UserRole.Admin},
            {"standard", UserRole.User},
            {"guest", UserRole.Guest}
        };

        /// <summary>
        /// Required on load, so a stored mailbox without mainOSProfile fails to deserialize. All
        /// the OS-profile methods work on this one object.
        /// </summary>
        [DataMember(Name = "mainOSProfile", IsRequired = true)]
        private MainOSProfileInfo _mainOSProfile = new MainOSProfileInfo();
        /// <summary>
        /// Optional, so this initializer is the only source of the object for new instances. A file
        /// without this member gets a fresh object after load.
        /// </summary>
        [DataMember(Name = "sosRepairSessionInfo", IsRequired = false)]
        private SosRepairSessionInfo _sosRepairSessionInfo = new SosRepairSessionInfo();

        /// <summary>
        /// Puts back a repair-session object when the loaded file had none, so the session getters
        /// and setters can use _sosRepairSessionInfo without checks. The lists and miscFlags get
        /// the same cover from their lazy getters instead.
        /// </summary>
        [OnDeserialized]
        private void OnMailboxDeserialized(StreamingContext context)
        {
            if (_sosRepairSessionInfo == null)
            {
                _sosRepairSessionInfo = new SosRepairSessionInfo();
            }
        }

        /// <summary>
        /// The data-side account form kept in ExcaliburUser. AcctLocal and AcctMSA implement it,
        /// and convertUserData2Win calls ToWinAccount to get back a Windows-side IAccountInfo.
        /// </summary>
        public interface IDataAccountInfo
        {
            IAccountInfo ToWinAccount();
        }
    }
}
