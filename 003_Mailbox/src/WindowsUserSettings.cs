/*
 * Defines two account descriptions, one for local accounts and one for MSA accounts, and a
 * per-user settings record that wraps one of them. The settings record holds an SID, a local user
 * name, a role, keyboard and language values, and an IAccountInfo. A local account derives a
 * credential hash through AuthManager, and hasSameCredential later checks a name and password
 * against that stored hash. Every constructor assigns its fields and then calls IsValid, which
 * only logs; nothing rejects the object. WindowsUserSettings delegates its account type, and its
 * fallback display name, to the wrapped AccountInfo.
 */
using System;

using System.ComponentModel;

using SystemHelper;



namespace Mailbox
{
    using utilities;

    // except the imlpmentaion for MSA and Local account types..for 4.0 build this MSA is for test only
    public class WinAcctLocal : IAccountInfo
    {
        //
        // hidden interfaces
        //
        private const int leading_domain_len = 2;

        //
        // public interfaces
        //
        public string Password { get; private set; }

        public string UserName { get; private set; }

        public string CredHashCode { get; private set; }
        
        public WinAcctLocal(string userName, string password, string credHashCode = null)
        {
            // The name is trimmed before the credential is generated, so the hash is computed from
            // the trimmed name; a null name stays null.
            UserName = (userName == null) ? null : userName.Trim();
            Password = password;
            // A supplied hash is used as is; otherwise one is computed, e.g. new WinAcctLocal("
            // bob ", "pw") hashes from "bob" and "pw".
            CredHashCode = generateSOSCredential(credHashCode, UserName, password);

            // The result is discarded, so an invalid account is still constructed.
            IsValid();
        }

        public AccountType GetAcctType()
        {
            return AccountType.Local;
        }

        // Mailbox is based on SID as unique identifier, so DisplayName is only used for GUI.
        public string DisplayName
        {
            // The first two characters of UserName are dropped, e.g. ".\alice" gives "alice"; a
            // null name or one shorter than two characters makes this throw.
            get { return UserName.Substring(leading_domain_len); }
        }

        public bool IsValid()
        {
            // Only the name is checked: it must not be blank and must not exceed
            // Constants.MaxStringLengthUserName; the password may be anything.
            bool result = !string.IsNullOrWhiteSpace(UserName) && (Constants.MaxStringLengthUserName >= UserName.Length);

            utilities.Utils.Log.FatalIf(result, "Invalid WinAcctLocal object! " + this);

            return result;
        }

        public override bool Equals(Object obj) 
        {
            bool result = false;

            WinAcctLocal local = obj as WinAcctLocal;

            if (null != local)
            {
                // Name and password must both match with case-sensitive comparison; CredHashCode
                // plays no part in equality.
                result = string.Equals(this.UserName, local.UserName);
                result &= string.Equals(this.Password, local.Password);
            }

            return result;
        }

        public static bool hasSameCredential(IAccountInfo accountInfo, string userName, string password)
        {
            WinAcctLocal thisacct = accountInfo as WinAcctLocal;

            // The password itself is never logged, only "null" or "***".
            Utils.Log.Debug(string.Format("acctLocalInfo.CredHashCode[{0}], username[{1}], password[{2}]",
                thisacct == null ? "Null" : thisacct.CredHashCode, userName, password == null ? "null" : "***"));
            
            //
            // start to check the credential (SOS User name and User password)
            //
            if (thisacct == null || string.IsNullOrWhiteSpace(userName))
            {
                // False is returned without asking AuthManager when the account is not a
                // WinAcctLocal or the given name is blank.
                return false;
            }

            // The supplied name and password are checked against this account's stored hash; the
            // account's own UserName is not passed.
            return Singleton<Authentication.AuthManager>.Instance.CheckUserCredential(userName, thisacct.CredHashCode, password);
        }

