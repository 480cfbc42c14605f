/*
 * Holds string constants used as setting names and tokens: most are dotted lowercase keys, four
 * are bracketed tokens and seven are bare words. Nothing in this file reads them, and as const
 * fields their values are copied into each caller at compile time, so changing one means
 * rebuilding every project that uses it.
 */
namespace utilities
{
    public class SysSettingsConstants
    {
        /// <summary>
        /// The constant names mix several casing styles, so search by value as well as by name when
        /// looking for uses.
        /// </summary>
        public const string CLOUDSOSURL_TAG = "cloudsos.url";

        public const string WIMHEALTHCHECK_INTERVAL_TAG = "wimhealthcheck.interval";
        public const string UPDATESILENTMODE_TAG = "updater.hidden";
        /// <summary>
        /// Ends in ".enabled", while HARDWAREDIAGS_STAT_TAG below is a separate key ending in
        /// ".disabled"; the two strings are distinct keys, not one key read two ways.
        /// </summary>
        public const string HardwareDiagsStat_Tag = "feature.hardwarediags.enabled";
        /// <summary>
        /// Likewise paired with OSREPAIR_WINDOWHEALTH_STAT_TAG, which differs only in its final
        /// segment.
        /// </summary>
        public const string RepairWindowHealthStat_Tag = "feature.repair.windowhealth.enabled";

        public const string SOSDisableTag = "sos.disabled";
        public const string TelemetryDisableTag = "telemetry.disabled";
        public const string BiosConnectDisableTag = "biosconnect.disabled";
        public const string AgentServiceDisableTag = "agentservice.disabled";
        public const string HostSilentUpdateName = "plugin.host.issilent";
        public const string AGENT_MAX_HEAP_SIZE = "agent.maxheapsize";

        /// <summary>
        /// These six share the "feature.&lt;name&gt;.disabled" shape, and the groups below add one
        /// more dotted segment before ".disabled".
        /// </summary>
        public const string HARDWAREDIAGS_STAT_TAG = "feature.hardwarediags.disabled";
        public const string OSREPAIR_STAT_TAG = "feature.osrepair.disabled";
        public const string BACKUP_STAT_TAG = "feature.backup.disabled";
        public const string IMAGERESTORE_STAT_TAG = "feature.imagerestore.disabled";
        public const string CLOUDOSRI_STAT_TAG = "feature.cloudosri.disabled";
        public const string TELEMETRY_STAT_TAG = "feature.telemetry.disabled";

        public const string HARDWAREDIAGS_BATTERY_STAT_TAG = "feature.hardwarediags.battery.disabled";
        public const string HARDWAREDIAGS_CABLE_STAT_TAG = "feature.hardwarediags.cable.disabled";
        public const string HARDWAREDIAGS_FAN_STAT_TAG = "feature.hardwarediags.fan.disabled";
        public const string HARDWAREDIAGS_HARDDISK_STAT_TAG = "feature.hardwarediags.harddisk.disabled";
        public const string HARDWAREDIAGS_MEMORY_STAT_TAG = "feature.hardwarediags.memory.disabled";

        public const string OSREPAIR_PARTITIONTABLE_STAT_TAG = "feature.repair.partiontable.disabled";
        public const string OSREPAIR_BOOTFILES_STAT_TAG = "feature.repair.bootfiles.disabled";
        public const string OSREPAIR_WINDOWHEALTH_STAT_TAG = "feature.repair.windowhealth.disabled";

        public const string BACKUSB_STAT_TAG = "feature.backup.usbmedia.disabled";
        public const string BACKUPSD_STAT_TAG = "feature.backup.sdmedia.disabled";

        public const string KEY_SOS_WATCHDOG_DISABLED = "sos.watchdog.disabled";

        /// <summary>
        /// Path and argument keys come in pairs that differ only in their last segment.
        /// </summary>
        public const string KEY_SOS_CUSTOM_LAUNCHER_PATH = "sos.custom.launcher.path";
        public const string KEY_SOS_CUSTOM_LAUNCHER_ARGS = "sos.custom.launcher.args";
        public const string KEY_SOS_HOME_LAUNCHER_PATH   = "sos.home.launcher.path";
        public const string KEY_SOS_HOME_LAUNCHER_ARGS   = "sos.home.launcher.args";

        public const string SOS_LOGIN_ENABLED = "sos.login.enabled";

        public const string SOS_MIN_VERSION = "sos.minversion";

        /// <summary>
        /// Bracketed tokens rather than dotted keys; the brackets are part of each value, so any
        /// match against them must include them.
        /// </summary>
        public const string CUSTOM_LAUNCHER_PATTERN_MAINOS = "[mainos]";
        public const string CUSTOM_LAUNCHER_PATTERN_DSP = "[dsp]";
        public const string CUSTOM_LAUNCHER_PATTERN_ESP = "[esp]";
        public const string CUSTOM_LAUNCHER_PATTERN_EXTERNAL = "[external]";

        public const string OSRI_SOURCE_TYPE = "feature.osri.contentsource.type";

        public const string OSRI_SOURCE_ROOT = "feature.osri.contentsource.root";

        public const string OSRI_STAGING_VER = "feature.osri.staging.ver";

        public const string COSRI_EXCLUDE_LANG = "cosri.locales.excluded";

        public const string SOS_STARTUP_NOTICE = "feature.startup.notification.enabled";

        public const string AUTOSTARTAPP_ENABLED = "sos.launcher.autostartapp.enabled";
        public const string AUTOSTARTAPP_NAME = "sos.launcher.autostartapp.name";
        public const string AUTOSTARTAPP_ARGS = "sos.launcher.autostartapp.args";

        /// <summary>
        /// Bare lowercase words with no dots, unlike the keys above.
        /// </summary>
        public const string AUTOSTARTAPP_HWDIAGS = "hwdiags";
        public const string AUTOSTARTAPP_REPAIR = "repair";
        public const string AUTOSTARTAPP_BACKUP = "backup";
        public const string AUTOSTARTAPP_NETWORKSETUP = "networksetup";
        public const string AUTOSTARTAPP_ARGS_WIRED = "wired";

        public const string AUTOSTARTAPP_FIR = "fir";
        public const string AUTOSTARTAPP_CIR = "cir";

    }
}
