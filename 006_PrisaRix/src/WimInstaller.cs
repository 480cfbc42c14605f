using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Dism;
using Microsoft.Win32;
using utilities;
using xmlhelper;
using xmlhelper.Result;
using static PrisaRix.sosinstaller;

namespace PrisaRix
{
    /// <summary>
    /// Updates the WIM images on the recovery partitions: sos.wim on the support partition and
    /// winre.wim on the WinRE tools partition. Each image is copied to a local temp path, mounted
    /// read-write, changed (files, delete nodes, registry changes), rescanned, committed, renamed to
    /// its *_ready.wim name and copied over the partition's image. The outcome is written to
    /// install_result.xml.
    /// </summary>
    public class wiminstaller
    {
        private const string _global_log_pref = @"[WIMINSTALLER] ";

        /// <summary>
        /// Mount point of the ESP for the Deployer's ESP delete nodes.
        /// </summary>
        public static readonly string ESPMP = Path.Combine(DorviNor.MainOSContents.ExcaliburDataFolder, @"plugin\sos\esp");

        /// <summary>
        /// The sos.wim image is updated when it has entries, delete nodes or registry changes, then
        /// winre.wim when it has any and the first update succeeded. A null container means the
        /// image's default path on its partition. Returns true when every update succeeded; the
        /// result file holds the first failure.
        /// </summary>
        public static bool StartWimUpdate(InstallEntry[] sos_entries, string sos_container,
                                          InstallEntry[] wre_entries, string wre_container,
                                          string install_result_path,
                                          DismProgressCallback sos_progress, DismProgressCallback wre_progress,
                                          object sos_user_data, object wre_user_data,
                                          List<DeleteNodeInfo> delNodes, List<RegistryChangeInfo> registryChanges,
                                          List<BackendFileInfo> uefiOsFiles)
        {
            InstallResultGenerator gentor = new InstallResultGenerator();
            gentor.add_program_info(System.Reflection.Assembly.GetExecutingAssembly().GetName().Name,
                        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                        "Torritix Inc.");
            gentor.add_need_restart(false);

            InstallResultCode code = InstallResultCode.SUCCESS;
            string reason = null;
            if (sos_entries != null || HasChanges(PartitionType.SOSWIM, delNodes, registryChanges))
            {
                code = UpdateWim(true, sos_entries, sos_container, sos_progress, sos_user_data,
                                 delNodes, registryChanges, uefiOsFiles, ref reason);
            }
            if (code == InstallResultCode.SUCCESS && (wre_entries != null || HasChanges(PartitionType.WINREWIM, delNodes, registryChanges)))
            {
                code = UpdateWim(false, wre_entries, wre_container, wre_progress, wre_user_data,
                                 delNodes, registryChanges, null, ref reason);
            }

            gentor.add_returncode(code);
            gentor.add_fail_reason(reason);
            gentor.dump(install_result_path);
            MBLog.Logger.Info(_global_log_pref + "end: " + code);
            return code == InstallResultCode.SUCCESS;
        } // StartWimUpdate

        private static bool HasChanges(PartitionType part, List<DeleteNodeInfo> delNodes, List<RegistryChangeInfo> registryChanges)
        {
            return (delNodes != null && delNodes.Exists(e => e.Partition == part && !e.IsRegisterKey))
                || (registryChanges != null && registryChanges.Exists(e => e.Partition == part));
        }

        /// <summary>
        /// Mounts the image's partition, updates the image on it and unmounts the partition.
        /// </summary>
        private static InstallResultCode UpdateWim(bool isSos, InstallEntry[] entries, string container,
                                                   DismProgressCallback progress, object user_data,
                                                   List<DeleteNodeInfo> delNodes, List<RegistryChangeInfo> registryChanges,
                                                   List<BackendFileInfo> mirrorFiles, ref string reason)
        {
            string _log_pref = _global_log_pref + (isSos ? "SOSWIM: " : "WINREWIM: ");
            WimScanner.CompID partID = isSos ? WimScanner.CompID.SOS : WimScanner.CompID.WRE;
            string partMP = isSos ? WimScanner.SosMP : WimScanner.WreMP;
            string tempPath = isSos ? WimScanner.SosWimTempFullPath : WimScanner.WreWimTempFullPath;
            string relPath = string.IsNullOrEmpty(container) ? (isSos ? WimScanner.SosWimRelPath : WimScanner.WreWimRelPath)
                                                             : Utils.UnifyFileFullName(container).TrimStart(Path.DirectorySeparatorChar);
            MBLog.Logger.Info(_log_pref + "begin, image: " + relPath);

            if (!WimScanner.TryMountPartition(partID, partMP))
            {
                reason = _log_pref + "partition mount failed";
                return isSos ? InstallResultCode.FAIL_SOS_PARTITION_MOUNT : InstallResultCode.FAIL_WINRE_PARTITION_MOUNT;
            }

            InstallResultCode code;
            try
            {
                code = UpdateMountedWim(isSos, Path.Combine(partMP, relPath), tempPath, entries, progress, user_data,
                                        delNodes, registryChanges, mirrorFiles, _log_pref, ref reason);
            }
            catch (Exception ex)
            {
                code = InstallResultCode.FAIL_UNKNOWN;
                reason = _log_pref + ex.Message;
                MBLog.Logger.Error("{0} {1}\r\n{2}", _log_pref, ex.Message, ex.StackTrace);
            }
            FileUtils.DeleteFileQuietly(tempPath);

            if (!WimScanner.TryUnmountPartition(partID, partMP) && code == InstallResultCode.SUCCESS)
            {
                reason = _log_pref + "partition unmount failed";
                code = isSos ? InstallResultCode.FAIL_SOS_PARTITION_UNMOUNT : InstallResultCode.FAIL_WINRE_PARTITION_UNMOUNT;
            }
            return code;
        } // UpdateWim

