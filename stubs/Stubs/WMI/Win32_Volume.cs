// Stand-in for the outside generated WMI wrapper Microsoft.WMI.Storage (root\cimv2 Win32_Volume).
// There is no WMI here: the volumes are those of the in-memory StorageMachine, each object a snapshot.
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.WMI.Storage
{
    public class Win32_Volume
    {
        readonly StorageMachine.MachinePartition state;

        Win32_Volume(StorageMachine.MachinePartition partition)
        {
            state = partition;
            Label = partition.Label;
            BlockSize = partition.BlockSize;
            FileSystem = partition.FileSystem;
        }

        public string Label { get; private set; }
        public ulong BlockSize { get; private set; }
        public string FileSystem { get; private set; }

        public static List<Win32_Volume> GetInstances()
        {
            return StorageMachine.AllPartitions().Where(p => p.FileSystem != null).Select(p => new Win32_Volume(p)).ToList();
        }

        /// <summary>Formats the volume: it takes the new file system and label; 0 is success, 1 an unsupported file system.</summary>
        public uint Format(uint clusterSize, bool enableCompression, string fileSystem, string label, bool quickFormat, uint version)
        {
            if (!StorageMachine.Format(state, fileSystem, label)) return 1;
            if (clusterSize != 0) state.BlockSize = clusterSize;
            return 0;
        }
    }
}
