using System;
using System.Linq;

namespace utilities
{
    /// <summary>
    /// Each member is one bit and they can be combined, e.g. Removable | EjectSupported = 0x6; test
    /// a bit with HasFlag or a mask, not ==.
    /// </summary>
    [Flags]
    // To check how these values are being returned, 
    // Run regpnp - %Excalibur_SourceRootPath%\mbtest\utilities\RegPnP\RegPnP\bin\Debug\RegPnP.exe
    // HKLM\SYSTEM\CurrentControlSet\Control\DeviceClasses\{53f564f9-6899-11d2-b1b8-00c04fb93625}
    // CHS Code Missing : 4
    // {GUID}\DeviceINstanceId\Device Parameters
    // Capabilites
    public enum DeviceCapabilities
    {
        /// <summary>
        /// Undocumented.
        /// </summary>
        Unknown = 0,

        /// <summary>
        ///   If set, the device can be locked by user.
        /// </summary>
        LockSupported = 0x00000001,   // CM_DEVCAP_LOCKSUPPORTED 

       /// <summary>
        ///   If set, the device can be ejected by the user.
        /// </summary>
        EjectSupported = 0x00000002,//CM_DEVCAP_EJECTSUPPORTED 

       /// <summary>
        ///   If set, the device can be physically removed as per hardware specs.
        /// </summary>
        Removable = 0x00000004, //CM_DEVCAP_REMOVABLE 

       /// <summary>
        ///   If set, the device is a dock device.
        /// </summary>
        DockDevice = 0x00000008,//CM_DEVCAP_DOCKDEVICE

       /// <summary>
        ///   If set, Windows has detected that the device was uniquely identified by its deviceinstance.
        /// </summary>
        UniqueId = 0x00000010,//CM_DEVCAP_UNIQUEID

       /// <summary>
        ///   If this bit is set, the device can be installed silently. 
        ///   <br/>
        ///   If this bit is not set, the operating system per-session filter list can prevent the device from installing silently.
        /// </summary>
        SilentInstall = 0x00000020,// CM_DEVCAP_SILENTINSTALL 

       /// <summary>
        ///   If this bit is set, the device does not support the use of raw I/O.
        /// </summary>
        RawDeviceOk = 0x00000040,//CM_DEVCAP_RAWDEVICEOK 

       /// <summary>
        ///   If this bit is set, user can remove the device using following approaches:
        ///   <br/>
        ///   For PCMCIA devices, if the user ungracefully removes the PC Card while the power is on, neither surprise-removal processing nor hot-swap processing is applied.
        ///   <br/>
        ///   For USB devices, only if the user changes certain settings in the USB Device Manager.
        ///   <br/>
        ///   For PCI cards, the user ungracefully removes the card by:
        ///   <br/>
        ///     - Turning off the power
        ///   <br/>
        ///     - Rebooting
        ///   <br/>
        ///     - Removing the device without notifying the operating system
        /// </summary>
        SurpriseRemovalOk = 0x00000080,//CM_DEVCAP_SURPRISEREMOVALOK

       /// <summary>
        ///   If this bit is set, the function driver for the device sets the DN_NOT_DISABLEABLE flag of the device, and disables any ability to disable the device under the device instance key in the Registry.
        /// </summary>
        HardwareDisabled = 0x00000100,//CM_DEVCAP_HARDWAREDISABLED 

       /// <summary>
        ///    The device is nondynamic.
        /// </summary>
        NonDynamic = 0x00000200, // CM_DEVCAP_NONDYNAMIC
    }
}
