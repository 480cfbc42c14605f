// Stand-in for the outside NativeWrapper.MSIErrCode: the Windows Installer exit codes that callers map.
namespace NativeWrapper
{
    public enum MSIErrCode
    {
        ERROR_SUCCESS = 0,
        ERROR_INSTALL_USEREXIT = 1602,
        ERROR_PRODUCT_VERSION = 1638,
        ERROR_SUCCESS_REBOOT_INITIATED = 1641,
        ERROR_SUCCESS_REBOOT_REQUIRED = 3010,
    }
}
