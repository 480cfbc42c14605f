/*
 * Rebuilds the partition layout of a chosen target disk from an XML partition schema, and also
 * prepares an extra NTFS partition on a USB drive. CreatePartitions finds the schema path, parses
 * it and picks a disk layout. It hands that layout's partition list to RecreatePartitions, which
 * sizes the entries in two passes (FormatPartitionSchemas, then FormatPartitions), clears the
 * disk, builds each partition and records the drive letters of special partitions. The static
 * s_specialPartitions map is filled by that rebuild and served by the indexer, which starts the
 * rebuild on first use. The USB methods locate volumes through the storage WMI classes and shrink
 * or create partitions there.
 */
namespace OSRIUtils
{
    using DorviNorWinRE;
    using diskmgmt;
    using Excal;
    using Microsoft.WMI.Storage;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Management;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using utilities;
    using Partition = diskmgmt.Partition;

    /// <summary>
    /// Instances share all partition state through static fields, so a second instance sees the
    /// letters and the USB drive name found by the first.
    /// </summary>
    public class OSRIPartitionWrapper
    {
        /// <summary>
        /// Maps each special partition type to the bare drive letter given to it, such as "D". It
        /// is null until RecreatePartitions builds at least one special partition of known type,
        /// and no code here resets it afterwards.
        /// </summary>
        private static Dictionary<PartitionType, string> s_specialPartitions;
        /// <summary>
        /// Raised with a status and a percentage at each stage of CreatePartitions and once for
        /// each partition built.
        /// </summary>
        public event OSRIPartitioningEventHandler OnRecreating;

        private const string SCHEMA_XML_FILE_NAME = "partition_schema_manifest.xml";

        /// <summary>
        /// Relative to the root of the largest NTFS volume on the USB disk. DownloadSchema joins it
        /// with that volume's name, so "E:\" gives "E:\OSRI\Config\partition_schema_manifest.xml".
        /// </summary>
        private const string SCHEMA_PATH_IN_USB = "OSRI\\Config\\partition_schema_manifest.xml";

        /// <summary>
        /// Customized lable used for creating NTFS partition in USB.
        /// </summary>
        private const string NTFS_PARTITION_LABLE = "Media";

        /// <summary>
        /// The number of the target disk.
        /// </summary>
        public static int s_targetDiskNumber;

        /// <summary>
        /// Cached "X:\" name of the NTFS volume with the most free space on the USB disk. Only
        /// GetLargestNTFSVolumeLetterInUSB sets it, and it is left empty when that disk has no NTFS
        /// volume with free space.
        /// </summary>
        private static string s_largestNTFSDriveName;

        /// <summary>
        /// Initializes a new instance of the OSRIPartitionWrapper class.
        /// </summary>
        public OSRIPartitionWrapper()
        {
            // Subscribing a handler keeps OnRecreating non-null, so the direct Invoke calls
            // elsewhere in the class do not throw NullReferenceException when no outside code
            // subscribes.
            this.OnRecreating += OSRIPartitionWrapper_OnRecreating;
        }

        /// <summary>
        /// Gets the name of the machine's NTFS USB drive.
        /// </summary>
        /// <param name="argBootableUSBDriveName">volume letter of the bootable USB drive</param>
        /// <param name="diskNo">disk number of the USB drive</param>
        /// <returns>drive name</returns>
        public string GetNTFSVolumeLetterInUSB(string argBootableUSBDriveName,out int diskNo)
        {
            diskNo = -1;
            // The lookup runs only while no name is cached. When the name is already cached,
            // diskNo stays -1, so a caller gets a real disk number only from a call that does the
            // lookup. An empty result is not treated as cached and is looked up again on the next
            // call.
            if (string.IsNullOrEmpty(s_largestNTFSDriveName))
            {
                diskNo=GetLargestNTFSVolumeLetterInUSB(argBootableUSBDriveName);
            }
            return s_largestNTFSDriveName;
        }

        void OSRIPartitionWrapper_OnRecreating(object sender, OSRIPartitioningEventArgs e)
        {
           
        }

        /// <summary>
        /// Returns the drive root of a special partition, so a stored "D" gives "D:\". When the map
        /// is null, a read starts the full disk rebuild through CreatePartitions, which clears the
        /// target disk. Once the map exists, reads use it without rebuilding.
        /// </summary>
        public string this[PartitionType argPartitionType]
        {
            get
            {
                if (s_specialPartitions == null)
                {
                    if (!CreatePartitions())
                    {
                        throw new OSRIApplySchemaException("Recreating partition failed.");
                    }
                }

                // CreatePartitions can report success while leaving the map null. This happens
                // when no built partition had both a letter assigned and a known PartitionType,
                // and that case throws here as well.
                if (s_specialPartitions == null)
                {
                    throw new OSRIApplySchemaException("Recreating partition failed.");
                }

                if (s_specialPartitions.ContainsKey(argPartitionType))
                {
                    return s_specialPartitions[argPartitionType] + ":\\";
                }

                throw new OSRIApplySchemaException(string.Format("Special partition {0} was not found after the partition recreation.", argPartitionType.ToString()));
            }
        }

