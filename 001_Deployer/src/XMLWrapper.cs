/*
 * Turns the manifest in a download folder into the lists that the deployer installs, and reads and
 * writes the result files. GetDeployInfo runs Deployment.Parse on a DUPluginParameters built from
 * the download root and takes per-partition file lists from it. It then sorts each copy item into
 * one of three InstallEntry arrays: plain entries, SOS WIM container entries and WinRE WIM
 * container entries. Each entry is paired with the MD5 and driver-inject flag of the matching
 * manifest file and a full source path under the download root. The install-result and
 * deploy-result methods create a new wrapper object on every call and keep no state; only
 * _downloadRootPath is shared. AreWindowsFilesSignatureMatched compares the MD5 of each Windows
 * file saved locally with the manifest value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using xmlhelper;
using static PrisaRix.sosinstaller;
using utilities;
using System.IO;
using static xmlhelper.Local;
using xmlhelper.Result;
using xmlhelper.Win;
using Utils = utilities.Utils;

namespace Deployer
{
    class XMLWrapper
    {
        /// <summary>
        /// The root may be null; GetDeployInfo, BuildDeployResult and
        /// AreWindowsFilesSignatureMatched each check for that.
        /// </summary>
        public XMLWrapper(string downloadRootPath)
        {
           
            _downloadRootPath = downloadRootPath;
            Utils.Log.Info("downloadRootPath: " + downloadRootPath);

            return;
        }

        /// <summary>
        /// Returns false when the root is null, when there are no partition files or copy items,
        /// when Deployment.Parse failed, or when a copy item has no matching manifest file.
        /// </summary>
        public bool GetDeployInfo(out List<InstallerInfo> windowsInstallers, out List<BackendFileInfo> windowsFiles,
    out InstallEntry[] install_entries, out InstallEntry[] soswim_entries,
        out InstallEntry[] winrewim_entries,
                                   out Dictionary<PartitionType, List<BackendFileInfo>> partitionFiles,
        out List<DeleteNodeInfo> delNodes, out List<RegistryChangeInfo> registryChanges, out string strSosWimContainer,
        out string strWinreWimContainer, out int SOSCopyEstimatedSeconds, out int SOSWIMcopyEstimatedSeconds,
        out int WINREWIMcopyEstimatedSeconds)
        {
            bool bRetVal;

            Utils.Log.Info("XMLWrapper.GetDeployInfo Enter");

            windowsInstallers = null;
            windowsFiles = null;
            strSosWimContainer = null;
            strWinreWimContainer = null;
            // Every out value is set before the first early return, so callers get empty arrays
            // and these default second estimates (8, 37 and 32) instead of leftovers.
            install_entries = new InstallEntry[0];
            soswim_entries = new InstallEntry[0];
            winrewim_entries = new InstallEntry[0];
            delNodes = null;
            registryChanges = null;
            SOSCopyEstimatedSeconds = 8;
            SOSWIMcopyEstimatedSeconds = 37;
            WINREWIMcopyEstimatedSeconds = 32;
            partitionFiles = null;

            if (_downloadRootPath == null)
            {
                Utils.Log.Warning("XMLWrapper.GetDeployInfo _downloadRootPath is null!");
                return false;
            }

            DUPluginParameters parameters = new DUPluginParameters(_downloadRootPath);
            // A failed parse does not stop the method; it is logged and bRetVal stays false, so
            // the final result is false even if the entries are filled.
            bRetVal = Deployment.Parse(ref parameters);
            windowsInstallers = parameters.WindowsInstallers;
            delNodes = parameters.DelNodes;
            registryChanges = parameters.RegistryChanges;
            partitionFiles = parameters.PartitionFiles;
            SOSCopyEstimatedSeconds = parameters.SOSCopyEstimatedSeconds;
            SOSWIMcopyEstimatedSeconds = parameters.SoswimCopyEstimatedSeconds;
            WINREWIMcopyEstimatedSeconds = parameters.WinrewimCopyEstimatedSeconds;
            Utils.Log.ErrorIf(!bRetVal, "XMLWrapper.GetDeployInfo Fail to Deployment.Parse");
            Utils.Log.ErrorIf(!bRetVal, "DUPluginParameters instance:" + parameters);

            if(null == partitionFiles ||
                0>= partitionFiles.Count)
            {
                Utils.Log.Error("XMLWrapper.GetDeployInfo List of partitionFiles is empty");
                return false;
            }

            // A missing Windows partition gives an empty list rather than a failure.
            if (partitionFiles.ContainsKey(PartitionType.Windows))
            {
                windowsFiles = partitionFiles[PartitionType.Windows];
                Utils.Log.FatalIf(null == windowsFiles, "XMLWrapper.GetDeployInfo null != windowsFiles");
            }
            else
            {
                Utils.Log.Warning("No files for Windows in backend manifest");
                windowsFiles = new List<BackendFileInfo>();
            }
            
            if (parameters.Copies == null ||
                parameters.Copies.Count <= 0)
            {
                Utils.Log.Warning("No SOSCopyItems");
                return false;
            }

            // These counts size the three arrays. The loop below chooses the array by
            // TargetPartition and by Container, not by these predicates, so each item's category
            // must agree with its fields for the indices to stay inside these sizes.
            int sos_count   = parameters.Copies.FindAll(delegate (SOSCopyItem item) { return item.IsNonWimUpdate(); }).Count;
            int soswin_count = parameters.Copies.FindAll(delegate (SOSCopyItem item) { return item.IsSosWimUpdate(); }).Count;
            int rewin_count = parameters.Copies.FindAll(delegate (SOSCopyItem item) { return item.IsWreWimUpdate(); }).Count;

            Utils.Log.Info("sos count:" + sos_count);
            Utils.Log.Info("soswin count:" + soswin_count);
            Utils.Log.Info("rewin count:" + rewin_count);

            install_entries = new InstallEntry[sos_count];
            soswim_entries = new InstallEntry[soswin_count];
            winrewim_entries = new InstallEntry[rewin_count];

            int install_i = 0;
			int soswin_i = 0;
			int rewin_i = 0;

            BackendFileInfo currentFileInfo;
            List<BackendFileInfo> dspFiles, espFiles, soswimFiles, rewimFiles, mainOsFiles;

            // Each source folder is the download root, a separator and a base folder, e.g. root
            // D:\dl with Sos_base_folder sos gives D:\dl\sos before UnifyFileFullName normalizes
            // it.
            string downloadSosFolder = Utils.UnifyFileFullName(_downloadRootPath +
                                                      Utils.PATH_SEPARATOR_WINDOWS_STRING + parameters.Sos_base_folder);
            string downloadSosWinFolder = Utils.UnifyFileFullName(_downloadRootPath +
                                                         Utils.PATH_SEPARATOR_WINDOWS_STRING + parameters.Soswim_base_folder);
            string downloadRewinFolder = Utils.UnifyFileFullName(_downloadRootPath +
                                                        Utils.PATH_SEPARATOR_WINDOWS_STRING + parameters.Winre_base_folder);
						

           // For each partition, a missing key gives an empty list, so lookups for that partition
           // find nothing and lead to the failure branch below.
           if (partitionFiles.ContainsKey(PartitionType.TorritixSupport))
            {
                dspFiles = partitionFiles[PartitionType.TorritixSupport];
                Utils.Log.FatalIf(null == dspFiles && 0 < dspFiles.Count, null);
            }
            else
            {
                Utils.Log.Warning("No files for TorritixSupport in backend manifest");
                dspFiles = new List<BackendFileInfo>();
            }
            if (partitionFiles.ContainsKey(PartitionType.ESP))
            {
                espFiles = partitionFiles[PartitionType.ESP];
                Utils.Log.FatalIf(null == espFiles && 0 < espFiles.Count, null);
            }
            else
            {
                Utils.Log.Warning("No files for ESP in backend manifest");
                espFiles = new List<BackendFileInfo>();
            }
           if (partitionFiles.ContainsKey(PartitionType.SOSWIM))
            {
                soswimFiles = partitionFiles[PartitionType.SOSWIM];
                Utils.Log.FatalIf(null == soswimFiles && 0 < soswimFiles.Count, null);
            }
            else
            {
                Utils.Log.Warning("No files for SOSWIM in backend manifest");
                soswimFiles = new List<BackendFileInfo>();
            }
            if (partitionFiles.ContainsKey(PartitionType.WINREWIM))
            {
                rewimFiles = partitionFiles[PartitionType.WINREWIM];
                Utils.Log.FatalIf(null == rewimFiles && 0 < rewimFiles.Count, null);
            }
            else
            {
                Utils.Log.Warning("No files for WINREWIM in backend manifest");
                rewimFiles = new List<BackendFileInfo>();
            }
            if (partitionFiles.ContainsKey(PartitionType.MainOS))
            {
                mainOsFiles = partitionFiles[PartitionType.MainOS];
                Utils.Log.FatalIf(null == mainOsFiles && 0 < mainOsFiles.Count, null);
            }
            else
            {
                Utils.Log.Warning("No files for MainOSFiles in backend manifest");
                mainOsFiles = new List<BackendFileInfo>();
            }
            // DSP items are searched in the TorritixSupport and SOSWIM files together; MainOS and
            // WinRE items are searched in their own lists, and every other item in the ESP files.
            foreach (SOSCopyItem item in parameters.Copies)
            {
                string itemPath = item.TargetPath;
				List<BackendFileInfo> targetFiles;
				if (item.IsDSPUpdate())
				{
					targetFiles = dspFiles.Concat(soswimFiles).ToList();
				}
				else if(item.IsMainOSUpdate())
				{
				    targetFiles = mainOsFiles;
				}
				else if(item.IsWreWimUpdate())
				{
				    targetFiles = rewimFiles;
				}
				else
				{
				Utils.Log.FatalIf("ESP".Equals(item.TargetPartition), "XMLWrapper.GetDeployInfo ESPName(ESP) should be same as TargetPartition:" + item.TargetPartition);
				targetFiles = espFiles;
				}
					
				// Matches on exact, case-sensitive equality of the manifest TargetPath with the
				// item's TargetPath; the first match wins.
				currentFileInfo = targetFiles.Find(delegate(BackendFileInfo f)
				{
					return f.FileInfo.TargetPath.Equals(itemPath);
				});
					
                Utils.Log.FatalIf(null == currentFileInfo, "XMLWrapper.GetDeployInfo File not found :" + itemPath);

				if (null != currentFileInfo)
				{
					// WinRE items always go to winrewim_entries. The container name is taken from
					// the first WinRE item whose container is not empty.
					if ("WINREWIM".Equals(item.TargetPartition))
					{
						if (string.IsNullOrEmpty(strWinreWimContainer))
						{
							strWinreWimContainer = item.Container;
						}
						winrewim_entries[rewin_i] = new InstallEntry(
						item.TargetPartition,
						Utils.UnifyFileFullName(
						downloadRewinFolder + Utils.PATH_SEPARATOR_WINDOWS_STRING +
						item.SourcePath),
						item.TargetPath,
						currentFileInfo.FileInfo.MD5,
						currentFileInfo.FileInfo.DriverInject);
						rewin_i++;
					}
					else
					{
						// Outside WinRE, any item with a container goes to the SOS WIM entries,
						// and the first non-empty container becomes strSosWimContainer.
						if (!string.IsNullOrEmpty(item.Container))
						{
							if (string.IsNullOrEmpty(strSosWimContainer))
							{
								strSosWimContainer = item.Container;
							}
							soswim_entries[soswin_i] = new InstallEntry(
							item.TargetPartition,
							Utils.UnifyFileFullName(
							downloadSosWinFolder + Utils.PATH_SEPARATOR_WINDOWS_STRING +
							item.SourcePath),
							item.TargetPath,
							currentFileInfo.FileInfo.MD5,
							currentFileInfo.FileInfo.DriverInject);
							soswin_i++;
						}
						else
						{
							// Items without a container are copied directly and use the plain SOS
							// download folder.
							install_entries[install_i] = new InstallEntry(
							item.TargetPartition,
							Utils.UnifyFileFullName(
							downloadSosFolder + Utils.PATH_SEPARATOR_WINDOWS_STRING +
							item.SourcePath),
							item.TargetPath,
							currentFileInfo.FileInfo.MD5,
							currentFileInfo.FileInfo.DriverInject);
							install_i++;
						}
					}
				}
				else
				{
					// One missing file discards all entries built so far, so callers never get a
					// partial set.
					install_entries = new InstallEntry[0];
					soswim_entries = new InstallEntry[0];
					winrewim_entries = new InstallEntry[0];
					bRetVal = false;
					break;
				}
                    
			}
            return bRetVal;
        }

        /// <summary>
        /// Each of the install-result methods below works on the given installer path through a new
        /// InstallResultWrapper.
        /// </summary>
        public void CleanInstallResult(string installerPath)
        {
            InstallResultWrapper resultWrapper = new InstallResultWrapper();

            resultWrapper.Clean(installerPath);
        }

        public bool ParseInstallResult(string installerPath, out InstallResultInfo resultInfo)
        {
            bool retVal;
            InstallResultWrapper resultWrapper = new InstallResultWrapper();

            retVal = resultWrapper.Parse(installerPath, out resultInfo);
            return retVal;
        }

        public bool BuildInstallResult(string installerPath, InstallResultInfo resultInfo)
        {
            InstallResultWrapper resultWrapper = new InstallResultWrapper();
            bool retVal;

            retVal = resultWrapper.Build(installerPath, resultInfo);

            return retVal;
        }

        public void CleanDeployerResult()
        {
            DeployResultWrapper deployResultWrapper = new DeployResultWrapper();

            deployResultWrapper.Clean(_downloadRootPath);
        }

        /// <summary>
        /// strRetryUpdate is passed through unchanged, e.g. a retry code name; nothing is written
        /// when the root is null.
        /// </summary>
        public bool BuildDeployResult(List<InstallResultInfo> resultInfoList, string strRetryUpdate)
        {
            DeployResultWrapper deployResultWrapper = new DeployResultWrapper();
            bool retVal;

            if (_downloadRootPath != null)
                retVal = deployResultWrapper.Build(_downloadRootPath, strRetryUpdate, resultInfoList);
            else
            {
                retVal = false;
                Utils.Log.Warning("Can't build deploy result since downloadRootPath is null!");
            }

            return retVal;
        }

        /// <summary>
        /// True means that no locally saved Windows file differs from its manifest MD5. It is also
        /// true when the root is null.
        /// </summary>
        public bool AreWindowsFilesSignatureMatched(List<BackendFileInfo> windowsFiles)
            {
            bool retVal = true;
            if (_downloadRootPath == null)
            {
                Utils.Log.FatalIf((null == windowsFiles || 0 == windowsFiles.Count),
                    "windowsFiles should be empty since downloadRootPath is null!");
            }
            else
            {

                string localFilename;
                string localMD5;
                // The Windows folder configuration maps each manifest target path to the place
                // where the download was saved under the root.
                LocalFolderConfig folder = LocalFolderConfig.FindLocalFolderConfig(PartitionType.Windows);
                foreach (BackendFileInfo file in windowsFiles)
                {
                    localFilename = folder.GetLocalSavedFileFullPath(_downloadRootPath, file.FileInfo.TargetPath);
                    // Files not present locally are skipped and count as matching.
                    if (File.Exists(localFilename))
                    {
                        localMD5 = Utils.GenerateMD5FromFile(localFilename);
                        // MD5 strings are compared without regard to case, and the first mismatch
                        // ends the check.
                        if (!InnerUtils.isStringEqualIgoreCase(file.FileInfo.MD5, localMD5))
                        {
                            Utils.Log.Warning("File's signature isn't matched! File:" + localFilename
                                + ", MD5 backend:" + file.FileInfo.MD5 + ", local:" + localMD5);
                            retVal = false;
                            break;
                        }
                    }
                }

            }
            return retVal;

        }

        /// <summary>
        /// Set only in the constructor; every result and manifest path is built under it.
        /// </summary>
        private readonly string _downloadRootPath;
    }
}
