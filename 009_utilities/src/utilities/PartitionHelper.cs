/*
 * Finds, mounts and unmounts disk partitions and volumes through WMI storage classes, the Win32
 * volume mount-point API and the SymlnkBroker link helpers. Volumes are located by file system
 * label, by a GUID inside their device ID, by drive letter or by disk and partition index. A
 * single match is mounted into a folder with Win32_Volume AddMountPoint and removed again with
 * DeleteVolumeMountPoint. The CompID-based Try and Test methods instead hand mounting to
 * SymlnkBroker and unmount by deleting the mount folder. The finder classes set partition_obj and
 * access_path in find(), which must run before customize_boot_config reads them, while SOSProfile
 * supplies the type GUIDs, labels and key file lists used to recognise each partition.
 */
using Torritix.Excalibur.NativeWrapper;
using MBLog;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace utilities
{
    public class PartitionHelper
    {
        /// <summary>
        /// Immutable snapshot of one MSFT_Volume instance as read by listAllVolumes; Driverletter
        /// is '\0' and Label is empty when the volume has none.
        /// </summary>
        public class VolumeInfo
        {
            public char Driverletter { get; private set; }
            public string Label { get; private set; }
            public string VolPath { get; private set; }
            public ulong VolSize { get; private set; }

            public VolumeInfo(char driverletter, string label, string volPath, ulong volSize)
            {
                this.Driverletter = driverletter;
                this.Label = label;
                this.VolPath = volPath;
                this.VolSize = volSize;
            }
            /// <summary>
            /// Example: letter D, label Data and size 1024 give "VolumeInfo { Driverletter:D,
            /// Label:Data, VolPath:&lt;path&gt;, VolSize:1024 }".
            /// </summary>
            public override string ToString()
            {
                StringBuilder builder = new StringBuilder("VolumeInfo {");
                builder.Append(" Driverletter:" + Driverletter.ToString()).Append(", Label:" + Label).Append(", VolPath:" + VolPath).Append(", VolSize:" + VolSize).Append(" }");
                return builder.ToString();
            }
        }
        /* ======================== public test API =======================*/

        private const string HardPartInfoFmt = "\\Device\\Harddisk{0}\\Partition{1}";
        /// <summary>
        /// WMI namespace of the Windows storage provider; joined with ":" and a class name it forms
        /// a class path, such as MSFT_Volume below or MSFT_Partition in the partition lookups.
        /// </summary>
        private const string mng_storage_namespace = "\\\\.\\ROOT\\Microsoft\\Windows\\Storage";
        private const string mng_class_vol_path = mng_storage_namespace + ":" + "MSFT_Volume";
        /// <summary>
        /// Property names read from MSFT_Volume instances; DriveLetter is also read from
        /// MSFT_Partition instances.
        /// </summary>
        private const string vol_prop_DriveLetter = "DriveLetter";
        private const string vol_prop_FileSystemLabel = "FileSystemLabel";
        private const string vol_prop_Path = "Path";
        private const string vol_prop_Size = "Size";

        /// <summary>
        /// Private constructor: the class is used only through its static members and nested types.
        /// </summary>
        private PartitionHelper()
        {
        }

        // list all volume info
        public static void listAllVolumes(out List<VolumeInfo> volumes)
        {
            Utils.Log.Info("listAllVolumes() enter");
            // The out list is replaced with a new one before the WMI query, so results are never
            // appended to a caller's earlier list.
            volumes = new List<VolumeInfo>();
            //get all instance
            ManagementClass mng_class_vol = new ManagementClass(mng_class_vol_path);
            ManagementObjectCollection obj_vols = mng_class_vol.GetInstances();
            Utils.Log.Info("listAllVolumes() GetInstances completed");
            VolumeInfo volObj;
            foreach (ManagementObject vol in obj_vols)
            {
                // Volumes without a drive letter or label report null here; they become '\0' and
                // an empty string so VolumeInfo holds no null for these two, while Path and Size
                // are cast with no null check.
                char driverletter = (vol[vol_prop_DriveLetter] == null) ? '\0' : (char)vol[vol_prop_DriveLetter];
                string label = (vol[vol_prop_FileSystemLabel] == null) ? string.Empty : (string)vol[vol_prop_FileSystemLabel];
                string volPath = (string)vol[vol_prop_Path];
                ulong volSize = (ulong)vol[vol_prop_Size];
                volObj = new VolumeInfo(driverletter, label, volPath, volSize);
                Utils.Log.Info("listAllVolumes Vol driverletter:" + driverletter + ", label:" + label + ", volSize:" + volSize + ", volPath:" + volPath);
                volumes.Add(volObj);
            }
            Utils.Log.Info("listAllVolumes() leave");
        }

        /// <summary>
        /// Formats the first Win32_Volume whose label equals TargetLabel ignoring case, returning
        /// true only when Format returns 0; no match, a nonzero code or an exception all give
        /// false.
        /// </summary>
        public static bool formatVolume(string TargetLabel, uint ClusterSize, bool EnableCompression, string FileSystem, string Label,
                                        bool QuickFormat, uint Version)
        {
            Utils.Log.Info("formatVolume() enter");
            bool result = false;
            Microsoft.WMI.Storage.Win32_Volume targetVol = null;
            foreach (Microsoft.WMI.Storage.Win32_Volume v in Microsoft.WMI.Storage.Win32_Volume.GetInstances())
            {
                if (TargetLabel.Equals(v.Label, StringComparison.OrdinalIgnoreCase))
                {
                    targetVol = v;
                    break;
                }
            }
            if (targetVol == null)
            {
                Utils.Log.Error("The Volume Could not be found");
                return result;
            }
            try
            {
                uint opResult = targetVol.Format((uint)targetVol.BlockSize, false, FileSystem, Label, true, 0);
                if (opResult == 0)
                {
                    Utils.Log.Info("Formatted.");
                    result = true;
                }
                else
                {
                    Utils.Log.Info("Format Failed.");
                    result = false;
                }
            }
            catch (Exception ex)
            {
                Utils.Log.Error(string.Format("Exception while Formatting the Volume: {0}", ex.Message));
            }
            Utils.Log.Info("formatVolume() leave");
            return result;
        }

        /// <summary>
        /// SOSWIM and WREWIM have no case in TryMountPartition or TryUnmountPartition, so those
        /// return false for them, except that TryUnmountPartition returns true when the path is
        /// already absent.
        /// </summary>
        public enum CompID { ESP, SOS, WRE, SOSWIM, WREWIM };

        /// <summary>
        /// Any existing directory at path is first deleted with its contents so the mount helper
        /// starts from an absent path. Only the SOS case reports the helper's own result; WRE and
        /// ESP count as mounted once their helper returns without throwing, and any exception is
        /// logged and gives false.
        /// </summary>
        public static bool TryMountPartition(CompID part, string path, List<string> targetKeyFiles = null)
        {
            bool retVal = false;
            try
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, true);

                switch (part)
                {
                    case CompID.SOS:
                        retVal = mount_dellsupport(path, null, true, targetKeyFiles);
                        break;
                    case CompID.WRE:
                        mount_wre(path, targetKeyFiles);
                        retVal = true;
                        break;
                    case CompID.ESP:
                        mount_esp(path);
                        retVal = true;
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("TryMountPartition() Exception:" + ex);
            }
            return retVal;
        }

        /// <summary>
        /// A missing path counts as already unmounted and returns true; otherwise each handled
        /// component is unmounted by deleting the mount folder, with exceptions logged and returned
        /// as false.
        /// </summary>
        public static bool TryUnmountPartition(CompID part, string path)
        {
            bool retVal = false;
            try
            {
                if (!Directory.Exists(path))
                    return true;

                switch (part)
                {
                    case CompID.SOS:
                        umount_dellsupport(path);
                        retVal = true;
                        break;
                    case CompID.WRE:
                        umount_wre(path);
                        retVal = true;
                        break;
                    case CompID.ESP:
                        umount_esp(path);
                        retVal = true;
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("TryUnmountPartition() Exception:" + ex);
            }
            return retVal;
        }

        /// <summary>
        /// The first unmount clears leftovers and the last restores the unmounted state; only the
        /// mount result is returned, so the cleanup calls do not change the answer.
        /// </summary>
        public static bool TestMountPartition(CompID part, string path, List<string> targetKeyFiles = null)
        {
            TryUnmountPartition(part, path);
            bool retVal = TryMountPartition(part, path, targetKeyFiles);
            TryUnmountPartition(part, path);
            return retVal;
        }
        /* =======================================================*/

        // find volume object by its file system label
        public static ManagementObject find_by_label(string keyword)
        {
            ManagementObject obj = null;
            string storage_namespace = mng_storage_namespace;
            string dir_class = "MSFT_Volume";
            // Null, empty or whitespace-only keywords return null before any WMI query is made.
            if (string.IsNullOrEmpty(keyword) || string.IsNullOrWhiteSpace(keyword))
                return obj;
            ManagementClass mng_obj = new ManagementClass(storage_namespace + ":" + dir_class);
            foreach (ManagementObject volume in mng_obj.GetInstances())
            {
                // Convert.ToString turns a null label into an empty string, so unlabeled volumes
                // never match the non-blank keyword; the first match in enumeration order wins.
                if (keyword.Equals(Convert.ToString(volume[vol_prop_FileSystemLabel]), StringComparison.OrdinalIgnoreCase))
                    return volume;
            }
            return obj;
        }

        //For a drive letter, get the partition(and hence the path to the parttiion).
        // Note : Only the first partition is considered
        public static PartitionPos find_partition_by_letter(string ltr)
        {
            string storage_namespace = mng_storage_namespace;
            string dir_class = "MSFT_Partition";
            var pos = new PartitionPos(null);
            ManagementClass mng_obj = new ManagementClass(storage_namespace + ":" + dir_class);
            foreach (ManagementObject partition in mng_obj.GetInstances())
            {
                if (Convert.ToInt32(partition["MbrType"]) == 0) //Basic Data Partition
                {
                    // ltr is compared as text with the single-character DriveLetter value, so for
                    // example "d" matches a partition with letter D.
                    if (ltr.Equals((partition[vol_prop_DriveLetter]).ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        pos.assign(partition);
                        return pos;
                    }
                }
            }
            // No matching partition gives null rather than the empty pos created above.
            return null;
        }

        // find volume information via WMI from instance path name
        private static System.Text.RegularExpressions.Regex RxGUID = new System.Text.RegularExpressions.Regex(@"([0-9a-fA-F]){8}(-([0-9a-fA-F]){4}){3}-([0-9a-fA-F]){12}");
        /// <summary>
        /// When keyword contains a GUID in 8-4-4-4-12 hex form, only that GUID is searched for;
        /// otherwise the whole keyword is used. For example, a volume path of the form
        /// \\?\Volume{GUID}\ reduces to the bare GUID. Backslashes and single quotes are escaped so
        /// the text stays inside the WQL string literal, and every Win32_Volume whose DeviceID
        /// contains it is returned.
        /// </summary>
        public static ManagementObjectCollection find_by_guid(string keyword)
        {
            if (0 < RxGUID.Match(keyword).Value.Length)
            {
                keyword = RxGUID.Match(keyword).Value;
            }

            string escaped = keyword.Replace("\\", "\\\\").Replace("'", "\\'");
            return new ManagementObjectSearcher(String.Format("select * from Win32_Volume where DeviceID like '%{0}%'", escaped)).Get();
        }

        // get mount-point for GUID based volume
        public static string get_mp_by_guid(string keyword)
        {
            // Only the first volume the query returns is used; its Name is returned when it names
            // an existing directory, and null is returned otherwise or when nothing matched.
            ManagementObjectCollection.ManagementObjectEnumerator it = find_by_guid(keyword).GetEnumerator();
            if (it.MoveNext())
            {
                string mp = (it.Current as ManagementObject).GetPropertyValue("Name").ToString();
                if (Directory.Exists(mp))
                    return mp;
            }
            return null;
        }

        // mount volume via volume info
        public static string mount_by_label(string keyword, string mountpoint)
        {
            // Bridges two WMI classes: the MSFT_Volume found by label supplies its Path, which
            // find_by_guid reduces to a GUID to find the Win32_Volume that mount calls
            // AddMountPoint on. It throws when no label matches, and mount throws unless exactly
            // one volume matches.
            ManagementObject vol = find_by_label(keyword);
            if (vol == null)
                throw new FailedToMountException("No partition found");
            return mount(find_by_guid(Convert.ToString(vol[vol_prop_Path])), mountpoint);
        }

        // mount volume via volume guid info
        public static string mount_by_guid(string keyword, string mountpoint)
        {
            // Throws FailedToMountException unless the GUID search yields exactly one volume.
            return mount(find_by_guid(keyword), mountpoint);
        }

        // create a folder for mountpoint
        public static string create_mp_dir(string dirname, string basename)
        {
            // Null or empty names throw; whitespace-only names are passed on to Path.Combine.
            if (dirname == null || dirname == string.Empty)
                throw new Exception("Invalid directoy name");
            if (basename == null || basename == string.Empty)
                throw new Exception("Invalid base name");

            var mountpoint = Path.Combine(dirname, basename);
            // CreateDirectory also returns a directory that already exists, so repeat calls are
            // allowed; either way the attributes are set to exactly hidden plus directory.
            Directory.CreateDirectory(mountpoint).Attributes = FileAttributes.Hidden | FileAttributes.Directory;
            return mountpoint;
        }

        // remove created mountpoint
        public static void remove_mp_dir(string mountpoint)
        {
            // A missing folder is ignored; Directory.Delete without recursion throws IOException
            // if the folder still has entries.
            if (Directory.Exists(mountpoint))
                Directory.Delete(mountpoint);
        }

        // mount partition of volume object
        public static string mount(ManagementObject obj, string mountpoint)
        {
            // Calls Win32_Volume AddMountPoint with the folder path and maps its return code: 0
            // returns mountpoint unchanged, 1 to 5 become FailedToMountException with the matching
            // reason, and any other code becomes "Unknown Error".
            uint ret = (uint)obj.InvokeMethod("AddMountPoint", new Object[] { mountpoint });
            switch (ret)
            {
                case 0: return mountpoint;
                case 1: throw new FailedToMountException("Access Denied");
                case 2: throw new FailedToMountException("Invalid Argument");
                case 3: throw new FailedToMountException("Specified Directory Not Empty");
                case 4: throw new FailedToMountException("Specified Directory Not Found");
                case 5: throw new FailedToMountException("Volume Mount Points Not Supported");
            }
            throw new FailedToMountException("Unknown Error");
        }

        public static string mount(ManagementObjectCollection objs, string mountpoint)
        {
            // Mounting is allowed only for exactly one match; zero or several matches throw, so an
            // ambiguous GUID fragment mounts nothing.
            int count = objs.Count;
            switch (count)
            {
                case 0:
                    throw new FailedToMountException("No partition found");
                case 1:
                    ManagementObjectCollection.ManagementObjectEnumerator it = objs.GetEnumerator();
                    if (it.MoveNext())
                    {
                        return mount(it.Current as ManagementObject, mountpoint);
                    }
                    else
                    {
                        throw new FailedToMountException("Can't get management object");
                    }
                default:
                    throw new FailedToMountException("More than one partition found");
            }
        }

        // umount partition object
        public static void umount(string mountpoint)
        {
            // Null, empty and non-reparse-point paths return quietly, so umount may be called on
            // folders that were never mounted.
            if (mountpoint == null || mountpoint == string.Empty)
                return;

            if (!isMounted(mountpoint))
                return;

            // Example: "C:\mp" becomes "C:\mp\", so DeleteVolumeMountPoint always receives a path
            // ending in a separator.
            if (mountpoint[mountpoint.Length - 1] != Path.DirectorySeparatorChar)
                mountpoint += Path.DirectorySeparatorChar;

             if (Directory.Exists(mountpoint))
                    {
                        if (!WinAPI.DeleteVolumeMountPoint(mountpoint))
                            throw new FailedToUmountException("System errno=" + Marshal.GetLastWin32Error());
                        }
        }

        public static bool isMounted(string mountpoint)
        {
            // A mounted folder is a reparse point, so this flag is the test; it does not tell a
            // volume mount point from other reparse points such as symbolic links.
            return new DirectoryInfo(mountpoint).Attributes.HasFlag(FileAttributes.ReparsePoint);
        }

        public static bool isDriveletter(string mountpoint)
        {
            // Paths starting with either separator are never drive letters; otherwise a path with
            // no parent directory counts, e.g. "D:\" gives a null directory name and true, while
            // "D:\mp" gives "D:\" and false.
            if (mountpoint.StartsWith(Convert.ToString(Path.DirectorySeparatorChar)) ||
                mountpoint.StartsWith(Convert.ToString(Path.AltDirectorySeparatorChar)) )
                return false;

            return String.IsNullOrEmpty(Path.GetDirectoryName(mountpoint));
        }

        public static void umount_all_by_guid(string keyword)
        {
            String mp = String.Empty;
            // Each pass re-queries the GUID and unmounts the path it reports, stopping once no
            // existing reparse-point directory is returned; several mount points of one volume are
            // removed one per pass.
            while (true)
            {
                mp = get_mp_by_guid(keyword);
                if (mp == null || !isMounted(mp))
                    break;
                umount(mp);
            }
        }

        // ------------ partition finders ------------- //
        public class PartitionFinder
        {
            /// <summary>
            /// Shared root under the common application data folder; each finder's default mount
            /// folder is a subfolder of it.
            /// </summary>
            public static readonly string path_base = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Torritix\SARemediation\PartitionFinder");

            /// <summary>
            /// partition_obj and access_path are set by the subclasses' find().
            /// </summary>
            public ManagementObject partition_obj;
            public ManagementObject volume_obj;
            public String access_path;

        }

        /// <summary>
        /// Returns the first DriveInfo whose volume label equals keyword ignoring case, or null;
        /// keyword must not be null.
        /// </summary>
        public static DriveInfo find_volume_by_label(string keyword)
        {
            foreach (DriveInfo drv in DriveInfo.GetDrives())
            {
                if (keyword.Equals(drv.VolumeLabel, StringComparison.OrdinalIgnoreCase))
                    return drv;
            }
            return null;
        }


        public class TorritixSupportFinder : PartitionFinder
        {
            public static readonly string default_mp_dellsupport = Path.Combine(path_base, "DELLSUPPORT");

            /// <summary>
            /// SymlnkBroker links the support partition at the default folder, and a returned
            /// position means success. The WMI partition is then looked up by that position, which
            /// can still leave partition_obj null if the lookup finds nothing. A null position logs
            /// and throws before either field is assigned.
            /// </summary>
            public void find()
            {
                Logger.Debug("TorritixSupportFinder.find() enter");
                PartitionPos pos = SymlnkBroker.mk_dellsupport_lnk(default_mp_dellsupport, null, true);
                if (pos != null)
                {
                    partition_obj = find_partition_by_index(pos);
                    access_path = default_mp_dellsupport;
                    Logger.Debug("TorritixSupportFinder.find() Found TorritixSupport access_path:" + access_path + ", Partition Pos:" + pos + ", object:" + partition_obj);
                    return;
                }
                Logger.Error("TorritixSupportFinder.find() Failed!");
                throw new Exception("TorritixSupportFinder.find() Failed!");
            }

            /// <summary>
            /// Scans MSFT_Partition instances with MbrType 0 for the one whose DiskNumber and
            /// PartitionNumber equal pos.disk_ind and pos.part_ind; WMI errors are logged and give
            /// null, the same as no match.
            /// </summary>
            private static ManagementObject find_partition_by_index(PartitionPos pos)
            {
                Logger.Debug("find_partition_by_index() enter. Position:" + pos);
                ManagementObject obj = null;
                String storage_namespace = mng_storage_namespace;
                String dir_class = "MSFT_Partition";
                int diskNumber;
                int partitionNumber;

                try
                {
                    ManagementClass mng_obj = new ManagementClass(storage_namespace + ":" + dir_class);
                    foreach (ManagementObject partition in mng_obj.GetInstances())
                    {
                        if (Convert.ToInt32(partition["MbrType"]) == 0) //Basic Data Partition
                        {
                            diskNumber = Convert.ToInt32(partition["DiskNumber"]);
                            partitionNumber = Convert.ToInt32(partition["PartitionNumber"]);
                            if ((diskNumber == pos.disk_ind) && (partitionNumber == pos.part_ind))
                            {
                                obj = partition;
                                break;
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    Logger.Error("find_partition_by_index() exception! Position:" + pos + ", Exception:" + exception);
                }
                Logger.Debug("find_partition_by_index() exit. Position:" + pos + ", object:" + obj);
                return obj;
            }

            /// <summary>
            /// Without mountpoint, SymlnkBroker searches recovery-type partitions for each base's
            /// key files; with one, the files are checked under that folder. WINPE is tested before
            /// UBUNTU, so a partition holding both file sets reports WINPE, and UNKNOWN means
            /// neither set is complete.
            /// </summary>
            public SOSProfile.SOSBASE check_sos_base(string mountpoint = null)
            {
                // SOSProfile's static constructor fills this dictionary before first use, so an
                // empty one means it was cleared afterwards.
                if (SOSProfile.dellsupport_crit_paths.Count == 0)
                    throw new Exception("SOS profile not initialized");

                if (mountpoint == null)
                {
                    ManagementObject t_pobj = null;
                    if ((t_pobj = SymlnkBroker.find_comp_by_files(SOSProfile.dellsupport_crit_paths[SOSProfile.SOSBASE.WINPE], SOSProfile.TORRITIX_SUPPORT_RECOVERY_GUID)) != null)
                        return SOSProfile.SOSBASE.WINPE;

                    if ((t_pobj = SymlnkBroker.find_comp_by_files(SOSProfile.dellsupport_crit_paths[SOSProfile.SOSBASE.UBUNTU], SOSProfile.TORRITIX_SUPPORT_RECOVERY_GUID)) != null)
                        return SOSProfile.SOSBASE.UBUNTU;
                }
                else
                {
                    if (pathsFound(SOSProfile.dellsupport_crit_paths[SOSProfile.SOSBASE.WINPE], mountpoint))
                        return SOSProfile.SOSBASE.WINPE;

                    if (pathsFound(SOSProfile.dellsupport_crit_paths[SOSProfile.SOSBASE.UBUNTU], mountpoint))
                        return SOSProfile.SOSBASE.UBUNTU;
                }

                return SOSProfile.SOSBASE.UNKNOWN;
            }

            /// <summary>
            /// True only if every listed file exists, so an empty list gives true. With path_root,
            /// each entry is joined to it, e.g. "X:\mp" and "sources\boot.sdi" check
            /// "X:\mp\sources\boot.sdi"; without it, entries are used as given, and relative ones
            /// resolve against the current directory.
            /// </summary>
            public bool pathsFound(List<string> paths, string path_root = null)
            {
                if (path_root != null)
                    foreach (string path in paths)
                    {
                        if (!File.Exists(Path.Combine(path_root, path)))
                            return false;
                    }
                else
                    foreach (string path in paths)
                    {
                        if (!File.Exists(path))
                            return false;
                    }
                return true;
            }
        }

        public class ESPFinder : PartitionFinder
        {
            public static readonly string default_mp_esp = Path.Combine(path_base, "ESP");

            /// <summary>
            /// Looks for the system partition first and falls back to a search by ESP key files.
            /// The found partition's position is linked at the default ESP folder, which becomes
            /// access_path, and the method throws if both searches return null.
            /// </summary>
            public void find()
            {
                PartitionPos pos = new PartitionPos(null);
                partition_obj = SymlnkBroker.find_system_part();
                if (partition_obj == null)
                    partition_obj = SymlnkBroker.find_esp_by_files();

                if (partition_obj != null)
                {
                    pos.assign(partition_obj);
                    SymlnkBroker.mksymlnk(pos, default_mp_esp);
                    access_path = default_mp_esp;
                    return;
                }

                throw new Exception("ESP not found");
            }
        }
        // ------------ type specific helpers ------------- //

        public static bool IsTorritixSupportPartitionExist()
        {
            // The no-argument form requires the WinPE key files, sos.wim and boot.sdi.
            return IsTorritixSupportPartitionExist(SOSProfile.dellsupport_crit_paths[SOSProfile.SOSBASE.WINPE]);
        }

        public static bool IsTorritixSupportPartitionExist(List<string> keyFiles)
        {
            // Searches partitions of the OEM support type GUID without a label argument first;
            // only if none match does it search recovery-type partitions that must also carry the
            // support label.
            bool res = false;
            List<PartitionPos> found = SymlnkBroker.FindPartitions(SOSProfile.TORRITIX_SUPPORT_OEM_GUID, keyFiles);
            if (found == null || 0 >= found.Count)
            {
                found = SymlnkBroker.FindPartitions(SOSProfile.TORRITIX_SUPPORT_RECOVERY_GUID, keyFiles, SOSProfile.TORRITIX_SUPPORT_LABEL);
            }
            if (found != null && 0 < found.Count)
                res = true;
            return res;
        }

        public static bool IsWinREPartitionExist()
        {
            return IsWinREPartitionExist(SOSProfile.wre_crit_paths);
        }

        public static bool IsWinREPartitionExist(List<string> keyFiles)
        {
            bool res = false;
            // Tries the recovery type with WINRE_LABEL, then WINRE2_LABEL, then with no label; the
            // last try runs only when keyFiles is non-empty, so the label-free search always has
            // key files to check.
            List<PartitionPos> found = SymlnkBroker.FindPartitions(SOSProfile.PARTITION_MSFT_RECOVERY_GUID, keyFiles, SOSProfile.WINRE_LABEL);
            if (found == null || 0 >= found.Count)
            {
                found = SymlnkBroker.FindPartitions(SOSProfile.PARTITION_MSFT_RECOVERY_GUID, keyFiles, SOSProfile.WINRE2_LABEL);
                if(found == null || 0 >= found.Count)
                {
                    if (0 < keyFiles.Count)
                    {
                        found = SymlnkBroker.FindPartitions(SOSProfile.PARTITION_MSFT_RECOVERY_GUID, keyFiles, null);
                    }
                }
            }

            if (found != null && 0 < found.Count)
                res = true;
            return res;
        }

        public static bool IsSOSBootWimAvaialable()
        {
            // Looks only for boot.sdi, through the same OEM-then-recovery search as above.
            return IsTorritixSupportPartitionExist(new List<string>() { SOSProfile.TORRITIX_SUPPORT_KEY_FILE_BOOT });
        }

        public static bool TryMountWREPartion(string wreMP)
        {
            // Requires only the WinRE boot.sdi, unlike IsWinREPartitionExist's default list, which
            // also has winre.wim.
            List<string> keyFiles = new List<string>() { SOSProfile.WRE_KEY_FILE_BOOT };
            return TryMountPartition(CompID.WRE, wreMP, keyFiles);
        }

        /// <summary>
        /// Returns true when SymlnkBroker returns the position it linked and false when it returns
        /// null; by default no relative file path is given and isDirectory is true.
        /// </summary>
        public static bool mount_dellsupport(string mountpoint, string targetFileRelativePath = null, bool isDirectory = true, List<string> targetKeyFiles = null)
        {
            PartitionPos target = (PartitionPos)SymlnkBroker.mk_dellsupport_lnk(mountpoint, targetFileRelativePath, isDirectory, targetKeyFiles);
            return target != null;
        }
        /// <summary>
        /// Each of the three unmount helpers only removes the mount folder through remove_mp_dir;
        /// none dismounts anything through WMI.
        /// </summary>
        public static void umount_dellsupport(string mountpoint)
        {
            remove_mp_dir(mountpoint);
        }

        /// <summary>
        /// Unlike mount_dellsupport, the ESP and WinRE mount helpers return no result, so callers
        /// learn of failure only through exceptions.
        /// </summary>
        public static void mount_esp(string mountpoint)
        {
            SymlnkBroker.mk_esp_lnk(mountpoint);
        }
        public static void umount_esp(string mountpoint)
        {
            remove_mp_dir(mountpoint);
        }

        public static void mount_wre(string mountpoint, List<string> targetKeyFiles = null)
        {
            SymlnkBroker.mk_winre_lnk(mountpoint, targetKeyFiles);
        }
        public static void umount_wre(string mountpoint)
        {
            remove_mp_dir(mountpoint);
        }

        /// <summary>
        /// Acts only when the support partition is WinPE-based. It resolves that partition either
        /// from a drive-letter access path or from the finder's partition_obj, and throws when the
        /// letter matches no partition. Both finders must have run find() first so that access_path
        /// and partition_obj are set.
        /// </summary>
        public static void customize_boot_config(TorritixSupportFinder ds_finder, ESPFinder esp_finder)
        {
            if (SOSProfile.SOSBASE.WINPE == ds_finder.check_sos_base())
            {
                String bcd_path = Path.Combine(@"EFI\Torritix\SOS", "BCD");
                // bcd_path is joined to the ESP finder's access path, so the BCD file checked
                // below sits on the ESP itself, not on the support partition.
                String espbcd_path = Path.Combine(esp_finder.access_path, bcd_path);
                String bat_path = Path.Combine(Path.GetTempPath(), "custbcd.bat");
                PartitionPos target;
                if (isDriveletter(ds_finder.access_path))
                {
                    if ((target = find_partition_by_letter(ds_finder.access_path)) == null)
                    {
                        throw new Exception(String.Format("{0} not found in volume", SOSProfile.TORRITIX_SUPPORT_LABEL));
                    }
                }
                else
                {
                    target = new PartitionPos(null);
                    target.assign(ds_finder.partition_obj);
                }
                // The BCD must already be on the ESP at EFI\Torritix\SOS; nothing here creates it.
                if (!File.Exists(espbcd_path))
                {
                    throw new Exception(String.Format("{0} not found in volume", espbcd_path));
                }
            }
        }


        public static string GetSymbolicLinkTarget(PartitionPos PosObj)
        {
            // Example: disk_ind 0 and part_ind 2 give \Device\Harddisk0\Partition2, an
            // object-manager symbolic link opened here for query access.
            string DeviceName = String.Format(HardPartInfoFmt, PosObj.disk_ind, PosObj.part_ind);
            Logger.Info("Entering GetSymbolicLinkTarget with DeviceName : " + DeviceName);
            SafeFileHandle Handle;
            WinAPI.OBJECT_ATTRIBUTES attr = new WinAPI.OBJECT_ATTRIBUTES(DeviceName,WinAPI.Constants.OBJ_CASE_INSENSITIVE);
            int retVal = WinAPI.NtOpenSymbolicLinkObject(out Handle, WinAPI.Constants.SYMBOLIC_LINK_QUERY, ref attr);
            // A negative NTSTATUS means failure, and both the open and the query log it and return
            // null.
            if (retVal < 0)
            {
                Logger.Error("NtOpenSymbolicLinkObject failed with return code {0:X}: ", retVal);
                return null;
            }
            int Size = 0;
            // The result string is pre-sized to 512 characters as the query buffer; the handle is
            // disposed before the query status is checked, so both outcomes release it.
            WinAPI.UNICODE_STRING ResultString = new WinAPI.UNICODE_STRING(new string(' ', 512));
            retVal = WinAPI.NtQuerySymbolicLinkObject(Handle, out ResultString, out Size);
            Handle.Dispose();
            if (retVal < 0)
            {
                Logger.Error("NtQuerySymbolicLinkObject failed with return code {0:X}: ", retVal);
                return null;
            }
            Logger.Info("Leaving GetSymbolicLinkTarget with  : " + ResultString.ToString());
            return ResultString.ToString();
        }
    }
}