        /// <summary>
        /// Returns false when a failure on the schema path is logged here. Exceptions from the
        /// parser, or an empty layout list, are not caught here. Progress events go out at 7, 12
        /// and 17 percent before the rebuild starts.
        /// </summary>
        public bool CreatePartitions()
        {
            Utils.Log.Info("Starts recreating partition.");
            this.OnRecreating.Invoke(this, new OSRIPartitioningEventArgs(OSRIPartitioningStatus.Praparing));

            bool boResult = false;

            string schemaURL = GetSchemaURL();
            string schemaLocalPath = string.Empty;
            this.OnRecreating.Invoke(this, new OSRIPartitioningEventArgs(OSRIPartitioningStatus.Downloading));
            Utils.Log.Info(string.Format("Start downloading partition schema at {0}.", schemaURL));
            // DownloadSchema returns true in every branch, so the File.Exists check below is what
            // decides whether the schema is read.
            if (this.DownloadSchema(schemaURL, out schemaLocalPath))
            {
                Utils.Log.Info(string.Format("Partition schema was downloaded successfully to {0}.", schemaLocalPath));
                if (File.Exists(schemaLocalPath))
                {
                    this.OnRecreating.Invoke(this, new OSRIPartitioningEventArgs(OSRIPartitioningStatus.Translating));

                    // Parse schema xml file into object.
                    PartitionManifestParser parser = new PartitionManifestParser();
                    parser.Parse(schemaLocalPath, SchemaCondition.None, SchemaMode.None);
                    // GetDiskLayoutIndex falls back to 0, so an empty layout list makes the
                    // indexing on the next line throw ArgumentOutOfRangeException out of this
                    // method.
                    int defaultLayoutIndex = GetDiskLayoutIndex(parser.DisklayoutsData.DisklayoutList);

                    // The out argument writes straight into the static map. RecreatePartitions
                    // sets it to null first, so a failed rebuild can leave it null or partly
                    // filled, and a later indexer read then uses that map without rebuilding.
                    if (RecreatePartitions(parser.DisklayoutsData.DisklayoutList[defaultLayoutIndex].PartionList, out s_specialPartitions))
                    {
                        foreach (PartitionType ptype in s_specialPartitions.Keys)
                        {
                            Utils.Log.Info(string.Format("Partition {0}'s letter is {1}.", ptype.ToString(), s_specialPartitions[ptype]));
                        }

                        boResult = true;
                    }
                }
                else
                {
                    Utils.Log.Error(string.Format("System was unable to open the local partition schema at {0}.", schemaLocalPath));
                }
            }
            else
            {
                Utils.Log.Error("Partition schema was not downloaded successfully.");
            }

            return boResult;
        }

        private string GetSchemaURL()
        {
            return "";
        }

        private bool DownloadSchema(string schemaURL, out string schemaLocalPath)
        {
            // Path.GetPathRoot gives a root such as "D:\". It is compared case-insensitively with
            // the system drive string to tell whether the running program sits on the OS volume.
            string currentAssemblyPath = Path.GetPathRoot(Assembly.GetEntryAssembly().Location);
            string sysLetter = Utils.GetSystemDrive();

            // The parent process is not on the same volume as the OS.
            if (string.Compare(currentAssemblyPath, sysLetter, true) != 0)
            {
                // When the program runs from another volume, the schema is read from the root of
                // C:.
                schemaLocalPath = @"C:\partition_schema_manifest.xml";
            }
            else
            {
               int diskno=-1;
                // The parent process is on the OS volume.
                OSRIPartitionWrapper wrapper = new OSRIPartitionWrapper();
                string usbLetter = PartitionInfoMng.GetSourceDrive();
                // The new instance shares the static name cache, so later GetNTFSVolumeLetterInUSB
                // calls on any instance reuse the USB volume found here.
                string driveName= wrapper.GetNTFSVolumeLetterInUSB(usbLetter,out diskno);

                // If the USB disk is not found, or it has no NTFS volume with free space, the code
                // falls back to the same C: path.
                if (string.IsNullOrEmpty(driveName))
                {
                    schemaLocalPath = @"C:\partition_schema_manifest.xml";
                }
                else
                {
                    schemaLocalPath = Path.Combine(driveName, OSRIPartitionWrapper.SCHEMA_PATH_IN_USB);
                }
            }

            return true;
        }

        /// <summary>
        /// Picks the first layout flagged IsDefault. When no layout is flagged, the first layout is
        /// used.
        /// </summary>
        private int GetDiskLayoutIndex(List<Disklayout> diskLayouts)
        {
            int index = diskLayouts.FindIndex(layout =>
            {
                return layout.IsDefault;
            });

            if (index > -1)
            {
                return index;
            }
            else
            {
                return 0;
            }
        }
    
