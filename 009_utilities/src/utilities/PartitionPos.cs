/*
 * Holds a disk number and partition number read from a WMI partition object, with -1 marking an
 * index that is not set. Two positions are equal when both numbers match.
 */
using System;
using System.Management;

namespace utilities
{
    /// <summary>
    /// 
    /// </summary>
    public class PartitionPos
    {

        /// <summary>
        /// 
        /// </summary>
        public const int Invalid_Index = -1;


        /// <summary>
        /// 
        /// </summary>
        public int disk_ind = Invalid_Index;

        /// <summary>
        /// 
        /// </summary>
        public int part_ind = Invalid_Index;


        /// <summary>
        /// 
        /// </summary>
        /// <param name="obj"></param>
        public PartitionPos(ManagementObject obj = null)
        {
            if (obj != null)
            {
                // Without an object, both indexes stay at Invalid_Index. A null property value
                // converts to 0.
                disk_ind = Convert.ToInt32(obj["DiskNumber"]);
                part_ind = Convert.ToInt32(obj["PartitionNumber"]);
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="obj"></param>
        public void assign(ManagementObject obj)
        {
            try
            {
                disk_ind = Convert.ToInt32(obj["DiskNumber"]);
                part_ind = Convert.ToInt32(obj["PartitionNumber"]);
            }
            catch (Exception e)
            {
                MBLog.Logger.Fatal("PartitionPos.assign Exception:" + e);
                throw e;
            }
        }

        public override bool Equals(object obj)
        {
            bool res = false;
            // A null argument gives false. A non-null object of another type throws
            // InvalidCastException at the cast.
            PartitionPos pos = (PartitionPos)obj;
            if (pos != null)
            {
                res = pos.disk_ind == disk_ind && pos.part_ind == part_ind; 
            }
            return res;
        }

        public override int GetHashCode()
        {
            // Equal positions give equal hashes: disk 1, part 2 gives 1 + 32 = 33. Different pairs
            // can collide, such as disk 16, part 0 and disk 0, part 1.
            return disk_ind + (part_ind << 4);
        }

        public override string ToString()
        {
            return "PartitionPos {disk:" + disk_ind + ", part:" + part_ind + "}";
        }
    }
}
