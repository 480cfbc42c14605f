/*
 * Builds and edits Windows boot configuration data (BCD) for a recovery boot setup, using the WMI
 * BCD provider and the bcdboot and bcdedit tools found on the OS drive. GenerateBCD runs bcdboot
 * to write boot files to an EFI drive. CreateSOSEntry and CreateWinREEntry check a GUID, find
 * partition paths and fill a BCDGeneratorParameter. That parameter goes to BaseCreateBCDEntry,
 * which writes a ramdisk device object and an OS loader object into a store; CreateSOSEntry then
 * also rewrites the boot manager and memory tester objects to point at that loader. Each store
 * step reopens the store through the shared static BcdStore scope, and BaseCreateBCDEntry must run
 * first because it writes the loader's real Id back into the parameter. DisableWinRE removes the
 * recovery sequence from the boot manager's default loader, and DumpBCDObject runs bcdedit /enum
 * on one entry.
 */
using System;
using System.Diagnostics;
using Microsoft.WMI.BCD;
using System.Management;
using System.Reflection;
using System.Threading;
using System.IO;
using log = utilities.Utils.Log;
using utilities;
using System.Security.Principal;

namespace OSRIUtils
{
    /// <summary>
    /// Generates BCD settings for OS recovery
    /// </summary>
    public class BCDGenerator : Singleton<BCDGenerator>
    {
        /// <summary>
        /// Both tool paths are relative to the OS drive root kept in OSDiskLetter;
        /// Path.Combine("C:\", this) gives "C:\windows\system32\bcdboot.exe", so the tool always
        /// runs from the drive being configured.
        /// </summary>
        private const string BCDBOOT_TOOL_PATH = "windows\\system32\\bcdboot.exe";
        private const string BCDEDIT_TOOL_PATH = "windows\\system32\\bcdedit.exe";
        /// <summary>
        /// Joined to the OS drive root to give the Windows directory that bcdboot copies boot files
        /// from, for example "C:\Windows".
        /// </summary>
        private const string BCD_ARGUMENTS_FILE_PATH = "Windows";
        private const string SOS_BootMgrDescription = "Windows Recovery Environment";
        private const string SOS_MemDiagPath = "\\EFI\\Microsoft\\Boot\\memtest.efi";
        private const string SOS_MemDiagDescription = "Windows Memory Diagnostic";
        private const string SOS_DeviceOptionsDescription = "Windows Recovery";
        private const string SOS_WinLoadPath = "\\windows\\system32\\winload.efi";
        /// <summary>
        /// Passed as DisplayMessageType into every loader entry that BaseCreateBCDEntry writes, for
        /// both the SOS entry and the WinRE entry.
        /// </summary>
        private const int SOS_DisplayMessageType = 2;//BCDE_MEMDIAG_DISPLAY_BASIC_MESSAGES;
        private const string SOS_Description = "Torritix SupportAssist OS Recovery";
        private const string SOS_Locale = "en-US";
        private const string SOS_SdiPath = "\\sources\\boot.sdi";
        private const string SOS_WimPath = "\\sources\\sos.wim";
        private const string SOS_SysRootPath = "\\Windows";
        /// <summary>
        /// These three policy values are written unchanged into the OS loader object by
        /// BaseCreateBCDEntry, for both entry kinds.
        /// </summary>
        private const UInt64 SOS_NxPolicy = 0;
        private const UInt64 SOS_BootMenuPolicy = 1;
        private const bool SOS_WinPEMode = true;
        private const string Winre_Description = "Windows Recovery Environment";
        private const string Winre_SdiPath = "\\Recovery\\WindowsRE\\boot.sdi";
        private const string Winre_WimPath = "\\Recovery\\WindowsRE\\Winre.wim";
        private const string SOS_SOSBootMgfwFile = "\\EFI\\Torritix\\SOS\\bootmgfw.efi";

        /// <summary>
        /// A new scope is built on every read and connects to root\WMI with impersonation and
        /// privileges enabled. It is assigned to BcdStore.StaticScope before each OpenStore, passed
        /// to the BcdObject constructors in DisableWinRE, and used by ToBcdStore and ToBcdObject to
        /// rebuild WMI objects.
        /// </summary>
        private static ManagementScope ImpersonationScope
        {
            get
            {
                ConnectionOptions options = new ConnectionOptions();
                options.Impersonation = ImpersonationLevel.Impersonate;
                options.EnablePrivileges = true;
                return new ManagementScope(@"root\WMI", options);
            }
        }

        /// <summary>
        /// Set by GenerateBCD and also overwritten by DumpBCDObject, so after any dump it holds
        /// that dump's osDrive in normalized form; the empty string means it has not been set.
        /// </summary>
        private string _osDiskLetter = string.Empty;
        private string OSDiskLetter
        {
            get
            {
                return this._osDiskLetter;
            }
            set
            {
                this._osDiskLetter = ParseDriveLetter(value);
            }
        }

        /// <summary>
        /// Only GenerateBCD sets this; it becomes the /s target that bcdboot writes boot files to.
        /// </summary>
        private string _efiDiskLetter = string.Empty;
        private string EfiDiskLetter
        {
            get
            {
                return this._efiDiskLetter;
            }
            set
            {
                this._efiDiskLetter = ParseDriveLetter(value);
            }
        }

        private string _udiskLetter = string.Empty;
        private string UDiskLetter
        {
            get
            {
                return this._udiskLetter;
            }
            set
            {
                this._udiskLetter = ParseDriveLetter(value);
            }
        }