        private static InstallResultCode UpdateMountedWim(bool isSos, string wimPath, string tempPath, InstallEntry[] entries,
                                                          DismProgressCallback progress, object user_data,
                                                          List<DeleteNodeInfo> delNodes, List<RegistryChangeInfo> registryChanges,
                                                          List<BackendFileInfo> mirrorFiles, string _log_pref, ref string reason)
        {
            string wimMP = isSos ? WimScanner.SosWimMP : WimScanner.WreWimMP;
            string readyPath = isSos ? WimScanner.SosWimReadyFullPath : WimScanner.WreWimReadyFullPath;
            PartitionType partType = isSos ? PartitionType.SOSWIM : PartitionType.WINREWIM;
            // Written beside the temp image and moved into place only once the image is replaced.
            string manTempPath = Path.ChangeExtension(tempPath, ".xml");

            if (!File.Exists(wimPath))
            {
                reason = _log_pref + "image not found: " + wimPath;
                return InstallResultCode.FAIL_LACK_FILE;
            }
            Utils.copy_entry(wimPath, tempPath);

            if (Directory.Exists(wimMP)) DismUtils.Instance.UnmountImage(wimMP, false);
            if (!DismUtils.Instance.MountImage(tempPath, wimMP, false, 1, progress ?? WimScanner.onDismProgress, user_data))
            {
                FileUtils.DeleteDirQuietly(wimMP, true);
                reason = _log_pref + "image mount failed: " + tempPath;
                return InstallResultCode.FAIL_MOUNT_WIM;
            }

            InstallResultCode code = InstallResultCode.FAIL_UNKNOWN;
            try
            {
                code = ApplyEntries(wimMP, entries, _log_pref, ref reason);
                if (code == InstallResultCode.SUCCESS)
                {
                    foreach (DeleteNodeInfo node in delNodes ?? new List<DeleteNodeInfo>())
                    {
                        if (node.Partition == partType && !node.IsRegisterKey && !sosinstaller.UninstallSimpleNode(wimMP, node, mirrorFiles))
                        {
                            code = InstallResultCode.FAIL_UNKNOWN;
                            reason = _log_pref + "delete failed: " + node.TargetPath;
                        }
                    }
                }
                if (code == InstallResultCode.SUCCESS && !ApplyRegistryChanges(wimMP, partType, registryChanges))
                {
                    code = InstallResultCode.FAIL_UNKNOWN;
                    reason = _log_pref + "registry change failed";
                }
                if (code == InstallResultCode.SUCCESS)
                {
                    WimScanner.GetWimScanFile();
                    Dictionary<string, List<string>> scanFiles = isSos ? WimScanner.SoswimFiles : WimScanner.WrewimFiles;
                    WimScanner.ExtendScanFiles(scanFiles, entries);
                    WimScanner.generate_manifest(isSos ? WimScanner.CompID.SOSWIM : WimScanner.CompID.WREWIM, wimMP, scanFiles, manTempPath);
                }
            }
            finally
            {
                // Commits only a complete update; any failure or exception discards the changes.
                if (!DismUtils.Instance.UnmountImage(wimMP, code == InstallResultCode.SUCCESS, progress, user_data)
                    && code == InstallResultCode.SUCCESS)
                {
                    code = InstallResultCode.FAIL_UNMOUNT_WIM;
                    reason = _log_pref + "image commit failed";
                }
                FileUtils.DeleteDirQuietly(wimMP, true);
            }
            if (code != InstallResultCode.SUCCESS) return code;

            // The ready image stays until the partition's image is replaced, so the WIM health
            // check can restore an image that is missing after an interrupted copy.
            FileUtils.DeleteFileQuietly(readyPath);
            File.Move(tempPath, readyPath);
            File.Delete(wimPath);
            if (!FileUtils.CopyFile(readyPath, wimPath))
            {
                reason = _log_pref + "image replace failed: " + wimPath;
                return InstallResultCode.FAIL_UNKNOWN;
            }
            FileUtils.DeleteFileQuietly(readyPath);

            string manPath = DorviNor.MainOSContents.GetPartLocalManPath(isSos ? DorviNor.MainOSContents.PartLabel_SOSWIM : DorviNor.MainOSContents.PartLabel_WINREWIM);
            Utils.CreateFileDirectory(manPath);
            File.Copy(manTempPath, manPath, true);
            FileUtils.DeleteFileQuietly(manTempPath);
            return InstallResultCode.SUCCESS;
        } // UpdateMountedWim

