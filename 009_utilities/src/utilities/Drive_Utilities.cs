/*
 * Answers questions about the machine's volumes and disks through WMI: it lists logical disks as
 * Volume objects, classifies them by label and by the bus type of the drives under their
 * partitions, maps paths, drive letters and serial numbers to one another, and registers polling
 * watchers for USB and physical-disk arrival and removal. Most checks walk Volume, then
 * partitions, then Drives and look at BusType, so their result depends on how Volume fills those
 * lists. FindHDD caches its answer in shared static fields under a lock. HasValidWin10Partition
 * probes the internal fixed drives for configured critical files.
 */
using DorviNorWinRE;
using Microsoft.Dism;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Windows.Forms;
namespace utilities
{
    public class Drive_Utilities
    {
        #region Public enums, constant variables, variables

        /// <summary>
        /// WMI namespace paths; the queries below join one of them to a class name with ':' to form
        /// a class path, e.g. CIM_NAMESPACE + ':' + WIN32_LOGICALDISK.
        /// </summary>
        public static string STORAGE_NAMESPACE = @"\\.\ROOT\Microsoft\Windows\Storage";
        public static string CIM_NAMESPACE = @"\\.\Root\cimv2";
        public static string VOLENC_NAMESPACE = @"\\.\Root\CIMV2\Security\MicrosoftVolumeEncryption";
        public enum InterfaceType : int
        {
            SCSI = 0,
            HDC = 1,
            IDE = 2,
            USB = 3,
            _1394 = 4,
            Unknown = 5
        }

        public static string WIN32_LOGICALDISK = @"Win32_LogicalDisk";
        public static string WIN32_DISKDRIVE = @"Win32_DiskDrive";
        public static string WIN32_DISKPARTITION = @"Win32_DiskPartition";
        public static string WIN32_LOGICALDISKTOPARTITION = @"Win32_LogicalDiskToPartition";
        public static string WIN32_DISKDRIVETODISKPARTITION = @"Win32_DiskDriveToDiskPartition";
        public static string MSFT_PHYSICALDISK = @"MSFT_PhysicalDisk";
        public static string MSFT_PARTITION = @"MSFT_Partition";
        public static string MSFT_DISKTOPARTITION = @"MSFT_DiskToPartition";
        public static string MSFT_DISK = @"MSFT_Disk";

        /// <summary>
        /// Reserved volume labels. IsSYSTEMDriver matches all six, and IsBootDriver matches only
        /// BOOT_PARTITION_VOLUMENAME; both compare without regard to case.
        /// </summary>
        public static string ESP_PARTITION_VOLUMENAME = @"ESP";
        public static string OEM_PARTITION_VOLUMENAME = @"OEM";
        public static string EXCALIBUR_PARTITION_VOLUMENAME = @"DELLSUPPORT";
        public static string DDRE_PARTITION_VOLUMENAME = @"IMAGE";
        public static string WINRE_PARTITION_VOLUMENAME = @"WINRETOOLS";
        public static string BOOT_PARTITION_VOLUMENAME = @"BOOT";

        /// <summary>
        /// Set by the first FindHDD call. After that, FindHDD only returns _isPrimaryHDDFound.
        /// </summary>
        private static bool _cachedPrimaryHDD = false;
        /// <summary>
        /// Result of the single FindHDD scan; it stays false if that scan finds nothing or throws.
        /// </summary>
        private static bool _isPrimaryHDDFound = false;
        /// <summary>
        /// Lock for FindHDD, so that the two flags above are read and written together.
        /// </summary>
        private static object _obj = new object();

        /// <summary>
        /// Numbered the way Windows reports storage bus types. Values 4 to 6 have no member here,
        /// and a drive reporting one of them compares unequal to every named value.
        /// </summary>
        public enum BusType : ushort
        {
            UNKNOWN = 0,
            SCSI = 1,
            ATAPI = 2,
            ATA = 3,
            USB = 7,
            RAID = 8,
            iSCSI = 9,
            SAS = 10,
            SATA = 11,
            SD = 12,
            MMC = 13
        }