        /// <summary>
        /// Keeps only the first character after trimming and appends a colon and the directory
        /// separator. For example, " e:\folder " becomes "e:\", and "D" becomes "D:\".
        /// Whitespace-only input trims to "" and is returned empty. Null input throws on Trim. The
        /// character is not checked to be a letter.
        /// </summary>
        private string ParseDriveLetter(string value)//parse the value as "C:\"
        {
            value = value.Trim();
            if (!string.IsNullOrEmpty(value) && value.Length >= 1)
            {
                value = value.Substring(0, 1) + ":" + Path.DirectorySeparatorChar;
            }
            return value;
        }

        /// <summary>
        /// Normalizes both letters and requires both roots to exist. It then runs bcdboot elevated
        /// with the "runas" verb and returns true only when the launch result is 0. For example,
        /// inputs "C" and "S" produce the arguments "C:\Windows /s S:\ /f all". Any exception is
        /// logged and gives false.
        /// </summary>
        public bool GenerateBCD(string osDiskLetterPar, string efiDiskLetterPar)
        {
            bool result = false;
            try
            {
                this.OSDiskLetter = osDiskLetterPar;
                this.EfiDiskLetter = efiDiskLetterPar;

                // Directory.Exists on a root such as "S:\" checks that the volume is mounted; a
                // blank input normalizes to "", which also fails here, so nothing is launched.
                if (!Directory.Exists(this.OSDiskLetter) || !Directory.Exists(this.EfiDiskLetter))
                {
                    log.Warning(string.Format("Don't input any invalid letter value,OSDiskLetter={0},EfiDiskLetter={1}", this.OSDiskLetter, this.EfiDiskLetter));
                    return false;
                }

                //generate new excalibur BCD with no failure handling
                string bcdbootToolFile = Path.Combine(this.OSDiskLetter, BCDBOOT_TOOL_PATH);

                string bcdFileName = Path.Combine(this.OSDiskLetter, BCD_ARGUMENTS_FILE_PATH);
                string bcdArguments = string.Format(@"{0} /s {1} /f all", bcdFileName, this.EfiDiskLetter);

                string verb = "runas";
                int resultLaunchApp = ProcessHelper.LaunchApp(bcdbootToolFile, bcdArguments, 0, verb, ".", ProcessWindowStyle.Hidden, true, false, false);
                log.Info(string.Format("Launch bcdboot bcdfileName={0} arguments={1} result {2}", bcdbootToolFile, bcdArguments, resultLaunchApp));

                // The launch result is treated as bcdboot's exit code, so any non-zero value is
                // reported as failure without a retry.
                if (resultLaunchApp != 0)
                {
                    return false;
                }

                result = true;
            }
            catch (Exception e)
            {
                log.Error("GenerateBCD fail,msg=" + e.Message + ",stack=" + e.StackTrace);
            }
            log.Info("GenerateBCD result=" + result.ToString());
            return result;
        }

        /// <summary>
        /// Disable windows recovery (WinRE) entry in the BCD store 
        /// by deleting the RecoverySequence defined in Boot Loader Settings Entry element in Boot Manager
        /// </summary>
        /// <returns>True if success, False if fail</returns>
        public bool DisableWinRE()
        {
            bool retVal = false;

            try
            {
                // Opens the same fixed GUID that BuildMgrBCDEntry uses for the boot manager
                // object. Its Default element names the loader whose recovery sequence is removed.
                BcdObject bootMgrObj = new BcdObject(ImpersonationScope, "{9DEA862C-5CDD-4E70-ACC1-F32B344D4795}", "");

                ManagementBaseObject param = null;

                // get Boot Loader Settings Entry element from Boot Manager
                bootMgrObj.GetElement((UInt32)BCDConst.BcdBootMgrObjectElementTypes.Default, ref param);
                // The param variable is reused: here it holds the Default element, and the next
                // GetElement overwrites it. If the boot manager has no Default element, param
                // stays null, the property read throws, and the outer catch logs it and returns
                // false.
                String loaderSettingsGuid = (string)param.GetPropertyValue("Id");

                BcdObject bootLdrObject = new BcdObject(ImpersonationScope, loaderSettingsGuid, "");

                // The inner try keeps a failure to read or delete RecoverySequence separate from a
                // failure to reach the loader. In both cases the error is logged at Fatal level
                // and retVal stays false.
                try
                {
                    // get RecoverySequence element from Boot Loader Settings Entry element
                    bootLdrObject.GetElement((UInt32)BCDConst.BcdBootLdrObjectElementTypes.RecoverySequence, ref param);

                    // delete RecoverySequence 
                    retVal = bootLdrObject.DeleteElement((UInt32)BCDConst.BcdBootLdrObjectElementTypes.RecoverySequence);
                }
                catch (Exception ex)
                {
                    log.Fatal(String.Format(
                        "Failed to Get Element with Type {0:x} with exception : {1}",
                        BCDConst.BcdBootLdrObjectElementTypes.RecoverySequence,
                        ex.ToString()));
                }
            }
            catch (Exception ex)
            {
                log.Fatal(
                    "DisableWinRE Failed to delete recovery sequence variable in windows boot manager BCD settings : "
                    + ex.ToString());
            }

            return retVal;
        }

