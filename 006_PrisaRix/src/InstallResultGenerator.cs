/*
 * Collects the outcome of an install through setter calls and writes it out on dump. Dump wraps
 * the values in an InstallResultInfo and hands them to InstallResultWrapper.Build. Each setter
 * overwrites the previous value, so the last call before dump wins, and a field that was never set
 * keeps its default.
 */
using xmlhelper.Result;
using utilities;
using System.IO;

namespace PrisaRix
{
    internal class InstallResultGenerator
    {
        private InstallResultCode ResultCode;
        private bool ShouldRestartSystem;
        private ProgramInfo ProgInfo;
        private string LogFullPath;
        private string Fail_reason;
        private string Warning_message;

        public void add_returncode(InstallResultCode msg) { ResultCode = msg; }
        public void add_need_restart(bool msg) { ShouldRestartSystem = msg; }

        public void add_warning_message(string msg) { Warning_message = msg; }
        public void add_fail_reason(string msg) { Fail_reason = msg; }

        public void add_log_full_path(string msg) { LogFullPath = msg; }
        public void add_program_info(string name, string version, string publisher)
        { ProgInfo = new ProgramInfo(name, version, publisher); }

        public void dump(string path)
        {
            // A null or empty path skips writing entirely. Only the directory part reaches Build:
            // for "C:\out\result.xml" the folder "C:\out" is passed and the file name is dropped.
            if (path == null || path == string.Empty) return;

            string targetFolder = Path.GetDirectoryName(path);
            (new InstallResultWrapper()).Build(
                targetFolder,
                new InstallResultInfo( ResultCode
                        , ShouldRestartSystem
                        , ProgInfo
                        , LogFullPath
                        , Fail_reason
                        , Warning_message ));
        }
    } // class InstallResultGenerator
} // namespace PrisaRix
