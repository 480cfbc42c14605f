/*
 * Runs a deployment after an update download. The constructor parses the command line into a root
 * path and silent/no-UI flags and roots an XMLWrapper at that path, which supplies deployment
 * information and writes results. ExecuteDeploy checks power, creates the progress window and
 * starts DeployTaskFunc on a worker thread. The worker deletes registry values and ESP nodes,
 * updates the SOS and WinRE WIM images, runs the SOS install entries, then launches each Windows
 * installer. Each stage adds an InstallResultInfo to one list, written once by BuildDeployResult,
 * and concatenates failure codes into a string saved as telemetry. Time estimates drive the
 * progress window, and DISM callbacks update its label.
 */
using Microsoft.Dism;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using utilities;
using xmlhelper;
using static xmlhelper.Common;
using static xmlhelper.Local;
using xmlhelper.Result;
using xmlhelper.Win;
using PrisaRix;

namespace Deployer
{
    internal class Deploy
    {
        /// <summary>
        /// Prefix of the temporary folder created under the system temp path, where the WIM and SOS
        /// installers write install_result.xml.
        /// </summary>
        private const string DUPlugin_Temporary_Folder_Prefix = "ExcalDUPlugin";

        /// <summary>
        /// "-s" sets both silent and no-UI mode, while "-m" sets no-UI only; both are matched
        /// case-insensitively.
        /// </summary>
        private const string Silent_Mode_Param = "-s";
        private const string Minor_Mode_Param = "-m";
        /// <summary>
        /// Copy rate in bytes per second used by ComputeWimDeployerTime: 10 MiB is 10,485,760
        /// bytes, so a 25 MiB folder gives 25/10 = 2 by integer division, plus 1, which is 3
        /// seconds.
        /// </summary>
        private const long FileCopySpeed = 10 * 1024 * 1024;

        // Windows Msi installer
        private const string Windows_MSI_Executor = "msiexec.exe";
        /// <summary>
        /// Compared against the lowercased TargetPath in isInstallerMSI, so "Setup.MSI" also counts
        /// as an MSI package.
        /// </summary>
        private const string Windows_MSI_Installer_postfix = ".msi";
        /// <summary>
        /// Appended right after the package path, with the log path appended right after it. The
        /// leading and trailing spaces keep the tokens apart, and the log path becomes the argument
        /// of /Log, e.g. "/i C:\dl\a.msi /quiet /norestart /Log &lt;logfile&gt;".
        /// </summary>
        private const string Windows_Installer_Args = " /quiet /norestart /Log ";

        /// <summary>
        /// Label suffix made of the step number, the number of WIM actions and a percentage, e.g. "
        /// 2/2 (33%)".
        /// </summary>
        private const string UpdatingWIMLabelFormat = " {0}/{1} ({2}%)";
        /// <summary>
        /// The SOS image is numbered as step 1 because it is counted first whenever it is updated.
        /// </summary>
        private const int WIMUPDATESOSSTEP = 1;

        /// <summary>
        /// Denominator for the label percentage: the callback count is multiplied by 100 and
        /// divided by 300, so the 150th callback shows 50% and the 300th shows 100%.
        /// </summary>
        private const int WIMUPDATETOTALPERCENTAGE = 300;

        /// <summary>
        /// Publisher shared by both ProgramInfo records; it is also a folder name in the plug-in
        /// log path.
        /// </summary>
        private const string SOS_Installer_Publisher = "Torritix";
        /// <summary>
        /// Resource strings are read once, when the class is first used, and then shown in the
        /// progress window and stored in result records.
        /// </summary>
        private static string SOS_Installer_DisplayName = Deployer.Resx.Resources.SOS_Installer_DisplayName;
        private static string WIM_Installer_DisplayName = Deployer.Resx.Resources.WIM_Installer_DisplayName;
        /// <summary>
        /// Program identity used for results about parse failures, signature mismatches, user
        /// cancellation and failures of the SOS install entries.
        /// </summary>
        private readonly ProgramInfo SOS_Installer_ProgramInfo = new ProgramInfo(SOS_Installer_DisplayName, null, SOS_Installer_Publisher);
        /// <summary>
        /// Program identity used for the WIM update result when its install_result.xml cannot be
        /// parsed.
        /// </summary>
        private readonly ProgramInfo WIM_Installer_ProgramInfo = new ProgramInfo(WIM_Installer_DisplayName, null, SOS_Installer_Publisher);

        /// <summary>
        /// Stored as the message whenever ParseInstallResult fails after an installer has run.
        /// </summary>
        private const string LACK_INSTALL_RESULT_FILE = "Can't find install_result.xml";
        private const string ERROR_MSG_PARSE_INFO_FAILED = "Failed to parse deployment information!";
        private const string ERROR_MSG_WIN_FILES_SIGNATURE_ERROR = "Windows files' signatures not matched!";
        private const string SAOS_logs_module = "SAOS_logs";

        /// <summary>
        /// Created in the constructor from the root path; every read of deployment information and
        /// every result write goes through it.
        /// </summary>
        private XMLWrapper _xmlWrapper;
        private string _downloadRootPath;
        private bool _isSilentMode;
        private bool _isNoUIMode;
        /// <summary>
        /// Number of WIM images (0, 1 or 2) updated in this run; it is shown as the denominator in
        /// the progress label.
        /// </summary>
        private int TotalWimUpdateActNum;
        /// <summary>
        /// Counts DISM progress callbacks for the WinRE image; it is reset to 0 before
        /// StartWimUpdate when that image is included.
        /// </summary>
        private int CurrentWreWimUpdateProgress;
        /// <summary>
        /// Counts DISM progress callbacks for the SOS image; it is reset to 0 before StartWimUpdate
        /// when that image is included.
        /// </summary>
        private int CurrentSosWimUpdateProgress;
        /// <summary>
        /// Set by ExecuteDeploy before the worker starts; the worker uses the same object through
        /// its thread parameter, while the DISM callbacks use this field.
        /// </summary>
        private UpdatingWindow progressIndicatorWindow;
        /// <summary>
        /// Set to 2 when the SOS image is also updated, otherwise 1, so the WinRE label reads "2/2"
        /// or "1/1".
        /// </summary>
        private int WreWimUpdateStep;
        /// <summary>
        /// Directory under the common application data folder where the log of each MSI or Windows
        /// installer run is written.
        /// </summary>
        private string plugInLogPath;