        /// <summary>
        /// Steps run in a fixed order: normalize or generate the GUID, resolve the partition paths,
        /// write the loader and device through BaseCreateBCDEntry, rewrite the boot manager, and
        /// then write the memory tester. The method stops at the first step that fails. BCDGuid is
        /// set from the normalized input and is not refreshed from parameter.Reguid after
        /// BaseCreateBCDEntry. Any exception is logged and gives false.
        /// </summary>
        public bool CreateSOSEntry(string sosGuid, string storePath, string osDrive, string espDrive, out string BCDGuid, string locale = SOS_Locale)
        {
            bool result = false;
            BCDGuid = string.Empty;
            log.Info(string.Format("Start CreateSOSEntry, sosguid={0},storepath={1},osDrive={2}", sosGuid, storePath, osDrive));
            try
            {
                if (string.IsNullOrEmpty(sosGuid))
                {
                    // A null or empty GUID is replaced by a fresh one in braces, so callers may
                    // omit it and read the result back through BCDGuid.
                    sosGuid = string.Format("{{{0}}}", Guid.NewGuid().ToString());
                }
                Guid sosGuidValue;
                // TryParse accepts the GUID with or without braces, and the value is then written
                // again in lowercase with braces. For example,
                // "ABCDEF01-2345-6789-ABCD-EF0123456789" becomes
                // "{abcdef01-2345-6789-abcd-ef0123456789}". On failure the parsed value is
                // Guid.Empty, and BCDGuid receives its braced form before false is returned.
                result = Guid.TryParse(sosGuid, out sosGuidValue);
                sosGuid = string.Format("{{{0}}}", sosGuidValue.ToString());
                BCDGuid = sosGuid;
                if (!result)
                {
                    log.Error("sosGuid is not valid guid value " + sosGuid);
                    return result;
                }
                // FindPartionLink returns "" when the labelled partition is missing or not unique.
                // The empty path is only rejected later, inside BaseCreateBCDEntry, which then
                // returns false.
                string PartitionPath = FindPartionLink("DELLSUPPORT");
                // FindSystemLink may also return "". That value goes into ESPDrivePath for the
                // boot manager and memory tester device elements without being checked here.
                string SystemPath = FindSystemLink(espDrive);
                // The device GUID is fixed, so repeated runs reopen and overwrite the same ramdisk
                // device object instead of adding a new one.
                string deviceName = string.Format("{{{0}}}", "492933ee-cd0d-11e1-9b66-d4bed91b7fc5");
                var parameter = new BCDGeneratorParameter
                {
                    Reguid = sosGuid,
                    OSDrive = osDrive,
                    ExcaliburDeviceOption = deviceName,
                    SdiPath = SOS_SdiPath,
                    PartitionPath = PartitionPath,
                    WinLoadPath = SOS_WinLoadPath,
                    Description = SOS_Description,
                    BootLoaderSettingsGroupId = "{6EFB52BF-1766-41DB-A6B3-0EE5EFF72BD7}",
                    Locale = locale,
                    DisplayMessageType = SOS_DisplayMessageType,
                    WimPath = SOS_WimPath,
                    StorePath = storePath,
                    SysRootPath = SOS_SysRootPath,
                    NxPolicy = SOS_NxPolicy,
                    BootMenuPolicy = SOS_BootMenuPolicy,
                    WinPEMode = SOS_WinPEMode,
                    ESPDrivePath = SystemPath

                };

                // This call must come before BuildMgrBCDEntry because it replaces parameter.Reguid
                // with the loader object's Id. The boot manager then uses that Id for its default,
                // recovery and boot sequence elements.
                result = BaseCreateBCDEntry(parameter);
                if (!result)
                {
                    log.Error("CreateSOSEntry:BaseCreateBCDEntry failed.");
                    return false;
                }

                result = BuildMgrBCDEntry(parameter);
                if (!result)
                {
                    log.Error("CreateSOSEntry:BuildMgrBCDEntry failed.");
                    return false;
                }

                //Windows Memory Diagnostic
                result = BuildMemdiagBCDEntry(parameter);
                if (!result)
                {
                    log.Error("BuildMemdiagBCDEntry:BuildMemdiagBCDEntry failed.");
                    return false;
                }

                result = true;
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }
            log.Info("Leaving CreateSOSEntry with result = " + result.ToString());
            return result;
        }