        /// <summary>
        /// Runs the whole rebuild in order: check and size the schemas, find the disk chosen by
        /// OSRIDiskDetector, check that it is large enough, clear it, build partitions in schema
        /// order, then shrink a partition if a SHRINK entry asked for unallocated space. Failures
        /// are logged and give false. Exceptions from these steps, including BuildPartition and
        /// AssignNewLetter, are caught and logged as false, and the disk may already be cleared by
        /// then.
        /// </summary>
        private bool RecreatePartitions(List<PartitionSchema> partitionSchemas, out Dictionary<PartitionType, string> argSpecialPartitions)
        {
            bool isSuccess = false;
            argSpecialPartitions = null;
            try
            {
                List<Disk> allDisks = DiskUtils.GetAllDisks();
                // A null list stops here. An empty list passes, the disk search finds nothing, and
                // the size check below then fails.
                if(allDisks == null)
                {
                    Utils.Log.Info(string.Format("No disks on the target machine so that the recreation of partition cannot be continued."));
                    return false;
                }
                // Rewrites Size and FSType in place on each schema; FormatPartitions depends on
                // that form. The total is the least size the target disk must have.
                long totalApplySize = FormatPartitionSchemas(partitionSchemas);
                int? targetDiskNumber = OSRIDiskDetector.CurrentDiskNumber();
                Disk targetDisk = null;

                if (!targetDiskNumber.HasValue)
                {
                    Utils.Log.Info(string.Format("No disks are chosen to perform the OSRI."));
                    return false;
                }

                for (int diskIndex = 0; diskIndex < allDisks.Count; diskIndex++)
                {
                    // Disk numbers are compared after a cast to int, and the first match wins.
                    if ((int)allDisks[diskIndex].Number == targetDiskNumber.Value)
                    {
                        targetDisk = allDisks[diskIndex];
                        break;
                    }
                }

                // Worked example of the size check: entries of 500MB and 100MB plus one EXPAND
                // entry need 524288000 + 104857600 + 68719476736 = 69348622336 bytes, so a disk of
                // exactly 68719476736 bytes fails here.
                if (targetDisk == null || Convert.ToInt64(targetDisk.Size) < totalApplySize)
                {
                    Utils.Log.Error(string.Format("Unable to find a disk that meets size criteria. (Size >= {0})", totalApplySize));
                    return false;
                }

                int diskNumber = (int)targetDisk.Number;
                // The number is stored in the public static field before the disk is cleared.
                s_targetDiskNumber = diskNumber;
                long remainUnallocated=0;
                // Sizes already hold byte strings from FormatPartitionSchemas. This pass turns
                // them into Partition objects, sizes the EXPAND entries from the disk size and
                // takes out the SHRINK amount.
                List<Partition> partitions = FormatPartitions(partitionSchemas, Convert.ToInt64(targetDisk.Size), diskNumber,out remainUnallocated);

                // Delete all the partitions, if any, in the chosen disk.
                this.OnRecreating.Invoke(this, new OSRIPartitioningEventArgs(OSRIPartitioningStatus.Deleting));
                Utils.Log.Info(string.Format("System's got {0} partitions from schema, and is going to format disk {1} in order to recreate these partitions on it.", partitions.Count, diskNumber));
                string message = string.Empty;
                // Clearing happens only after schema checks and sizing have passed, so a schema
                // rejected by those passes fails before the disk is touched.
                if (!(FullyDeleteDisk(diskNumber, out message)))
                {
                    Utils.Log.Error(message);
                    return false;
                }

                // Carries the next letter to try from one partition to the next. While it is
                // empty, AssignNewLetter starts its search at "C".
                string newLetter = string.Empty;
                for (int partIndex = 0; partIndex < partitions.Count; partIndex++)
                {
                    // Progress for partition partIndex out of partitions.Count, which the event
                    // args map into the 27 to 100 percent range.
                    this.OnRecreating.Invoke(this, new OSRIPartitioningEventArgs(partIndex, partitions.Count));

                    // Get the letter of the target disk
                    bool assignLetter = false;
                    // IsSpecialPartition calls ToUpper on the label, so it is reached only for
                    // labels already known to be non-empty.
                    if (string.IsNullOrEmpty(partitions[partIndex].Label))
                    {
                        Utils.Log.Warning("System found that one partition in schema doesn't have its label specified.");
                    }
                    else
                    {
                        if (IsSpecialPartition(partitions[partIndex]))
                        {
                            assignLetter = true;
                            Utils.Log.Info(string.Format("System will assign letter for partition {0}.", partitions[partIndex].Label));
                        }
                        else
                        {
                            Utils.Log.Info(string.Format("System will not assign letter for partition {0}, because it was not viewed as a special partition.", partitions[partIndex].Label));
                        }
                    }
                    ulong rawSize=(ulong)partitions[partIndex].Size;
                    if(partIndex==partitions.Count-1)
                    {
                        // The last partition is requested with 0 in place of its computed size.
                        rawSize=0;
                    }
                    // RAW partitions are created but not formatted, and BuildPartition assigns a
                    // letter only while formatting.
                    BuildPartition(partitions[partIndex], partitions[partIndex].FileSystem != FileSystem.RAW, assignLetter,rawSize,ref newLetter);

                    if (assignLetter)
                    {
                        // A label counted as special may still map to UNKNOW. In that case no map
                        // entry is made, but the letter hint still advances.
                        PartitionType ptype = PartitionInfoMng.GetPartitionType(partitions[partIndex].Label);
                        if (ptype != PartitionType.UNKNOW)
                        {
                            if (argSpecialPartitions == null)
                            {
                                argSpecialPartitions = new Dictionary<PartitionType, string>();
                            }

                            // Dictionary.Add throws on a second partition of the same
                            // PartitionType, and the outer catch turns that into a false result.
                            argSpecialPartitions.Add(ptype, newLetter);
                        }

                        if (!string.IsNullOrEmpty(newLetter))
                        {
                            // Moves the hint one letter past the one just given, so "F" becomes
                            // "G" and the next special partition does not try the same letter
                            // first.
                            newLetter = Convert.ToString((char)(newLetter[0] + 1));
                        }
                    }
                }

                if(remainUnallocated>0)
                {
                    // Shrinks the first BasicData partition in list order; if there is none, 0 is
                    // passed as the partition id. A failed shrink is only logged, and the rebuild
                    // still reports success.
                    int shrinkPartId= 0;
                    for(int i=0;i<partitions.Count;i++)
                    {
                        if(partitions[i].GptType==GptType.BasicData)
                        {
                            shrinkPartId=partitions[i].PartitionIndex;
                            break;
                        }
                       
                    }
                    if(!PartitionUtils.ShrinkPartition(diskNumber,shrinkPartId,(ulong)remainUnallocated))
                    {
                        Utils.Log.Error(string.Format("Failed to shrink partition {0} of disk {1} by {2}.", 
                            shrinkPartId, diskNumber,FileUtils.GetFileSizeDisplayName(remainUnallocated)));
                    }

                }

                // Index equal to count reports 100 percent.
                this.OnRecreating.Invoke(this, new OSRIPartitioningEventArgs(partitions.Count, partitions.Count));
                isSuccess = true;
            }
            catch (Exception ex)
            {
                Utils.Log.Error(ex.Message);
            }

            return isSuccess;
        }

