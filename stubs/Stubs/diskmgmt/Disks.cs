// Stand-in for the outside diskmgmt disk library (disks and partitions through the Windows storage
// management API). There is none here: it works on the in-memory StorageMachine of the
// Microsoft.WMI.Storage stand-in, which its queries read and its changes write.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using DorviNorWinRE;
using Microsoft.WMI.Storage;

namespace diskmgmt
{
    /// <summary>System: the disk holds an EFI system partition; Msr: it holds an MSR but no ESP; Unknown: anything else.</summary>
    public enum DiskType { Unknown, System, Msr }

    public enum GptType { EFISystem, MicroSoftReserved, BasicData, MicrosoftRecovery, MicrosoftRecovery2, Unknown }

    public enum FileSystem { Unknow, ExFAT, FAT, FAT32, NTFS, Refs, RAW }

    public class Disk
    {
        public Disk(MSFT_DISK disk, MSFT_PHYSICALDISK physicalDisk) : this(disk.State, physicalDisk) { }

        public Disk(Win32_Diskdrive disk, MSFT_PHYSICALDISK physicalDisk) : this(disk.State, physicalDisk) { }

        Disk(StorageMachine.MachineDisk disk, MSFT_PHYSICALDISK physicalDisk)
        {
            lock (StorageMachine.Disks)
            {
                Number = disk.Number;
                Size = disk.Size;
                IsInternalDisk = physicalDisk.State.Internal;
                Type = disk.Partitions.Any(p => p.GptType == StorageMachine.EspGuid) ? DiskType.System
                    : disk.Partitions.Any(p => p.GptType == StorageMachine.MsrGuid) ? DiskType.Msr : DiskType.Unknown;
                FreeSizeInBytes = (ulong)disk.Partitions.Sum(p => (decimal)p.SizeRemaining);
                UnallocatedSizeInBytes = disk.Size - disk.AllocatedSize;
            }
        }

        public uint Number { get; private set; }
        public ulong Size { get; private set; }
        public bool IsInternalDisk { get; private set; }
        public DiskType Type { get; private set; }
        public ulong FreeSizeInBytes { get; private set; }
        public ulong UnallocatedSizeInBytes { get; private set; }
    }

    public static class DiskUtils
    {
        public static List<Disk> GetAllDisks()
        {
            return GetDiskMOMap<Disk>();
        }

        /// <summary>One T per disk, made from the disk's MSFT_Disk and MSFT_PhysicalDisk objects.</summary>
        public static List<T> GetDiskMOMap<T>() where T : Disk
        {
            lock (StorageMachine.Disks)
                return StorageMachine.Disks.Select(d => (T)Activator.CreateInstance(typeof(T), new MSFT_DISK(d), new MSFT_PHYSICALDISK(d))).ToList();
        }

        /// <summary>Removes every partition of the disk.</summary>
        public static bool ClearDisk(int diskNumber)
        {
            lock (StorageMachine.Disks)
            {
                StorageMachine.MachineDisk disk = StorageMachine.FindDisk(diskNumber);
                if (disk == null) return false;
                disk.Partitions.Clear();
                return true;
            }
        }
    }

    public static class PartitionUtils
    {
        public static MSFT_PARTITION GetPartition(Func<MSFT_PARTITION, bool> match)
        {
            return MSFT_PARTITION.GetInstances().FirstOrDefault(match);
        }

        /// <summary>Numbers of the disk's partitions of that type: SYSTEM is the EFI system partition, the others go by volume label.</summary>
        public static List<int> GetSpecialPartitionNumbers(uint diskNumber, PartitionType type)
        {
            return StorageMachine.AllPartitions().Where(p => p.Disk.Number == diskNumber
                && (type == PartitionType.SYSTEM ? p.GptType == StorageMachine.EspGuid : p.Label != null && PartitionInfoMng.GetPartitionType(p.Label) == type))
                .Select(p => (int)p.Number).ToList();
        }

        // The callers' third argument differs for GPT and MBR disks; nothing here depends on it.
        public static Partition CreateEFIPartition(uint diskNumber, ulong size, bool flag) { return Create(diskNumber, size, StorageMachine.EspGuid); }
        public static Partition CreateMSRPartition(uint diskNumber, ulong size, bool flag) { return Create(diskNumber, size, StorageMachine.MsrGuid); }
        public static Partition CreatePrimaryPartition(uint diskNumber, ulong size, bool flag) { return Create(diskNumber, size, StorageMachine.BasicDataGuid); }
        public static Partition CreateRecoveryPartition(uint diskNumber, ulong size, bool flag) { return Create(diskNumber, size, StorageMachine.RecoveryGuid); }

        /// <summary>A size of 0 takes the largest free gap; null when the disk has no room.</summary>
        static Partition Create(uint diskNumber, ulong size, string gptType)
        {
            StorageMachine.MachinePartition created = StorageMachine.AddPartition(diskNumber, size, gptType);
            return created == null ? null : new Partition(created);
        }

        public static bool ShrinkPartition(int diskNumber, int partitionNumber, ulong bytes)
        {
            StorageMachine.MachinePartition partition = StorageMachine.AllPartitions().FirstOrDefault(p => p.Disk.Number == diskNumber && p.Number == partitionNumber);
            return partition != null && StorageMachine.Shrink(partition, bytes);
        }
    }

    /// <summary>A partition: either a description (built by the caller) or one on the machine (from PartitionUtils).</summary>
    public class Partition
    {
        readonly StorageMachine.MachinePartition state;

        public Partition(bool assignLetter, int diskIndex, string driveLetter, string fileSystem, long size, string gptType, string label,
            long offset, int partitionIndex, long freespace, string guid, ManagementObject volume, ManagementObject partition)
        {
            FileSystem parsed;
            DiskIndex = diskIndex;
            FileSystem = Enum.TryParse(fileSystem, true, out parsed) ? parsed : FileSystem.Unknow;
            Size = size;
            GptType = ToGptType(gptType);
            Label = label;
            PartitionIndex = partitionIndex;
            Freespace = freespace;
        }

        internal Partition(StorageMachine.MachinePartition partition)
            : this(false, (int)partition.Disk.Number, partition.DriveLetter.ToString(), partition.FileSystem ?? "RAW", (long)partition.Size,
                  partition.GptType, partition.Label, (long)partition.Offset, (int)partition.Number, (long)partition.SizeRemaining, null, null, null)
        {
            state = partition;
        }

        public int DiskIndex { get; private set; }
        public FileSystem FileSystem { get; private set; }
        public GptType GptType { get; private set; }
        public string Label { get; private set; }
        public int PartitionIndex { get; private set; }
        public long Size { get; set; }
        public long Freespace { get; set; }

        public bool Format(FileSystem fileSystem, string label, bool quickFormat)
        {
            return state != null && StorageMachine.Format(state, fileSystem.ToString(), label);
        }

        public bool AssignLetter(string letter)
        {
            return state != null && !string.IsNullOrEmpty(letter) && StorageMachine.AssignLetter(state, letter[0]);
        }

        static GptType ToGptType(string guid)
        {
            Guid parsed;
            if (!Guid.TryParse(guid, out parsed)) return GptType.Unknown;
            string braced = parsed.ToString("B").ToUpperInvariant();
            return braced == StorageMachine.EspGuid ? GptType.EFISystem : braced == StorageMachine.MsrGuid ? GptType.MicroSoftReserved
                : braced == StorageMachine.BasicDataGuid ? GptType.BasicData : braced == StorageMachine.RecoveryGuid ? GptType.MicrosoftRecovery : GptType.Unknown;
        }
    }
}
