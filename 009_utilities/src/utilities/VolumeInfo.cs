/*
 * Unsigned 32-bit codes for BCD object kinds and device kinds, kept as two separate enums.
 */
using Excal;
using System.Management;

namespace utilities
{
    public enum BCDObjectType : uint
    {
        BCDAPPLICATION_BOOTMGR = 0x10100002,
        BCDAPPLICATION_OSLOADER = 0x10200003,
        BOOTLOADERSETTINGS = 0x20200003,
        BCDDEVICE = 0x30000000,
    }

    public enum BCDDeviceType : uint
    {
        PartitionDevice = 0x00000002,
        RamdiskDevice = 0x00000004
    }
}