        /// <summary>
        /// Uses the same GUID normalization as CreateSOSEntry but writes only the loader and device
        /// objects, with WinRE's SDI and WIM paths and no ESPDrivePath. This method has no try
        /// block, so exceptions from the partition lookup or BaseCreateBCDEntry reach the caller.
        /// </summary>
        public bool CreateWinREEntry(string reGuid, string storePath, string osDrive, out string BCDGuid, string locale = SOS_Locale)
        {
            bool result = false;
            if (string.IsNullOrEmpty(reGuid))
            {
                reGuid = string.Format("{{{0}}}", Guid.NewGuid().ToString());
            }

            Guid reGuidValue;
            result = Guid.TryParse(reGuid, out reGuidValue);
            reGuid = string.Format("{{{0}}}", reGuidValue.ToString());
            BCDGuid = reGuid;
            if (!result)
            {
                log.Error("reGUID is not valid guid value " + reGuid);
                return result;
            }

            //WinRE partition is hidden. The friendly disk name should be WINRETOOLS
            //disk_ind, part_ind
            var sfWinRe = SymlnkBroker.FindPartitions(Guid.Empty, null, "WINRETOOLS");
            // validate object must unique
            if (sfWinRe.Count != 1)
            {
                log.Error("Failed to find WinRE partition!");
                return false;
            }

            //get PartitionPath
            //\\\\?\\GLOBALROOT\\Device\\HarddiskVolume1
            string PartitionPath = PartitionHelper.GetSymbolicLinkTarget(sfWinRe[0]);

            // A null link target means the partition was found but its device path could not be
            // resolved, so no BCD objects are written.
            if (PartitionPath == null)
            {
                log.Error("Failed to find the symbolic link target");
                log.Info("Leaving CreateWinREEntry with false");
                return false;
            }

            //random as no winre in sos bcd
            string deviceName = string.Format("{{{0}}}", Guid.NewGuid().ToString());

            var parameter = new BCDGeneratorParameter
            {
                Reguid = reGuid,
                OSDrive = osDrive,
                ExcaliburDeviceOption = deviceName,
                SdiPath = Winre_SdiPath,
                PartitionPath = PartitionPath,
                WinLoadPath = SOS_WinLoadPath,
                Description = Winre_Description,
                BootLoaderSettingsGroupId = "{6EFB52BF-1766-41DB-A6B3-0EE5EFF72BD7}",
                Locale = locale,
                DisplayMessageType = SOS_DisplayMessageType,
                WimPath = Winre_WimPath,
                StorePath = storePath,
                SysRootPath = SOS_SysRootPath,
                NxPolicy = SOS_NxPolicy,
                BootMenuPolicy = SOS_BootMenuPolicy,
                WinPEMode = SOS_WinPEMode
            };

            result = BaseCreateBCDEntry(parameter);
            if (!result)
            {
                return false;
            }
            result = true;
            log.Info("Leaving CreateSOSEntry with true");
            return result;
        }

        #region general functions for BCD