        /// <summary>
        /// First pass over the schemas. It converts FSType to a FileSystem name and Size to a
        /// string byte count, fills a missing GUID from Type, resolves CALCULATE sizes and checks
        /// required fields. It throws OSRIBlankSchemaException at the first entry that lacks a
        /// required value. It returns the sum of all sizes, SHRINK entries included, plus
        /// GetMinimalExpandSizeInBytes added once if any EXPAND entry exists.
        /// </summary>
        private long FormatPartitionSchemas(List<PartitionSchema> partitionSchemas)
        {
            PartitionCalculatingSettingReader reader = new PartitionCalculatingSettingReader();
            long totalSize = 0;

            bool existedExpandPartition = false;

            // Three steps for formatting and predict partition's size.
            // 1. Make sure that the parameters for "Calculate" are not empty.
            // 2. Make sure that the size is expected, if the parameter was passed.
            // 3. Populate the total partitions size.
            for (int iIndex = 0; iIndex < partitionSchemas.Count; iIndex++)
            {
                string fsType = ToFileSystemTypeString(partitionSchemas[iIndex].FSType);
                long size = ToStorageSize(partitionSchemas[iIndex].Size);
                string guid = partitionSchemas[iIndex].GUID == null ? string.Empty : partitionSchemas[iIndex].GUID;
                string label = partitionSchemas[iIndex].Label == null ? string.Empty : partitionSchemas[iIndex].Label;
                // Type and Kind are compared upper-cased, so "Expand" and "EXPAND" match alike.
                string type = partitionSchemas[iIndex].Type == null ? string.Empty : partitionSchemas[iIndex].Type.ToUpper();
                string kind = partitionSchemas[iIndex].Kind == null ? string.Empty : partitionSchemas[iIndex].Kind.ToUpper();

                if (guid == string.Empty)
                {
                    guid = MatchPartitionTypeID(type);
                }

                if (kind == "CALCULATE")
                {
                    if (label == string.Empty)
                    {
                        // Label could be empty if the kind is "Calculate", while the file system is "Raw".

                        if (fsType.ToUpper() == "RAW")
                        {
                            // As a placeholder for imaging the recovery partition, the size will equal to a big value which is larger than the physical size of memory.
                            size = (long)SystemInfo.GetTotalMemSize() * 1048576L;
                        }
                        else
                        {
                            throw new OSRIBlankSchemaException("Label", "Calculate");
                        }
                    }
                    else
                    {
                        // Match the size from a json config file.
                        long intSize;
                        // The configured size is used only when the schema size parsed to 0 and no
                        // Weight is given. An explicit size or a weight takes precedence.
                        if (reader.MatchPartitionSize(label, out intSize) && size == 0 && string.IsNullOrEmpty(partitionSchemas[iIndex].Weight))
                        {
                            size = intSize;
                        }
                    }

                }
                else if (kind == "EXPAND")
                {
                    existedExpandPartition = true;
                }

                totalSize += size;

                // Check if the parameters of FSType, GUID are not empty.
                if (fsType == string.Empty)
                {
                    throw new OSRIBlankSchemaException("FSType", kind);
                }

                // SHRINK entries may lack a GUID, since FormatPartitions never turns them into
                // partitions. Every other entry needs a GUID, either from the schema or from its
                // Type.
                if (kind != "SHRINK")
                {
                    if (guid == string.Empty)
                    {
                        throw new OSRIBlankSchemaException("GUID", kind);
                    }
                }

                // Writing the values back lets FormatPartitions read FSType as a FileSystem name
                // and read Size with Convert.ToInt64. A second call on the same list gives the
                // same values, because a plain byte string parses back unchanged.
                partitionSchemas[iIndex].FSType = fsType;
                partitionSchemas[iIndex].Size = size.ToString();
            }

            if (existedExpandPartition)
            {
                // Added once, however many EXPAND entries there are.
                totalSize += GetMinimalExpandSizeInBytes();
            }

            return totalSize;
        }

