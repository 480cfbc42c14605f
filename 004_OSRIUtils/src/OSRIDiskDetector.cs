/*
 * Chooses which internal disks a restore may target and which one to recommend. GetValidDisks
 * takes the disk list from diskmgmt and keeps internal System or Msr disks above a size floor. It
 * scores each with CalculateDiskPoints, using DetectDiskData to look for an ESP and Windows 10
 * critical files on the volumes that EnumerateVolumeNames finds. The best-scoring disk is marked
 * IsRecommended and its list index returned. Separately, ChooseDisk stores the user's picked disk
 * in a static field that CurrentDiskNumber reads back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using diskmgmt;
using DorviNorWinRE;
using Microsoft.WMI.Storage;
using utilities;

namespace OSRIUtils
{
    public class OSRIDiskDetector
    {
        /// <summary>
        /// Scores returned by CalculateDiskPoints; a higher value is preferred as the default disk.
        /// </summary>
        private struct DiskPointsForSelection
        {
            public const int DISK_HAVING_NO_WINDOWS = 1;
            public const int DISK_BLANK = 2;
            public const int DISK_HAVING_WINDOWS_10_NO_ESP = 3;
            public const int DISK_HAVING_WINDOWS_10_AND_ESP = 4;
        };

        /// <summary>
        /// Disks smaller than this many bytes are dropped from the list.
        /// </summary>
        private const long MINIMAL_SIZE_DESIRED_IN_BYTES = 59055800320;
        /// <summary>
        /// Disk picked through ChooseDisk; null until that has been called.
        /// </summary>
        private static int? s_diskNumber = null;

        public static void ChooseDisk(int argDiskNumber)
        {
            s_diskNumber = argDiskNumber;
        }

        public static int? CurrentDiskNumber()
        {
            return s_diskNumber;
        }

        /// <summary>
        /// Walks the list from last to first so that RemoveAt does not shift entries still to
        /// visit. Only internal disks of at least the minimal size whose Type is System or Msr
        /// stay. Each is scored, and the highest score becomes the default. Returns the remaining
        /// disks, with argDefaultChoice set to the default's index, or -1 when none remain.
        /// </summary>
        public static List<OSRIDiskItem> GetValidDisks(out int argDefaultChoice)
        {
            argDefaultChoice = -1;

            #region local variables
            uint intDefaultDiskNumber = 0;
            DiskType intDefaultDiskType = DiskType.Unknown;
            UInt64 defaultDiskSizeInBytes = 0;
            #endregion local variables

            // 1. enumerating all internal disks of physical type
            List<OSRIDiskItem> diskList = diskmgmt.DiskUtils.GetDiskMOMap<OSRIDiskItem>();
            if (diskList.Count > 0)
            {
                int intDiskBigestPoint = 0;

                for (int intDiskIndex = diskList.Count - 1; intDiskIndex >= 0; intDiskIndex--)
                {
                    if (diskList[intDiskIndex].IsInternalDisk
                        && diskList[intDiskIndex].Size >= MINIMAL_SIZE_DESIRED_IN_BYTES)
                    {
                        if (diskList[intDiskIndex].Type == DiskType.System
                            || diskList[intDiskIndex].Type == DiskType.Msr)
                        {
                            bool bHavingWindows10 = false;
                            bool bHavingESP = false;

                            // Volume letters are re-read for each qualifying disk. A disk without
                            // lettered volumes keeps both flags false.
                            Dictionary<uint, List<string>> dictVolumeNames = EnumerateVolumeNames();
                            if (dictVolumeNames.ContainsKey(diskList[intDiskIndex].Number))
                            {
                                DetectDiskData(diskList[intDiskIndex], dictVolumeNames[diskList[intDiskIndex].Number],
                                               out bHavingWindows10, out bHavingESP);
                            }
                            if (bHavingWindows10)
                            {
                                diskList[intDiskIndex].DataType = OSRIDiskDataType.Windows10;
                            }

                            int diskPoint = CalculateDiskPoints(diskList[intDiskIndex],
                                                                bHavingWindows10, bHavingESP);
                            // Every qualifying disk scores at least 1, so the first one visited
                            // always beats the starting 0 and becomes the default.
                            if (diskPoint > intDiskBigestPoint)
                            {
                                intDiskBigestPoint = diskPoint;
                                intDefaultDiskNumber = diskList[intDiskIndex].Number;
                                intDefaultDiskType = diskList[intDiskIndex].Type;
                                defaultDiskSizeInBytes = diskList[intDiskIndex].Size;
                            }
                            else if (diskPoint == intDiskBigestPoint)
                            {
                                if (diskList[intDiskIndex].Type != DiskType.System
                                    && intDefaultDiskType != DiskType.System)
                                {
                                    if (defaultDiskSizeInBytes > diskList[intDiskIndex].Size)
                                    {
                                        continue;
                                    }
                                }
                                else if (intDefaultDiskType != DiskType.System
                                    && diskList[intDiskIndex].Type == DiskType.System)
                                {
                                }
                                else if (intDefaultDiskType == DiskType.System
                                    && diskList[intDiskIndex].Type == DiskType.System)
                                {
                                    if (defaultDiskSizeInBytes > diskList[intDiskIndex].Size)
                                    {
                                        continue;
                                    }
                                }
                                else
                                {
                                    continue;
                                }
                                //last to confirm the final disk
                                intDefaultDiskNumber = diskList[intDiskIndex].Number;
                                intDefaultDiskType = diskList[intDiskIndex].Type;
                                defaultDiskSizeInBytes = diskList[intDiskIndex].Size;
                            }
                        }
                        else
                        {
                            // other internal disk should be removed from list
                            diskList.RemoveAt(intDiskIndex);
                        }
                    }
                    else
                    {
                        diskList.RemoveAt(intDiskIndex);
                    }
                }
            }

            // Looks up the default by disk number. An empty list leaves argDefaultChoice at -1.
            for (int i = 0; i < diskList.Count; i++)
            {
                if (diskList[i].Number == intDefaultDiskNumber)
                {
                    diskList[i].IsRecommended = true;

                    argDefaultChoice = i;
                    break;
                }
            }

            // 2.prepare message for log
            Utils.Log.Info(string.Format("Disk detector has listed {0} for Cloud Restore Disk Selection, {1} is the default choice.",
                diskList.Count, argDefaultChoice));

            return diskList;
        }

        /// <summary>
        /// Maps each disk number to the drive roots, such as "C:\", of its lettered partitions.
        /// Partitions without a letter are left out.
        /// </summary>
        private static Dictionary<uint, List<string>> EnumerateVolumeNames()
        {
            Dictionary<uint, List<string>> result = new Dictionary<uint, List<string>>();
            MSFT_PartitionToVolume[] aryPartitionToVolumes = MSFT_PartitionToVolume.GetInstances();
            foreach (MSFT_PartitionToVolume item in aryPartitionToVolumes)
            {
                MSFT_PARTITION partition = new MSFT_PARTITION(item.Partition);
                // The letter is trimmed of spaces and NUL characters, so an unset letter gives an
                // empty string.
                string strDriveRootName = Convert.ToString(partition.DriveLetter).Trim(new char[] { (char)32, (char)0 });
                if (!string.IsNullOrEmpty(strDriveRootName))
                {
                    strDriveRootName += @":\";
                    if (result.ContainsKey(partition.DiskNumber))
                    {
                        result[partition.DiskNumber].Add(strDriveRootName);
                    }
                    else
                    {
                        List<string> names = new List<string>();
                        names.Add(strDriveRootName);
                        result.Add(partition.DiskNumber, names);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// argHavingESP is set when the disk has any SYSTEM-type partition. argHavingWindows10 is
        /// set when any given volume holds any file listed under the "Win10" key of
        /// OSCriticalFileSettings. If that key is missing or empty, a warning is logged and only
        /// the ESP flag can be true.
        /// </summary>
        private static void DetectDiskData(OSRIDiskItem argDisk, List<string> argVolumeNames,
                                           out bool argHavingWindows10, out bool argHavingESP)
        {
            argHavingWindows10 = false;
            argHavingESP = false;

            // validate if windows10 partition exists
            List<int> systemPartitionNumbers = diskmgmt.PartitionUtils.GetSpecialPartitionNumbers(argDisk.Number, PartitionType.SYSTEM);
            if (systemPartitionNumbers != null && systemPartitionNumbers.Count > 0)
            {
                argHavingESP = true;
            }

            OSCriticalFileSettings st = new OSCriticalFileSettings();
            if (!st.ContainsKey("Win10"))
            {
                Utils.Log.Warning("System cannot identify OS of Win10.");
                return;
            }
            if (st["Win10"].Count == 0)
            {
                Utils.Log.Warning("System cannot identify OS of Win10.");
                return;
            }

            for (int i = 0; i < argVolumeNames.Count; i++)
            {
                if (IdentifyPartition(argVolumeNames[i], st["Win10"]))
                {
                    argHavingWindows10 = true;
                    break;
                }
            }
        }

        /// <summary>
        /// A disk whose free plus unallocated space equals its size scores as blank (2), even when
        /// Windows 10 was found. Otherwise Windows 10 with an ESP gives 4, Windows 10 without one
        /// gives 3, and anything else gives 1. Example: size 200, free 50, unallocated 150 gives 2.
        /// With unallocated 100 and Windows 10 plus an ESP, it gives 4.
        /// </summary>
        private static int CalculateDiskPoints(OSRIDiskItem argDisk, bool argHavingWindows10, bool argHavingESP)
        {
            int intPoint = DiskPointsForSelection.DISK_HAVING_NO_WINDOWS;
            if (argDisk.FreeSizeInBytes + argDisk.UnallocatedSizeInBytes == argDisk.Size)
            {
                intPoint = DiskPointsForSelection.DISK_BLANK;
            }
            else if (argHavingWindows10)
            {
                intPoint = DiskPointsForSelection.DISK_HAVING_WINDOWS_10_NO_ESP;
                if (argHavingESP)
                {
                    intPoint = DiskPointsForSelection.DISK_HAVING_WINDOWS_10_AND_ESP;
                }
            }

            return intPoint;
        }

        /// <summary>
        /// True as soon as one critical file's relative path exists under the drive root; an empty
        /// list gives false.
        /// </summary>
        private static bool IdentifyPartition(string argDriveRootName, List<OSIdentityDatum> argCriticalFiles)
        {
            bool bResult = false;

            for (int i = 0; i < argCriticalFiles.Count; i++)
            {
                string strFilePath = argCriticalFiles[i].FileRelativePath;
                if (File.Exists(Path.Combine(argDriveRootName, strFilePath)))
                {
                    bResult = true;
                    break;
                }
            }

            return bResult;
        }
    }
}
