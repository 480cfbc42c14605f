/*
 * Holds shared string constants for the main OS side: culture tags, registry key paths and value
 * names, standard library names, and file and folder paths for profiles, telemetry and programs.
 * Paths rooted in the machine-wide CommonApplicationData folder are computed once, at type
 * initialization. Several of them end with a backslash, so a file name can be appended by plain
 * concatenation. Relative paths are kept for joining to a partition or volume root.
 * WindowsLibraryName and OSProfilePathInfo also hold small helpers that check a library name and
 * build a per-user profile folder.
 */
using System;
using System.IO;

namespace DorviNor
{
    /// <summary>
    /// Culture tags in language-region form. They are static readonly rather than const, so other
    /// assemblies read the value at run time instead of copying it in at compile time.
    /// </summary>
    public static class LanguageInfo
    {
        public static readonly String arAE = "ar-AE";
        public static readonly String csCZ = "cs-CZ";
        public static readonly String daDK = "da-DK";
        public static readonly String deDE = "de-DE";
        public static readonly String elGR = "el-GR";
        public static readonly String enUS = "en-US";
        public static readonly String esES = "es-ES";
        public static readonly String fiFI = "fi-FI";
        public static readonly String frFR = "fr-FR";
        public static readonly String heIL = "he-IL";
        public static readonly String huHU = "hu-HU";
        public static readonly String itIT = "it-IT";
        public static readonly String jaJP = "ja-JP";
        public static readonly String koKR = "ko-KR";
        public static readonly String nlNL = "nl-NL";
        public static readonly String nbNO = "nb-NO";
        public static readonly String plPL = "pl-PL";
        public static readonly String ptBR = "pt-BR";
        public static readonly String ptPT = "pt-PT";
        public static readonly String roRO = "ro-RO";
        public static readonly String ruRU = "ru-RU";
        public static readonly String skSK = "sk-SK";
        public static readonly String slSI = "sl-SI";
        public static readonly string svSE = "sv-SE";
        public static readonly string trTR = "tr-TR";
        public static readonly string ukUA = "uk-UA";
        public static readonly string zhCN = "zh-CN";
        public static readonly string zhTW = "zh-TW";
        public static readonly string zhHK = "zh-HK";
        public static readonly string zhMO = "zh-MO";
        public static readonly string zhSG = "zh-SG";
    }

    public static class LanguageInfoSpecial
    {
        public static readonly string nnNO = "nn-NO"; // Norwegian (Nynorsk) Norway
    }

    public static class RegistryContents
    {
        /// <summary>
        /// Key path with no hive prefix; the code that opens it chooses the hive.
        /// </summary>
        public static readonly String Agent_HKLM_Regsitry_Entry = @"SOFTWARE\TORRITIX\SARemediation\Agent";
        public static readonly String EnableSosCount = "enablesoscount";
        public static readonly String DisableSosCount = "disablesoscount";
        public static readonly String SysInfoEvtTick = "SysInfoEvetTick";
        public static readonly int SosMaxCount = 3;

        public static readonly String LanguageKeyString = @"Control Panel\International";
        public static readonly String LanguageValueName = "LocaleName";
        public static readonly String LanguageProfileKeyString = @"Control Panel\International\User Profile";
        public static readonly String LanguageProfileValueName = "Languages";
        public static readonly String LanguageProfileOverrideValueName = "WindowsOverride";
        public static readonly String KeyboardList = @"Keyboard Layout\Preload";
        public static readonly String KeySubs = @"Keyboard Layout\Substitutes";

        public static readonly String DisplayName = "LastLoggedOnDisplayName";
        public static readonly String LogonUipath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI";
        /// <summary>
        /// Ends with a backslash so a stored identity subkey name can be appended directly.
        /// </summary>
        public static readonly String MSA_mapping_Sid = @".DEFAULT\Software\Microsoft\IdentityCRL\StoredIdentities\";

        public static readonly String SOS_HKLM_Regsitry_Entry = @"SOFTWARE\TORRITIX\SARemediation\SOS";
        public static readonly String SOSVersion = "version";

        public static readonly String DownGradeAllowKey = "downgrade";
        public static readonly String DownGradeAllow = "allow";

        // DDPE new reg   (Does not have subfolder)
        public static readonly string DDPENewRegkey = @"Software\Torritix\Torritix Data Protection";
        public static readonly string DDPENewRegValueName = "State";

        // DDPE pre-win10
        public static readonly string DDPEPreWinKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon\CMGShield";
        public static readonly string DDPEWinValueName = "DCID";
        public static readonly int DDPEWinValueLen = 8;

        // CMG Cloud V19 - FileFolderEncryptionActivated
        public static readonly string CmgPreShieldRegKey = @"SOFTWARE\Credant\CMGShield";
        public static readonly string CmgPreShieldRegKeyValueName = "FileFolderEncryptionActivated";
    }

    /// <summary>
    /// Windows libraries definition
    /// </summary>
    public static class WindowsLibraryName
    {
        /// <summary>
        /// Other is defined here but is not part of the standard set that IsStandardLibrary checks.
        /// </summary>
        public const String Documents = "Documents";
        public const String Music = "Music";
        public const String Pictures = "Pictures";
        public const String Videos = "Videos";
        public const String Other = "Other";