        /// <summary>
        /// Second pass. It builds one Partition for each non-SHRINK schema in order, sums all
        /// schema sizes, then shares the leftover disk space among the EXPAND entries. Example: a
        /// 1000-byte disk whose schemas sum to 400 leaves 600. With two EXPAND entries where the
        /// first is weighted "25%", the first gets 600 * 0.25 = 150 and the last gets 600 - 150 =
        /// 450. argRemainUnallocated takes the size of the last SHRINK entry, or 0 if there is
        /// none.
        /// </summary>
        private List<Partition> FormatPartitions(List<PartitionSchema> partitionSchemas, long argTotalDiskSizeInByte, int argDiskNumber,out long argRemainUnallocated)
        {
            argRemainUnallocated=0;
            List<Partition> list = new List<Partition>();

            PartitionCalculatingSettingReader reader = new PartitionCalculatingSettingReader();
            long totalMemSize = 0;
            bool assignLetter = false;

            List<int> expandPartitionIndexs = new List<int>();
            List<string> expandWeights = new List<string>();

            for (int iIndex = 0; iIndex < partitionSchemas.Count; iIndex++)
            {
                string letter = string.Empty;
                string fsType = partitionSchemas[iIndex].FSType;
                long size = Convert.ToInt64(partitionSchemas[iIndex].Size);
                string guid = partitionSchemas[iIndex].GUID == null ? string.Empty : partitionSchemas[iIndex].GUID;
                string label = partitionSchemas[iIndex].Label == null ? string.Empty : partitionSchemas[iIndex].Label;
                long offset = -1;
                int partitionIndex = partitionSchemas[iIndex].Index == null ? -1 : Convert.ToInt32(partitionSchemas[iIndex].Index);
                // The size set in the first pass for an EXPAND entry, often 0, also counts in
                // totalMemSize before the rest is shared out.
                long allocatedSpace = size;
                ManagementObject mo_volume = null;
                ManagementObject mo_Partition = null;
                string type = partitionSchemas[iIndex].Type == null ? string.Empty : partitionSchemas[iIndex].Type.ToUpper();
                string kind = partitionSchemas[iIndex].Kind == null ? string.Empty : partitionSchemas[iIndex].Kind.ToUpper();

                if (guid == string.Empty)
                {
                    guid = MatchPartitionTypeID(type);
                }

                if (kind == "EXPAND")
                {
                    // Position in the returned list, which leaves SHRINK entries out.
                    expandPartitionIndexs.Add(list.Count);
                    expandWeights.Add(partitionSchemas[iIndex].Weight);
                }


                totalMemSize += allocatedSpace;

                if (kind == "SHRINK")
                {
                    // A later SHRINK entry overwrites the amount from an earlier one.
                    argRemainUnallocated=allocatedSpace;
                }
                else
                {
                    Partition partition = new Partition(assignLetter, argDiskNumber, letter, fsType, size, guid, label, offset, partitionIndex, allocatedSpace, guid, mo_volume, mo_Partition);
                    list.Add(partition);
                }
            }

            // With no EXPAND entry, any space beyond the summed sizes is left unassigned by this
            // method.
            if (expandPartitionIndexs.Count > 0)
            {
                long restSize = argTotalDiskSizeInByte - totalMemSize;

                long totalCalculatedSize = 0;
                for (int iIndex = 0; iIndex < expandPartitionIndexs.Count; iIndex++)
                {
                    int id = expandPartitionIndexs[iIndex];

                    // The last EXPAND entry takes whatever remains, so rounding in the weighted
                    // entries leaves no bytes over, and its own Weight is not read.
                    if (iIndex == expandPartitionIndexs.Count - 1)
                    {
                        list[id].Size = restSize - totalCalculatedSize;
                        list[id].Freespace = list[id].Size;
                    }
                    else
                    {
                        // A missing or unreadable weight gives 0, so that entry gets no space
                        // here.
                        float weightValue = ToWeightValue(expandWeights[iIndex]);
                        list[id].Size = Convert.ToInt64(restSize * weightValue);
                        list[id].Freespace = list[id].Size;
                        totalCalculatedSize += list[id].Size;
                    }
                }
            }


            return list;
        }

        /// <summary>
        /// Creates one partition on the disk, using the creator that matches its GptType. If the
        /// type matches none of those creators but the file system is RAW, a primary partition is
        /// created instead. An unsupported type is logged and then throws below, since nothing was
        /// created. The partition is formatted only when argFormat is set, and gets a drive letter
        /// only after formatting; argNewLetter comes back holding the letter that was tried.
        /// </summary>
        private void BuildPartition(Partition argPartition, bool argFormat, bool argAssignLetter, UInt64 argAllocatedSpace,ref string argNewLetter)
        {
            string displayName = string.Empty;
            if (argPartition.Label != null)
            {
                displayName = argPartition.Label;
            }

            Partition newPartition = null;
            if (argPartition.GptType == GptType.EFISystem)
            {
                Utils.Log.Info(string.Format("Now creating EFI partition for {0}.", argPartition.Label));
                newPartition = PartitionUtils.CreateEFIPartition(Convert.ToUInt32(argPartition.DiskIndex), argAllocatedSpace, true);
            }
            else if (argPartition.GptType == GptType.MicroSoftReserved)
            {
                Utils.Log.Info(string.Format("Now creating MSR partition for {0}.", argPartition.Label));
                newPartition = PartitionUtils.CreateMSRPartition(Convert.ToUInt32(argPartition.DiskIndex), argAllocatedSpace, true);
            }
            else if (argPartition.GptType == GptType.BasicData)
            {
                Utils.Log.Info(string.Format("Now creating primary partition for {0}.", argPartition.Label));
                newPartition = PartitionUtils.CreatePrimaryPartition(Convert.ToUInt32(argPartition.DiskIndex), argAllocatedSpace, true);
            }
            else if (argPartition.GptType == GptType.MicrosoftRecovery || argPartition.GptType == GptType.MicrosoftRecovery2)
            {
                Utils.Log.Info(string.Format("Now creating recovery partition for {0}.", argPartition.Label));
                newPartition = PartitionUtils.CreateRecoveryPartition(Convert.ToUInt32(argPartition.DiskIndex), argAllocatedSpace, true);
            }
            else if (argPartition.FileSystem == FileSystem.RAW)
            {
                Utils.Log.Info(string.Format("Now creating primary (RAW) partition for {0}.", argPartition.Label));
                newPartition = PartitionUtils.CreatePrimaryPartition(Convert.ToUInt32(argPartition.DiskIndex), argAllocatedSpace, true);
            }
            else
            {
                Utils.Log.Error(string.Format("Partition type {0} is not supported yet.", argPartition.GptType.ToString()));
            }

            if (newPartition == null)
            {
                throw new Exception(string.Format("Create partition {0} failed in disk {1}.",
                    argPartition.Label, argPartition.DiskIndex));
            }

            if (argFormat)
            {
                newPartition.Format(argPartition.FileSystem, argPartition.Label, true);

                if (argAssignLetter)
                {

                    Utils.Log.Info(string.Format("System is assigning letter for {0} partition.", argPartition.Label));
                    this.AssignNewLetter(ref argNewLetter);
                    Utils.Log.Info(string.Format("System is going to assign letter {0} for {1} partition.", argNewLetter, argPartition.Label));
                    // A failed assignment is only logged, and the caller still records
                    // argNewLetter as this partition's letter.
                    if (!newPartition.AssignLetter(argNewLetter))
                    {
                        Utils.Log.Error(string.Format("System was failed to assign letter {0} for {1} partition.", argNewLetter, argPartition.Label));
                    }
                }
            }
        }

