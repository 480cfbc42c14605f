// Stand-in for the outside generated WMI wrapper Microsoft.WMI.Storage (root\cimv2 Win32_Volume).
// There is no WMI here: the volumes are a list kept in memory that the process fills.
using System.Collections.Generic;

namespace Microsoft.WMI.Storage
{
    public class Win32_Volume
    {
        public static readonly List<Win32_Volume> Volumes = new List<Win32_Volume>();

        public string Label { get; set; }
        public ulong BlockSize { get; set; }
        public string FileSystem { get; set; }

        public static List<Win32_Volume> GetInstances()
        {
            lock (Volumes) return new List<Win32_Volume>(Volumes);
        }

        /// <summary>Formats the volume: it takes the new file system and label; 0 is success, 1 an unsupported file system.</summary>
        public uint Format(uint clusterSize, bool enableCompression, string fileSystem, string label, bool quickFormat, uint version)
        {
            if (fileSystem != "NTFS" && fileSystem != "FAT32" && fileSystem != "exFAT" && fileSystem != "ReFS") return 1;
            FileSystem = fileSystem;
            Label = label;
            if (clusterSize != 0) BlockSize = clusterSize;
            return 0;
        }
    }
}
