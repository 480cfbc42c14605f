// Stand-in for the outside DorviNorWinRE library (partition lookup in the recovery environment).
// The mounted partitions are folders: STUB_WINRE_PARTITIONS names a folder holding one sub-folder
// per PartitionType name (Diagnostics, ESP, MainOS, WRE, SUPPORT), and a sub-folder Source for the
// boot media that the recovery environment was started from.
using System;
using System.IO;

namespace DorviNorWinRE
{
    public enum PartitionType { Diagnostics, ESP, MainOS, WRE, SUPPORT, UNKNOW, SYSTEM }

    /// <summary>Outcome of adding an NTFS data partition to the boot stick.</summary>
    public enum USB_FAIL_NTFS { No_Error, No_UnallocatedSize, Create_Partition_Fail, Format_Volume_Fail, Shrink_Partition_Fail, Size_Not_Supported, Others }

    public static class PartitionInfoMng
    {
        /// <summary>Root of the mounted partition of that type, with a trailing separator; null when it is not mounted.</summary>
        public static string GetMountedDriveRoot(PartitionType type)
        {
            return GetFolder(type.ToString());
        }

        /// <summary>Root of the boot media, with a trailing separator; "" when the environment was not started from one.</summary>
        public static string GetSourceDrive()
        {
            return GetFolder("Source") ?? string.Empty;
        }

        /// <summary>The type of the recovery partition that carries the volume label (the support partition's label ends
        /// in SUPPORT); UNKNOW for other labels.</summary>
        public static PartitionType GetPartitionType(string label)
        {
            label = (label ?? string.Empty).ToUpperInvariant();
            return label == "OS" ? PartitionType.MainOS : label == "ESP" ? PartitionType.ESP : label == "WINRETOOLS" ? PartitionType.WRE
                : label.EndsWith("SUPPORT") ? PartitionType.SUPPORT : PartitionType.UNKNOW;
        }

        static string GetFolder(string name)
        {
            string all = Environment.GetEnvironmentVariable("STUB_WINRE_PARTITIONS");
            if (string.IsNullOrEmpty(all)) return null;
            string root = Path.Combine(all, name);
            return Directory.Exists(root) ? root + Path.DirectorySeparatorChar : null;
        }
    }
}
