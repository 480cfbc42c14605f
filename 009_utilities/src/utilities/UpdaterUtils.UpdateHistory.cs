/*
 * Stores and reads update history as 64-bit HKLM registry values under the plugin debug key: the
 * last manifest hash and build, the last error code, a count of failed attempts and a flag that
 * lifts the attempt limit. SaveUpdateInfo ties these together, reading the previous count through
 * GetCountOfUpdateAttempts and then writing the error, the manifest and the new count. A separate
 * pair of methods keeps a post-installer run count under the plugin key, which is valid only while
 * its stored signature matches the caller's. The file also mounts the SOS partition to replace
 * access rules on its folders, and collects installed applications from both uninstall registry
 * views. Most registry helpers catch and log exceptions and fall back to defaults instead of
 * throwing.
 */
using DorviNor;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace utilities
{
    public partial class UpdaterUtils
    {
        /// <summary>
        /// Value names under DUPlugin_Debug_HKLM_Regsitry_Entry that hold the update history; every
        /// read and write of them in this class uses the 64-bit registry view.
        /// </summary>
        public const string UpdateSignature            = "Manifestsignature";
        public const string UpdateAttempts             = "Manifestupdatecount";
        public const string UpdateErrorInfo            = "DeployErrorCode";
        public const string UpdateBuildName            = "BuildString";
        public const string UpdateIgnoreSameManifest   = "AllowUnlimitedUpdates";

        public const string PluginDebuggerOn           = "plugin.debuggeron";      //whether plugin(self-update portion) should wait for a debugger before running
        public const string DeployerDebuggerOn         = "deployer.debuggeron";    //whether deploy phase(subprocess run by exec) should wait for a debugger before running

        public const string UpdateAppName = "SupportAssist OS Recovery Tools";
        public const string DUP_RELEASE_DATE_KEY = "sos.release.date";
        public const string DUP_APP_VERSION_KEY = "sos.release.version";

        /// <summary>
        /// Value names under the plugin key itself, not its Debug subkey, that pair a signature
        /// with a DWORD run count; GetPostInstallerRunCount reads them together.
        /// </summary>
        private const string _customActionSignatureKey = "CustomActionSignature";
        private const string _customActionCountKey = "CustomActionCount";

        /// <summary>
        /// Writes hash and build as two separate REG_SZ values. If the first write throws, the
        /// build is not written, and the exception is only logged, so the caller cannot tell
        /// whether either value was stored.
        /// </summary>
        public static void SaveUpdateManifestInfo(string hash, string build)
        {
            try
            {
                Utils.SetLocalMachineRegistryKey(DUPlugin_Debug_HKLM_Regsitry_Entry, UpdateSignature, hash, RegistryValueKind.String, RegistryView.Registry64);
                Utils.SetLocalMachineRegistryKey(DUPlugin_Debug_HKLM_Regsitry_Entry, UpdateBuildName, build, RegistryValueKind.String, RegistryView.Registry64);
            }
            catch (Exception e)
            {
                Utils.Log.Error($"SaveUpdateManifestInfo{e}");
            }
        }

        /// <summary>
        /// Returns the stored manifest hash, or an empty string when the value is missing or null
        /// or the read throws.
        /// </summary>
        public static string GetLastUpdateSignature()
        {
            object regeditValue;
            var hash = string.Empty;
            try
            {
                if (Utils.GetLocalMachineRegistryString(DUPlugin_Debug_HKLM_Regsitry_Entry, UpdateSignature, out regeditValue, RegistryView.Registry64)
                    && regeditValue != null)
                {

                    hash = regeditValue.ToString();
                }
            }
            catch (Exception e)
            {
                Utils.Log.Error($"GetLastUpdateSignature: {e}");
            }

            return hash;
        }

        public static void SaveUpdateErrorCode(string errCode)
        {
            try
            {
                // A null or empty code deletes the stored value instead of writing an empty
                // string, so GetManyUpdateInfo then falls back to its "NA" default.
                if (string.IsNullOrEmpty(errCode))
                {
                    Utils.DelRegistry(RegistryHive.LocalMachine, DUPlugin_Debug_HKLM_Regsitry_Entry, UpdateErrorInfo, RegistryView.Registry64);
                }
                else
                {
                    Utils.SetLocalMachineRegistryKey(DUPlugin_Debug_HKLM_Regsitry_Entry, UpdateErrorInfo, errCode, RegistryValueKind.String, RegistryView.Registry64);
                }
            }
            catch (Exception e)
            {
                Utils.Log.Error($"SaveUpdateManifestInfo{e}");
            }
        }

        /// <summary>
        /// Stores the count as text (REG_SZ), not as a DWORD, which is why GetCountOfUpdateAttempts
        /// parses it with int.TryParse; returns false only when the write throws.
        /// </summary>
        public static bool SaveManyUpdateCount(int count)
        {
            bool ret = false;
            try
            {
                Utils.SetLocalMachineRegistryKey(DUPlugin_Debug_HKLM_Regsitry_Entry, UpdateAttempts, count.ToString(), RegistryValueKind.String, RegistryView.Registry64);
                ret = true;
            }
            catch (Exception e)
            {
                Utils.Log.Error($"SaveSameFileUpdateCount:{e}");
            }
            return ret;
        }

        /// <summary>
        /// Returns 0 when the value is missing or unparsable, or when the read throws. A stored "3"
        /// returns 3, and a stored negative text such as "-2" parses and is returned as -2, which
        /// SaveUpdateInfo treats as a restart.
        /// </summary>
        public static int GetCountOfUpdateAttempts()
        {
            object regeditValue;
            int result = 0;
            Utils.Log.Debug("CheckMultiUpdates() enter");
            try
            {
                // int.TryParse runs only as the last clause of the condition, and a failed parse
                // already leaves result at 0, so the reset inside the if only restates that.
                if (Utils.GetLocalMachineRegistryString(DUPlugin_Debug_HKLM_Regsitry_Entry, UpdateAttempts, out regeditValue, RegistryView.Registry64)
                    && regeditValue != null
                    && !int.TryParse(regeditValue.ToString(), out result))
                {
                    result = 0;
                }
            }
            catch (Exception e)
            {
                Utils.Log.Error($"CheckMultiUpdates:{e}");
            }
            
            return result;
        }

        /// <summary>
        /// Reads the build and error code written by SaveUpdateManifestInfo and
        /// SaveUpdateErrorCode, falling back to "Unknown" and "NA" for each missing value. Returns
        /// true whenever both reads finish without throwing, even when both defaults remain.
        /// </summary>
        public static bool GetManyUpdateInfo(out string build, out string errCode)
        {
            bool ret = false;
            build = "Unknown";
            errCode = "NA";
            Utils.Log.Debug("CheckMultiUpdates() enter");
            try
            {
                // The same out variable is reused for the second read, so the build text is copied
                // out before the variable is overwritten.
                object regeditValue;
                if (Utils.GetLocalMachineRegistryString(DUPlugin_Debug_HKLM_Regsitry_Entry, UpdateBuildName, out regeditValue, RegistryView.Registry64)
                    && regeditValue != null)
                {
                    build = regeditValue.ToString();
                }

                if (Utils.GetLocalMachineRegistryString(DUPlugin_Debug_HKLM_Regsitry_Entry, UpdateErrorInfo, out regeditValue, RegistryView.Registry64)
                    && regeditValue != null)
                {
                    errCode = regeditValue.ToString();
                }
                ret = true;
            }
            catch (Exception e)
            {
                Utils.Log.Error($"CheckMultiUpdates:{e}");
            }

            return ret;
        }

        /// <summary>
        /// Replaces the folder's access list instead of editing it: the existing rules are dropped,
        /// inheritance is cut, and three inheritable allow rules are added. Administrators get the
        /// caller's rights, SYSTEM gets full control and Users get read. Returns false when the
        /// folder is missing or any access-control step throws.
        /// </summary>
        private static bool SetFolderToReadOnly(string folderPath, FileSystemRights permissions, bool hidden)
        {
            Utils.Log.Info("SetFolderToReadOnly:" + folderPath + " " + permissions.ToString() + " hidden:" + hidden.ToString());
            if (!Directory.Exists(folderPath))
            {
                Utils.Log.Warning("SetFolder does not exist:" + folderPath);
                return false;
            }

            try
            {
                var folderInfo = new DirectoryInfo(folderPath);
                DirectorySecurity security = folderInfo.GetAccessControl();
                foreach (AuthorizationRule rule in security.GetAccessRules(true, true, typeof(NTAccount)))
                {
                    if (rule is AccessRule)
                    {
                        security.RemoveAccessRule((FileSystemAccessRule)rule);
                    }
                }

                Utils.Log.Debug("SetFolderToReadOnly Get id:");
                // Blocks inheritance from the parent, and the false argument keeps no copies of
                // inherited rules, so afterwards only the rules added below remain.
                security.SetAccessRuleProtection(true, false);
                // Well-known SIDs identify these groups regardless of the system's display
                // language.
                var adminsSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                var systemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                var usersSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);

                Utils.Log.Debug("SetFolderToReadOnly Add access:");
                // ContainerInherit with ObjectInherit and PropagationFlags.None makes each rule
                // apply to the folder, its subfolders and its files.
                security.AddAccessRule(new FileSystemAccessRule(adminsSid, permissions,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                security.AddAccessRule(new FileSystemAccessRule(systemSid, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                security.AddAccessRule(new FileSystemAccessRule(usersSid, FileSystemRights.Read,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                folderInfo.SetAccessControl(security);

                if (hidden)
                {
                    // Hidden is OR-ed into the existing attributes, so other attributes already
                    // set are kept.
                    folderInfo.Attributes = folderInfo.Attributes | FileAttributes.Hidden;
                    Utils.Log.Info("SetFolder property to hidden:" + folderPath);
                }

                Utils.Log.Info("SetFolder success:" + folderPath);
            }
            catch (Exception e)
            {
                Utils.Log.Fatal("SetFolder fail:" + e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Uses the same replace-the-list approach as SetFolderToReadOnly on a single file, but
        /// only the Users group gets the caller's rights and SYSTEM gets full control;
        /// Administrators get no rule. Returns false for a null or missing path or for any
        /// access-control failure.
        /// </summary>
        private static bool SetWimFile(string filePath, FileSystemRights permissions)
        {
            Utils.Log.Info("SetWimFile:" + filePath + " " + permissions.ToString());
            if (filePath == null || !File.Exists(filePath))
            {
                Utils.Log.Warning("SetFolder does not exist:" + filePath);
                return false;
            }

            try
            {
                var fileInfo = new FileInfo(filePath);
                FileSecurity security = fileInfo.GetAccessControl();
                foreach (AuthorizationRule rule in security.GetAccessRules(true, true, typeof(NTAccount)))
                {
                    if (rule is AccessRule)
                    {
                        security.RemoveAccessRule((FileSystemAccessRule)rule);
                    }
                }

                security.SetAccessRuleProtection(true, false);
                var systemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);

                Utils.Log.Debug("SetWimFile Add ");
                // The Users group is named by account name here rather than by SID. The rules
                // carry no inheritance flags, since a file has no children.
                security.AddAccessRule(new FileSystemAccessRule("Users", permissions, AccessControlType.Allow));
                Utils.Log.Debug("SetWimFile Add access:users");
                security.AddAccessRule(new FileSystemAccessRule(systemSid, FileSystemRights.FullControl, AccessControlType.Allow));
                Utils.Log.Debug("SetWimFile Add access:" + systemSid);
                fileInfo.SetAccessControl(security);
                Utils.Log.Info("SetWimFile success:" + filePath);
            }
            catch (Exception e)
            {
                Utils.Log.Fatal("SetWimFile fail:" + e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Mounts the SOS partition at a folder under ExcaliburDataFolder, rewrites access rules
        /// and unmounts the partition again. With read_only true, apps and sources give
        /// Administrators read only, and the recovery folder gets Administrators full control and
        /// is hidden. With false, apps and sources give Administrators full control and the
        /// recovery folder is not touched. Users keep read access in both cases.
        /// </summary>
        public static bool SetSourceToReadOnly(bool read_only)
        {
            Utils.Log.Info("Set SetFolderToReadOnly：" + read_only.ToString());
            bool ret = true;
            string mountPath = Path.Combine(MainOSContents.ExcaliburDataFolder, "dellsupports");
            bool mounted = PartitionHelper.TryMountPartition(PartitionHelper.CompID.SOS, mountPath, null);
            // A failed mount returns before anything else; every later path reaches the unmount
            // call.
            if (!mounted)
            {
                Utils.Log.Error("SOS partiton mount failed " + mounted.ToString());
                return false;
            }

            string appsPath = Path.Combine(mountPath, "apps");
            string wimPath = Path.Combine(mountPath, "sources\\sos.wim");
            Utils.Log.Info("Folder " + appsPath + ";" + wimPath);
            string sourcesPath = Path.Combine(mountPath, "sources");
            if (read_only)
            {
                Utils.Log.Info("Set folder to ReadOnly");
                // &= still runs every following call after an earlier one fails, and leaves ret
                // false if any of them failed.
                ret &= SetFolderToReadOnly(appsPath, FileSystemRights.Read, false);
                ret &= SetFolderToReadOnly(recoveryfolderPath, FileSystemRights.FullControl, true);
                ret &= SetFolderToReadOnly(sourcesPath, FileSystemRights.Read, false);
            }
            else
            {
                Utils.Log.Info("Set folder to Normal");
                ret &= SetFolderToReadOnly(appsPath, FileSystemRights.FullControl, false);
                ret &= SetFolderToReadOnly(sourcesPath, FileSystemRights.FullControl, false);
            }

            // The unmount result is not checked, so the return value reflects only the access-rule
            // calls.
            PartitionHelper.TryUnmountPartition(PartitionHelper.CompID.SOS, mountPath);
            return ret;
        }

        public static bool ShouldInstallSilently()
        {
            // Passes true as the fallback value for the "updater.hidden" setting.
            return SysWinSettingsParser.GetInstace().GetBoolValue("updater.hidden", true);
        }

        /// <summary>
        /// bool.TryParse accepts "True" or "False" in any letter case, which matches the text
        /// EnableUnlimitedUpdates writes through bool.ToString(). Any other text, a missing value
        /// or an exception gives false.
        /// </summary>
        public static bool ShouldAllowUnlimitedUpdates()
        {
            bool result = false;
            try
            {
                object regeditValue;
                if (Utils.GetLocalMachineRegistryString(DUPlugin_Debug_HKLM_Regsitry_Entry, UpdateIgnoreSameManifest, out regeditValue, RegistryView.Registry64)
                    && regeditValue != null)
                {
                    bool.TryParse(regeditValue.ToString(), out result);
                }
            }
            catch (Exception e)
            {
                Utils.Log.Error($"ShouldAllowUnlimitedUpdates:{e}");
                result = false;
            }

            Utils.Log.Info("ShouldAllowUnlimitedUpdates() value: " + result.ToString());
            return result;
        }

        public static void EnableUnlimitedUpdates(bool shouldAllow)
        {
            try
            {
                // Stores the flag as the text "True" or "False" for ShouldAllowUnlimitedUpdates to
                // parse.
                Utils.SetLocalMachineRegistryKey(DUPlugin_Debug_HKLM_Regsitry_Entry, UpdateIgnoreSameManifest, shouldAllow.ToString(), RegistryValueKind.String, RegistryView.Registry64);
            }
            catch (Exception e)
            {
                Utils.Log.Error($"EnableUnlimitedUpdates:{e}");
            }
        }

        /// <summary>
        /// A non-empty errCode counts as a failure: the count becomes the stored count plus one for
        /// the same manifest, or 1 for a new one, and the error code is saved. An empty errCode
        /// leaves count at 0, which resets the stored count, and the old error code is kept.
        /// Example: stored count 2, errCode "E1" and the same manifest give 3; a later call with a
        /// new manifest and "E2" gives 1.
        /// </summary>
        public static void SaveUpdateInfo(string errCode, bool isSameManifestFiles, string hashString = null, string buildString = null)
        {
            int count = 0;
            if (!string.IsNullOrEmpty(errCode))
            {
                if (isSameManifestFiles)
                {
                    count = GetCountOfUpdateAttempts();
                    // A stored negative count, for example -2, restarts at 1 instead of counting
                    // up toward zero.
                    if (count < 0)
                    {
                        count = 1;
                    }
                    else
                    {
                        count++;
                    }
                }
                else
                {
                    count = 1;
                }

                SaveUpdateErrorCode(errCode);
            }

            // The hash and build are saved only for a new manifest with both values supplied, so
            // repeats of the same manifest keep the first record.
            if (!isSameManifestFiles && !string.IsNullOrEmpty(hashString) && !string.IsNullOrEmpty(buildString))
            {
                SaveUpdateManifestInfo(hashString, buildString);
            }

            // Written on every call, whether or not an error was recorded.
            SaveManyUpdateCount(count);
            Utils.Log.Info(string.Format("Is Same Manifest {0}, update failed count; {1}", isSameManifestFiles, count));
        }

        /// <summary>
        /// Returns the stored run count only when the stored signature equals signString exactly,
        /// with letter case counted. A different signature, an empty signString, a missing value or
        /// unparsable text gives 0. The &amp;&amp; chain reads the count only after the signature
        /// has matched, and it reuses regeditValue for both reads.
        /// </summary>
        public static uint GetPostInstallerRunCount(string signString)
        {
            uint result = 0;
            if (!string.IsNullOrEmpty(signString))
            {
                object regeditValue = null;
                if (Utils.GetLocalMachineRegistryString("SOFTWARE\\TORRITIX\\SARemediation\\Plugin",
                        _customActionSignatureKey, out regeditValue, RegistryView.Registry64)
                    && regeditValue != null && regeditValue.ToString() == signString
                    && Utils.GetLocalMachineRegistryString("SOFTWARE\\TORRITIX\\SARemediation\\Plugin",
                        _customActionCountKey, out regeditValue, RegistryView.Registry64)
                    && regeditValue != null)
                {
                    // A failed parse leaves result at 0.
                    uint.TryParse(regeditValue.ToString(), out result);
                }
            }

            return result;
        }

        /// <summary>
        /// Writes the signature first and the count only if that write succeeded. It returns true
        /// only when both writes succeed, so a false return can still leave a new signature next to
        /// an old count.
        /// </summary>
        public static bool SetPostInstallerRunCount(string signString, uint count = 1)
        {
            bool ret = false;
            if (!string.IsNullOrEmpty(signString) && Utils.SetLocalMachineRegistryKey(
                    "SOFTWARE\\TORRITIX\\SARemediation\\Plugin", _customActionSignatureKey, signString, RegistryValueKind.String, RegistryView.Registry64))
            {
                ret = (Utils.SetLocalMachineRegistryKey(
                    "SOFTWARE\\TORRITIX\\SARemediation\\Plugin", _customActionCountKey, count, RegistryValueKind.DWord, RegistryView.Registry64));
            }

            return ret;
        }

        public static bool ShouldPluginAttachToDebugger()
        {
            // Both debugger switches are read from the plugin debug key, with false as the
            // default.
            return ExcalDebugSwitcher.getKeyAsBoolean(UpdaterUtils.DUPlugin_Debug_HKLM_Regsitry_Entry, PluginDebuggerOn, false);
        }

        public static bool ShouldDeployerAttachToDebugger()
        {
            return ExcalDebugSwitcher.getKeyAsBoolean(UpdaterUtils.DUPlugin_Debug_HKLM_Regsitry_Entry, DeployerDebuggerOn, false);
        }

        /// <summary>
        /// Merges the entries from the WOW6432Node and native uninstall keys, sorts them by their
        /// lowercased name and collapses duplicate names to one entry with DistinctNameComparer.
        /// </summary>
        public static List<WinApp> GetWinAppsPaths()
        {
            var list = LoadWinAppsPathsByRegistry("SOFTWARE\\WOW6432Node");
            list.AddRange(LoadWinAppsPathsByRegistry("SOFTWARE"));

            return list.OrderBy(a => a.Name).Distinct(new DistinctNameComparer()).ToList();
        }

        private static List<WinApp> LoadWinAppsPathsByRegistry(string path)
        {
            // A blank path returns null rather than an empty list; GetWinAppsPaths passes only
            // fixed non-blank paths, so AddRange never receives null.
            if (string.IsNullOrWhiteSpace(path)) return null;

            var list = new List<WinApp>();

            // A missing Uninstall key leaves the list empty instead of throwing.
            using (var root = Registry.LocalMachine.OpenSubKey(path + "\\Microsoft\\Windows\\CurrentVersion\\Uninstall"))
            {
                if (root != null)
                {
                    foreach (var subkeyName in root.GetSubKeyNames())
                    {
                        using (var key = root.OpenSubKey(subkeyName))
                        {
                            var location = key?.GetValue("InstallLocation");
                            var displayName = key?.GetValue("DisplayName");

                            // Only entries whose InstallLocation and DisplayName are both
                            // non-empty strings are kept, because non-string values fail the
                            // as-cast. Names are lowercased, so "App" and "app" count as one name
                            // in the comparer.
                            if (!string.IsNullOrEmpty(location as string) &&
                                !string.IsNullOrEmpty(displayName as string))
                            {
                                list.Add(new WinApp
                                {
                                    Name = (displayName as string)?.ToLower(),
                                    Location = location as string
                                });
                            }
                        }
                    }
                }
            }

            return list;
        }
    }

    /// <summary>
    /// Two WinApp entries are equal when their Name strings match with letter case counted. Names
    /// arrive already lowercased, and LoadWinAppsPathsByRegistry never adds a null Name.
    /// </summary>
    class DistinctNameComparer : IEqualityComparer<WinApp>
    {
        public bool Equals(WinApp x, WinApp y)
        {
            return x.Name == y.Name;
        }

        public int GetHashCode(WinApp obj)
        {
            return obj.Name.GetHashCode();
        }
    }
}
