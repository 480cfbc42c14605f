// Stand-in for the machine's storage as the generated WMI wrapper Microsoft.WMI.Storage and the diskmgmt
// library see it. There is no WMI here: the disks, their partitions and the volumes on them are kept in
// memory. A test or program sets the machine up (AddDisk, AddPartition, Format, AssignLetter); the WMI
// classes read it, and diskmgmt creates, formats, letters, shrinks and clears partitions on it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace Microsoft.WMI.Storage
{
    public static class StorageMachine
    {
        public const string EspGuid = "{C12A7328-F81F-11D2-BA4B-00A0C93EC93B}";
        public const string MsrGuid = "{E3C9E316-0B5C-4DB8-817D-F92DF00215AE}";
        public const string BasicDataGuid = "{EBD0A0A2-B9E5-4433-87C0-68B6B72699C7}";
        public const string RecoveryGuid = "{DE94BBA4-06D1-4D40-A16A-BFD50179D6AC}";
        static readonly string[] fileSystems = { "NTFS", "ReFS", "exFAT", "FAT32", "FAT" };

        public class MachineDisk
        {
            public uint Number;
            public ulong Size;
            public bool Internal = true;
            public bool Gpt = true;
            public readonly List<MachinePartition> Partitions = new List<MachinePartition>();
            public ulong AllocatedSize { get { return (ulong)Partitions.Sum(p => (decimal)p.Size); } }
        }

        /// <summary>A partition and the volume on it (no volume while FileSystem is null).</summary>
        public class MachinePartition
        {
            public MachineDisk Disk;
            public uint Number;
            public ulong Offset;
            public ulong Size;
            public string GptType;
            public bool IsActive;
            public char DriveLetter;
            public string FileSystem;
            public string Label;
            public ulong BlockSize = 4096;
            public ulong SizeRemaining;
            internal readonly ManagementPath PartitionPath = new ManagementPath();
            internal readonly ManagementPath VolumePath = new ManagementPath();
        }

        public static readonly List<MachineDisk> Disks = new List<MachineDisk>();

        public static void Reset()
        {
            lock (Disks) Disks.Clear();
        }

        public static MachineDisk AddDisk(ulong size, bool isInternal = true, bool gpt = true)
        {
            lock (Disks)
            {
                MachineDisk disk = new MachineDisk { Number = Disks.Count == 0 ? 0 : Disks.Max(d => d.Number) + 1, Size = size, Internal = isInternal, Gpt = gpt };
                Disks.Add(disk);
                return disk;
            }
        }

        public static MachineDisk FindDisk(long number)
        {
            lock (Disks) return Disks.FirstOrDefault(d => d.Number == number);
        }

        public static List<MachinePartition> AllPartitions()
        {
            lock (Disks) return Disks.SelectMany(d => d.Partitions).ToList();
        }

        /// <summary>Creates a partition in the first free gap that holds size bytes (0 = the largest gap, whole); null when none does.</summary>
        public static MachinePartition AddPartition(uint diskNumber, ulong size, string gptType)
        {
            lock (Disks)
            {
                MachineDisk disk = FindDisk(diskNumber);
                if (disk == null) return null;
                List<Tuple<ulong, ulong>> gaps = new List<Tuple<ulong, ulong>>();
                ulong start = 0;
                foreach (MachinePartition p in disk.Partitions.OrderBy(p => p.Offset))
                {
                    if (p.Offset > start) gaps.Add(Tuple.Create(start, p.Offset - start));
                    start = p.Offset + p.Size;
                }
                if (disk.Size > start) gaps.Add(Tuple.Create(start, disk.Size - start));
                Tuple<ulong, ulong> gap = size == 0 ? gaps.OrderByDescending(g => g.Item2).FirstOrDefault() : gaps.FirstOrDefault(g => g.Item2 >= size);
                if (gap == null) return null;
                MachinePartition created = new MachinePartition
                {
                    Disk = disk,
                    Number = disk.Partitions.Count == 0 ? 1 : disk.Partitions.Max(p => p.Number) + 1,
                    Offset = gap.Item1,
                    Size = size == 0 ? gap.Item2 : size,
                    GptType = disk.Gpt ? gptType : null
                };
                disk.Partitions.Add(created);
                return created;
            }
        }

        /// <summary>Puts a new, empty volume on the partition; false for a file system Windows can't format.</summary>
        public static bool Format(MachinePartition partition, string fileSystem, string label)
        {
            string name = fileSystems.FirstOrDefault(f => string.Equals(f, fileSystem, StringComparison.OrdinalIgnoreCase));
            if (name == null) return false;
            lock (Disks)
            {
                partition.FileSystem = name;
                partition.Label = label ?? string.Empty;
                partition.SizeRemaining = partition.Size;
            }
            return true;
        }

        /// <summary>Gives the volume a drive letter; false when it has no volume or another volume holds the letter.</summary>
        public static bool AssignLetter(MachinePartition partition, char letter)
        {
            letter = char.ToUpperInvariant(letter);
            lock (Disks)
            {
                if (partition.FileSystem == null || AllPartitions().Any(p => p != partition && p.DriveLetter == letter)) return false;
                partition.DriveLetter = letter;
                return true;
            }
        }

        /// <summary>Takes bytes off the end of the partition; only free space of its volume can go.</summary>
        public static bool Shrink(MachinePartition partition, ulong bytes)
        {
            lock (Disks)
            {
                if (partition.FileSystem == null || bytes >= partition.Size || bytes > partition.SizeRemaining) return false;
                partition.Size -= bytes;
                partition.SizeRemaining -= bytes;
                return true;
            }
        }
    }
}