        //argv[1] is the updating root path, argv[2] is -s, for silent mode
        public Deploy(string[] args)
        {
            // The flags are kept in locals and copied to fields only after every argument check
            // has passed.
            bool silentMode = false;
            bool isNoUIMode = false;
            // Just log once the command args in case the process can't exit normally
            plugInLogPath = Path.Combine(//CSIDL_COMMON_APPDATA directory.
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                SOS_Installer_Publisher, "SARemediation", "log",
                "plugin");
            Utils.Log.Info("Command args:" + args);
            Utils.Log.FatalIf(args != null, "Deploy() args can't be null!");

            string rootPath = null;
            // args[0] is skipped, so 2 or 3 entries mean one or two real parameters; e.g. {exe,
            // "C:\dl", "-s"} passes, while {exe} or four entries throw.
            if (1 < args.Length && 3 >= args.Length)
            {
                // Each argument after the first is either a mode flag or the single root path, in
                // any order.
                for (int i = 1; i < args.Length; i++)
                {
                    if (Silent_Mode_Param.Equals(args[i], StringComparison.OrdinalIgnoreCase))
                    {
                        // A repeated -s throws instead of being ignored.
                        if (silentMode)
                        {
                            Utils.Log.Error("More than 1 silent mode parameters were found!\n\nCommandline:\n" + string.Join(" ", args));
                            throw new WrongParameterException("More than 1 silent mode parameters were found!\n\nCommandline:\n" + string.Join(" ", args));
                        }
                        // Silent mode also means no UI; both flags are stored below.
                        silentMode = true;
                        isNoUIMode = true;
                    }
                    else if (Minor_Mode_Param.Equals(args[i], StringComparison.OrdinalIgnoreCase))
                    {
                        // "-m" writes the field directly; the later OR with the -s result leaves
                        // no-UI mode on if either flag was given.
                        _isNoUIMode = true;
                    }
                    else
                    {
                        // Any argument that is not a flag is taken as the root path, so a second
                        // such argument throws.
                        if (rootPath != null)
                        {
                            Utils.Log.Error("More than 1 rootPaths were found!\n\nCommandline:\n" + string.Join(" ", args));
                            throw new WrongParameterException("More than 1 rootPaths were found!\n\nCommandline:\n" + string.Join(" ", args));
                        }
                        rootPath = args[i];
                    }
                }
            }
            else
            {
                Utils.Log.Error("Illegal number of parameters. Only 1 or 2 parameters are allowed!\n\nCommandline:\n" + string.Join(" ", args));
                throw new WrongParameterException("Illegal number of parameters. Only 1 or 2 parameters are allowed!\n\nCommandline:\n" + string.Join(" ", args));
            }

            Utils.Log.FatalIf(silentMode == isNoUIMode, null);

            // Adds a trailing separator because installer paths are built later by plain string
            // concatenation with TargetPath: "C:\dl" becomes "C:\dl\", and "C:\dl\" + "pkg\a.msi"
            // forms a valid path.
            if (rootPath != null && !rootPath.EndsWith(Utils.PATH_SEPARATOR_WINDOWS_STRING))
            {
                rootPath += Utils.PATH_SEPARATOR_WINDOWS_STRING;
            }

            // The path must exist only when a UI is shown; with -s it is not checked, and it stays
            // null when no path was given.
            if (!isNoUIMode && !Directory.Exists(rootPath))
            {
                Utils.Log.Error("Illegal Root path. Root path must exist if not in silent mode!\n\nCommandline:\n" + string.Join(" ", args));
                throw new WrongParameterException("Illegal Root path. Root path must exist if not in silent mode!\n\nCommandline:\n" + string.Join(" ", args));
            }

            _downloadRootPath = rootPath;
            // Only -s sets silent mode; "-m" alone leaves it false.
            _isSilentMode = isNoUIMode;
            _isNoUIMode |= isNoUIMode;

            _xmlWrapper = new XMLWrapper(rootPath);

            //Clean the InstallResult folder
            _xmlWrapper.CleanDeployerResult();
        }

        public bool IsSilentMode()
        {
            return _isSilentMode;
        }
        public bool IsNoUIMode()
        {
            return _isNoUIMode;
        }

        /// <summary>
        /// Writes one FAIL_USER_REJECT result for the SOS program with an empty retry code;
        /// ExecuteDeploy calls it when installation is declined.
        /// </summary>
        public void OnCancel()
        {
            Utils.Log.Info("Deployer.OnCancel()");

            List<InstallResultInfo> resultsToTorritix = new List<InstallResultInfo>(
                new InstallResultInfo[]{
		            new InstallResultInfo( InstallResultCode.FAIL_USER_REJECT , false,
			            SOS_Installer_ProgramInfo, null, null, null)
                });

            _xmlWrapper.BuildDeployResult(resultsToTorritix, "");
        }

        /// <summary>
        /// Writes a result that has no install records and carries only the given retry code; it
        /// returns what BuildDeployResult returns.
        /// </summary>
        public bool CreateRetryUpdateConfigResult(string strRetryCode)
        {
            return _xmlWrapper.BuildDeployResult(null, strRetryCode);
        }

