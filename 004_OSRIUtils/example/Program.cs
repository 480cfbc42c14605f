/*
 * Runs the OSRIUtils recovery helpers in turn against a machine that SetUpStandIns registers with
 * StorageMachine: the disk detector, then the partition manifest parser with the partition size
 * reader, then the systeminfo.xml parser and last the Wi-Fi profile helper. The set-up must run
 * before any query, because the disks and the copied systeminfo.xml exist only after it. The Wi-Fi
 * step needs the service tag from systeminfo.xml, so it comes last. Any refusal prints a message
 * and exits with 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.WMI.Storage;
using OSRIUtils;

namespace OSRIExample
{
    /// <summary>
    /// Lists the disks that recovery can restore to, prints the partition layout of the manifest, and reads
    /// systeminfo.xml and the Wi-Fi profile of the boot media. Argument: the folder of the sample files
    /// (default: this program's folder).
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Bytes in one GiB (2^30). The size columns divide by it and the set-up multiplies by it.
        /// </summary>
        const ulong GiB = 1UL << 30;

        static int Main(string[] args)
        {
            string samples = args.Length > 0 ? args[0] : AppDomain.CurrentDomain.BaseDirectory;
            SetUpStandIns(samples);

            int recommended;
            List<OSRIDiskItem> disks = OSRIDiskDetector.GetValidDisks(out recommended);
            Console.WriteLine("Disks to restore to:");
            foreach (OSRIDiskItem disk in disks)
            {
                // The free column adds the free space inside partitions to the unallocated space
                // on the disk.
                Console.WriteLine("  disk {0}: {1} GiB, {2} GiB free, type {3}{4}", disk.Number, disk.Size / GiB,
                    (disk.FreeSizeInBytes + disk.UnallocatedSizeInBytes) / GiB, disk.Type, disk.IsRecommended ? " (recommended)" : "");
            }

            PartitionManifestParser parser = new PartitionManifestParser();
            if (!parser.Parse(Path.Combine(samples, "partition_schema_manifest.xml")))
            {
                Console.WriteLine("The partition schema manifest was refused.");
                return 1;
            }
            // Falls back to the first layout when none is marked default; an empty layout list
            // makes the indexer throw.
            Disklayout layout = parser.DisklayoutsData.DisklayoutList.Find(l => l.IsDefault) ?? parser.DisklayoutsData.DisklayoutList[0];
            PartitionCalculatingSettingReader sizes = new PartitionCalculatingSettingReader();
            Console.WriteLine("Partition layout ({0} layouts in the manifest, condition {1}):", parser.DisklayoutsData.DisklayoutList.Count, layout.Condition);
            foreach (PartitionSchema partition in layout.PartionList)
            {
                long fixedSize;
                // The size text is the first value that exists: the manifest's Size, its Weight,
                // or a fixed size that the setting reader matches by label, shifted right by 20 to
                // MB (536870912 bytes prints 512MB). Failing all three it is "the rest". A null
                // label is matched as empty.
                string size = partition.Size ?? partition.Weight
                    ?? (sizes.MatchPartitionSize(partition.Label ?? string.Empty, out fixedSize) ? (fixedSize >> 20) + "MB" : "the rest");
                Console.WriteLine("  {0,-2} {1,-11} {2,-9} {3,-6} {4,-10} {5,-8} {6}", partition.Index, partition.Label, partition.Type,
                    partition.FSType, partition.Kind, size, partition.GUID);
            }

            OSRISysInfo info = OSRISysInfoManifestParser.Instance.GetOSRISystemInfo();
            if (info == null)
            {
                Console.WriteLine("No systeminfo.xml on the boot media.");
                return 1;
            }
            Console.WriteLine("System: {0} {1}, service tag {2}, BIOS {3}, image of {4}", info.Make, info.Model, info.ServiceTag, info.BiosID, info.CreationTime);

            string profileXml;
            // profileXml holds the profile XML only when this returns true; GenWlanProfileFromXml
            // then maps it to a WLANProfile.
            if (!OSRIWifiUtil.Instance.GenDecryptedWifiProfile(Path.Combine(samples, "wifi.json"), out profileXml, info.ServiceTag))
            {
                Console.WriteLine("The Wi-Fi profile could not be read.");
                return 1;
            }
            OSRIWifiUtil.WLANProfile wifi = OSRIWifiUtil.Instance.GenWlanProfileFromXml(profileXml);
            Console.WriteLine("Wi-Fi: {0} (SSID {1}), {2}/{3}, connects {4}", wifi.Name, wifi.SSIDConfig.SSID.Name,
                wifi.MSM.Security.AuthEncryption.Authentication, wifi.MSM.Security.AuthEncryption.Encryption, wifi.ConnectionMode);
            return 0;
        }

        /// <summary>
        /// The stand-ins' machine: an internal disk with Windows on it, an internal data disk, a small internal
        /// disk and the recovery stick; the stick's boot folder (the DorviNorWinRE stand-in's Source) holds
        /// systeminfo.xml where recovery looks for it.
        /// </summary>
        static void SetUpStandIns(string samples)
        {
            // Internal system disk: a 512 MiB ESP at S, a 16 MiB MSR with no file system, a 240
            // GiB OS partition reporting 150 GiB remaining, and a recovery partition.
            StorageMachine.MachineDisk system = StorageMachine.AddDisk(256 * GiB);
            AddPartition(system, GiB / 2, StorageMachine.EspGuid, "FAT32", "ESP", 'S');
            AddPartition(system, 16 << 20, StorageMachine.MsrGuid, null, null, '\0');
            AddPartition(system, 240 * GiB, StorageMachine.BasicDataGuid, "NTFS", "OS", 'C').SizeRemaining = 150 * GiB;
            AddPartition(system, 0, StorageMachine.RecoveryGuid, "NTFS", "WINRETOOLS", '\0');
            StorageMachine.MachineDisk data = StorageMachine.AddDisk(1024 * GiB);
            AddPartition(data, 16 << 20, StorageMachine.MsrGuid, null, null, '\0');
            AddPartition(data, 0, StorageMachine.BasicDataGuid, "NTFS", "Data", 'D').SizeRemaining = 700 * GiB;
            // The 32 GiB third disk carries only an ESP with no letter.
            AddPartition(StorageMachine.AddDisk(32 * GiB), 0, StorageMachine.EspGuid, "FAT32", "ESP", '\0');
            // false sets this disk apart from the three internal ones. It holds a 2 GiB FAT32 boot
            // partition at E and an NTFS media partition at F.
            StorageMachine.MachineDisk stick = StorageMachine.AddDisk(32 * GiB, false);
            AddPartition(stick, 2 * GiB, StorageMachine.BasicDataGuid, "FAT32", "BOOT", 'E');
            AddPartition(stick, 0, StorageMachine.BasicDataGuid, "NTFS", "Media", 'F');

            // Each run gets its own folder, named with a GUID in N format (32 hex digits, no
            // hyphens), so File.Copy finds no existing target.
            string media = Path.Combine(Path.GetTempPath(), "osri-example-" + Guid.NewGuid().ToString("N"));
            // Gives media\Source\OSRI\Config\systeminfo.xml; CreateDirectory then builds every
            // missing folder of that chain.
            string sysInfo = Path.Combine(media, "Source", @"OSRI\Config\systeminfo.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(sysInfo));
            File.Copy(Path.Combine(samples, "systeminfo.xml"), sysInfo);
            // STUB_WINRE_PARTITIONS points at the media folder, the parent of Source.
            Environment.SetEnvironmentVariable("STUB_WINRE_PARTITIONS", media);
            // Deletes the folder and everything in it when the process exits.
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(media, true);
        }

        /// <summary>
        /// A null file system leaves the partition unformatted, as for the MSR, and '\0' leaves it
        /// without a drive letter.
        /// </summary>
        static StorageMachine.MachinePartition AddPartition(StorageMachine.MachineDisk disk, ulong size, string gptType, string fileSystem, string label, char letter)
        {
            StorageMachine.MachinePartition partition = StorageMachine.AddPartition(disk.Number, size, gptType);
            if (fileSystem != null) StorageMachine.Format(partition, fileSystem, label);
            if (letter != '\0') StorageMachine.AssignLetter(partition, letter);
            return partition;
        }
    }
}