        /// <summary>
        /// Turns a letter hint into a free drive letter. An empty hint starts at "C", a free hint
        /// is kept as is, and a taken one moves up to the first free letter no later than "Z".
        /// Example: with C, D and E in use, an empty hint gives "F". It throws when every letter
        /// from the hint to Z is taken, and it never tries letters below the hint.
        /// </summary>
        private void AssignNewLetter(ref string argNewLetter)
        {
            if (string.IsNullOrEmpty(argNewLetter))
            {
                argNewLetter = "C";
            }

            List<char> existedLetters = new List<char>();
            string[] drives = Directory.GetLogicalDrives();
            for (int iIndex = 0; iIndex < drives.Length; iIndex++)
            {
                // Only the first character of each root, such as the "C" of "C:\", is kept.
                if (!string.IsNullOrEmpty(drives[iIndex]) && !existedLetters.Contains(drives[iIndex][0]))
                {
                    existedLetters.Add(drives[iIndex][0]);
                }
            }

            bool foundLetter = false;
            if (existedLetters.Contains(argNewLetter[0]))
            {
                int startASC = (argNewLetter[0] + 1);
                // 90 is the character code of 'Z'.
                int endASC = 90;
                for (int iIndex = startASC; iIndex <= endASC; iIndex++)
                {
                    char newAddedLetter = (char)(iIndex);
                    if (!existedLetters.Contains(newAddedLetter))
                    {
                        argNewLetter = newAddedLetter.ToString();
                        foundLetter = true;
                        break;
                    }
                }
            }
            else
            {
                foundLetter = true;
            }

            if (!foundLetter)
            {
                throw new Exception("System was failed to get an available drive letter.");
            }
        }

        /// <summary>
        /// Maps a schema file system name, case-insensitively, to a FileSystem enum name. Empty or
        /// unrecognized names give the Unknow name, so the result is never empty.
        /// </summary>
        private string ToFileSystemTypeString(string argFileSystemTypeSchema)
        {
            if (string.IsNullOrEmpty(argFileSystemTypeSchema))
            {
                return FileSystem.Unknow.ToString();
            }

            switch (argFileSystemTypeSchema.ToUpper())
            {
                case "EXFAT":
                    return FileSystem.ExFAT.ToString();
                case "FAT":
                    return FileSystem.FAT.ToString();
                case "FAT32":
                    return FileSystem.FAT32.ToString();
                case "NTFS":
                    return FileSystem.NTFS.ToString();
                case "REFS":
                    return FileSystem.Refs.ToString();
                case "RAW":
                    return FileSystem.RAW.ToString();
                default:
                    return FileSystem.Unknow.ToString();
            }
        }

        /// <summary>
        /// Accepts a plain byte count or a number, which may have a fraction, followed by a binary
        /// unit, for example "500MB" or "500 MB" = 500 * 1048576 = 524288000. An unknown unit
        /// leaves the number as bytes, and a failed parse gives 0.
        /// </summary>
        private long ToStorageSize(string argSizeName)
        {
            if (string.IsNullOrEmpty(argSizeName))
            {
                return 0;
            }

            long size = 0;
            try
            {
                // Finds the first character that is neither a digit nor a dot; everything before
                // it is taken as the number.
                Regex regex = new Regex(@"[^\d.]");
                Match unitMatch = regex.Match(argSizeName);
                int unitStartIndex = unitMatch.Success ? unitMatch.Index : -1;
                if (unitStartIndex < 0)
                {
                    // Input of only digits and dots is read as a whole byte count, so "1.5" fails
                    // Convert.ToInt64, is logged and gives 0.
                    size = Convert.ToInt64(argSizeName);
                }
                else if (unitStartIndex == 0 || unitStartIndex < 0 || unitStartIndex == argSizeName.Length)
                {
                }
                else
                {
                    // This branch is reached only when a number comes before the unit. Input that
                    // starts with a non-digit, such as "-5", takes the empty branch above and
                    // gives 0.
                    string sizeValue = argSizeName.Substring(0, unitStartIndex);
                    string sizeUnit = argSizeName.Substring(unitStartIndex).Trim();

                    // InvariantCulture fixes the dot as the decimal separator, so "1.5GB" gives
                    // 1.5 * 1073741824 = 1610612736.
                    double intSize = Convert.ToDouble(sizeValue, System.Globalization.CultureInfo.InvariantCulture);
                    switch (sizeUnit.ToUpper())
                    {
                        case "G":
                        case "GB":
                            intSize *= Math.Pow(1024, 3);
                            break;
                        case "K":
                        case "KB":
                            intSize *= Math.Pow(1024, 1);
                            break;
                        case "M":
                        case "MB":
                            intSize *= Math.Pow(1024, 2);
                            break;
                        case "T":
                        case "TB":
                            intSize *= Math.Pow(1024, 4);
                            break;
                        default:
                            break;
                    }

                    // The cast drops any fraction of a byte.
                    size = (long)intSize;
                }
            }
            catch (Exception exp)
            {
                Utils.Log.Error(string.Format("Error while converting partition size {0} from schema. Error: {1}", argSizeName, exp.Message));
            }

            return size;
        }

