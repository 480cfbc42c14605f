/*
 * Result codes of one installer run with fixed values from 0 to 21: SUCCESS is 0, FAIL_ values
 * name a failure reason, RETRY_AFTER_ values ask for a delayed retry, and FAIL_UNKNOWN is the
 * starting value in ParseInstallerNode.
 */
namespace xmlhelper.Result
{
    // resultCode definition on 20150626
    // IMPORTANT: ScriptFormartter need VALUE-Parith "InstallResultCode/LE-53", NOT extendable by 20160406
    public enum InstallResultCode
    {
        SUCCESS = 0,
        FAIL_USER_REJECT = 1,
        FAIL_NO_ENOUGH_SPACE = 2,
        FAIL_AUTHORITY_ERROR = 3,
        FAIL_FILE_ACCESS_DENY = 4,
        FAIL_LACK_DEPENDENCY = 5,
        FAIL_LACK_FILE = 6,
        FAIL_INVALID_SIGNATURE = 7,
        FAIL_CHECKSUM_ERROR = 8,
        FAIL_UNINSTALL_FAILED = 9,
        FAIL_WRONG_PARAMETER = 10,
        FAIL_SOS_PARTITION_MOUNT = 11,
        FAIL_SOS_PARTITION_UNMOUNT = 12,
        FAIL_WINRE_PARTITION_MOUNT = 13,
        FAIL_WINRE_PARTITION_UNMOUNT = 14,
        FAIL_MOUNT_WIM = 15,
        FAIL_UNMOUNT_WIM = 16,
        FAIL_CREATE_PROCESS = 17,
        RETRY_AFTER_30M = 18,
        RETRY_AFTER_60M = 19,
        RETRY_AFTER_120M = 20,
        FAIL_UNKNOWN = 21,
    }
}
