using System;
using System.Text;
using Microsoft.Win32;
using System.IO;
using Torritix.Excalibur.NativeWrapper;

namespace utilities
{
    /// <summary>
    /// The registry helpers mostly catch exceptions and report false. RegistryKey arguments stay
    /// owned by the caller, except in CopyKey and RecurseCopyKey.
    /// </summary>
    public class RegistryHelper
    {
        #region Registry Const parameters
        private const string APP_STARTUP_SUBKEY =
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        private const string APP_RUNONCE_SUBKEY =
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";

        /// <summary>
        /// This is the predefined handle value for HKEY_USERS, passed to the native load and unload
        /// calls.
        /// </summary>
        private const uint HKU = 0x80000003;

        /// <summary>
        /// The offline hive is mounted under HKEY_USERS with this name, so only one offline hive
        /// can be loaded at a time.
        /// </summary>
        public const string TempOfflineHiveRootName = "OfflineTempHiveRoot";

        #endregion


        /// <summary>
        /// Delete 1 to multiple registries with Hive and View type by exclusion by the registry type.
        /// The service will recognize the registry type and process the deletion.
        /// But not recommand to use this method to delete a Key with several values
        /// </summary>
        /// <param name="tuples">registry path as Item1, Hive as Item2 and View as Item3</param>
        public static void DeleteRegistry(Tuple<string, RegistryHive, RegistryView>[] tuples)
        {
            // Each entry is a full path whose last segment is looked up case-insensitively, first
            // as a subkey and then as a value.
            if (tuples == null || tuples.Length == 0)
            {
                return;
            }

            RegistryKey existRegistryKey = null;
            string existValue = "";

            foreach (var t in tuples)
            {
                switch (ExistRegistry(out existRegistryKey, out existValue,
                     t.Item1, t.Item2, t.Item3))
                {
                    case RegistryType.SubKey:
                        utilities.RegistryHelper.DeleteSubKey(existRegistryKey, existValue);
                        break;
                    case RegistryType.Value:
                        utilities.RegistryHelper.DeleteValue(existRegistryKey, existValue);
                        break;
                    case RegistryType.None:
                    default:
                        break;
                }

                // ExistRegistry can return an opened key even when the result is None, so the key
                // is closed in every case.
                if (existRegistryKey != null)
                {
                    existRegistryKey.Close();
                }
                existValue = "";
            }

        }

