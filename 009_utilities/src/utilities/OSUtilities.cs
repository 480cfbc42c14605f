/*
 * Static helpers that drive power transitions, the Windows boot configuration (BCD) through WMI,
 * UEFI firmware variables, battery state, and a few account and version checks. Shutdown and
 * Reboot share the one-time _isShutdownInitiated flag. Each raises SystemChanged on a thread-pool
 * task and then asks WMI Win32_OperatingSystem to shut down. BootToRecovery rewrites the boot
 * manager's boot sequence through GetElement, DeleteElement and SetObjectListElement, then calls
 * Reboot. Firmware variable access first enables SeSystemEnvironmentPrivilege on the process token
 * and then calls the native firmware environment functions. The battery queries keep their last
 * good result in static fields and return it when WMI throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Management;
using System.IO;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.DirectoryServices;
using System.Threading.Tasks;
using System.Threading;
using DorviNor;
using Torritix.Excalibur.NativeWrapper;

namespace utilities
{
    /// <summary>
    /// 
    /// </summary>
    public class OSUtilities
    {
        /// <summary>
        /// 
        /// </summary>
        public enum BatteryStatus : ushort
        {
            /// <summary>
            /// 
            /// </summary>
            Discharging = 1,
            /// <summary>
            /// 
            /// </summary>
            AcConnected = 2,
            /// <summary>
            /// 
            /// </summary>
            FullyCharged,
            /// <summary>
            /// 
            /// </summary>
            Low,
            /// <summary>
            /// 
            /// </summary>
            Critical,
            /// <summary>
            /// 
            /// </summary>
            Charging,
            /// <summary>
            /// 
            /// </summary>
            ChargingAndHigh,
            /// <summary>
            /// 
            /// </summary>
            ChargingAndLow,
            /// <summary>
            /// 
            /// </summary>
            ChargingAndCritical,
            /// <summary>
            /// 
            /// </summary>
            Undefined,
            /// <summary>
            /// 
            /// </summary>
            PartiallyCharged,
            /// <summary>
            /// Not a status that the battery reports (the Deployer's power dialog names it)
            /// </summary>
            INVALID,
            /// <summary>
            /// No battery installed (the Deployer's power dialog names it)
            /// </summary>
            UNINSTALLED
        }

        // Constants for BCD object
        private const string winbootmanagerGUID = "{9dea862c-5cdd-4e70-acc1-f32b344d4795}";
        /// <summary>
        /// Flag strings passed as the last argument of the WMI shutdown call; Shutdown uses the
        /// first and Reboot the second.
        /// </summary>
        private const string Win32ShutdownTrackerFlagShutdown = "1";
        private const string Win32ShutdownTrackerFlagReboot = "2";

        //WIndows 10, BcdOSLoaderObject_OsDevice:0x21000001, BcdOSLoaderDevice_OSDevice = 0x11000001
        private const uint BcdOSLoaderDevice_OSDevice = 553648129;
        // From bcdstore.h
        private const uint BcdBootMgrObjectList_BootSequence = 603979778;
        // From bcdstore.h
        private const uint BcdBootMgrObject_DefaultObject = 587202563;
        // From bcdstore.h
        private const uint BcdLibraryObjectList_RecoverySequence = 335544328;

        /// <summary>
        /// Name and vendor GUID of a 4-byte firmware variable that only the log-availability check
        /// below reads.
        /// </summary>
        private const string ExcaliburLogAvailableName = "ExcaliburLogAvailable";
        private const string ExcaliburLogAvailableGuid = "{99C1E09D-FFAA-4213-B21C-80CCB6F4A527}";

        /// <summary>
        /// Read settings for the firmware version variable: a 20-byte buffer under its own vendor
        /// GUID, of which only the first 7 characters are returned.
        /// </summary>
        private const string UefiVar_Epsa = "ePSAVersion";
        private const int UefiVar_Epsa_LengthMax = 20;
        private const int UefiVar_Epsa_Length = 7;
        private const string UefiVar_Epsa_Guid = "{66b36b33-8094-424d-ba45-e876d62c45c1}";

        /// <summary>
        /// The user variable is read and written as a fixed 200-byte block under this GUID; writes
        /// pad it with zeros.
        /// </summary>
        private const string UefiVar_User = "cSOSStaging";
        private const string UefiVar_User_Guid = "{65cbd9d9-ab77-4a61-b288-2763405d588a}";
        private const int UefiVar_User_LengthMax = 200;

        /// <summary>
        /// The base URL variable shares the user variable's vendor GUID. Its 2048-byte maximum also
        /// sizes the buffer of the private ReadUEFIVariable overload used for boot variables.
        /// </summary>
        private const string UefiVar_BcURL = "csosbaseurl";
        private const string UefiVar_BcURL_Guid = "{65cbd9d9-ab77-4a61-b288-2763405d588a}";
        private const int UefiVar_BcURL_LengthMax = 2048;

        /// <summary>
        /// Default delay in seconds handed to the WMI shutdown call by Shutdown, Reboot and
        /// BootToRecovery.
        /// </summary>
        private const int SYSTEMSHUTDOWN_TIMEOUTSECOND = 4;

        /// <summary>
        /// Set by the first Shutdown or Reboot call and never cleared in this class, so later power
        /// requests return at once. The battery queries read it to lower their error logging to
        /// debug once shutdown has begun. It is volatile so writes are visible across threads.
        /// </summary>
        private static volatile bool _isShutdownInitiated = false;
        /// <summary>
        /// Set by BootToRecovery just before it calls Reboot, so the event Reboot raises reports
        /// Reboot2WinRecovery instead of Reboot.
        /// </summary>
        private static volatile bool _goWinRecovery = false;
        /// <summary>
        /// Private static event. Outside code subscribes through the two methods below, and
        /// Shutdown and Reboot invoke the handlers on a thread-pool task.
        /// </summary>
        private static event SystemChangedEventHandler SystemChanged;

        /// <summary>
        /// 
        /// </summary>
        /// <param name="handler"></param>
        public static void RegisterSystemChangedEvent(SystemChangedEventHandler handler)
        {
            SystemChanged += handler;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="handler"></param>
        public static void UnRegisterSystemChangedEvent(SystemChangedEventHandler handler)
        {
            // Removing a handler that was never added leaves the event unchanged.
            SystemChanged -= handler;
        }

        /// <summary>
        /// As for more detailed usage of Win32ShutdownTracker, please refer to
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/aa393978(v=vs.85).aspx
        /// </summary>
        /// <param name="Flags"></param>
        /// <param name="delaySecs"></param>
        private static void Win32ShutdownTracker(string Flags, int delaySecs=0)
        {
            // Binds to the local root\cimv2 namespace through a WMI moniker with the Shutdown
            // privilege requested. It then runs a late-bound ExecQuery for Win32_OperatingSystem.
            try
            {
                // The comment passed along with the shutdown
                string Comment = "Excalibur";

                // Pass the local machine name to the moniker string.
                string ComputerName = ".";

                //Set up the object path
                string objPath = string.Format(@"winmgmts:{{impersonationLevel=impersonate,(Shutdown)}}!\\{0}\root\cimv2", ComputerName);

                // Obtain an instance of the corresponding WMI object.
                System.Object objWMIService = Marshal.BindToMoniker(objPath);

                // Make the method call.
                IEnumerator instances = ((System.Collections.IEnumerable)objWMIService.GetType().InvokeMember("ExecQuery", BindingFlags.InvokeMethod,
                                                                                    null, objWMIService, new object[] { "Select * from Win32_OperatingSystem" })).GetEnumerator();
                // Invokes Win32ShutdownTracker on every returned instance with the delay, the
                // comment, reason code 0 and Flags, in that order.
                while (instances.MoveNext())
                {
                    instances.Current.GetType().InvokeMember(
                    "Win32ShutdownTracker",
                    BindingFlags.InvokeMethod, null,
                    instances.Current, new object[] { delaySecs, Comment, 0,  Flags});
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged, so callers cannot tell whether the request was
                // accepted. The initiated flag stays set either way.
                MBLog.Logger.Error("Failed when calling Win32ShutdownTracker. Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Initiate shutown flow
        /// </summary>
        public static void Shutdown(int delaySecs = SYSTEMSHUTDOWN_TIMEOUTSECOND)
        {
            // Guard shared with Reboot: after either method has run once, both return without
            // logging, raising the event or calling WMI.
            if (_isShutdownInitiated)
                return;
            _isShutdownInitiated = true;

            MBLog.Logger.Info("Shutdown request raised");

            //Call the SystemChanged
            if (SystemChanged != null)
            {
                // Handlers run on a thread-pool task that is not awaited, so they run alongside
                // the WMI call below. A handler may still be running when the OS begins to shut
                // down.
                Task.Run(()=>{
                    SystemChanged.Invoke(new SystemChangedEventArgs(SystemChangedEventArgs.SystemStatus.Shutdown));
                });
            }
            
            Win32ShutdownTracker(Win32ShutdownTrackerFlagShutdown, delaySecs);
        }

        /// <summary>
        /// Initiate reboot flow
        /// </summary>
        public static void Reboot(int delaySecs = SYSTEMSHUTDOWN_TIMEOUTSECOND)
        {
            // Same guard as Shutdown, so a reboot requested after a shutdown, or the reverse, is
            // ignored.
            if (_isShutdownInitiated)
                return;
            _isShutdownInitiated = true;

            MBLog.Logger.Info("Reboot request raised");
           
            //Call the SystemChanged
            if (SystemChanged != null)
            {
                Task.Run(()=>{

                    // _goWinRecovery is read inside the task, after BootToRecovery has set it, so
                    // a recovery reboot is reported as Reboot2WinRecovery.
                    SystemChangedEventArgs.SystemStatus systemStatus = SystemChangedEventArgs.SystemStatus.Reboot;
                    if (_goWinRecovery)
                    {
                        systemStatus = SystemChangedEventArgs.SystemStatus.Reboot2WinRecovery;
                    }
                    SystemChanged.Invoke(new SystemChangedEventArgs(systemStatus));
                });

            }
            Win32ShutdownTracker(Win32ShutdownTrackerFlagReboot, delaySecs);
        }

        /// <summary>
        ///  Delete the specified element from the store.
        /// </summary>
        /// <param name="windowsBootManObj">Windows_Boot_Manager object</param>
        /// <param name="Type">Specifies the element type</param>
        /// <returns></returns>
        public static bool DeleteElement(ManagementObject windowsBootManObj, uint Type)
        {
            // Calls the BcdObject DeleteElement WMI method with the given element type and
            // converts its ReturnValue to bool. WMI exceptions are not caught and reach the
            // caller. Type is logged in hexadecimal.
            Utils.Log.Info("Enter DeleteElement");
            Utils.Log.Info(string.Format("Type : {0:X}", Type));

            ManagementBaseObject inParams = null;

            inParams = windowsBootManObj.GetMethodParameters("DeleteElement");

            //Specifies the element type.
            inParams["Type"] = Type;

            ManagementBaseObject outParams = windowsBootManObj.InvokeMethod("DeleteElement", inParams, null);

            Utils.Log.Info("Leave DeleteElement");

            return Convert.ToBoolean(outParams.Properties["ReturnValue"].Value);
        }

        /// <summary>
        /// Set the object list for the element specified in the Type
        /// </summary>
        /// <param name="windowsBootManObj">Windows_Boot_Manager object</param>
        /// <param name="Ids"></param>
        /// <param name="Type">Specifies the element type</param>
        /// <returns></returns>
        public static bool SetObjectListElement(ManagementObject windowsBootManObj, string[] Ids, uint Type)
        {
            // Replaces the whole object list of element Type with Ids. BootToRecovery passes one
            // recovery id for the boot sequence. As with DeleteElement, exceptions propagate and
            // ReturnValue becomes the result.
            Utils.Log.Info("Enter SetObjectListElement");
            Utils.Log.Info(string.Format("Type : {0:X}", Type));

            ManagementBaseObject inParams = null;

            inParams = windowsBootManObj.GetMethodParameters("SetObjectListElement");

            //Specifies all the BCD objects
            inParams["Ids"] = Ids;

            //Specifies the element type
            inParams["Type"] = Type;

            ManagementBaseObject outParams = windowsBootManObj.InvokeMethod("SetObjectListElement", inParams, null);

            Utils.Log.Info("Leave SetObjectListElement");

            return Convert.ToBoolean(outParams.Properties["ReturnValue"].Value);
        }

        /// <summary>
        /// get the element in the store identified by the Type.
        /// </summary>
        /// <param name="windowsBootManObj">Windows_Boot_Manager object</param>
        /// <param name="Type">Speficifies the element type</param>
        /// <param name="Element">Specifies the element</param>
        /// <returns></returns>
        public static bool GetElement(ManagementObject windowsBootManObj, uint Type, out ManagementBaseObject Element)
        {
            Utils.Log.Info("Enter GetElement");
            Utils.Log.Info(string.Format("Type : {0:X}", Type));

            // Unlike DeleteElement and SetObjectListElement, this method catches every exception
            // and returns false. Element stays null unless the failure came after it was assigned,
            // so check the result or the out value before using it.
            bool res = false;
            Element = null;
            try
            {

                ManagementBaseObject inParams = null;

                inParams = windowsBootManObj.GetMethodParameters("GetElement");

                inParams["Type"] = Type;

                ManagementBaseObject outParams = windowsBootManObj.InvokeMethod("GetElement", inParams, null);

                Element = (ManagementBaseObject)outParams.Properties["Element"].Value;

                res = Convert.ToBoolean(outParams.Properties["ReturnValue"].Value);
            }
            catch (Exception e)
            {
                res = false;
                Utils.Log.Fatal(string.Format("Failed to Get Element with Type {0:x} with exception : {1}", Type, e.ToString()));
            }

            Utils.Log.Info("Leave GetElement with return value : " + res.ToString());

            return res;
        }

        /// <summary>
        /// Boot to Recover Environemnt of Windows 10
        /// </summary>
        public static void BootToRecovery(int delaySecs = SYSTEMSHUTDOWN_TIMEOUTSECOND)
        {
            try
            {
                // Opens root\WMI with impersonation and privileges enabled, then addresses the
                // boot manager BcdObject by its fixed id. GetMainOSPartitionLetter uses the same
                // setup.
                ConnectionOptions options = new ConnectionOptions();

                options.Impersonation = ImpersonationLevel.Impersonate;
                options.EnablePrivileges = true; //Gives us the permissions that we need to set the correct parameters;

                ManagementScope scope = new ManagementScope(@"root\WMI", options);

                ManagementObject windowsBootManObj = new ManagementObject(scope, new ManagementPath(@"root\WMI:BcdObject.Id=""{9dea862c-5cdd-4e70-acc1-f32b344d4795}"",StoreFilePath=""""" /*winbootmanagerGUID*/), null);

                ManagementBaseObject inParams = null;

                inParams = windowsBootManObj.GetMethodParameters("GetElement");
                
                // Reads the boot manager's default-object element. Its Id property identifies the
                // default OS loader entry, which the next step opens.
                inParams["Type"] = BcdBootMgrObject_DefaultObject;

                ManagementBaseObject outParams = windowsBootManObj.InvokeMethod("GetElement", inParams, null);

                ManagementBaseObject Element = (ManagementBaseObject)outParams.Properties["Element"].Value;

                string id = (string)Element.GetPropertyValue("Id");

                Utils.Log.Info("Got default boot device id in BCD : " + id);

                //Set the BIOS variable 
                //Set the value as BCDEDIT /SET {defaultID} recoverysequence {recoverysequenceID}

                ManagementObject WindowsDefaultBootDevice = new ManagementObject(scope, new ManagementPath("root\\WMI:BcdObject.Id=\"" + id + "\",StoreFilePath=\"\""), null);

                ManagementBaseObject Element_recoverysequence = null;

                // The GetElement result is not checked. If it failed, Element_recoverysequence is
                // null and the next line throws. The outer catch logs that, and no reboot happens.
                GetElement(WindowsDefaultBootDevice, BcdLibraryObjectList_RecoverySequence, out Element_recoverysequence);

                string[] Ids = (string[])Element_recoverysequence.GetPropertyValue("Ids");

                string recoverySequenceId = string.Empty;

                // Only the first id of the recovery sequence is used. An empty list logs and
                // returns without changing the boot sequence or rebooting.
                if (Ids.Length > 0)
                {
                    recoverySequenceId = Ids.ElementAt(0);
                }
                else
                {
                    Utils.Log.Fatal("Can't find the recoverysequenceID from default boot device settings");
                    return;
                }

                Utils.Log.Info("Got recovery sequnce variable in default boot device settings : " + recoverySequenceId);

                //set BIOS setting
                string[] ids = new string[] { recoverySequenceId };

                ManagementBaseObject Element_gotElement;

                // Any existing boot sequence on the boot manager is deleted first, then replaced
                // by a list holding only the recovery id. The return values of both calls are not
                // used.
                if (GetElement(windowsBootManObj, BcdBootMgrObjectList_BootSequence, out Element_gotElement))
                {
                    DeleteElement(windowsBootManObj, BcdBootMgrObjectList_BootSequence);
                }

                SetObjectListElement(windowsBootManObj, ids, BcdBootMgrObjectList_BootSequence );

                //and reboot
                _goWinRecovery = true;

                // The flag was set just before this call so the SystemChanged task reports
                // Reboot2WinRecovery. If a shutdown or reboot was already initiated, Reboot
                // returns at once and the BCD change stays for the next boot.
                Reboot(delaySecs);
            }
            catch (Exception e)
            {
                Utils.Log.Fatal("[BootToRecovery] Failed to set boot sequence variable in windows boot manager BCD settings : " + e.ToString());
            }
        }

        /// <summary>
        /// Setup BootNext EFI variable
        /// </summary>
        /// <param name="nextboot"></param>
        /// <returns>Return true if succeeds</returns>
        public static bool SetBootNext(ushort nextboot)
        {
            // BitConverter gives the two bytes in machine byte order, so 3 becomes 03 00 on a
            // little-endian machine. SetUEFIVariable throws when the write fails, so this method
            // returns true or throws.
            return SetUEFIVariable("BootNext", BitConverter.GetBytes(nextboot));
        }

        /// <summary>
        /// Read BootNext EFI variable
        /// </summary>
        /// <returns></returns>
        public static ushort GetBootNext()
        {
            // The byte count from the read is not checked. The value comes from the first two
            // bytes of the 2048-byte buffer the private overload allocates, in machine byte order.
            byte[] bootnext = null;
            ReadUEFIVariable("BootNext", ref bootnext);
            return BitConverter.ToUInt16(bootnext, 0);
        }

        /// <summary>
        /// Enables SeSystemEnvironmentPrivilege, which Windows requires for firmware variable
        /// access, then reads the variable into a new buffer of length bytes. The return value is
        /// the number of bytes stored, and 0 means the read failed. Callers use it to decide
        /// whether, and how much of, buffer is valid.
        /// </summary>
        public static uint ReadUEFIVariable(string name, string guid, int length, ref byte[] buffer)
        {
            ProcessHelper.AdjustProcessTokenPrivileges(WinAPI.GetCurrentProcess(), "SeSystemEnvironmentPrivilege");
            buffer = new byte[length];
            return WinAPI.GetFirmwareEnvironmentVariable(name, guid, buffer, (uint)buffer.Length);
        }

        /// <summary>
        /// Set UEFI variable to specified string
        /// Available variable name/guid/length
        ///     BootNext/{8BE4DF61-93CA-11D2-AA0D-00E098032B8C}/2
        /// </summary>
        /// <param name="name"></param>
        /// <param name="buffer"></param>
        /// <returns></returns>

        private static bool SetUEFIVariable(string name, byte[] buffer)
        {
            ProcessHelper.AdjustProcessTokenPrivileges(WinAPI.GetCurrentProcess(), "SeSystemEnvironmentPrivilege");
            
            // Writes only under the fixed vendor GUID listed in the summary for BootNext, so this
            // helper can only set variables in that namespace. A false result becomes
            // InvalidOperationException, not a false return.
            bool result = WinAPI.SetFirmwareEnvironmentVariable(name, "{8BE4DF61-93CA-11D2-AA0D-00E098032B8C}", buffer, (uint)buffer.Length);

            if (result)
            {
                MBLog.Logger.Info("{0} has been set as {1}", name, buffer.ToString());
                return result;
            }
            else
            {
                throw new InvalidOperationException(string.Format("Unable to set variable"));
            }
        }

        /// <summary>
        /// Read an UEFI variable
        /// Allowed to read boot related variables only
        /// </summary>
        /// <param name="name"></param>
        /// <param name="buffer"></param>
        /// <returns></returns>
        private static uint ReadUEFIVariable(string name, ref byte[] buffer)
        {
            ProcessHelper.AdjustProcessTokenPrivileges(WinAPI.GetCurrentProcess(), "SeSystemEnvironmentPrivilege");
            // Every read through this overload uses a 2048-byte buffer. The returned count tells
            // how many bytes the variable actually holds, and a variable larger than the buffer
            // makes the read fail.
            buffer = new byte[UefiVar_BcURL_LengthMax];
            UInt32 ret = WinAPI.GetFirmwareEnvironmentVariable(name, "{8BE4DF61-93CA-11D2-AA0D-00E098032B8C}", buffer, (UInt32)buffer.Length);
            return ret;

        }

        /// <summary>
        /// Check whether the system has uefi firmware
        /// </summary>
        /// <returns></returns>
        public static bool IsUEFISupported()
        {
            // firmware starts as Unknown. If GetFirmwareType does not set it to UEFI, for any
            // reason, the system is treated as not UEFI.
            WinAPI.FirmwareType firmware = WinAPI.FirmwareType.FirmwareType_Unknown;
            WinAPI.GetFirmwareType(ref firmware);
            if (firmware != WinAPI.FirmwareType.FirmwareType_UEFI)
                return false;

            return true;
        }

        /// <summary>
        /// Get EFI Boot Order from UEFI variable
        /// </summary>
        /// <returns></returns>
        public static List<EFIBootEntry> GetEFIBootEntries()
        {
            // Returns null only on non-UEFI systems. A read failure on a UEFI system gives an
            // empty or partial list instead.
            if (!IsUEFISupported())
                return null;

            byte[] efibootorder = null;

            List<EFIBootEntry> BootEntries = new List<EFIBootEntry>();

            try
            {
                uint ret = ReadUEFIVariable("BootOrder", ref efibootorder);

                // BootOrder is a packed array of UInt16 option numbers, and only the first ret
                // bytes are wrapped. A 14-byte value therefore gives seven ids, such as 0002
                // through 0008 in the sample below.
                using (BinaryReader br = new BinaryReader(new MemoryStream(efibootorder, 0, (int)ret)))
                {
                    // Boot0002,Boot0003,Boot0004,Boot0005,Boot0006,Boot0007,Boot0008
                    while (br.BaseStream.Position != br.BaseStream.Length)
                    {
                        ushort id = br.ReadUInt16();
                        // Each id is read as its own Boot option variable. ParseBuffer does not
                        // set Id, so it is copied in here. An exception on any entry, such as an
                        // odd byte count or an unreadable option, ends the loop, but entries
                        // already added are still returned.
                        EFIBootEntry location = OSUtilities.GetBootEntry(id);
                        location.Id = id;
                        BootEntries.Add(location);
                    }
                }
            }
            catch (Exception e)
            {
                Utils.Log.Fatal("Failed to fetch EFI boot entries : " + e.ToString());
            }

            return BootEntries;
        }

        /// <summary>
        /// Read UEFI variable cSOSStaging
        /// </summary>
        /// <returns>first 7 chars of the UEFI variable content</returns>
        public static string GetUser()
        {
            string username = string.Empty;
            byte[] uservar = null;
            try
            {
                // When ret is positive, the whole 200-byte buffer is decoded as ASCII, whatever
                // ret is, and only its first 7 characters are kept. A zero ret or any exception
                // returns an empty string.
                uint ret = ReadUEFIVariable(UefiVar_User, UefiVar_User_Guid, UefiVar_User_LengthMax, ref uservar);

                if (ret > 0)
                {
                    String name = System.Text.Encoding.ASCII.GetString(uservar);
                    Utils.Log.Debug(string.Format("length:{0}, content:{1}", ret, name));
                    username = name.Substring(0, 7);
                }
            }
            catch (Exception e)
            {
                Utils.Log.Fatal("Failed to get the userInfo : " + e.ToString());
            }
            return username;
        }

        /// <summary>
        /// Set the user external tool to setup the uefi
        /// </summary>
        /// <param name="byteArray"></param>
        /// <returns></returns>
        public static bool SetUser(byte[] byteArray)
        {
            ProcessHelper.AdjustProcessTokenPrivileges(WinAPI.GetCurrentProcess(), "SeSystemEnvironmentPrivilege");

            // Always writes 200 bytes, whatever the size of byteArray; a shorter array is padded
            // with zeros.
            byte[] data = new byte[UefiVar_User_LengthMax];
            // Math.Min also cuts an array longer than 200 bytes down to its first 200. A failed
            // write throws InvalidOperationException, whereas SetBcURL reports the same failure as
            // false.
            Array.Copy(byteArray, data, Math.Min(byteArray.Length, data.Length));
            bool result = WinAPI.SetFirmwareEnvironmentVariable(UefiVar_User, UefiVar_User_Guid, data, UefiVar_User_LengthMax);

            if (result)
            {
                MBLog.Logger.Info("{0} has been set as {1}", UefiVar_User, byteArray.ToString() );
                Utils.Log.Info("cSOSStaging has been set as " + byteArray.ToString());
                return result;
            }
            else
            {
                throw new InvalidOperationException(string.Format("Unable to set variable"));
            }
        }

        /// <summary>
        /// Read UEFI variable csosbaseurl
        /// Need to check whether it contains \0 or not
        /// </summary>
        /// <returns></returns>
        public static string GetBcURL()
        {
            string bcurlvar = string.Empty;
            byte[] datavar = null;
            try
            {
                // The whole 2048-byte buffer is decoded as UTF-8 and cut at the first '\0': stored
                // bytes "abc" followed by zeros give "abc". If the buffer contains no '\0', the
                // result stays empty even though ret is positive.
                uint ret = ReadUEFIVariable(UefiVar_BcURL, UefiVar_BcURL_Guid, UefiVar_BcURL_LengthMax, ref datavar);
                if (ret > 0)
                {
                    String s1 = System.Text.Encoding.UTF8.GetString(datavar);
                    int charLocation = s1.IndexOf('\0');

                    if (charLocation >= 0)
                    {
                        bcurlvar = s1.Substring(0, charLocation);
                    }

                    Utils.Log.Debug(string.Format("length:{0}, content:{1}", ret, bcurlvar));
                }
            }
            catch (Exception e)
            {
                Utils.Log.Fatal("Failed to get the Bcurl : " + e.ToString());
            }
            return bcurlvar;
        }

        /// <summary>
        /// Set the bcURL external tool to setup the uefi
        /// </summary>
        /// <param name="byteArray"></param>
        /// <returns></returns>
        public static bool SetBcURL(byte[] byteArray)
        {
            // A null array returns false without touching firmware. A false write result, or an
            // exception from the write, is logged and also returns false.
            if (byteArray == null)
            {
                return false;
            }

            bool result = false;
            ProcessHelper.AdjustProcessTokenPrivileges(WinAPI.GetCurrentProcess(), "SeSystemEnvironmentPrivilege");

            try
            {
                // Writes a fixed 2048 bytes; a shorter byteArray is padded with zeros.
                byte[] data = new byte[UefiVar_BcURL_LengthMax];
                // As in SetUser, the variable is written at its full fixed size, and an array
                // longer than 2048 bytes is cut to its first 2048.
                Array.Copy(byteArray, data, Math.Min(byteArray.Length, data.Length));
                result = WinAPI.SetFirmwareEnvironmentVariable(UefiVar_BcURL, UefiVar_BcURL_Guid, data, UefiVar_BcURL_LengthMax);

                if (!result)
                {
                    Utils.Log.Error("Cannot set uefi variable csosbaseurl");
                }
            }
            catch (Exception e)
            {
                Utils.Log.Error("Failed to set uefi variable csosbaseurl exception: " + e);
            }

            return result;
        }

        /// <summary>
        /// Get the firmware ePSA version
        /// </summary>
        /// <returns></returns>
        public static string GetEPSAVersion()
        {
            // Returns "Unknown" when the read returns 0 or throws. Otherwise it returns the first
            // 7 ASCII characters of the 20-byte buffer, whatever the stored length.
            string epsaVersion = "Unknown";
            byte[] buffer = null;
            try
            {
                uint ret = ReadUEFIVariable(UefiVar_Epsa, UefiVar_Epsa_Guid, UefiVar_Epsa_LengthMax, ref buffer);

                if (ret > 0)
                {
                    String content = System.Text.Encoding.ASCII.GetString(buffer);

                    Utils.Log.Debug(string.Format("length:{0}, content:{1}", ret, content));
                    epsaVersion = content.Substring(0, 7);
                }
            }
            catch (Exception e)
            {
                Utils.Log.Fatal("Failed to fetch EFI boot entries : " + e.ToString());
            }
            return epsaVersion;
        }

        /// <summary>
        /// Read specified EFI boot entry
        /// </summary>
        /// <param name="optionId"></param>
        /// <returns></returns>

        public static EFIBootEntry GetBootEntry(ushort optionId)
        {
            byte[] efibootoption = null;
            // Option variables are named Boot plus the id as four uppercase hex digits, so 2 gives
            // Boot0002 and 26 gives Boot001A. If the read fails, ret is 0, ParseBuffer gets an
            // empty stream, and ReadUInt32 throws EndOfStreamException.
            uint ret = ReadUEFIVariable(String.Format("Boot{0:X4}", optionId), ref efibootoption);
            return EFIBootEntry.ParseBuffer(efibootoption, (int)ret);
        }

        /// <summary>
        /// _cachedOSLetter and _OSDriveRoot form a once-per-process cache of the OS drive root.
        /// _obj guards both through Monitor.
        /// </summary>
        private static bool _cachedOSLetter = false;

        static private string _OSDriveRoot = String.Empty;
        static private object _obj = new object();

        /// <summary>
        /// Returns the drive letter that OS is installed
        /// </summary>
        public static string GetMainOSPartitionLetter()
        {
            Utils.Log.Debug("GetMainOSPartitionLetter enter");

            //Thread protect for _cachedOSLetter and _OSDriveRoot
            Monitor.Enter(_obj);
            try
            {
                //Only try to get the info from wmi once because sometimes it becomes para
                //to use wmi

                if (_cachedOSLetter)
                {
                    return _OSDriveRoot;
                }
                // The cache flag is set before the WMI lookup. A failed lookup, or a device with
                // no matching drive, is never retried: later calls return the empty _OSDriveRoot.
                _cachedOSLetter = true;

                ConnectionOptions options = new ConnectionOptions();
                options.Impersonation = ImpersonationLevel.Impersonate;
                options.EnablePrivileges = true; //Gives us the permissions that we need to set the correct parameters;
                ManagementScope scope = new ManagementScope(@"root\WMI", options);

                //bcdedit /enum firmware

                // Get the GUID for {bootmgr}
                ManagementObject windowsBootManObj = new ManagementObject(scope, new ManagementPath(@"root\WMI:BcdObject.Id=""{9dea862c-5cdd-4e70-acc1-f32b344d4795}"",StoreFilePath=""""" /*winbootmanagerGUID*/), null);
                //bcdedit /enum                                                                                                                                                                                                 

                ManagementBaseObject inParams = null;

                inParams = windowsBootManObj.GetMethodParameters("GetElement");

                //Specifies the element type.
                inParams["Type"] = BcdBootMgrObject_DefaultObject;

                // Same default-object lookup as BootToRecovery; its Id then opens the default
                // loader object.
                ManagementBaseObject outParams = windowsBootManObj.InvokeMethod("GetElement", inParams, null);

                ManagementBaseObject Element = (ManagementBaseObject)outParams.Properties["Element"].Value;

                string id = (string)Element.GetPropertyValue("Id");

                // inParams from the boot manager's GetElement is reused on the default loader
                // object. Both are BcdObject instances, so only Type needs to change.
                ManagementObject WindowsDefaultBootDevice = new ManagementObject(scope, new ManagementPath("root\\WMI:BcdObject.Id=\"" + id + "\",StoreFilePath=\"\""), null);

                //Specifies the element type OsDevice.
                //0x21000001 or 0x11000001
                inParams["Type"] = BcdOSLoaderDevice_OSDevice;

                outParams = WindowsDefaultBootDevice.InvokeMethod("GetElement", inParams, null);

                Element = (ManagementBaseObject)outParams.Properties["Element"].Value;

                // The OS device element holds a Device object whose Path is an NT device path,
                // like the one in the comment below, not a drive letter.
                ManagementBaseObject Device = (ManagementBaseObject)Element.Properties["Device"].Value;

                string device_path = Device.Properties["Path"].Value.ToString();

                //find the letter for the os device path
                string[] drive_letters = System.IO.Directory.GetLogicalDrives();
                //\Device\HarddiskVolume1
                //remove trailing '\'
                StringBuilder device_name = new StringBuilder(250);
                foreach (var drive_letter in drive_letters)
                {
                    // QueryDosDevice maps a drive such as "C:" (the root with its trailing
                    // backslash removed) to its NT device name. That name is compared with the BCD
                    // path, ignoring case. The value returned and cached keeps the backslash, as
                    // in "C:\". The StringBuilder is reused for every drive.
                    WinAPI.QueryDosDevice(drive_letter.TrimEnd('\\'), device_name, 249);
                    if (string.Equals(device_path, device_name.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        Utils.Log.Debug("Find main os letter: " + drive_letter);
                        _OSDriveRoot = drive_letter;
                        return drive_letter;
                    }

                }

            }
            catch (Exception ex)
            {
                // Any WMI or lookup failure leaves the cache empty. The finally block releases the
                // monitor on every path, including the early return of the cached value.
                _OSDriveRoot = String.Empty;
                Utils.Log.Fatal("Exception occurred when fetch MainOS's partition: " + ex);

            }
            finally
            {
                Monitor.Exit(_obj);
            }

            return String.Empty;
        }

        /// <summary>
        /// Check whether the system has battery installed
        /// </summary>
        /// <returns></returns>
        public static bool isBatteryPresent()
        {
            // A battery counts as present when the Win32_Battery query returns at least one
            // instance. Any exception gives false, which IsPowerAcConnected treats as AC power.
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_Battery");

                if (searcher.Get().Count == 0)
                {
                    MBLog.Logger.Info("There is no battery installed on this platform.");
                    return false;
                }

                MBLog.Logger.Info("There is a battery installed on this platform.");
                return true;
            }
            catch (Exception e)
            {
                //Just escape the expception when shutdown flow initiated
                if (!_isShutdownInitiated)
                {
                    MBLog.Logger.Error(e.Message);
                }
                else
                {
                    MBLog.Logger.Debug("isBatteryPresented(): "+e.Message);
                }
                return false;
            }

        }

        /// <summary>
        /// Last successful readings, returned by getBatteryRemaining and GetBatteryStatus when
        /// their WMI query throws. They start at 0 and Undefined.
        /// </summary>
        static private ushort _batteryPercent = (ushort)0;
        static private BatteryStatus _batteryStatus = BatteryStatus.Undefined;

        /// <summary>
        /// Get EstimatedChargeRemaining from Windows Mangement Instrumentation (WMI)
        /// </summary>
        /// <returns></returns>
        public static ushort getBatteryRemaining()
        {
            ushort remaining = 0;
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_Battery");

                // Only the first Win32_Battery instance is read. With no battery the loop body
                // never runs, so 0 is returned and cached.
                foreach (ManagementObject mo in searcher.Get())
                {
                    remaining = (ushort)mo["EstimatedChargeRemaining"];
                    MBLog.Logger.Info("There is {0}% captain remained in battery on this platform.", remaining);
                    break;
                }
            }
            catch (Exception e)
            {
                //Just escape the expception when shutdown flow initiated
                if (!_isShutdownInitiated)
                {
                    MBLog.Logger.Error(e.Message);
                }
                else
                {
                    MBLog.Logger.Debug("getBatteryRemaining(): " + e.Message);
                }

                return _batteryPercent;
            }

            // Values above 100 are clamped, so 103 becomes 100. Only values from a query that did
            // not throw reach the cache.
            if (remaining > 100)
                remaining = 100; //when AC connected, the value return would be 99, 100...

            _batteryPercent = remaining;

            return remaining;
        }

        /// <summary>
        /// Get battery status as BatteryStatus
        /// </summary>
        /// <returns></returns>
        public static BatteryStatus GetBatteryStatus()
        {
            BatteryStatus status = BatteryStatus.Undefined;

            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_Battery");

                foreach (ManagementObject mo in searcher.Get())
                {
                    // The WMI value is cast straight to the enum, so the enum numbering must match
                    // the WMI codes. Discharging is 1 and AcConnected is 2; the rest follow in
                    // order from 3 to 11, so 6 becomes Charging. INVALID and UNINSTALLED follow as
                    // 12 and 13.
                    status = (BatteryStatus)mo["BatteryStatus"];
                    MBLog.Logger.Info("Current battery status is {0}.", status);
                    break;
                }
            }
            catch (Exception e)
            {
                //Just escape the expception when shutdown flow initiated
                if (!_isShutdownInitiated)
                {
                    MBLog.Logger.Error(e.Message);
                }
                else
                {
                    MBLog.Logger.Debug("GetBatteryStatus(): " + e.Message);
                }
                return _batteryStatus;
            }

            // With no battery the loop never runs, so Undefined is cached and returned.
            _batteryStatus = status;

            return status;
        }

        /// <summary>
        /// Get Power Connection Status
        /// </summary>
        /// <returns> true a/c power or no battery </returns>
        public static bool IsPowerAcConnected()
        {
            // No battery, or a battery query that throws, counts as AC power.
            if (!isBatteryPresent())
                return true;

            // Only the AC and charging states count as connected. FullyCharged, PartiallyCharged,
            // Undefined and the discharge states all return false. This check runs a second WMI
            // query after isBatteryPresent.
            if ((new[] 
                {BatteryStatus.AcConnected, 
                    BatteryStatus.Charging, 
                    BatteryStatus.ChargingAndHigh, 
                    BatteryStatus.ChargingAndLow, 
                    BatteryStatus.ChargingAndCritical })
               .Contains(GetBatteryStatus()))
                return true;

            return false;
        }

        /// <summary>
        // Returns true if the varibale ExcaliburLogAvailable has been created and its value is 1
        /// </summary>
        /// <returns></returns>
        public static bool IsExcaliburLogAvailable()
        {
            // Reads at most 4 bytes under the variable's own vendor GUID. The result is true only
            // if the read returns a nonzero byte count and the bytes form Int32 1, which is 01 00
            // 00 00 on a little-endian machine. A failed read logs and returns false.
            byte[] efiExcaliburLogAvailable = new byte[4];

            ProcessHelper.AdjustProcessTokenPrivileges(WinAPI.GetCurrentProcess(), "SeSystemEnvironmentPrivilege");

            uint ret = WinAPI.GetFirmwareEnvironmentVariable(ExcaliburLogAvailableName, ExcaliburLogAvailableGuid, efiExcaliburLogAvailable, (uint)efiExcaliburLogAvailable.Length);
            if (0 != ret)
            {
                if ( 1 == BitConverter.ToInt32(efiExcaliburLogAvailable, 0) )
                {
                    return true;
                }
            }
            else
            {
                WinAPI.GetLastError();
                Utils.Log.Info("Failed to read ExcaliburLogAvailable Uefi variable.");
            }
            
            return false;
        }

        /// <summary>
        /// Check whether major, minor and build versions are the same between two versions
        /// </summary>
        /// <param name="firstVersion"></param>
        /// <param name="secondVersion"></param>
        /// <returns></returns>
        public static bool CompareOSVersionWithoutRevision(string firstVersion, string secondVersion)
        {
            try
            {
                // Build is -1 when a string has only two parts. So "10.0" matches "10.0", and
                // "10.0.19041.1" matches "10.0.19041.2", but "10.0" does not match "10.0.0". A
                // string that Version cannot parse falls back to an exact, case-sensitive
                // comparison.
                Version v1 = new Version(firstVersion);
                Version v2 = new Version(secondVersion);

                if ((v1.Major == v2.Major) && (v1.Minor == v2.Minor) && (v1.Build == v2.Build))
                {
                    return true;
                }
                return false;
            }
            catch
            {
                return firstVersion.Equals(secondVersion);
            }
        }

        /// <summary>
        /// Get number of domain admins
        /// </summary>
        /// <returns></returns>
        public static int ListDomainAdminCount()
        {
            int nCounter = 0;
            string mc_name = Environment.MachineName;
            // Enumerates the local Administrators group through the WinNT provider. DirectoryEntry
            // failures are not caught and reach the caller.
            using (DirectoryEntry machineEntry = new DirectoryEntry("WinNT://" + mc_name))
            {
                using (DirectoryEntry localAdministrators = machineEntry.Children.Find("Administrators", "Group"))
                {
                    string schemaClassName = null;
                    foreach (Object member in (IEnumerable)localAdministrators.Invoke("Members", null))
                    {
                        DirectoryEntry child = new DirectoryEntry(member);
                        schemaClassName = child.SchemaClassName;
                        // Groups and any other non-user members are skipped.
                        if (null == schemaClassName || !schemaClassName.Equals("User", StringComparison.CurrentCultureIgnoreCase))
                        {
                            child.Close();
                            continue;
                        }
                        // A member whose path contains "/<machine name>/" is treated as a local
                        // account and skipped, so only accounts from other domains remain.
                        string domain_tag = "/" + mc_name + "/";
                        string path = child.Path;

                        if (null == path || path.Contains(domain_tag))
                        {
                            child.Close();
                            continue;
                        }
                        String sidString = new System.Security.Principal.SecurityIdentifier(child.Properties["objectsid"][0] as byte[], 0).Value;


                        // Counts a remaining user only if its SID string starts with S-1-5-21 and
                        // does not end in -512.
                        if (sidString.StartsWith("S-1-5-21") && !sidString.EndsWith("-512"))
                        {
                            nCounter++;
                        }
                        child.Close();
                    }
                }
            }
            Utils.Log.Info("list domain admin count: " + nCounter);
            return nCounter;
        }

        public static string GetMainSOSVersion()
        {
            string fileVersion=String.Empty;

            // Mounts the component partition into a folder under the data folder and reads the
            // product version of apps\bin\mainui.exe. It returns an empty string if the mount
            // fails, the file is absent or anything throws.
            string mountPath = Path.Combine(MainOSContents.ExcaliburDataFolder, "dellsupportTestGetVersion");
            Utils.Log.Info("Begin get mainsos version");
            try
            {
                if (PartitionHelper.TryMountPartition(PartitionHelper.CompID.SOS, mountPath))
                {
                    string mainuiPath = Path.Combine(mountPath, "apps\\bin\\mainui.exe");
                    Utils.Log.Debug("MainUI.exe path: "+mainuiPath);
                    FileInfo file = new System.IO.FileInfo(mainuiPath);
                    if (file != null && file.Exists)
                    {
                        fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(mainuiPath).ProductVersion;
                        Utils.Log.Debug("MainUI.exe version is "+fileVersion);
                    }
                    else
                    {
                        Utils.Log.Error("MainUI.exe does not exist, path: "+mainuiPath);
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.Log.Error("GetMainSOSVersion from " + mountPath + " exception:" + ex);
            }
            finally
            {
                // Unmount runs in finally on every path, even when the mount itself failed.
                PartitionHelper.TryUnmountPartition(PartitionHelper.CompID.SOS, mountPath);
                Utils.Log.Info("End get mainsos version " + fileVersion);
            }
            
            return fileVersion;
        }
    }
}
