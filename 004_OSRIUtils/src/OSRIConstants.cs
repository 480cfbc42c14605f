/*
 * Holds shared constants and enums for the recovery tooling: string codes, disk and partition
 * names, status values and one parameter bundle. Several of them are matched by their text rather
 * than their numeric value. PartitionManifestParser compares SchemaCondition and SchemaMode member
 * names with XML attributes, and keys its GUID table by SchemaPartitionType names, so renaming one
 * of those members changes what the parser picks up.
 */
using OSRIUtils;

namespace OSRIUtils
{
    /// <summary>
    /// Modes are passed around as the digit strings "0", "1" and "2", not as enum values, so
    /// comparisons against them are plain string comparisons.
    /// </summary>
    public struct AuditInstallerModeNames
    {
        public const string INSTALLATION = "0";
        public const string CLEAN_UP = "1";
        public const string LOG_CSUP = "2";
    }

    public enum AuditInstllationStatus
    {
        Failed,
        Succeed,
        Unstarted
    }
    
	/// <summary>
	/// Members before DownloadImageCanceled take the values 0 to 11. The download group restarts at
	/// 50, so DownloadImageLocaleExcluded is 51 and DownloadImageUnknownError is 65. Appending to
	/// the first group leaves the second group's values untouched, but inserting a member inside
	/// the second group shifts every later value.
	/// </summary>
	public enum CloudOSRIMsgTag
    {
        EmptyMessage,
        FormatDisk,
        PartitionNoDisk,
        PartitionSchemaError,
        PartitionRecreatingError,
        ImageRestoreFailed,
        ApplyImage,
        InjectDrivers,
        CreateLocalSOS,
        PreImageRestoreFailed,
        CheckUSBStick,
        SOSIncompatible,
        DownloadImageCanceled = 50,
        DownloadImageLocaleExcluded,
        DownloadImageTimeOut,
        DownloadImageNeedRetart,
        DownloadImageNoConnectionToServer,
        DownloadImageInsufficientDiskSpace,
        DownloadImageContentCorrupted,
        DownloadImageSecureTokenExpired,
        DownloadImageFileNotFind,
        DownloadImageManifestFailed,
        DownloadImageFileAuthFailed,
        DownloadImageNoUSBLaunch,
        DownloadNotSupportExcalibur,
        DownloadParseURLFailed,
        DownloadParseDataFailed,
        DownloadImageUnknownError
    }

    /// <summary>
    /// Carries the drive and partition path strings for one restore. WinreBuilder concatenates
    /// csOsPartition directly with "Windows\System32\reagentc.exe", so that value has to end with a
    /// separator, for example "C:\".
    /// </summary>
    public struct CloudOSRIPar
    {
        public string csUSBBootDrive;
        public string csUSBDrive;
        public string csImageDrive;
        public string csImageFile;
        public int csImageIndex;
        public string csOsPartition;
        public string csEspPartition;
        public string csWinrePartition;
        public string csDsPartition;
    }

    /// <summary>
    /// WinreBuilder.Build accepts only USB_STICK, LOCAL_DOWNLOAD and LOCAL_DOWNLOADED.
    /// OSRITypeChecker only ever returns UNKNOWN, LOCAL_DENIED, LOCAL_LEGACY or USB_STICK.
    /// </summary>
    public enum CloudOSRIType
    {
        UNKNOWN            = 0,
        LOCAL_DENIED       = 1,
        LOCAL_LEGACY       = 2,
        LOCAL_DOWNLOAD     = 3,
        LOCAL_DOWNLOADED   = 4,
        USB_STICK          = 5,
    }

    public enum DownloadGroupType
    {
        None,
        os,
        drivers,
        apps,
        swbs,
        config,
        manifest,
        winre,
        Unknown
    }

    public struct FileSystemConst
    {
        public const string EX_FAT = "EXFAT";
        public const string FAT = "FAT";
        public const string FAT32 = "FAT32";
        public const string NTFS = "NTFS";
        public const string RAW = "RAW";
        public const string REFS = "REFS";
    }

    public struct HelperInstallerConsts
    {
        public const string HELPER_INSTALLER_USB_PATH = "apps\\bin\\osri\\HelperTool.msi";
    }

    public enum OSRIDiskDataType
    {
        Other,
        Windows10
    }

    public delegate void OSRIPartitioningEventHandler(object sender, OSRIPartitioningEventArgs e);

    public enum OSRIPartitioningStatus
    {
        Creating,
        Deleting,
        Downloading,
        Praparing,
        Translating
    }

    public struct PartitionKindNames
    {
        public const string EXPAND = "EXPAND";
        public const string CALCULATE = "CALCULATE";
        public const string SHRINK = "SHRINK";
    }

    /// <summary>
    /// Values rise in steps of five, from PREPARING at 7 up to CREATING at 27.
    /// </summary>
    public struct PartitionRecreatingProgress
    {
        public const int PREPARING = 7;
        public const int DOWNLOADING = 12;
        public const int TRANSLATING = 17;
        public const int DELETING = 22;
        public const int CREATING = 27;
    }

    public struct PartitionTypeNames
    {
        public const string SYSTEM = "SYSTEM";
        public const string RESERVED = "RESERVED";
        public const string PRIMARY = "PRIMARY";
        public const string RECOVERY = "RECOVERY";
    }

    public enum SchemaCondition
    {
        None,
        WIN10S,
        APJ
    }

    public enum SchemaKind
    {
        None,
        Calculate,
        Expand,
        Shrink
    }

    public enum SchemaMode
    {
        None,
        Normal,
        IRST
    }

    /// <summary>
    /// These names also act as partition labels: PartitionManifestParser matches a partition's
    /// label against them, case-sensitively, to fill in a missing GUID.
    /// </summary>
    public enum SchemaPartitionType
    {
        ESP,
        MSR,
        OS,
        DATA,
        WINRETOOLS,
        Image,
        DELLSUPPORT
    }
}
