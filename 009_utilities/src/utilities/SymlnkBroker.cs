/*
 * Finds disk partitions through the Windows Storage WMI classes and Win32_Volume, matching on GPT
 * type, the IsSystem flag, volume label or the presence of key files, and mounts them as directory
 * symbolic links that point at \\?\GLOBALROOT\Device\HarddiskN\partitionM paths. The finder
 * methods return ManagementObject or PartitionPos values. The mk_*_lnk methods pick one partition,
 * falling back through weaker criteria in a fixed order, and hand its disk and partition numbers
 * to mksymlnk, which builds the GLOBALROOT path and creates the link. find_dellsupport_bcd chains
 * these steps: it links the system partition, reads a device path from the BCD store there, parses
 * it and removes the link. Key-file checks use FindFirstFile on GLOBALROOT paths, so a partition
 * needs no drive letter.
 */
using Torritix.Excalibur.NativeWrapper;
using DorviNor;
using MBLog;
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace utilities
{
    public class SymlnkBroker
    {
        /// <summary>
        /// Temporary mountpoint where find_dellsupport_bcd links the system partition. Any
        /// directory left here from an earlier run is deleted before the link is made again.
        /// </summary>
        private static readonly string bcd_check_esp_mp = Path.Combine(MainOSContents.ExcaliburDataFolder, "bcd_check_esp_mp");
        /// <summary>
        /// The BCD store is reached through the mountpoint link, so this path can only be read
        /// while that link exists.
        /// </summary>
        private static readonly string bcd_check_bcd_path = Path.Combine(bcd_check_esp_mp, @"EFI\Torritix\SOS\BCD");

        /// <summary>
        /// Group 1 holds the optional digits after "Device" and group 2 the digits after
        /// "HarddiskVolume". For example, "\Device\HarddiskVolume3" gives group 1 = "" and group 2
        /// = "3".
        /// </summary>
        const string regExp_devpath_str = @"\\Device(\d*)\\HarddiskVolume(\d*)";
        private static Regex devPath_Regex = new Regex(regExp_devpath_str);

        /// <summary>
        /// Three groups: group 0 for the whole match, plus the disk and partition groups.
        /// </summary>
        const int expected_group_cnt = 3;

        const int res_index_disk = 1;
        const int res_index_part = 2;
        /// <summary>
        /// Value written to both out parameters of resolveDiskPartIndex before parsing, so a failed
        /// parse leaves -1 in each.
        /// </summary>
        const int invalid_index = -1;

        /// <summary>
        /// Partitions whose MbrType property equals 0 are treated as GPT partitions, and only those
        /// are compared by GptType or IsSystem.
        /// </summary>
        const int mbr_type_gpt = 0;

        // \\?\GLOBALROOT\Device\Harddisk{disk_num}\partition{part_num}\
        const string disk_part_path_fmt = @"\\?\GLOBALROOT\Device\Harddisk{0}\partition{1}\{2}";

        /// <summary>
        /// Find the first GPT partition of the given type.
        /// </summary>
        /// <returns>Partition object, or null if not found.</returns>
        public static ManagementObject find_part_by_type(Guid ty)
        {
            // Scans MSFT_Partition instances in enumeration order and returns the first GPT
            // partition whose parsed GptType equals ty. Returns null if none matches.
            MBLog.Logger.Debug("find_part_by_type() Guid:" + ty);
            ManagementObject found = null;
            string scope = @"\\.\ROOT\Microsoft\Windows\Storage";
            Guid aGuid;
            string path = @"MSFT_Partition";
            ManagementClass objParts = new ManagementClass(scope + ":" + path);
            foreach (ManagementObject objPart in objParts.GetInstances())
            {
                // Non-GPT partitions are skipped before GptType is parsed, so new Guid(...) only
                // runs on GPT entries.
                int type = System.Convert.ToInt32(objPart["MbrType"]);
                if (type == mbr_type_gpt)
                {
                    // The GptType string is parsed into a Guid, so brace and letter-case
                    // differences in the WMI string do not affect the comparison.
                    aGuid = new Guid(objPart["GptType"].ToString());
                    MBLog.Logger.Debug("find_part_by_type() compare:" + objPart["GptType"].ToString()
                        + ". Equal:" + ty.Equals(aGuid) + ", ==:" + (ty == aGuid));
                    if (ty == aGuid)
                    {
                        found = objPart;
                        // Stops at the first match; any later partition of the same type is
                        // ignored.
                        break;
                    }
                }
            }
            MBLog.Logger.Debug("find_part_by_type() exit found:" + found);
            return found;
        }

		/// <summary>
        /// Find the partition for generating checkpoint. 
        /// </summary>
        /// <returns>Partition pos.</returns>
        public static PartitionPos find_dellsupport_bcd()
        {
            // Stays null unless every step succeeds, so callers get null on any failure, including
            // exceptions, which are logged and swallowed.
            PartitionPos rt = null;
            string esp_src;
            int disk_num = 0, part_num = 0;

            WmiBcdstore myStore;
            ManagementObject obj;
            ManagementBaseObject myBCDElement;

            // Set only after mk_esp_lnk returns, so cleanup deletes the mountpoint only when this
            // call created the link.
            int isSuccess = 0;

            MBLog.Logger.Debug("find_dellsupport_bcd enter \nbcd_check_esp_mp:" + bcd_check_esp_mp +
                "\nbcd_check_bcd_path:" + bcd_check_bcd_path);

            try
            {
                // The Win32 error codes captured around each step are only written to the debug
                // log; they never change the control flow.
                int code = Marshal.GetLastWin32Error();
                if (Directory.Exists(bcd_check_esp_mp))
                {
                    MBLog.Logger.Debug("find_dellsupport_bcd esp mp had already existed! " + bcd_check_esp_mp);
                    // Clears a leftover mountpoint so that mk_esp_lnk can create a fresh link.
                    // Directory.Delete without recursion throws if the path is a non-empty real
                    // directory, and that exception goes to the catch below.
                    Directory.Delete(bcd_check_esp_mp);
                }

                int code0 = Marshal.GetLastWin32Error();
                // Links the system partition to the mountpoint so the BCD file under it can be
                // opened as an ordinary path.
                mk_esp_lnk(bcd_check_esp_mp);
                int code1 = Marshal.GetLastWin32Error();
                isSuccess = 1;
                MBLog.Logger.Debug("find_dellsupport_bcd mounted esp. ");
                int code2 = Marshal.GetLastWin32Error();

                // Opens the BCD store file through the link created just above; this fails if the
                // link was not created.
                myStore = new WmiBcdstore(bcd_check_bcd_path);
                int code3 = Marshal.GetLastWin32Error();

                // Opens one BCD object by a fixed identifier. A null result is logged and leaves
                // rt null.
                obj = myStore.OpenObject("{492933ee-cd0d-11e1-9b66-d4bed91b7fc5}");
                int code4 = Marshal.GetLastWin32Error();
                MBLog.Logger.Debug("find_dellsupport_bcd called OpenObject return:" + obj +
                    ", err0:" + code + ", err1:" + code0 + ", err2:" + code1 +
                    ", err3:" + code2 + ", err4:" + code3 + ", err5:" + code4);
                if (obj == null)
                {
                    MBLog.Logger.Error("find_dellsupport_bcd called OpenObject failed!");
                }
                else 
                {
                    // Reads the SDI device element of that object. Its Device property holds a
                    // nested object whose Path is an NT device path.
                    myBCDElement = myStore.GetElement(obj, WmiBcdstore.BuiltinElementType.BcdDeviceInteger_SdiDevice);
                    MBLog.Logger.Debug("find_dellsupport_bcd called GetElement return:" + myBCDElement);
                    if (myBCDElement == null)
                    {
                        MBLog.Logger.Error("find_dellsupport_bcd called GetElement failed!");
                    }
                    else
                    {
                        ManagementBaseObject device = (ManagementBaseObject)myBCDElement.Properties["Device"].Value;
                        MBLog.Logger.Debug("find_dellsupport_bcd called Properties Device return:" + device);
                        if (device == null)
                        {
                            MBLog.Logger.Error("find_dellsupport_bcd Properties Device failed!");
                        }
                        else
                        {
                            esp_src = device.Properties["Path"].Value.ToString();
                            MBLog.Logger.Debug("Found the path of SDI device of Excalibur : [" + esp_src + "]");
                            // Turns a path such as "\Device\HarddiskVolume3" into disk 0 and
                            // partition 3, which become the returned position.
                            if (resolveDiskPartIndex(esp_src, out disk_num, out part_num))
                            {
                                rt = new PartitionPos();
                                rt.disk_ind = disk_num;
                                rt.part_ind = part_num;
                            }
                        }
                    }
                }                
            }
            catch (Exception ex)
            {
                MBLog.Logger.Error("find_dellsupport_bcd Exception:" + ex);
            }
            if (isSuccess == 1)
            {
                try
                {
                    // Removes the mountpoint link on both the success and the failure path, as
                    // long as mk_esp_lnk succeeded. A deletion failure is logged and does not
                    // change the result.
                    Directory.Delete(bcd_check_esp_mp);
                }
                catch (Exception ex)
                {
                    MBLog.Logger.Error("find_dellsupport_bcd Delete esp mp Exception:" + ex);
                }
            }
            MBLog.Logger.Debug("find_dellsupport_bcd exit pos:" + rt);
            return rt;
        }

        /// <summary>
        /// Parses an NT device path with devPath_Regex. On success it returns true with the disk
        /// and partition indices; on failure it returns false with both set to invalid_index.
        /// </summary>
        private static bool resolveDiskPartIndex(string devPath, out int diskInd, out int partInd)
        {
            bool isSuccess = false;

            diskInd = partInd = invalid_index;

            Match matched = devPath_Regex.Match(devPath);
            // Compares the group count with the number of groups the pattern defines. The real
            // match test is the Success check on each group below.
            if (expected_group_cnt != matched.Groups.Count)
            {
                MBLog.Logger.Fatal("resolveDiskPartIndex() Regex parse error! Matched count is " +
                                    matched.Groups.Count + " instead of " + expected_group_cnt);
            }
            else
            {
                Group disk_grp = matched.Groups[res_index_disk];
                Group part_grp = matched.Groups[res_index_part];
                MBLog.Logger.Debug("resolveDiskPartIndex() Regex parse result diskGrp(" + disk_grp.Success +
                    ", " + disk_grp.Value + ") partGrp(" + part_grp.Success + ", " + part_grp.Value + ")");
                // Both groups must have matched. A path that does not contain
                // "\Device...\HarddiskVolume" fails here and is logged as fatal.
                if (disk_grp.Success && part_grp.Success)
                {
                    /*
                     * "\\Device\\HarddiskVolume" without number will also be mathed and the groups[1] is "".
                     * So 0 will be the disk number.
                     */
                    diskInd = string.IsNullOrWhiteSpace(disk_grp.Value) ? 0 : System.Convert.ToInt32(disk_grp.Value);
                    // The partition index comes straight from the digits after "HarddiskVolume";
                    // no volume-to-partition lookup is done.
                    partInd = System.Convert.ToInt32(part_grp.Value);
                    isSuccess = true;
                }
                else
                {
                    MBLog.Logger.Fatal("resolveDiskPartIndex() Regex error! diskGrp(" + disk_grp.Success +
                        ", " + disk_grp.Value + ") partGrp(" + part_grp.Success + ", " + part_grp.Value + ")");
                }
            }
            MBLog.Logger.Debug("resolveDiskPartIndex() exit result:" + isSuccess +
                ", diskInd:" + diskInd + ", partInd:" + partInd);
            return isSuccess;
        }

        /// <summary>
        /// Returns the first MSFT_Partition instance that is both GPT and flagged IsSystem, or
        /// null. mk_esp_lnk calls this before falling back to a key-file search.
        /// </summary>
        public static ManagementObject find_system_part()
        {
            string scope = @"\\.\ROOT\Microsoft\Windows\Storage";
            string path = "MSFT_Partition";
            ManagementClass objParts = new ManagementClass(scope + ":" + path);
            foreach (ManagementObject objPart in objParts.GetInstances())
            {
                int type = System.Convert.ToInt32(objPart["MbrType"]);
                Boolean is_system = System.Convert.ToBoolean(objPart["IsSystem"]);
                if (type == mbr_type_gpt && is_system)
                {
                    return objPart;
                }
            }
            return null;
        }

        /// <summary>
        /// List the files or directorys in a directory, could customize whether to list files or directorys
        /// </summary>
        /// <param name="dirPath">string, the directory path</param>
        /// <param name="isDir">bool, indicate whether to list files or directorys, value range:true for directory and false for file</param>
        /// <param name="format">string, the file format</param>
        /// <returns>List containing the name of the files or directorys</returns>
        public static List<string> get_file_list(string dirPath, Boolean isDir = false, string format = "*.*")
        {
            // Appends the search pattern to the directory and adds a separator only when needed.
            // For example, "C:\data" and "C:\data\" both become "C:\data\*.*".
            string targetPath = null;
            if (!dirPath.EndsWith(@"\"))
            {
                targetPath = dirPath + @"\" + format;
            }
            else 
            {
                targetPath = dirPath + format;
            }
            WinAPI.WIN32_FIND_DATA findFileData = new WinAPI.WIN32_FIND_DATA();
            IntPtr h = WinAPI.FindFirstFile(targetPath, ref findFileData);
            if (WinAPI.INVALID_HANDLE_VALUE == h)
            {
                // Returns null, not an empty list, when FindFirstFile finds nothing or the
                // directory cannot be opened. Callers must check for null.
                return null;
            }
            List<string> file_list = new List<string>();
            do
            {
                string strFileName = string.Empty;
                // Keeps an entry only when its Directory attribute bit agrees with isDir, so one
                // call lists either subdirectories or files, never both.
                if ((FileAttributes.Directory == (findFileData.dwFileAttributes & FileAttributes.Directory)) == isDir)
                {
                    if (findFileData.dwFileAttributes != FileAttributes.Directory || isDir)
                    {
                        strFileName = findFileData.cFileName;
                        // Drops empty names and any name starting with '.', which removes "." and
                        // ".." along with dot-prefixed entries.
                        if (!string.IsNullOrEmpty(strFileName) && !strFileName.StartsWith("."))
                        {
                            // Trims trailing NUL characters left over from the fixed-size native
                            // name buffer.
                            file_list.Add(strFileName.TrimEnd(new char[] { '\u0000' }));
                        }
                    }                   
                }                 
            } while (WinAPI.FindNextFile(h, ref findFileData));
            // Closes the search handle once FindNextFile reports no more entries.
            WinAPI.FindClose(h);
            return file_list;
        }

        /// <summary>
        /// Check the target whether existed
        /// </summary>
        /// <param name="target">string, represent the file or direcotry path</param>
        /// <returns>true for existing, false for not</returns>
        public static bool isTargetExist(string target)
        {
            // A null or empty target counts as missing, without any native call.
            if (string.IsNullOrEmpty(target)) 
            {
                return false;
            }
            WinAPI.WIN32_FIND_DATA findFileData = new WinAPI.WIN32_FIND_DATA();            
            // Existence is judged only by whether FindFirstFile returns a valid handle, which
            // works for GLOBALROOT partition paths that have no drive letter.
            IntPtr h = Torritix.Excalibur.NativeWrapper.WinAPI.FindFirstFile(target, ref findFileData);
            bool isExisted = true;
            if (WinAPI.INVALID_HANDLE_VALUE == h)
            {
                isExisted = false;
            }
            WinAPI.FindClose(h);
            return isExisted;
        }

        /// <summary>
        /// Returns the first MSFT_Partition for which every relative path in paths exists under
        /// that partition's GLOBALROOT path. When gptType is not Guid.Empty, its GptType must also
        /// match, compared as a case-insensitive braced string. Returns null if no partition
        /// qualifies.
        /// </summary>
        public static ManagementObject find_comp_by_files(List<string> paths, Guid gptType)
        {
            // Guid.Empty turns into null here, which switches the method to a files-only match.
            string spec_guid_str = getGuidStr(gptType);
            MBLog.Logger.Debug("find_comp_by_files() enter gptType:" + spec_guid_str);
            string scope = @"\\.\ROOT\Microsoft\Windows\Storage";
            string path = "MSFT_Partition";
            string fmt_str = disk_part_path_fmt;
            ManagementObject found = null;
            ManagementClass objParts = new ManagementClass(scope + ":" + path);
            foreach (ManagementObject objPart in objParts.GetInstances())
            {
                bool is_match = true;
                foreach (string csk in paths)
                {
                    // Builds a path such as \\?\GLOBALROOT\Device\Harddisk0\partition2\EFI\Boot
                    // for each key file and stops checking this partition at the first one that is
                    // missing. An empty paths list lets every partition pass this test.
                    if (!isTargetExist(string.Format(fmt_str,
                        System.Convert.ToInt32(objPart["DiskNumber"]),
                        System.Convert.ToInt32(objPart["PartitionNumber"]), csk)))
                    {
                        is_match = false;
                        break;
                    }
                }
                if (is_match)
                {
                    if (string.IsNullOrWhiteSpace(spec_guid_str))
                    {
                        found = objPart;
                        MBLog.Logger.Debug("find_comp_by_files() matched by files only");
                        break;
                    }
                    else
                    {
                        string cur_guid_str = (string)objPart["GptType"];
                        if (spec_guid_str.Equals(cur_guid_str, StringComparison.InvariantCultureIgnoreCase))
                        {
                            found = objPart;
                            MBLog.Logger.Debug("find_comp_by_files() matched by both files and GptType GptType:" + spec_guid_str);
                            break;
                        }
                        else
                        {
                            // A partition that has the files but the wrong type is logged and
                            // skipped, and the search continues with later partitions.
                            MBLog.Logger.Debug("find_comp_by_files() matched by files but GptType not matched. Value:"
                                + cur_guid_str + ", Expect:" + spec_guid_str);
                        }
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Formats a Guid as a lowercase "{xxxxxxxx-...}" string to compare against the GptType
        /// strings from WMI, or returns null for Guid.Empty. Callers treat null as "any type".
        /// </summary>
        public static String getGuidStr(Guid guid)
        {
            if (!Guid.Empty.Equals(guid))
            {
                return "{" + guid.ToString() + "}";
            }
            else
            {
                return null;
            }
        }

        public static ManagementObject find_esp_by_files()
        {
            // Fallback for finding the system partition by its expected files and system-partition
            // GPT type.
            return find_comp_by_files(SOSProfile.esp_crit_paths, SOSProfile.PARTITION_SYSTEM_GUID);
        }

        public static ManagementObject find_img_by_files()
        {
            // Tries the primary key-file set first and the alternate set only when nothing matches
            // it; both searches require the same GPT type.
            ManagementObject found = find_comp_by_files(SOSProfile.img_crit_paths, SOSProfile.TORRITIX_SUPPORT_RECOVERY_GUID);
            if (null == found)
            {
                found = find_comp_by_files(SOSProfile.img_altr_paths, SOSProfile.TORRITIX_SUPPORT_RECOVERY_GUID);
            }
            return found;
        }

        public static ManagementObject find_cld_by_files()
        {
            return find_comp_by_files(SOSProfile.cld_crit_paths, SOSProfile.TORRITIX_SUPPORT_RECOVERY_GUID);
        }

        public static ManagementObject find_dellsupport_by_files()
        {
            return find_comp_by_files(SOSProfile.dellsupport_crit_paths[SOSProfile.SOSBASE.WINPE], 
                SOSProfile.TORRITIX_SUPPORT_RECOVERY_GUID);
        }

        public static ManagementObject find_wre_by_files()
        {
            return find_comp_by_files(SOSProfile.wre_crit_paths, SOSProfile.PARTITION_MSFT_RECOVERY_GUID);
        }

        /// <summary>
        /// Create a symbolic link at the access path pointing to the given GLOBALROOT path.
        /// </summary>
        /// <param name="globalroot_path">GLOBALROOT device path</param>
        /// <param name="access_path">Access path</param>
        /// <param name="ty">Link type, directory or file.</param>
        public static void mksymlnk(String globalroot_path, String access_path, WinAPI.SymLnkType ty)
        {
            // The link itself must not exist yet, so only its parent directory is created when
            // missing. A trailing separator is trimmed first because
            // Directory.GetParent("C:\a\b\") would return "C:\a\b" instead of "C:\a".
            if (!Directory.Exists(access_path))
            {
                if (access_path.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    access_path = access_path.TrimEnd(Path.DirectorySeparatorChar);
                }
                var di = Directory.GetParent(access_path);
                if(di != null)
                {
                    var parent_path = di.FullName;
                    if (!Directory.Exists(parent_path))
                    {
                        Directory.CreateDirectory(parent_path);
                    }
                }
            }
            // A false result becomes a FailedToMountException that carries the native error code.
            // No partial state is cleaned up.
            if (!WinAPI.CreateSymbolicLink(access_path, globalroot_path, ty))
            {
                throw new FailedToMountException("CreateSymbolicLink " + globalroot_path + " @ " + access_path +
                    " fail, errno=" + WinAPI.GetLastError());
            }
        }

        /// <summary>
        /// Does nothing when pos or access_path is missing. Otherwise it builds the GLOBALROOT
        /// target for that disk and partition and links it. A null targetFileRelativePath formats
        /// as empty, which points the link at the partition root.
        /// </summary>
        public static void mksymlnk(PartitionPos pos, String access_path, string targetFileRelativePath = null, Boolean isDirectory = true)
        {
            if (null == pos || string.IsNullOrEmpty(access_path))
            {
                return;
            }
            // for now, trivially combine by using '\\'
            string globlRoot_path =
                string.Format(disk_part_path_fmt, pos.disk_ind, pos.part_ind, targetFileRelativePath);
            // isDirectory picks a directory link or a file link; a file link makes sense only when
            // targetFileRelativePath names a file.
            WinAPI.SymLnkType ty = isDirectory ? WinAPI.SymLnkType.SYMLINK_FLAG_DIRECTORY : WinAPI.SymLnkType.SYMLINK_FLAG_NONE;
            mksymlnk(globlRoot_path, access_path, ty);
        }

        /// <summary>
        /// Links the mountpoint to the system partition root. It tries the IsSystem flag first,
        /// then key files, and throws if neither finds a partition.
        /// </summary>
        public static void mk_esp_lnk(String mountpoint)
        {
            ManagementObject sys_part = null;
            PartitionPos esp_pos = new PartitionPos();
            sys_part = find_system_part();
            if (null == sys_part)
            {
                // try to find by files.
                sys_part = find_esp_by_files();
                if (null == sys_part)
                {
                    throw new Exception("ESP not found");
                }
            }
            // Copies the disk and partition numbers from the WMI partition object into esp_pos
            // before linking.
            esp_pos.assign(sys_part);
            mksymlnk(esp_pos, mountpoint);
        }
        
        /// <summary>
        /// Finds one partition, first by OEM GPT type with key files, then by recovery GPT type
        /// with key files and the label given in the code. It links mountpoint to that partition,
        /// or to a path inside it, and returns its position. It throws FailedToMountException when
        /// no partition matches.
        /// </summary>
        public static PartitionPos mk_dellsupport_lnk(string mountpoint, string targetFileRelativePath = null,
            Boolean isDirectory = true, List<string> targetKeyFiles = null)
        {
            MBLog.Logger.Debug("mk_dellsupport_lnk() enter mountpoint: " + mountpoint + ", targetFileRelativePath: " +
                targetFileRelativePath + ", isDirectory: " + isDirectory +
                ", targetKeyFiles is null?" + (null == targetKeyFiles));

            PartitionPos dsp_pos = null;

            // When the caller gives no key files, the WINPE entry of the profile's key-file table
            // is used.
            var keyfiles = null == targetKeyFiles ? SOSProfile.dellsupport_crit_paths[SOSProfile.SOSBASE.WINPE] : targetKeyFiles;

            // first, by OEM
            List<PartitionPos> plist = FindPartitions(SOSProfile.TORRITIX_SUPPORT_OEM_GUID, keyfiles);
            // The OEM search passes no label, so its results come only from the fallback branch of
            // FindPartitions.
            if (null == plist || 0 >= plist.Count)
            {
                // now, try by RECOVERY guid.
                plist = FindPartitions(SOSProfile.TORRITIX_SUPPORT_RECOVERY_GUID, keyfiles, "DELLSUPPORT");
            }
            if (null != plist && 0 < plist.Count)
            {
                if (1 < plist.Count)
                {
                    MBLog.Logger.Error("mk_dellsupport_lnk() More than 1 DSP was found! Count:" + plist.Count);
                    plist.ForEach(p => MBLog.Logger.Info("mk_dellsupport_lnk() Found DSP :" + p));
                }

                // When several partitions match, the first one in WMI enumeration order is used;
                // the others are only logged.
                dsp_pos = plist[0];
                mksymlnk(dsp_pos, mountpoint, targetFileRelativePath, isDirectory);
            }
            else
            {
                MBLog.Logger.Error("mk_dellsupport_lnk() can't find DSP! Threw exception!");
                throw new FailedToMountException("mk_dellsupport_lnk can't find DSP! errno=" + WinAPI.GetLastError());
            }
            MBLog.Logger.Info("mk_dellsupport_lnk() exit " + dsp_pos + ", mountpoint:" + mountpoint + ", targetFileRelativePath:" +
                targetFileRelativePath + ", isDirectory:" + isDirectory);
            return dsp_pos;
        }

        /// <summary>
        /// Links mountpoint to a partition of the recovery GPT type. It tries two volume labels and
        /// then key files alone, and throws if all three searches fail.
        /// </summary>
        public static void mk_winre_lnk(string mountpoint, List<string> targetKeyFiles = null)
        {
            PartitionPos winre_pos = null;
            // A null targetKeyFiles switches to the profile defaults, but an empty list is passed
            // on as is. In that case the label searches apply no file filter.
            var keyfiles = null == targetKeyFiles ? SOSProfile.wre_crit_paths : targetKeyFiles;
            // first, by label "WINRETOOLS"
            List<PartitionPos> plist = FindPartitions(SOSProfile.PARTITION_MSFT_RECOVERY_GUID, keyfiles, "WINRETOOLS");
            if (null == plist || 0 >= plist.Count)
            {
                // then try by Windows RE Tools
                plist = FindPartitions(SOSProfile.PARTITION_MSFT_RECOVERY_GUID, keyfiles, "Windows RE Tools");
                if (null == plist || 0 >= plist.Count)
                {
                    // next try by keyfiles.
                    if (0 < keyfiles.Count)
                    {
                        plist = FindPartitions(SOSProfile.PARTITION_MSFT_RECOVERY_GUID, keyfiles);
                    }
                    else
                    {
                        // if no keyfiles, try the default ones.
                        MBLog.Logger.Error("mk_winre_lnk() Can't find only by GUID and empty targetKeyFiles! Try default keyfiles instead.");
                        plist = FindPartitions(SOSProfile.PARTITION_MSFT_RECOVERY_GUID, SOSProfile.wre_crit_paths);
                    }
                }
            }
            if (null != plist && 0 < plist.Count)
            {
                if (1 < plist.Count)
                {
                    MBLog.Logger.Error("mk_winre_lnk() More than 1 WinRE was found! Count:" + plist.Count);
                    plist.ForEach(p => MBLog.Logger.Info("mk_winre_lnk() Found WINRE :" + p));
                }
                winre_pos = plist[0];  
                mksymlnk(winre_pos, mountpoint);
            }
            else
            {
                MBLog.Logger.Error("mk_winre_lnk() can't find WINRE partiton!");
                throw new Exception("mk_winre_lnk() can't find WINRE partiton!");
            }
            MBLog.Logger.Info("mk_winre_lnk() exit " + winre_pos + ", mountpoint:" + mountpoint);
        }

        /// <summary>
        /// Find out the all the partition's position match the given condition, paras can not be all null.
        /// note:these methods depend on the definition of the Guid instead of the literal string value of Guid.
        /// </summary>
        /// <param name="targetGptType"></param>
        /// <param name="keyfiles">indicate the the files which should exist</param>
        /// <param name="targetLabel">indicate the volume label, for example "RECOVERY"</param>
        /// <returns>the list of matched partitions, empty if none found</returns>
        public static List<PartitionPos> FindPartitions(Guid targetGptType, List<string> keyfiles = null, 
            string targetLabel = null)
        {
            // Guid.Empty gives null here, which turns off the GPT-type filter.
            string spc_gpt_guid_str = getGuidStr(targetGptType);
            MBLog.Logger.Debug("FindPartObjects() enter gptType:" + spc_gpt_guid_str +
                ", targetLabel:" + targetLabel + ", keyfiles:" + InnerUtils.List2Str(keyfiles));
            string scope = @"\\.\ROOT\Microsoft\Windows\Storage";

            // Each instance of this association class links one partition to one volume, which
            // lets the volume label be read for each partition.
            string path = "MSFT_PartitionToVolume";

            List<PartitionPos> plist = new List<PartitionPos>();
            
            // Each criterion is active only when given: a non-empty type, a non-blank label or a
            // non-empty key-file list.
            bool has_gpt_type = !string.IsNullOrWhiteSpace(spc_gpt_guid_str);
            bool has_label = !string.IsNullOrWhiteSpace(targetLabel);
            bool has_files = null != keyfiles && 0 < keyfiles.Count;

            bool isMatch;

            try
            {
                // find by MSFT_PartitionToVolume first
                string curVolLabel = null;
                ManagementClass objPart2Vol = new ManagementClass(scope + ":" + path);
                foreach (ManagementObject objPart2VolObj in objPart2Vol.GetInstances())
                {
                    ManagementObject objPart = null;
                    ManagementObject objVol = null;
                    PartitionPos pNew = null;
                    string curGptTypeStr = null;
                    // Reset on every pass so that a label from the previous association cannot
                    // carry over to a partition whose volume lookup fails.
                    curVolLabel = null;

                    MBLog.Logger.Debug("FindPartObjects() Object Partition:" + objPart2VolObj["Partition"] +
                        ", Volume:" + objPart2VolObj["Volume"]);

                    try
                    {
                        // Resolves the Partition reference path into a live object. Failures skip
                        // only this association, not the whole search.
                        objPart = new ManagementObject(new ManagementPath(objPart2VolObj["Partition"].ToString()));
                        if (null == objPart)
                        {
                            MBLog.Logger.Warn("FindPartObjects() Failed to convert to partition object!");
                            continue;
                        }
                    }
                    catch (Exception exGPT)
                    {
                        MBLog.Logger.Warn("FindPartObjects() Failed to get partition object. Exception" + exGPT);
                        continue;
                    }

                    try
                    {
                        pNew = new PartitionPos(objPart);
                        MBLog.Logger.Debug("FindPartObjects() Current Partition :" + pNew);
                    }
                    catch (Exception exNew)
                    {
                        MBLog.Logger.Warn("FindPartObjects() Failed to new PartitionPos. Exception" + exNew);
                        continue;
                    }

                    // to support the previous call stack that ignoring case
                    curGptTypeStr = (string)objPart["GptType"];

                    if (has_gpt_type)
                    {
                        // Type filter: a mismatching partition is skipped before any volume or
                        // file work is done.
                        isMatch = InnerUtils.isStringEqualIgoreCase(spc_gpt_guid_str, curGptTypeStr);
                        if (!isMatch)
                        {
                            MBLog.Logger.Debug("FindPartObjects() GptType not matched! now:" + curGptTypeStr);
                            continue;
                        }
                    }

                    // Associations without a volume reference leave curVolLabel null, and these
                    // partitions can never satisfy a label requirement.
                    if (null != objPart2VolObj["Volume"])
                    {
                        try
                        {
                            objVol = new ManagementObject(new ManagementPath(objPart2VolObj["Volume"].ToString()));
                            if (null == objVol)
                            {
                                MBLog.Logger.Warn("FindPartObjects() Failed to convert Volume object for PartitionPos:" + pNew);
                            }
                            else
                            {
                                curVolLabel = (string)objVol["FileSystemLabel"];
                                MBLog.Logger.Debug("FindPartObjects() Volume lable:" + curVolLabel);
                            }
                        }
                        catch (Exception exVol)
                        {
                            MBLog.Logger.Debug("FindPartObjects() Failed to get Volume object for PartitionPos:"
                                + pNew + ". Exception" + exVol);
                        }
                    }

                    if (has_files)
                    {
                        // File filter: every key file must exist on the partition, checked through
                        // its GLOBALROOT path.
                        isMatch = partHasAllFiles(keyfiles, pNew);
                        MBLog.Logger.Debug("FindPartObjects() Keyfiles matched? " + isMatch + ", Partition:" + pNew +
                            ", curGptTypeStr:" + curGptTypeStr + ", volLable:" + curVolLabel);
                        if (!isMatch)
                        {
                            continue;
                        }
                    }

                    // Only this label branch adds partitions to plist. Without a label, the loop
                    // just filters and logs, and any result comes from the fallback after it.
                    if (has_label)
                    {
                        if (string.IsNullOrWhiteSpace(curVolLabel))
                        {
                            MBLog.Logger.Warn("FindPartObjects() Failed to get label! Partition:" + pNew +
                                ", curGptTypeStr:" + curGptTypeStr);
                        }
                        else
                        {
                            if (!InnerUtils.isStringEqualIgoreCase(targetLabel, curVolLabel))
                            {
                                MBLog.Logger.Warn("FindPartObjects() Lable not matched! Target:" + targetLabel +
                                    ", Current:" + curVolLabel + ", Partition:" + pNew + ", curGptTypeStr:" + curGptTypeStr);
                            }
                            else
                            {
                                MBLog.Logger.Debug("FindPartObjects() Found matched partition! Label:" + curVolLabel +
                                    ", Partition:" + pNew + ", curGptTypeStr:" + curGptTypeStr);
                                plist.Add(pNew);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception in the association enumeration ends the loop but keeps any
                // partitions already added.
                MBLog.Logger.Error("FindPartObjects() exception:" + e);
            }

            // was there any found partition?
            // try find by keyfiles and the gpttype.
            if (0 >= plist.Count)
            {
                // The fallback below cannot check labels, so a required label with no loop results
                // ends with an empty list.
                if (has_label)
                {
                    // yes. label needed, but the above find by MSFT_PartitionToVolume failed. 
                    MBLog.Logger.Warn("FindPartObjects() failed to find by MSFT_PartitionToVolume so can't parse required volume label too! GptType: " + spc_gpt_guid_str);
                }
                else
                {
                    // no label needed. try find by keyfiles and gpt type, when specified.
                    if (!((null != keyfiles && 0 < keyfiles.Count) || targetGptType.Equals(SOSProfile.TORRITIX_SUPPORT_OEM_GUID)))
                    {
                        MBLog.Logger.Warn("FindPartObjects() failed to find by MSFT_PartitionToVolume without key files! GptType: " + spc_gpt_guid_str);
                    }
                    else
                    {
                        MBLog.Logger.Warn("FindPartObjects() failed to find by MSFT_PartitionToVolume without key files! Try find_comp_by_files... GptType: " + spc_gpt_guid_str);
                        ManagementObject foundPart = null;
                        try
                        {
                            // find_comp_by_files returns at most one partition, so the fallback
                            // adds no more than one entry.
                            foundPart = find_comp_by_files(keyfiles, targetGptType);
                        }
                        catch (Exception e)
                        {
                            MBLog.Logger.Error("FindPartObjects() find_comp_by_files exception:" + e);
                        }
                        if (null == foundPart)
                        {
                            MBLog.Logger.Warn("FindPartObjects() failed to find by both MSFT_PartitionToVolume and find_comp_by_files!");
                        }
                        else
                        {
                            PartitionPos pNew = new PartitionPos(foundPart);
                            MBLog.Logger.Info("FindPartObjects() find_comp_by_files found. Current Partition :" + pNew);
                            plist.Add(pNew);
                        }
                    }
                }
            }

            MBLog.Logger.Info("FindPartObjects() exit Total count:" + plist.Count + ", gptType:"
                + spc_gpt_guid_str + ", targetLabel:" + targetLabel + ", keyfiles:" + InnerUtils.List2Str(keyfiles));
            return plist;
        }

        /// <summary>
        /// Returns true when every relative path exists under the partition's GLOBALROOT path, and
        /// true for an empty list.
        /// </summary>
        private static bool partHasAllFiles(List<string> targetFiles, PartitionPos partPos)
        {
            bool all_found = true;
            int disk_ind = partPos.disk_ind, part_ind = partPos.part_ind;

            foreach (string csk in targetFiles)
            {
                if (!isTargetExist(string.Format(disk_part_path_fmt, disk_ind, part_ind, csk)))
                {
                    all_found = false;
                    break;
                }
            }
            return all_found;
        }

        /// <summary>
        /// Finds the volume labelled "IMAGE" (case-insensitive), maps it to its partition by GUID,
        /// and links mountpoint to that partition's root. It throws when the volume or partition
        /// cannot be found.
        /// </summary>
        public static void mk_image_lnk(String mountpoint)
        {
            PartitionPos pImage = new PartitionPos();
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", @"SELECT * FROM Win32_volume");
            string volumeID = String.Empty;
            foreach (ManagementBaseObject volume in searcher.Get())
            {
                // The loop does not stop at a match, so if several volumes carry the label, the
                // DeviceID of the last one is kept.
                if (volume["Label"] != null 
                    && volume["Label"].ToString().ToUpper() == "IMAGE" 
                     && volume["DeviceID"] != null)
                {
                    volumeID = volume["DeviceID"].ToString();
                }
            }
            if (string.IsNullOrEmpty(volumeID))
            {
                throw new Exception("Image not found");
            }
            
            //get partition information
            string scope = @"\\.\ROOT\Microsoft\Windows\Storage";
            string path = "MSFT_Partition";
            ManagementClass objParts = new ManagementClass(scope + ":" + path);
            bool isFound = false;
            foreach (ManagementObject objPart in objParts.GetInstances())
            {
                object objGuid = objPart["Guid"];
                if (objGuid != null)
                {
                    string strGuid = objGuid.ToString();
                    if (strGuid != string.Empty)
                    {
                        // Matches when the partition GUID appears inside the volume DeviceID past
                        // its first character, so a volume path like \\?\Volume{guid}\ matches the
                        // partition with that GUID.
                        if (volumeID.IndexOf(strGuid) > 0)
                        {
                            object objDiskNumber = objPart["DiskNumber"];
                            object objPartitionNumber = objPart["PartitionNumber"];
                            if (objDiskNumber != null && objPartitionNumber != null)
                            {
                                // The loop keeps going, so a later matching partition overwrites
                                // these numbers.
                                pImage.disk_ind = System.Convert.ToInt32(objDiskNumber);
                                pImage.part_ind = System.Convert.ToInt32(objPartitionNumber);
                                isFound = true;
                            }
                        }
                    }

                }
            }
            if (!isFound)
            {
                throw new Exception("Cannot find the disk number or partition number of the Image.");
            }
            mksymlnk(pImage, mountpoint);     
        }
        
        /// <summary>
        /// Returns the caption of the first volume whose label matches case-insensitively and that
        /// has a drive-letter caption such as "D:\". Returns an empty string if none is found.
        /// </summary>
        public static string GetDriveCaptionByLabel(string argLabel)
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", @"SELECT * FROM Win32_volume");
            foreach (ManagementBaseObject volume in searcher.Get())
            {
                if (volume["Label"] != null && volume["Label"].ToString().ToUpper() == argLabel.ToUpper() && volume["Caption"] != null)
                {
                    string driLetter = volume["Caption"].ToString();
                    // Captions starting with \\?\ or longer than three characters are volume paths
                    // without a drive letter, so they are skipped.
                    if (!driLetter.StartsWith(@"\\?\") && driLetter.Length <= 3)//only return label volume caption, ignore the label volume without drive letter
                    {
                        return driLetter; 
                    }
                }
            }
            return string.Empty;
        }
    }
}
