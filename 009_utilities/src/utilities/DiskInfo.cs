using System;
using System.IO;
using System.Management;

namespace utilities
{
    /// <summary>
    /// Writes the state of the machine's volumes and disks into a text file.
    /// </summary>
    public static class DiskInfo
    {
        /// <summary>
        /// Writes one line per volume (type, file system, label, size, free space), then one line per
        /// physical disk with its status from the management service (Win32_DiskDrive). Throws when
        /// the disks cannot be read; the volume lines are kept.
        /// </summary>
        public static void CollectDiskInfo(string file)
        {
            using (StreamWriter sw = new StreamWriter(file, false))
            {
                sw.WriteLine("CurrentTime:" + DateTime.Now.ToString("yyyyMMddHHmmss.ffff"));
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    if (drive.IsReady)
                    {
                        sw.WriteLine(string.Format("Volume:{0} Type:{1} FileSystem:{2} Label:{3} Size:{4} Free:{5}",
                            drive.Name, drive.DriveType, drive.DriveFormat, drive.VolumeLabel, drive.TotalSize, drive.AvailableFreeSpace));
                    }
                    else
                    {
                        sw.WriteLine(string.Format("Volume:{0} Type:{1} NotReady", drive.Name, drive.DriveType));
                    }
                }
                sw.Flush();
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Drive_Utilities.CIM_NAMESPACE, "SELECT * FROM " + Drive_Utilities.WIN32_DISKDRIVE))
                {
                    foreach (ManagementBaseObject disk in searcher.Get())
                    {
                        sw.WriteLine(string.Format("Disk:{0} Model:{1} Interface:{2} Media:{3} Size:{4} Status:{5}",
                            disk["Index"], disk["Model"], disk["InterfaceType"], disk["MediaType"], disk["Size"], disk["Status"]));
                    }
                }
            }
        }
    }
}