        /// <summary>
        /// Opens the store, opens or creates the ramdisk device object, and points it at SdiPath on
        /// PartitionPath. It then opens or creates the OS loader object, whose boot and OS devices
        /// are the WIM file on that ramdisk. The result reflects only the open and create steps;
        /// the element setters' return values are not checked. This method has no try block, so
        /// exceptions go to the caller.
        /// </summary>
        private bool BaseCreateBCDEntry(BCDGeneratorParameter bCDGeneratorParameter)
        {
            bool result = false;

            //Device
            if (string.IsNullOrEmpty(bCDGeneratorParameter.PartitionPath))
            {
                log.Error("BaseCreateBCDEntry: PartitionPath is null");
                return false;
            }
            ManagementBaseObject objout = null;
            // StaticScope is a static value shared by all BcdStore calls, so it is set again here,
            // before the static OpenStore, as each builder does.
            BcdStore.StaticScope = ImpersonationScope;

            result = BcdStore.OpenStore(bCDGeneratorParameter.StorePath, ref objout);
            if (!result)
            {
                log.Error("BaseCreateBCDEntry: OpenStore fail,storepath=" + bCDGeneratorParameter.StorePath);
                return false;
            }
            // OpenStore returns only a ManagementBaseObject in objout; ToBcdStore rebuilds it as a
            // BcdStore so that objects can be opened and created on it.
            BcdStore BCDStore = ToBcdStore(objout);
            if (BCDStore == null)
            {
                log.Error("BaseCreateBCDEntry: ToBcdStore fail,storepath=" + bCDGeneratorParameter.StorePath);
                return false;
            }
            //Make sure Excalibur Device Option exist or not
            result = BCDStore.OpenObject(bCDGeneratorParameter.ExcaliburDeviceOption, ref objout);
            // Open first, create only if opening fails: an existing object with this id is reused
            // and its elements are overwritten below.
            if (!result)
            {
                result = BCDStore.CreateObject(bCDGeneratorParameter.ExcaliburDeviceOption,
                    (uint)BCDConst.BcdDeviceObjectTypes.RamDiskDevice, ref objout);
                if (!result)
                {
                    log.Error("BaseCreateBCDEntry: Createdeviceobject fail");
                    return false;
                }
            }
            BcdObject deviceOptionObject = ToBcdObject(objout);
            if (deviceOptionObject == null)
            {
                log.Error("BaseCreateBCDEntry: Device object is null");
                return false;
            }
            deviceOptionObject.SetStringElement((UInt32)BCDConst.BcdRamdiskDeviceElementTypes.SdiPath, bCDGeneratorParameter.SdiPath); // @"\sources\boot.sdi"


            //BCDE_DATA_TYPE_PARTITION
            //BCDE_DEVICE_DRIVE_TYPE_HARD_DISK
            //        DL_SOS_BCD_EnmObject_Device##DL_SOS_SystemObject_Partition-1
            deviceOptionObject.SetPartitionDeviceElement((UInt32)BCDConst.BcdDeviceObjectElementTypes.RamdiskSdiDevice, (uint)BCDConst.BcdDeviceDrive.HardDisk, "", bCDGeneratorParameter.PartitionPath);


            deviceOptionObject.SetStringElement((UInt32)BCDConst.BcdApplicationObjectElementTypes.Description, SOS_DeviceOptionsDescription);

            // Runs bcdedit on the device object in StorePath so that its state after writing can
            // be inspected.
            DumpBCDObject(bCDGeneratorParameter.ExcaliburDeviceOption, bCDGeneratorParameter.OSDrive, bCDGeneratorParameter.StorePath);

            //Application: Boot Loader
            objout = null;

            // OpenObject and CreateObject both use Reguid. When that object exists, it is reused,
            // and Reguid is then set to that object's Id.
            result = BCDStore.OpenObject(bCDGeneratorParameter.Reguid, ref objout);
            if (!result)
            {
                result = BCDStore.CreateObject(bCDGeneratorParameter.Reguid,
                    (uint)BCDConst.BcdLibraryObjectApplicationTypes.OsLoader, ref objout);
                if (!result || ((objout == null)))
                {
                    log.Warning("BaseCreateBCDEntry: Create application osloader entry bcdObject fail");
                    return false;
                }
            }

            BcdObject applicationOsLoaderObject = ToBcdObject(objout);
            if (applicationOsLoaderObject == null)
            {
                log.Warning("BaseCreateBCDEntry: SOS entry bcdObject is null");
                return false;
            }

            //create reguid is better.
            bCDGeneratorParameter.Reguid = applicationOsLoaderObject.Id;

            applicationOsLoaderObject.SetStringElement((UInt32)BCDConst.BcdLibraryStringElementTypes.ApplicationPath, bCDGeneratorParameter.WinLoadPath); // @"\windows\system32\winload.efi"

            applicationOsLoaderObject.SetStringElement((UInt32)BCDConst.BcdApplicationObjectElementTypes.Description, bCDGeneratorParameter.Description);

            applicationOsLoaderObject.SetStringElement((UInt32)BCDConst.BcdLibraryStringElementTypes.Locale,
                bCDGeneratorParameter.Locale);

            applicationOsLoaderObject.SetIntegerElement(bCDGeneratorParameter.DisplayMessageType, 0x15000065);

            // The settings list holds only the single group id taken from the parameter.
            string[] settings = new string[] { bCDGeneratorParameter.BootLoaderSettingsGroupId };

            //DL_SOS_BCD_EnmObject_LDSettingsGuid
            applicationOsLoaderObject.SetObjectListElement(settings,
                    (uint)BCDConst.BcdApplicationObjectElementTypes.BootLoaderSettingsList);



            //DL_SOS_BCD_EnmObject_OSDevice#DL_SOS_SystemObject_Root
            applicationOsLoaderObject.SetFileDeviceElement((UInt32)BCDConst.BcdBootLdrObjectElementTypes.BootDevice,
                (uint)BCDConst.BcdDeviceDrive.HardDisk,
                //DL_SOS_BCD_EnmObject_SDIDev
                bCDGeneratorParameter.ExcaliburDeviceOption,
                //DL_SOS_BCD_EnmObject_WimFile
                bCDGeneratorParameter.WimPath,
                (uint)BCDConst.BCDE_DATA_TYPE_PARTITION_PATH,
                    "", bCDGeneratorParameter.PartitionPath);


            applicationOsLoaderObject.SetFileDeviceElement((UInt32)BCDConst.BcdBootLdrObjectElementTypes.OSDevice,
                (uint)BCDConst.BcdDeviceDrive.HardDisk,
                //DL_SOS_BCD_EnmObject_SDIDev
                bCDGeneratorParameter.ExcaliburDeviceOption,
                bCDGeneratorParameter.WimPath,
                    (uint)BCDConst.BCDE_DATA_TYPE_PARTITION_PATH,
                    "", bCDGeneratorParameter.PartitionPath);

            applicationOsLoaderObject.SetStringElement((UInt32)BCDConst.BcdOSLoaderObjectElementTypes.SystemRoot,
                //DL_SOS_BCD_EnmObject_SysRoot
                bCDGeneratorParameter.SysRootPath); // @"\Windows"

            //DL_SOS_BCD_EnmElement_NxPolicy
            applicationOsLoaderObject.SetIntegerElement(bCDGeneratorParameter.NxPolicy,
                (uint)BCDConst.BcdOSLoaderIntegerElementTypes.NxPolicy);

            //DL_SOS_BCD_EnmElement_BootMenuPolicy
            applicationOsLoaderObject.SetIntegerElement(
                bCDGeneratorParameter.BootMenuPolicy,
                (uint)BCDConst.BcdOSLoaderIntegerElementTypes.BootMenuPolicy);

            //DL_SOS_BCD_EnmElement_WinPEMode
            applicationOsLoaderObject.SetBooleanElement(
                bCDGeneratorParameter.WinPEMode,
                (uint)BCDConst.BcdOSLoaderBooleanElementTypes.WinPEMode);

            // No store path is passed here, so bcdedit runs without /store and enumerates its
            // default system store rather than StorePath.
            DumpBCDObject(bCDGeneratorParameter.Reguid, bCDGeneratorParameter.OSDrive, "");

            result = true;
            log.Info("Leaving BaseCreateBCDEntry with " + result.ToString());
            return result;
        }

