/*
 * Queries and manages local Windows accounts. It lists the account names behind MSA registry
 * entries under HKEY_USERS and lists the enabled user members of the local group whose SID equals
 * MainOSContents.AdminSID, found through WMI and the WinNT directory provider. It creates standard
 * accounts through NetUserAdd and NetLocalGroupAddMembers, and resolves the active user's name,
 * domain, SID, MSA name and MSA ID from that user's token. Most methods return success as a bool,
 * log failures instead of throwing, and assign every out parameter before any early exit.
 * CreateSingleUserAccount chains CreateAccount and AddAccountToGroup, and GetActiveAccount reads
 * the MSA ID through getMSAIDFromEmail.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.Management;
using System.Security;
using System.Security.Principal;
using Microsoft.Win32;
using System.Security.AccessControl;
using DorviNor;
using Torritix.Excalibur.NativeWrapper;

namespace utilities
{
    public class AccountUtils
    {

        /// <summary>
        /// Bit in the WinNT UserFlags property that marks an account as disabled. An account counts
        /// as enabled when this bit is clear, e.g. flags 0x201 give enabled and 0x203 give
        /// disabled.
        /// </summary>
        private const int USERFLAGS_DISABLED = 0x00000002;
        /// <summary>
        /// Relative path under HKEY_USERS; getMSAIDFromEmail appends the MSA name to it to reach
        /// that identity's key.
        /// </summary>
        private const string MSA_mapping_key_base = ".DEFAULT\\Software\\Microsoft\\IdentityCRL\\StoredIdentities\\";
        /// <summary>
        /// Name of the value read from the per-identity key and returned as the MSA ID.
        /// </summary>
        private const string MSAID_reg_name = "CID";

        /// <summary>
        /// Walks two levels of subkeys under RegistryContents.MSA_mapping_Sid in HKEY_USERS. Each
        /// second-level subkey name is parsed as a SID, translated to an NTAccount, and the part
        /// after the backslash is collected. The result is false if the root key is missing or any
        /// item fails, but names already resolved stay in the list, so false can come with a
        /// partial list.
        /// </summary>
        public static bool GetAllMSAAccountNames(out List<string> MSAAccountnames)
        {
            bool ret = true;
            MSAAccountnames = new List<string>();

            RegistryKey iRegMsaKey = Registry.Users.OpenSubKey(RegistryContents.MSA_mapping_Sid);
            if (null == iRegMsaKey)
            {
                Utils.Log.Debug($"MSA email registykey null");
                ret = false;
            }
            else
            {
                // Each first-level subkey only groups entries; the SID strings are the subkey
                // names one level further down.
                foreach (string strItemName in iRegMsaKey.GetSubKeyNames())
                {
                    RegistryKey iRegMsaItemKey = iRegMsaKey.OpenSubKey(strItemName);
                    if (null == iRegMsaItemKey)
                    {
                        ret = false;
                        Utils.Log.Debug($"MSA email sid registykey {strItemName} is null");
                        continue;
                    }

                    foreach (string subKeyName in iRegMsaItemKey.GetSubKeyNames())
                    {
                        string userName = "";
                        try
                        {
                            // Throws for a name that is not a SID string or cannot be mapped to an
                            // account; the catch sets the result to false, logs it and moves on to
                            // the next name.
                            var securityIdentifier = new SecurityIdentifier(subKeyName);
                            userName = securityIdentifier.Translate(typeof(NTAccount)).ToString();
                            userName = userName.Substring(userName.IndexOf('\\') + 1);
                            MSAAccountnames.Add(userName);
                            Utils.Log.Info($"MSA {strItemName}:{userName}");
                        }
                        catch (Exception ex)
                        {
                            ret = false;
                            Utils.Log.Error($"Exception on retriving Msa {strItemName} local name {userName}: {ex.Message}");
                        }
                    }
                    iRegMsaItemKey.Close();
                }
                iRegMsaKey.Close();
            }
            return ret;
        }

        /// <summary>
        /// Lists the enabled user accounts among the direct members of the local administrators
        /// group, read through the WinNT provider. Members whose schema class is not User, such as
        /// groups, are skipped. Any exception ends the walk with false, while names already added
        /// stay in the list.
        /// </summary>
        public static bool GetAllLocalAdminAccountNames(out List<string> LocalAdmAccountnames)
        {
            bool ret = true;
            LocalAdmAccountnames = new List<string>();
            try
            {
                // The group name is looked up by SID, so this does not depend on the localized
                // display name of the group.
                string adminName = GetAdmGroupName();
                if (string.IsNullOrEmpty(adminName))
                {
                    Utils.Log.Fatal($"Administrator Group name is null, return");
                    ret = false;
                }
                // Binds to the local machine object; Children.Find then resolves the group by that
                // name and the schema class "group".
                using (DirectoryEntry machine = new DirectoryEntry("WinNT://" + Environment.MachineName))
                {
                    using (DirectoryEntry pGroup = machine.Children.Find(adminName, "group"))
                    {
                        // The ADSI members method returns COM objects; each is wrapped in a
                        // DirectoryEntry to read its schema class, flags and name.
                        foreach (object member in (System.Collections.IEnumerable)pGroup.Invoke("members", null))
                        {
                            if (null != member)
                            {
                                using (DirectoryEntry pUser = new DirectoryEntry(member))
                                {
                                    if ("User" == pUser.SchemaClassName)
                                    {
                                        // UserFlags holds the account control bits; only the
                                        // disabled bit is tested.
                                        int Flags = (int)pUser.Properties["UserFlags"][0];
                                        int dwFlags = USERFLAGS_DISABLED;
                                        Boolean enabled = ((Flags & dwFlags) == 0);
                                        if (null != pUser.Name && enabled)
                                        {
                                            LocalAdmAccountnames.Add(pUser.Name);
                                            Utils.Log.Info($"Local admin name: {pUser.Name}");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ret = false;
                Utils.Log.Error($"Exception on retriving local administrators: {ex.Message}");
            }

            return ret;
        }

        /// <summary>
        /// Enumerates every Win32_group instance via WMI and returns the Name of the first whose
        /// SID equals MainOSContents.AdminSID, or null when none matches.
        /// GetAllLocalAdminAccountNames treats null or empty as failure.
        /// </summary>
        private static string GetAdmGroupName()
        {
            string retName = null;
            ManagementObjectSearcher lo = new ManagementObjectSearcher(new SelectQuery("Win32_group"));
            foreach (ManagementObject Mo in lo.Get())
            {
                if (MainOSContents.AdminSID.Equals(Mo["SID"].ToString()))
                {
                    retName = Mo["Name"].ToString();
                    break;
                }
            }
            return retName;
        }

        /// <summary>
        /// Creates a local account through NetUserAdd with a USER_INFO_1 struct at
        /// WinAPI.USER_INFO_LEVEL on the local machine (empty server name). An empty name falls
        /// back to SOSContents.SOSLocalUserName, and the password defaults to empty. Only
        /// NERR_Success returns true; any other status, such as an existing account, returns false
        /// without logging, and parm_err is not inspected.
        /// </summary>
        public static bool CreateAccount(string strName, string strPassword = "")
        {
            bool bRet = false;

            if (string.IsNullOrEmpty(strName))
            {
                strName = SOSContents.SOSLocalUserName;
            }

            try
            {
                WinAPI.USER_INFO_1 ui = new WinAPI.USER_INFO_1();
                string strHomeDir = "";
                string strComment = "create account";
                ui.usri1_name = strName;
                ui.usri1_password = strPassword;
                ui.usri1_priv = WinAPI.USER_NORMAL_ACCOUNT;
                ui.usri1_home_dir = strHomeDir;
                ui.usri1_comment = strComment;
                ui.usri1_flags = (int)WinAPI.USER_ACCOUNT_FLAGS.usri1_flags;
                uint parm_err = 0;
                WinAPI.NET_API_STATUS res = WinAPI.NetUserAdd(string.Empty,
                                                   WinAPI.USER_INFO_LEVEL,
                                                   ref ui,
                                                   out parm_err);
                if (res == WinAPI.NET_API_STATUS.NERR_Success)
                {
                    bRet = true;
                }          
            }
            catch (Exception ex)
            {
                Utils.Log.Error("create account fail:" + ex);
            }
            return bRet;
        }

        /// <summary>
        /// Adds one member to a local group via NetLocalGroupAddMembers at info level 3, where the
        /// member is given as a name string; the entry count is 1 because a single struct is passed
        /// by ref. An empty user falls back to SOSContents.SOSLocalUserName, the group defaults to
        /// Users, and only NERR_Success returns true.
        /// </summary>
        public static bool AddAccountToGroup(string strUser, string strGroup = "Users")
        {
            bool bRet = false;
            if (string.IsNullOrEmpty(strUser))
            {
                strUser = SOSContents.SOSLocalUserName;
            }

            try
            {
                WinAPI.LOCALGROUP_MEMBERS_INFO_3 memberId = new WinAPI.LOCALGROUP_MEMBERS_INFO_3();
                memberId.lgrmi3_domainandname = strUser;
                WinAPI.NET_API_STATUS res = WinAPI.NetLocalGroupAddMembers(null, strGroup, 3, ref memberId, 1);
                if (res == WinAPI.NET_API_STATUS.NERR_Success)
                {
                    bRet = true;
                }
            }
            catch (Exception ex)
            {
                Utils.Log.Error("add account to local group fail:" + ex);
            }
            return bRet;
        }

        /// <summary>
        /// Checks its inputs and forwards to CommonNativeAPI.CreateProcessAsUserInWinRE, logging
        /// before and after the call. An empty user name or command line returns false without
        /// making the call, while the password is passed as is, even when empty. Unlike the other
        /// methods here, an exception is logged and then rethrown to the caller.
        /// </summary>
        public static bool CreateProcessAsUserInWinRE(string userName, string password, string commondLine)
        {
            bool bRet = false;
            if (string.IsNullOrEmpty(userName))
            {
                Utils.Log.Warning("userName is empty");
                return bRet;
            }

            if (string.IsNullOrEmpty(commondLine))
            {
                Utils.Log.Warning("commondLine is empty");
                return bRet;
            }

            try
            {
                Utils.Log.Info($"Start CreateProcessAsUserInWinRE call{commondLine},username={userName}");
                bRet = CommonNativeAPI.CreateProcessAsUserInWinRE(userName, password, commondLine);
                Utils.Log.Info($"End CreateProcessAsUserInWinRE call{commondLine},username={userName},result={bRet}");
            }
            catch (Exception ex)
            {
                Utils.Log.Error("CreateProcessAsUserInWinRE fail:" + ex);
                throw;
            }

            return bRet;
        }

        /// <summary>
        /// Create a standard user account for Win10 system
        /// Note: no root privilege.
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static bool CreateSingleUserAccount(string userName, string password)
        {
            // Both name and password must be non-empty here, whereas CreateAccount on its own
            // would substitute a default name and accept an empty password.
            bool bRet = false;
            if (string.IsNullOrEmpty(userName))
            {
                Utils.Log.Warning("userName is empty");
                return bRet;
            }
            if (string.IsNullOrEmpty(password))
            {
                Utils.Log.Warning("Find it empty in CreateSingle");
                return bRet;
            }
            try
            {
                // Short-circuit order matters: the group add runs only after the account exists.
                // If adding to Users fails, the new account stays in place and false is returned.
                if (CreateAccount(userName, password) && AddAccountToGroup(userName, "Users"))
                {
                    bRet = true;
                    Utils.Log.Debug($"create {userName} account success!");
                }
            }
            catch (Exception ex)
            {
                Utils.Log.Error("CreateSingleUserAccount fail:" + ex);
            }
            return bRet;
        }

        /// <summary>
        /// Get active account
        /// </summary>
        /// <param name="localDomain"></param>
        /// <param name="localUserName"></param>
        /// <param name="SID"></param>
        /// <param name="MSAEmal"></param>
        /// <param name="curSessionID"></param>
        /// <returns></returns>
        public static bool GetActiveAccount(out string localDomain, out string localUserName, out string SID, out string MSAEmal, out string cauMSAID, out int curSessionID)
        {
            // Reads the user name, domain and SID from the active user's token through
            // Utils.GetUserInfo, then searches the token's groups for an MSA account and, if one
            // is found, looks up its MSA ID in the registry.
            Utils.Log.Info("GetActiveAccount enter");
            // domain receives the third name from Utils.GetUserInfo and is not returned to the
            // caller.
            string domain = localDomain = string.Empty;
            string userName = localUserName = string.Empty;
            SID = MSAEmal = cauMSAID = string.Empty;
            curSessionID = -1;

            // Get account
            IntPtr hUserToken = ProcessHelper.GetActiveUserToken(out curSessionID);

            // A zero token means no active user could be resolved. All string outputs stay empty,
            // and the session ID is whatever GetActiveUserToken reported.
            if (IntPtr.Zero == hUserToken)
            {
                Utils.Log.Warning("GetActiveAccount failed to get active user's token");
                return false;
            }

            try
            {
                var windowsIdentity = new WindowsIdentity(hUserToken);
                Utils.GetUserInfo(out localUserName, out localDomain, out domain, out SID, windowsIdentity);
                string prefix = "MicrosoftAccount\\";
                // Translates each group SID of the token to an account name and takes the first
                // one that begins with the MicrosoftAccount prefix. Groups that fail to translate
                // are logged and skipped.
                foreach (IdentityReference group in windowsIdentity.Groups)
                {
                    try
                    {
                        string s = new SecurityIdentifier(group.Value).Translate(typeof(NTAccount)).Value;
                        if (s.StartsWith(prefix))
                        {
                            MSAEmal = s;
                            break;
                        }
                    }
                    catch
                    {
                        Utils.Log.Warning("Can't Translate :" + (group == null ? "null" : group.Value.ToString()));
                    }
                }
                if (!string.IsNullOrWhiteSpace(MSAEmal))
                {
                    Utils.Log.FatalIf(MSAEmal.StartsWith(prefix), "GetActiveAccount MSDN account must start with " + prefix + "! Now:" + MSAEmal);
                    // Drops the 17-character prefix, e.g. MicrosoftAccount\someone becomes
                    // someone, which is the form getMSAIDFromEmail appends to its registry path.
                    MSAEmal = MSAEmal.Substring(prefix.Length);
                    if (!string.IsNullOrWhiteSpace(MSAEmal))
                    {
                        // cauMSAID stays empty when no MSA group is found. It becomes null when
                        // the registry key or value is missing, because getMSAIDFromEmail returns
                        // null then.
                        cauMSAID = getMSAIDFromEmail(MSAEmal);
                    }
                    else
                    {
                        Utils.Log.Fatal("GetActiveAccount MSAEmal is empty with legal domain lead!");
                    }
                }
                Utils.Log.Info("GetActiveAccount user:" + localDomain + "\\" + localUserName + ", SID:" + SID + ", MSAEmal:" + MSAEmal + ", MSAID:" + cauMSAID + ", sessionID:" + curSessionID);
                // True only means the token and user info were read; MSAEmal and cauMSAID may
                // still be empty.
                return true;
            }
            catch (System.Exception e)
            {
                // If an exception comes after some outputs were set, those values remain even
                // though the method returns false.
                Utils.Log.Error("GetActiveAccount occur error: " + e.Message);
                return false;
            }
        }


        /// <summary>
        /// Get the Microsoft account of the active user
        /// </summary>
        /// <param name="MSAEmal"></param>
        /// <returns></returns>
        public static bool GetMSAEmailFromActiveAccount(out string MSAEmal)
        {
            // Uses the same token and group scan as GetActiveAccount, but stops at the first MSA
            // group and returns that account name with the MicrosoftAccount prefix still attached.
            // Returns false when there is no token, no MSA group, or an exception.
            MSAEmal = string.Empty;
            int sessionID = -1;
            string userName = string.Empty;
            string domain = string.Empty;
            string localDomain = string.Empty;
            string SID = string.Empty;
            try
            {
                // Get account
                IntPtr hUserToken = ProcessHelper.GetActiveUserToken(out sessionID);

                if (IntPtr.Zero == hUserToken)
                {
                    Utils.Log.Warning("GetActiveAccount failed to get active user's token");
                    return false;
                }

                WindowsIdentity windowsIdentity = new WindowsIdentity(hUserToken);
                if (null == windowsIdentity)
                {
                    windowsIdentity = WindowsIdentity.GetCurrent();
                }

                string MSAprefix = "MicrosoftAccount\\";
                foreach (IdentityReference group in windowsIdentity.Groups)
                {
                    try
                    {
                        // Null or blank group values are skipped before SID parsing, so they never
                        // reach the SecurityIdentifier constructor.
                        if (null == group || string.IsNullOrWhiteSpace(group.Value))
                        {
                            Utils.Log.Warning("Can't Translate group or group.Value is null");
                            continue;
                        }

                        string translateAccount = new SecurityIdentifier(group.Value).Translate(typeof(NTAccount)).Value;
                        if (translateAccount.StartsWith(MSAprefix))
                        {
                            MSAEmal = translateAccount;
                            return true;
                        }
                    }
                    catch
                    {
                        Utils.Log.Warning("Can't Translate :" + (group == null ? "null" : group.Value.ToString()));
                    }
                }
            }
            catch (System.Exception e)
            {
                Utils.Log.Error($"GetMSAEmailFromActiveAccount Exception: {e.ToString()}");
            }
            return false;
        }

        /// <summary>
        /// Check user active status
        /// </summary>
        /// <returns></returns>
        public static bool ParseUserSIDActiveStatus(string domainName, string userName, out string userSID, out bool enabled)
        {
            // Tries two WinNT paths in order and stops at the first that binds and yields both
            // objectSid and UserFlags. If both fail the result is false; userSID may still hold a
            // SID if UserFlags failed after the SID was read.
            bool bRet = false;
            userSID = null;
            enabled = false;
            List<string> names = new List<string>();
            names.Add("WinNT://" + domainName + "/" + userName);
            names.Add("WinNT://WORKGROUP/" + domainName + "/" + userName);
            int userFlags = 0;
            SecurityIdentifier sdi;
            foreach (string name in names)
            {
                DirectoryEntry dirUser = null;

                try
                {
                    // A null user and password bind with the calling process's own credentials,
                    // with Secure authentication requested.
                    dirUser = new DirectoryEntry(name, null, null, AuthenticationTypes.Secure);
                    // objectSid is the binary form of the SID; offset 0 parses it from the start
                    // of the byte array.
                    sdi = new SecurityIdentifier((byte[])dirUser.Properties["objectSid"][0], 0);
                    userSID = sdi.Value;
                    userFlags = (int)dirUser.Properties["UserFlags"][0];
                    enabled = ((userFlags & USERFLAGS_DISABLED) == 0);
                    Utils.Log.Debug(domainName + "/" + userName + " SID:" + userSID + ", UserFlags:" + userFlags.ToString("X") + ", enabled:" + enabled.ToString());
                    bRet = true;
                    break;
                }
                catch (Exception ex)
                {
                    Utils.Log.Warning("ParseUserSIDActiveStatus failed. User entry:" + name + ", Exception:" + ex);
                    continue;
                }
                finally
                {
                    // Runs after both the break on success and the continue on failure, so each
                    // entry is closed before the next path is tried or the method returns.
                    if (dirUser != null)
                    {
                        dirUser.Close();
                        dirUser = null;
                    }
                }
            }
            return bRet;
        }

        /// <summary>
        /// Opens HKEY_USERS and reads the CID value from MSA_mapping_key_base plus the given name.
        /// Returns null when the key or value is absent, when the value is not a string, or when
        /// the read throws. The subkey is closed in finally and the base key after the try.
        /// </summary>
        private static string getMSAIDFromEmail(string MSAEmail)
        {
            String MSAID = null;
            Utils.Log.FatalIf(!string.IsNullOrWhiteSpace(MSAEmail), "getMSAIDFromEmail email can't be empty!");

            RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default);
            RegistryKey key = null;
            string strSubKey = MSA_mapping_key_base + MSAEmail;
            try
            {
                key = baseKey.OpenSubKey(strSubKey);
                if (key != null)
                {
                    MSAID = key.GetValue(MSAID_reg_name) as string;
                }
            }
            catch (Exception ex){
                Utils.Log.Error("getMSAIDFromEmail Exception:" + ex);
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }
            }
            baseKey.Close();
            Utils.Log.Info("getMSAIDFromEmail MSAEmail:" + MSAEmail + ", id:" + MSAID);
            return MSAID;
        }
    }
}