        /// <summary>
        /// Reads a percentage such as "25%" as 0.25. No percent sign, a sign at the very start,
        /// empty input or a parse failure all give 0.
        /// </summary>
        private float ToWeightValue(string argWeightName)
        {
            if (string.IsNullOrEmpty(argWeightName))
            {
                return 0;
            }

            try
            {
                int percentIndex = argWeightName.IndexOf('%');
                if (percentIndex > 0)
                {
                    string value = argWeightName.Substring(0, percentIndex);
                    return Convert.ToSingle(value) / 100F;
                }

                return 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Maps an upper-cased Type name to a GPT partition type GUID string. Any other name gives
        /// an empty string, which FormatPartitionSchemas rejects for entries that are not SHRINK.
        /// </summary>
        private string MatchPartitionTypeID(string argPartitionTypeName)
        {
            string partitionTypeId;
            switch (argPartitionTypeName)
            {
                case "PRIMARY":
                    //This TypeID is for data types, such as NTFS and FAT32.
                    partitionTypeId = "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7";
                    break;
                case "RECOVERY":
                    //This TypeID is for recovery parititon.
                    partitionTypeId = "DE94BBA4-06D1-4D40-A16A-BFD50179D6AC";
                    break;
                case "RESERVED":
                    //This TypeID is for Microsoft Reserved partition, and that type of partition is just reserved.
                    partitionTypeId = "E3C9E316-0B5C-4DB8-817D-F92DF00215AE";
                    break;
                case "SYSTEM":
                    //This TypeID is for FAT32 format which is EFI partition.
                    partitionTypeId = "C12A7328-F81F-11D2-BA4B-00A0C93EC93B";
                    break;
                default:
                    partitionTypeId = string.Empty;
                    break;
            }
            return partitionTypeId;
        }

        /// <summary>
        /// Gets the required space for expanding partition.
        /// </summary>
        /// <returns>the required space for expanding partition</returns>
        private long GetMinimalExpandSizeInBytes()
        {
            // 68719476736 bytes is 64 * 1024^3. It is added once to the required disk size when
            // the schema has an EXPAND entry.
            return 68719476736L;
        }

        /// <summary>
        /// Wraps DiskUtils.ClearDisk and supplies a log message when it fails.
        /// </summary>
        private bool FullyDeleteDisk(int argDiskNumber, out string argMessage)
        {
            argMessage = string.Empty;
            if (!DiskUtils.ClearDisk(argDiskNumber))
            {
                argMessage = string.Format("System was failed to fully clean target disk {0}.", argDiskNumber);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks if the partition is a special one which needs a drive letter.
        /// </summary>
        private bool IsSpecialPartition(Partition argPartition)
        {
            // Each match needs both the GPT type and the label, compared case-insensitively, and
            // the label must be non-null. Three labels count under MicrosoftRecovery and none
            // under MicrosoftRecovery2.
            if (argPartition.GptType == GptType.BasicData && argPartition.Label.ToUpper() == "OS".ToUpper())
            {
                return true;
            }
            else if (argPartition.GptType == GptType.EFISystem && argPartition.Label.ToUpper() == "ESP".ToUpper())
            {
                return true;
            }
            else if (argPartition.GptType == GptType.MicroSoftReserved && argPartition.Label.ToUpper() == "MSR".ToUpper())
            {
                return true;
            }
            else if (argPartition.GptType == GptType.MicrosoftRecovery && argPartition.Label.ToUpper() == "WINRETOOLS".ToUpper())
            {
                return true;
            }
            else if (argPartition.GptType == GptType.MicrosoftRecovery && argPartition.Label.ToUpper() == "Image".ToUpper())
            {
                return true;
            }
            else if (argPartition.GptType == GptType.MicrosoftRecovery && argPartition.Label.ToUpper() == "DELLSUPPORT".ToUpper())
            {
                return true;
            }
            else
            {
                Utils.Log.Info(string.Format("Partition was not seen as a special partition. GPTType: {0}, Label: {1}.", argPartition.GptType.ToString(), argPartition.Label));
            }

            return false;
        }
    
        /// <summary>
        /// Makes two passes over all partition-to-volume links. The first finds the disk holding
        /// the volume whose letter matches argUSBDriveName; the second picks the NTFS volume on
        /// that disk with the most free space. It returns that disk number, or -1 with the cache
        /// untouched when no volume matches. A volume with 0 bytes free is never picked, because it
        /// must beat a start value of 0.
        /// </summary>
        private int GetLargestNTFSVolumeLetterInUSB(string argUSBDriveName)
        {
            string targetLetter=GetPureVolumeLetter(argUSBDriveName);
            int targetDiskno = -1;
            MSFT_PartitionToVolume.PartitionToVolumeCollection p2vs = MSFT_PartitionToVolume.GetInstances();
            char volumeLetter;
            string tempLetter;
            foreach (MSFT_PartitionToVolume p2v in p2vs)
            {
                MSFT_Volume volume = new MSFT_Volume(p2v.Volume);
                volumeLetter = volume.DriveLetter;
                tempLetter = volumeLetter.ToString();
               
                // Letters are compared case-insensitively, and the first matching volume decides
                // the disk.
                if(string.Compare(targetLetter, tempLetter, true) == 0)
                {
                    MSFT_PARTITION partis = new MSFT_PARTITION(p2v.Partition);
                    targetDiskno = (int)partis.DiskNumber;
                    break;
                }
            }

            if (targetDiskno < 0)
            {
                Utils.Log.Error("System was unable to locate disk of the USB drive.");
            }
            else
            {
                string usbDriveName = string.Empty;
                ulong maxSizeRemaining = 0;
                foreach (MSFT_PartitionToVolume p2v in p2vs)
                {
                    MSFT_PARTITION parti = new MSFT_PARTITION(p2v.Partition);
                    if ((int)parti.DiskNumber == targetDiskno)
                    {
                        MSFT_Volume volume = new MSFT_Volume(p2v.Volume);
                        if (volume.SizeRemaining > maxSizeRemaining && string.Compare(volume.FileSystem, "NTFS",true)==0)
                        {
                            maxSizeRemaining = volume.SizeRemaining;
                            volumeLetter = volume.DriveLetter;
                            usbDriveName = volumeLetter.ToString();
                        }
                    }
                }

                // Stored in "E:\" form, or left empty when no NTFS volume qualified.
                if (usbDriveName != string.Empty)
                {
                    usbDriveName = usbDriveName + @":\";
                }
                s_largestNTFSDriveName = usbDriveName;
            }
            return targetDiskno;
        }

        /// <summary>
        /// Strips everything from the first colon, so "E:\" gives "E". Input with no colon, or
        /// starting with one, comes back unchanged.
        /// </summary>
        private string GetPureVolumeLetter(string argVolumeLetter)
        {
            int index = argVolumeLetter.IndexOf(':');
            if(index>0)
            {
                return argVolumeLetter.Substring(0, index);
            }
            else
                return argVolumeLetter;
        }

        /// <summary>
        /// Finds the disk with the given number and reports Size minus AllocatedSize as its
        /// unallocated space. It returns null, with 0, when no disk matches.
        /// </summary>
        public MSFT_DISK getUnallocatedSize(int diskNo,out ulong UnallocatedSize)
        {
            UnallocatedSize = 0;
            foreach (MSFT_DISK d in MSFT_DISK.GetInstances())
            {
                if (d.Number == diskNo)
                {
                    Utils.Log.Debug(string.Format("Disk Size: {0}, AllocatedSize: {1}", d.Size, d.AllocatedSize));
                    UnallocatedSize=d.Size-d.AllocatedSize;
                    return d;
                }
            }
            return null;

        }

        /// <summary>
        /// Fills all unallocated space on the disk with one NTFS partition labelled "Media" and
        /// gives it a free drive letter. It returns Others for a null disk and No_UnallocatedSize
        /// when nothing is free. A disk that is neither GPT nor MBR ends as Create_Partition_Fail.
        /// A failed letter assignment is only logged and still gives No_Error, while
        /// AssignNewLetter throws out of this method when no letter is free.
        /// </summary>
        public USB_FAIL_NTFS CreateNTFSPartiton(MSFT_DISK disk)
        {
            Utils.Log.Info("CreatePartition start");
            if(disk==null)
            {
                return USB_FAIL_NTFS.Others;
            }
            
            ulong UnallocatedSize = disk.Size - disk.AllocatedSize;

            if (UnallocatedSize > 0)
            {
                Partition p= null;
                if (disk.PartitionStyle == MSFT_DISK.PartitionStyleValues.GPT)
                {
                    p = PartitionUtils.CreatePrimaryPartition(disk.Number, UnallocatedSize, false);
                }
                else if (disk.PartitionStyle == MSFT_DISK.PartitionStyleValues.MBR)
                {
                    p=PartitionUtils.CreatePrimaryPartition(disk.Number, UnallocatedSize, true);
                }

                if(p==null)
                {
                    return USB_FAIL_NTFS.Create_Partition_Fail;
                }
                if (!p.Format(FileSystem.NTFS, NTFS_PARTITION_LABLE, true))
                {
                    return USB_FAIL_NTFS.Format_Volume_Fail;
                }

                string letter = string.Empty;
                // An empty hint makes AssignNewLetter start its search at "C".
                this.AssignNewLetter(ref letter);
                if (!string.IsNullOrEmpty(letter))
                {
                    Utils.Log.Info(string.Format("System is going to assign letter {0} for {1} partition.", letter, NTFS_PARTITION_LABLE));
                    if (!p.AssignLetter(letter))
                    {
                        Utils.Log.Error(string.Format("System was failed to assign letter {0} for {1} partition.", letter, NTFS_PARTITION_LABLE));
                    }
                }
                return USB_FAIL_NTFS.No_Error;
            }

            return USB_FAIL_NTFS.No_UnallocatedSize;

        }
        /// <summary>
        /// Leaves 2 GiB on the USB partition and gives the rest to a new NTFS partition. A USB
        /// partition of 2 GiB or less gives Size_Not_Supported.
        /// </summary>
        public USB_FAIL_NTFS ShrinkAndCreatePartition(string argUSBDriveName, MSFT_DISK disk)
        {
            Utils.Log.Info("ShrinkAndCreatePartition start");
            string targetLetter = GetPureVolumeLetter(argUSBDriveName);

            // Finds the partition behind the volume whose letter matches argUSBDriveName. With no
            // match, the result is Others.
            foreach (MSFT_PartitionToVolume p2v in MSFT_PartitionToVolume.GetInstances())
            {
                MSFT_Volume volume = new MSFT_Volume(p2v.Volume);
                char volumeLetter = volume.DriveLetter;
                string tempLetter = volumeLetter.ToString();

                if (string.Compare(targetLetter, tempLetter, true) == 0)
                {
                    MSFT_PARTITION parti = new MSFT_PARTITION(p2v.Partition);
                    ulong partSize = parti.Size;
                    // 2 * 1024^3 = 2147483648 bytes. The final UL operand makes the last
                    // multiplication unsigned 64-bit, so the product does not overflow int.
                    const ulong twoG = (ulong)(2 * 1024 * 1024 * 1024UL);
                    // Example: a 16 GiB partition is shrunk by 14 GiB, leaving 2 GiB.
                    if (partSize > twoG)
                    {
                        if (!PartitionUtils.ShrinkPartition((int)(parti.DiskNumber), (int)(parti.PartitionNumber), partSize - twoG))
                        {
                            Utils.Log.Error(string.Format("Failed to shrink partition {0} of disk {1} ", parti.PartitionNumber, parti.DiskNumber));
                            return USB_FAIL_NTFS.Shrink_Partition_Fail;
                        }
                        // The disk is read again, so that the space freed by the shrink counts.
                        return CreateNTFSPartiton(getUnallocatedSize((int)parti.DiskNumber, out _));
                    }
                    else
                    {
                        return USB_FAIL_NTFS.Size_Not_Supported;
                    }
                }
            }
            return USB_FAIL_NTFS.Others;
        }



 
    }
}