        /// <summary>
        /// Copies each entry into the mounted image and checks its MD5; a driver entry is injected
        /// into the image's driver store instead.
        /// </summary>
        private static InstallResultCode ApplyEntries(string wimMP, InstallEntry[] entries, string _log_pref, ref string reason)
        {
            foreach (InstallEntry ie in entries ?? new InstallEntry[0])
            {
                if (ie.DriverInject)
                {
                    DismSession session = DismUtils.Instance.OpenSessionForWimImage(wimMP);
                    bool added = DismUtils.Instance.AddDriver(session, ie.src, true, true);
                    DismUtils.Instance.CloseSessionForWimImage(session);
                    if (!added)
                    {
                        reason = _log_pref + "driver inject failed: " + ie.src;
                        return InstallResultCode.FAIL_UNKNOWN;
                    }
                    continue;
                }

                string dest = Path.Combine(wimMP, Utils.UnifyFileFullName(ie.dest).TrimStart(Path.DirectorySeparatorChar));
                Utils.copy_entry(ie.src, dest);
                if (!Utils.isFileMD5Matched(dest, ie.md5))
                {
                    reason = _log_pref + "MD5 mismatch @ " + dest;
                    return InstallResultCode.FAIL_CHECKSUM_ERROR;
                }
            }
            return InstallResultCode.SUCCESS;
        } // ApplyEntries

        /// <summary>
        /// Applies the image's registry changes to its offline hives. The first segment of a target
        /// path names the hive file in Windows\System32\config (SYSTEM, SOFTWARE...), the rest is the
        /// key. An action whose name starts with "delete" or "rename" deletes or renames (name_old to
        /// name) its objects, any other adds or sets them; an object of type "key" is a subkey, any
        /// other a value of the given kind.
        /// </summary>
        private static bool ApplyRegistryChanges(string imageRoot, PartitionType part, List<RegistryChangeInfo> registryChanges)
        {
            bool result = true;
            foreach (RegistryChangeInfo change in registryChanges ?? new List<RegistryChangeInfo>())
            {
                if (change.Partition != part) continue;
                foreach (TargetInfo target in change.TargetInfos)
                {
                    string[] hiveAndKey = target.Path.Split(new char[] { '\\' }, 2);
                    MBLog.Logger.Info(_global_log_pref + "registry change @ {0}\\{1}", target.Hive, target.Path);
                    if (!RegistryHelper.LoadOfflineHive(Path.Combine(imageRoot, "Windows", "System32", "config", hiveAndKey[0])))
                        return false;
                    try
                    {
                        using (RegistryKey root = Registry.Users.OpenSubKey(RegistryHelper.TempOfflineHiveRootName, true))
                        using (RegistryKey key = root.CreateSubKey(hiveAndKey.Length > 1 ? hiveAndKey[1] : string.Empty))
                        {
                            foreach (ActionInfo action in target.ActionInfos)
                            {
                                foreach (RegObjectInfo obj in action.ObjInfos)
                                {
                                    result &= ApplyRegObject(key, action.Name ?? string.Empty, obj);
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Every key under the loaded root is closed above, so the hive can unload.
                        result &= RegistryHelper.UnLoadOfflineHive();
                    }
                }
            }
            return result;
        } // ApplyRegistryChanges

        private static bool ApplyRegObject(RegistryKey key, string action, RegObjectInfo obj)
        {
            bool isKey = string.Equals(obj.Type, "key", StringComparison.OrdinalIgnoreCase);
            if (action.StartsWith("delete", StringComparison.OrdinalIgnoreCase))
                return isKey ? RegistryHelper.DeleteSubKey(key, obj.Name) : RegistryHelper.DeleteValue(key, obj.Name);
            if (action.StartsWith("rename", StringComparison.OrdinalIgnoreCase))
                return isKey ? RegistryHelper.RenameSubKey(key, obj.OldName, obj.Name) : RegistryHelper.RenameValue(key, obj.OldName, obj.Name);
            return isKey ? RegistryHelper.CreateSubKey(key, obj.Name) : RegistryHelper.SetKeyValue(key, obj.Name, obj.Value, obj.Kind);
        } // ApplyRegObject
    } // class wiminstaller
} // namespace PrisaRix
