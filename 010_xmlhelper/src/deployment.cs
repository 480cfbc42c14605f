/*
 * Runs the deployment-description steps in both directions. Build writes deploy_config.xml through
 * DeployConfig, then the SOS actions under the sos folder, then the backend manifest copy,
 * stopping at the first failure. Parse reads the same pieces back and stores them in the
 * DUPluginParameters it is given.
 */
using System.Collections.Generic;
using utilities;
using Microsoft.Win32;
using xmlhelper.Win;

namespace xmlhelper
{
    /// <summary>
    /// Deployment.Build
    /// Deployment.Parse
    /// </summary>
    public class Deployment
    {
        /// <summary>
        /// Each step runs only if the one before it succeeded. The default estimates of 30, 37 and
        /// 32 seconds are written straight into deploy_config.xml.
        /// </summary>
        public static bool Build(string downloadBasePath, string sosRelativeBaseFolderDownload, string soswimRelativeBaseFolderDownload, string winrewimRelativeBaseFolderDownload, List<InstallerInfo> windowsInstallers, List<SOSCopyItem> sosCopies, List<DeleteNodeInfo> delNodes, List<RegistryChangeInfo> regChangeNodes, int SOSCopyEstimatedSeconds = 30, int SOSWimCopyEstimatedSeconds = 37, int WinReWimCopyEstimatedSeconds = 32, bool isPrevious = false)
        {
            bool isSuccessful = DeployConfig.Build(downloadBasePath, sosRelativeBaseFolderDownload, soswimRelativeBaseFolderDownload, winrewimRelativeBaseFolderDownload,
                windowsInstallers, SOSCopyEstimatedSeconds, SOSWimCopyEstimatedSeconds, WinReWimCopyEstimatedSeconds);

            // Joins the download path and the relative sos folder with the Windows separator, the
            // same form Parse rebuilds from the parsed sos_base_folder.
            string sosFullFolder = Utils.UnifyFileFullName(downloadBasePath + Utils.PATH_SEPARATOR_WINDOWS_STRING + sosRelativeBaseFolderDownload);
            if (isSuccessful)
            {
                isSuccessful = SOSAction.Build(sosFullFolder, sosCopies, delNodes, regChangeNodes);
                if (isSuccessful)
                {
                    isSuccessful = BackendManifestsCopy.Build(downloadBasePath, isPrevious);
                }
            }

            Utils.Log.Info("Deployment.Build isSuccessful:" + isSuccessful);
            return isSuccessful;
        }

        public static bool Parse(ref DUPluginParameters dupparas)
        {
            bool isSuccessful;

            string sos_folder;
            string soswim_base_folder;
            string winrewim_base_folder;
            List<InstallerInfo> windowsInstallers = null;
            List<SOSCopyItem> sosCopies = null;
            List<DeleteNodeInfo> delNodes = null;
            List<RegistryChangeInfo> regChangeNodes = null;
            Dictionary<PartitionType, List<BackendFileInfo>> backendFileDic = null;
            int SOSCopyEstimatedSeconds = 0;
            int SOSWimCopyEstimatedSeconds = 0;
            int WinReWimCopyEstimatedSeconds = 0;


            // Both branches below overwrite DeployConfig.Parse's result, so the return value
            // depends only on BackendManifestsCopy.Parse.
            isSuccessful = DeployConfig.Parse(dupparas.DownloadDir, out sos_folder, out soswim_base_folder, out winrewim_base_folder,
                out windowsInstallers, out SOSCopyEstimatedSeconds, out SOSWimCopyEstimatedSeconds, out WinReWimCopyEstimatedSeconds);
            // The out values are copied even on failure, so a missing deploy_config.xml leaves
            // dupparas with null folders and the defaults 8, 37 and 32.
            dupparas.Sos_base_folder = sos_folder;
            dupparas.Soswim_base_folder = soswim_base_folder;
            dupparas.Winre_base_folder = winrewim_base_folder;
            dupparas.WindowsInstallers = windowsInstallers;
            dupparas.SOSCopyEstimatedSeconds = SOSCopyEstimatedSeconds;
            dupparas.SoswimCopyEstimatedSeconds = SOSWimCopyEstimatedSeconds;
            dupparas.WinrewimCopyEstimatedSeconds = WinReWimCopyEstimatedSeconds;

            // SOS actions are read only when a non-blank sos folder was parsed; otherwise copies,
            // deletes and registry changes stay null. SOSAction.Parse's result is not checked.
            if (!string.IsNullOrWhiteSpace(dupparas.Sos_base_folder))
            {
                SOSAction.Parse(Utils.UnifyFileFullName(dupparas.DownloadDir + Utils.PATH_SEPARATOR_WINDOWS_STRING + dupparas.Sos_base_folder),
                    out sosCopies, out delNodes, out regChangeNodes);
                isSuccessful = true;
            }
            else
            {
                isSuccessful = true;
            }

            isSuccessful &= BackendManifestsCopy.Parse(dupparas.DownloadDir, out backendFileDic);
            // The manifest hash is computed whether or not the backend parse succeeded.
            BackendManifestsCopy.CalManifestHashString(dupparas.DownloadDir);

            Utils.Log.Info("Deployment.Parse isSuccessful:" + isSuccessful);
            // These lists are assigned after the log line, and any of them may be null.
            dupparas.Copies = sosCopies;
            dupparas.DelNodes = delNodes;
            dupparas.RegistryChanges = regChangeNodes;
            dupparas.PartitionFiles = backendFileDic;

            return isSuccessful;
        }
    }
}
