using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using static xmlhelper.Common;
using DorviNor;
using utilities;

namespace xmlhelper
{
    /// <summary>
    /// This file defines the Local manifest files 
    /// and take care the logic about copy(backup) from Local to local staging folder.
    /// 
    /// The general Backend File System: 
    /// -----------------------------------------------------
    ///  Local machine BIOS partition
    /// -----------------------------------------------------
    ///  - Need Backup         Path & FileName
    /// -----------------------------------------------------    
    ///    - Torritix Support:    \TorritixSupport\*
    ///    - Torritix Support:    \soswim\sos.wim   Version: N/A
    ///    - Torritix WINRE:      \WINREWIM\WINRE.wim  Version: N/A
    ///    - ESP BackEnd:     \ESP\BackEnd\*    //Dynamic installations (private)
    /// </summary>
    public class Local
    {
        private const string TEMP_SOS_BASE_FOLDER = @"SOS\";

        #region CONSTRUCTORS

        public Local()
        {
        }
        #endregion

        #region Nested class LocalFolderConfig to define the Folder Rules
        /// <summary>
        /// Define the local backup rule.
        /// </summary>
        public class LocalFolderConfig
        {
            private PartitionType _type;
           
            private string _baseFolder;
            private string _subFolder;  // no backslash at front or rear.

            public LocalFolderConfig(PartitionType type, string baseFolder, string subFolder)
            {
                _type = type;
                _baseFolder = baseFolder;
                _subFolder = subFolder;
            }

            public string GetFullPath()
            {
                // Plain concatenation: the base folder must end with a backslash, and the sub
                // folder ends with one only where its entry includes it.
                return _baseFolder + _subFolder;
            } 
            
            public string GetSubPath()
            {
                return _subFolder;
            } 
            
            public static LocalFolderConfig FindLocalFolderConfig(PartitionType type)
            {
                LocalFolderConfig cfg = _localFolderConfigs.Find( f => f._type == type);
                // A type that has no entry gives null here after the fatal log.
                Utils.Log.FatalIf((null != cfg), null);  // all cases are defined
                return cfg;
            }

            private static readonly List<LocalFolderConfig> _localFolderConfigs = new List<LocalFolderConfig>()
            { 
                new LocalFolderConfig(PartitionType.TorritixSupport, @"SOS\", @"TorritixSupport\"),
                new LocalFolderConfig(PartitionType.ESP, @"SOS\", @"ESP\"), 
                new LocalFolderConfig(PartitionType.Windows, "", @"windows\"),
                new LocalFolderConfig(PartitionType.SOSWIM, @"SOS\", @"SOSWIM"),
                new LocalFolderConfig(PartitionType.WINREWIM, @"SOS\", @"WINREWIM"),
                new LocalFolderConfig(PartitionType.MainOS, @"SOS\", "MAINOS")
           };

            public static string GetSOSBaseFolder()
            {
                LocalFolderConfig cfg = _localFolderConfigs.Find(f => f._type == PartitionType.TorritixSupport);
                Utils.Log.FatalIf((null != cfg), null);  // all cases are defined
                return cfg._baseFolder;
            }

            public static string GetWimSubFolder(PartitionType type)
            {
                LocalFolderConfig cfg = _localFolderConfigs.Find(f => f._type == type);
                Utils.Log.FatalIf((null != cfg), null);  // all cases are defined
                return cfg._subFolder;
            }

            public static string GetSosWimBaseFolder()
            {
                LocalFolderConfig cfg = _localFolderConfigs.Find(f => f._type == PartitionType.SOSWIM);
                Utils.Log.FatalIf((null != cfg), null);  // all cases are defined
                return cfg._baseFolder;
            }

            public static string GetWinReWimBaseFolder()
            {
                LocalFolderConfig cfg = _localFolderConfigs.Find(f => f._type == PartitionType.WINREWIM);
                Utils.Log.FatalIf((null != cfg), null);  // all cases are defined
                return cfg._baseFolder;
            }

            public string GetLocalSavedFileFullPath(string baseDir, string targetPath)
            {                
                // baseDir must not end with a separator or there will be two in a row;
                // UnifyFileFullName then receives the joined path.
                return Utils.UnifyFileFullName(baseDir + @"\" + GetFullPath() + targetPath);
            }
        }
       
        #endregion

        #region Nested class ManifestConfig which defined in Local.xml file
        public class ManifestConfig
        {
            private string _partLabel;

            /// <summary>
            /// The partition Part
            /// </summary>
            public PartitionType Type { get; private set; }

            /// <summary>
            /// The root node tag in manifest xml file
            /// </summary>
            public string XmlRootNodeTag { get; private set; }
          
            /// <summary>
            /// The node tag in xml file, to identify all the sub files for the partition
            /// </summary>
            public string XmlFileNodeTag { get; private set; }

            public ManifestConfig(PartitionType type,
                                  string  partLabel,
                                  string xmlRootNodeTag,
                                  string xmlFileNodeTag)
            {
                Type = type;
                _partLabel = partLabel;
                XmlRootNodeTag = xmlRootNodeTag;
                XmlFileNodeTag = xmlFileNodeTag;
            }

            public static ManifestConfig GetManifestConfig(PartitionType type)
            {
                return Manifests.Find(m => m.Type == type);
            } 

            /// <summary>
            /// Parse all the files for current partition.
            /// This method will read the partition file node and then parse the sub files for that node
            /// </summary>
            /// <param name="localFiles">the file list for this partition need to save</param>
            /// <returns>true if find the rootNode</returns>
            public bool ParseAllSubFiles(XmlNode partitionRootNode,                                       
                                         out List<LocalFileInfo> localFiles)
            { 
                // Find all files for this partition
                localFiles = null;
                List<FullFileInfo> allFiles;
                
                // All file nodes for backup has no attribute of partition type
                bool ret = FileNodeConfig.Parse(partitionRootNode, XmlFileNodeTag, null, null, out allFiles);
                Utils.Log.FatalIf(ret, "Invalide partitionRootNode!");
                if (ret)
                {
                    if ((allFiles != null) 
                         && (allFiles.Count > 0))
                    {
                        localFiles = new List<LocalFileInfo>();
                        foreach (FullFileInfo fileInfo in allFiles)
                        {
                            LocalFileInfo fileVal = new LocalFileInfo(fileInfo );
                            localFiles.Add(fileVal);
                        }
                    }
                    else
                    {
                        Utils.Log.Error("No local files for " + Type );
                    }
                }          
                // True is returned even when the parse failed; check localFiles for null instead.
                return true;
            }          
        
            public string GetManifestPath()
            {
                // The label such as "WREWIM" is passed on as it is and may differ from the
                // partition type name.
                return MainOSContents.GetPartLocalManPath(_partLabel);
            }
        };
        #endregion

        /// <summary>
        /// Support Assist Platform Local manifest config information defined below.
        /// </summary>
        public static readonly List<ManifestConfig> Manifests = new List<ManifestConfig>()
        {
            new ManifestConfig( PartitionType.TorritixSupport, 
                                "DELLSUPPORT", 
                                "localfiles",
                                "filenode" ),
         
            // below partitions include sos.wim, winre.wim and boot partition to create zero day scenarios
            new ManifestConfig( PartitionType.ESP, 
                                "ESP",
                                "localfiles",
                                "filenode" ),

            new ManifestConfig( PartitionType.SOSWIM,
                                "SOSWIM",
                                "localfiles",
                                "filenode"),
            new ManifestConfig( PartitionType.WINREWIM, 
                                "WREWIM",  
                                "localfiles",                               
                                "filenode" ),
        };

    }

}