        private void SaveTelemetryInfo(String errCode)
        {
            // BackendManifestsCopy supplies the hash of the current manifests and the build name
            // that are saved with the error codes.
            Utils.Log.Debug("SaveTelemtryInfo enter:" + BackendManifestsCopy.HashString);
            try
            {
                String last_update_signature = UpdaterUtils.GetLastUpdateSignature();
                // The retry flag is true when the last saved update signature equals the current
                // manifest hash, meaning the same update is being deployed again.
                bool b_retry = (last_update_signature != null && string.Equals(last_update_signature, BackendManifestsCopy.HashString));
                UpdaterUtils.SaveUpdateInfo(errCode, b_retry, BackendManifestsCopy.HashString, BackendManifestsCopy.VerBuildName);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so a telemetry failure never changes the
                // deployment outcome.
                Utils.Log.Error("Deployer.SaveTelemetryInfo error: " + ex);
            }
        }
        /// <summary>
        /// Reports the sum of the three WIM times from the deployment information plus each Windows
        /// installer's estimate; e.g. 20 + 60 + 40 with installers of 120 and 90 gives 330.
        /// Folder-size estimates are not included here.
        /// </summary>
        public bool GetWholeDeploymentTimeSeconds(out int totalSeconds)
        {
            bool ret = true;

            List<InstallerInfo> windowsInstallers;
            List<BackendFileInfo> windowsFiles;
            PrisaRix.sosinstaller.InstallEntry[] install_entries;
            PrisaRix.sosinstaller.InstallEntry[] soswiminstall_entries;
            PrisaRix.sosinstaller.InstallEntry[] winrewim_install_entries;
            List<DeleteNodeInfo> delNodes = null;
            List<RegistryChangeInfo> registryChanges = null;
            int whole_soswim_del_exec = 0;
            int whole_soswim_install_exec = 0;
            int whole_winrewim_update_exec = 0;
            string strToMount_wim_root = null;
            string strToMount_wim_root_winre = null;
            Dictionary<PartitionType, List<BackendFileInfo>> group_files;

            ret = _xmlWrapper.GetDeployInfo(out windowsInstallers,
                out windowsFiles, out install_entries, out soswiminstall_entries, out winrewim_install_entries, out group_files,
                out delNodes, out registryChanges,
                out strToMount_wim_root, out strToMount_wim_root_winre,
                out whole_soswim_del_exec, out whole_soswim_install_exec, out whole_winrewim_update_exec);

            // Summed even when GetDeployInfo fails, using whatever values it left in the out
            // parameters; installer estimates are added only on success.
            totalSeconds = whole_soswim_del_exec + whole_soswim_install_exec + whole_winrewim_update_exec;

            int estimatedWindowsSeconds = 0;
            if (ret)
            {
                estimatedWindowsSeconds = 0;
                if (windowsInstallers != null && 0 < windowsInstallers.Count)
                {
                    foreach (InstallerInfo installer in windowsInstallers)
                    {
                        estimatedWindowsSeconds += installer.EstimatedSeconds;
                    }
                }
                totalSeconds += estimatedWindowsSeconds;
            }

            Utils.Log.Info("Deployer.GetWholeDeploymentTimeSeconds() totalSeconds:" + totalSeconds);
            return ret;
        }

        /// <summary>
        /// Asks the user only when a UI is allowed, the image is complete and the power check
        /// fails. A dialog result of true continues; false or null stops the deployment.
        /// </summary>
        public bool needPerformInstallation()
        {
            bool need = true;
            if (!this._isNoUIMode && Utils.IsImageComplete() && !PowerChecker.isPowerSupportUpdate(_downloadRootPath))
            {
                var powerCheckNotify = new PowerCheckNotifyUI();
                need = powerCheckNotify.ShowDialog() == true;
            }
            Utils.Log.Info("Deployer.needPerformInstallation needed: " + need);
            return need;
        }

        public void ExecuteDeploy()
        {
            Utils.Log.Info("Deployer.ExecuteDeploy()");
            if (!this.needPerformInstallation())
            {
                OnCancel();
                return;
            }
            // The window is created on the calling thread and handed to the worker as its thread
            // parameter.
            progressIndicatorWindow = new UpdatingWindow();

            // The window runs hidden when either silent or no-UI mode is set.
            progressIndicatorWindow.RunInSilentMode(_isSilentMode || _isNoUIMode);

            // The deployment runs on its own thread, so ExecuteDeploy returns right after starting
            // it, before any stage has finished.
            var workerThread = new Thread(new ParameterizedThreadStart(this.DeployTaskFunc));
            workerThread.Start(progressIndicatorWindow);
            // Called after the worker has started, so it runs at the same time as the deployment.
            SOSControl.ResetSosEnableTimes();
        }

        private void DelNormalAction(List<DeleteNodeInfo> delNodes)
        {
            if (null == delNodes)
                return;
            var nodesCount = delNodes.Count;    //unused variable
        }

