/*
 * Extends the disk-management Disk with values for the restore disk chooser. The detector sets
 * DataType to Windows10 when that OS is found, and sets IsRecommended on the default disk. The
 * size and description properties are plain stored values.
 */
using System;
using Microsoft.WMI.Storage;
using diskmgmt;

namespace OSRIUtils
{
    public class OSRIDiskItem: Disk
    {
        public OSRIDiskItem(MSFT_DISK argMSFTDiskObj, MSFT_PHYSICALDISK argPhysicalDiskObj)
            : base(argMSFTDiskObj, argPhysicalDiskObj)
        {
        }

        public OSRIDiskItem(Win32_Diskdrive argWin32DiskDriveObj, MSFT_PHYSICALDISK argPhysicalDiskObj)
            : base(argWin32DiskDriveObj, argPhysicalDiskObj)
        {
        }

        private OSRIDiskDataType m_dataType;
        public OSRIDiskDataType DataType
        {
            get
            {
                return m_dataType;
            }
            set
            {
                m_dataType = value;
            }
        }

        public bool IsRecommended { set; get; }

        public UInt64 UsedSize { set; get; }

        public string FreeOfTotal { set; get; }

        public string DiskTypeDesc { set; get; }

        public string OSDesc { get; set; }
    }
}