        /// <summary>
        /// Reopens the store and opens or creates the boot manager object. It points that object at
        /// the SOS boot file on the ESP partition and makes the loader from BaseCreateBCDEntry the
        /// default, the recovery sequence and the only boot sequence entry. Its tools list names
        /// the memory tester object. Exceptions are caught, logged and give false.
        /// </summary>
        private bool BuildMgrBCDEntry(BCDGeneratorParameter bCDGeneratorParameter)
        {
            bool result = false;
            try
            {
                ManagementBaseObject objout = null;
                BcdStore.StaticScope = ImpersonationScope;
                result = BcdStore.OpenStore(bCDGeneratorParameter.StorePath, ref objout);
                if (!result)
                {
                    log.Error("BuildMgrBCDEntry: OpenStore fail,storepath=" + bCDGeneratorParameter.StorePath);
                    return false;
                }
                BcdStore BCDStore = ToBcdStore(objout);
                if (BCDStore == null)
                {
                    log.Error("BuildMgrBCDEntry: ToBcdStore fail,storepath=" + bCDGeneratorParameter.StorePath);
                    return false;
                }


                //Create Application: BootMgr
                objout = null;
                result = BCDStore.OpenObject("{9DEA862C-5CDD-4E70-ACC1-F32B344D4795}", ref objout);
                if (!result)
                {
                    //{9dea862c-5cdd-4e70-acc1-f32b344d4795}	10100002
                    result = BCDStore.CreateObject("{9DEA862C-5CDD-4E70-ACC1-F32B344D4795}",
                        (UInt32)(BCDConst.BcdBootMgrObjectTypes.ApplicationReportsFirmwareResult
                        | BCDConst.LibraryApplication), ref objout);
                    if (!result || ((objout == null)))
                    {
                        log.Warning("BuildMgrBCDEntry: Create application boot Mgr entry bcdObject fail");
                        return false;
                    }
                }

                BcdObject bootMgrObject = ToBcdObject(objout);
                if (bootMgrObject == null)
                {
                    log.Warning("BuildMgrBCDEntry: Boot mgr entry bcdObject is null");
                    return false;
                }

                //DL_SOS_BCD_EnmObject_DiagnosticBootMgrStartupPath
                bootMgrObject.SetStringElement((UInt32)BCDConst.BcdLibraryStringElementTypes.ApplicationPath,
                    SOS_SOSBootMgfwFile); // @"\EFI\Microsoft\Boot\bootmgfw.efi" change the efi path to sos

                //DL_SOS_BCD_EnmObject_BootMgrDescription
                bootMgrObject.SetStringElement((UInt32)BCDConst.BcdApplicationObjectElementTypes.Description, SOS_BootMgrDescription);

                bootMgrObject.SetStringElement((UInt32)BCDConst.BcdLibraryStringElementTypes.Locale, bCDGeneratorParameter.Locale);

                //DL_SOS_BCD_EnmObject_DisplayBootMenu
                string[] ids = new string[] { "{7EA2E1AC-2E61-4728-AAA3-896D9D0A9F0E}" };// @"{7ea2e1ac-2e61-4728-aaa3-896d9d0a9f0e}" 
                // The same fixed settings id is also written into the memory tester object by
                // BuildMemdiagBCDEntry.
                bootMgrObject.SetObjectListElement(ids,
                    (uint)BCDConst.BcdApplicationObjectElementTypes.BootLoaderSettingsList);

                //DL_SetBootMenu_EFIDev  get partiton path
                //using the EFI partition ,for we need to run bootmgr in recoverymode
                bootMgrObject.SetPartitionDeviceElement((UInt32)BCDConst.BcdLibraryDeviceElementTypes.ApplicationDevice,
                    //DL_SOS_BCD_EnmElement_EFIDev
                    (UInt32)BCDConst.BcdDeviceDrive.HardDisk,
                    "", bCDGeneratorParameter.ESPDrivePath);

                bootMgrObject.SetBooleanElement(true,
                    (uint)BCDConst.BcdBootMgrBooleanElementTypes.Timeout);

                bootMgrObject.SetObjectElement(bCDGeneratorParameter.Reguid,
                    (UInt32)BCDConst.BcdBootMgrObjectElementTypes.Default);//DL_SOS_BCD_EnmObject_WinOSEntry

                // The recovery sequence uses the same loader as Default, so a recovery boot also
                // starts that entry.
                bootMgrObject.SetObjectElement(bCDGeneratorParameter.Reguid,
                    (UInt32)BCDConst.BcdBootMgrObjectElementTypes.RecoverySequence);

                string[] ids1 = new string[] { bCDGeneratorParameter.Reguid };//{7ef5b9b5-31d9-11e2-afc2-806e6f6e6963} (DL_SOS_BCD_EnmObject_WinOSEntry)
                bootMgrObject.SetObjectListElement(ids1,
                    (uint)BCDConst.BcdBootMgrObjectListElementTypes.BootSequence);

                //DL_SetBootMenu_DispPol
                string[] ids2 = new string[] { "{B2721D73-1DB4-4C62-BF78-C548A880142D}" };// }{b2721d73-1db4-4c62-bf78-c548a880142d}
                // This id is the object that BuildMemdiagBCDEntry opens or creates. CreateSOSEntry
                // runs that builder only after this one, so on a first run the list can name an
                // object that does not exist yet.
                bootMgrObject.SetObjectListElement(ids2,
                    (uint)BCDConst.BcdBootMgrObjectListElementTypes.ToolsDisplayOrder);//MultipleString<h11000001>

                bootMgrObject.SetIntegerElement(BCDConst.DerfaultApplicationTimeout,
                    (uint)BCDConst.BcdBootMgrIntegerElementTypes.ApplicationTimeout);//30

                DumpBCDObject("{9DEA862C-5CDD-4E70-ACC1-F32B344D4795}", bCDGeneratorParameter.OSDrive, bCDGeneratorParameter.StorePath);

                result = true;
            }
            catch (Exception ex)
            {
                result = false;
                log.Error("BuildMgrBCDEntry: " + ex.Message);
            }
            log.Info("Leaving BuildMgrBCDEntry with " + result.ToString());
            return result;
        }

