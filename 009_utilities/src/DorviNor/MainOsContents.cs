/*
 * Gathers constants for partitions, manifests, images, services and logs, plus one helper that
 * maps a partition label to its manifest file. Absolute paths start from ExcaliburDataFolder or
 * CommonApplicationData and are computed during type initialization, so fields built from other
 * fields depend on declaration order. Several collections and strings are public and assignable,
 * so a change made through them is seen by every later reader in the process.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DorviNor
{
    public static class MainOSContents
    {
        // Partion Name et al:
        public const string PartLabel_DSP = "DELLSUPPORT";
        public const string PartLabel_MOS = "MainOS";
        public const string PartLabel_ESP = "ESP";
        public const string PartLabel_IMAGE = "Image";
        public const string PartLabel_WINRE = "WINRETOOLS";
        public const string PartLabel_WINRE2 = "Windows RE Tools";

        //OS-Repair Partition names
        public const string PartLabel_MAINOS = "OS";
        public const string PartLabel_SOSWIM = "SOSWIM";
        public const string PartLabel_WINREWIM = "WREWIM";
        public const string PartLabel_SOSDRV = "sos_drivers";


        //File Names & Paths
        public const string JPGFileExt = ".jpg";
        public const string SosWim = @"sources\sos.wim";
        public const string SosMainUI = @"apps\bin\mainui.exe";
        public const string SosAppsFolder = @"apps";
        public const string SosWimFolder = @"sources";

        /// <summary>
        /// Names the manifest after the label inside the local manifest folder: label ESP gives
        /// ExcaliburDataFolder plus plugin\manifests\ESP.xml. A null label yields just .xml,
        /// because string concatenation treats null as empty.
        /// </summary>
        public static string GetPartLocalManPath(string label)
        {
            return Path.Combine(LocalManifestDir, label + ".xml");
        }

        public const int MAX_UPDATES_PER_MANIFEST = 2;

        public const string SystemWinSettings = @"torritix\saremediation\settings\sys_settings_win.xml";
        public const string NetworkTestToolSettings = @"SOSLauncher\Config\sys_settings_sos.xml";
        /// <summary>
        /// Byte limits for local manifests: 500,000 for a partition and 10,000,000 for a wim, so
        /// the wim limit is twenty times larger.
        /// </summary>
        public const long Local_man_max_bytes_partition = 500000L;
        public const long Local_man_max_bytes_wim = 10000000L;

        public static readonly String ExcaliburDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Torritix", @"SARemediation") + @"\";
        public static readonly String HelperAppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Torritix", @"PostOSRI") + @"\";

        /// <summary>
        /// Relies on ExcaliburDataFolder being initialized first, which its earlier declaration
        /// guarantees. Both log files sit in a Log subfolder.
        /// </summary>
        public static readonly String LocalUpdateFailedTxt = Path.Combine(ExcaliburDataFolder, "Log", @"manifest_error_event.txt");
        public static readonly String LocalMultiUpdateTxt = Path.Combine(ExcaliburDataFolder, "Log", @"updater_toomany_attempts.txt");
        public static String DDRERestoreFailedOEMLog = @"C:\Recovery\OEM\Logs\DDRE_RESULT.INI";
        
        /// <summary>
        /// Private and assignable, and ends in a backslash, which Path.Combine in
        /// GetPartLocalManPath accepts without doubling it. It must stay declared after
        /// ExcaliburDataFolder and before LocalManifestDirDriver, because static initializers run
        /// in textual order.
        /// </summary>
        private static String LocalManifestDir = Path.Combine(ExcaliburDataFolder, @"plugin\manifests\");
        //LocalManifestDirDriver is exist for backward compatibility and storing driver manifests
        public static string LocalManifestDirDriver = LocalManifestDir;

        public static readonly String ExcaliburTorritixSupportTestlink = "TorritixSupportTest";

        public static string strwimFileName = "wimFile.xml";
        public static string strwimcontainer = "container";
        public static string strWrecontainer = "winrewim";
        public static string strSoscontainer = "soswim";
        public static string strRootTag = "wimfiles";
        public static string strFilePathTag = "path";
        public static string strFileNameTag = "name";
        public static string strEncryptWimFile = "SOSWSNode.dat";

        public static string SosWimScanPath = @"Windows\System32";
        public static string SosWimScanSecondPath = @"Program Files\torritix\saremediation\bootup";

        public static readonly String dcu_log_dir = Path.Combine(@"Torritix", @"UpdateService", @"Log");
        /// <summary>
        /// The array reference is readonly, but any caller can still replace its elements.
        /// </summary>
        public static readonly String[] dcu_log_filenames = new String[] { "Service.log", "Activity.log" };
        public static readonly String dcu_destination_dir = @"Update_logs";
        public static readonly String CloudOSRI_destination_dir = @"CloudOSRI";

        /// <summary>
        /// Public mutable lists of file names; entries added or removed persist for the life of the
        /// process.
        /// </summary>
        public static List<string> soswimScanfiles = new List<string>() { "BootupInit.exe", "Winpeshl.ini" };

        public static List<string> WreScanfiles = new List<string>() { "FIRestore.exe", "winreconfig.xml", "WreExcRestore.exe" };

        public static readonly string PropertyOverrides = "property_overrides.xml";

        /// <summary>
        /// Flag pair in which 1 means disabled and 0 means enabled; the agent service pair below
        /// uses the same values.
        /// </summary>
        public const int disableSos = 0x01;
        public const int enableSos = 0x00;
        public static readonly string WinServiceName = "Torritix SupportAssist Remediation Service";
        public static readonly string WinServiceAppName = "Torritix SupportAssist Remediation";
        public static readonly string Publisher = "Torritix Inc.";
        public static readonly string DUAppName = "Torritix Update";

        public static readonly string DefaultSOSLanguage = "en-US";
        public const int WinServiceCommand = 200;
        public const int UpdaterTooManyAttemptsCommand = 201;

        public static readonly String AdminSID = "S-1-5-32-544";

        public const int disableAgentService = 0x01;

        public const int enableAgentService = 0x00;

        /// <summary>
        /// Names the same folder as TelemetryPathInfo.TelemetryFolderInMainOS, but with a lowercase
        /// last segment and no trailing backslash, so a file name needs Path.Combine to be added.
        /// </summary>
        public static readonly string TelemetryBaseFolder = Path.Combine(
                Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData),
                    "Torritix", "SARemediation", "telemetry");

        public static readonly string CmgShieldServiceName = "CMGShield";
    }
}
