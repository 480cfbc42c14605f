// Stand-in for the outside DorviNorWinRE library (partition lookup in the recovery environment).
// The mounted partitions are folders: STUB_WINRE_PARTITIONS names a folder holding one sub-folder
// per PartitionType name (Diagnostics, ESP, MainOS, WRE, SUPPORT).
using System;
using System.IO;

namespace DorviNorWinRE
{
    public enum PartitionType { Diagnostics, ESP, MainOS, WRE, SUPPORT, UNKNOW }

    public static class PartitionInfoMng
    {
        /// <summary>Root of the mounted partition of that type, with a trailing separator; null when it is not mounted.</summary>
        public static string GetMountedDriveRoot(PartitionType type)
        {
            string all = Environment.GetEnvironmentVariable("STUB_WINRE_PARTITIONS");
            if (string.IsNullOrEmpty(all)) return null;
            string root = Path.Combine(all, type.ToString());
            return Directory.Exists(root) ? root + Path.DirectorySeparatorChar : null;
        }
    }
}
