/*
 * Builds lists of which files to record inside two WIM images, then mounts each image from its
 * partition and writes a manifest of those files. The lists live in the shared static dictionaries
 * SoswimFiles and WrewimFiles, keyed by a folder path inside the image and holding the file names
 * to record there. They are filled from an encrypted XML config that must pass verification, or
 * else from built-in defaults. Each Scan method must run its steps in order: mount the partition,
 * load the lists with GetWimScanFile, mount and scan the image, then unmount everything. Other
 * helpers decide whether a stored manifest is stale by its size and age, check that a partition
 * holds its key image file, and merge install entries into a scan list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Reflection;

using Microsoft.Dism;

using utilities;
using static PrisaRix.sosinstaller;
using PrisaRix;

namespace PrisaRix
{
    /// <summary>
    /// this class is used to process the data in the WIM images
    /// </summary>
    public class WimScanner
    {
        //Map for comp id and corresponding partition ID
        private static readonly Dictionary<CompID, string> _compIDPartLables = new Dictionary<CompID, string>
        {
            { CompID.ESP, "ESP"},
            { CompID.SOS, "DELLSUPPORT" },
            { CompID.WRE, "WINRETOOLS" },
            { CompID.SOSWIM, "SOSWIM"},
            { CompID.WREWIM, "WREWIM"}
        };

        /// <summary>
        /// Both dictionaries are cleared and rebuilt on every GetWimScanFile call. So a scan always
        /// uses the list loaded just before it, not one left by an earlier call.
        /// </summary>
        public static Dictionary<string, List<string>> SoswimFiles = new Dictionary<string, List<string>>();
        public static Dictionary<string, List<string>> WrewimFiles = new Dictionary<string, List<string>>();
        /// <summary>
        /// Logs progress.Current followed by a percent sign; for example, 42 is logged as "42%".
        /// </summary>
        public static void onDismProgress(DismProgress progress)
        {
            utilities.Utils.Log.Info(string.Format("{0}%", progress.Current));
        }
        /// <summary>
        /// Tries the config first. On any failure the lists become the defaults: the SOS list at
        /// SosWimScanPath, a lone "*" entry for SosWimScanSecondPath, and the WRE list under
        /// RecToolsRelPath.
        /// </summary>
        public static void GetWimScanFile()
        {
            //1) read the file content, if success, return true.
            if (!ParseWimScanFile())
            {
                //fail, use default.
                utilities.Utils.Log.Info("parse config file fail.use default file  for upgrade");
                // A parse that failed partway may have left keys behind. Dictionary.Add throws on
                // a duplicate key, so both lists are emptied before the defaults go in.
                SoswimFiles.Clear();
                WrewimFiles.Clear();
                SoswimFiles.Add(DorviNor.MainOSContents.SosWimScanPath, DorviNor.MainOSContents.soswimScanfiles);
                // A list whose only entry is "*" is left untouched by ExtendScanFiles, so this
                // folder never gets single names added.
                SoswimFiles.Add(DorviNor.MainOSContents.SosWimScanSecondPath, new List<string> { "*" });
                WrewimFiles.Add(RecToolsRelPath, DorviNor.MainOSContents.WreScanfiles);
            }

        }
        /// <summary>
        /// Returns false when the encrypted file is missing, when the decrypted copy can't be found
        /// or fails verification, or when anything throws. It returns true even if the XML holds no
        /// file elements, which leaves both lists empty.
        /// </summary>
        private static bool ParseWimScanFile()
        {
            bool result = false;
            try
            {
                // Name of the temp subfolder that receives the decrypted copy of the config.
                const string TEMP_FOLDER_NAME = "decrypt";//create a subfold under winre.wim mouont folder.
                const string FILETAG = "file";
                SoswimFiles.Clear();
                WrewimFiles.Clear();
                //read the  wim scan file.
                string encryptPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), DorviNor.MainOSContents.strEncryptWimFile);
                if (!File.Exists(encryptPath))
                {
                    utilities.Utils.Log.Info("wim scan config file not exist! ");
                    return result;
                }
                // The whole file is decrypted into memory, then written to a temp path, because
                // verifyManifest and XmlDocument.Load both read from a file path.
                string decryptContent = ((SecureCipher)(CommonCipher.GetInstance())).DecryptFile(encryptPath);
                string decryptPath = Path.Combine(FileUtils.CreateTempDirectory(Path.GetTempPath(), TEMP_FOLDER_NAME), DorviNor.MainOSContents.strwimFileName);

                utilities.Utils.Log.Debug("config file path:" + decryptPath);
                using (StreamWriter sw = new StreamWriter(decryptPath))
                {
                    sw.Write(decryptContent);
                }
                // Confirms the write produced a file before it is verified and parsed.
                if (!File.Exists(decryptPath))
                {
                    utilities.Utils.Log.Debug("wim scan file not exist:" + decryptPath);
                    return result;
                }

                // Unverified content is never parsed. Returning false here makes GetWimScanFile
                // fall back to the defaults.
                if (!UpdateChecker.verifyManifest(decryptPath))
                {
                    utilities.Utils.Log.Debug("config file verify fail:" + decryptPath);
                    return result;
                }
                XmlDocument doc = new XmlDocument();
                doc.Load(decryptPath);//load xml file
                // GetElementsByTagName matches elements with this tag at any depth in the
                // document, not only direct children of the root.
                XmlNodeList nodeList = doc.GetElementsByTagName(FILETAG);
                //extract the nodes , 
                for (int i = 0; i < nodeList.Count; i++)
                {
                    // The container attribute picks the target dictionary, and values matching
                    // neither container name are skipped. If the attribute or a child node is
                    // missing, the exception is caught below and the whole parse returns false.
                    string strContainerName = nodeList[i].Attributes[DorviNor.MainOSContents.strwimcontainer].Value;//either  wre/sos
                    utilities.Utils.Log.Debug("strContainer name:" + strContainerName);//
                    string strFilePathName = utilities.Utils.SelectSingleNode(nodeList[i], DorviNor.MainOSContents.strFilePathTag).InnerText;
                    utilities.Utils.Log.Debug("Filepath:" + strFilePathName);
                    string strFileName = utilities.Utils.SelectSingleNode(nodeList[i], DorviNor.MainOSContents.strFileNameTag).InnerText;
                    utilities.Utils.Log.Debug("file name:" + strFileName);
                    if (strContainerName == DorviNor.MainOSContents.strWrecontainer)
                    {
                        // Names are grouped under their folder path in document order, and
                        // duplicates are kept. For example, two nodes with path X and names a and
                        // b give X: [a, b].
                        if (WrewimFiles.ContainsKey(strFilePathName))
                        {
                            WrewimFiles[strFilePathName].Add(strFileName);
                        } else
                        {//not find key. ,add key and value
                            WrewimFiles.Add(strFilePathName, new List<string>());
                            WrewimFiles[strFilePathName].Add(strFileName);
                        }

                    }
                    else if (strContainerName == DorviNor.MainOSContents.strSoscontainer)
                    {
                        if (SoswimFiles.ContainsKey(strFilePathName))
                        {
                            SoswimFiles[strFilePathName].Add(strFileName);
                        }
                        else
                        {//not find key. ,add key and value
                            SoswimFiles.Add(strFilePathName, new List<string>());
                            SoswimFiles[strFilePathName].Add(strFileName);
                        }
                    }
                }
                // Reached only after every node has been processed without an exception.
                result = true;
            } catch (Exception e) {
                utilities.Utils.Log.Error("parse config file fail:" + e.ToString());
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Age limit used by isManifestExpired; a manifest last written this long ago or longer
        /// counts as expired.
        /// </summary>
        public static readonly TimeSpan ExpireSpan = new TimeSpan(7, 0, 0, 0);//7 days

        /// <summary>
        /// Folder under the data folder for WIM working files. The ready and temp image paths below
        /// sit inside it.
        /// </summary>
        public static readonly string LocalWimPath = System.IO.Path.Combine(DorviNor.MainOSContents.ExcaliburDataFolder, "tempwim");

        public static readonly string WreMP = System.IO.Path.Combine(DorviNor.MainOSContents.ExcaliburDataFolder, "plugin\\winre");

        /// <summary>
        /// Location of the image relative to the WRE partition's mount point; ScanWreWim and
        /// IsValidPartition both resolve it against a mount folder.
        /// </summary>
        public static readonly string WreWimRelPath = System.IO.Path.Combine("recovery", "windowsre", "winre.wim");

        public static readonly string WreWimReadyFullPath = System.IO.Path.Combine(DorviNor.MainOSContents.ExcaliburDataFolder, "tempwim\\winre_ready.wim");

        public static readonly string WreWimTempFullPath = System.IO.Path.Combine(DorviNor.MainOSContents.ExcaliburDataFolder, "tempwim\\winre_temp.wim");

        /// <summary>
        /// The date suffix is computed once, when the type is initialized. A process that runs past
        /// midnight keeps using the same folder name.
        /// </summary>
        public static readonly string WreWimMP = System.IO.Path.Combine(
                                                        DorviNor.MainOSContents.ExcaliburDataFolder,
                                                        String.Format("plugin\\WreWim-{0}", DateTime.Now.ToString("yyyyMMdd")));

        /// <summary>
        /// Default folder key for the WRE scan list; paths here are relative to the mounted image
        /// root.
        /// </summary>
        public static readonly string RecToolsRelPath = Path.Combine("sources", "recovery", "Tools");

        //SOS WIM related vars:
        public static readonly string SosMP = System.IO.Path.Combine(DorviNor.MainOSContents.ExcaliburDataFolder, "plugin\\dellsupport");

        /// <summary>
        /// Location of the image relative to the SOS partition's mount point.
        /// </summary>
        public static readonly string SosWimRelPath = Path.Combine("sources", "sos.wim");

        public static readonly string SosWimReadyFullPath = System.IO.Path.Combine(DorviNor.MainOSContents.ExcaliburDataFolder, "tempwim\\sos_ready.wim");

        public static readonly string SosWimTempFullPath = System.IO.Path.Combine(DorviNor.MainOSContents.ExcaliburDataFolder, "tempwim\\sos_temp.wim");

        public static readonly string SosWimMP = System.IO.Path.Combine(
                                                       DorviNor.MainOSContents.ExcaliburDataFolder,
                                                       String.Format("plugin\\SosWim-{0}", DateTime.Now.ToString("yyyyMMdd")));

        /// <summary>
        /// IsValidPartition uses its own mount points, so a check never mounts onto a folder used
        /// by a scan.
        /// </summary>
        public static readonly string valid_check_mp_sos = System.IO.Path.Combine(DorviNor.MainOSContents.ExcaliburDataFolder, "plugin\\vc-sos");
        public static readonly string valid_check_mp_winre = System.IO.Path.Combine(DorviNor.MainOSContents.ExcaliburDataFolder, "plugin\\vc-winre");
        /// <summary>
        /// Files that must exist on a mounted partition for IsValidPartition to accept it.
        /// </summary>
        public static readonly List<string> key_files_sos = new List<string>{SosWimRelPath};
        public static readonly List<string> key_files_winre = new List<string>{WreWimRelPath};

        /// <summary>
        /// Each value is a key in _compIDPartLables, which maps it to a partition label. Only SOS
        /// and WRE are handled by TryMountPartition and TryUnmountPartition.
        /// </summary>
        public enum CompID
        {
            ESP = 0,
            SOS = 1,
            WRE = 2,
            SOSWIM = 3,
            WREWIM = 4,
        };

        /// <summary>
        /// If the partition mount fails, this returns without loading lists or scanning. The
        /// unmount result is only logged.
        /// </summary>
        public static void ScanWreWim()
        {
            utilities.Utils.Log.Info(string.Format("ScanWinreWim()"));

            CompID cmp = CompID.WRE;
            string winrete_mp = WreMP;
            if (!TryMountPartition(cmp, winrete_mp))
            {
                utilities.Utils.Log.Info(string.Format("Mount partition {0} failed", cmp));
                return;
            }

            //get WimScanner configfile:
            GetWimScanFile();

            // The partition mount point is where the image file is looked up, and WreWimMP is
            // where the image itself is mounted.
            ScanWim(CompID.WREWIM, WreMP, WreWimRelPath, WreWimMP, WrewimFiles);

            bool unmRet = TryUnmountPartition(cmp, winrete_mp);
            utilities.Utils.Log.Info(string.Format("Unmount {0}: ret={1}", cmp, unmRet));
        }

        /// <summary>
        /// Same sequence as ScanWreWim, using the SOS partition, image path, mount point and list.
        /// </summary>
        public static void ScanSosWim()
        {
            utilities.Utils.Log.Info(string.Format("ScanSosWim()"));

            CompID partitionID = CompID.SOS;
            string dellsupport_mp = SosMP;
            if (!TryMountPartition(partitionID, dellsupport_mp))
            {
                utilities.Utils.Log.Info(string.Format("Mount partition {0} failed", partitionID));
                return;
            }

            //get WimScanner configfile:
            GetWimScanFile();

            ScanWim(CompID.SOSWIM, SosMP, SosWimRelPath, SosWimMP, SoswimFiles);
            bool unmRet = TryUnmountPartition(partitionID, dellsupport_mp);
            utilities.Utils.Log.Info(string.Format("Unmount {0}: ret={1}", partitionID, unmRet));
        }

        /// <summary>
        /// Joins partMP and wimRelPath to find the image, mounts it on wimMP, and writes the
        /// manifest for comp from the paths in ScanFiles. It then unmounts the image and removes
        /// the mount folder. It returns early if the image file is missing, the mount fails, or the
        /// mount folder is absent afterwards.
        /// </summary>
        public static void ScanWim(CompID comp, string partMP, string wimRelPath, string wimMP, Dictionary<string, List<string>> ScanFiles)
        {
            utilities.Utils.Log.Info(string.Format("ScanWim(): comp={0}, partMP={1}, wimRelPath={2}, wimMP={3}", comp, partMP, wimRelPath, wimMP));
            // make sure the wim is valid if not mounted just return. 
            string wimPath = Path.Combine(partMP, wimRelPath);
            utilities.Utils.Log.Info(string.Format("wimPath={0}", wimPath));
            if (!File.Exists(wimPath))
            {
                utilities.Utils.Log.Info(string.Format("Path not exist: {0}", wimPath));
                return;
            }

            // if winre.wim is already somewhere unmount it and delete the mount point folder
            if (Directory.Exists(wimMP))
            {
                utilities.Utils.Log.Info(string.Format("{0} already exist, try unmount", wimMP));
                // A leftover mount folder from an earlier run is unmounted first, so the new mount
                // goes onto that path. A failure is logged and the mount below is still attempted.
                if (!DismUtils.Instance.UnmountImage(wimMP, false))
                    utilities.Utils.Log.Error(string.Format("Failed to unmount WIM"));
            }

            if (!DismUtils.Instance.MountImage(wimPath, wimMP, true, 1))
            {
                utilities.Utils.Log.Error(string.Format("Failed to mount wim:{0}", wimPath));
                // On a failed mount, the folder and anything in it are removed recursively, so a
                // later run starts clean.
                if (Directory.Exists(wimMP)) Directory.Delete(wimMP, true);
                return;
            }

            if (!Directory.Exists(wimMP))
            {
                utilities.Utils.Log.Error(string.Format("{0} not exist, scanning aborted", wimMP));
                return;
            }

            // An exception from manifest generation is logged and swallowed, so the unmount and
            // cleanup below still run.
            try
            {
                utilities.Utils.Log.Info(string.Format("Start {0} scanning @ {1}", comp, wimMP));
                generate_manifest(comp, wimMP, ScanFiles);
            }
            catch (Exception e)
            {
                utilities.Utils.Log.Error(string.Format("Exception on generating WIM manifest:{0}", e.Message));
            }

            // The unmount discards changes. The non-recursive delete below fails if the folder is
            // not empty, for example after a failed unmount; that is logged.
            if (Directory.Exists(wimMP))
                if (!utilities.DismUtils.Instance.UnmountImage(wimMP, false))
                    utilities.Utils.Log.Error(string.Format("Failed to unmount WIM"));

            //delete mount point
            try
            {
                if (Directory.Exists(wimMP)) Directory.Delete(wimMP);
            }
            catch (Exception e)
            {
                utilities.Utils.Log.Error(string.Format("Failed to delete mount point {0}: {1}", wimMP, e.Message));
            }
        }

        /// <summary>
        /// Returns false only when the manifest exists, is at most 10,000,000 bytes, and is younger
        /// than ExpireSpan. A missing, oversized or old file, or an exception, leaves the result
        /// true. For example, a file written three days ago gives a difference of 3 days, which is
        /// under 7, so the result is false.
        /// </summary>
        public static bool isManifestExpired(CompID comp)
        {
            utilities.Utils.Log.Debug(string.Format("isCheckExpired(): {0}", comp));
            utilities.Utils.Log.FatalIf(_compIDPartLables.ContainsKey(comp)
                , "isManifestExpired() Coding miss! Invalid CompID:" + comp);
            // This lookup sits outside the try, so a comp with no label throws to the caller
            // rather than returning true.
            String manPath = DorviNor.MainOSContents.GetPartLocalManPath(_compIDPartLables[comp]);

            bool expired = true;
            long fileLen = 0;
            try
            {
                // a missing manifest counts as expired
                if (!File.Exists(manPath))
                {
                    utilities.Utils.Log.Info("isManifestExpired file doesn't exist. Path:" + manPath);
                }
                else
                {
                    FileInfo fi = new FileInfo(manPath);
                    fileLen = fi.Length;

                    // if the manifest file size is abnormal(maybe corrupted), remove it.
                    const long MAX_MANFILE_SIZE = 10000000L;//10M
                    // For example, a 10,000,001-byte file is deleted here and expired stays true,
                    // so the manifest is regenerated.
                    if (MAX_MANFILE_SIZE < fileLen)
                    {
                        utilities.Utils.Log.Fatal("isManifestExpired Local manifest size is abnormal, might be corrupted! File:"
                            + manPath + ", length:" + fileLen);
                        try
                        {
                            fi.Delete();
                            utilities.Utils.Log.Info("isManifestExpired Corrupted local manifest was removed. File:"
                            + manPath + ", length:" + fileLen);
                        }
                        catch (Exception ex)
                        {
                            utilities.Utils.Log.Error("isManifestExpired Failed to remove corrupted local manifest! File:" + manPath + ", length:" + fileLen + ", Exception:" + ex);
                        }
                    }
                    else
                    {
                        utilities.Utils.Log.Debug("isManifestExpired local manifest's size is correct. Path:"
                            + manPath + ", length:" + fileLen);

                        DateTime currentTimeOnSystem = DateTime.Now;
                        // If the file is younger than the expire span, it is not expired
                        TimeSpan difference = (currentTimeOnSystem - fi.LastWriteTime);

                        if (difference < ExpireSpan)
                            expired = false;
                        else
                            utilities.Utils.Log.Info("isManifestExpired file is too old! Path:" + manPath + ", timeDiff:" + difference);
                    }
                }
            }
            catch (Exception e)
            {
                utilities.Utils.Log.Error(String.Format("isManifestExpired Exception on checking manifest expiration: {0}", e.Message));
            }
            utilities.Utils.Log.Debug("isManifestExpired exit. Path:" + manPath
                + ", expired:" + expired);
            return expired;
        }

        /// <summary>
        /// Any partitionID other than SOS is checked with the WRE mount point and key file. The
        /// result is false if the mount fails or any key file is missing. The unmount result is
        /// logged but does not change what is returned.
        /// </summary>
        public static bool IsValidPartition(CompID partitionID)
        {
            utilities.Utils.Log.Info("IsValidPartition partition:" + partitionID);
            string mp;
            List<string> key_files;
            if (partitionID == CompID.SOS)
            {
                mp = valid_check_mp_sos;
                key_files = key_files_sos;
            }
            else
            {
                mp = valid_check_mp_winre;
                key_files = key_files_winre;
            }

            bool success, unmRet = false;
            // TryMountPartition deletes any existing folder at mp before mounting.
            success = TryMountPartition(partitionID, mp);

            if (!success)
            {
                utilities.Utils.Log.Error(string.Format("IsValidPartition Mount partition {0} failed", partitionID));
            }
            else
            {
                //*** mount succeeded, check if it's really a valid WIM partition by looking for key file(s)
                utilities.Utils.Log.Debug(string.Format("IsValidPartition mount partition {0} succeeded. MountPoint:{1}", partitionID, mp));

                string keyFile;
                foreach (string kf in key_files)
                {
                    keyFile = Path.Combine(mp, kf);
                    if (!File.Exists(keyFile))
                    {
                        utilities.Utils.Log.Error(string.Format("IsValidPartition Key file {0} wasn't found for partition {1} !", keyFile, partitionID));
                        success = false;
                        // One missing key file is enough to reject the partition, so the rest are
                        // not checked.
                        break;
                    }
                }
                
                // Unmount is only attempted on the branch where the mount succeeded.
                unmRet = TryUnmountPartition(partitionID, mp);
            }

            utilities.Utils.Log.Info(string.Format("IsValidPartition return PartID:{0}, success:{1}, unmountRet:{2}"
                    , partitionID, success, unmRet));
            return success;
        }

        /// <summary>
        /// generates manifest from the contents in the MP
        /// </summary>
        public static void generate_manifest(CompID comp, string strMountPoint, Dictionary<string, List<string>> files, string filePath = null)
        {
            utilities.Utils.Log.Info(string.Format("generate_manifest(): {0} @ {1}", comp, strMountPoint));

            utilities.Utils.Log.FatalIf(_compIDPartLables.ContainsKey(comp)
                , "generate_manifest() Coding miss! Invalid CompID:" + comp);
            // A non-blank filePath overrides the default manifest location for comp; a null or
            // whitespace value keeps the default.
            string local_man_path = DorviNor.MainOSContents.GetPartLocalManPath(_compIDPartLables[comp]);
            if (!string.IsNullOrWhiteSpace(filePath))
            {
                local_man_path = filePath;
            }
            ManifestDumper man_dumper = new ManifestDumper();

            // The dump still runs when the mount point is absent, so a manifest file is written
            // without nodes gathered from the mount point.
            if( Directory.Exists(strMountPoint))
                man_dumper.gen_filenode_by_Files(strMountPoint, files);

            man_dumper.dump(local_man_path);
        }

        /********* mounting ********/

        public static bool TryMountPartition(CompID part, String path)
        {
            // Returns true only when the mount helper for SOS or WRE returns without throwing.
            // Other CompIDs, and any exception, give false.
            utilities.Utils.Log.Info(string.Format("Try to mount {0} @ {1}", part, path));
            bool ret = false;
            try
            {
                // The existing folder is removed recursively, so the mount always starts on a
                // fresh path.
                if (Directory.Exists(path)) Directory.Delete(path, true);
                switch (part)
                {
                    case CompID.SOS:
                        PartitionHelper.mount_dellsupport(path, null, true);
                        ret = true;
                        break;
                    case CompID.WRE:
                        PartitionHelper.mount_wre(path);
                        ret = true;
                        break;
                }

            } catch (Exception e) {
                utilities.Utils.Log.Error(string.Format("Exception on mounting {0}: {1}", part, e.Message));
            }

            return ret;
        }

        // All-in-one high-level unmount function
        public static bool TryUnmountPartition(CompID part, String path)
        {
            // A missing path counts as already unmounted and returns true. Otherwise the result
            // follows the same rules as TryMountPartition.
            utilities.Utils.Log.Info(string.Format("Try to unmount {0} @ {1}", part, path));
            bool ret = false;
            try
            {
                if (!Directory.Exists(path)) return true; //lets ret true if path doesn't exist
                switch (part)
                {
                    case CompID.SOS:
                        PartitionHelper.umount_dellsupport(path);
                        ret = true;
                        break;
                    case CompID.WRE:
                        PartitionHelper.umount_wre(path);
                        ret = true;
                        break;
                }
            }
            catch (Exception e)
            {
                utilities.Utils.Log.Error(string.Format("Exception on unmounting {0}: {1}", part, e.Message));
            }

            return ret;
        }

        /// <summary>
        /// Adds each non-driver-inject entry's destination to fixedFiles: the folder becomes the
        /// key and the file name the value. For example, dest "\sources\a.txt" gives folder
        /// "sources" after the leading separator is stripped, and file "a.txt". If a key "Sources"
        /// holds ["b"], it becomes ["b", "a.txt"]. A ["*"] list stays as it is, and an unknown
        /// folder gets a new key.
        /// </summary>
        public static void ExtendScanFiles(Dictionary<string, List<string>> fixedFiles, InstallEntry[] install_entries)
        {
            if (install_entries != null && install_entries.Length > 0)
            {
                foreach (InstallEntry install_entry in install_entries)
                {
                    if (install_entry.DriverInject == false)
                    {
                        string dest = Path.GetDirectoryName(install_entry.dest);
                        if(dest.StartsWith(Path.DirectorySeparatorChar.ToString()))//Ignore first slash char
                        {
                            dest = dest.Substring(1);
                        }
                        string fileName = Path.GetFileName(install_entry.dest);

                        // Keys are searched by scanning them, so folder matching ignores case
                        // whatever comparer the dictionary uses.
                        if (fixedFiles.Keys.Count(x => String.Equals(dest, x, StringComparison.CurrentCultureIgnoreCase)) > 0)
                        {
                            string key = fixedFiles.Keys.First(x => String.Equals(dest, x, StringComparison.CurrentCultureIgnoreCase));
                            // Skips a name that is already listed, ignoring case, and skips lists
                            // whose only entry is "*".
                            if (fixedFiles[key].Count(x => String.Equals(fileName, x, StringComparison.CurrentCultureIgnoreCase)) <= 0
                                && !(fixedFiles[key].Count == 1 && fixedFiles[key].First().Equals("*")))
                            {
                                fixedFiles[key].Add(fileName);
                            }
                        }
                        else
                        {
                            // The new key keeps the casing of the entry's own folder.
                            fixedFiles.Add(dest, new List<string> { fileName });
                        }
                    }
                }
            }
        }
    }
}