        /// <summary>
        /// Runs the stages in a fixed order: read deployment info, check Windows file signatures,
        /// estimate times, delete registry values and ESP nodes, update the WIM images, run the SOS
        /// install entries, run the Windows installers, then report the overall result, write
        /// results and save telemetry.
        /// </summary>
        private void DeployTaskFunc(object param)
        {
            Utils.Log.Info("Deployer.DeployTaskFunc()");

            UpdatingWindow progressIndicator = (UpdatingWindow)param;
            bool res = true;
            List<InstallerInfo> windowsInstallers;
            List<BackendFileInfo> windowsFiles;
            PrisaRix.sosinstaller.InstallEntry[] install_entries = null;
            PrisaRix.sosinstaller.InstallEntry[] soswiminstall_entries = null;
            PrisaRix.sosinstaller.InstallEntry[] winrewim_install_entries = null;
            List<DeleteNodeInfo> delNodes = null;
            List<RegistryChangeInfo> registryChanges = null;
            int whole_soswim_del_exec = 0;
            int whole_soswim_install_exec = 0;
            int whole_winrewim_update_exec = 0;
            int estimatedSosWimSeconds = 0;
            int estimatedWreSeconds = 0;
            int left_seconds = 0;
            bool shouldRestartSystem = false;
            bool shouldScheduleInstaller = false;
            string strToMount_wim_root;
            string strToMount_wim_root_winre;
            bool hasReadInstallXml;
            string errCode = string.Empty;

            InstallResultInfo insResult = null;
            List<InstallResultInfo> resultsToTorritix = new List<InstallResultInfo>();
            ProcessStartInfo psInfo;
            string strInstallResultPath = null;

            Dictionary<PartitionType, List<BackendFileInfo>> group_files;

            // Processing continues even when this returns false; each later step tests its own out
            // value for null or empty before using it.
            bool rc = _xmlWrapper.GetDeployInfo(
                out windowsInstallers, out windowsFiles,
                out install_entries, out soswiminstall_entries,
                out winrewim_install_entries, out group_files,
                out delNodes, out registryChanges,
                out strToMount_wim_root, out strToMount_wim_root_winre,
                out whole_soswim_del_exec, out whole_soswim_install_exec, out whole_winrewim_update_exec);
            if (rc)
            {
                Utils.Log.Info(string.Format("soswim entries {0} winrewim entries {1}:",
                    soswiminstall_entries?.Length ?? 0, winrewim_install_entries?.Length ?? 0));
                Utils.Log.Info(string.Format("delNodes entries {0}", delNodes?.Count ?? 0));
                Utils.Log.Info(string.Format("registryChanges entries {0}", registryChanges?.Count ?? 0));
                Utils.Log.Info(string.Format("soswim container {0}, winrewim container {1}",
                    strToMount_wim_root, strToMount_wim_root_winre));
            }
            // A parse failure records a FAIL_LACK_FILE result but does not stop the run; only the
            // final telemetry call is skipped.
            if (!rc)
            {
                Utils.Log.Info("Deployer.DeployTaskFunc() _xmlWrapper.GetDeployInfo failed");
                insResult = new InstallResultInfo(
                        InstallResultCode.FAIL_LACK_FILE, false,
                        SOS_Installer_ProgramInfo, null,
                        ERROR_MSG_PARSE_INFO_FAILED, null);
                WindowHelper.NotifyError(insResult.ResultCode);
                resultsToTorritix.Add(insResult);
            }

            if (null != windowsFiles && 0 < windowsFiles.Count)
            {
                // This flag also gates the Windows installer loop, so the installers run only when
                // a non-empty file list passed the signature check.
                hasReadInstallXml = this._xmlWrapper.AreWindowsFilesSignatureMatched(windowsFiles);
                if (!hasReadInstallXml)
                {
                    res = false;
                    insResult = new InstallResultInfo(
                            InstallResultCode.FAIL_LACK_FILE, false,
                            SOS_Installer_ProgramInfo, null,
                            ERROR_MSG_WIN_FILES_SIGNATURE_ERROR, null);
                    // errCode collects "source: code," entries, e.g.
                    // "Windows:FAIL_CHECKSUM_ERROR,WIM: FAIL_UNKNOWN,".
                    errCode += "Windows:FAIL_CHECKSUM_ERROR,";
                    WindowHelper.NotifyError(insResult.ResultCode);
                    resultsToTorritix.Add(insResult);
                }
            }
            else
            {
                Utils.Log.Warning("windowsFiles is empty!");
                hasReadInstallXml = false;
            }

            int whole_wim_install_exec = 0;
            if (null != install_entries && install_entries.Length != 0)
            {
                // The deletion time counts toward the WIM total only when there are SOS install
                // entries.
                whole_wim_install_exec = whole_soswim_del_exec;
            }

            if (null != soswiminstall_entries && 0 != soswiminstall_entries.Length)
            {
                // Each image adds a folder-size estimate plus its figure from the deployment info;
                // e.g. deletion 20, SOS 5 + 60 and WinRE 3 + 40 give a total of 128.
                estimatedSosWimSeconds = this.ComputeWimDeployerTime(this._downloadRootPath, PartitionType.SOSWIM);
                whole_wim_install_exec += estimatedSosWimSeconds;
                whole_wim_install_exec += whole_soswim_install_exec;
            }
            else
            {
                // Zeroed so the later subtractions from the running total remove only parts that
                // were actually added to it.
                whole_soswim_install_exec = 0;
            }

            if (null != winrewim_install_entries && 0 != winrewim_install_entries.Length)
            {
                estimatedWreSeconds = this.ComputeWimDeployerTime(this._downloadRootPath, PartitionType.WINREWIM);
                whole_wim_install_exec += estimatedWreSeconds;
                whole_wim_install_exec += whole_winrewim_update_exec;
            }
            else
            {
                whole_winrewim_update_exec = 0;
            }

            // left_seconds is fixed here at the WIM and SOS total; the Windows installer estimates
            // are added to it later.
            left_seconds = whole_wim_install_exec;
            int whole_whole_installation_exec = whole_wim_install_exec;

            // Set once an ESP node is deleted; if there are no SOS install entries, it later
            // triggers force_scan_esp.
            bool bMountSOSWimdeploy = false;
            bool bMountDellsupportWimdeploy = false;
            string strInstallResultFolder;
            bool wimUpdateResult;
            object regValue = null;

            //delete nodes in ESP partition and registry keys of Windows
            if (delNodes != null && delNodes.Count > 0)
            {
                // Iterates backward because registry entries are removed from delNodes by index,
                // and going backward keeps the remaining indices valid.
                for (int i = delNodes.Count - 1; i >= 0; i--)
                {
                    DeleteNodeInfo delNode = delNodes[i];
                    Utils.Log.Info("Delete node path: " + delNode.TargetPath + " partition: " + delNode.Partition.ToString());
                    if (delNode.Partition == PartitionType.Windows && delNode.IsRegisterKey)
                    {
                        Utils.Log.Info("Try to delete windows register key: " + delNode.TargetPath);
                        string regPath = delNode.TargetPath;
                        RegistryHive hive = RegistryHive.LocalMachine;
                        string subKey = string.Empty;
                        string valueName = string.Empty;
                        // Removed before parsing, so even a registry path that fails to parse is
                        // not passed on to sosinstaller.uninstall.
                        delNodes.RemoveAt(i);
                        if (!DeleteNodeConfig.ParseRegPath(regPath, ref hive, ref subKey, ref valueName))
                        {
                            Utils.Log.Error("Failed to parse the register key: " + regPath);
                        }
                        else if (string.IsNullOrEmpty(delNode.NewData))
                        {
                            Utils.DelRegistry(hive, subKey, valueName, RegistryView.Registry64);
                        }
                        else
                        {
                            RegistryValueKind valueKind = RegistryValueKind.String;
                            // regValue is declared outside the loop and passed by ref, so each
                            // lookup writes into the same variable.
                            if (!Utils.GetRegistryInfo(hive, subKey, valueName, ref regValue, ref valueKind, RegistryView.Registry64))
                            {
                                Utils.Log.Warning("Failed to get the register information: " + regPath);
                            }
                            else if (regValue != null && string.Compare(regValue.ToString(), delNode.NewData, true) != 0)
                            {
                                // Only String and DWord values are rewritten, and a DWord is
                                // written only when NewData parses as an int; other kinds are left
                                // unchanged.
                                if (valueKind == RegistryValueKind.String)
                                {
                                    Utils.SetRegistryInfo(hive, subKey, valueName, delNode.NewData, valueKind, RegistryView.Registry64);
                                }
                                else if (valueKind == RegistryValueKind.DWord)
                                {
                                    int dwordValue = 0;
                                    if (int.TryParse(delNode.NewData, out dwordValue))
                                    {
                                        Utils.SetRegistryInfo(hive, subKey, valueName, dwordValue, valueKind, RegistryView.Registry64);
                                    }
                                }
                            }
                        }
                    }
                    else if (delNode.Partition == PartitionType.ESP && !delNode.IsRegisterKey)
                    {
                        // If the ESP cannot be mounted, the mount-point directory is removed and
                        // the node is skipped here, though it stays in delNodes for the uninstall
                        // call below.
                        if (!PartitionHelper.TryMountPartition(PartitionHelper.CompID.ESP, wiminstaller.ESPMP, null))
                        {
                            FileUtils.DeleteDirQuietly(wiminstaller.ESPMP, true);
                        }
                        else
                        {
                            try
                            {
                                List<BackendFileInfo> esp_files = null;
                                if (group_files.ContainsKey(PartitionType.ESP))
                                {
                                    // The ESP file list is passed when group_files has one,
                                    // otherwise null.
                                    esp_files = group_files[PartitionType.ESP];
                                }
                                bMountSOSWimdeploy = true;
                                Utils.Log.Info("Try to delete file or folder on ESP, delete node path: " + delNode.TargetPath);
                                PrisaRix.sosinstaller.UninstallSimpleNode(wiminstaller.ESPMP, delNode, esp_files);
                            }
                            catch (Exception ex)
                            {
                                Utils.Log.Error("Failed to delete on ESP: " + ex);
                            }
                            finally
                            {
                                // Unmounting happens in finally, so the partition is released even
                                // when the deletion throws.
                                PartitionHelper.TryUnmountPartition(PartitionHelper.CompID.ESP, wiminstaller.ESPMP);
                            }
                        }
                    }
                }
                // Receives every node except Windows registry keys, ESP nodes included. Its out
                // flag is later passed to sosinstaller.start or triggers a forced scan when there
                // are no install entries.
                PrisaRix.sosinstaller.uninstall(delNodes, group_files, out bMountDellsupportWimdeploy);
            }

            if (soswiminstall_entries == null)
            {
                Utils.Log.Info("Deployer.DeployTaskFunc() null == soswim_entries");
                // Replaced with an empty array so the Length checks below need no null tests.
                soswiminstall_entries = new PrisaRix.sosinstaller.InstallEntry[0];
            }
            if (winrewim_install_entries == null)
            {
                Utils.Log.Info("Deployer.DeployTaskFunc() null == winrewim_entries");
                winrewim_install_entries = new PrisaRix.sosinstaller.InstallEntry[0];
            }

            if (soswiminstall_entries.Length != 0 || winrewim_install_entries.Length != 0)
            {
                Utils.Log.Info(string.Format("Deployer.DeployTaskFunc() soswiminstall_entries.Length{0},winrewim_install_entries.length{1}:",
                    soswiminstall_entries.Length, winrewim_install_entries.Length));
                // The third argument is the time before any WIM work starts; in the example, 128 -
                // 60 - 5 - 40 - 3 = 20, which is the deletion time.
                progressIndicator.InstallationStart(WIM_Installer_DisplayName, left_seconds, whole_whole_installation_exec,
                    whole_whole_installation_exec - whole_soswim_install_exec - estimatedSosWimSeconds
                    - whole_winrewim_update_exec - estimatedWreSeconds);
            }

            // One temp folder is shared by the WIM and SOS runs; both write install_result.xml
            // there, and each file is parsed right after its run.
            strInstallResultFolder = FileUtils.CreateTempDirectory(Path.GetTempPath(), DUPlugin_Temporary_Folder_Prefix);
            strInstallResultPath = Path.Combine(strInstallResultFolder, "install_result.xml");
            wimUpdateResult = true;

            //execute wim update of UEFI_OS and UEFI_WRE  if needed
            //delete nodes in ESP/SOS partition , REGISTER
            bool need_deploy = (soswiminstall_entries.Length != 0 || winrewim_install_entries.Length != 0 ||
                    (delNodes != null && delNodes.Exists(e => e.Partition == PartitionType.SOSWIM)) ||
                    (registryChanges != null && registryChanges.Exists(e => e.Partition == PartitionType.SOSWIM)));

            if (need_deploy)
            {
                TotalWimUpdateActNum = 0;
                // Entries that need no install are set to null before being passed to
                // StartWimUpdate, and are not counted in TotalWimUpdateActNum.
                if (PrisaRix.sosinstaller.needStartInstall(soswiminstall_entries))
                {
                    TotalWimUpdateActNum++;
                    CurrentSosWimUpdateProgress = 0;
                }
                else
                {
                    soswiminstall_entries = null;
                }

                if (PrisaRix.sosinstaller.needStartInstall(winrewim_install_entries))
                {
                    TotalWimUpdateActNum++;
                    CurrentWreWimUpdateProgress = 0;
                    // If both images are updated, SOS shows "1/2" and WinRE "2/2"; if only WinRE
                    // is updated, it shows "1/1".
                    WreWimUpdateStep = (null != soswiminstall_entries) ? 2 : 1;
                }
                else
                {
                    winrewim_install_entries = null;
                }

                List<BackendFileInfo> uefi_os_files = null;
                if (group_files != null && group_files.ContainsKey(PartitionType.SOSWIM))
                {
                    uefi_os_files = group_files[PartitionType.SOSWIM];
                }
                // Passes both images with their mount roots, the shared result path, one progress
                // handler for each image, and the SOSWIM deletions, registry changes and file
                // list.
                wimUpdateResult = wiminstaller.StartWimUpdate(
                           soswiminstall_entries,
                           strToMount_wim_root,
                           winrewim_install_entries,
                           strToMount_wim_root_winre,
                           strInstallResultPath,
                           this.mountSosWimProgressCallBackHandler,
                           this.mountWreWimProgressCallBackHandler,
                           null, null,
                           delNodes, registryChanges, uefi_os_files);
                Utils.Log.WarningIf(wimUpdateResult, "Deployer.DeployTaskFunc() wiminstaller.start failed");

                // The return value of StartWimUpdate is overwritten here; the outcome is read from
                // install_result.xml instead.
                wimUpdateResult = _xmlWrapper.ParseInstallResult(strInstallResultFolder, out insResult);
                if (!wimUpdateResult)
                {
                    Utils.Log.Info("Deployer.DeployTaskFunc() wimUpdate _xmlWrapper.ParseInstallResult failed");
                    insResult = new InstallResultInfo(
                            InstallResultCode.FAIL_UNKNOWN, false,
                            this.WIM_Installer_ProgramInfo, null,
                            LACK_INSTALL_RESULT_FILE, null);
                    errCode += "WIM: FAIL_UNKNOWN,";
                }
                // A parse failure also reaches this branch, because its record is FAIL_UNKNOWN, so
                // the error notification is raised for it too.
                if (insResult.ResultCode != InstallResultCode.SUCCESS)
                {
                    Utils.Log.Error("Deployer.DeployTaskFunc() wimUpdate insResult.ResultCode failed:" + insResult.ResultCode);
                    wimUpdateResult = false;
                    errCode += "WIM: " + insResult.ResultCode.ToString() + ",";
                    WindowHelper.NotifyError(insResult.ResultCode);
                }
                resultsToTorritix.Add(insResult);

                // Removes the WIM parts from the running total; in the example, 128 - 60 - 5 - 40
                // - 3 leaves 20.
                whole_whole_installation_exec -= whole_soswim_install_exec;
                whole_whole_installation_exec -= estimatedSosWimSeconds;
                whole_whole_installation_exec -= whole_winrewim_update_exec;
                whole_whole_installation_exec -= estimatedWreSeconds;
            }

            if (install_entries == null)
            {
                Utils.Log.Info("Deployer.DeployTaskFunc() null == install_entries");
                install_entries = new PrisaRix.sosinstaller.InstallEntry[0];
            }

            if (install_entries.Length != 0)
            {
                Utils.Log.Info("Deployer.DeployTaskFunc() install_entries.Length:" + install_entries.Length);
            }

            // Starts the SOS phase in the progress window with the reduced total and a start point
            // of 0.
            if (left_seconds > 0)
            {
                progressIndicator.InstallationStart(SOS_Installer_DisplayName,
                        left_seconds, whole_whole_installation_exec, 0);
            }

            if (install_entries.Length != 0)
            {
                // The two mount flags from the deletion stage are passed to the SOS installer, and
                // its result overwrites wimUpdateResult.
                wimUpdateResult = PrisaRix.sosinstaller.start(install_entries,
                             strInstallResultPath, bMountDellsupportWimdeploy, bMountSOSWimdeploy);
                Utils.Log.WarningIf(wimUpdateResult, "Deployer.DeployTaskFunc( sosinstaller.start failed");

                wimUpdateResult = _xmlWrapper.ParseInstallResult(strInstallResultFolder, out insResult);
                if (!wimUpdateResult)
                {
                    Utils.Log.Info("Deployer.DeployTaskFunc() _xmlWrapper.ParseInstallResult failed");
                    insResult = new InstallResultInfo(
                            InstallResultCode.FAIL_UNKNOWN, false,
                            SOS_Installer_ProgramInfo, null,
                            LACK_INSTALL_RESULT_FILE, null);
                    errCode += "SOS:FAIL_UNKNOWN,";
                }
                if (insResult.ResultCode != InstallResultCode.SUCCESS)
                {
                    Utils.Log.Info("Deployer.DeployTaskFunc() insResult.ResultCode failed:" + insResult.ResultCode);
                    wimUpdateResult = false;
                    WindowHelper.NotifyError(insResult.ResultCode);
                    errCode += "SOS: " + insResult.ResultCode.ToString() + ",";
                }

                resultsToTorritix.Add(insResult);
            }
            else
            {
                // With no install entries, forced scans run only for the partitions that were
                // touched during deletion.
                if (bMountSOSWimdeploy)
                {
                    PrisaRix.sosinstaller.force_scan_esp();
                }
                if (bMountDellsupportWimdeploy)
                {
                    PrisaRix.sosinstaller.force_scan_dellsupport();
                }
            }

            if (hasReadInstallXml && null != windowsInstallers && 0 < windowsInstallers.Count)
            {
                Utils.Log.Info("Deployer.DeployTaskFunc() windowsInstallers.Count:" + windowsInstallers.Count);
                bool subResult = true;
                foreach (var installer in windowsInstallers)
                {
                    // Installer estimates are added to the remaining time, which also becomes the
                    // new total; e.g. 128 + 120 + 90 = 338.
                    left_seconds += installer.EstimatedSeconds;
                }
                whole_whole_installation_exec = left_seconds;
                foreach (var installer in windowsInstallers)
                {
                    bool isMSI = isInstallerMSI(installer);
                    string installerLogPath = null;
                    string strInstallerFullPath = null;
                    string strInstallerDir = null;

                    Utils.Log.Info(String.Format("Deployer.DeployTaskFunc() installer: DisplayName:{0}, isMSI:{1}, IsWinInstaller:{2}",
                        installer.Program.DisplayName, isMSI, installer.IsWinInstaller));
                    // The third argument is the time left once this installer finishes, i.e. the
                    // total minus its own estimate.
                    progressIndicator.InstallationStart(installer.Program.DisplayName, left_seconds, whole_whole_installation_exec,
                        whole_whole_installation_exec - installer.EstimatedSeconds);
                    // When the service app is being downgraded, the old version is uninstalled
                    // first and the run waits for that uninstall to finish.
                    if (string.Equals(installer.Program.DisplayName, DorviNor.MainOSContents.WinServiceAppName) &&
                        string.Equals(installer.Program.Publisher, DorviNor.MainOSContents.Publisher) &&
                            installer.Program.IsVersionDowngrade())
                    {
                        // Be used internally, Uninstall old version maually because installer does not process the situation.
                        Process process = utilities.ServiceHelper.UninstallAgentFunc();
                        // Process may be null when DcuService is not existing.
                        if (null != process)
                            process.WaitForExit();
                    }
                    // Each installer gets at most two attempts; a failed first attempt waits 10
                    // seconds and then retries.
                    int InstallTryTime = 0;
                    while (true)
                    {
                        // MSI packages run through msiexec, other Windows installers run directly
                        // with the same quiet arguments, and any other installer runs with its own
                        // arguments and reports through install_result.xml.
                        if (isMSI || installer.IsWinInstaller)
                        {
                            Utils.Log.FatalIf(string.IsNullOrWhiteSpace(installer.Arguments), "MSI's args should be empty!");

                            string strInstallFullPath = Utils.UnifyFileFullName(this._downloadRootPath + installer.TargetPath);

                            // A path that contains whitespace is quoted so that it is passed as a
                            // single argument.
                            if (Utils.IsWhiteSpaceIncluded(strInstallFullPath))
                            {
                                strInstallFullPath = "\"" + strInstallFullPath + "\"";
                            }


                            // The timestamp has one-second resolution, so a retry 10 seconds later
                            // writes to a new log file.
                            installerLogPath = plugInLogPath + "\\ServiceInstall" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".log";
                            if (Utils.IsWhiteSpaceIncluded(installerLogPath))
                            {
                                Utils.Log.Fatal(null);

                                installerLogPath = "\"" + installerLogPath + "\"";
                            }
                            if (isMSI)
                            {
                                // Quotes are stripped before the signature check. An unsigned
                                // package is recorded as FAIL_INVALID_SIGNATURE, and the break
                                // skips any retry.
                                if (!Utils.IsSignedByTorritix(strInstallFullPath.Trim('"')))
                                {
                                    Utils.Log.Error("The file " + strInstallFullPath + " is not signed by Torritix.Ignoring this installer");
                                    insResult = new InstallResultInfo(InstallResultCode.FAIL_INVALID_SIGNATURE, false,
                				                            installer.Program, null, null, null);
                                    errCode += installer.Program.DisplayName + ": " + InstallResultCode.FAIL_INVALID_SIGNATURE.ToString() + ",";
                                    break;
                                }
                                psInfo = new ProcessStartInfo
                                {
                                    FileName = Windows_MSI_Executor,
                                    Arguments = "/i " + strInstallFullPath + Windows_Installer_Args + installerLogPath
                                };
                            }
                            else
                            {
                                psInfo = new ProcessStartInfo
                                {
                                    FileName = strInstallFullPath,
                                    Arguments = Windows_Installer_Args + installerLogPath
                                };
                            }
                        }   // if (isMSI)
                        else
                        {
                            strInstallerFullPath =
                                Utils.UnifyFileFullName(this._downloadRootPath + installer.TargetPath);

                            // The installer's own folder is cleaned beforehand and read afterward
                            // for its install_result.xml.
                            strInstallerDir = (new System.IO.FileInfo(strInstallerFullPath)).DirectoryName;
                            _xmlWrapper.CleanInstallResult(strInstallerDir);

                            psInfo = new ProcessStartInfo
                            {
                                FileName = strInstallerFullPath,
                                Arguments = installer.Arguments
                            };
                        }   // if (isMSI) ... else ...

                        Utils.Log.Info("Deployer.DeployTaskFunc() ProcessStartInfo: FileName:" + psInfo.FileName + ", Arguments:" + psInfo.Arguments);
                        Process process2 = null;
                        // Reset on each attempt so a restart request from a failed attempt is not
                        // carried into the next one.
                        shouldScheduleInstaller = false;
                        try
                        {
                            //start windowsInstaller
                            process2 = Process.Start(psInfo);
                            // Blocks the worker thread until the installer exits, with no timeout.
                            process2.WaitForExit();
                            if (isMSI || installer.IsWinInstaller)
                            {
                                int msiExitCode = process2.ExitCode;
                                InstallResultCode installResultCode;

                                // Restart-requesting exit codes are mapped to SUCCESS with the
                                // restart flag set, so subResult stays true for them.
                                mapMSIExitCodeToInstallResultCode(msiExitCode, out installResultCode,
                                    out shouldScheduleInstaller);

                                subResult = (InstallResultCode.SUCCESS == installResultCode);

                                res &= subResult;
                                //build installResultInfo
                                insResult = new InstallResultInfo(installResultCode,shouldScheduleInstaller,
                				                            installer.Program, installerLogPath, "MSI exitCode=" + msiExitCode, null);
                                if (installResultCode != InstallResultCode.SUCCESS)
                                {
                                    errCode += installer.Program.DisplayName + ": " + installResultCode.ToString() + ",";
                                }
                                Utils.Log.Info("Deployer.DeployTaskFunc() MSI exitCode=" + msiExitCode + ", installResultCode:" + installResultCode);
                            }
                            else
                            {
                                // For custom installers the result, including any restart request,
                                // comes from the install_result.xml in the installer's folder.
                                subResult = this._xmlWrapper.ParseInstallResult(strInstallerDir, out insResult);
                                res &= subResult;
                                if (!subResult)
                                {
                                    Utils.Log.Info("Deployer.DeployTaskFunc() _xmlWrapper.ParseInstallResult failed");
                                    insResult = new InstallResultInfo(
                                            InstallResultCode.FAIL_LACK_FILE, false,
                                            installer.Program, null,
                                            LACK_INSTALL_RESULT_FILE, null);
                                    errCode += installer.Program.DisplayName + ": " + InstallResultCode.FAIL_LACK_FILE.ToString() + ",";
                                }
                                else
                                {
                                    shouldScheduleInstaller = insResult.ShouldRestartSystem;
                                }
                            }
                        }
                        catch (System.ComponentModel.Win32Exception)
                        {
                            Utils.Log.Info("Deployer.DeployTaskFunc() System.ComponentModel.Win32Exception");
                            insResult = new InstallResultInfo(InstallResultCode.FAIL_USER_REJECT, false,
                                            installer.Program, null, null, null);
                            errCode += installer.Program.DisplayName + ": " + InstallResultCode.FAIL_USER_REJECT.ToString() + ",";
                        }
                        catch (Exception ex)
                        {
                            Utils.Log.Info("Deployer.DeployTaskFunc() Exception:" + ex);
                            insResult = new InstallResultInfo(InstallResultCode.FAIL_UNKNOWN, false,
                                            installer.Program, null, "Unknown exception:" + ex, null);
                            errCode += installer.Program.DisplayName + ": " + InstallResultCode.FAIL_UNKNOWN.ToString() + ",";
                        }

                        // The retry loop ends on success, or after the second attempt whatever its
                        // result.
                        if (insResult.ResultCode == InstallResultCode.SUCCESS || InstallTryTime != 0)
                        {
                            break;
                        }

                        InstallTryTime++;
                        Utils.Log.Info("Install failed, do it again later");
                        System.Threading.Thread.Sleep(10000);

                    }   // while (true)

                    // Set when any installer asks for a restart.
                    shouldRestartSystem |= shouldScheduleInstaller;

                    if (insResult.ResultCode != InstallResultCode.SUCCESS)
                    {
                        res = false;
                        WindowHelper.NotifyError(insResult.ResultCode);
                    }

                    resultsToTorritix.Add(insResult);

                    // Shrinks the total by this installer's estimate so the next progress call
                    // starts from the right point.
                    whole_whole_installation_exec -= installer.EstimatedSeconds;
                }   // foreach (var installer in windowsInstallers)
            }   // if (hasReadInstallXml && null != windowsInstallers && 0 < windowsInstallers.Count)
            // The run counts as successful only if every installer stage succeeded and the last
            // WIM or SOS result is true.
            progressIndicator.InstallationEnd(res && wimUpdateResult);
            if (!(res && wimUpdateResult))
            {
                WindowHelper.NotifyError(InstallResultCode.FAIL_UNKNOWN);
            }

            // All collected results are written once, with an empty retry code; this happens even
            // when every stage failed.
            _xmlWrapper.BuildDeployResult(resultsToTorritix, "");

            // Telemetry is saved only when the deployment information was parsed.
            if (rc)
                SaveTelemetryInfo(errCode);

            Utils.Log.Info("Deployer.DeployTaskFunc() Exit");
        }

