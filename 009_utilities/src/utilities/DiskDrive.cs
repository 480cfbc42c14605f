/*
 * Wraps WMI storage objects so that callers can go from a logical disk to its partitions, from
 * each partition to its disk drives, and from each drive to its bus type and device record,
 * alongside static helpers that report per-volume encryption status and encryption type. Volume
 * follows Win32_LogicalDiskToPartition links to build Partition objects, and each Partition
 * follows drive-to-partition links to build DiskDrive objects. Each DiskDrive pairs its
 * Win32_DiskDrive object with a matching physical-disk object and with an entry from a static
 * device list. The encryption state is read into a static per-drive-letter cache when the Volume
 * type is first used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.IO;
using Microsoft.Win32;
using DorviNor;

namespace utilities
{
    public partial class DiskDrive
    {
        /// <summary>
        /// Win32_DiskDrive object passed to the constructor; every lookup and match in DiskDrive
        /// starts from its properties.
        /// </summary>
        private ManagementObject _diskdriveObj;
        public ManagementObject DiskdriveObj
        {
            get { return _diskdriveObj; }
        }
        /// <summary>
        /// Physical-disk object matched to _diskdriveObj. It comes from the MSFT physical disk
        /// class in the constructor, or from the Win32_DiskDrive class on a later BusType retry. It
        /// stays null if no comparison matched.
        /// </summary>
        private ManagementObject _physicaldisk;
        public ManagementObject Physicaldisk
        {
            get { return _physicaldisk; }
        }

        /// <summary>
        /// Result of the last BusType computation. A path that sets nothing returns this field's
        /// earlier value, or the enum's default on the first call.
        /// </summary>
        private Drive_Utilities.BusType _bustype;

        private string _pnpDeviceID;
    
        /// <summary>
        /// Device whose path contains this drive's PnP id. It stays null when no entry in
        /// _diskDevices matches.
        /// </summary>
        private Device _device = null;
        public Device Device
        {
            get { return _device; }
        }

        /// <summary>
        /// Static, so it is filled by enumerate_diskdevices only on the first construction and is
        /// then shared by every DiskDrive for the rest of the process.
        /// </summary>
        private static List<Device> _diskDevices;

        private static IntPtr _deviceInfoSet;
        private static Guid _classGuid;

        //default perfer wmi store class, first using win32_diskdrive find objects, find physical disk
        private bool _wmiDataSourceFlag = true;

        /// <summary>
        /// The order of steps matters. The physical-disk match runs first, and this also sets
        /// _wmiDataSourceFlag for BusType. The shared device list is then filled if needed, and
        /// finally this drive's entry is picked out of it.
        /// </summary>
        public DiskDrive(ManagementObject diskdriveObj)
        {
            _diskdriveObj = diskdriveObj;
            _classGuid = new Guid("53f56307-b6bf-11d0-94f2-00a0c91efb8b");
            
            // Throws if the WMI object has no PnPDeviceID value, so the constructor needs a fully
            // populated Win32_DiskDrive instance.
            _pnpDeviceID = _diskdriveObj["PnPDeviceID"].ToString();

            //First using mi class msft_physicaldisk finds phycial disk
            FindPhysicalDisk(Drive_Utilities.STORAGE_NAMESPACE, Drive_Utilities.MSFT_PHYSICALDISK, true);

            //second get device info
            if (_diskDevices == null)
            {
                enumerate_diskdevices();
            }

            // The first device whose path contains the id wins. Later entries that also match are
            // ignored.
            foreach (Device dev in _diskDevices)
            {
                string devpath = dev.Path.ToLower();
                // The PnP id and the device path are spelled differently, so the backslashes are
                // changed to '#' and both sides are lowercased before the substring test. For
                // example, an id such as "USBSTOR\DISK&X\1" becomes "usbstor#disk&x#1".
                string pnpdiskid = _pnpDeviceID.Replace("\\", "#").ToLower();
                if (devpath.Contains(pnpdiskid))
                {
                    _device = dev;
                    break;
                }
            }
        }

        /// <summary>
        /// find physical disk
        /// </summary>
        /// <param name="nameSpace"></param>
        /// <param name="className"></param>
        /// <param name="isFlag">true:using msft_physicaldisk</param>
        private void FindPhysicalDisk(string nameSpace, string className, bool isFlag)
        {
            Utils.Log.Debug(string.Format("FindPhysicalDisk namespace=[{0}], className=[{1}], isFlag=[{2}]",nameSpace, className, isFlag));
            // Creates a new class query on each call, and every instance of the class is fetched
            // and scanned in FindWMI.
            ManagementClass diskmgr = new ManagementClass(nameSpace + ":" + className);
            diskmgr.Get();
            diskmgr.Scope.Options.EnablePrivileges = true;
            ManagementObjectCollection physicalDisks = diskmgr.GetInstances();
            if (null != physicalDisks && physicalDisks.Count > 0)
            {
                FindWMI(physicalDisks, isFlag);
            }
        }

        /// <summary>
        /// find physical wmi
        /// </summary>
        /// <param name="objCollections"></param>
        /// <param name="isFlag"></param>
        private void FindWMI(ManagementObjectCollection objCollections, bool isFlag)
        {
            if (null == objCollections || objCollections.Count <= 0) return;
            // Stops at the first disk that matches. The serial-number comparison is tried before
            // the index-based comparisons for every candidate.
            foreach (ManagementObject disk in objCollections)
            {
                if (isFlag)
                {
                    // With the MSFT class (isFlag true), the drive's Index is compared with the
                    // physical disk's DeviceID. For example, Index 1 matches DeviceID "1" after
                    // both are turned into trimmed strings.
                    if (IsFindPhysicalDisk(_diskdriveObj, disk, "SerialNumber", "SerialNumber", isFlag)) break;
                    if (IsFindPhysicalDisk(_diskdriveObj, disk, "Index", "DeviceID", isFlag)) break;
                }
                else
                {
                    // With Win32_DiskDrive as the target (isFlag false), a match needs either
                    // equal serial numbers, or both DeviceID and Index equal.
                    if (IsFindPhysicalDisk(_diskdriveObj, disk, "SerialNumber", "SerialNumber", isFlag)) break;
                    if (IsFindPhysicalDisk(_diskdriveObj, disk, "DeviceID", "DeviceID", isFlag) && IsFindPhysicalDisk(_diskdriveObj, disk, "Index", "Index", isFlag)) break;
                }
            }
        }

        /// <summary>
        /// compare target wmi has source property name and value with target has same property name and value
        /// </summary>
        /// <param name="source"></param>
        /// <param name="target"></param>
        /// <param name="sourcePropertyName"></param>
        /// <param name="targetPropertyName"></param>
        /// <returns></returns>
        private bool IsFindPhysicalDisk(ManagementObject source, ManagementObject target, string sourcePropertyName, string targetPropertyName, bool isFlag = true)
        {
            // If either property is missing, the method returns here before the finally block, so
            // _wmiDataSourceFlag is left unchanged in that case.
            if (null == source || null == target || null == source[sourcePropertyName] || null == target[targetPropertyName]) return false;
            bool isFind = false;
            try
            {
                string sourcevalue = source[sourcePropertyName].ToString().Trim();
                string targetvalue = target[targetPropertyName].ToString().Trim();
                Utils.Log.Debug(string.Format("source {0}={1}", sourcePropertyName, sourcevalue));
                Utils.Log.Debug(string.Format("target {0}={1}", targetPropertyName, targetvalue));
                // The comparison is case-insensitive on trimmed strings, so padded serial numbers
                // still match. A match records target as _physicaldisk, replacing any earlier one.
                if (string.Equals(sourcevalue, targetvalue, StringComparison.InvariantCultureIgnoreCase))
                {
                    _physicaldisk = target;
                    isFind = true;
                }
            }
            catch (Exception e)
            {
                Utils.Log.Error(string.Format("IsFindPhysicalDisk Error: " + e.Message));
            }
            finally
            {
                // This runs whenever both properties were present, whether or not they matched. As
                // a result, the flag records which class was last compared, not which class
                // produced _physicaldisk.
                _wmiDataSourceFlag = isFlag;
            }

            return isFind;
        }

        /// <summary>
        /// interface type
        /// </summary>
        public Drive_Utilities.InterfaceType InterfaceType
        {
            get
            {
                Drive_Utilities.InterfaceType interfacetype = Drive_Utilities.InterfaceType.Unknown;
                // A missing object or property gives a null string, which TryParse rejects, so the
                // property returns Unknown instead of throwing.
                if (!Enum.TryParse(_diskdriveObj?["InterfaceType"]?.ToString(), out interfacetype)) return Drive_Utilities.InterfaceType.Unknown;
                return interfacetype;
            }
        }

        /// <summary>
        /// Bus type
        /// </summary>
        public Drive_Utilities.BusType BusType
        {
            get
            {
                try
                {
                    // The result depends on _wmiDataSourceFlag. If that flag is still true with no
                    // match, the MSFT search found no usable candidate, so Win32_DiskDrive is
                    // tried once here. Once a retry has compared properties, the flag becomes
                    // false, and later calls return UNKNOWN without querying.
                    if (null == _physicaldisk)
                    {
                        if (_wmiDataSourceFlag == false)
                        {
                            Utils.Log.Info(string.Format("Bustype: _physicaldisk is null!"));
                            return Drive_Utilities.BusType.UNKNOWN;
                        }
                        else
                        {
                            FindPhysicalDisk(Drive_Utilities.CIM_NAMESPACE, Drive_Utilities.WIN32_DISKDRIVE, false);
                        }
                    }
                    if (null == _physicaldisk)
                    {
                        Utils.Log.Info(string.Format("Bustype: _physicaldisk is null!"));
                        return Drive_Utilities.BusType.UNKNOWN;
                    }

                    // When the match came from the MSFT class, its numeric BusType is cast
                    // straight to the enum. A non-numeric value throws here and ends in UNKNOWN.
                    if (_wmiDataSourceFlag)
                    {
                        _bustype = (Drive_Utilities.BusType)UInt16.Parse(_physicaldisk?["BusType"]?.ToString());       //msft_physicaldisk
                    }
                    else if(InterfaceType == Drive_Utilities.InterfaceType.USB)
                    {
                        _bustype = Drive_Utilities.BusType.USB;
                    }
                     //win32_diskdrive
                    if (null != _diskdriveObj && null != _diskdriveObj["Model"])
                    {
                        // The Model checks run after the bus type is set and override it. The SD
                        // names are tested before the "MMC" substring, because a model such as
                        // "Generic SD/MMC/MS" contains both and must end up as SD.
                        if (_diskdriveObj["Model"].ToString().Equals("SD CARD", StringComparison.OrdinalIgnoreCase) ||
                            _diskdriveObj["Model"].ToString().Equals("SDHC CARD", StringComparison.OrdinalIgnoreCase) ||
                            _diskdriveObj["Model"].ToString().Equals("SDXC CARD", StringComparison.OrdinalIgnoreCase) ||
                            _diskdriveObj["Model"].ToString().StartsWith("MULTIPLE CARD", StringComparison.OrdinalIgnoreCase) ||
                            _diskdriveObj["Model"].ToString().ToUpper().Contains("SD/MMC/MS")
                            )
                        {
                            _bustype = Drive_Utilities.BusType.SD;
                        }
                        else if(_diskdriveObj["Model"].ToString().ToUpper().Contains("MMC"))
                        {
                            _bustype = Drive_Utilities.BusType.MMC;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any WMI or parse failure is reported as UNKNOWN rather than passed on to the
                    // caller.
                    Utils.Log.Error("BusType exception" + e.ToString());
                    _bustype = Drive_Utilities.BusType.UNKNOWN;
                }

                Utils.Log.Debug(string.Format("Bustype: {0}, InterfaceType: {1}, Model: {2}",_bustype, InterfaceType, _diskdriveObj?["Model"]?.ToString()));

                return _bustype;
            }
        }
    }

    /// <summary>
    /// Lists the disk drives that hold one Win32_DiskPartition object. The list is built once, when
    /// the partition is created.
    /// </summary>
    public class Partition
    {
        private ManagementObject _diskpartitionObject;
        private List<DiskDrive> _drives;
        public Partition(ManagementObject partitionObj)
        {
            _diskpartitionObject = partitionObj;
            _drives = new List<DiskDrive>();
            // The association class is scanned in full, and each instance whose Dependent path
            // equals this partition's path is kept. That instance's Antecedent path names the
            // drive.
            ManagementClass win32partition2disk = new ManagementClass(Drive_Utilities.CIM_NAMESPACE + ":" + Drive_Utilities.WIN32_DISKDRIVETODISKPARTITION);
            win32partition2disk.Get();
            win32partition2disk.Scope.Options.EnablePrivileges = true;
            ManagementPath partitionPath = _diskpartitionObject.Path;
            foreach (ManagementObject item in win32partition2disk.GetInstances())
            {
                if (string.Equals(partitionPath.Path, item["Dependent"].ToString(), StringComparison.InvariantCultureIgnoreCase))
                {
                    // Each matching link builds a new DiskDrive, which runs that drive's own
                    // physical-disk and device lookups straight away.
                    ManagementObject diskObj = new ManagementObject(item["Antecedent"].ToString());
                    _drives.Add(new DiskDrive(diskObj));
                }
            }
        }
        public List<DiskDrive> Drives
        {
            get { return _drives; }
        }
    }

    /// <summary>
    /// Turns the cached protection status into a yes/no answer for callers.
    /// </summary>
    public static class VolEncryptStatusExtensions
    {
        public static bool IsEncrypted(this VolEncryptStatus status)
        {
            // Unknown counts as encrypted, so a volume whose status could not be determined is
            // treated as protected. Every other value returns false.
            if (VolEncryptStatus.Protected == status || VolEncryptStatus.Unknown == status)
            {
                return true;
            }
            else
            {
                Utils.Log.FatalIf(VolEncryptStatus.Unprotected == status, "Wrong VolEncryptStatus:" + status);
                return false;
            }
        }
    }

    /// <summary>
    /// Volume is a interface mapped to Partition(may be one and more) and disk drive. This includes API to get
    /// total space, free spaces, removable disk and so on.
    /// </summary>
    public class Volume
    {
        /// <summary>
        /// Each of these fields holds the last value read by its property. Every getter reads the
        /// WMI object again, and on failure it resets its field and rethrows the exception.
        /// </summary>
        private UInt64 _freeSpace;
        private UInt64 _totalSpace;
        private string _volumeName;
        private string _logicalDrive;
        private string _filesystem;
        private Accessiable _access;

        private List<Partition> _partitions;
        private ManagementObject _logicalDiskObject;

        //Use static list to reduce the WMI calls as the protection status will not change right after pre-boot
        private static Dictionary<char, VolEncryptStatus> _volEncStsList = null;
        /// <summary>
        /// Guards the swap of _volEncStsList when a refresh replaces it.
        /// </summary>
        private static object _instanceLock = new object();

        /// <summary>
        /// Runs once, before the first use of Volume, so the encryption cache is loaded from WMI
        /// then. A failure at that point leaves the cache null until a forced refresh succeeds.
        /// </summary>
        static Volume()
        {
            RefreshSWEncSts();
        }
        /// <summary>
        /// Finds this logical disk's partitions through the association class. Each link found also
        /// builds that partition's drives, so constructing one Volume can issue many WMI queries.
        /// </summary>
        public Volume(ManagementObject logicalDiskobj)
        {
            _logicalDiskObject = logicalDiskobj;
            _partitions = new List<Partition>();
            ManagementClass win32l2pmgr = new ManagementClass(Drive_Utilities.CIM_NAMESPACE + ":" + Drive_Utilities.WIN32_LOGICALDISKTOPARTITION);
            win32l2pmgr.Get();
            win32l2pmgr.Scope.Options.EnablePrivileges = true;
            ManagementPath logicaldiskPath = _logicalDiskObject.Path;
            foreach (ManagementObject item in win32l2pmgr.GetInstances())
            {
                if (string.Equals(logicaldiskPath.Path, item["Dependent"].ToString(), StringComparison.InvariantCultureIgnoreCase))
                {
                    ManagementObject partitionObj = new ManagementObject(item["Antecedent"].ToString());
                    _partitions.Add(new Partition(partitionObj));
                }
            }
        }

        /// <summary>
        /// Parses the numeric DriveType property into the enum, returning Unknown when the property
        /// is missing or does not parse.
        /// </summary>
        public DriveType DriveType
        {
            get
            {
                DriveType type = DriveType.Unknown;
                if (!Enum.TryParse(_logicalDiskObject["DriveType"]?.ToString(), out type)) return DriveType.Unknown;
                return type;
            }
        }

        /// <summary>
        /// Decided again on every read from logicalDrive, so the exceptions of that getter pass
        /// through here too.
        /// </summary>
        public Accessiable Access 
        {
            get 
            {
                try
                {
                    if (Drive_Utilities.IsReadOnly(logicalDrive))
                    {
                        _access = Accessiable.Readable;
                    }
                    else
                    {
                        _access = Accessiable.ReadWritable;
                    }
                }
                catch (Exception)
                {
                    _access = Accessiable.Unknown;
                    throw;
                }

                return _access; 
            }
        }
        /// <summary>
        /// Throws if the FreeSpace property is null or non-numeric, rather than returning 0. The 0
        /// is only stored in the field.
        /// </summary>
        public UInt64 freeSpace
        {
            get 
            {
                try
                {
                    _freeSpace = UInt64.Parse(_logicalDiskObject["FreeSpace"].ToString());
                    return _freeSpace;
                }
                catch (Exception)
                {
                    _freeSpace = 0;
                    throw;
                }
            }
           
        }
        public UInt64 totalSpace
        {
            get
            {
                try
                {
                    _totalSpace = UInt64.Parse(_logicalDiskObject["Size"].ToString());
                    return _totalSpace;
                }
                catch (Exception)
                {
                    _totalSpace = 0;
                    throw;
                }
            }
        }
        public string volumeName
        {
            get
            {
                try
                {
                    _volumeName = _logicalDiskObject["VolumeName"].ToString();
                    return _volumeName;
                }
                catch (Exception)
                {
                    _volumeName = "";
                    throw;
                }
            }
        }
        /// <summary>
        /// Returns the DeviceID of the logical disk, which is the value Access passes to
        /// Drive_Utilities.IsReadOnly.
        /// </summary>
        public string logicalDrive
        {
            get
            {
                try
                {
                    _logicalDrive = _logicalDiskObject["DeviceID"].ToString();
                    return _logicalDrive;
                }
                catch (Exception)
                {
                    _logicalDrive = "";
                    throw;
                }
            }
        }
        public string filesystem
        {
            get
            {
                try
                {
                    _filesystem = _logicalDiskObject["FileSystem"].ToString();
                    return _filesystem;
                }
                catch (Exception)
                {
                    _filesystem = "";
                    throw;
                }
            }
        }
        public List<Partition> partitions
        {
            get { return _partitions; }
        }

        /// <summary>
        /// Update _volEncStsList from WMI by calling WMI GetInstances().
        /// True for successfully refresh and false for errors.
        /// </summary>
        /// <returns></returns>
        private static bool RefreshSWEncSts()
        {
            Utils.Log.Info("Enter into RefreshSWEncSts");

            bool result = false;

            // Without administrator rights nothing is queried, the cache is left as it is, and the
            // method returns false.
            if (!Utils.IsAdministrator())
            {
                Utils.Log.Fatal("GetSWEncryptionStatus can only be called with admin's authentication!");
            }
            else {

                try
                {
                    ManagementPath win32_ev_path = new ManagementPath(Drive_Utilities.VOLENC_NAMESPACE + ":" + Drive_Utilities.CLS_WIN32_ENCVOL);
                    ManagementScope win32_ev_scope = new ManagementScope(win32_ev_path);
                    // This is set after the scope was built from the same path object.
                    win32_ev_path.Server = Environment.MachineName;

                    ManagementClass win32_ev_class = new ManagementClass(win32_ev_scope, win32_ev_path, new ObjectGetOptions());
                    ManagementObjectCollection ini_collection = win32_ev_class.GetInstances();

                    if (null == ini_collection || 0 >= ini_collection.Count)
                    {
                        Utils.Log.Error("No volume was found!");
                    }
                    else
                    {
                        result = true;
                        // Entries are collected into a separate dictionary, and the shared cache
                        // is replaced only if every volume was read without error. Any failure
                        // keeps the previous cache whole.
                        Dictionary<char, VolEncryptStatus> temp_list = new Dictionary<char, VolEncryptStatus>();
                        foreach (ManagementObject win32_ev_obj in ini_collection)
                        {
                            try
                            {
                                // Only the first character is kept, uppercased, so "c:" becomes
                                // 'C'. A volume with no drive letter is skipped.
                                if (null == win32_ev_obj["DriveLetter"] || 0 == win32_ev_obj["DriveLetter"].ToString().Length)
                                    continue;
                                char drive = char.ToUpper(win32_ev_obj["DriveLetter"].ToString()[0]);
                                int protectionStatus;
                                if (int.TryParse(win32_ev_obj["ProtectionStatus"].ToString(), out protectionStatus))
                                {
                                    VolEncryptStatus sts = (VolEncryptStatus)protectionStatus;
                                    // Two volumes that report the same drive letter make Add
                                    // throw. The catch below then marks the refresh as failed, so
                                    // the cache is not replaced.
                                    temp_list.Add(drive, sts);

                                    Utils.Log.Info("Drive:" + drive + ", ProtectionStatus:" + sts);
                                }
                                else
                                {
                                    Utils.Log.Error("Drive:" + drive + ", Invalid ProtectionStatus:" + win32_ev_obj["ProtectionStatus"].ToString());
                                    // One unparseable status aborts the whole refresh, not just
                                    // this volume.
                                    result = false;
                                    break;
                                }
                            }
                            catch (Exception e)
                            {
                                Utils.Log.Error("Can't parse encryption status for vol:" + win32_ev_obj.ToString() + ", Exception:" + e);
                                result = false;
                                break;
                            }
                        }//foreach

                        if (result)
                        {
                            // The whole dictionary is swapped as one reference, so readers see
                            // either the old set or the new one, never a partial set.
                            lock (_instanceLock)
                            {
                                _volEncStsList = temp_list;
                                Utils.Log.Info("VolEncStsList was updated. Count:" + _volEncStsList.Count);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Utils.Log.Fatal("Unknow exception in RefreshSWEncSts. Exception:" + e);
                }
            }

            Utils.Log.Info("Leave RefreshSWEncSts. Result:" + result);
            return result;
        }

        /// <summary>
        /// Looks up one drive letter in the cached status list and re-queries WMI only when
        /// forceRefresh is set. It returns false, and status stays Error, if the refresh fails, the
        /// cache is empty or null, or the letter is absent.
        /// </summary>
        public static bool GetSSWEncSts(char driveletter, out VolEncryptStatus status, bool forceRefresh = false)
        {
            // Without forceRefresh, the answer reflects the cache as last loaded, which may be
            // from the static constructor.
            bool result = forceRefresh ? RefreshSWEncSts() : true;
            // Cache keys are stored uppercased, so 'c' and 'C' find the same entry.
            char drive = char.ToUpper(driveletter);
            status = VolEncryptStatus.Error;

            if (!result || null == _volEncStsList || 0 >= _volEncStsList.Count)
            {
                Utils.Log.Error("GetSSWEncSts failed. forceRefresh:" + forceRefresh + ", isSuccessful:" + result + ", VolEncStsList:" 
                    + (_volEncStsList == null ? "null" : "count=" + _volEncStsList.Count));
                result = false;
            }
            else if (!_volEncStsList.ContainsKey(drive))
            {
                // Every cached entry is logged, to show which letters were present when the lookup
                // missed.
                Utils.Log.Fatal("No info for this drive:" + drive + ", List.Count=" + _volEncStsList.Count);
                foreach (KeyValuePair<char, VolEncryptStatus> item in _volEncStsList)
                {
                    Utils.Log.Info("Drive:" + item.Key + ", ProtectStatus:" + item.Value);
                }
                
                result = false;
            }
            else
            {
                status = _volEncStsList[drive];
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Returns true if either of two registry-based checks passes. Any exception gives false.
        /// </summary>
        public static bool IsDDPEEncryption()
        {
            bool bRet = false;
            bool bSccuss = false;
            object registryContent = null;
            int regVal = 0;
            try
            {
                Utils.Log.Debug("IsDDPEEncryption()");
                // The first check passes if the value under the new key parses as the integer 1.
                bSccuss=Utils.GetLocalMachineRegistryString(RegistryContents.DDPENewRegkey, RegistryContents.DDPENewRegValueName, out registryContent, RegistryView.Default);
                if (bSccuss && registryContent != null && Int32.TryParse(registryContent.ToString(), out regVal) && regVal == 1)
                {
                    bRet = true;
                }
                if (!bRet)
                {
                    Utils.Log.Debug(" check if it's previous version of DDPE");
                    // The older form needs the named service to be running. If it is not, bSccuss
                    // is false and the final check below is skipped.
                    bSccuss = ServiceHelper.IsServiceRunning(MainOSContents.CmgShieldServiceName);
                    if (bSccuss)
                    {
                        bSccuss = Utils.GetLocalMachineRegistryString(RegistryContents.DDPEPreWinKey, RegistryContents.DDPEWinValueName, out registryContent, RegistryView.Default);
                        if (bSccuss && registryContent != null) {
                            // The length of the stored string is compared with DDPEWinValueLen. If
                            // the read fails, bSccuss becomes false. If it succeeds but returns
                            // null content, bSccuss stays true.
                            if (registryContent.ToString().Length == RegistryContents.DDPEWinValueLen)
                                bSccuss = true;
                            else
                                bSccuss = false;
                        }
                    }
                    // The last step needs the value under the CmgPreShield key to parse as the
                    // integer 1.
                    if (bSccuss && Utils.GetLocalMachineRegistryString(RegistryContents.CmgPreShieldRegKey, RegistryContents.CmgPreShieldRegKeyValueName, out registryContent, RegistryView.Default)
                            && registryContent != null && Int32.TryParse(registryContent.ToString(), out regVal) && regVal == 1)
                    {
                        bRet = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.Log.Error("IsDDPEEncryption() meets exception: " + ex);
                bRet = false;
            }

            return bRet;
        }
        /// <summary>
        /// Use the GetEncryptionMethod call in WMI win32_encryptablevolume class, then using different results
        /// to detect weather the WDE is Bitlocker, hardware encryption, DDPE software encryption or other
        /// </summary>
        /// <param name="volLetter">driver letter</param>
        /// <returns>WDE Type</returns>
        public static VolEnecryptionType GetEncryptType(char volLetter)
        {
            // The result is the type found for the first volume whose drive letter matches. Being
            // non-admin, having no volumes, having no matching volume, a null EncryptionMethod and
            // most failures all leave ENC_NONE. isSuccessful is only logged.
            Utils.Log.Info("Enter into GetEncryptType() with driver: " + volLetter);

            bool isSuccessful = false;
            VolEnecryptionType encryptionType = VolEnecryptionType.ENC_NONE;

            if (!Utils.IsAdministrator())
            {
                Utils.Log.Fatal("GetSWEncryptionStatus can only be called with admin's authentication!");
            }
            else
            {
                try
                {
                    ManagementPath win32_ev_path = new ManagementPath(Drive_Utilities.VOLENC_NAMESPACE + ":" + Drive_Utilities.CLS_WIN32_ENCVOL);
                    ManagementScope win32_ev_scope = new ManagementScope(win32_ev_path);
                    win32_ev_path.Server = Environment.MachineName;

                    ManagementClass win32_ev_class = new ManagementClass(win32_ev_scope, win32_ev_path, new ObjectGetOptions());
                    ManagementObjectCollection ini_collection = win32_ev_class.GetInstances();

                    if (null == ini_collection || 0 >= ini_collection.Count)
                    {
                        Utils.Log.Error("No volume was found!");
                    }
                    else
                    {
                        isSuccessful = true;

                        foreach (ManagementObject win32_ev_obj in ini_collection)
                        {
                            try
                            {
                                if (null == win32_ev_obj["DriveLetter"] || 0 == win32_ev_obj["DriveLetter"].ToString().Length)
                                    continue;
                                // Only the WMI drive letter is uppercased, so volLetter must
                                // already be uppercase to match. For example, 'c' never matches a
                                // volume whose drive letter is "C:".
                                if (char.ToUpper(win32_ev_obj["DriveLetter"].ToString()[0]) == volLetter)
                                {
                                    // Calls the WMI GetEncryptionMethod method on the matching
                                    // volume, and its output parameter EncryptionMethod decides
                                    // the type.
                                    ManagementBaseObject encryptMethebase = win32_ev_obj.InvokeMethod("GetEncryptionMethod", null, null);
                                    if (encryptMethebase["EncryptionMethod"] != null)
                                    {
                                        object encryptType = encryptMethebase["EncryptionMethod"];

                                        Utils.Log.Info("EncryptionMethod, get methord:" + encryptType.ToString());
                                        // Convert.ToUInt32 handles whatever numeric type WMI
                                        // returned. A value that cannot convert throws, and the
                                        // inner catch stops the loop with encryptionType still
                                        // ENC_NONE.
                                        UInt32 encryptMeth = Convert.ToUInt32(encryptType);

                                        //0 – None, 1 – AES_128_With_Diffuser, 2 – AES_256_With_Diffuser, 3 – AES_128, 4 - AES_256, 5 - Hardware_Encryption, 6 - XTS_AES_128, 7 - XTS_AES_256
                                        if (encryptMeth == 0)
                                        {
                                            // Method 0 means that no encryption is reported here,
                                            // so the registry and service checks decide between
                                            // ENC_DDPE and ENC_NONE.
                                            if (IsDDPEEncryption())
                                                encryptionType = VolEnecryptionType.ENC_DDPE;
                                            else
                                                encryptionType = VolEnecryptionType.ENC_NONE;
                                        }
                                        else if (encryptMeth > 0 && encryptMeth < 5)
                                            encryptionType = VolEnecryptionType.ENC_BITLOCKER;
                                        else if (encryptMeth == 5)
                                            encryptionType = VolEnecryptionType.ENC_HW;
                                        else if (encryptMeth == 0xFFFFFFFF)
                                        {
                                            // 0xFFFFFFFF is not in the listed methods. It goes to
                                            // the same registry check, with ENC_OTHER instead of
                                            // ENC_NONE as the fallback. Values 6, 7 and any others
                                            // reach the final branch as ENC_BITLOCKER.
                                            if (IsDDPEEncryption())
                                                encryptionType = VolEnecryptionType.ENC_DDPE;
                                            else
                                                encryptionType = VolEnecryptionType.ENC_OTHER;
                                        }
                                        else
                                        {//any other encryption method is treated as Bitlocker type.
                                            encryptionType = VolEnecryptionType.ENC_BITLOCKER;
                                        }
                                    }
                                    // The search ends at the first volume with a matching letter,
                                    // even when EncryptionMethod was null, so later volumes with
                                    // the same letter are never examined.
                                    break;
                                }
                            }
                            catch (Exception e)
                            {
                                Utils.Log.Error("Can't parse encryption status for vol:" + win32_ev_obj.ToString() + ", Exception:" + e);
                                isSuccessful = false;
                                break;
                            }
                        }//foreach
                    }
                }
                catch (Exception e)
                {
                    Utils.Log.Fatal("Unknow exception in RefreshSWEncSts. Exception:" + e);
                }
            }

            Utils.Log.Info("Leave GetEncryptType. Result:" + isSuccessful);

            // The same value is returned whether the query succeeded or failed, so callers cannot
            // tell a real ENC_NONE from a failed lookup.
            return encryptionType;
        }


    }
}