        /// <summary>
        /// Parse the path into base key and path(value), if parse fails, use "" as default for both 2 properties
        /// </summary>
        /// <param name="registryKey"></param>
        /// <param name="parentKey"></param>
        /// <param name="value"></param>
        private static void ParseRegistryKey(string registryKey, out string parentKey, out string value)
        {
            // Without a backslash, LastIndexOf gives -1 and Substring(0, -1) throws, so both
            // outputs fall back to "".
            if (string.IsNullOrWhiteSpace(registryKey))
            {
                parentKey = value = "";
                return;
            }

            int index = 0;
            try
            {
                index = registryKey.LastIndexOf(@"\");
                // Example: "A\\B\\C" gives parentKey "A\\B" and value "C".
                parentKey = registryKey.Substring(0, index);
                value = registryKey.Substring(index + 1);
            }
            catch (Exception)
            {
                parentKey = value = "";
            }
        }

        private enum RegistryType
        {
            SubKey,
            Value,
            None
        };

        /// <summary>
        /// Check whether the registry exists
        /// </summary>
        /// <param name="registryKey">the registry path, ex: the registry path is "SYSTEM\\CurrentControlSet\\Control\\CurrentUser\\BootLogo\\Current\\Default", then the base key name is "SYSTEM\\CurrentControlSet\\Control\\CurrentUser\\BootLogo\\Current"</param>
        /// <param name="registryHive">Defines the different types of Registry hives which exist on a Local Machine</param>
        /// <param name="registryView">pecifies which portions of the registry are accessed by the RegistryKey when working on a 64-bit machine</param>
        /// <returns>the type of the existing registry entry</returns>
        private static RegistryType ExistRegistry(out RegistryKey existRegistryKey,
            out string value, string registryKey, RegistryHive registryHive = RegistryHive.LocalMachine, RegistryView registryView = RegistryView.Registry64)
        {
            existRegistryKey = null;
            value = "";
            if (string.IsNullOrWhiteSpace(registryKey))
            {
                return RegistryType.None;
            }
            string parentKey = "";
            ParseRegistryKey(registryKey, out parentKey, out value);
            //check if the registry/key has been already added
            existRegistryKey = OpenRegistry(parentKey, registryHive, registryView);
            if (existRegistryKey == null)
            {
                return RegistryType.None;
            }

            // When the key opens but the name is absent, the open key is still returned with None,
            // and the caller must close it.
            return GetType(existRegistryKey, value);
        }

        private static RegistryKey OpenRegistry(string name, RegistryHive registryHive = RegistryHive.LocalMachine, RegistryView registryView = RegistryView.Registry64)
        {
            using (var regHive = RegistryKey.OpenBaseKey(registryHive, registryView))
            {
                // The subkey stays valid after the base key is disposed. The caller owns the
                // returned key.
                return regHive.OpenSubKey(name, true);
            }
        }

        private static RegistryType GetType(RegistryKey registry, string value)
        {
            if (registry == null)
            {
                return RegistryType.None;
            }

            // Subkeys are checked before values, so a name that is both is treated as a subkey.
            foreach (var s in registry.GetSubKeyNames())
            {
                if (string.Compare(s, value, true) == 0)
                {
                    return RegistryType.SubKey;
                }
            }

            foreach (var s in registry.GetValueNames())
            {
                if (string.Compare(s, value, true) == 0)
                {
                    return RegistryType.Value;
                }
            }

            return RegistryType.None;
        }

        /// <summary>
        /// Delete registry
        /// </summary>
        /// <param name="registryKey">registry</param>
        /// <param name="value">value to remove</param>
        /// <returns>Whether delete registry successfully</returns>
        public static bool DeleteSubKey(RegistryKey registryKey, string value)
        {
            if (registryKey == null || string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            bool result = false;
            try
            {
                // The false argument means a missing subkey is not an error, so true is returned
                // even when nothing was deleted.
                registryKey.DeleteSubKeyTree(value, false);
                result = true;
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Delete value
        /// </summary>
        /// <param name="registryKey">registry</param>
        /// <param name="value">value to remove</param>
        /// <returns>Whether delete value successfully</returns>
        public static bool DeleteValue(RegistryKey registryKey, string value)
        {
            if (registryKey == null || string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            bool result = false;
            try
            {
                registryKey.DeleteValue(value, false);
                result = true;
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }

        private static bool AddKeyStringValue(RegistryKey registryKey, string name, string value)
        {
            try
            {
                // Example: name "MyApp", value "C:\\x.exe" writes a REG_SZ value.
                registryKey.SetValue(name, value, RegistryValueKind.String);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool DeleteKeyStringValue(RegistryKey registryKey, string name)
        {
            try
            {
                // The true argument throws when the value is missing, which returns false here.
                registryKey.DeleteValue(name, true);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }


        public static bool AddAppToStartup(string appName, string appExePath)
        {
            try
            {
                // When the Run key is missing, key is null, and AddKeyStringValue catches the
                // resulting exception.
                using (var key = Registry.CurrentUser.OpenSubKey(APP_STARTUP_SUBKEY, true))
                {
                    AddKeyStringValue(key, appName, appExePath);
                    // The result of AddKeyStringValue is discarded, so true only means the key
                    // could be opened.
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool AddLocalMachineRunOnce(string appName, string appExePath)
        {
            try
            {
                // Writing under HKLM needs administrative rights. Without them OpenSubKey throws
                // and false is returned.
                using (var key = Registry.LocalMachine.OpenSubKey(APP_RUNONCE_SUBKEY, true))
                {
                    AddKeyStringValue(key, appName, appExePath);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool RemoveAppFromStartup(string appName)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(APP_STARTUP_SUBKEY, true))
                {
                    // Also returns true when the value was absent or the delete failed, because
                    // the helper's result is ignored.
                    DeleteKeyStringValue(key, appName);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// To enable privilege for offline registry hive's load/unload,
        /// we must first enable the SeBackupPrivilege and SeRestorePrivilege.
        /// </summary>
        /// <returns>return true if success/false if fail</returns>
        private static bool enableOfflineRegistryPrivilege()
        {
            // Both privileges are enabled for every load and unload call. The && stops early if
            // the first one fails.
            var processHandle = WinAPI.GetCurrentProcess();
            return (ProcessHelper.AdjustProcessTokenPrivileges(processHandle, "SeBackupPrivilege")
                && ProcessHelper.AdjustProcessTokenPrivileges(processHandle, "SeRestorePrivilege"));
        }

        /// <summary>
        /// Loads the offline registry hive and create a temporary root key.
        /// </summary>
        /// <param name="offlineHiveFilePath">the full path of the hive file</param>
        /// <returns>return true if success/false if fail</returns>
        public static bool LoadOfflineHive(string offlineHiveFilePath)
        {
            try
            {
                bool RegStatus = false;
                if (enableOfflineRegistryPrivilege() && File.Exists(offlineHiveFilePath))
                {
                    // A return code of 0 means success. Any other value is a Win32 error code, and
                    // it is logged.
                    int retCode = WinAPI.RegLoadKey(HKU, TempOfflineHiveRootName, offlineHiveFilePath);

                    Utils.Log.ErrorIf(retCode != 0, "RegLoadKey return failed with code: " + retCode);

                    RegStatus = (retCode == 0);

                }
                Utils.Log.ErrorIf(!RegStatus, "Cannot load offline registry hive!");
                return RegStatus;
            }
            catch (Exception exp)
            {
                Utils.Log.Fatal(String.Format("Failed to load offline registry hive with exception: {0}", exp));
                return false;
            }
        }

        /// <summary>
        /// Unloads the offline registry hive and destroy the temporary root key.
        /// </summary>
        /// <returns>return true if success/false if fail</returns>
        public static bool UnLoadOfflineHive()
        {
            try
            {
                bool RegStatus = false;
                if (enableOfflineRegistryPrivilege())
                {
                    // Unloading fails while any handle under the mounted root is still open, so
                    // close every key opened under it first.
                    int retCode = WinAPI.RegUnLoadKey(HKU, TempOfflineHiveRootName);

                    Utils.Log.ErrorIf(retCode != 0, "RegUnLoadKey return failed with code: " + retCode);

                    RegStatus = (retCode == 0);

                }
                Utils.Log.ErrorIf(!RegStatus, "Cannot unload offline registry hive!");
                return RegStatus;
            }
            catch (Exception exp)
            {
                Utils.Log.Fatal(String.Format("Failed to unload offline registry hive with exception: {0}", exp));
                return false;
            }
        }

        #region Registry Add/Delete/Modify Operations

        /// <summary>
        /// Create a registry subkey.
        /// The key name can be a path. Then it will create several registry subkeys like "\level1key\level2key\level3key".
        /// If you want to create "level2key", you can use this func first to create "\level1key", then invoke this func to create "level2key".
        /// </summary>
        /// <param name="registryKey"> The opened key in which the subkey should be created.</param>
        /// <param name="name">The name of a subkey that should be created.</param>
        /// <returns></returns>
        public static bool CreateSubKey(RegistryKey registryKey, string name)
        {
            if (registryKey == null || string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            try
            {
                // CreateSubKey opens a key that already exists, so an existing name also returns
                // true. The returned handle is closed at once.
                registryKey.CreateSubKey(name).Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Add a key value to an existing registry.
        /// </summary>
        /// <param name="registryKey">Registry Key to be updated.</param>
        /// <param name="name">Key Name to be added to Registry Key value pair.</param>
        /// <param name="value">Value for the Key to be referenced for Registry Key value pair.</param>
        /// <param name="kind">Registry Kind Value matching MSDN Manilla reference in http://msdn.microsoft.com/en-us/library/microsoft.win32.registry.kind_properties(v=vs.110).aspx</param>
        /// <returns></returns>
        public static bool SetKeyValue(RegistryKey registryKey, string name, string value, string kind)
        {
            // An empty value is rejected even for String kinds, so an empty string cannot be
            // written this way.
            if (registryKey == null || string.IsNullOrWhiteSpace(name)
                || string.IsNullOrWhiteSpace(kind) || string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            try
            {
                if (string.Compare(kind, @"String", true) == 0)
                {
                    registryKey.SetValue(name, value, RegistryValueKind.String);
                }
                else if (string.Compare(kind, @"ExpandString", true) == 0)
                {
                    registryKey.SetValue(name, value, RegistryValueKind.ExpandString);
                }
                else if (string.Compare(kind, @"Binary", true) == 0)
                {
                    // Binary data is encoded with the system ANSI code page, but IsKeyValueEqual
                    // decodes it as UTF-8, so non-ASCII text may not compare equal.
                    registryKey.SetValue(name, Encoding.Default.GetBytes(value), RegistryValueKind.Binary);
                }
                else if (string.Compare(kind, @"DWord", true) == 0)
                {
                    // DWord must fit 0..4294967295. A negative or malformed value throws and
                    // returns false.
                    registryKey.SetValue(name, unchecked((int)uint.Parse(value)), RegistryValueKind.DWord);
                }
                else if (string.Compare(kind, @"MultiString", true) == 0)
                {
                    // MultiString is split on commas, so a single entry that contains a comma
                    // cannot be written.
                    registryKey.SetValue(name, value.Split(','), RegistryValueKind.MultiString);
                }
                else if (string.Compare(kind, @"QWord", true) == 0)
                {
                    registryKey.SetValue(name, long.Parse(value), RegistryValueKind.QWord);
                }

                // An unrecognised kind writes nothing and still returns true.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Rename a value in a registry
        /// </summary>
        /// <param name="registryKey">The opened key in which to rename the value</param>
        /// <param name="valueName">The value name that will be renamed with.</param>
        /// <param name="newValueName">New value name that will be used to replace the valueName.</param>
        /// <returns></returns>
        public static bool RenameValue(RegistryKey registryKey, string valueName, string newValueName)
        {
            if (registryKey == null || string.IsNullOrWhiteSpace(valueName) || string.IsNullOrWhiteSpace(newValueName))
            {
                return false;
            }

            try
            {
                // A missing valueName makes GetValueKind throw, so the method returns false before
                // writing anything.
                object value = registryKey.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                RegistryValueKind kind = registryKey.GetValueKind(valueName);
                // The new value is written before the old one is deleted, so a failure here leaves
                // the original in place.
                registryKey.SetValue(newValueName, value, kind);
                registryKey.DeleteValue(valueName, false);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Rename a registry sub-key
        /// </summary>
        /// <param name="registryKey">The opened key in which to rename the registry sub-key</param>
        /// <param name="subKeyName">The registry sub-key to rename</param>
        /// <param name="newSubKeyName">The name that will be used to replace the subKeyName</param>
        /// <returns></returns>
        public static bool RenameSubKey(RegistryKey registryKey, string subKeyName, string newSubKeyName)
        {
            if (registryKey == null || string.IsNullOrWhiteSpace(subKeyName) || string.IsNullOrWhiteSpace(newSubKeyName))
            {
                return false;
            }

            try
            {
                // The old tree is deleted only after a successful copy. A failed copy
                // returns false, and the new subkey may already exist.
                if (CopyKey(registryKey, subKeyName, newSubKeyName))
                {
                    registryKey.DeleteSubKeyTree(subKeyName);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Copy registry sub-key
        /// </summary>
        /// <param name="registryKey">The registry in which to rename the registry sub-key</param>
        /// <param name="keyNameToCopy">The registry sub-key to copy</param>
        /// <param name="newKeyName">Name of the registry sub-key that will be used to copy</param>
        /// <returns></returns>
        public static bool CopyKey(RegistryKey registryKey, string keyNameToCopy, string newKeyName)
        {
            try
            {
                // The destination is created before the source is opened. A missing source leaves
                // an empty new subkey and returns false, after RecurseCopyKey fails on a null key.
                var destinationKey = registryKey.CreateSubKey(newKeyName);

                return RecurseCopyKey(registryKey.OpenSubKey(keyNameToCopy), destinationKey);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Recurse Copy registry sub-key
        /// </summary>
        /// <param name="sourceKey">The key to copy from</param>
        /// <param name="destinationKey">The key to copy to</param>
        /// <returns></returns>
        private static bool RecurseCopyKey(RegistryKey sourceKey, RegistryKey destinationKey)
        {
            // This closes both keys it is given, including the ones created in CopyKey, so callers
            // must not use them afterwards.
            try
            {
                foreach (var valueName in sourceKey.GetValueNames())
                {
                    object objValue = sourceKey.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    RegistryValueKind valKind = sourceKey.GetValueKind(valueName);
                    destinationKey.SetValue(valueName, objValue, valKind);
                }

                foreach (var sourceSubKeyName in sourceKey.GetSubKeyNames())
                {
                    RegistryKey sourceSubKey = sourceKey.OpenSubKey(sourceSubKeyName);
                    RegistryKey destSubKey = destinationKey.CreateSubKey(sourceSubKeyName);
                    // The result of each nested copy is ignored, so a failure inside a nested
                    // subkey still reports success.
                    RecurseCopyKey(sourceSubKey, destSubKey);
                }
                sourceKey.Close();
                destinationKey.Close();
                return true;

            }
            catch (Exception)
            {
                sourceKey.Close();
                destinationKey.Close();
                return false;
            }

        }

        /// <summary>
        /// Check whether the subKey exists by a given name
        /// </summary>
        /// <param name="registryKey">Opened Registry key to validate sub-key exists</param>
        /// <param name="subkey">name of the sub-key</param>
        /// <returns>returns true or false</returns>
        public static bool IsSubKeyExist(RegistryKey registryKey, string subkey)
        {
            if (registryKey == null || string.IsNullOrWhiteSpace(subkey))
            {
                return false;
            }

            try
            {
                foreach (var s in registryKey.GetSubKeyNames())
                {
                    if (string.Compare(s, subkey, true) == 0)
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Check whether the specific Key exists by a given name
        /// </summary>
        /// <param name="registryKey">Registry key containing to valiate key value against</param>
        /// <param name="key">Key Name to validate existence of</param>
        /// <returns>returns true or false</returns>
        public static bool IsKeyValueExist(RegistryKey registryKey, string key)
        {
            if (registryKey == null || string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            try
            {
                foreach (var s in registryKey.GetValueNames())
                {
                    if (string.Compare(s, key, true) == 0)
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Check whether the specified Key/Value exists by a given name and value
        /// </summary>
        /// <param name="registryKey">Registry key containing to valiate key value against</param>
        /// <param name="keyname">Key Name to validate existence of</param>
        /// <param name="value">Key Value to validate equals what is existing in the registry</param>
        /// <param name="kind">Registry Kind Value matching MSDN Manilla reference in http://msdn.microsoft.com/en-us/library/microsoft.win32.registry.kind_properties(v=vs.110).aspx</param>
        /// <returns>returns true or false if string is valid</returns>
        public static bool IsKeyValueEqual(RegistryKey registryKey, string keyname, string value, string kind)
        {
            if (registryKey == null || string.IsNullOrWhiteSpace(keyname) || string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(kind))
            {
                return false;
            }

            try
            {
                if (IsKeyValueExist(registryKey, keyname))
                {
                    var regval = registryKey.GetValue(keyname);
                    // The value is compared only when its stored kind matches kind. Strings
                    // compare case-insensitively, Binary and MultiString case-sensitively.
                    switch (registryKey.GetValueKind(keyname))
                    {
                        case RegistryValueKind.String:
                            if (string.Compare(kind, @"String", true) == 0 && string.Compare(value, (string)regval, true) == 0)
                            {
                                return true;
                            }
                            break;
                        case RegistryValueKind.ExpandString:
                            if (string.Compare(kind, @"ExpandString", true) == 0 && string.Compare(value, (string)regval, true) == 0)
                            {
                                return true;
                            }
                            break;
                        case RegistryValueKind.Binary:
                            if (string.Compare(kind, @"Binary", true) == 0 && value == Encoding.UTF8.GetString((byte[])regval))
                            {
                                return true;
                            }
                            break;
                        case RegistryValueKind.DWord:
                            // Registry DWORDs are read back as int. The unchecked cast lets
                            // 4294967295 match a stored value of -1.
                            if (string.Compare(kind, @"DWord", true) == 0 && uint.Parse(value) == unchecked((uint)(int)regval))
                            {
                                return true;
                            }
                            break;
                        case RegistryValueKind.MultiString:
                            if (string.Compare(kind, @"MultiString", true) == 0 && value == string.Join(",", (string[])regval))
                            {
                                // The stored entries are joined with "," to match the format
                                // SetKeyValue splits.
                                return true;
                            }
                            break;
                        case RegistryValueKind.QWord:
                            if (string.Compare(kind, @"QWord", true) == 0 && long.Parse(value) == (long)regval)
                            {
                                return true;
                            }
                            break;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return false;
        }

        #endregion
    }
}