        /// <summary>
        /// Follows the same open-store and open-or-create pattern as BuildMgrBCDEntry for the
        /// memory tester object. It sets the path, description, locale and settings list, and
        /// points its application device at the ESP partition. Exceptions are caught, logged and
        /// give false.
        /// </summary>
        private bool BuildMemdiagBCDEntry(BCDGeneratorParameter bCDGeneratorParameter)
        {
            bool result = false;
            try
            {
                ManagementBaseObject objout = null;
                BcdStore.StaticScope = ImpersonationScope;
                result = BcdStore.OpenStore(bCDGeneratorParameter.StorePath, ref objout);
                if (!result)
                {
                    log.Error("BuildMemdiagBCDEntry: OpenStore fail,storepath=" + bCDGeneratorParameter.StorePath);
                    return false;
                }
                BcdStore BCDStore = ToBcdStore(objout);
                if (BCDStore == null)
                {
                    log.Error("BuildMemdiagBCDEntry: ToBcdStore fail,storepath=" + bCDGeneratorParameter.StorePath);
                    return false;
                }

                objout = null;
                result = BCDStore.OpenObject("{B2721D73-1DB4-4C62-BF78-C548A880142D}", ref objout);
                if (!result)
                {
                    result = BCDStore.CreateObject("{B2721D73-1DB4-4C62-BF78-C548A880142D}",
                        (UInt32)(BCDConst.BcdToolsObjectTypes.WindowsMemoryTester
                        | BCDConst.LibraryApplication), ref objout);
                    if (!result || ((objout == null)))
                    {
                        log.Warning("BuildMemdiagBCDEntry: Create application WindowsMemoryTester entry bcdObject fail");
                        return false;
                    }
                }

                BcdObject WindowsMemoryTesterObject = ToBcdObject(objout);
                if (WindowsMemoryTesterObject == null)
                {
                    log.Warning("BuildMemdiagBCDEntry: WindowsMemoryTester bcdObject is null");
                    return false;
                }

                WindowsMemoryTesterObject.SetStringElement((UInt32)BCDConst.BcdLibraryStringElementTypes.ApplicationPath,
                    SOS_MemDiagPath); //SOS change the memtest path to EFI

                WindowsMemoryTesterObject.SetStringElement((UInt32)BCDConst.BcdApplicationObjectElementTypes.Description,
                    SOS_MemDiagDescription);

                WindowsMemoryTesterObject.SetStringElement((UInt32)BCDConst.BcdLibraryStringElementTypes.Locale, bCDGeneratorParameter.Locale);

                string[] ids = new string[] { "{7EA2E1AC-2E61-4728-AAA3-896D9D0A9F0E}" }; //DL_SOS_BCD_EnmObject_EFIMgrEntry
                WindowsMemoryTesterObject.SetObjectListElement(ids,
                    (uint)BCDConst.BcdApplicationObjectElementTypes.BootLoaderSettingsList);

                WindowsMemoryTesterObject.SetPartitionDeviceElement((UInt32)BCDConst.BcdLibraryDeviceElementTypes.ApplicationDevice,
                    //DL_SOS_BCD_EnmElement_OSDev
                    (UInt32)BCDConst.BcdDeviceDrive.HardDisk,
                     "", bCDGeneratorParameter.ESPDrivePath);

                //DL_SOS_BCD_EnmElement_SOSDiagTestPassNum
                WindowsMemoryTesterObject.SetBooleanElement(true, ((UInt32)(BCDConst.LibraryApplication
                    | BCDConst.BcdMemDiagBooleanElementTypes.DiagnosticTestPasses)));

                DumpBCDObject("{B2721D73-1DB4-4C62-BF78-C548A880142D}", bCDGeneratorParameter.OSDrive, bCDGeneratorParameter.StorePath);

                result = true;
            }
            catch (Exception ex)
            {
                result = false;
                log.Error("BuildMemdiagBCDEntry: " + ex.Message);
            }
            log.Info("Leaving BuildMemdiagBCDEntry with " + result.ToString());
            return result;
        }

        /// <summary>
        /// Uses reflection to call the non-public static GetBaseObject with the object's private
        /// _wbemObject field and a new impersonating scope. The result is a ManagementObject that
        /// the BcdStore wrapper accepts. Null input returns null. Any exception, including a member
        /// lookup that returns null, is logged and also gives null.
        /// </summary>
        private BcdStore ToBcdStore(ManagementBaseObject managementBaseObject)
        {
            BcdStore returnObj = null;
            if (managementBaseObject == null) return null;
            try
            {
                object objValue = typeof(ManagementBaseObject).GetMethod("GetBaseObject",
                    BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] {
                    typeof(ManagementBaseObject).GetField("_wbemObject",
                            BindingFlags.NonPublic | BindingFlags.Instance).GetValue(managementBaseObject),
                        ImpersonationScope });
                return new BcdStore((ManagementObject)objValue);
            }
            catch (Exception ex)
            {
                returnObj = null;
                log.Error("ToBcdStore() error=" + ex.Message);
            }
            return returnObj;
        }

