// Stand-in for the outside generated WMI wrapper Microsoft.WMI.Storage (root\Microsoft\Windows\Storage
// MSFT_Disk, MSFT_PhysicalDisk, MSFT_Partition, MSFT_Volume, MSFT_PartitionToVolume; root\cimv2
// Win32_DiskDrive). There is no WMI here: each object is a snapshot of the in-memory StorageMachine taken
// when it is made, as a WMI instance is; ManagementPath objects stand for the instance paths.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace Microsoft.WMI.Storage
{
    public class MSFT_DISK
    {
        public enum PartitionStyleValues { MBR = 1, GPT = 2 }

        internal readonly StorageMachine.MachineDisk State;

        internal MSFT_DISK(StorageMachine.MachineDisk disk)
        {
            State = disk;
            Number = disk.Number;
            Size = disk.Size;
            AllocatedSize = disk.AllocatedSize;
            PartitionStyle = disk.Gpt ? PartitionStyleValues.GPT : PartitionStyleValues.MBR;
        }

        public uint Number { get; private set; }
        public ulong Size { get; private set; }
        public ulong AllocatedSize { get; private set; }
        public PartitionStyleValues PartitionStyle { get; private set; }

        public static MSFT_DISK[] GetInstances()
        {
            lock (StorageMachine.Disks) return StorageMachine.Disks.Select(d => new MSFT_DISK(d)).ToArray();
        }
    }

    public class MSFT_PHYSICALDISK
    {
        internal readonly StorageMachine.MachineDisk State;

        internal MSFT_PHYSICALDISK(StorageMachine.MachineDisk disk) { State = disk; }
    }

    public class Win32_Diskdrive
    {
        internal readonly StorageMachine.MachineDisk State;

        internal Win32_Diskdrive(StorageMachine.MachineDisk disk) { State = disk; }
    }

    public class MSFT_PARTITION
    {
        internal readonly StorageMachine.MachinePartition State;

        /// <summary>
        /// ManagementPath has no == overload, so only the very path object a partition holds, as
        /// handed out by MSFT_PartitionToVolume, matches; any other path makes First throw
        /// InvalidOperationException, whereas the generated wrapper binds to the WMI instance the
        /// path names.
        /// </summary>
        public MSFT_PARTITION(ManagementPath path) : this(StorageMachine.AllPartitions().First(p => p.PartitionPath == path)) { }

        internal MSFT_PARTITION(StorageMachine.MachinePartition partition)
        {
            State = partition;
            DiskNumber = partition.Disk.Number;
            PartitionNumber = partition.Number;
            DriveLetter = partition.DriveLetter;
            Size = partition.Size;
            GptType = partition.GptType;
            IsActive = partition.IsActive;
            IsSystem = partition.GptType == StorageMachine.EspGuid || (!partition.Disk.Gpt && partition.IsActive);
        }

        public uint DiskNumber { get; private set; }
        public uint PartitionNumber { get; private set; }
        public char DriveLetter { get; private set; }
        public ulong Size { get; private set; }
        public string GptType { get; private set; }
        public bool IsActive { get; private set; }
        public bool IsSystem { get; private set; }

        public static MSFT_PARTITION[] GetInstances()
        {
            return StorageMachine.AllPartitions().Select(p => new MSFT_PARTITION(p)).ToArray();
        }
    }

    public class MSFT_Volume
    {
        readonly StorageMachine.MachinePartition state;

        /// <summary>
        /// Same reference match as MSFT_PARTITION: only a VolumePath object from
        /// MSFT_PartitionToVolume is found, unlike a WMI path.
        /// </summary>
        public MSFT_Volume(ManagementPath path) : this(StorageMachine.AllPartitions().First(p => p.VolumePath == path)) { }

        MSFT_Volume(StorageMachine.MachinePartition partition)
        {
            state = partition;
            FileSystem = partition.FileSystem;
            FileSystemLabel = partition.Label;
            DriveLetter = partition.DriveLetter;
            SizeRemaining = partition.SizeRemaining;
        }

        public string FileSystem { get; private set; }
        public string FileSystemLabel { get; private set; }
        public char DriveLetter { get; private set; }
        public ulong SizeRemaining { get; private set; }

        public static MSFT_Volume[] GetInstances()
        {
            return StorageMachine.AllPartitions().Where(p => p.FileSystem != null).Select(p => new MSFT_Volume(p)).ToArray();
        }

        /// <summary>MSFT_Volume.Format: 0 is success, 1 a file system that can't be made (the parameters are the method's, in its order).</summary>
        public uint Format(uint AllocationUnitSize, bool Compress, bool DisableHeatGathering, string FileSystem, string FileSystemLabel, bool Force,
            bool Full, bool IsDAX, bool RunAsJob, bool SetIntegrityStreams, bool ShortFileNameSupport, bool UseLargeFRS,
            ref ManagementPath CreatedStorageJob, ref ManagementBaseObject ExtendedStatus, ref ManagementBaseObject FormattedVolume)
        {
            // Only FileSystem and FileSystemLabel are used and the ref outputs stay as passed,
            // whereas WMI's MSFT_Volume.Format returns the formatted volume in FormattedVolume.
            return StorageMachine.Format(state, FileSystem, FileSystemLabel) ? 0u : 1u;
        }
    }

    public class MSFT_PartitionToVolume
    {
        public ManagementPath Partition { get; private set; }
        public ManagementPath Volume { get; private set; }

        public class PartitionToVolumeCollection : List<MSFT_PartitionToVolume>
        {
            public static implicit operator MSFT_PartitionToVolume[](PartitionToVolumeCollection collection)
            {
                return collection.ToArray();
            }
        }

        public static PartitionToVolumeCollection GetInstances()
        {
            PartitionToVolumeCollection all = new PartitionToVolumeCollection();
            all.AddRange(StorageMachine.AllPartitions().Where(p => p.FileSystem != null)
                .Select(p => new MSFT_PartitionToVolume { Partition = p.PartitionPath, Volume = p.VolumePath }));
            return all;
        }
    }
}