        private static string generateSOSCredential(string userHashCode, string name, string pwd)
        {
            string retCode;
            if (!string.IsNullOrWhiteSpace(userHashCode))
            {
                // An explicit hash wins even when a name and password are also given.
                retCode = userHashCode;
            }
            else if (!string.IsNullOrWhiteSpace(name) && null != pwd)
            {
                retCode = generateSOSCredential(name, pwd);
            }
            else
            {
                // Reached when there is no hash and either the name is blank or the password is
                // null; an empty password still gets a credential.
                retCode = null;
                Utils.Log.Fatal("userHashCode(" + userHashCode + ") or userName(" + name + ") or password(" + ((null == pwd) + ") are wrong, unable to generate credential!"));
            }

            return retCode;
        }

        private static string generateSOSCredential(string name, string pwd)
        {
            // This two-argument overload is picked by arity and always asks AuthManager to compute
            // the credential.
            return Singleton<Authentication.AuthManager>.Instance.GenerateSOSCredential(name, pwd);
        }

        public override int GetHashCode()
        {
            int hashCode;
            if (null != UserName)
            {
                // The hash comes from UserName, so objects that are equal, which requires equal
                // names, also hash alike.
                hashCode = UserName.GetHashCode();
            }
            else if (null != UserName)
            {
                hashCode = CredHashCode.GetHashCode();
            }
            else
            {
                hashCode = 0;
            }
            return hashCode;
        }

        public override string ToString()
        {
            // Only the password length is shown, e.g. "P:8" for an eight-character password.
            return String.Format("WinAcctLocal (UserName:{0}, P:{1})", UserName, Password == null ? "null" : Password.Length.ToString());
        }
    }

    public class WinAcctMSA : IAccountInfo
    {
        //
        // public interfaces
        //
        public string Email { get; private set; }
        public string ID { get; private set; }   // MSA is number based.

        public WinAcctMSA(string email, string id)
        {
            Email = (null == email) ? null : email.Trim();
            // Both values are trimmed, and null is kept as null.
            ID = id == null ? null : id.Trim();

            IsValid();
        }

        public AccountType GetAcctType()
        {
            return AccountType.MSA;
        }

        public string DisplayName
        {
            get { return Email;  }
        }

        public bool IsValid()
        {
            // Email is required and bounded in length, while ID is optional: a blank ID passes,
            // and otherwise it must fit Constants.MaxStringLengthMSAUserID.
            bool result = !string.IsNullOrWhiteSpace(Email) 
                && (Constants.MaxStringLengthEmail >= Email.Length)
                && ( string.IsNullOrWhiteSpace(ID) || (Constants.MaxStringLengthMSAUserID >= ID.Length) );

            utilities.Utils.Log.FatalIf(result, "Invalid WinAcctMSA object! " + this);

            return result;
        }

        public override bool Equals(Object obj)
        {
            bool result = false;

            WinAcctMSA other = obj as WinAcctMSA;

            if (null != other)
            {
                // Email and ID must both match with case-sensitive comparison.
                result = string.Equals(this.Email, other.Email);
                result &= string.Equals(this.ID, other.ID);
            }

            return result;
        }

        public override int GetHashCode()
        {
            // Only Email feeds the hash, which matches Equals; a null Email makes this throw.
            return Email.GetHashCode();
        }

        public override string ToString()
        {
            return String.Format("WinAcctMSA (Email:{0}, ID:{1})", Email, ID);
        }
    }

    // should only be for MSA and Local
    public class WindowsUserSettings : IAccountInfo

    {
        //
        // Private interface
        //
        private string _displayName;

        //
        // Get/Set interface
        //
        public string SID { get; private set; }
        public string LocalUserName { get; private set; }
        public UserRole SOSRole { get; private set; }
        public int KeyBoard { get; private set; }
        public int Language { get; private set; }
        public IAccountInfo AccountInfo { get; private set; }

        public string DisplayName
        {
            get
            {
                // An explicitly set display name wins; a blank one falls through to the account's
                // own display name.
                if (!string.IsNullOrWhiteSpace(_displayName))
                {
                    return _displayName;
                }
                else if (null == AccountInfo)
                {
                    utilities.Utils.Log.Fatal("WindowsUserSettings.DisplayName.get() AccountInfo shouldn't be null! LocalUserName:" + LocalUserName);
                    // Without account info, the error is logged and an empty string is returned
                    // instead of throwing.
                    return string.Empty;
                }
                else
                {
                    return AccountInfo.DisplayName;
                }
            }

            private set
            {
                _displayName = value;
            }
        }