        /// <summary>
        /// Same conversion as ToBcdStore, but it wraps the result as a BcdObject; callers treat a
        /// null result as failure.
        /// </summary>
        private BcdObject ToBcdObject(ManagementBaseObject managementBaseObject)
        {
            BcdObject returnObj = null;
            if (managementBaseObject == null) return null;
            try
            {
                object objValue = typeof(ManagementBaseObject).GetMethod("GetBaseObject",
                    BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] {
                    typeof(ManagementBaseObject).GetField("_wbemObject",
                            BindingFlags.NonPublic | BindingFlags.Instance).GetValue(managementBaseObject),
                        ImpersonationScope });
                return new BcdObject((ManagementObject)objValue);
            }
            catch (Exception ex)
            {
                returnObj = null;
                log.Error("ToBcdObject() error=" + ex.Message);
            }
            return returnObj;
        }

        /// <summary>
        /// Looks up partitions by label, requires exactly one match, and returns its symbolic link
        /// target. Every failure, including an exception, returns "", which callers must treat as
        /// not found.
        /// </summary>
        private string FindPartionLink(string diskLable)
        {
            string returnV = string.Empty;
            try
            {
                var sf0 = SymlnkBroker.FindPartitions(Guid.Empty, null, diskLable);
                // validate object must unique
                if (sf0.Count != 1)
                {
                    log.Error("Failed to find partition! disklable=" + diskLable);
                    return "";
                }

                //get PartitionPath
                //\\\\?\\GLOBALROOT\\Device\\HarddiskVolume1
                string PartitionPath = PartitionHelper.GetSymbolicLinkTarget(sf0[0]);

                if (PartitionPath == null)
                {
                    log.Error("Failed to find the symbolic link target" + diskLable);
                    return "";
                }
                returnV = PartitionPath;
            }
            catch (Exception ex)
            {
                log.Error("FindPartionLink:disklable=" + diskLable + ",error=" + ex.Message);
            }

            return returnV;
        }

        /// <summary>
        /// Turns the drive string into a bare letter and asks GetPartition for a partition whose
        /// letter matches it, compared without regard to case, or that is marked as the system
        /// partition. It then resolves the match's disk and partition numbers to a link target. A
        /// null drive string throws inside the try and gives "".
        /// </summary>
        private string FindSystemLink(string driveLetter)
        {
            string returnV = string.Empty;
            try
            {
                log.Info("BCDGEnerator.FindSystemLink: driveLetter=" + driveLetter);
                // Trailing backslashes are removed first, and then colons are removed from both
                // ends. For example, "S:\" becomes "S:" and then "S".
                var tempDrive = driveLetter.TrimEnd('\\').Trim(':');

                var sfs = diskmgmt.PartitionUtils.GetPartition(p =>
                {
                    return (0 == string.Compare(tempDrive, p.DriveLetter.ToString(), true) || p.IsSystem);
                });

                if (sfs == null)
                {
                    log.Warning("BCDGEnerator.FindSystemLink:Failed to find the system partion");
                    return "";
                }

                // A PartitionPos is built from the disk and partition numbers so that
                // GetSymbolicLinkTarget resolves it the same way as the lookups that find
                // partitions by label.
                PartitionPos part = new PartitionPos(null);
                part.disk_ind = (int)sfs.DiskNumber;
                part.part_ind = (int)sfs.PartitionNumber;

                //get PartitionPath
                //\\\\?\\GLOBALROOT\\Device\\HarddiskVolume1
                string PartitionPath = PartitionHelper.GetSymbolicLinkTarget(part);

                if (PartitionPath == null)
                {
                    log.Warning("BCDGEnerator.FindSystemLink:Failed to find the symbolic link target");
                    return "";
                }
                returnV = PartitionPath;

            }
            catch (Exception ex)
            {
                log.Error("FindPartionLink:error=" + ex.Message);
            }

            return returnV;
        }
        #endregion
        /// <summary>
        /// As a side effect this overwrites OSDiskLetter with the normalized osDrive. It builds the
        /// arguments " /store &lt;path&gt;" (only when storePath is set) followed by " /enum
        /// &lt;guid&gt;", and runs bcdedit from that drive elevated. The launch result is only
        /// logged and nothing is returned, so a failed dump never stops the caller.
        /// </summary>
        public void DumpBCDObject(string guid, string osDrive, string storePath = "")
        {
            if (string.IsNullOrEmpty(guid) || string.IsNullOrEmpty(osDrive))
            {
                log.Info("OutPutBCDByID:guid is empty or osdrive is empty and not ouput bcd");
                return;
            }
            this.OSDiskLetter = osDrive;
            if (!Directory.Exists(this.OSDiskLetter))
            {
                log.Info("OutPutBCDByID:invalid letter value " + this.OSDiskLetter);
                return;
            }
            string arguments = "";
            try
            {
                if (!string.IsNullOrEmpty(storePath))
                {
                    // For example, storePath "S:\BCD" and guid "{g}" give " /store S:\BCD /enum
                    // {g}"; the values are inserted without quotes.
                    arguments += string.Format(@" /store {0}", storePath);
                }
                arguments += string.Format(@" /enum {0}", guid);
                string bcdeditToolFile = Path.Combine(this.OSDiskLetter, BCDEDIT_TOOL_PATH);

                string verb = "runas";
                int resultLaunchApp = ProcessHelper.LaunchApp(bcdeditToolFile, arguments, 0, verb, ".", ProcessWindowStyle.Hidden, true, false, true);
                log.Info(string.Format("Launch bcdedit return result {0}", resultLaunchApp));
            }
            catch (Exception ex)
            {
                log.Error(string.Format("DumpBCDObject fail,guid={0} arguments={1} error={2}", guid, arguments, ex.Message));
            }
        }
    }
}