        /// <summary>
        /// Matches only Documents, Music, Pictures and Videos, using a case-sensitive ordinal
        /// comparison, so documents or Other return false. Null or whitespace input returns false
        /// before any comparison runs.
        /// </summary>
        public static bool IsStandardLibrary(string name)
        {
            return !string.IsNullOrWhiteSpace(name)
                && (name.Equals(Documents) || name.Equals(Music) || name.Equals(Pictures) || name.Equals(Videos));
        }
    }

    /// <summary>
    /// The complete these path are duplicated in code, have to be updated as a pair.
    /// 1. [PreOS Torritix support partition] Common/Constants/PreOSContent.cs
    /// </summary>
    public static class OSProfilePathInfo
    {
        /// <summary>
        /// The trailing backslash lets callers append ProfileFileName directly to get the full
        /// profile file path. The folder is resolved once, when the class is first used.
        /// </summary>
        public static readonly String ProfileFileFolderInMainOS = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Torritix", @"SARemediation", "Profile") + @"\";
        public static readonly String LocalProfileFolderInMainOS = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Torritix", @"SARemediation", "LocalProfile") + @"\";
        /// <summary>
        /// Empty string returned as the not-available result when no app-data path is given.
        /// </summary>
        private static readonly String InvalidLocalProfileFolder = String.Empty;
        private static readonly String LocalUserProfileSubPath = Path.Combine("Torritix", "SARemediation", "Profile");

        // App-data path is a concept of user specific, and cannot apply to system space, so
        // the caller have to execute under the user space.
        public static String GetLocalProfileFolderPerUser(string userAppDataPath)
        {
            // Returns the empty result for null, empty or whitespace input. Otherwise it appends
            // the three-segment Profile subpath with no trailing separator, so a file name must be
            // joined with Path.Combine rather than concatenated.
            return string.IsNullOrWhiteSpace(userAppDataPath)
                ? InvalidLocalProfileFolder
                : Path.Combine(userAppDataPath, LocalUserProfileSubPath);
        }

        public const String ProfileFileName = "MainOSProfile.data";

        // "data\MainOSProfile.data"
        public const string ProfileFileFolderInTorritixSupportPartition = "data" + @"\";

        public const String LocalProfileFileNameInMainOS = "local_MainOSProfile.data";
    }

    public static class TelemetryPathInfo
    {
        public const String TelemetryName = "events.xml";

        // Telemetry TelemetryName:
        public const String TelemetryFolderInSOSPartition = @"telemetry" + @"\";
        /// <summary>
        /// Absolute folder with a trailing backslash, unlike LocalTelemetryFolderInMainOS below,
        /// which has none.
        /// </summary>
        public static readonly String TelemetryFolderInMainOS = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Torritix", @"SARemediation", "Telemetry") + @"\";

        // Following is the duplication of original path under directory: TelemetryFolderInSOSPartition
        public const String event_sub_path_mainos = @"telemetry" + @"\" + @"events.xml";

        //(SOS partition)local telemetry event history file:
        public const String TelemetryConfigFile = @"telemetry" + @"\" + @"config";

        public static readonly String LocalTelemetryFolderInMainOS = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Torritix", @"SARemediation", "log");

        /// <summary>
        /// Built with Path.Combine, so on Windows it holds the same text as event_sub_path_mainos.
        /// Unlike most of its neighbours, it is neither const nor readonly.
        /// </summary>
        public static String event_sub_path_sos = Path.Combine("telemetry", "events.xml");

        public const String last_Event_subpath_sos = @"logs" + @"\" + "Last_Posted.xml";

        /// <summary>
        /// Static initializers run in textual order, so LocalTelemetryFolderInMainOS must stay
        /// declared above this field. If it were moved below, it would still be null here, and
        /// Path.Combine would throw during type initialization.
        /// </summary>
        public static readonly String last_Event_fullpath_mainos = Path.Combine(LocalTelemetryFolderInMainOS, "Last_Posted.xml");

        public const String os_repair_history_file = "OS_repair_history.xml";
    }

    public static class ProgramsInfo
    {
        public const string AgentInstaller = "TorritixSupportAssistRemediationServiceInstaller.exe";
        /// <summary>
        /// These are relative paths with no drive letter, to be joined to a partition or volume
        /// root.
        /// </summary>
        public const string SOSBinPath = @"apps\bin";
        public const string SOSLogsPath = @"logs";
        public const string RemediationFolder = @"ProgramData\Torritix\SARemediation";
        public const string MainUIName = "MainUI.exe";
        public const string BuildInfoName = "buildinfo.txt";
        public const string SOSVersionPrefix = "Service OS";
        public const string DiskSignatureName = "disksignature.dat";
        /// <summary>
        /// Also relative and built with Path.Combine; it starts at ProgramData like
        /// RemediationFolder and adds a cloudsos segment.
        /// </summary>
        public static String CloudSOSFolderPath = Path.Combine(@"ProgramData", "Torritix", "SARemediation", "cloudsos");
    }
}
