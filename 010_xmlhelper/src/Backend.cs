/*
 * Maps manifest types and partition types to the XML tags, attribute filters, URL paths and local
 * file names used to find and parse backend update manifests. ManifestConfig builds download URLs
 * from one static base URL that all manifest types share. SetBackendRelPath can point that base at
 * a versioned release folder, and ClearbackendRelPath resets it. PlatformID must be set before the
 * SOS manifest name is requested. PartitionConfig pairs each partition with a ManifestConfig and
 * extracts its file, delete and registry-change entries from a manifest node. Small parser classes
 * read single values (the required plugin version, the SOS app version and the release date) from
 * a manifest root node, and convertPart translates between partition labels and PartitionType.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using static xmlhelper.Common;
using DorviNor;
using utilities;
using System.Text;

namespace xmlhelper
{
    /// <summary>
    /// Temporary solution, will refactory the code in the future.
    /// </summary>
    public class Backend
    {
        /// <summary>
        /// Public default duration estimates, in seconds, for the SOS copy and local scan steps;
        /// the SOSWIM and WINREWIM copy estimates follow.
        /// </summary>
        public const int DEFAULT_SOS_Copy_EstimatedSeconds = 30;
        public const int DEFAULT_SOS_LocalScan_EstimatedSeconds = 8;        

        public const int DEFAULT_SOSWIM_Copy_EstimatedSeconds = 37;
        
        public const int DEFAULT_WINREWIM_Copy_EstimatedSeconds = 32;

        /// <summary>
        /// ManifestConfig defined in Backend.xml
        /// </summary>
        public class ManifestConfig
        {
            private const string FormalBackendBase = "https://updates.example/non_du/supportassist/saremediation/releases";

            private const string DefRelPath = "latest";

            /// <summary>
            /// The default base is the formal release root plus the "latest" folder;
            /// UpdateRelBaseUrl later swaps that last folder for a version.
            /// </summary>
            private const string FormalBackendBaseURL = FormalBackendBase + "/" + DefRelPath;

            /// <summary>
            /// Shared by every ManifestConfig instance, so redirecting it changes the URLs of all
            /// manifest types at once. It carries no single trailing separator because the setter
            /// strips one.
            /// </summary>
            private static string _backendBaseURL;

            /// <summary>
            /// Must be set through PlatformID before any SOS manifest name is built, because that
            /// name embeds it.
            /// </summary>
            private static string _platformID;

            private readonly ManifestType _type;

            private readonly string _xmlRootNodeTag;

            /// <summary>
            /// Path segment placed after the base URL, and after the previous folder when one is
            /// requested, e.g. "/sos".
            /// </summary>
            private readonly string _backendURLComponentPath;

            /// <summary>
            /// Relative to the download root passed to GetLocalManifestName, written with Windows
            /// separators.
            /// </summary>
            private readonly string _localManifestRelativeName;

            private const string StrVersionSuffix = "_staged_build";

            public ManifestType Type { get { return _type; } }

            public string XmlRootNodeTag { get { return _xmlRootNodeTag; } }

            public string BackendURLComponentPath { get { return _backendURLComponentPath; } }
            
            /// <summary>
            /// Runs before the first use of any static member. BackendBaseURL therefore starts from
            /// the value that UpdaterUtils.BackendURLInRegistry returns for the formal latest URL,
            /// and assigning through the property applies the trailing-separator trim.
            /// </summary>
            static ManifestConfig()
            {
                BackendBaseURL = UpdaterUtils.BackendURLInRegistry(FormalBackendBaseURL);
                Utils.Log.Info("ManifestConfig BackendBaseURL:" + BackendBaseURL);
            }

            public ManifestConfig(ManifestType type,
                                  string xmlRootNodeTag,
                                  string backendURLComponentPath,
                                  string localManifestRelativeName)
            {
                _type = type;
                _xmlRootNodeTag = xmlRootNodeTag;
                _backendURLComponentPath = backendURLComponentPath;
                _localManifestRelativeName = localManifestRelativeName;
            }

            /// <summary>
            /// Get the ManifestConfig for the manifest type
            /// </summary>
            public static ManifestConfig GetManifestConfig(ManifestType type)
            {
                // Linear search of Manifests; returns null for a type that has no entry, such as
                // PlatformInfo.
                return Manifests.Find(m => m._type == type);
            }

            /// <summary>
            /// Get current support assist version from manifest_PlatformId.xml file
            /// </summary>
            /// <param name="manifestFilePath">the manifest_PlatformId.xml file path</param>
            /// <returns></returns>
            public static Version GetBackendSOSVersion(string manifestFilePath)
            {
                Version curVersion = null;
                // The root is the "sos" element of the signed SOS manifest; when it is null, null
                // is returned without parsing.
                XmlNode rootNode = getManifestConfigRootNode(manifestFilePath);
                if (rootNode != null)
                {
                    if (SOSVerConfig.Parse(rootNode, out curVersion))
                    {
                        return curVersion;
                    }
                }
                // Reached when there is no root, or when the app_version node is absent, empty or
                // not a valid version.
                return null;
            }

            /// <summary>
            /// Same lookup as GetBackendSOSVersion, but reads the date node. It returns null rather
            /// than DateTime.MinValue when the date cannot be read, so callers can tell a missing
            /// date from a real one.
            /// </summary>
            public static DateTime? GetBackendSOSReleaseDate(string manifestFilePath)
            {
                DateTime releaseDate = DateTime.MinValue;
                XmlNode rootNode = getManifestConfigRootNode(manifestFilePath);
                if (rootNode != null)
                {
                    if (ReleaseDateConfig.Parse(rootNode, out releaseDate))
                    {
                        return releaseDate;
                    }
                }
                return null;
            }

            /// <summary>
            /// Get the rool node of manifest_pid.xml file
            /// </summary>
            /// <returns>the XmlNode</returns>
            private static XmlNode getManifestConfigRootNode(string manifestFilePath)
            {
                XmlNode rootNode = null;

                // Always uses the SOS config, so the root tag looked up is "sos" whichever
                // manifest file is passed; a missing file skips loading and yields null.
                ManifestConfig mfConfig = GetManifestConfig(ManifestType.SOS);
                if ((mfConfig != null)
                     && File.Exists(manifestFilePath))
                {
                    // Content is obtained through UpdateChecker.GetSignedManifestContentNode; a
                    // null result is logged with the manifest path.
                    XmlNode documentNode = UpdateChecker.GetSignedManifestContentNode(manifestFilePath);
                    if (documentNode == null)
                    {
                        Utils.Log.Error("getManifestConfigRootNode load manifest failed: " + manifestFilePath);
                    }

                    // Selects the configured root tag under the loaded content; a null result is
                    // logged with both the tag and the path.
                    rootNode = Utils.SelectSingleNode(documentNode, mfConfig.XmlRootNodeTag);   //Reach to ReleaseConfig node
                    if (rootNode == null)
                    {
                        Utils.Log.Error("getManifestConfigRootNode get illegal rootNodes. rootTag:" + mfConfig.XmlRootNodeTag +
                                        ", Manifest: " + manifestFilePath);
                    }
                }
                return rootNode;
            }

            /// <summary>
            /// update _relPath for backend
            /// </summary>
            /// <param name="verpath"></param>
            public static void SetBackendRelPath(string verpath)
            {
                // A non-empty version redirects the shared base URL; null or empty resets it to
                // the default.
                if (!string.IsNullOrEmpty(verpath))
                {
                    // When the backend type is "devlocal", a non-empty version leaves the base URL
                    // untouched.
                    if (!(UpdaterUtils.getBackendType().Equals("devlocal")))
                    {
                        //publish rel branch
                        if (UpdateRelBaseUrl(verpath))
                        {
                            // The new base is recorded through
                            // UpdaterUtils.SetBackendReleasePath(true, ...) only after a
                            // successful rewrite.
                            UpdaterUtils.SetBackendReleasePath(true, BackendBaseURL);
                        }
                    }
                }
                else
                {
                    ClearbackendRelPath();
                }
            }


            /// <summary>
            /// Update the _backendBaseURL
            /// </summary>
            /// <param name="version"></param>
            /// <returns></returns>
            private static bool UpdateRelBaseUrl(string version)
            {
                // BackendBaseURL can't be https://updates.example/xyz/release/latest
                // BackendBaseURL must be https://updates.example/xyz/release in this case

                bool ret = false;

                // Trailing slashes are trimmed so that the last component is a folder name, not an
                // empty segment.
                string tmpUrl = BackendBaseURL.TrimEnd('/');

                // Position of the scheme separator. It must be past index 0, so a value with no
                // scheme, or one that begins with "//", is left unchanged and false is returned.
                int httpStart = tmpUrl.IndexOf("//");

                if ( 0 < httpStart )
                {
                    // remove last component
                    if (0 < tmpUrl.Substring(httpStart+2).TrimStart('/').LastIndexOf('/'))
                    {
                        // Reached only if the part after "//" still contains a '/' beyond its
                        // first character, meaning a host plus at least one folder. Example: a
                        // base ending ".../releases/latest" with version "1.2" keeps
                        // ".../releases/" and becomes ".../releases/1.2". A second call with "1.3"
                        // replaces "1.2" rather than appending to it, because the last component
                        // is always dropped.
                        var lastDirIndex = tmpUrl.LastIndexOf('/');

                        tmpUrl = tmpUrl.Remove(lastDirIndex + 1);

                        // When staging is enabled, the result ignores the current base and uses
                        // the fixed staging root plus the version.
                        if (UpdaterUtils.IsStageEnabled())
                        {
                            BackendBaseURL = "https://updates.example/non_du/supportassist/saremediation/staging/" + version;
                        }
                        else
                        {
                            BackendBaseURL = tmpUrl + version;
                        } 
                        ret = true;
                    }
                }
                // False when the URL has no scheme or no folder after the host; BackendBaseURL is
                // then unchanged.
                return ret;
            }

            /// <summary>
            /// clear _relPath for backend
            /// </summary>
            public static void ClearbackendRelPath()
            {                
                // Clears the recorded release path first, then rebuilds the base from the same
                // source the static constructor uses.
                UpdaterUtils.SetBackendReleasePath(false, null);
                BackendBaseURL = UpdaterUtils.BackendURLInRegistry(FormalBackendBaseURL); 
                Utils.Log.Info("Reset ManifestConfig BackendBaseURL:" + BackendBaseURL);
            }

            /// <summary>
            /// Generate the backend URL based on the relative path(URI)
            /// </summary>
            /// <param name="relativePath">the relative path(URI)</param>
            /// <param name="isPrevious">indicate it's previous</param>
            /// <returns>the full URL</returns>
            public string GenerateBackendURL(string relativePath, bool isPrevious = false)
            {
                string url = null;
                // A null or whitespace input is logged as fatal, and null is returned.
                if (string.IsNullOrWhiteSpace(relativePath) == true)
                {
                    Utils.Log.Fatal("ManifestConfig url is null or empty!");
                }
                else if(Utils.IsCompleteHttpURL(relativePath))
                {
                    // A complete http URL is returned as is, with no base, previous folder or
                    // component path added.
                    url = relativePath;
                }
                else
                {
                    // Built as base + optional "/previous" + component path + separator + relative
                    // path. Example: base ".../latest", SOS component "/sos", relative
                    // "manifest_X.xml" and isPrevious true give
                    // ".../latest/previous/sos/manifest_X.xml".
                    StringBuilder sbBackendURL = new StringBuilder(_backendBaseURL);
                    if (isPrevious)
                    {
                        sbBackendURL.Append(_PrePrefix);
                    }

                    //Add the component path
                    sbBackendURL.Append(_backendURLComponentPath);


                    // Need convert path to valid URI format, instead of Windows URI.
                    int lastIx = relativePath.IndexOf('?');
                    // Backslashes are converted to '/' only before the first '?', so a query
                    // string keeps its characters; e.g. "a\b.xml?p=c\d" becomes "a/b.xml?p=c\d".
                    if ( 0 <= lastIx )
                    {
                         StringBuilder sb = new StringBuilder(relativePath.Substring(0, lastIx).Replace('\\', '/'));
                         sb.Append( relativePath.Substring(lastIx, relativePath.Length - lastIx) );
                         relativePath = sb.ToString();                   
                    }
                    else
                    {
                        relativePath = relativePath.Replace('\\', '/');
                    }

                    // No separator is added when the relative path already starts with one or is a
                    // bare query, so "/x.xml" does not produce a doubled slash.
                    if (!relativePath.StartsWith(Utils.HTTP_URL_PATH_SEPARATOR) && !relativePath.StartsWith("?"))
                    {
                        sbBackendURL.Append(Utils.HTTP_URL_PATH_SEPARATOR);
                    }
                    //Add the relative path
                    sbBackendURL.Append(relativePath);

                    //Get the final url
                    url = sbBackendURL.ToString();
                }
                // For relative inputs this logs the converted relative path, not the caller's
                // original string.
                Utils.Log.TempLog("ManifestConfig GenerateBackendURL() relativePath:" + relativePath + ", type:" + _type +
                                  ", backendBaseURL:" + _backendBaseURL + ", res:" + url  );
                return url;
            }

            /// <summary>
            /// get the Backend manifest path and name
            /// </summary>
            /// <returns>path and name</returns>
            private string GetBackendManifestName(bool isPrevious = false)
            {
                string backendManifestName;
                // Maps the manifest type to its file name and builds the URL through
                // GenerateBackendURL; PlatformInfo has no case and yields an empty string.
                switch (_type)
                {
                    case ManifestType.SOS:
                        // Reads PlatformID, which must have been set before this call.
                        backendManifestName = GenerateBackendURL("manifest_" + PlatformID + ".xml", isPrevious); 
                        break;
                    case ManifestType.Windows:
                        // The name embeds the platform name returned by
                        // Excal.SystemInfo.GetPlatformName().
                        backendManifestName = GenerateBackendURL(string.Format("windows_manifest-{0}.xml", Excal.SystemInfo.GetPlatformName()), isPrevious);
                        Utils.Log.FatalIf(ManifestType.Windows == _type, null);  // need no book keeping any more 
                        break;
                    case ManifestType.CustomAction:
                        backendManifestName = GenerateBackendURL("custom_action.xml", isPrevious);
                        break;
                    default:
                        backendManifestName = string.Empty;
                        break;
                }
                Utils.Log.Info("ManifestConfig GetBackendManifestName:" + backendManifestName + ", type:" + _type);
                return backendManifestName;
            }

            /// <summary>
            /// get the Backend manifest path and name 
            /// </summary>
            /// <returns>path and name</returns>
            public static string GetBackendManifestName(ManifestType type, bool isPrevious = false)
            {
                // Precondition: type must have an entry in Manifests (SOS, Windows or
                // CustomAction), because the Find result is used without a null check.
                return Manifests.Find( m => m._type == type).GetBackendManifestName(isPrevious) ;
            }

            public static string GetLocalManifestName(ManifestType type, string downloadRootDir)
            {              
                string temp2;
                // The same precondition on type applies here, and downloadRootDir must not be null
                // because EndsWith is called on it.
                ManifestConfig Temp1 = Manifests.Find( m => m._type == type);
                // Adds a Windows separator only when it is missing; e.g. root "C:\dl" with SOS
                // gives "C:\dl\BackendManifests\manifest_sos.xml".
                if (downloadRootDir.EndsWith(Utils.PATH_SEPARATOR_WINDOWS_STRING))
                {
                    temp2 = downloadRootDir + Temp1._localManifestRelativeName;
                }
                else
                {
                    temp2 = downloadRootDir + Utils.PATH_SEPARATOR_WINDOWS_STRING + Temp1._localManifestRelativeName;
                }
                // The name is normalized by Utils.UnifyFileFullName, then passed to
                // Utils.CreateFileDirectory before the path is returned.
                temp2 = Utils.UnifyFileFullName(temp2);
                Utils.CreateFileDirectory(temp2);
                return temp2;
            }

            public static string BackendBaseURL
            {
                get
                {
                    Utils.Log.FatalIf(Utils.IsCompleteHttpURL(_backendBaseURL), null);
                    return _backendBaseURL;
                }
                set
                {
                    Utils.Log.FatalIf(Utils.IsCompleteHttpURL(value), null);
                    // Strips one trailing separator so that component paths, which start with '/',
                    // do not double it. For example, ".../latest/" is stored as ".../latest",
                    // while ".../latest//" keeps one slash.
                    if (value.EndsWith(Utils.HTTP_URL_PATH_SEPARATOR))
                    {
                        value = value.Substring(0, value.Length - 1);
                    }
                    _backendBaseURL = value;
                    Utils.Log.TempLog("ManifestConfig BackendBaseURL set _backendBaseURL:" + _backendBaseURL + ", value:" + value);
                }
            }  

            public static string PlatformID
            {
                get
                {
                    // Both accessors pass a not-blank check on the ID to Utils.Log.FatalIf.
                    Utils.Log.FatalIf(!string.IsNullOrWhiteSpace(_platformID), null);
                    return _platformID;
                }
                set
                {
                    Utils.Log.FatalIf(!string.IsNullOrWhiteSpace(value), null);
                    _platformID = value;
                }
            }
        }

        /// <summary>
        /// Convert the partition label to the partition type
        /// </summary>
        /// <param name="part"></param>
        /// <returns></returns>
        public static PartitionType convertPart(string part)
        {
            // A null or empty label maps to Unknown.
            if (string.IsNullOrEmpty(part))
            {
                return PartitionType.Unknown;
            }
            // The comparison is exact and case-sensitive. The label "MainOS" (the Windows
            // constant) maps to PartitionType.Windows, and no label maps to PartitionType.MainOS.
            if (part.Equals(TorritixSupportPart))
            {
                return PartitionType.TorritixSupport;
            }
            else if (part.Equals(SOSWimPart))
            {
                return PartitionType.SOSWIM;
            }
            else if (part.Equals(WINREPart))
            {
                return PartitionType.WINREWIM;
            }
            else if (part.Equals(Windows))
            {
                return PartitionType.Windows;
            }
            else if (part.Equals(ESPPart))
            {
                return PartitionType.ESP;
            }
            else
            {
                return PartitionType.Unknown;
            }
        }
        /// <summary>
        /// Reverse mapping. PartitionType.MainOS, Unknown and any other unlisted value return an
        /// empty string, so a round trip holds only for the five listed types.
        /// </summary>
        public static string convertPart(PartitionType type)
        {
            if (type == PartitionType.TorritixSupport)
            {
                return TorritixSupportPart;
            }
            else if (type == PartitionType.SOSWIM)
            {
                return SOSWimPart;
            }
            else if (type == PartitionType.WINREWIM)
            {
                return WINREPart;
            }
            else if (type == PartitionType.Windows)
            {
                return Windows;
            }
            else if (type == PartitionType.ESP)
            {
                return ESPPart;
            }
            else
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// The supported platform manifest file type.
        /// And also define the top-most node name in the manifest file.
        /// </summary>
        public enum ManifestType
        {
            /// <summary>
            /// Explicit values starting at 1; PlatformInfo (3) has no entry in Manifests.
            /// </summary>
            SOS = 1,
            Windows = 2,            
            PlatformInfo = 3,
            CustomAction = 4
        }

        /// <summary>
        /// One entry per manifest type, used for URL and local-name lookups. Windows and
        /// CustomAction share the "/windows" component path but differ in root tag and local file.
        /// </summary>
        public static readonly List<ManifestConfig> Manifests = new List<ManifestConfig>()
        {
            new ManifestConfig(ManifestType.SOS, 
                               "sos", 
                               "/sos", 
                               @"BackendManifests\manifest_sos.xml"),

            new ManifestConfig(ManifestType.Windows, 
                               "windows", 
                               "/windows", 
                               @"BackendManifests\manifest_windows.xml"),
            new ManifestConfig(ManifestType.CustomAction,
                                "action",
                                "/windows",
                                @"BackendManifests\custom_action.xml")       
        };

        /// <summary>
        /// Define the attribute and value for one partition, 
        /// The defination below should be same with the setting in manifest.xml file
        /// </summary>
        public class PartitionConfig
        {
            /// <summary>
            /// Resolved to a ManifestConfig on demand through ManifestConfig.GetManifestConfig.
            /// </summary>
            private ManifestType _manifestType;

            #region Public Properties
            /// <summary>
            /// The partition Part
            /// </summary>
            public PartitionType Type { get; private set; }
          
            /// <summary>
            /// The node tag name in xml file, to identify all the sub files for the partition
            /// </summary>
            public string XmlFileNodeTag { get; private set; }

            /// <summary>
            /// The attribute of file tag to identify the partition
            /// </summary>
            public string XmlAttributeName { get; private set; }

            /// <summary>
            /// The value of the attribute to identify the partition
            /// </summary>
            public string XmlAttributeValue { get; private set; }
            #endregion

            #region CONSTRUCTORS
            /// <summary>
            /// Use GetPartitionConfig() to get a defined configuration
            /// </summary>
            /// <param name="type"></param>
            /// <param name="manifestType"></param>
            /// <param name="xmlFileNodeTag"></param>
            /// <param name="xmlAttributeName"></param>
            /// <param name="xmlAttributeValue"></param>
            public PartitionConfig(PartitionType type,
                                   ManifestType manifestType,
                                   string xmlFileNodeTag, 
                                   string xmlAttributeName, 
                                   string xmlAttributeValue)
            {
                Type = type;
                _manifestType = manifestType;
                XmlFileNodeTag = xmlFileNodeTag;
                XmlAttributeName = xmlAttributeName;
                XmlAttributeValue = xmlAttributeValue;
            }
            #endregion

            #region public Function
            /// <summary>
            /// Get the PartitionConfig based on enumerated part Part
            /// </summary>
            public static PartitionConfig GetPartitionConfig(PartitionType type)
            {
                // Returns null for a type not listed in Partitions, e.g. Unknown.
                return Partitions.Find(p => p.Type == type);
            }

            public static ManifestConfig GetManifestConfig(PartitionType type)
            {
                // Requires a type listed in Partitions, because the found config is dereferenced
                // directly.
                return GetPartitionConfig(type).GetManifestConfig();
            }

            /// <summary>
            /// get the ManifestConfig of this partition
            /// </summary>
            /// <returns>a ManifestConfig object</returns>
            public ManifestConfig GetManifestConfig()
            {
                return ManifestConfig.GetManifestConfig(_manifestType);
            }        
 
            /// <summary>
            /// Parse all the files for current partition.
            /// partitionRootNode may belongs: MainOS or ESP or (TorritixSupport and SOS)
            /// </summary>
            /// <param name="partitionRootNode">the root node to parse</param>
            /// <param name="backendFiles">the file list in this partition</param>
            /// <param name="delLst">the deleted file list in this partition</param>
            /// <returns>true if find the rootNode</returns>
            public bool ParseAllSubFiles(XmlNode partitionRootNode, 
                                         out List<BackendFileInfo> backendFiles, 
                                         out List<DeleteNodeInfo> delLst,
                                         out List<RegistryChangeInfo> regChangeLst)
            {
                // Stays null unless at least one file node is found. For TorritixSupport and
                // SOSWIM it can end up as an empty list when every file is filtered out by
                // Container.
                backendFiles = null;

                List<FullFileInfo> allFiles;
                // Selects file nodes named XmlFileNodeTag under the given root, filtered by
                // XmlAttributeName and XmlAttributeValue; the Windows partition passes null for
                // both.
                bool ret = FileNodeConfig.Parse(partitionRootNode,
                                                XmlFileNodeTag,
                                                XmlAttributeName,
                                                XmlAttributeValue,
                                                out allFiles);
                Utils.Log.FatalIf(ret, "Common.FileNodeConfig.Parse failed in ParseAllSubFiles!");
                if (ret)
                {
                    if ((allFiles != null)
                         && (allFiles.Count > 0))
                    {
                        backendFiles = new List<BackendFileInfo>();
                        foreach (FullFileInfo fileInfo in allFiles)
                        {
                            // TorritixSupport and SOSWIM share the same partition attribute value,
                            // so files are split by Container: without one they go to
                            // TorritixSupport, with one, such as "/sources/sos.wim", to SOSWIM.
                            if(Type == PartitionType.TorritixSupport)
                            {
                                //For ESP, don't check/display the information for these container files 
                                if(string.IsNullOrEmpty(fileInfo.Container))
                                {
                                    var fileVal = new BackendFileInfo(fileInfo);
                                    backendFiles.Add(fileVal);
                                }
                            }
                            else if (Type == PartitionType.SOSWIM)
                            {     
                                if(!string.IsNullOrEmpty(fileInfo.Container))
                                {
                                    //container="/sources/sos.wim"
                                    var fileVal = new BackendFileInfo(fileInfo);
                                    backendFiles.Add(fileVal);
                                }
                            }
                            else
                            {
                                // Every other partition type keeps each file, whether or not it
                                // has a container.
                                var fileVal = new BackendFileInfo(fileInfo);
                                backendFiles.Add(fileVal);
                            }
                        }
                    }
                    else
                    {
                        Utils.Log.WarningIf(FileNodeConfig.IsNodeTagInstaller(XmlFileNodeTag),
                            "No file for this partition! XmlFileNodeTag:" + XmlFileNodeTag + ", XmlAttributeName:" + XmlAttributeName + ", XmlAttributeValue:" + XmlAttributeValue);
                    }
                }

                // Parse Deletenode which may descripe multi files
                //<Updates>
                //    <Update>
                //      <Install installPriority="9">XG750-install.exe</Install>
                //      <Deletenode>XG750/XG750.exe;XG750/XG750.pdb;XG750/data/...</Deletenode>
                //      <Registrychange>"XG750/XG750Reg.exe /AddRegistrySupport"</Registrychange>
                //      <Reboot flag="0"/>
                //      <Update_ID>XG750-install.exe</Update_ID>
                //    </Update>
                // </Updates>
                delLst = DeleteNodeConfig.Parse(partitionRootNode, XmlAttributeName, XmlAttributeValue);

                // Delete and registry-change entries are parsed with the same attribute filter
                // even when the file parse fails; only the return value reports that failure.
                regChangeLst = RegistryChangeConfig.Parse(partitionRootNode, XmlAttributeName, XmlAttributeValue);

                return ret;
            }
            #endregion
        }

        /// <summary>
        /// For define Required Version Node in Manifest
        ///         <!--This tag is very crucial when dup update shall not be installed on dup plugin with lesser version.
        ///             Leave the version number empty or null to indicate that there is no requirement for dup plugin version to get the update installed. 
        ///             Add "*"  to indicate that no requirement for dup plugin version because all priority 110 dups could be run on the lesser version.  -->
        ///            <ReqiredDUPVer MinVersion="" />
        /// </summary>
        public class ReqiredDUPVerConfig
        {
            public const string XmlNodeTag = @"ReqiredDUPVer";
            private const string XmlAttrTag = @"MinVersion";
            private const string support_all_dups_str = "*";
            /// <summary>
            /// A "*" or blank MinVersion maps to this lowest version, so any plugin version meets
            /// the minimum.
            /// </summary>
            private static readonly Version support_all_dups_ver = new Version("0.0.0.0");  //"0.0.0.0" means support all dups
            /// <summary>
            /// Required node tag name for Plugin(earlier version)
            /// </summary>
            /// <param name="parentNode">the parrent node to Parse</param>
            /// <param name="minVersion">Out the value, if empty then not define this tag for this Update node</param>
            /// <returns>false if the node is defined illegal</returns>
            public static bool Parse(XmlNode parentNode, out Version minVersion)
            {
                // ReqiredDUPVerConfig is to decide if dup update is compatible with plugin.
                // There's no need for unused node behavior: denpending "isMandatory" tag value.
                minVersion = null;
                // Stays true unless a present MinVersion is not a valid version. With no node at
                // all, minVersion stays null and the result is true.
                bool bRet = true;
                string strMinVer;
                string subNodeXpath = Utils.MakeupAllSubFilesXPathSearchCondition(parentNode, XmlNodeTag);
                XmlNodeList dupNodes = parentNode.SelectNodes(subNodeXpath);  //Select ALL matched subFileNodes

                Utils.Log.Info("ReqiredDUPVerConfig found nodes: " + (dupNodes == null ? "null" : dupNodes.Count.ToString()));
                if ((dupNodes != null) && (dupNodes.Count > 0))
                {
                    // When several nodes match, the count goes to FatalIf and only the first node
                    // is used.
                    Utils.Log.FatalIf((dupNodes.Count == 1), @"ReqiredDUPVerConfig more than 1 ReqiredDUPVerNodeTag was found! Count:" + dupNodes.Count);
                    Utils.Log.Info("ReqiredDUPVerConfig Node: " + dupNodes[0].OuterXml);
                    try
                    {
                        // If the attribute is absent, reading Value throws; the outer catch logs
                        // this and the method returns true with minVersion still null.
                        strMinVer = dupNodes[0].Attributes[XmlAttrTag].Value;
                        if(string.IsNullOrWhiteSpace(strMinVer))
                        {
                            // Empty minimum version by configuration means default: supporting all dups.
                            minVersion = support_all_dups_ver;
                        }
                        else
                        {
                            strMinVer = strMinVer.Trim();
                            if(support_all_dups_str.Equals(strMinVer))
                            {
                                minVersion = support_all_dups_ver;
                            }
                            else
                            {
                                try
                                {
                                    // Version needs at least major.minor: "2.5" parses, while "2"
                                    // throws and makes the result false.
                                    minVersion = new Version(strMinVer);
                                }
                                catch(Exception)
                                {
                                    Utils.Log.Fatal(@"ReqiredDUPVerConfig wrong version! Node: " + dupNodes[0].OuterXml); 
                                    bRet = false;
                                }
                            }
                        }

                    }
                    catch (Exception)
                    {
                        Utils.Log.Fatal(@"ReqiredDUPVerConfig failed to get " + XmlAttrTag + @" attribute(" + XmlAttrTag + @"! Node: " + dupNodes[0].OuterXml);
                    }
                }
                
                return bRet;
            }

            public static XElement Build(string minPluginVersion)
            {
                Version version = null;
                XElement xmlNode = null;

                // The node is produced only for a string that Version.TryParse accepts, or for
                // "*"; null, empty or "2" all return null.
                if (Version.TryParse(minPluginVersion, out version) || support_all_dups_str.Equals(minPluginVersion))
                {
                    // For compatibility with plugins before multi-manifest, even there's no <ReqiredDUPVer> node,
                    // still need include empty node  " <ReqiredDUPVer MinVersion="" />  "
                    //  Or the instalation of blackops DUPs would fail in getReqVersion(),
                    //      as the code checks if the string get from minPluginVersion is longer then 5.
                    xmlNode = new XElement(XmlNodeTag);
                    xmlNode.SetAttributeValue(XmlAttrTag, minPluginVersion);
                }

                return xmlNode;
            }
        }

        public class SOSVerConfig
        {
            private const string AppVersion = "app_version";
            /// <summary>
            /// SupportAssist early version parse
            /// </summary>
            /// <param name="parentNode"></param>
            /// <param name="sosVer"></param>
            /// <returns></returns>
            public static bool Parse(XmlNode parentNode, out Version sosVer)
            {
                // True only when an app_version node exists and its trimmed text parses as a
                // Version; in every other case sosVer is null.
                bool ret = false;
                string verValue = null;
                sosVer = null;

                string subNodeXpath = Utils.MakeupAllSubFilesXPathSearchCondition(parentNode, AppVersion);
                XmlNodeList ndLst = parentNode.SelectNodes(subNodeXpath);  //Select ALL matched subFileNodes
                Utils.Log.Info("SOSVerConfig found nodes: " + (ndLst == null ? "null" : ndLst.Count.ToString()));
                if ((ndLst != null) && (ndLst.Count > 0))
                {
                    // With more than one app_version node the count goes to FatalIf, and the first
                    // node's text is still used.
                    Utils.Log.FatalIf((ndLst.Count == 1), @"SOSVerConfig more than 1 ReqiredDUPVerNodeTag was found! Count:" + ndLst.Count);
                    Utils.Log.Info("SOSVerConfig Node: " + ndLst[0].OuterXml);
                    try
                    {
                        verValue = ndLst[0].InnerText;
                        if (string.IsNullOrWhiteSpace(verValue))
                        {
                            sosVer = null;
                        }
                        else
                        {
                            verValue = verValue.Trim();
                            if (string.IsNullOrEmpty(verValue))
                            {
                                sosVer = null;
                            }
                            else
                            {
                                try
                                {
                                    sosVer = new Version(verValue);
                                    ret = true;
                                }
                                catch (Exception ex)
                                {
                                    Utils.Log.Fatal(@"SOSVerConfig wrong version! Exception: " + ex);
                                    ret = false;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        Utils.Log.Fatal(@"SOSVerConfig failed to get sos app version (! Node: " + ndLst[0].OuterXml);
                    }
                }
                return ret;                          
            }
            /// <summary>
            /// Null or empty input returns false without logging; text that fails to parse logs an
            /// error and returns false with a null version.
            /// </summary>
            public static bool TryParseVersion(string verString, out Version versionObject)
            {
                bool retVal = false;
                versionObject = null;
                if (!string.IsNullOrEmpty(verString))
                {
                    try
                    {
                        versionObject = new Version(verString);
                        retVal = true;
                    }
                    catch (Exception)
                    {
                        Utils.Log.Error(String.Format("Cannot parse the string {0} to Version object!", verString));
                    }
                }
                return retVal;
            }
        }

        public class ReleaseDateConfig
        {
            private const string RELEASE_DATE_NODE_NAME = "date";
            /// <summary>
            /// The expected text is eight digits for year, month and day, an underscore, then four
            /// digits for hour (24-hour) and minute.
            /// </summary>
            private const string DATE_TIME_FORMAT = "yyyyMMdd_HHmm";
            public static bool Parse(XmlNode parentNode, out DateTime releaseDate)
            {
                // True only when a date node exists and its trimmed text matches DATE_TIME_FORMAT
                // exactly; otherwise releaseDate stays DateTime.MinValue.
                bool ret = false;
                string strValue = null;
                releaseDate = DateTime.MinValue;

                string subNodeXpath = Utils.MakeupAllSubFilesXPathSearchCondition(parentNode, RELEASE_DATE_NODE_NAME);
                XmlNodeList ndLst = parentNode.SelectNodes(subNodeXpath);  //Select ALL matched subFileNodes
                Utils.Log.Info("ReleaseDateConfig found nodes: " + (ndLst == null ? "null" : ndLst.Count.ToString()));
                if ((ndLst != null) && (ndLst.Count > 0))
                {
                    Utils.Log.FatalIf((ndLst.Count == 1), @"ReleaseDateConfig more than 1 " + RELEASE_DATE_NODE_NAME + @" tag was found! Count:" + ndLst.Count);
                    Utils.Log.Info("ReleaseDateConfig Node: " + ndLst[0].OuterXml);
                    try
                    {
                        string fileDateString = ndLst[0].InnerText;
                        
                        if (!String.IsNullOrEmpty(fileDateString))
                        {
                            strValue = fileDateString.Trim();
                            if (!string.IsNullOrEmpty(strValue))
                            {
                                try
                                {
                                    // ParseExact rejects any deviation, such as a missing
                                    // underscore or appended seconds; the catch then logs it and
                                    // returns false.
                                    releaseDate = DateTime.ParseExact(strValue, DATE_TIME_FORMAT, CultureInfo.CurrentUICulture);
                                    ret = true;
                                }
                                catch (Exception ex)
                                {
                                    Utils.Log.Fatal(@"ReleaseDateConfig get wrong date time! Exception: " + ex);
                                    ret = false;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        Utils.Log.Fatal(@"ReleaseDateConfig failed to get sos date (! Node: " + ndLst[0].OuterXml);
                    }
                }
                return ret;
            }
           
        }

        /// <summary>
        /// The partition configuration must be same with the real setting in xml.
        /// </summary>
        public static readonly List<PartitionConfig> Partitions = new List<PartitionConfig>()
        {
            new PartitionConfig(PartitionType.TorritixSupport, 
                                ManifestType.SOS, 
                                "filenode", 
                                "partition", 
                                TorritixSupportPart),
            
            new PartitionConfig(PartitionType.ESP, 
                                ManifestType.SOS, 
                                "filenode", 
                                "partition", 
                                ESPPart),
            
            new PartitionConfig(PartitionType.Windows, 
                                ManifestType.Windows, 
                                "installer", 
                                null, 
                                null),

           new PartitionConfig(PartitionType.SOSWIM,
                                ManifestType.SOS,
                                "filenode",
                                "partition",
                                TorritixSupportPart),

           new PartitionConfig(PartitionType.WINREWIM,
                               ManifestType.SOS,
                               "filenode",
                               "partition",
                               WINREPart),

           new PartitionConfig(PartitionType.MainOS,
                               ManifestType.SOS,
                               "filenode",
                               "partition",
                               Windows)
        };
        
        #region public variables
        /// <summary>
        /// Partition labels matched by convertPart and used as attribute values in Partitions;
        /// TorritixSupport and SOSWIM both filter on this one.
        /// </summary>
        public const string TorritixSupportPart = "TorritixSupport";

        /// <summary>
        /// Although named Windows, this constant holds the MainOS label; convertPart maps it to
        /// PartitionType.Windows.
        /// </summary>
        public const string Windows = "MainOS";

        public const string ESPPart = "ESP";

        /// <summary>
        /// In Partitions, the SOSWIM entry filters on TorritixSupportPart, not on this label.
        /// </summary>
        public const string SOSWimPart = "soswim";

        public const string WINREPart = "WINREWIM";

        public const string SOSWIMCONTAINER = "/sources/sos.wim";

        public const string WREWIMCONTAINER = @"recovery\windowsre\winre.wim";

        public const string PreviousDir = "previous";

        /// <summary>
        /// Appended after the base URL by GenerateBackendURL when isPrevious is true, giving
        /// ".../previous/&lt;component&gt;/...".
        /// </summary>
        private const string _PrePrefix = "/" + PreviousDir;
        #endregion
    }
}
