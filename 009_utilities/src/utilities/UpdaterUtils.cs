/*
 * Reads and writes the updater's debug and test overrides, mostly through ExcalDebugSwitcher under
 * the plugin debug registry key, plus a few raw HKLM DWORDs under a separate update key in the
 * 32-bit view. BackendURLInRegistry is the main consumer. It picks the backend URL in order from
 * an enabled release path, then a staging version, then a backend selector on non-release builds
 * only, and otherwise returns the caller's default. The backend type, credentials, platform ID and
 * force-update getters return defaults on release builds, while SetPlatformID,
 * setBackendCredentials and setForceUpdate write on any build. Most getters turn a missing or
 * unparsable value into false or the given default.
 */
using DorviNor;
using System;
using Microsoft.Win32;

namespace utilities
{
    public partial class UpdaterUtils
    {
        /// <summary>
        /// Values stored under "BackendSelector". BackendURLInRegistry maps the three dev values to
        /// URLs and treats anything else, Release_Backend included, as the default URL.
        /// </summary>
        public const string
            Release_Backend = "release",
            Dev_Release_Backend = "devrelease",
            Dev_Integration_Backend = "devintegration",
            Dev_Local_Backend = "devlocal";

        /// <summary>
        /// Value names for the staging switch, stored as the text "True" or "False", and for the
        /// version segment appended to StagingBackendBaseURL.
        /// </summary>
        public const string
            EnableStaging = "EnableStaging",
            StagingVersion = "StagingVersion";

        /// <summary>
        /// Value names for an explicit backend release path and for its enabling switch. When the
        /// switch is on and the path is not blank, that path overrides every other backend choice.
        /// </summary>
        public const string
            BackupVerpath = "BackendVersion",
            BackupVerSwitch = "EnableBackendVersion";

        public const string StagingBackendBaseURL = "https://updates.example/non_du/supportassist/saremediation/staging";
        /// <summary>
        /// SetSourceToReadOnly hides this folder and gives Administrators full control of it when
        /// the sources are locked.
        /// </summary>
        public const string recoveryfolderPath = @"C:\recovery";
        /// <summary>
        /// The first key is written in the 32-bit view by SetDUdebugInRegistry. The second, under
        /// HKLM, holds the overrides and update history of this class.
        /// </summary>
        public const string DU_Debug_HKLM_Regsitry_Entry = @"SOFTWARE\TORRITIX\Update";
        public const string DUPlugin_Debug_HKLM_Regsitry_Entry = @"SOFTWARE\TORRITIX\SARemediation\Plugin\Debug";

        private static bool _isSosStagingDawsServer = false;

        /// <summary>
        /// Returns true only when BackupVerSwitch parses as true and BackupVerpath holds non-blank
        /// text. relPath stays null while the switch is off, and it can hold blank text when false
        /// is returned. A non-string switch value turns into null through the as-cast, so TryParse
        /// fails and the switch counts as off.
        /// </summary>
        public static bool GetBackendReleasePath(out string relPath)
        {
            bool flag = false;
            bool flag2;
            relPath = null;
            object obj;
            if (ExcalDebugSwitcher.GetDebugRegistryValue(DUPlugin_Debug_HKLM_Regsitry_Entry, BackupVerSwitch, out obj) &&
                bool.TryParse(obj as string, out flag2) && flag2)
            {
                Utils.Log.Info("BackendReleasePath is enaled.");
                obj = null;
                if (ExcalDebugSwitcher.GetDebugRegistryValue(DUPlugin_Debug_HKLM_Regsitry_Entry, BackupVerpath, out obj)
                    && obj != null)
                {
                    relPath = obj.ToString();
                    if (!string.IsNullOrWhiteSpace(relPath))
                    {
                        flag = true;
                    }
                }

                Utils.Log.Info("BackendReleasePath is enaled:" + relPath);
            }

            return flag;
        }