        /// <summary>
        /// Each DISM callback adds one to the WinRE counter and refreshes the label; e.g. the 99th
        /// callback with both images shows " 2/2 (33%)".
        /// </summary>
        private void mountWreWimProgressCallBackHandler(DismProgress progress)
        {
            this.CurrentWreWimUpdateProgress++;
            string percentageLabel = string.Format(UpdatingWIMLabelFormat,
                WreWimUpdateStep, TotalWimUpdateActNum, CurrentWreWimUpdateProgress * 100 / WIMUPDATETOTALPERCENTAGE);
            progressIndicatorWindow.UpdateProgramLabelContent(
                WIM_Installer_DisplayName + percentageLabel);
        }

        /// <summary>
        /// Same as the WinRE handler, but with the SOS counter and the fixed step number 1.
        /// </summary>
        private void mountSosWimProgressCallBackHandler(DismProgress progress)
        {
            this.CurrentSosWimUpdateProgress++;
            string percentageLabel = string.Format(UpdatingWIMLabelFormat,
                WIMUPDATESOSSTEP, TotalWimUpdateActNum, CurrentSosWimUpdateProgress * 100 / WIMUPDATETOTALPERCENTAGE);
            progressIndicatorWindow.UpdateProgramLabelContent(
                WIM_Installer_DisplayName + percentageLabel);
        }