        public void CopyContent(WindowsUserSettings fromUser)
        {
            SID = fromUser.SID;
            // The backing field is copied rather than the DisplayName getter, so a copy that had
            // no explicit name still falls back to its AccountInfo.
            _displayName = fromUser._displayName;
            LocalUserName = fromUser.LocalUserName;
            SOSRole = fromUser.SOSRole;
            KeyBoard = fromUser.KeyBoard;
            Language = fromUser.Language;
            // This copy is shallow: the same AccountInfo instance is shared with the source.
            AccountInfo = fromUser.AccountInfo;
        }

        // copy constructor
        public WindowsUserSettings(WindowsUserSettings setting)
        {
            CopyContent(setting);
        }

        public WindowsUserSettings(string SID, string displayName, string localUserName, UserRole SOSRole, int keyBoard, int language, IAccountInfo accountInfo)
        {
            this.SID = SID;
            // The raw value is stored through the private setter; a null or blank value means the
            // getter falls back to AccountInfo.
            DisplayName = displayName;
            LocalUserName = localUserName;
            this.SOSRole = SOSRole;
            KeyBoard = keyBoard;
            Language = language;
            AccountInfo = accountInfo;
            
            // As with the account classes, the result only feeds logging.
            IsValid();
        }

        //
        //  IAccountInfo interface implemnetation, to make it simple now MSA only.
        //

        // AccountInfo must be initialized
        public AccountType GetAcctType()
        {
            if (null != AccountInfo)
            {
                return AccountInfo.GetAcctType();
            }

            // Unknown is returned when no account info is attached.
            return AccountType.Unkonwn;
        }


        public bool IsValid()
        {
            // A valid record needs a non-blank, length-bounded SID and local user name, a valid
            // role, and non-null, valid account info.
            bool result = !string.IsNullOrWhiteSpace(SID) && (Constants.MaxStringLengthUserSID >= SID.Length)
                && !string.IsNullOrWhiteSpace(LocalUserName) && (Constants.MaxStringLengthUserName >= (LocalUserName.Length))
                && SOSRole.IsValid() && (null != AccountInfo) && AccountInfo.IsValid();

            utilities.Utils.Log.FatalIf(result, "Invalid WindowsUserSettings object! " + this);

            return result;
        }

        public override bool Equals(Object obj)
        {
            bool result = false;
            if(null != obj)
            {
                WindowsUserSettings other = obj as WindowsUserSettings;
                if (null != other)
                {
                    // SID is compared case-sensitively, and LocalUserName through
                    // InnerUtils.isStringEqualIgoreCase. DisplayName goes through the getter, so
                    // fallback names are compared too.
                    result = string.Equals(this.SID, other.SID) 
                        && InnerUtils.isStringEqualIgoreCase(this.LocalUserName, other.LocalUserName)
                        && (this.SOSRole.Equals(other.SOSRole) && this.KeyBoard == other.KeyBoard && this.Language == other.Language && this.DisplayName == other.DisplayName );

                    // Equals is called on this record's AccountInfo, so a null one here throws,
                    // while a null one on the other side just yields false.
                    result &= this.AccountInfo.Equals(other.AccountInfo);
                }
            }
            return result;
        }

        public override int GetHashCode()
        {
            // Only SID feeds the hash, which is consistent because equal records have equal SIDs;
            // a null SID makes this throw.
            return SID.GetHashCode();
        }

        public override String ToString()
        {
            // AccountInfo is formatted through its own ToString, so the local-account form shows
            // only the password length.
            return String.Format("WindowsUserSettings SID:{0}, DisplayName:{1}, LocalUserName:{2}, SOSRole:{3}, KeyBoard:{4}, Language:{5} AccountInfo:{6}", SID, DisplayName, LocalUserName, SOSRole, KeyBoard, Language, AccountInfo);
        }
    }

}
