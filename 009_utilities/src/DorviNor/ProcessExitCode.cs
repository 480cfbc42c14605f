using System;
using System.Linq;

namespace DorviNor{
    /// <summary>
    /// Constants for process exit code.
    /// Class is modified from SDT CE team to adapt mini-boot logic.
    /// 
    /// 2012/07/19 Common exit code is changed for supporting common service code across models.
    /// Updated the logic for PARAM_COUNT_ERROR.
    /// This covers the case when # of params are less or more than 
    /// expected.
    /// </summary>
    public static class ProcessExitCode
    {
        /// <summary>
        /// If process succeeded, it returns 0
        /// </summary>
        public const int SUCCESS = 0;
        /// <summary>
        /// If process fails, the process would return -1. If there is more information to 
        /// provide with this exit code, SDT CE team would appreciate if it would be communicated
        /// at the end of the Diag.log
        /// </summary>
        public const int UNKNOWN_FAIL = -1;
        /// <summary>
        /// Process not called. 
        /// Print "Option_3_" + ExitCode, where ExitCode is the same as below.
        /// </summary>
        public const int NOT_CALLED = -123000;
        /// <summary>
        /// Non-root process or child process could not be created.
        /// </summary>
        public const int CREATION_FAILED = -123001;
        /// <summary>
        /// Not allowed to execute more than 1 process at a time.
        /// </summary>
        public const int ONLY_ALLOW_1_PROCESS_MEANTIME = -123002;
        /// <summary>
        /// Environment variable is missing.
        /// </summary>
        public const int ENVVAR_NOT_EXIST = -123003;
        /// <summary>
        /// Mandatory file is not found.
        /// </summary>
        public const int FILE_NOT_EXIST = -123004;
        /// <summary>
        /// Mandatory folder or directory is not found.
        /// </summary>
        public const int FOLDER_NOT_EXIST = -123005;
        /// <summary>
        /// Array index does not correspond with parameter box item in the UI.
        /// </summary>
        public const int INDEX_ERROR = -123006;
        /// <summary>
        /// Command-line parameters are less than expected
        /// Command-line parameters are more than expected
        /// </summary>
        public const int PARAM_COUNT_ERROR = -123007;
    }
}
