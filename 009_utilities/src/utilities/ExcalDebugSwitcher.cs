/*
 * Reads and writes debug switches stored as string values under two 64-bit HKLM keys, one for the
 * agent and one common. The typed getters read through GetDebugRegistryValue and parse the text.
 * They fall back to the caller's default when the value is absent, can't be parsed, or
 * Utils.IsReleaseBuild() reports a release build. Named wrappers bind each switch to its key and
 * value name. The DawsKey and InAppStage pairs skip the release-build check, so they read and
 * write in any build.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace utilities
{
    public class ExcalDebugSwitcher
    {
        public const string Agent_Debug_HKLM_Regsitry_Entry = @"SOFTWARE\TORRITIX\SARemediation\Agent\Debug";
        public const string Common_Debug_HKLM_Regsitry_Entry = @"SOFTWARE\TORRITIX\SARemediation\Common\Debug";
        private const string DawsKey = "StagingDawsBackend";
        private const string InAppStage = "InAppStage";
        /// <summary>
        /// Set in memory through IsSosStagingDawsServer; when it is true, GetDawsBackendType
        /// returns true without reading the registry.
        /// </summary>
        private static bool _isSosStagingDawsServer;

        public static bool IsSosStagingDawsServer
        {
            get { return _isSosStagingDawsServer; }
            set { _isSosStagingDawsServer = value; }
        }

        public const string TelemetryUtilityInterval = "TelemetryUtilityInterval";
        public const string TelemetryUtilityDelay = "TelemetryUtilityDelay";
        public const string ManiSignatureName = "Manifestsignature";
        public const string ManiUpdateCountName = "Manifestupdatecount";
        public const string ErrorCodeName = "DeployErrorCode";
        public const string ManiBuildName = "BuildString";

        public static bool GetDebugRegistryValue(string path, string keyName, out Object value)
        {
            return Utils.GetLocalMachineRegistryString(path, keyName, out value, RegistryView.Registry64);
        }

        public static bool SetDebugRegistryValue(string path, string keyName, object value, RegistryValueKind valueKind)
        {
            return Utils.SetLocalMachineRegistryKey(path, keyName, value, valueKind, RegistryView.Registry64);
        }

        public static bool getKeyAsBoolean(string path, string keyName, bool defaultValue)
        {
            bool ret = defaultValue;
            Object val;
            // In a release build the registry is never read, so the caller's default is returned
            // unchanged.
            if (Utils.IsReleaseBuild()==false)
            {
                bool b;
                // A value that isn't a string gives null from val as string, so TryParse fails and
                // ret keeps the default. TryParse ignores case, so "true", "True" and "TRUE" all
                // parse.
                if (GetDebugRegistryValue(path, keyName, out val) && bool.TryParse(val as string, out b))
                {
                    ret = b;
                }
            }
            return ret;
        }

        public static bool setKeyAsBoolean(string path, string keyName, bool defaultValue)
        {
            bool ret = false;
            // Writes only outside release builds and returns false in a release build. The text
            // written is defaultValue.ToString(), "True" or "False", which getKeyAsBoolean parses
            // back.
            if (Utils.IsReleaseBuild()==false)
            {
                ret = SetDebugRegistryValue(path, keyName, defaultValue.ToString(), RegistryValueKind.String);
            }
            return ret;
        }

        public static bool setKeyAsString(string path, string keyName, object value)
        {
            // Unlike setKeyAsBoolean, this has no release-build check, so the write is attempted
            // in any build. Callers pass bools here, and the object goes to the registry wrapper
            // unchanged.
            bool ret = SetDebugRegistryValue(path, keyName, value, RegistryValueKind.String);
            return ret;
        }

        public static int getKeyAsInt(string path, string keyName, int defaultValue)
        {
            int ret = defaultValue;
            Object val;
            if (Utils.IsReleaseBuild()==false)
            {
                int n;
                // Same fallback as getKeyAsBoolean: "15" yields 15, while "15.5", an empty value
                // or a non-string value keeps defaultValue.
                if (GetDebugRegistryValue(path, keyName, out val) && int.TryParse(val as string, out n))
                {
                    ret = n;
                }
            }
            return ret;
        }

        public static string getKeyAsString(string path, string keyName, string defaultValue)
        {
            string ret = defaultValue;
            Object val;
            if (Utils.IsReleaseBuild()==false)
            {
                // Only a string value replaces the default; an empty string counts and is returned
                // as it is.
                if (GetDebugRegistryValue(path, keyName, out val) && val is string)
                {
                    ret = val as string;
                }
            }
            return ret;
        }

        public static bool SetDawsBackendType(bool StagingDaws) 
        {
            // There is no release-build check; this stores "True" or "False" under DawsKey in the
            // common key.
            bool result = ExcalDebugSwitcher.SetDebugRegistryValue(ExcalDebugSwitcher.Common_Debug_HKLM_Regsitry_Entry, DawsKey, StagingDaws.ToString(), RegistryValueKind.String);
            return result;
        }

        public static bool GetDawsBackendType() 
        {
            bool result = ExcalDebugSwitcher.IsSosStagingDawsServer;
            // The in-memory flag overrides the registry only toward true: once the flag is set, a
            // registry "False" cannot turn the result off.
            if (result == false)
            {
                Object val;
                bool b;
                if (ExcalDebugSwitcher.GetDebugRegistryValue(ExcalDebugSwitcher.Common_Debug_HKLM_Regsitry_Entry, DawsKey, out val) && bool.TryParse(val as string, out b))
                {
                    result = b;
                }
            }
            return result;
        }
        
        public static bool SetInAppBackendType(bool isStaging)
        {
            bool result = ExcalDebugSwitcher.SetDebugRegistryValue(ExcalDebugSwitcher.Common_Debug_HKLM_Regsitry_Entry, InAppStage, isStaging.ToString(), RegistryValueKind.String);
            return result;
        }

        public static bool IsInAppStageType()
        {
            bool result = false;
            Object val;
            bool b;
            // Neither gated by release build nor backed by a flag, so a missing or unparseable
            // value means false.
            if (ExcalDebugSwitcher.GetDebugRegistryValue(ExcalDebugSwitcher.Common_Debug_HKLM_Regsitry_Entry, InAppStage, out val) && bool.TryParse(val as string, out b))
            {
                result = b;
            }
            return result;
        }

        public static bool ShouldUseLocalFileSysForMailbox(bool defaultValue)
        {
            return getKeyAsBoolean(Agent_Debug_HKLM_Regsitry_Entry, "UseLocalFileSysForMailbox", defaultValue);
        }

        public static bool ShouldAgentAttachToDebugger()
        {
            return getKeyAsBoolean(Agent_Debug_HKLM_Regsitry_Entry, "agent.debuggeron", false);
        }

        public static bool SetUseLocalFileSysForMailbox(bool value)
        {
            // Written with setKeyAsString, so this write isn't limited to non-release builds,
            // while ShouldUseLocalFileSysForMailbox still reads it only outside release builds.
            return setKeyAsString(Agent_Debug_HKLM_Regsitry_Entry, "UseLocalFileSysForMailbox", value);
        }

        public static bool SetUseLocalProfile(bool value)
        {
            return setKeyAsString(Agent_Debug_HKLM_Regsitry_Entry, "ShouldUseLocalProfile", value);
        }
      
        public static bool DoNotCheckPlatformSupport(bool defaultValue)
        {
            return getKeyAsBoolean(Common_Debug_HKLM_Regsitry_Entry, "DoNotCheckPlatformSupport", defaultValue);
        }

        public static bool SetNotCheckPlatformSupport(bool value)
        {
            return setKeyAsString(Common_Debug_HKLM_Regsitry_Entry, "DoNotCheckPlatformSupport", value);
        }

        public static bool DoNotCheckOSSupport(bool defaultValue)
        {
            return getKeyAsBoolean(Common_Debug_HKLM_Regsitry_Entry, "DoNotCheckOSSupport", defaultValue);
        }

        public static bool SetDoNotCheckOSSupport(bool value)
        {
            return setKeyAsString(Common_Debug_HKLM_Regsitry_Entry, "DoNotCheckOSSupport", value);
        }

        public static bool EnableDebugAssetInUtilsLog(bool defaultValue)
        {
            return getKeyAsBoolean(Common_Debug_HKLM_Regsitry_Entry, "EnableDebugAssetInUtilsLog", defaultValue);
        }

        public static bool FlushMailboxDataAtOnceIfChanged(bool defaultValue)
        {
            // The registry switch applies only when the current process's main module path ends
            // with the named service executable; any other process gets defaultValue.
            return  Process.GetCurrentProcess().MainModule.FileName.EndsWith("\\TorritixSupportAssistRemedationService.exe")?
                    getKeyAsBoolean(Agent_Debug_HKLM_Regsitry_Entry, "FlushMailboxDataAtOnceIfChanged", defaultValue):
                    defaultValue;
        }

        public static bool ShouldUseLocalTelemetry(bool defaultValue = false)
        {
            return getKeyAsBoolean(Agent_Debug_HKLM_Regsitry_Entry, "ShouldUseLocalTelemetry", defaultValue);
        }

        public static bool ShouldUseLocalProfile(bool defaultValue = false)
        {
            return getKeyAsBoolean(Agent_Debug_HKLM_Regsitry_Entry, "ShouldUseLocalProfile", defaultValue);
        }

        public static bool ShouldKeepOldProfiles(bool defaultValue = false)
        {
           return getKeyAsBoolean(Agent_Debug_HKLM_Regsitry_Entry, "ShouldKeepOldProfiles", defaultValue);
        }
      
        public static int ProfileCheckFrequencyRatio(int defaultVRatio = 1)
        {
            // Parsed by getKeyAsInt, so zero or negative numbers are returned as read.
            return getKeyAsInt(Agent_Debug_HKLM_Regsitry_Entry, "ProfileCheckFrequencyRatio", defaultVRatio);
        }        

        public static bool LogSeeds(bool defaultValue = false)
        {
            return getKeyAsBoolean(Common_Debug_HKLM_Regsitry_Entry, "LogSeeds", defaultValue);
        }
      
        public static void AttachToDebugger(bool attach)
        {
            // Does nothing when attach is false. Otherwise Debugger.Launch asks to attach a
            // debugger, and that step is skipped if one is already attached.
            if (attach == false) return;

            if (Debugger.IsAttached == false)
            {
                Debugger.Launch();
            }
        }

    }
}
