/*
 * Copies the Windows and SOS backend manifests from a download folder, or from its "previous"
 * subfolder, into a ManifestCopy subfolder under fixed file names, and then works only from those
 * copies. Build has to run first for the other methods to find anything. CalManifestHashString
 * hashes the two copies into the static HashString. Parse loads each partition's copy, returns the
 * backend file list per partition and fills the static VerBuildName from the first manifest that
 * yields a version. Both statics are shared process-wide, and VerBuildName is only written while
 * empty, so a later Parse keeps the earlier value unless something else clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;

using utilities;

namespace xmlhelper
{
    public class BackendManifestsCopy
    {
        public static string VerBuildName = string.Empty;
        /// <summary>
        /// Result of CalManifestHashString: the Windows copy's SHA-256 string, followed by ":" and
        /// the SOS copy's string when that one is not empty.
        /// </summary>
        public static string HashString = string.Empty;
        /// <summary>
        /// Subfolder of the download base that Build writes into and that CalManifestHashString and
        /// Parse read from; the three must agree on it and on the two file names below.
        /// </summary>
        private const string ManifestCopyBaseSubFolder = "ManifestCopy";
        private const string DestWindowsFileName = "manifest_windows_backend.xml";
        private const string DestSOSFileName = "manifest_sos_backend.xml";
        /// <summary>
        /// Returns true when each source manifest was either copied or absent; a missing source
        /// only logs a warning. A failed Windows copy returns false without trying the SOS copy.
        /// </summary>
        public static bool Build(string downloadBaseFullPath, bool isPrevious = false)
        {
            // With isPrevious the sources come from the "previous" subfolder, but the destination
            // below is still built from downloadBaseFullPath, so both modes target the same
            // ManifestCopy folder.
            string ManifestFullPath = isPrevious ? Path.Combine(downloadBaseFullPath, "previous") : downloadBaseFullPath;
             //win
            string SourceWindowsFileFullPath = Backend.ManifestConfig.GetLocalManifestName(Backend.ManifestType.Windows, ManifestFullPath);
            string SourceSOSFileFullPath = Backend.ManifestConfig.GetLocalManifestName(Backend.ManifestType.SOS, ManifestFullPath);
            string DestFileBaseFullPath = Utils.UnifyFileFullName(downloadBaseFullPath + "\\" + ManifestCopyBaseSubFolder);
            // CreateDirectory does nothing when the folder already exists, so repeated builds
            // reuse it.
            Directory.CreateDirectory(DestFileBaseFullPath);
            string DestWindowsFileFullPath = Utils.UnifyFileFullName(DestFileBaseFullPath + "\\" + DestWindowsFileName);
            //sos
            string DestSOSFileFullPath = Utils.UnifyFileFullName(DestFileBaseFullPath + "\\" + DestSOSFileName);

            bool isSuccessful;
            if (!File.Exists(SourceWindowsFileFullPath))
            {
                Utils.Log.Warning("Original windows manifest doesn't exist. file:" + SourceWindowsFileFullPath);
                // An absent Windows manifest counts as success so that the SOS copy below still
                // runs.
                isSuccessful = true;
            }
            else
            {
                isSuccessful = FileUtils.CopyFile(SourceWindowsFileFullPath, DestWindowsFileFullPath);
            }

            if (isSuccessful)
            {
                if (!File.Exists(SourceSOSFileFullPath))
                {
                    Utils.Log.Warning("Original SOS manifest doesn't exist. file:" + SourceSOSFileFullPath);
                    // As with Windows, an absent SOS manifest leaves the result true.
                    isSuccessful = true;
                }
                else
                {
                    isSuccessful = FileUtils.CopyFile(SourceSOSFileFullPath, DestSOSFileFullPath);
                }
            }
            Utils.Log.Info("BackendManifestsCopy.Build isSuccessful:" + isSuccessful.ToString());
            return isSuccessful;
        }

        /// <summary>
        /// Joins the SHA-256 strings of both files as "win:sos"; e.g. hashes "ab12" and "cd34" give
        /// "ab12:cd34". When the SOS hash comes back null or empty only the Windows hash is
        /// returned, with no separator, and an empty Windows hash with SOS hash "cd34" gives
        /// ":cd34".
        /// </summary>
        public static string GenCombinedFilesHash(string winFile, string sosFile)
        {
            string HashStr = string.Empty;
            //win
            HashStr = Utils.GenSHA256HashStringFromFile(winFile);
            //sos
            string sosHashStr = Utils.GenSHA256HashStringFromFile(sosFile);
            if (!string.IsNullOrEmpty(sosHashStr))
            {
                HashStr = HashStr + ":" + sosHashStr;
            }
            
            return HashStr;
        }

        /// <summary>
        /// Clears HashString first, then recomputes it from the two files that Build placed in
        /// ManifestCopy under the given base path.
        /// </summary>
        public static void CalManifestHashString(string manifestPath)
        {
            HashString = string.Empty;
            string DestFileBaseFullPath = Utils.UnifyFileFullName(manifestPath + "\\" + ManifestCopyBaseSubFolder);
            string DestWindowsFileFullPath = Path.Combine(DestFileBaseFullPath, DestWindowsFileName);
            string DestSOSFileFullPath = Path.Combine(DestFileBaseFullPath, DestSOSFileName);

            HashString = GenCombinedFilesHash(DestWindowsFileFullPath, DestSOSFileFullPath);
        }

        /// <summary>
        /// Fills partitionFiles with the non-empty file lists of each configured partition, read
        /// from the copy that matches the partition's manifest type. The result is that of the last
        /// partition handled: a missing copy or an empty file list still counts as success, while a
        /// load, root-node or sub-file parse failure stops the loop with false and leaves entries
        /// already added in partitionFiles.
        /// </summary>
        public static bool Parse(string downloadBaseFullPath, out Dictionary<PartitionType, List<BackendFileInfo>> partitionFiles)
        {
            partitionFiles = new Dictionary<PartitionType, List<BackendFileInfo>>();
            string ManifestFullPath = Utils.UnifyFileFullName(downloadBaseFullPath + "\\" + ManifestCopyBaseSubFolder);
            bool isSuccessful;
            try
            {
                // Starts false, so an empty Backend.Partitions returns false.
                isSuccessful = false;
                foreach (Backend.PartitionConfig pc in Backend.Partitions)
                {
                    isSuccessful = false;
                    Backend.ManifestConfig mConfig = pc.GetManifestConfig();
                    // Every manifest type other than Windows maps to the SOS copy.
                    string DestFileBaseFullPath = (Backend.ManifestType.Windows == mConfig.Type)?DestWindowsFileName:DestSOSFileName;
                    string destManifestFullPath = Utils.UnifyFileFullName(ManifestFullPath + "\\" + DestFileBaseFullPath);
                    // A partition whose copy was never made is skipped as a success, matching
                    // Build's handling of absent sources.
                    if (!File.Exists(destManifestFullPath))
                    {
                        Utils.Log.Warning("destManifestFullPath " + destManifestFullPath + " doesn't exist.");
                        isSuccessful = true;
                        continue;
                    }
                    // Null means the signed manifest could not be loaded into a content node;
                    // break ends the loop with isSuccessful still false.
                    XmlNode rootNodes = UpdateChecker.GetSignedManifestContentNode(destManifestFullPath);
                    if (rootNodes == null)
                    {
                        Utils.Log.Fatal("Loading manifest failed: " + destManifestFullPath);
                        break;
                    }

                    XmlNode RootNode = Utils.SelectSingleNode(rootNodes, mConfig.XmlRootNodeTag);
                    if (RootNode == null)
                    {
                        Utils.Log.Fatal("rootNodes illegal. rootTag:" + mConfig.XmlRootNodeTag +  ", Manifest: " + destManifestFullPath);
                        break;
                    }

                    List<BackendFileInfo> backendFiles;
                    List<DeleteNodeInfo> deleteNodes;
                    List<RegistryChangeInfo> registryChanges;
                    isSuccessful = pc.ParseAllSubFiles(RootNode, out backendFiles, out deleteNodes, out registryChanges);
                    if (!isSuccessful)
                    {
                        Utils.Log.Fatal("Parse partition files failed. Partition" + pc.Type + ", manifest:" + destManifestFullPath);
                        break;
                    }

                    // Null or empty lists are not added, so a caller finds no key for such a
                    // partition rather than an empty list.
                    if (backendFiles != null && 0 < backendFiles.Count)
                    {
                        // Dictionary.Add throws when two partitions share a Type; the catch below
                        // turns that into a false result.
                        partitionFiles.Add(pc.Type, backendFiles);
                    }
                    else
                    {
                        Utils.Log.Warning("BackendManifestsCopy.Parse no updated file for partition " + pc.Type + ", manifest:" + destManifestFullPath);
                    }
                    isSuccessful = true;

                    // Partitions are tried in Backend.Partitions order, and only the first whose
                    // root yields a version sets VerBuildName.
                    if (string.IsNullOrEmpty(VerBuildName))
                    {
                        Version ver = null;
                        Backend.SOSVerConfig.Parse(RootNode, out ver);
                        if (ver != null)
                        {
                            VerBuildName = ver.ToString();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including one from the Add above or from the partition helpers,
                // ends parsing with false.
                Utils.Log.Error("BackendManifestsCopy.Parse Exception:" + e);
                isSuccessful = false;
            }
            Utils.Log.Info("BackendManifestsCopy.Parse isSuccessful:" + isSuccessful.ToString());
            return isSuccessful;
        }
    }
}
