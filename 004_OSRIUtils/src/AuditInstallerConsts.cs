/*
 * Holds the fixed relative paths, command-line templates, file suffixes and display titles that
 * the audit installation code joins into installer commands. Callers join the relative paths to a
 * drive root. The suffixes are compared against lowercased file extensions, so they must stay
 * lowercase.
 */
using System;
using System.Collections.Generic;

namespace OSRIUtils
{
    public struct AuditInstallerConsts
    {
        public const string INSTALLER_DIR = @"torritix\apps";
        public const string DRIVERS_DIR = @"torritix\drivers";
        public const string INSTALLER_DOWNLOAD_DIR = @"osri\manifest";
 
        /// <summary>
        /// Callers also swap the zip file name in this path for HelperTool.msi to find that
        /// installer next to it.
        /// </summary>
        public const string AUDIT_INSTALLER_PATH = @"apps\bin\osri\AuditInstaller.zip";
        public const string AUDIT_INSTALLER_SUB_FOLDER = @"torritix\audit\AuditInstaller";
        public const string INSTALLATION_LOG_PATH = @"torritix\apps\logs";

        public const string MSIEXEC_NAME =  @"msiexec.exe";
        /// <summary>
        /// {0} takes the installer path and {1} the log path. msiexec installs with /i, or applies
        /// a patch with /p, runs with no UI and logs errors to {1}.
        /// </summary>
        public const string MSIEXEC_PARAMETERS = @"/i {0} /QN /Le {1}";
        public const string MSPEXEC_PARAMETERS = @"/p {0} /QN /Le {1}";
        public const string EXE_PARAMETERS = "/quiet /s /norestart";

        public const string AUDIT_INSTALLER_PROCESS_NAME = @"AuditInstaller.exe";
        public const string UNATTEND_XML_PATH = @"Windows\panther\Unattend.xml";
        /// <summary>
        /// The built RunSynchronous command list is written at this node, in the auditUser pass.
        /// </summary>
        public const string RUN_SYNCHRONOUS_XPATH = "//settings[@pass='auditUser']/component[@name='Microsoft-Windows-Deployment']/RunSynchronous";
        public const string RUN_OOBE_SETTING_INTERNATIONAL_CORE_XPATH = "//settings[@pass='oobeSystem']/component[@name='Microsoft-Windows-International-Core']";

        public const string FIRST_APP_DIR = @"Windows\panther\audit_control";
        public const string FIRST_APP_NAME = @"LaunchAudit.exe";
        public const string AFTERIMAGE_APP_NAME = @"AfterImage.exe";
        /// <summary>
        /// The leading space lets this be appended straight after an executable path, and the same
        /// holds for DUP_EXE_INSTALLER_PARAM.
        /// </summary>
        public const string EXE_INSTALLER_PARAM = " /quiet /s /norestart /install";

        public const string INSTALLER_APPS_PATH_UDISK = @"osri\apps";
        public const string INSTALLER_DRIVER_PATH_UDISK = @"osri\drivers";

        public const string MAINOS_APPS_INSTALLER_DIR = @"apps\bin\osri\mainos";
        public const string DUP_INSTALLER_DIR = @"torritix\apps\dup";
        public const string SA_INSTALLER_DIR = @"torritix\apps\sa";
        public const string DUP_EXE_INSTALLER_PARAM = " /factoryinstall /s";

        public const string EXE_SUFFIX = ".exe";
        public const string MSI_SUFFIX = ".msi";
        public const string MSP_SUFFIX = ".msp";
        public const string ZIP_SUFFIX = ".zip";

        /// <summary>
        /// A longer title is cut to 75 characters plus ELLIPSIS, giving 78.
        /// </summary>
        public const int MAX_APP_TITLE_LENGTH = 75;
        public const string ELLIPSIS = "...";
        /// <summary>
        /// Keys are file names without extension and match case-insensitively.
        /// </summary>
        public static Dictionary<string, string> APPS_INSTALLER_Description_Dicts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { 
            { "AfterImage", "Torritix Image Customization"}, 
            { "TorritixSupportAssistRemediationServiceInstaller", "Torritix SupportAssist Remediation"}, 
            { "PrisaRixSupportAssistPlugin", "Torritix Update SupportAssist Plugin"}, 
            { "HelperTool", "SupportAssist Recovery Assistant"}};
    }
}