        /// <summary>
        /// Returns at least 1 second: an empty folder gives 0 / FileCopySpeed + 1 = 1, and any
        /// exception also leaves 1.
        /// </summary>
        private int ComputeWimDeployerTime(string strWimRoot, PartitionType type)
        {
            int estimatedSeconds = 1;
            try
            {
                string strFolder = LocalFolderConfig.FindLocalFolderConfig(type).GetFullPath();

                long totalSize = FileSysUtils.CalculateFolderSize(Path.Combine(strWimRoot, strFolder));

                estimatedSeconds = (int)(totalSize / FileCopySpeed) + 1;
            }
            catch (Exception e)
            {
                Utils.Log.Info("compute wim deployer time fail" + e);
            }
            return estimatedSeconds;
        }

        #region MSI Exit Code related
        /// <summary>
        /// The path is lowercased first, so the extension match ignores case.
        /// </summary>
        private bool isInstallerMSI(InstallerInfo installer)
        {
            return installer.TargetPath.ToLower().EndsWith(Windows_MSI_Installer_postfix);
        }

        /* 
         * http://msdn.microsoft.com/en-us/library/aa376931%28v=vs.85%29.aspx        * 
         */
        static private void mapMSIExitCodeToInstallResultCode(int msiExitCode,
            out InstallResultCode resCode, out bool shouldRestartSystem)
        {
            shouldRestartSystem = false;
            switch (msiExitCode)
            {
                case 0:
                    resCode = InstallResultCode.SUCCESS;
                    break;
                // A reboot started by the installer is logged as fatal but still counts as
                // success, with a restart requested.
                case (int)NativeWrapper.MSIErrCode.ERROR_SUCCESS_REBOOT_INITIATED:
                    Utils.Log.Fatal("MSI shouldn't reboot system internally!");
                    shouldRestartSystem = true;
                    resCode = InstallResultCode.SUCCESS;
                    break;
                case (int)NativeWrapper.MSIErrCode.ERROR_SUCCESS_REBOOT_REQUIRED:
                    shouldRestartSystem = true;
                    resCode = InstallResultCode.SUCCESS;
                    break;
                // When a newer version is already installed, the result counts as success.
                case (int)NativeWrapper.MSIErrCode.ERROR_PRODUCT_VERSION:
                    Utils.Log.Fatal("A higher version already exists, no need install again");
                    resCode = InstallResultCode.SUCCESS;
                    break;
                // A user cancel inside the installer is reported as a user rejection.
                case (int)NativeWrapper.MSIErrCode.ERROR_INSTALL_USEREXIT:
                    resCode = InstallResultCode.FAIL_USER_REJECT;
                    break;
                // 1618 (ERROR_INSTALL_ALREADY_RUNNING) is mapped separately from other unknown codes
                // so it can be reported under its own code.
                case 1618:
                    resCode = InstallResultCode.FAIL_CREATE_PROCESS;
                    break;
                // Any other code, including general install failures, maps to FAIL_UNKNOWN and is
                // logged as a warning.
                default:
                    Utils.Log.Warning("Deployer.mapMSIExitCodeToInstallResultCode() unknown msiExitCode:" + msiExitCode);
                    resCode = InstallResultCode.FAIL_UNKNOWN;
                    break;
            }
        }
        #endregion
    }
}
