/*
 * Turns the signed backend manifest and the local manifests into per-partition work lists, and
 * then into one deployment build. ParseBackendFullFiles fills each partition's backend files,
 * delete nodes and registry changes, filtered by OS build and platform support.
 * ParseLocalFullFiles adds the files the local manifests record. ResolveUpdatedAndObsoleteFiles
 * keeps only backend files that differ from what is on disk and trims delete nodes, and
 * BuildManifestForDeployer merges every partition's results. The calls share one list from
 * PartitionFileListManage.createFullPartitionList and must run in that order, since each reads
 * fields the previous one set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Linq;
using utilities;
using utilities.Loggers;
using xmlhelper;

namespace PrisaRix
{
    static class ResolveFileList
    {
        #region Constant and readonly fields
        /// <summary>
        /// Size caps in bytes for each local manifest that LoadLocalManifestFile may read. A
        /// partition type not listed here makes that method throw, so every local manifest config
        /// type needs an entry.
        /// </summary>
        private readonly static Dictionary<PartitionType, long> _localMFSizeLimits = new Dictionary<PartitionType, long>() {
                { PartitionType.TorritixSupport, 500000},	//0.5M in case the local maniest grows too big when it's updated
                { PartitionType.ESP, 500000},	//0.5M in case the local maniest grows too big when it's updated
                { PartitionType.SOSWIM, 10000000},		//10M in case the local maniest grows too big when it's updated
                { PartitionType.WINREWIM, 10000000},	//10M in case the local maniest grows too big when it's updated
            };
        /// <summary>
        /// Compared against the unified ESP target path when deciding whether the bootloader file
        /// is left out of the update list.
        /// </summary>
        private const string m_bootfile = @"\EFI\Torritix\SOS\bootx64.efi";
        #endregion

        /// <summary>
        /// Returns true only when the signed content node loads and the private overload succeeds.
        /// A missing or empty path, an unloadable manifest or any exception gives false.
        /// minDUPVersion may already hold a parsed value even when false is returned, if a later
        /// step failed.
        /// </summary>
        public static bool ParseBackendFullFiles(string backendManifestFilePath, List<PartitionFileListManage> partitionFileListMngs, out Version minDUPVersion)
        {
            minDUPVersion = null;
            if (string.IsNullOrEmpty(backendManifestFilePath))
            {
                Utils.Log.Fatal("backendManifestFilePath in empty!");
                return false;
            }
            bool bRet = false;
            try
            {
                if (new FileInfo(backendManifestFilePath).Exists)
                {
                    XmlNode contentNode = UpdateChecker.GetSignedManifestContentNode(backendManifestFilePath);
                    if (contentNode != null)
                    {
                        bRet = ParseBackendFullFiles(contentNode, partitionFileListMngs, out minDUPVersion);
                        Utils.Log.FatalIf(bRet, "ParseBackendFullFiles failed!");
                    }
                    else
                    {
                        Utils.Log.Fatal("backendManifestFilePath load failed! " + backendManifestFilePath);
                        return false;
                    }
                }
                else
                {
                    Utils.Log.Fatal("backendManifestFilePath not exist! " + backendManifestFilePath);
                    return false;
                }

            }
            catch (Exception ex)
            {
                Utils.Log.Fatal("ParseFiles exception:" + ex);
                bRet = false;
            }

            // Runs after parsing so that the PlatformSupport flags the private overload set for
            // MainOS files are in place. Each partition's list is replaced by a new one holding
            // only supported files, and a null list becomes an empty one.
            if (bRet && partitionFileListMngs != null)
            {
                // Need resolve file based platform
                foreach(PartitionFileListManage partition in partitionFileListMngs)
                {

                    List<BackendFileInfo> resolvedFileList = new List<BackendFileInfo>();
                    if (partition.FullBackendFiles != null)
                    {
                        foreach(BackendFileInfo backendInfo in partition.FullBackendFiles)
                        {
                            if(backendInfo.FileInfo.PlatformSupport)
                            {
                                resolvedFileList.Add(backendInfo);
                                continue;
                            }
                            else
                            {
                                Utils.Log.Info(backendInfo.FileInfo.TargetPath + " is not platform support");
                            }
                        }
                    }
                    partition.FullBackendFiles = resolvedFileList;
                }
            }

            Utils.Log.Info("ParseBackendFullFiles1 isSuccessful:" + bRet.ToString());
            return bRet;
        }

        /// <summary>
        /// Only the first manifest config whose root tag occurs exactly once in the content is
        /// used, because the break after the partition loop ends the search whether parsing worked
        /// or not. Each partition whose backend manifest type matches that config gets files,
        /// delete nodes and registry changes appended, not replaced.
        /// </summary>
        private static bool ParseBackendFullFiles(XmlNode contentNode, List<PartitionFileListManage> partitionFileListMngs, out Version minDUPVersion)
        {
            Utils.Log.FatalIf(contentNode != null && partitionFileListMngs != null, "Coding miss! doc or partitionFileListMngs is null in ParseBackendFullFiles()!");
            minDUPVersion = null;
            bool bRet = false;
            XmlNodeList xmlRootNodes;
            XmlNode xmlRootNode;

            // Without an OS version the build name cannot be derived, so nothing is parsed and
            // false is returned.
            string osVer = Excal.SystemInfo.GetOsVer();
            if (string.IsNullOrEmpty(osVer))
            {
                Utils.Log.Error("ParseBackendFullFiles() get system\'s version failed");
                return bRet;
            }

            // suffix is the current build name. A file is kept only if its OsVersion equals it or
            // is "any", ignoring case.
            string suffix = Excal.SystemBuildInfo.GetInstace().GetCurrenBuildName(new Version(osVer));

            // For every destination partition (Driver, Apps)
            foreach (Backend.ManifestConfig manifestConfig in Backend.Manifests)
            {
                xmlRootNodes = Utils.SelectNodes(contentNode, manifestConfig.XmlRootNodeTag);

                if (xmlRootNodes != null && 1 == xmlRootNodes.Count)
                {
                    xmlRootNode = xmlRootNodes[0];
                    // A failed required-version parse ends the whole parse with false before any
                    // partition is touched.
                    bRet = Backend.ReqiredDUPVerConfig.Parse(xmlRootNode, out minDUPVersion);
                    if (!bRet)
                    {
                        break;
                    }
                    foreach (PartitionFileListManage partition in partitionFileListMngs)
                    {
                        Backend.PartitionConfig partitionConfig = Backend.PartitionConfig.GetPartitionConfig(partition.Type);
                        if(partitionConfig.GetManifestConfig().Type == manifestConfig.Type)
                        {
                            List<BackendFileInfo> targetFullPathOfFiles = null;
                            List<DeleteNodeInfo> deleteNds = null;
                            List<RegistryChangeInfo> regChangeNodes = null;
                            // On failure this break leaves only the partition loop. The break
                            // after that loop then leaves the manifest loop, so false is returned
                            // with earlier partitions already filled.
                            bRet = partitionConfig.ParseAllSubFiles(xmlRootNode, out targetFullPathOfFiles, out deleteNds, out regChangeNodes);
                            if (!bRet)
                            {
                                break;
                            }
                            bool mirrorPath = false;
                            if (targetFullPathOfFiles != null && 0 < targetFullPathOfFiles.Count)
                            {
                                foreach (BackendFileInfo f in targetFullPathOfFiles)
                                {
                                    // MainOS files get PlatformSupport from the MainOS path check,
                                    // run on the unified path without its leading separator, and
                                    // the public overload later drops those marked false. Files of
                                    // other partitions keep whatever flag the sub-file parse set.
                                    if(partition.Type == PartitionType.MainOS)
                                    {
                                        string targetPath = Utils.UnifyFileFullName(f.FileInfo.TargetPath);
                                        if(targetPath.StartsWith(Path.DirectorySeparatorChar.ToString()))
                                        {
                                            targetPath = targetPath.Substring(1);
                                        }
                                        f.FileInfo.PlatformSupport = MainOSPartition.IsVaildMainOSFile(targetPath);
                                        Utils.Log.WarningIf(f.FileInfo.PlatformSupport, targetPath + " is filtered due to mainos partition restriction");
                                    }
                                    // Example: with suffix "abc", an OsVersion of "ANY" or "Abc"
                                    // is kept and "xyz" is dropped. A null OsVersion throws here,
                                    // and the public overload's catch turns that into false.
                                    string fOsVer = f.FileInfo.OsVersion.ToLower();
                                    if (string.Equals(fOsVer, "any", StringComparison.OrdinalIgnoreCase) || string.Equals(fOsVer, suffix, StringComparison.OrdinalIgnoreCase))
                                    {
                                        partition.FullBackendFiles.Add(f);
                                    }
                                }
                                // Judged from the first parsed file only, even one the OS filter
                                // dropped: if backend target paths start with a separator, mirror
                                // delete targets are given the same leading separator before
                                // comparison.
                                if(targetFullPathOfFiles[0].FileInfo.TargetPath.StartsWith(Path.DirectorySeparatorChar.ToString()))
                                {
                                    mirrorPath = true;
                                }
                            }
                            if (deleteNds != null && deleteNds.Count > 0)
                            {
                                if (partition.DelNodesList == null)
                                {
                                    partition.DelNodesList = new List<DeleteNodeInfo>();
                                }
                                foreach (DeleteNodeInfo delnode in deleteNds)
                                {
                                    // Nodes whose Partition differs from this partition's type are
                                    // skipped.
                                    if (delnode.Partition == partition.Type)
                                    {
                                        Utils.Log.Debug("delete target: " + delnode.TargetPath + " ismirror:" + delnode.IsMirror.ToString());
                                        if (delnode.IsMirror)
                                        {
                                            string target = delnode.TargetPath;
                                            // Example: with mirrorPath true, a target "Drivers\x"
                                            // becomes "\Drivers\x". If a backend file has exactly
                                            // that TargetPath (case-sensitive ordinal comparison),
                                            // the mirror node is not added to the delete list.
                                            if(mirrorPath && target[0] != Path.DirectorySeparatorChar)
                                            {
                                                target = Path.DirectorySeparatorChar + target;
                                            }
                                            if (partition.FullBackendFiles.Exists(
                                                delegate(BackendFileInfo f) { return string.Equals(f.FileInfo.TargetPath, target); }))
                                            {
                                                Utils.Log.Debug(target + " mirror file doesn\'t add in the delete node list");
                                                continue;
                                            }
                                        }
                                        partition.DelNodesList.Add(delnode);
                                    }
                                }
                            }
                            // Registry changes follow the same rule: the list is created on first
                            // use, and only entries for this partition's type are appended.
                            if (regChangeNodes != null && regChangeNodes.Count > 0)
                            {
                                if (partition.RegChangesList == null)
                                {
                                    partition.RegChangesList = new List<RegistryChangeInfo>();
                                }
                                foreach (RegistryChangeInfo regChange in regChangeNodes)
                                {
                                    if (regChange.Partition == partition.Type)
                                    {
                                        Utils.Log.Debug("regChangeNode Partition: " + regChange.Partition + " Container:" + regChange.Container);
                                        partition.RegChangesList.Add(regChange);
                                    }
                                }
                            }
                        }
                    }
                    break;
                }
            }

            Utils.Log.Info("ParseBackendFullFiles2 isSuccessful:" + bRet.ToString());
            return bRet;
        }

        /// <summary>
        /// Uses the same load checks as ParseBackendFullFiles but reads only the SOS version.
        /// Returns false on an empty path, a missing file, unloadable content or any exception, and
        /// ver stays null unless parsing set it.
        /// </summary>
        public static bool ParseSOSVersionInfo(string backendManifestFilePath,out Version ver)
        {
            bool bRet = false;
            ver = null;
            if (string.IsNullOrEmpty(backendManifestFilePath))
            {
                Utils.Log.Fatal("backendManifestFilePath in empty!");
                return false;
            }
            try
            {
                if (new FileInfo(backendManifestFilePath).Exists)
                {
                    XmlNode contentNode = UpdateChecker.GetSignedManifestContentNode(backendManifestFilePath);
                    if (contentNode != null)
                    {
                        bRet = ParseBackendVersion(contentNode, out ver);
                        Utils.Log.FatalIf(bRet, "ParseBackendFullFiles failed!");
                    }
                    else
                    {
                        Utils.Log.Fatal("backendManifestFilePath load failed! " + backendManifestFilePath);
                        return false;
                    }
                }
                else
                {
                    Utils.Log.Fatal("backendManifestFilePath not exist! " + backendManifestFilePath);
                    return false;
                }

            }
            catch (Exception ex)
            {
                Utils.Log.Fatal("ParseFiles exception:" + ex);
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// As in the backend file parse, only the first manifest config whose root tag appears
        /// exactly once is consulted. Its parse result is returned whether it succeeded or not.
        /// </summary>
        private static bool ParseBackendVersion(XmlNode contentNode,out Version version)
        {
            version = null;
            XmlNodeList xmlRootNodes;
            bool bRet = false;
            foreach (Backend.ManifestConfig manifestConfig in Backend.Manifests)
            {
                xmlRootNodes = Utils.SelectNodes(contentNode, manifestConfig.XmlRootNodeTag);
                if(xmlRootNodes != null && 1 == xmlRootNodes.Count)
                {
                    bRet = Backend.SOSVerConfig.Parse(xmlRootNodes[0], out version);
                    if (bRet)
                        break;//get it just break now
                    break;
                }
            }

            Utils.Log.Info("ParseBackendVersion isSuccessful:" + bRet.ToString());
            return bRet;
        }

        // GetLocalFiles
        public static bool ParseLocalFullFiles(List<PartitionFileListManage> partitionFileListMngs)
        {
            // Always returns true. A missing, oversized or unreadable local manifest just leaves
            // that partition's FullLocalFiles unchanged. Files are appended, so the lists should
            // be fresh, as after construction or Reset, before the call.
            Utils.Log.Debug("ParseLocalFullFiles enter");
            Utils.Log.FatalIf(partitionFileListMngs != null && partitionFileListMngs.Count == Backend.Partitions.Count, "Coding miss");

            XmlDocument doc;
            XmlNodeList xmlRootNodes;
            List<LocalFileInfo> localFiles = null;
            foreach (Local.ManifestConfig manifestConfig in Local.Manifests)
            {
                // LoadLocalManifestFile throws for a type absent from the size table. That
                // exception is not caught here, so it leaves this method.
                doc = LoadLocalManifestFile(manifestConfig.GetManifestPath(), manifestConfig.Type);
                if (doc != null)
                {
                    // GetElementsByTagName searches the whole document and exactly one match is
                    // required. Zero or several matches add no local files from this manifest to
                    // any partition.
                    xmlRootNodes = doc.GetElementsByTagName(manifestConfig.XmlRootNodeTag);
                    if (xmlRootNodes != null && 1 == xmlRootNodes.Count)
                    {
                        foreach (PartitionFileListManage partition in partitionFileListMngs)
                        {
                            // localFiles is set again by each parse (an out argument), so it is
                            // added only when the parse succeeds and the type matches.
                            if (partition.Type == manifestConfig.Type &&
                                manifestConfig.ParseAllSubFiles(xmlRootNodes[0], out localFiles))
                            {
                                if (localFiles != null && 0 < localFiles.Count)
                                {
                                    partition.FullLocalFiles.AddRange(localFiles);
                                }
                            }
                        }
                    }
                }
            }
            Utils.Log.Info("ParseLocalFullFiles Exists");
            return true;
        }

        //compare delNodes with local and backend to delete the no exists nodes
        //There are only Driver & Applications
        private static bool ResolveDeleteFiles(ref List<DeleteNodeInfo> delNodes, List<BackendFileInfo> backendList, List<LocalFileInfo> localeList)
        {
            // Early exits keep the list as it is when there is nothing to compare against locally,
            // but clear it when the backend has no files at all. Example: 3 nodes, 2 local files
            // and 0 backend files give an empty list. Every path returns true.
            if (delNodes == null || delNodes.Count == 0)
            {
                return true;
            }

            if (localeList == null || localeList.Count == 0)
            {
                return true;
            }

            if (backendList == null || backendList.Count == 0)
            {
                delNodes.Clear();
                return true;
            }

            // Path style is judged from the first local file and the first delete node only. If
            // local paths begin with a separator and delete targets do not, each target gets one
            // prepended before the prefix matches below.
            bool useLocalePath = false;
            if (localeList[0].TargetPath.StartsWith(Path.DirectorySeparatorChar.ToString()) && !delNodes[0].TargetPath.StartsWith(Path.DirectorySeparatorChar.ToString()))
            {
                useLocalePath = true;
            }

            Utils.Log.Debug("Local manifest count: " + localeList.Count);
            // iterate the delete node list to find the first one under current folder
            for (int i = delNodes.Count - 1; i >= 0; i--)
            {
                DeleteNodeInfo node          = delNodes[i];
                string         target;

                if (!useLocalePath)
                {
                    target = node.TargetPath;
                }
                else
                {
                    target = Path.DirectorySeparatorChar + node.TargetPath;
                }
                
                // A mirror node survives only when some local file under its target is absent from
                // the backend list, compared by exact path equality. Example: with local "\M\a"
                // and "\M\b" and backend "\M\a", the node is kept. If the backend also has "\M\b",
                // or no local file starts with "\M", the node is removed.
                if (node.IsMirror)
                {
                    bool localeFilefiltered = false;
                    //because the mirrorfolder path is not same as local file name need remove these files.
                    foreach (LocalFileInfo info in localeList)
                    {
                        if (PartitionType.SOSWIM == node.Partition)
                        {
                            Utils.Log.Debug("localemanidest target: " + info.TargetPath);
                        }
                        //localeFile is a mirror file
                        if (info.TargetPath.StartsWith(target))
                        {
                            //if localeFile not exist on backend. this file need be deleted.
                            if(!backendList.Exists(delegate(BackendFileInfo e) { return e.FileInfo.TargetPath.Equals(info.TargetPath);}))
                            {
                                localeFilefiltered = true;
                                break;
                            }
                        }
                    }
                    if(!localeFilefiltered)
                    {
                        Utils.Log.Debug("Remove node need to delete mirror path: " + target);
                        delNodes.RemoveAt(i);
                    }
                }
                else
                {
                    Utils.Log.Debug("NoMirror target: " + target);
                    //using StartWith to find out one file under this directory
                    if (!localeList.Exists(delegate(LocalFileInfo e) { return e.TargetPath.StartsWith(target); }))
                    {
                        Utils.Log.Debug("Remove target:" + target);
                        delNodes.RemoveAt(i); // remove the invalid one from the original delete node list
                    }
                }
                // Be aware, the delete nodes were not compared with the backend files.
            }

            return true;
        }

        // Handle the leftovers in backend and local
        public static bool ResolveUpdatedAndObsoleteFiles(List<PartitionFileListManage> partitionFileListMngs, bool isPrevious = false)
        {
            Utils.Log.FatalIf(partitionFileListMngs != null, "Coding miss");

            // Partitions with no backend files are skipped entirely, so their UpdatedFiles keeps
            // its previous value. SetUpdatedFiles checks that UpdatedFiles is still null, so
            // partitions should come fresh from parsing or Reset. Always returns true.
            foreach (PartitionFileListManage partition in partitionFileListMngs)
            {
                List<BackendFileInfo> existsUpdatedFiles = new List<BackendFileInfo>(partition.FullBackendFiles);
                if (null != existsUpdatedFiles && 0 < existsUpdatedFiles.Count)
                {
                    Local.ManifestConfig localManifestConfig = Local.ManifestConfig.GetManifestConfig(partition.Type);
                    // Without a local manifest config, MainOS excepted, nothing is compared and
                    // every backend file is treated as updated. FatalIf logs unless the partition
                    // is Windows, and the reverse holds in the else branch.
                    if (localManifestConfig == null && PartitionType.MainOS != partition.Type)
                    {
                        Utils.Log.FatalIf(PartitionType.Windows == partition.Type, null);
                    }
                    else
                    {
                        Utils.Log.FatalIf(!(PartitionType.Windows == partition.Type), null);

                        // Delete nodes are cleared for WINREWIM; BuildManifestForDeployer does not
                        // read them for that partition anyway.
                        if (partition.Type == PartitionType.WINREWIM)
                        {
                            if (partition.DelNodesList != null)
                            {
                                partition.DelNodesList.Clear();
                            }
                        }
                        else
                        {
                            //compare delNodes with local and backend to delete the no exists nodes
                            ResolveDeleteFiles(ref partition.DelNodesList, partition.FullBackendFiles, partition.FullLocalFiles);
                        }
                        // Working copy of the local files. Each file matched by name is removed,
                        // so a local file pairs with at most one backend file.
                        List<LocalFileInfo> existsObsoleteLocalFiles = new List<LocalFileInfo>(partition.FullLocalFiles);
                        bool alreadyRemoved = false;
                        List<DriverFileInfo> driveMFileInfoList = null;
                        // Walking backwards means removing the current backend file, the one at
                        // index i, never shifts entries still to be checked.
                        for (int i = existsUpdatedFiles.Count - 1; 0 <= i; --i)
                        {
                            BackendFileInfo backendFile = existsUpdatedFiles[i];

                            LocalFileInfo matchedLocalFile = existsObsoleteLocalFiles.Find(delegate(LocalFileInfo o) { return o.hasSameFileName(backendFile); });
                            // For MainOS the disk is checked directly. The file is dropped when it
                            // already exists with the same MD5, or when its path fails the MainOS
                            // check (see hasSameMainOSLocalFile).
                            if(partition.Type == PartitionType.MainOS && hasSameMainOSLocalFile(backendFile))
                            {
                                existsUpdatedFiles.Remove(backendFile);
                                alreadyRemoved = true;
                            }
                            // A same-name local file always leaves the working list. The backend
                            // file is dropped as already current only when isSameFile also holds.
                            if (matchedLocalFile != null)
                            {
                                if (matchedLocalFile.isSameFile(backendFile))
                                {
                                    // one item found to be the same in both updated file list and obsolete local file list
                                    existsUpdatedFiles.Remove(backendFile);
                                    alreadyRemoved = true;
                                }

                                // found one(whatever same or not), remove it from the obsolete local file list
                                existsObsoleteLocalFiles.Remove(matchedLocalFile);
                            }

                            // For SOSWIM files marked for driver injection, the driver manifest
                            // list is loaded the first time it is needed in this partition and
                            // reused afterwards. The file is dropped when an entry matches both
                            // its target path and its MD5.
                            if (partition.Type == PartitionType.SOSWIM && backendFile.FileInfo.DriverInject)
                            {
                                if (driveMFileInfoList == null)
                                {
                                    SOSDrvManifest.GetDrvInfoList(out driveMFileInfoList);
                                }
                                if(driveMFileInfoList != null && driveMFileInfoList.Count > 0)
                                {
                                    if (driveMFileInfoList.Exists(delegate(DriverFileInfo item) 
                                    {
                                        return  item.IsMatched(backendFile.FileInfo.TargetPath, backendFile.FileInfo.MD5);
                                    }))
                                    {
                                        existsUpdatedFiles.Remove(backendFile);
                                        MBLog.Logger.Info("driverInfo removed now:" + driveMFileInfoList.Count);
                                    }
                                }
                            }

                            // On ESP, the bootloader file is dropped when no earlier check removed
                            // it, its unified target path contains m_bootfile, and that file
                            // already exists on the ESP.
                            if (partition.Type == PartitionType.ESP && !alreadyRemoved &&
                                Utils.UnifyFileFullName(backendFile.FileInfo.TargetPath).Contains(m_bootfile) &&
                                sosinstaller.IsEspFileExist(m_bootfile))
                            {
                                MBLog.Logger.Info("Excalibur is enbaled. Remove bootlaoder from update file list.");
                                existsUpdatedFiles.Remove(backendFile);
                            }

                            // Cleared for each file so the ESP check sees only removals made for
                            // the current file.
                            alreadyRemoved = false;
                        }//for (int i = existsUpdatedFiles.Count - 1; 0 <= i; --i)
                    }

                    // The files still listed are missing locally or differ. A non-empty list gets
                    // its URLs rebuilt with isPrevious; an empty one leaves UpdatedFiles null, and
                    // the deployer then adds no files for this partition.
                    partition.SetUpdatedFiles(existsUpdatedFiles,isPrevious);

                    partition.ObsoleteLocalFiles = null;
                }
            }

            Utils.Log.Info("ResolveUpdatedAndObsoleteFiles Exists");
            return true;
        }

        //isSameFile: true :if target MD5 = local MD5  ,Update
        //false :if target MD5 != local MD5  ,Add
        private static bool hasSameMainOSLocalFile(BackendFileInfo backendFile)
        {
            // Returns true when the backend file needs no update. That is when its path, unified
            // and stripped of one leading separator, fails the MainOS check, or when the mapped
            // local file exists with an MD5 equal to the manifest's, ignoring case. Example:
            // "\Windows\x.dll" is checked as "Windows\x.dll" and hashed at its local full path.
            string targetPath = Utils.UnifyFileFullName(backendFile.FileInfo.TargetPath);
            if(targetPath.StartsWith(Path.DirectorySeparatorChar.ToString()))
            {
                targetPath = targetPath.Substring(1);
            }
            if (!MainOSPartition.IsVaildMainOSFile(targetPath))
            {
                return true;
            }
            targetPath = MainOSPartition.GetLocalFullPath(targetPath);
            return File.Exists(targetPath) && InnerUtils.isStringEqualIgoreCase(Utils.GenerateMD5FromFile(targetPath), backendFile.FileInfo.MD5);
        }

        //If downloadBaseFolder is empty, there is no need to parse the backendFolder and offlineFolder <= No longer true. Also required for VerifyTreeFile
        public static bool BuildManifestForDeployer(string downloadBaseFolder, List<PartitionFileListManage> partitionFileListMngs, bool isPrevious = false)
        {
            // Merges all partitions into one Deployment build. Windows files become
            // installers under the local full path; other partitions become copy items under the
            // partition sub-path.
            bool bRet;

            // Build the Deployment.xml
            List<xmlhelper.Win.InstallerInfo> backendInstallerList = new List<xmlhelper.Win.InstallerInfo>();
            // Collected across all partitions and passed to Deployment.Build in a single call.
            List<SOSCopyItem> copyFiles = new List<SOSCopyItem>();
            List<DeleteNodeInfo> delList = new List<DeleteNodeInfo>();
            List<RegistryChangeInfo> regList = new List<RegistryChangeInfo>();
            // Partitions with null UpdatedFiles add no files, but they still contribute their
            // delete and registry nodes below.
            foreach (PartitionFileListManage partition in partitionFileListMngs)
            {
                if (partition.UpdatedFiles != null)
                {
                    Local.LocalFolderConfig localFolderConfig = Local.LocalFolderConfig.FindLocalFolderConfig(partition.Type);
                    if (PartitionType.Windows == partition.Type)
                    {
                        // Windows files become installer entries built from the file info, with
                        // the local folder's full path added through AddPrevPath.
                        string prefFullPath = localFolderConfig.GetFullPath();
                        foreach (BackendFileInfo f in partition.UpdatedFiles)
                        {
                            xmlhelper.Win.InstallerInfo inst = new xmlhelper.Win.InstallerInfo(f.FileInfo as xmlhelper.Win.InstallerInfo);
                            if (inst != null)
                            {
                                inst.AddPrevPath(prefFullPath);
                                backendInstallerList.Add(inst);
                            }
                        }
                    }
                    else
                    {
                        // Each copy item's local path is the partition sub-path joined to the raw
                        // TargetPath and then unified. Its scope is the partition config's XML
                        // attribute value.
                        string prefSubPath = localFolderConfig.GetSubPath();
                        string scope = Backend.PartitionConfig.GetPartitionConfig(partition.Type).XmlAttributeValue;
                        foreach (BackendFileInfo f in partition.UpdatedFiles)
                        {
                            SOSCopyItem item = new SOSCopyItem(Utils.UnifyFileFullName(prefSubPath + f.FileInfo.TargetPath),
                                // Important!!!  The original key doesn't support "/" in file name! So no operations should be done between Backend manifest and it.
                                scope, f.FileInfo.TargetPath, f.FileInfo.Container, f.FileInfo.DriverInject, true);
                            copyFiles.Add(item);
                        }
                    }

                }

                // Delete nodes are gathered only from TorritixSupport, SOSWIM and ESP, in
                // partition-list order.
                if (partition.Type == PartitionType.TorritixSupport || partition.Type == PartitionType.SOSWIM || partition.Type == PartitionType.ESP) // / Skip WINREWIM, and we also have to priortize ESP partition over APM
                {
                    if (partition.DelNodesList != null && partition.DelNodesList.Count() > 0)
                    {
                        Utils.Log.Debug("delNodes Add " + partition.Type + " count " + partition.DelNodesList.Count);
                        delList.AddRange(partition.DelNodesList);
                    }
                }
                // Registry changes are gathered only from TorritixSupport, SOSWIM and WINREWIM.
                if (partition.Type == PartitionType.TorritixSupport || partition.Type == PartitionType.SOSWIM || partition.Type == PartitionType.WINREWIM) // / Skip ESP partition, because BIOS should install later
                {
                    if (partition.RegChangesList != null && partition.RegChangesList.Count() > 0)
                    {
                        Utils.Log.Debug("regChangeNodes Add " + partition.Type + " count " + partition.RegChangesList.Count);
                        regList.AddRange(partition.RegChangesList);
                    }
                }
            }
            Utils.Log.Debug("delNodes " + delList.Count);
            Utils.Log.Debug("regChangeNodes " + regList.Count);
            // Build receives the download folder and the three base folders from the local folder
            // config, and its result is returned as it is.
            bRet = Deployment.Build(downloadBaseFolder, Local.LocalFolderConfig.GetSOSBaseFolder(), Local.LocalFolderConfig.GetSosWimBaseFolder(), Local.LocalFolderConfig.GetWinReWimBaseFolder(), 
                backendInstallerList, copyFiles, delList, regList, 30, 37, 32, isPrevious);
            Utils.Log.FatalIf(bRet, null);

            Utils.Log.Info("BuildManifestForDeployer isSuccessful:" + bRet.ToString());
            return bRet;
        }
        #region helper method
        /// <summary>
        /// Returns the loaded document, or null when the file is missing, is over the size cap for
        /// its type, or fails to load. An unknown type throws before the try block, so the caller
        /// sees that exception.
        /// </summary>
        private static XmlDocument LoadLocalManifestFile(string manifestFileFullName, PartitionType type)
        {
            Utils.Log.Debug("LoadLocalManifestFile enter. Type:" + type + ", fullName:" + manifestFileFullName);
            FileInfo fileInfo;
            XmlDocument doc = null;
            long currFileSize = 0;

            if(!(_localMFSizeLimits.ContainsKey(type)))
            {
                Utils.Log.Fatal("LoadLocalManifestFile wrong type! Not exists in _localMFSizeLimits! Type:" + type);
                throw new SystemException("LoadLocalManifestFile wrong type! Not exists in _localMFSizeLimits! Type:" + type);
            }
            long theMaxSizeAllowed = _localMFSizeLimits[type];
            Utils.Log.Debug("LoadLocalManifestFile enter. Type:" + type + ", maxSize:" + theMaxSizeAllowed);
            try
            {
                fileInfo = new FileInfo(manifestFileFullName);
                if (fileInfo.Exists)
                {
                    currFileSize = fileInfo.Length;
                    // Example: a 600000-byte ESP manifest exceeds its 500000 cap, so it is deleted
                    // and null is returned. A later ParseLocalFullFiles then finds no local files
                    // for ESP, and ResolveUpdatedAndObsoleteFiles keeps ESP backend files as
                    // updated apart from the bootloader check.
                    if (theMaxSizeAllowed < currFileSize)
                    {
                        // Delete the corrupted local manifest in case it might cause dead loop
                        Utils.Log.Fatal("LoadLocalManifestFile Local manifest is too big, might be corrupted! File:" + manifestFileFullName + ", length:" + currFileSize + ", maxSize:" + theMaxSizeAllowed);
                        try
                        {
                            // A failed delete is only logged, and null is still returned.
                            fileInfo.Delete();

                            Utils.Log.Info("LoadLocalManifestFile Corrupted local manifest was removed. File:" + manifestFileFullName + ", length:" + currFileSize);
                        }
                        catch (Exception ex)
                        {
                            Utils.Log.Error("LoadLocalManifestFile Failed to remove corrupted local manifest! File:" + manifestFileFullName + ", length:" + currFileSize + ", Exception:" + ex);
                        }
                    }
                    else
                    {
                        // Don't close doc.
                        doc = new XmlDocument();
                        doc.Load(manifestFileFullName);
                    }
                }

            }
            catch (Exception ex)
            {
                Utils.Log.Fatal("LoadLocalManifestFile failed. file:" + manifestFileFullName + ", Exception:" + ex);
                doc = null;
            }

            Utils.Log.Debug("LoadLocalManifestFile doc:" + doc);

            return doc;
        }
        #endregion
    }
}