        public static string CLS_WIN32_ENCVOL = "Win32_EncryptableVolume";
        #endregion

        #region Public static methods

        /// <summary>
        /// True only when the volume's DriveType is Removable and at least one drive under its
        /// partitions is on an ATAPI, MMC, SD or USB bus. A null volume, or one whose partitions
        /// list no drives, gives false. Because the DriveType test sits inside the loops, a Fixed
        /// volume never matches, even with a USB drive behind it.
        /// </summary>
        public static bool IsRemovableDriver(Volume volume)
        {
            if (volume != null)
            {
                Utils.Log.Info("IsRemovableDriver for volume " + volume.volumeName);
                // Use a better method to verify if a USB volume
                foreach (Partition partition in volume.partitions)
                {
                    foreach (DiskDrive driver in partition.Drives)
                    {

                        if (volume.DriveType == System.IO.DriveType.Removable)
                        {
                            Utils.Log.Info("driver.BusType : " + driver.BusType);
                            if (driver.BusType == BusType.ATAPI ||
                                driver.BusType == BusType.MMC ||
                                driver.BusType == BusType.SD ||
                                driver.BusType == BusType.USB)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// True as soon as any drive under the volume's partitions reports a bus type other than
        /// UNKNOWN, which shows that the bus data is filled in. A volume with no partitions or no
        /// drives gives false.
        /// </summary>
        public static bool IsBusTypeAvailable(Volume volume)
        {
            foreach (Partition partition in volume.partitions)
            {
                foreach (DiskDrive driver in partition.Drives)
                {
                    if (driver.BusType != BusType.UNKNOWN)
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Unlike IsRemovableDriver, Fixed volumes count here too, since USB hard disks commonly
        /// report as Fixed. Only the USB bus type matches.
        /// </summary>
        public static bool IsUSBDriver(Volume volume)
        {
            if (volume.DriveType == System.IO.DriveType.Removable ||
                volume.DriveType == System.IO.DriveType.Fixed)
            {
                foreach (Partition partition in volume.partitions)
                {
                    foreach (DiskDrive driver in partition.Drives)
                    {
                        if (driver.BusType == BusType.USB)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Only Removable volumes backed by an SD or MMC drive match.
        /// </summary>
        public static bool IsSDDriver(Volume volume)
        {
            if (volume.DriveType == System.IO.DriveType.Removable)
            {
                foreach (Partition partition in volume.partitions)
                {
                    foreach (DiskDrive driver in partition.Drives)
                    {
                        if (driver.BusType == BusType.SD ||
                            driver.BusType == BusType.MMC)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Classification is by label alone. A volume named like any of the six reserved labels is
        /// a system volume whatever its bus or drive type; volumeName must not be null.
        /// </summary>
        public static bool IsSYSTEMDriver(Volume volume)
        {
            if (volume.volumeName.Equals(ESP_PARTITION_VOLUMENAME, StringComparison.OrdinalIgnoreCase) ||
                volume.volumeName.Equals(EXCALIBUR_PARTITION_VOLUMENAME, StringComparison.OrdinalIgnoreCase) ||
                volume.volumeName.Equals(DDRE_PARTITION_VOLUMENAME, StringComparison.OrdinalIgnoreCase) ||
                volume.volumeName.Equals(WINRE_PARTITION_VOLUMENAME, StringComparison.OrdinalIgnoreCase) ||
                volume.volumeName.Equals(OEM_PARTITION_VOLUMENAME, StringComparison.OrdinalIgnoreCase) ||
                volume.volumeName.Equals(BOOT_PARTITION_VOLUMENAME, StringComparison.OrdinalIgnoreCase))
            {
                Utils.Log.Info("Volume " + volume.volumeName + "is a System Driver");
                return true;
            }
            return false;
        }
        /// <summary>
        /// Builds a fresh list on every call by enumerating all Win32_LogicalDisk instances.
        /// Nothing is cached, so callers that loop should reuse the result.
        /// </summary>
        public static List<Volume> findAllVolumes()
        {
            Utils.Log.Debug("Drive_Utilities.findAllVolumes() enter");

            List<Volume> volumes = new List<Volume>();

            ManagementClass mgr = new ManagementClass(CIM_NAMESPACE + ":" + WIN32_LOGICALDISK);
            mgr.Get();
            Utils.Log.Debug("Drive_Utilities.findAllVolumes() called mgr.Get()");
            mgr.Scope.Options.EnablePrivileges = true;

            ManagementObjectCollection col = mgr.GetInstances();
            Utils.Log.Debug("Drive_Utilities.findAllVolumes() called GetInstances");

            foreach (ManagementObject ltd in col)
            {
                // Drives whose Description begins with CD-ROM are left out. A logical disk without
                // a Description would make ToString throw and abort the whole listing.
                if (!ltd["Description"].ToString().StartsWith("CD-ROM"))
                {
                    //sometimes FileSystem is null, a volume without file system,
                    //should not be considered
                    if (ltd["FileSystem"] != null)
                    {
                        volumes.Add(new Volume(ltd));
                    }
                }
            }
            Utils.Log.Debug("Drive_Utilities.findAllVolumes() leave");
            return volumes;
        }
        /// <summary>
        /// Runs a fresh findAllVolumes scan and returns the first volume whose name matches without
        /// regard to case; null means no volume has that name.
        /// </summary>
        public static Volume GetVolumeByName(string volName)
        {
            List<Volume> volumes = findAllVolumes();
            foreach (Volume v in volumes)
            {
                if (v.volumeName.Equals(volName, StringComparison.OrdinalIgnoreCase))
                    return v;
            }
            return null;
        }
        public static IEnumerable<Volume> findAllUSBVolumes()
        {
            try
            {
                // The query is deferred: the volumes are listed when the caller enumerates the
                // result, not here. A volume is yielded once for each USB drive found under its
                // partitions, so the same volume can appear more than once.
                return from vol in findAllVolumes().Cast<Volume>()
                       from part in vol.partitions.Cast<Partition>()
                       from driver in part.Drives.Cast<DiskDrive>()
                       where driver.BusType == BusType.USB
                       select vol;

            }
            catch (Exception n)
            {
                Utils.Log.Fatal("Exception occurred when get all USB volume : " + n.ToString());
            }
            return null;
        }
        /*
         * The following implementation is based on the information found at the following site:
        1) http://support.microsoft.com/kb/967224
        2) http://msdn.microsoft.com/en-us/library/windows/desktop/aa813676(v=vs.85).aspx
        3) http://msdn.microsoft.com/en-us/library/windows/desktop/hh830607(v=vs.85).aspx#create_storage_queries_to_class_association
        4) http://msdn.microsoft.com/en-us/library/windows/desktop/hh830611(v=vs.85).aspx
        5) http://msdn.microsoft.com/en-us/library/windows/desktop/hh830571(v=vs.85).aspx
        */
        public static IEnumerable<Volume> findAllSDVolumes()
        {
            try
            {
                // Same deferred query as findAllUSBVolumes, matching drives on the SD bus only.
                // Unlike IsSDDriver, MMC drives are not included.
                return from vol in findAllVolumes().Cast<Volume>()
                       from part in vol.partitions.Cast<Partition>()
                       from driver in part.Drives.Cast<DiskDrive>()
                       where driver.BusType == BusType.SD
                       select vol;
            }
            catch (Exception n)
            {
                Utils.Log.Fatal("Exception occurred when get all SD volume : " + n.ToString());
            }
            return null;
        }

        /// <summary>
        /// Ejects each USB drive found under the volume's partitions. Drives on other buses are
        /// left alone, and a volume with no USB drive does nothing.
        /// </summary>
        public static void ejectDevice(Volume volume)
        {
            foreach (Partition partition in volume.partitions)
            {
                foreach (DiskDrive driver in partition.Drives)
                {
                    if (driver.BusType == BusType.USB)
                    {
                        driver.Device.Eject(false);
                    }
                }
            }
        }
        /// <summary>
        /// Meant as an EventArrived handler. WMI passes the raising ManagementEventWatcher as
        /// sender, and stopping and starting it restarts that watcher's subscription.
        /// </summary>
        public static void WaitForUSBChangeEvent(object sender, EventArrivedEventArgs e)
        {
            ManagementEventWatcher watcher = sender as ManagementEventWatcher;

            if (watcher != null)
            {
                watcher.Stop();
                watcher.Start();
            }
            else
            {
                Utils.Log.Debug("WaitForUSBChangeEvent(),managementEventWatcher is null");
            }
        }
        /// <summary>
        /// Watches root\CIMV2 for new Win32_USBControllerDevice instances, polled once a second
        /// through the WITHIN interval. The watcher is not stored anywhere and is reachable only as
        /// the sender of its events. If setup throws a ManagementException, it is swallowed and no
        /// listener is registered.
        /// </summary>
        public static void RegisterUsbInsertEventListener(EventArrivedEventHandler lisener_handler)
        {
            ManagementScope scope = new ManagementScope(@"root\CIMV2");
            scope.Options.EnablePrivileges = true;

            try
            {
                WqlEventQuery q = new WqlEventQuery();
                q.EventClassName = "__InstanceCreationEvent";
                q.WithinInterval = new TimeSpan(0, 0, 1);
                q.Condition = "TargetInstance ISA 'Win32_USBControllerdevice'";

                ManagementEventWatcher watcher = new ManagementEventWatcher(scope, q);
                watcher.EventArrived += lisener_handler;

                watcher.Start();
            }
            catch (ManagementException)
            {
            }
        }
        /// <summary>
        /// Same pattern on the Storage namespace. It fires whenever any new MSFT_PhysicalDisk
        /// instance appears, not only SD cards, so the handler must check the bus type itself.
        /// </summary>
        public static void RegisterSDInsertEventListener(EventArrivedEventHandler lisener_handler)
        {
            ManagementScope scope = new ManagementScope(STORAGE_NAMESPACE);
            scope.Options.EnablePrivileges = true;

            try
            {
                WqlEventQuery q = new WqlEventQuery();
                q.EventClassName = "__InstanceCreationEvent";
                q.WithinInterval = new TimeSpan(0, 0, 1);
                q.Condition = "TargetInstance ISA 'MSFT_PhysicalDisk'";

                ManagementEventWatcher watcher = new ManagementEventWatcher(scope, q);
                watcher.EventArrived += lisener_handler;

                watcher.Start();
            }
            catch (ManagementException)
            {
            }
        }

        /// <summary>
        /// Deletion counterpart of RegisterSDInsertEventListener; it fires when any
        /// MSFT_PhysicalDisk is removed.
        /// </summary>
        public static void RegisterSDRemovalEventListener(EventArrivedEventHandler lisener_handler)
        {
            ManagementScope scope = new ManagementScope(STORAGE_NAMESPACE);
            scope.Options.EnablePrivileges = true;

            try
            {
                WqlEventQuery q = new WqlEventQuery();
                q.EventClassName = "__InstanceDeletionEvent";
                q.WithinInterval = new TimeSpan(0, 0, 1);
                q.Condition = "TargetInstance ISA 'MSFT_PhysicalDisk'";

                ManagementEventWatcher watcher = new ManagementEventWatcher(scope, q);
                watcher.EventArrived += lisener_handler;

                watcher.Start();
            }
            catch (ManagementException)
            {
            }
        }

        /// <summary>
        /// Deletion counterpart of RegisterUsbInsertEventListener, with the same one-second polling
        /// and silent failure on ManagementException.
        /// </summary>
        public static void RegisterUsbRemovalEventListener(EventArrivedEventHandler lisener_handler)
        {
            ManagementScope scope = new ManagementScope(@"root\CIMV2");
            scope.Options.EnablePrivileges = true;

            try
            {
                WqlEventQuery q = new WqlEventQuery();
                q.EventClassName = "__InstanceDeletionEvent";
                q.WithinInterval = new TimeSpan(0, 0, 1);
                q.Condition = "TargetInstance ISA 'Win32_USBControllerdevice'";

                ManagementEventWatcher watcher = new ManagementEventWatcher(scope, q);
                watcher.EventArrived += lisener_handler;

                watcher.Start();
            }
            catch (ManagementException)
            {
            }
        }

        /// <summary>
        /// Walks every MSFT_DiskToPartition association and returns true as soon as a partition
        /// whose DriveLetter begins driveRoot lies on a disk reporting IsReadOnly True. For
        /// example, driveRoot E:\ matches DriveLetter E. A writable disk, no matching partition and
        /// any exception all give false.
        /// </summary>
        public static bool IsReadOnly(string driveRoot)
        {
            Utils.Log.Info("IsReadOnly function called");
            bool foundReadOnly = false;//Default value fit USB device or other commonly device except to disk to partiton device like: B&R.
            try
            {
                ManagementClass diskToPartitionClass = new ManagementClass(STORAGE_NAMESPACE + ":" + MSFT_DISKTOPARTITION);
                diskToPartitionClass.Get();
                diskToPartitionClass.Scope.Options.EnablePrivileges = true;

                foreach (ManagementObject manDiskCet in diskToPartitionClass.GetInstances())
                {
                    // Disk and Partition hold WMI object paths. Constructing a ManagementObject
                    // from such a path binds to that instance, and its properties are fetched when
                    // first read.
                    ManagementObject mDisk = new ManagementObject(manDiskCet.Properties["Disk"].Value.ToString());
                    ManagementObject mPart = new ManagementObject(manDiskCet.Properties["Partition"].Value.ToString());
                    if (mDisk != null && mPart != null && driveRoot.StartsWith(mPart.Properties["DriveLetter"].Value.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        if (mDisk.Properties["IsReadOnly"].Value.ToString().Equals("True", StringComparison.InvariantCultureIgnoreCase))
                        {
                            Utils.Log.Info("IsReadOnly function return with true.");
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Utils.Log.Fatal("IsReadOnly function encountered an exception " + e.ToString());
            }
            Utils.Log.Info("IsReadOnly function return with " + foundReadOnly.ToString());
            return foundReadOnly;
        }

        /// <summary>
        /// Finds the Win32_LogicalDisk whose VolumeSerialNumber equals volumeSN without regard to
        /// case, and returns that disk's Name, i.e. its drive such as D:. It returns an empty
        /// string when nothing matches or WMI throws.
        /// </summary>
        public static string VolumeSNtoVolumeLabel(string volumeSN)
        {
            try
            {
                ManagementClass mgr = new ManagementClass(CIM_NAMESPACE + ":" + WIN32_LOGICALDISK);
                mgr.Get();
                mgr.Scope.Options.EnablePrivileges = true;

                foreach (ManagementObject ltd in mgr.GetInstances())
                {
                    // The null-conditional reads let instances without a serial number or a name
                    // be passed over instead of throwing.
                    string vsn = ltd?["VolumeSerialNumber"]?.ToString();
                    string name = ltd?["Name"]?.ToString();
                    if (!string.IsNullOrEmpty(name) && string.Equals(vsn, volumeSN, StringComparison.OrdinalIgnoreCase))
                    {
                        return name;
                    }
                }
                return string.Empty;
            }
            catch (Exception e)
            {
                Utils.Log.Error(string.Format("Failed to find the label for volume whose serial number is {0} {1}", volumeSN, e.ToString()));
            }
            return string.Empty;
        }

        /// <summary>
        /// Reduces the path to its root with Path.GetPathRoot, e.g. C:\data\a.txt gives C:\. It
        /// then returns the VolumeSerialNumber of the first logical disk whose Name, such as C:,
        /// begins that root. Null or empty paths, rootless paths, no match and WMI errors all give
        /// an empty string.
        /// </summary>
        public static string PathtoVolumeSN(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path))
                {
                    string volumeletter = System.IO.Path.GetPathRoot(path);
                    if (!string.IsNullOrEmpty(volumeletter))
                    {
                        ManagementClass mgr = new ManagementClass(CIM_NAMESPACE + ":" + WIN32_LOGICALDISK);
                        mgr.Get();
                        mgr.Scope.Options.EnablePrivileges = true;

                        foreach (ManagementObject ltd in mgr.GetInstances())
                        {
                            if (!string.IsNullOrEmpty(ltd["Name"].ToString()) && volumeletter.StartsWith(ltd["Name"].ToString()))
                            {
                                return ltd["VolumeSerialNumber"].ToString();
                            }
                        }
                    }
                }
                return string.Empty;
            }
            catch (Exception e)
            {
                Utils.Log.Error(string.Format("Failed to find the serial number for volume with path {0} {1}", path, e.ToString()));
            }
            return string.Empty;
        }

        /// <summary>
        /// True when the drive's name begins with some volume's logicalDrive and that volume
        /// carries the BOOT label.
        /// </summary>
        public static bool IsBootDriver(System.IO.DriveInfo drive, List<Volume> Volumes)
        {
            foreach (Volume v in Volumes)
            {
                if (drive.Name.StartsWith(v.logicalDrive, StringComparison.OrdinalIgnoreCase) &&
                    v.volumeName.Equals(BOOT_PARTITION_VOLUMENAME, StringComparison.OrdinalIgnoreCase))
                {
                    Utils.Log.Info("Volume " + v.logicalDrive + "\\" + v.volumeName + "is a boot Driver");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Takes the volumes whose logicalDrive begins the drive name and asks
        /// IsRemovableDriver(Volume) about each. The first one found removable gives true.
        /// </summary>
        public static bool IsRemovableDriver(System.IO.DriveInfo drive, List<Volume> Volumes)
        {
            foreach (Volume v in Volumes)
            {
                if (drive.Name.StartsWith(v.logicalDrive, StringComparison.OrdinalIgnoreCase) && IsRemovableDriver(v))
                {
                    Utils.Log.Info("Volume " + v.logicalDrive + "\\" + v.volumeName + "is a removable Driver");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reports whether a ready Fixed drive exists that is neither BOOT-labelled nor removable
        /// by bus type. The answer is computed once per process under _obj and then cached. The
        /// cache flag is set before the scan, so a scan that throws is never repeated and later
        /// calls keep returning false.
        /// </summary>
        public static bool FindHDD()
        {
            lock (_obj)
            {
                try
                {
                    if (_cachedPrimaryHDD == true)
                        return _isPrimaryHDDFound;

                    _cachedPrimaryHDD = true;

                    System.IO.DriveInfo[] allDrives = System.IO.DriveInfo.GetDrives();
                    List<Volume> allPartitions = findAllVolumes();

                    // DRIVE -> Volume -> Partition -> Disk -> BusType
                    foreach (System.IO.DriveInfo drive in allDrives)
                    {
                        // DriveInfo may call a drive Fixed even when the volume sits on a USB or
                        // SD bus, hence the extra checks against the WMI volume list.
                        if (drive.IsReady && drive.DriveType == System.IO.DriveType.Fixed)
                        {
                            utilities.Utils.Log.Debug("Driver: " + drive.Name + drive.VolumeLabel);
                            if (!(IsBootDriver(drive, allPartitions) ||
                                IsRemovableDriver(drive, allPartitions)))
                            {
                                utilities.Utils.Log.Info("Found a physical driver: " + drive.Name);

                                _isPrimaryHDDFound = true;
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    utilities.Utils.Log.Error("Exception raises up calling FindHDD(): " + ex);
                }
                return _isPrimaryHDDFound;
            }
        }
        #endregion

        #region Public static methods
        /// <summary>
        /// This method will identify drive with windows 10 OS.
        /// A drive is identified when one of the critical files exists at its relative path under the drive root.
        /// </summary>
        /// <returns></returns>
        public static bool HasValidWin10Partition()
        {
            // Requires a Win10 entry in OSCriticalFileSettings with at least one file listed. Each
            // internal fixed drive is then probed in order, and the first drive holding any listed
            // file gives true. Any exception is logged and treated as false.
            try
            {
                OSCriticalFileSettings osCriticalFileSettings = new OSCriticalFileSettings();
                if (!osCriticalFileSettings.ContainsKey("Win10"))
                {
                    Utils.Log.Warning("System cannot identify OS of Win10.");
                    return false;
                }

                //if the count of list is 0, means there has no critical files. So it is not a windows partition.
                if (osCriticalFileSettings["Win10"].Count == 0)
                {
                    Utils.Log.Warning("System cannot identify OS of Win10.");
                    return false;
                }

                List<string> internalHDDNamesFound = GetsAllValidInternalHDDNames();
                for (int i = 0; i < internalHDDNamesFound.Count; i++)
                {

                    if (IdentifyPartition(internalHDDNamesFound[i], osCriticalFileSettings["Win10"]))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                Utils.Log.Error("Error occured while verifying windows 10 partition. Error: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns true at the first critical file found under the drive root; an empty list gives
        /// false. For example, root C:\ and relative path a\b.dat are checked as C:\a\b.dat.
        /// </summary>
        private static bool IdentifyPartition(string argDriveRootName, List<OSIdentityDatum> argCriticalFiles)
        {
            bool isIdentified = false;
            for (int i = 0; i < argCriticalFiles.Count; i++)
            {
                string relativeFilePath = argCriticalFiles[i].FileRelativePath;

                if (System.IO.File.Exists(System.IO.Path.Combine(argDriveRootName, relativeFilePath)))
                {
                    isIdentified = true;
                    break;
                }
            }
            return isIdentified;
        }
        /// <summary>
        /// The method will return a list of valid internal hard disk name.
        /// If the MainUI is running, the method will skip recovery partition.
        /// </summary>
        /// <returns></returns>
        private static List<string> GetsAllValidInternalHDDNames()
        {
            // The skipped drive is the root of Environment.SystemDirectory, e.g.
            // X:\Windows\System32 gives X:\. It is compared exactly with DriveInfo.Name, which
            // uses the same trailing-separator form.
            List<string> internalHDDNames = new List<string>();

            bool isInDiagnostics = false;
            string recoveryPartName = string.Empty;
            // skip recovery drive when running main ui.
            if (Application.ProductName == "MainUI")
            {
                isInDiagnostics = true;
                System.IO.DirectoryInfo systemRootInfo = new System.IO.DirectoryInfo(Environment.SystemDirectory);
                recoveryPartName = systemRootInfo.Root.Name;
            }

            System.IO.DriveInfo[] allDrives = System.IO.DriveInfo.GetDrives();
            for (int i = 0; i < allDrives.Length; i++)
            {
                string currentDriveName = allDrives[i].Name;
                // A drive counts only when it is ready and both DriveInfo and
                // DeviceAPI.GetDriveType call it fixed.
                if (allDrives[i].IsReady && allDrives[i].DriveType == System.IO.DriveType.Fixed && DeviceAPI.GetDriveType(currentDriveName) == DriveTypeValues.DRIVE_FIXED)
                {
                    if (isInDiagnostics && recoveryPartName == currentDriveName)
                        continue;

                    internalHDDNames.Add(currentDriveName);
                }
            }
            return internalHDDNames;
        }
        #endregion
    }
}
