/*
 * Outcome of one installer run: result code, restart flag, program, log path and optional failure
 * and warning texts. It is set only through its constructor, since every setter is private.
 */
namespace xmlhelper.Result
{
    public class InstallResultInfo
    {
        public InstallResultCode ResultCode { get; private set; }
        public bool ShouldRestartSystem { get; private set; }

        // 子安装器信息
        public utilities.ProgramInfo ProgInfo { get; private set; }

        public string LogFullPath { get; private set; }

        public string Fail_reason { get; private set; }
        public string Warning_message { get; private set; }

        /// <summary>
        /// fail_reason and warning_message default to null; ParseInstallerNode passes empty strings
        /// when those elements are present but empty.
        /// </summary>
        public InstallResultInfo(InstallResultCode resultCode, bool shouldRestartSystem, utilities.ProgramInfo progInfo, string logFullPath, string fail_reason = null, string warning_message = null)
        {
            ResultCode          = resultCode;
            ShouldRestartSystem = shouldRestartSystem;
            ProgInfo            = progInfo;
            LogFullPath         = logFullPath;

            Fail_reason = fail_reason;
            Warning_message = warning_message;
        }

    }
}