        /// <summary>
        /// Checks only the switch and not whether a path is stored, so it can return true while
        /// GetBackendReleasePath returns false.
        /// </summary>
        public static bool IsUpExceptionRelOn()
        {
            bool result = false;
            object obj;
            bool debugRegistryValue = ExcalDebugSwitcher.GetDebugRegistryValue(DUPlugin_Debug_HKLM_Regsitry_Entry, BackupVerSwitch, out obj);
            bool backDebug = false;
            if (debugRegistryValue && bool.TryParse(obj as string, out backDebug))
            {
                result = backDebug;
            }
            return result;
        }
        /// <summary>
        /// True only when the value under the SOS key equals RegistryContents.DownGradeAllow,
        /// ignoring letter case; a missing value or an exception gives false.
        /// </summary>
        public static bool AllowDowngradeSOS()
        {
            bool result = false;
            try
            {
                object obj;
                bool debugRegistryValue = ExcalDebugSwitcher.GetDebugRegistryValue(RegistryContents.SOS_HKLM_Regsitry_Entry, RegistryContents.DownGradeAllowKey, out obj);
                if ((debugRegistryValue) && (obj != null)  && 
                    (string.Compare(obj.ToString(), RegistryContents.DownGradeAllow, true) == 0))
                {
                    result = true;
                }
            }
            catch (Exception e)
            {
                Utils.Log.Error("Exception when check AllowDowngradeSOS(): " + e);
            }

            return result;
        }
        /// <summary>
        /// Always writes the switch, but writes the path only when enabling with a non-empty path.
        /// Disabling leaves the old path stored, and GetBackendReleasePath ignores it until the
        /// switch is turned on again.
        /// </summary>
        public static void SetBackendReleasePath(bool isEnabled, string relPath)
        {
            ExcalDebugSwitcher.SetDebugRegistryValue(DUPlugin_Debug_HKLM_Regsitry_Entry, BackupVerSwitch,
                isEnabled.ToString(), RegistryValueKind.String);

            if (isEnabled && !string.IsNullOrEmpty(relPath))
            {
                Utils.Log.Info("SetBackendReleasePath: " + relPath);
                ExcalDebugSwitcher.SetDebugRegistryValue(DUPlugin_Debug_HKLM_Regsitry_Entry, BackupVerpath, relPath,
                    RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Only a stored string that parses as true enables staging; a missing, non-string or
        /// unparsable value gives false.
        /// </summary>
        public static bool IsStageEnabled()
        {
            object obj;
            bool debugRegistryValue = ExcalDebugSwitcher.GetDebugRegistryValue(DUPlugin_Debug_HKLM_Regsitry_Entry,
                EnableStaging, out obj);
            bool flag = false;
            if (!debugRegistryValue || !bool.TryParse(obj as string, out flag))
            {
                flag = false;
            }

            return flag;
        }

        /// <summary>
        /// The order of choice is: an enabled release path, returned as is; with staging on and a
        /// StagingVersion value present, StagingBackendBaseURL plus "/" plus that version; on
        /// non-release builds, the selector's URL; otherwise defaultValue. For example, staging on
        /// with version "v2" gives the staging base followed by "/v2". Staging on with no version
        /// falls through to the selector.
        /// </summary>
        public static string BackendURLInRegistry(string defaultValue)
        {
            Utils.Log.FatalIf(Utils.IsCompleteHttpURL(defaultValue), "BackendURLInRegistry defaultValue is empty.");

            string relPath;
            if (GetBackendReleasePath(out relPath))
            {
                return relPath;
            }

            string text = defaultValue;

            object obj;
            bool test = ExcalDebugSwitcher.GetDebugRegistryValue(DUPlugin_Debug_HKLM_Regsitry_Entry, EnableStaging, out obj);
            if (IsStageEnabled())
            {
                Utils.Log.Info("Staging build is enabled.");
                object obj2 = null;
                if (ExcalDebugSwitcher.GetDebugRegistryValue(DUPlugin_Debug_HKLM_Regsitry_Entry, StagingVersion, out obj2) && obj2 != null)
                {
                    text = StagingBackendBaseURL + "/" + obj2.ToString();
                    Utils.Log.Info("Staging URL: " + text);
                    return text;
                }
            }

            // Release builds never consult the selector, so only the release-path and staging
            // overrides apply there.
            if (!Utils.IsReleaseBuild())
            {
                // A missing selector reads as Release_Backend, which matches no branch and keeps
                // defaultValue.
                string text2 = ExcalDebugSwitcher.getKeyAsString(DUPlugin_Debug_HKLM_Regsitry_Entry,
                    "BackendSelector", Release_Backend);

                if (text2 == Dev_Release_Backend)
                {
                    text = "https://artifacts.example/artifactory/simple/artifacts-release-local/" +
                        "excalibur/gwenevere/release/latest/updaterbackend/";
                }
                else if (text2 == Dev_Integration_Backend)
                {
                    text = "https://artifacts.example/artifactory/simple/artifacts-release-local/" +
                        "excalibur/gwenevere/integration/latest/updaterbackend/";
                }
                else if (text2 == Dev_Local_Backend)
                {
                    // devlocal uses the "BackendBaseURL" value that SetBackendURLInRegistry
                    // writes, and falls back to defaultValue when the stored text is not a
                    // complete HTTP URL.
                    text = ExcalDebugSwitcher.getKeyAsString(DUPlugin_Debug_HKLM_Regsitry_Entry, "BackendBaseURL", defaultValue);
                    if (!Utils.IsCompleteHttpURL(text))
                    {
                        text = defaultValue;
                    }
                }
            }

            return text;
        }

        /// <summary>
        /// Writes only on non-release builds; on release builds it returns false without touching
        /// the registry.
        /// </summary>
        public static bool setBackendType(string backend)
        {
            bool flag = false;
            if (!Utils.IsReleaseBuild())
            {
                flag = ExcalDebugSwitcher.setKeyAsString(DUPlugin_Debug_HKLM_Regsitry_Entry, "BackendSelector", backend);
            }

            return flag;
        }

        /// <summary>
        /// Release builds always get Dev_Integration_Backend. Other builds get the stored selector
        /// with that same value as the default, unlike BackendURLInRegistry, which reads a missing
        /// selector as Release_Backend.
        /// </summary>
        public static string getBackendType()
        {
            string result = Dev_Integration_Backend;
            if (!Utils.IsReleaseBuild())
            {
                result = ExcalDebugSwitcher.getKeyAsString(DUPlugin_Debug_HKLM_Regsitry_Entry, "BackendSelector", result);
            }

            return result;
        }

        /// <summary>
        /// On non-release builds, a missing password becomes an empty string, and true is returned
        /// only when a non-empty user name is stored. On release builds both outputs stay null and
        /// false is returned.
        /// </summary>
        public static bool getBackendCredentials(out string user, out string password)
        {
            bool flag = false;
            user = password = null;
            if (!Utils.IsReleaseBuild())
            {
                user = ExcalDebugSwitcher.getKeyAsString(DUPlugin_Debug_HKLM_Regsitry_Entry, "BackendUser", null);
                password = ExcalDebugSwitcher.getKeyAsString(DUPlugin_Debug_HKLM_Regsitry_Entry, "BackendPassword", null);
                if (password == null)
                {
                    password = String.Empty;
                }

                if (user != null && user.Length > 0)
                {
                    flag = true; // return always true if credential is found
                }
            }

            return flag;
        }

        /// <summary>
        /// Release builds always return defaultID, whatever is stored.
        /// </summary>
        public static string getPlatformID(string defaultID)
        {
            string text = defaultID;
            if (!Utils.IsReleaseBuild())
            {
                text = ExcalDebugSwitcher.getKeyAsString(DUPlugin_Debug_HKLM_Regsitry_Entry, "MimicingPlatformID", defaultID);
            }

            return text;
        }

        /// <summary>
        /// Writes on any build, but getPlatformID ignores the stored value on release builds.
        /// </summary>
        public static bool SetPlatformID(string ID)
        {
            bool result = ExcalDebugSwitcher.setKeyAsString(DUPlugin_Debug_HKLM_Regsitry_Entry, "MimicingPlatformID", ID);
            return result;
        }

        /// <summary>
        /// Stops after a failed user write, so the password is written only after the user was. A
        /// false return from the second write can leave a new user next to the old password.
        /// </summary>
        public static bool setBackendCredentials(string user, string password)
        {
            bool flag = false;
            flag = ExcalDebugSwitcher.setKeyAsString(DUPlugin_Debug_HKLM_Regsitry_Entry, "BackendUser", user);
            if (!flag)
            {
                return flag;
            }

            flag = ExcalDebugSwitcher.setKeyAsString(DUPlugin_Debug_HKLM_Regsitry_Entry, "BackendPassword", password);
            return flag;
        }

        /// <summary>
        /// Release builds always return false, whatever flag is stored.
        /// </summary>
        public static bool getForceUpdate()
        {
            bool flag = false;
            if (!Utils.IsReleaseBuild())
            {
                flag = ExcalDebugSwitcher.getKeyAsBoolean(DUPlugin_Debug_HKLM_Regsitry_Entry, "ForceUpdate", false);
            }

            return flag;
        }

        /// <summary>
        /// Writes on any build, but getForceUpdate ignores the stored flag on release builds.
        /// </summary>
        public static bool setForceUpdate(bool force)
        {
            bool result = ExcalDebugSwitcher.setKeyAsBoolean(DUPlugin_Debug_HKLM_Regsitry_Entry, "ForceUpdate", force);
            return result;
        }

        /// <summary>
        /// Stores "True" or "False" text, the form that IsStageEnabled and GetEnableStaging parse.
        /// </summary>
        public static bool SetEnableStaging(bool enable)
        {
            bool result = ExcalDebugSwitcher.SetDebugRegistryValue(DUPlugin_Debug_HKLM_Regsitry_Entry, EnableStaging,
                enable.ToString(), RegistryValueKind.String);
            return result;
        }

        public static bool GetEnableStaging()
        {
            bool flag = false;
            object obj;
            bool flag2;
            if (ExcalDebugSwitcher.GetDebugRegistryValue(DUPlugin_Debug_HKLM_Regsitry_Entry, EnableStaging, out obj) &&
                bool.TryParse(obj as string, out flag2))
            {
                flag = flag2;
            }

            return flag;
        }

        public static bool SetStagingBackendVersion(string strStagingVersion)
        {
            bool result = ExcalDebugSwitcher.SetDebugRegistryValue(DUPlugin_Debug_HKLM_Regsitry_Entry, StagingVersion,
                strStagingVersion, RegistryValueKind.String);
            return result;
        }

        /// <summary>
        /// Returns the stored value only when it is a string and an empty string otherwise;
        /// BackendURLInRegistry uses the ToString text of any non-null value instead.
        /// </summary>
        public static string GetStagingBackendVersion()
        {
            string result = string.Empty;
            object obj;
            if (ExcalDebugSwitcher.GetDebugRegistryValue(DUPlugin_Debug_HKLM_Regsitry_Entry, StagingVersion, out obj) &&
                obj is string)
            {
                result = obj as string;
            }

            return result;
        }

        /// <summary>
        /// Writes only when backendUrl passes IsCompleteHttpURL; otherwise it returns false without
        /// writing.
        /// </summary>
        public static bool SetBackendURLInRegistry(string backendUrl)
        {
            Utils.Log.FatalIf(Utils.IsCompleteHttpURL(backendUrl), "SetBackendURLInRegistry, backendUrl is empty.");
            bool result = Utils.IsCompleteHttpURL(backendUrl) &&
                          ExcalDebugSwitcher.setKeyAsString(DUPlugin_Debug_HKLM_Regsitry_Entry, "BackendBaseURL",
                              backendUrl);
            return result;
        }

        public static bool DoNotCheckManifestSignature(bool defaultValue)
        {
            // The caller's defaultValue applies when the key holds no usable boolean.
            bool keyAsBoolean = ExcalDebugSwitcher.getKeyAsBoolean(DUPlugin_Debug_HKLM_Regsitry_Entry,
                "DoNotCheckManifestSignature", defaultValue);

            return keyAsBoolean;
        }

        public static bool SetNotCheckManifestSignature(bool value)
        {
            bool result = ExcalDebugSwitcher.setKeyAsString(DUPlugin_Debug_HKLM_Regsitry_Entry,
                "DoNotCheckManifestSignature", value);

            return result;
        }

        public static bool ShouldPreserveDownloadFolder(bool defaultValue)
        {
            bool keyAsBoolean = ExcalDebugSwitcher.getKeyAsBoolean(DUPlugin_Debug_HKLM_Regsitry_Entry,
                "ShouldPreserveDownloadFolder", defaultValue);
            return keyAsBoolean;
        }

        public static bool SetPreserveDownloadFolder(bool value)
        {
            bool result = ExcalDebugSwitcher.setKeyAsString(DUPlugin_Debug_HKLM_Regsitry_Entry,
                "ShouldPreserveDownloadFolder", value);
            return result;
        }

        /// <summary>
        /// Returns the stored integer, or defaultValue (1 unless given) when none is stored.
        /// </summary>
        public static int PostponeDeploymentAccelerateRatio(int defaultValue = 1)
        {
            int keyAsInt = ExcalDebugSwitcher.getKeyAsInt(DUPlugin_Debug_HKLM_Regsitry_Entry,
                "PostponeDeploymentAccelerateRatio",
                defaultValue);
            return keyAsInt;
        }

        public static bool DoRunDeployerInUIMode(bool defaultValue)
        {
            bool keyAsBoolean = ExcalDebugSwitcher.getKeyAsBoolean(DUPlugin_Debug_HKLM_Regsitry_Entry,
                "RunDeployerInUIMode",
                defaultValue);
            return keyAsBoolean;
        }

        public static bool SetRunDeployerInUIMode(bool value)
        {
            bool result = ExcalDebugSwitcher.setKeyAsString(DUPlugin_Debug_HKLM_Regsitry_Entry, "RunDeployerInUIMode",
                value);
            return result;
        }

        /// <summary>
        /// Writes four DWORDs in the 32-bit view. The three test-server switches get 1 or 0 from
        /// isDebug, and debug logging gets 1 only when both isDebug and hasLog are true. The
        /// non-short-circuit &amp; makes every write run even after one fails, and the result is
        /// true only if all four succeed.
        /// </summary>
        public static bool SetDUdebugInRegistry(bool isDebug, bool hasLog)
        {
            bool flag = true;
            flag = flag & Utils.SetLocalMachineRegistryKey(DU_Debug_HKLM_Regsitry_Entry,
                "Debug_UseTestServerCatalogs", isDebug ? 1 : 0, RegistryValueKind.DWord, RegistryView.Registry32);
            flag = flag & Utils.SetLocalMachineRegistryKey(DU_Debug_HKLM_Regsitry_Entry, "Debug_UseTestServerDaws",
                isDebug ? 1 : 0, RegistryValueKind.DWord, RegistryView.Registry32);
            flag = flag & Utils.SetLocalMachineRegistryKey(DU_Debug_HKLM_Regsitry_Entry, "Debug_UseTestServerAppConfig",
                isDebug ? 1 : 0, RegistryValueKind.DWord, RegistryView.Registry32);
            flag = flag & Utils.SetLocalMachineRegistryKey(DU_Debug_HKLM_Regsitry_Entry, "Debug_EnableDebugLogging",
                isDebug && hasLog ? 1 : 0, RegistryValueKind.DWord, RegistryView.Registry32);
            return flag;
        }

        /// <summary>
        /// Returns false as soon as one of the three test-server values exists and converts to
        /// false, or when any read or conversion throws. Absent values are skipped, so with none
        /// present the result is true. Logging is checked separately by GetDUdebugLogInRegisty.
        /// </summary>
        public static bool GetDUdebugInRegistry()
        {
            object obj = new object();
            string[] array = new string[3];
            array[0] = "Debug_UseTestServerCatalogs";
            array[1] = "Debug_UseTestServerDaws";
            array[2] = "Debug_UseTestServerAppConfig";
            string[] array2 = array;
            for (int i = 0; i < array2.Length; i++)
            {
                try
                {
                    if (Utils.GetLocalMachineRegistryString(DU_Debug_HKLM_Regsitry_Entry, array2[i], out obj,
                            RegistryView.Registry32))
                    {
                        if (!Convert.ToBoolean(obj))
                        {
                            return false;
                        }
                    }
                }
                catch
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True only when the logging value exists and converts to true; absent values and
        /// conversion errors both give false.
        /// </summary>
        public static bool GetDUdebugLogInRegisty()
        {
            object obj = new object();
            try
            {
                if (Utils.GetLocalMachineRegistryString(DU_Debug_HKLM_Regsitry_Entry, "Debug_EnableDebugLogging", out obj,
                        RegistryView.Registry32))
                {
                    if (Convert.ToBoolean(obj))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        public const string TelemetryUtilityInterval = "TelemetryUtilityInterval";
        public const string TelemetryUtilityDelay = "TelemetryUtilityDelay";
    }
}
