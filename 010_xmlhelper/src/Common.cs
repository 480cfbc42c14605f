/*
 * Converts XML configuration elements into info objects and, for several of them, back into
 * XElements, and also runs a configured post-install tool. FileNodeConfig.Parse is the entry point
 * for file lists. It uses WinInstallerNodeConfig for installer elements and LeafFileNodeConfig for
 * everything else. The installer parser in turn calls ProgramNodeConfig.Parse,
 * LeafFileNodeConfig.Parse, and FileNodeConfig.Parse again for its package_list. DeleteNodeConfig
 * and RegistryChangeConfig gather deletenode and registryChange elements under a partition root;
 * their list-level parsers log exceptions and return what was gathered instead of throwing.
 * LocaleInfoWrapper writes and reads supported-locale lists, and PostInstallConfig loads
 * platform-specific settings, launches a tool and keeps a run counter per Signature outside the
 * object.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using utilities;
using xmlhelper.Win;

namespace xmlhelper
{
    /// <summary>
    /// Holds no state of its own. The nested classes are used through static members, except the
    /// two IFileInfoParser implementations, which FileNodeConfig.Parse instantiates, and
    /// PostInstallConfig, whose instances carry the loaded settings.
    /// </summary>
    public class Common
    {
        /// <summary>
        /// Used as a filenode's osVersion when the ifos attribute is absent, so files without an OS
        /// filter carry "any".
        /// </summary>
        public const string DefaultBuildBranch = "any";

        /// <summary>
        /// Lets FileNodeConfig.Parse treat a plain filenode and an installer node alike: each turns
        /// one XML node into a list of FullFileInfo and reports success. The installer
        /// implementation can return true with a null list.
        /// </summary>
        private interface IFileInfoParser
        {
            bool Parse(XmlNode fileNode, out List<FullFileInfo> files);
        }

        /// <summary>
        /// Reads and writes the filenode element. Its child elements are target_path, md5, url,
        /// DriverInject and PlatformDrvInject, and its attributes are ifos and container.
        /// </summary>
        public class LeafFileNodeConfig : IFileInfoParser
        {
            private const string NodeTag_fileNode = "filenode";

            private const string NodeTag_File_TargetPath = "target_path";

            private const string NodeTag_File_MD5 = "md5";

            private const string NodeTag_File_URL = "url";

            private const string NodeAttr_File_OSVersion = "ifos";

            private const string NodeAttr_File_container = "container";

            private const string NodeTag_File_DriverInject = "DriverInject";

            private const string NodeTag_File_PlatformDrvInject = "PlatformDrvInject";

            /// <summary>
            /// Separator for the PlatformDrvInject list. Entries are trimmed before comparison, so
            /// "A, B" yields "A" and "B".
            /// </summary>
            private const char NodeTag_Platform_Split_character = ',';

            /// <summary>
            /// Finds the filenode child of the given element and converts it to an XmlNode with
            /// GetXmlNode. It then looks up filenode again on the converted node through
            /// Utils.SelectSingleNode and passes the result to Parse. Any missing step leaves
            /// fileInfo null, and the return value only tells whether fileInfo was produced.
            /// </summary>
            public static bool ParseByParentElement(XElement fileInfoParentNode, out FullFileInfo fileInfo)
            {
                fileInfo = null;
                if (fileInfoParentNode != null)
                {
                    XElement filenodeEle = fileInfoParentNode.Element(NodeTag_fileNode);
                    if (filenodeEle != null)
                    {
                        XmlNode parentNodeInfo = filenodeEle.GetXmlNode();
                        if (parentNodeInfo != null)
                        {
                            // The fileinfo element is not exsit under the uplogic.
                            // So we should use our onw way to convert xelement to xmlnode.
                            XmlNode fileInfoNode = Utils.SelectSingleNode(parentNodeInfo, NodeTag_fileNode);
                            fileInfo = LeafFileNodeConfig.Parse(fileInfoNode);
                        }
                    }
                }
                return fileInfo != null;
            }

            /// <summary>
            /// Builds one FullFileInfo from a filenode. It returns null in four cases: a null node,
            /// a DriverInject text that is not a bool, DriverInject true without a
            /// PlatformDrvInject child, or an exception from the platform lookup. Otherwise ifos
            /// and container default to "any" and the empty string.
            /// </summary>
            public static FullFileInfo Parse(XmlNode fileNode)
            {
                FullFileInfo fileInfo = null;
                Utils.Log.FatalIf((fileNode != null) && (NodeTag_fileNode.Equals(fileNode.Name) || NodeTag_fileNode.Equals(fileNode.FirstChild.Name)), null);
                string targetPath = null;
                string md5 = null;
                string url = null;
                XmlNode childNode;
                // The two driver flags end in one of four states. With no DriverInject child,
                // support is false and inject is true. With DriverInject "false", both are false.
                // With "true" and this platform listed, both are true. With "true" and this
                // platform not listed, both are false.
                bool bDriverInject = true;
                // add for driver
                bool bSupportDriverInject = false;
                // filnode filter which is os supported.
                string osVersion = DefaultBuildBranch;
                string container = "";
                if (fileNode != null)
                {
                    // Check if it has attribute.
                    XmlAttribute attribute = fileNode.Attributes[NodeAttr_File_OSVersion];
                    // An ifos attribute replaces the "any" default even when its value is empty,
                    // giving an empty osVersion instead.
                    if (attribute != null)
                    {
                        osVersion = attribute.Value;
                        if (osVersion == null)
                        {
                            osVersion = string.Empty;
                        }
                    }
                    // Container stays the empty string when the attribute is absent, whereas
                    // DeleteNodeConfig and RegistryChangeConfig use null for the same case.
                    XmlAttribute attrContainer = fileNode.Attributes[NodeAttr_File_container];
                    if (attrContainer != null) { container = attrContainer.Value; Utils.Log.Info("container :" + container); }
                    childNode = Utils.SelectSingleNode(fileNode, NodeTag_File_DriverInject);
                    if (childNode != null)
                    {
                        string strDriverInject = childNode.InnerText;
                        // Once a DriverInject node exists, injection is off until the platform
                        // list shows this machine.
                        bDriverInject = false;
                        try
                        {
                            // bool.Parse accepts only true or false in any case, ignoring
                            // surrounding whitespace. Any other text throws FormatException, which
                            // the catch below turns into a null result for the whole filenode.
                            if (bool.Parse(strDriverInject))
                            {
                                bSupportDriverInject = true;
                                childNode = Utils.SelectSingleNode(fileNode, NodeTag_File_PlatformDrvInject);
                                if (childNode != null)
                                {
                                    string strPlatformList = childNode.InnerText;
                                    // The platform id comes from SMbios_utils. An exception from
                                    // that call is caught below as well and discards the filenode.
                                    string platformId = SMbios_utils.getPlatformID();
                                    string[] platformList = strPlatformList.Split(NodeTag_Platform_Split_character);
                                    Utils.Log.Info("platform ID is" + platformId);
                                    foreach (string platform in platformList)
                                    {
                                        // Example: with PlatformDrvInject "AB12, cd34" and
                                        // platform id "CD34", the second entry trims to "cd34" and
                                        // matches ignoring case, so bDriverInject becomes true.
                                        // The loop keeps going after a match.
                                        if (platform.Trim().Equals(platformId, StringComparison.OrdinalIgnoreCase))
                                        {
                                            bDriverInject = true;
                                        }
                                    }
                                    // No entry matched, so support is withdrawn too. The filenode
                                    // is still returned, with both flags false.
                                    if (!bDriverInject)
                                    {
                                        bSupportDriverInject = false;
                                        Utils.Log.Info(platformId + " is not support driver inject.");
                                    }
                                }
                                else
                                {
                                    // DriverInject true without a platform list counts as a broken
                                    // filenode, not as "all platforms".
                                    Utils.Log.Error("platform node is not exist");
                                    return null;
                                }

                            }
                            else
                            {
                                // DriverInject false only logs; the filenode is still built, with
                                // both flags false.
                                Utils.Log.Error("support driver inject not true.");
                            }

                        }
                        catch (Exception e)
                        {
                            Utils.Log.Error("driver inject node parse error:" + e);
                            return null;
                        }
                    }
                    childNode = Utils.SelectSingleNode(fileNode, NodeTag_File_TargetPath);
                    if (childNode != null)
                    {
                        targetPath = childNode.InnerText;
                    }
                    // Both target_path and md5 are checked as non-blank through Utils.Log.FatalIf.
                    // The url is read but never checked.
                    Utils.Log.FatalIf(!string.IsNullOrWhiteSpace(targetPath), null);

                    childNode = Utils.SelectSingleNode(fileNode, NodeTag_File_MD5);
                    if (childNode != null)
                    {
                        md5 = childNode.InnerText;
                    }
                    Utils.Log.FatalIf(!string.IsNullOrWhiteSpace(md5), null);

                    childNode = Utils.SelectSingleNode(fileNode, NodeTag_File_URL);
                    if (childNode != null)
                    {
                        url = childNode.InnerText;
                    }
                    // Ignore URL check to support one click script.
                    fileInfo = new FullFileInfo(targetPath, md5, url, container, bSupportDriverInject, bDriverInject, osVersion);
                }

                return fileInfo;
            }

            /// <summary>
            /// IFileInfoParser form of Parse. It wraps the single result in a one-element list. On
            /// failure it returns false with a null list, which makes FileNodeConfig.Parse drop the
            /// whole file list.
            /// </summary>
            public bool Parse(XmlNode fileNode, out List<FullFileInfo> listWithOnly1File)
            {
                bool bRet;
                FullFileInfo fileInfo = LeafFileNodeConfig.Parse(fileNode);
                if (fileInfo != null)
                {
                    listWithOnly1File = new List<FullFileInfo>();
                    listWithOnly1File.Add(fileInfo);
                    bRet = true;
                }
                else
                {
                    listWithOnly1File = null;
                    bRet = false;
                }
                return bRet;
            }

            /// <summary>
            /// Writes only target_path, md5 and url, so ifos, container and the driver flags are
            /// lost. Parsed again, the element gets "any", "", support false and inject true.
            /// fileNode is created before the null check, so the out value is never null, only
            /// empty when fileInfo is null.
            /// </summary>
            public static bool Build(FullFileInfo fileInfo, out XElement fileNode)
            {
                fileNode = new XElement(NodeTag_fileNode);

                Utils.Log.FatalIf(fileInfo != null, null);
                bool bRet;
                if (fileInfo != null)
                {
                    fileNode.Add(new XElement(NodeTag_File_TargetPath, fileInfo.TargetPath));
                    fileNode.Add(new XElement(NodeTag_File_MD5, fileInfo.MD5));
                    fileNode.Add(new XElement(NodeTag_File_URL, fileInfo.URL));
                    bRet = true;
                }
                else
                {
                    bRet = false;
                }
                return bRet;
            }
        }

        /// <summary>
        /// Maps deletenode elements to DeleteNodeInfo and back, and splits full registry paths into
        /// hive, key and value name.
        /// </summary>
        public class DeleteNodeConfig
        {
            private const string NodeTag_DeleteNode = "deletenode";

            private const string NodeTag_Partition = "partition";

            private const string NodeTag_Type = "type";

            private const string NodeTag_TargetPath = "target_path";

            private const string NodeTag_NewData = "newdata";

            // for multi-drops
            private const string NOdeTag_Container = "container";

            /// <summary>
            /// Build writes both flags with bool.ToString as "True" or "False", and bool.TryParse
            /// in Parse reads them back regardless of case.
            /// </summary>
            private const string NodeTag_Mirror = "shouldmirror";
            private const string NodeTag_IfNewRelease = "ifnewrelease";

            private const string TorritixSupportVal = "TorritixSupport";
            private const string SOSWimVal = "soswim";

            /// <summary>
            /// The type attribute marks a registry entry only when it equals "regkey" exactly. The
            /// comparison is case-sensitive, so "RegKey" leaves IsRegisterKey false.
            /// </summary>
            private const string RegTypeVal = "regkey";

            /// <summary>
            /// Selects the deletenode elements that Utils.MakeupAllSubFilesXPathSearchCondition
            /// describes for this root and the optional attribute filter, then parses each one. It
            /// returns null when nothing matches. An exception stops the loop and returns the
            /// entries gathered so far, or null if it came before the list was created.
            /// </summary>
            public static List<DeleteNodeInfo> Parse(XmlNode partitionRootNode, string attributeName, string attributeValue)
            {
                List<DeleteNodeInfo> deletenodeList = null;
                string strXPath = Utils.MakeupAllSubFilesXPathSearchCondition(partitionRootNode, NodeTag_DeleteNode, attributeName, attributeValue);
                Utils.Log.Debug("Parse delete node, node path: " + strXPath);
                try
                {
                    XmlNodeList deletenodeNodeList = partitionRootNode.SelectNodes(strXPath);
                    if (deletenodeNodeList != null && 0 < deletenodeNodeList.Count)
                    {
                        Utils.Log.Debug("Delete nodes count: " + deletenodeNodeList.Count.ToString());
                        deletenodeList = new List<DeleteNodeInfo>();
                        foreach (XmlNode singledeleteNode in deletenodeNodeList)
                        {
                            // Null results are skipped, although the single-node overload returns
                            // null only for a null node.
                            DeleteNodeInfo deletenodeInfo = Parse(singledeleteNode);
                            if (deletenodeInfo != null)
                            {
                                deletenodeList.Add(deletenodeInfo);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Utils.Log.Error("Parse deletenode error: " + e);
                }

                return deletenodeList;
            }

            /// <summary>
            /// Never returns null for a non-null node. Missing attributes and children give
            /// partition Unknown, no container, false flags, and a null target path and new data.
            /// </summary>
            public static DeleteNodeInfo Parse(XmlNode fileNode)
            {
                DeleteNodeInfo deletenodeInfo = null;
                XmlNode childNode;
                bool bIsRegkey = false;
                bool bIsMirror = false;
                bool bIsifNewRelease = false;

                if (fileNode != null)
                {
                    PartitionType partition = PartitionType.Unknown;
                    XmlAttribute part = fileNode.Attributes[NodeTag_Partition];
                    // Empty partition text is treated like a missing attribute and keeps Unknown.
                    // Any other text goes through Backend.convertPart, the converter Build uses in
                    // the opposite direction.
                    if (part != null && !string.IsNullOrEmpty(part.InnerText))
                    {
                        partition = Backend.convertPart(part.InnerText);
                    }
                    XmlAttribute container = fileNode.Attributes[NOdeTag_Container];
                    string containerName = null;
                    // An empty container attribute counts as no container: containerName stays
                    // null and the partition is not remapped.
                    if (container != null && !string.IsNullOrEmpty(container.InnerText))
                    {
                        containerName = container.InnerText;

                        // When a container is named, the TorritixSupport partition is redirected
                        // to SOSWIM. Without a container the partition is kept as parsed.
                        if (partition == PartitionType.TorritixSupport)
                        {
                            partition = PartitionType.SOSWIM;
                        }
                    }
                    XmlAttribute type = fileNode.Attributes[NodeTag_Type];
                    if (type != null && type.InnerText.Equals(RegTypeVal))
                    {
                        bIsRegkey = true;
                    }

                    XmlAttribute mirror = fileNode.Attributes[NodeTag_Mirror];
                    // A missing or non-boolean shouldmirror attribute gives false.
                    if (mirror != null && !bool.TryParse(mirror.InnerText, out bIsMirror))
                    {
                        bIsMirror = false;
                    }
                    // The same local is reused for the ifnewrelease attribute, with the same false
                    // default.
                    mirror = fileNode.Attributes[NodeTag_IfNewRelease];
                    if (mirror != null && !bool.TryParse(mirror.InnerText, out bIsifNewRelease))
                    {
                        bIsifNewRelease = false;
                    }

                    string targetPath = null;
                    childNode = Utils.SelectSingleNode(fileNode, NodeTag_TargetPath);
                    if (childNode != null)
                    {
                        targetPath = childNode.InnerText;
                    }

                    string newData = null;
                    childNode = Utils.SelectSingleNode(fileNode, NodeTag_NewData);
                    if (childNode != null)
                    {
                        newData = childNode.InnerText;
                    }
                    deletenodeInfo = new DeleteNodeInfo(partition, bIsRegkey, targetPath, newData, containerName, bIsMirror, bIsifNewRelease);
                }

                return deletenodeInfo;
            }

            /// <summary>
            /// Writes partition, shouldmirror, ifnewrelease, the type attribute (only for registry
            /// entries), and the target_path and newdata children. The container is not written,
            /// and a partition remapped to SOSWIM during Parse is written as SOSWIM. delNode exists
            /// even when node is null and false is returned.
            /// </summary>
            public static bool Build(DeleteNodeInfo node, out XElement delNode)
            {
                delNode = new XElement(NodeTag_DeleteNode);
                bool bRet;

                if (node != null)
                {
                    delNode.SetAttributeValue(NodeTag_Partition, Backend.convertPart(node.Partition));
                    delNode.SetAttributeValue(NodeTag_Mirror, node.IsMirror.ToString());
                    delNode.SetAttributeValue(NodeTag_IfNewRelease, node.IfNewRelease.ToString());
                    if (node.IsRegisterKey)
                    {
                        delNode.SetAttributeValue(NodeTag_Type, RegTypeVal);
                    }
                    delNode.Add(new XElement(NodeTag_TargetPath, node.TargetPath));
                    delNode.Add(new XElement(NodeTag_NewData, node.NewData));
                    bRet = true;
                }
                else
                {
                    bRet = false;
                }

                return bRet;
            }

            /// <summary>
            /// Splits a registry path into hive, key and value name. The text before the first
            /// backslash must be one of five full HKEY_ names, compared ignoring case. The value
            /// name is everything after the last backslash, and the key is what lies between,
            /// trailing backslash included. Example: for "HKEY_CURRENT_USER\Software\App\Level",
            /// pos is 17 and pos2 is 30, giving CurrentUser, key "Software\App\" and valName
            /// "Level".
            /// </summary>
            public static bool ParseRegPath(string path, ref RegistryHive hive, ref string key, ref string valName)
            {
                if (string.IsNullOrEmpty(path))
                {
                    return false;
                }
                int pos = path.IndexOf('\\');
                // A path starting with a backslash (pos 0), or one with no backslash at all, is
                // rejected before any ref argument is touched.
                if (pos <= 0)
                {
                    return false;
                }

                // hive is set before the prefix is checked. An unrecognised prefix therefore
                // returns false with hive already set to LocalMachine, while key and valName stay
                // untouched.
                hive = RegistryHive.LocalMachine;
                string strHive = path.Substring(0, pos);
                if (string.Compare(strHive, "HKEY_CLASSES_ROOT", true) == 0)
                {
                    hive = RegistryHive.ClassesRoot;
                }
                else if (string.Compare(strHive, "HKEY_CURRENT_USER", true) == 0)
                {
                    hive = RegistryHive.CurrentUser;
                }
                else if (string.Compare(strHive, "HKEY_USERS", true) == 0)
                {
                    hive = RegistryHive.Users;
                }
                else if (string.Compare(strHive, "HKEY_CURRENT_CONFIG", true) == 0)
                {
                    hive = RegistryHive.CurrentConfig;
                }
                else if (string.Compare(strHive, "HKEY_LOCAL_MACHINE", true) == 0)
                {
                    hive = RegistryHive.LocalMachine;
                }
                else
                {
                    return false;
                }

                // With a single backslash, as in "HKEY_USERS\Name", pos and pos2 are both 10,
                // which gives an empty key and valName "Name". A trailing backslash gives an empty
                // valName.
                int pos2 = path.LastIndexOf('\\');
                valName = path.Substring(pos2 + 1);
                key = path.Substring(pos + 1, pos2 - pos);
                return true;
            }
        }

        /// <summary>
        /// Reads registryChange elements as a tree. Each one holds target elements with hive and
        /// path attributes, each target holds action elements with a name attribute, and each
        /// action holds object elements whose type, name, kind, value and name_old are child
        /// elements.
        /// </summary>
        public class RegistryChangeConfig
        {
            private const string NodeTag_registryChange = "registryChange";
            private const string NodeTag_target = "target";
            private const string NodeTag_action = "action";
            private const string NodeTag_object = "object";

            private const string NodeTag_Partition = "partition";

            private const string NodeTag_TargetHive = "hive";

            private const string NodeTag_TargetPath = "path";

            /// <summary>
            /// The action name is read as an attribute, with ParseActionInfo using the literal
            /// "name". The object name, which has the same tag, is read as a child element.
            /// </summary>
            private const string NodeTag_ActionName = "name";

            private const string NodeTag_ObjectType = "type";

            private const string NodeTag_ObjectName = "name";

            private const string NodeTag_ObjectKind = "kind";

            private const string NodeTag_ObjectValue = "value";

            private const string NodeTag_ObjectOldName = "name_old";  //this will only used for renameKey

            // for multi-drops
            private const string NodeTag_Container = "container";

            private const string TorritixSupportVal = "TorritixSupport";
            private const string SOSWimVal = "soswim";

            /// <summary>
            /// Uses the same search and error handling as DeleteNodeConfig.Parse: null when no
            /// registryChange matches, and a partial list if parsing throws partway through.
            /// </summary>
            public static List<RegistryChangeInfo> Parse(XmlNode partitionRootNode, string attributeName, string attributeValue)
            {
                List<RegistryChangeInfo> regChangenodeList = null;
                string strXPath = Utils.MakeupAllSubFilesXPathSearchCondition(partitionRootNode, NodeTag_registryChange, attributeName, attributeValue);
                Utils.Log.Debug("Parse registry change node, node path: " + strXPath);
                try
                {
                    XmlNodeList regChangeNodeList = partitionRootNode.SelectNodes(strXPath);
                    if (regChangeNodeList != null && 0 < regChangeNodeList.Count)
                    {
                        Utils.Log.Debug("registry change nodes count: " + regChangeNodeList.Count.ToString());
                        regChangenodeList = new List<RegistryChangeInfo>();
                        foreach (XmlNode singleregChangeNode in regChangeNodeList)
                        {
                            RegistryChangeInfo regChangeInfo = Parse(singleregChangeNode);
                            if (regChangeInfo != null)
                            {
                                regChangenodeList.Add(regChangeInfo);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Utils.Log.Error("Parse registryChange error: " + e);
                }

                return regChangenodeList;
            }

            /// <summary>
            /// A non-null node always gives a RegistryChangeInfo, even one with zero targets; its
            /// target list is never null.
            /// </summary>
            public static RegistryChangeInfo Parse(XmlNode fileNode)
            {
                RegistryChangeInfo regChangeInfo = null;
                List<TargetInfo> targetList = new List<TargetInfo>();
                if (fileNode != null)
                {
                    PartitionType partition = PartitionType.Unknown;
                    XmlAttribute part = fileNode.Attributes[NodeTag_Partition];
                    if (part != null && !string.IsNullOrEmpty(part.InnerText))
                    {
                        partition = Backend.convertPart(part.InnerText);
                    }
                    //parse container
                    XmlAttribute container = fileNode.Attributes[NodeTag_Container];
                    string containerName = null;
                    if (container != null && !string.IsNullOrEmpty(container.InnerText))
                    {
                        containerName = container.InnerText;

                        // Same container remapping as for deletenodes: with a container,
                        // TorritixSupport becomes SOSWIM.
                        if (partition == PartitionType.TorritixSupport)
                        {
                            partition = PartitionType.SOSWIM;
                        }
                    }

                    // search the target node, there's only 1 target
                    string strXPath = Utils.MakeupAllSubFilesXPathSearchCondition(fileNode, NodeTag_target, null, null);
                    // A target that throws while parsing ends the loop, but targets already
                    // collected are kept and the change is still built.
                    try
                    {
                        XmlNodeList targetNodeList = fileNode.SelectNodes(strXPath);
                        if (targetNodeList != null && 0 < targetNodeList.Count)
                        {
                            Utils.Log.Debug("registry change target nodes count: " + targetNodeList.Count.ToString());
                            foreach (XmlNode singleTargetNode in targetNodeList)
                            {
                                TargetInfo targetInfo = ParseTargetInfo(singleTargetNode);
                                if (targetInfo != null)
                                {
                                    targetList.Add(targetInfo);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Utils.Log.Error("Parse target nodes error: " + e);
                    }
                    regChangeInfo = new RegistryChangeInfo(partition, containerName, targetList);
                }

                return regChangeInfo;
            }
            /// <summary>
            /// Empty hive or path attributes become null. Actions are collected in the order
            /// SelectNodes returns them and are not sorted here. If one throws, those parsed so far
            /// are kept.
            /// </summary>
            public static TargetInfo ParseTargetInfo(XmlNode fileNode)
            {
                TargetInfo targetInfo = null;
                List<ActionInfo> actionList = new List<ActionInfo>();
                if (fileNode != null)
                {
                    XmlAttribute hive = fileNode.Attributes[NodeTag_TargetHive];
                    string hiveName = null;
                    if (hive != null && !string.IsNullOrEmpty(hive.InnerText))
                    {
                        hiveName = hive.InnerText;
                    }

                    XmlAttribute path = fileNode.Attributes[NodeTag_TargetPath];
                    string pathName = null;
                    if (path != null && !string.IsNullOrEmpty(path.InnerText))
                    {
                        pathName = path.InnerText;
                    }

                    // search the action node order by attribute of priority
                    string strXPath = Utils.MakeupAllSubFilesXPathSearchCondition(fileNode, NodeTag_action, null, null);
                    try
                    {
                        XmlNodeList actionNodeList = fileNode.SelectNodes(strXPath);
                        if (actionNodeList != null && 0 < actionNodeList.Count)
                        {
                            Utils.Log.Debug("registry change action nodes count: " + actionNodeList.Count.ToString());
                            foreach (XmlNode singleActionNode in actionNodeList)
                            {
                                ActionInfo actionInfo = ParseActionInfo(singleActionNode);
                                if (actionInfo != null)
                                {
                                    actionList.Add(actionInfo);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Utils.Log.Error("Parse action nodes error: " + e);
                    }

                    targetInfo = new TargetInfo(hiveName, pathName, actionList);
                }

                return targetInfo;
            }

            /// <summary>
            /// Follows the same pattern one level down. An empty name attribute becomes null, and
            /// the object list is never null.
            /// </summary>
            public static ActionInfo ParseActionInfo(XmlNode fileNode)
            {
                ActionInfo actInfo = null;
                List<RegObjectInfo> objList = new List<RegObjectInfo>();

                if (fileNode != null)
                {
                    XmlAttribute name = fileNode.Attributes["name"];
                    string actName = null;
                    if (name != null && !string.IsNullOrEmpty(name.InnerText))
                    {
                        actName = name.InnerText;
                    }

                    // search the action node order by attribute of priority
                    string strXPath = Utils.MakeupAllSubFilesXPathSearchCondition(fileNode, NodeTag_object, null, null);
                    try
                    {
                        XmlNodeList objectNodeList = fileNode.SelectNodes(strXPath);
                        if (objectNodeList != null && 0 < objectNodeList.Count)
                        {
                            Utils.Log.Debug("registry change object nodes count: " + objectNodeList.Count.ToString());
                            foreach (XmlNode singleobjectNode in objectNodeList)
                            {
                                RegObjectInfo objectInfo = ParseObjectInfo(singleobjectNode);
                                if (objectInfo != null)
                                {
                                    objList.Add(objectInfo);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Utils.Log.Error("Parse object nodes error: " + e);
                    }

                    actInfo = new ActionInfo(actName, objList);
                }

                return actInfo;
            }

            /// <summary>
            /// Each of the five child elements is optional and becomes null when absent, and an
            /// object is always returned. ParseActionInfo calls this only with nodes taken from
            /// SelectNodes results.
            /// </summary>
            public static RegObjectInfo ParseObjectInfo(XmlNode fileNode)
            {
                XmlNode childNode;
                string objType = null;
                childNode = Utils.SelectSingleNode(fileNode, NodeTag_ObjectType);
                if (childNode != null)
                {
                    objType = childNode.InnerText;
                }
                string objName = null;
                childNode = Utils.SelectSingleNode(fileNode, NodeTag_ObjectName);
                if (childNode != null)
                {
                    objName = childNode.InnerText;
                }
                string objKind = null;
                childNode = Utils.SelectSingleNode(fileNode, NodeTag_ObjectKind);
                if (childNode != null)
                {
                    objKind = childNode.InnerText;
                }
                string objValue = null;
                childNode = Utils.SelectSingleNode(fileNode, NodeTag_ObjectValue);
                if (childNode != null)
                {
                    objValue = childNode.InnerText;
                }
                string objOldName = null;
                childNode = Utils.SelectSingleNode(fileNode, NodeTag_ObjectOldName);
                if (childNode != null)
                {
                    objOldName = childNode.InnerText;
                }
                return new RegObjectInfo(objType, objName, objKind, objValue, objOldName);
            }
        }

        /// <summary>
        /// Reads and writes the program element with DisplayName, DisplayVersion and Publisher
        /// children. WinInstallerNodeConfig parses it to decide whether an installer needs to run.
        /// </summary>
        public class ProgramNodeConfig
        {
            private const string NodeTag_Program = "program";

            private const string NodeTag_DisplayName = "DisplayName";

            private const string NodeTag_DisplayVersion = "DisplayVersion";

            private const string NodeTag_Publisher = "Publisher";

            /// <summary>
            /// Uses the same lookup chain as LeafFileNodeConfig.ParseByParentElement, with every
            /// step also checked through Utils.Log.FatalIf. It returns true exactly when a
            /// ProgramInfo was produced.
            /// </summary>
            public static bool ParseByParentElement(XElement progInfoParentNode, out ProgramInfo programInfo)
            {
                programInfo = null;

                Utils.Log.FatalIf(progInfoParentNode != null, null);

                if (progInfoParentNode != null)
                {
                    XElement progInfoEle = progInfoParentNode.Element(NodeTag_Program);
                    Utils.Log.FatalIf(progInfoEle != null, null);
                    if (progInfoEle != null)
                    {
                        XmlNode progInfoNode = progInfoEle.GetXmlNode();
                        Utils.Log.FatalIf(progInfoNode != null, null);
                        if (progInfoNode != null)
                        {
                            // The fileinfo element is not exsit under the uplogic.
                            // So we should use our onw way to convert xelement to xmlnode.
                            XmlNode progNode = Utils.SelectSingleNode(progInfoNode, NodeTag_Program);
                            programInfo = ProgramNodeConfig.Parse(progNode);
                        }
                    }
                }

                return programInfo != null;
            }

            /// <summary>
            /// All three children are checked as non-blank through Utils.Log.FatalIf. A null node
            /// gives a null result.
            /// </summary>
            public static ProgramInfo Parse(XmlNode programNode)
            {
                ProgramInfo programInfo = null;

                Utils.Log.FatalIf((programNode != null) && (NodeTag_Program.Equals(programNode.Name) || NodeTag_Program.Equals(programNode.FirstChild.Name)), null);

                string displayName = null;
                string displayVersion = null;
                string publisher = null;

                if (programNode != null)
                {
                    //*************** 01. Parse Program Information ***************
                    XmlNode childNode = Utils.SelectSingleNode(programNode, NodeTag_DisplayName);
                    if (childNode != null)
                    {
                        displayName = childNode.InnerText;
                    }
                    Utils.Log.FatalIf(!string.IsNullOrWhiteSpace(displayName), null);

                    childNode = Utils.SelectSingleNode(programNode, NodeTag_DisplayVersion);
                    if (childNode != null)
                    {
                        displayVersion = childNode.InnerText;
                    }
                    Utils.Log.FatalIf(!string.IsNullOrWhiteSpace(displayVersion), null);

                    childNode = Utils.SelectSingleNode(programNode, NodeTag_Publisher);
                    if (childNode != null)
                    {
                        publisher = childNode.InnerText;
                    }
                    Utils.Log.FatalIf(!string.IsNullOrWhiteSpace(publisher), null);
                    programInfo = new ProgramInfo(displayName, displayVersion, publisher);
                }

                return programInfo;
            }

            /// <summary>
            /// Always creates a program element, which stays empty when programInfo is null. The
            /// return value tells whether the three children were written.
            /// </summary>
            public static bool Build(ProgramInfo programInfo, out XElement programNode)
            {
                programNode = new XElement("program");
                Utils.Log.FatalIf(programInfo != null, null);

                bool bRet;
                if (programInfo != null)
                {
                    //*************** 01. Build Program Node ***************
                    programNode.Add(new XElement(NodeTag_DisplayName, programInfo.DisplayName));
                    programNode.Add(new XElement(NodeTag_DisplayVersion, programInfo.DisplayVersion));
                    programNode.Add(new XElement(NodeTag_Publisher, programInfo.Publisher));
                    bRet = true;
                }
                else
                {
                    bRet = false;
                }

                return bRet;
            }
        }

        /// <summary>
        /// Writes a supported_locales element with locale children, and reads such an element back
        /// into a language filter.
        /// </summary>
        public class LocaleInfoWrapper
        {

            /// <summary>
            /// Build, BuildInputLocales and Parse share these names, so the element names written
            /// always match the names Parse searches for.
            /// </summary>
            public static string NodeTag_supported_locale = "supported_locales";
            public static string NodeTag_supported_locale_node = "locale";
            /// <summary>
            /// Fixed list of 32 locale codes written by Build. Parse does not check its input
            /// against this list.
            /// </summary>
            private static readonly List<string> supportedLoacaleList = new List<string>() {
                "zh-c", "en", "fr", "de", "ja", "pt-br", "pt-pt", "es", "cs", "da", "el", "fi", "hu",
                "it", "ko", "nb", "no", "nl", "pl", "ru", "sv", "tr", "zh-t", "zh-h", "zh-m", "zh-s",
                "ar", "he", "ro", "sk", "sl", "uk"
            };

            /// <summary>
            /// Appends the fixed list as a new supported_locales child of rootNode and always
            /// returns true. Calling it twice adds two supported_locales children.
            /// </summary>
            public static bool Build(ref XElement rootNode)
            {
                bool bRet = true;
                XElement supportedLocaleNode = new XElement(NodeTag_supported_locale);
                foreach (string singleLocale in supportedLoacaleList)
                {
                    supportedLocaleNode.Add(new XElement(NodeTag_supported_locale_node, singleLocale));
                }
                rootNode.Add(supportedLocaleNode);

                return bRet;
            }

            /// <summary>
            /// Works like Build but with codes supplied by the caller. A null or empty list adds
            /// nothing and still returns true.
            /// </summary>
            public static bool BuildInputLocales(ref XElement rootNode, List<string> localeList)
            {
                bool bRet = true;
                if (localeList != null && localeList.Count > 0)
                {
                    XElement supportedLocaleNode = new XElement(NodeTag_supported_locale);
                    foreach (string singleLocale in localeList)
                    {
                        supportedLocaleNode.Add(new XElement(NodeTag_supported_locale_node, singleLocale));
                    }
                    rootNode.Add(supportedLocaleNode);
                }

                return bRet;
            }

            /// <summary>
            /// Looks up nodes named targetNodeName with Utils.SelectNodes. It succeeds only when
            /// exactly one is found and that node has at least one locale child. langFilter is
            /// replaced by a new LangFilters first, so it is a fresh filter even when false is
            /// returned. Example: children en, fr, all give filters for en and fr, then set
            /// IsSupportAllLocale to true and stop.
            /// </summary>
            public static bool Parse(XmlNode partitionRootNode, string targetNodeName, ref SupportedLangFilter langFilter, ref bool IsSupportAllLocale)
            {
                bool parseResult = false;
                IsSupportAllLocale = false;
                try
                {
                    var lang_filter = new LangFilters();
                    langFilter = lang_filter;
                    XmlNodeList localeNodeParentList = Utils.SelectNodes(partitionRootNode, targetNodeName);
                    if (localeNodeParentList != null && (localeNodeParentList.Count == 1))
                    {
                        string strlocaleNode = Utils.MakeupAllSubFilesXPathSearchCondition(localeNodeParentList[0], NodeTag_supported_locale_node, null, null);
                        XmlNodeList localeNodeList = localeNodeParentList[0].SelectNodes(strlocaleNode);
                        if (localeNodeList != null && 0 < localeNodeList.Count)
                        {
                            foreach (XmlNode singlelocale in localeNodeList)
                            {
                                string locale = singlelocale.InnerText;
                                // "all" is matched ignoring case, while "*" must match exactly.
                                // Codes listed before it stay in the filter, and codes after it
                                // are never read.
                                if (locale.Equals("all", StringComparison.OrdinalIgnoreCase) || (locale.Equals("*")))
                                {
                                    parseResult = true;
                                    IsSupportAllLocale = true;
                                    break;
                                }
                                lang_filter.Add(new SupportedLangFilter(locale));
                            }
                            parseResult = true;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Exceptions are logged through Utils.Log.Fatal and reported as false.
                    // IsSupportAllLocale keeps whatever the loop had set before the throw.
                    Utils.Log.Fatal("LocaleNodeConfig.Parse failed. Exception:" + e.ToString());
                }
                return parseResult;
            }
        }

        /// <summary>
        /// Entry point for a partition's file list. It picks the parser by tag name and merges the
        /// per-node lists.
        /// </summary>
        public class FileNodeConfig
        {
            public const string NodeTag_Simple_FileNode = "filenode";

            public const string NodeTag_Installer = "installer";

            /// <summary>
            /// Exact, case-sensitive match against "installer". Any other tag, including
            /// "Installer", is handled as a plain filenode.
            /// </summary>
            public static bool IsNodeTagInstaller(string targetNodeName)
            {
                Utils.Log.FatalIf(!string.IsNullOrWhiteSpace(targetNodeName), null);
                return NodeTag_Installer.Equals(targetNodeName);
            }

            /// <summary>
            /// There are three outcomes. Nothing matched gives true with allFiles null. Every node
            /// parsing gives true with the merged list. Any node failing gives false with allFiles
            /// null, discarding files already gathered. Installers that need no update add nothing,
            /// so an all-current installer list yields an empty, non-null list. Example: with three
            /// filenodes and a non-bool DriverInject in the second, the first is added, the second
            /// fails, and the third is never read.
            /// </summary>
            public static bool Parse(XmlNode partitionRootNode, string targetNodeName, string attributeName, string attributeValue, out List<FullFileInfo> allFiles)
            {
                bool parseResult = false;

                //******* 01. Search the all FileNode nodes and convert them into FullFileInfo structure. ******
                string strXPath = Utils.MakeupAllSubFilesXPathSearchCondition(partitionRootNode, targetNodeName, attributeName, attributeValue);
                XmlNodeList fileNodeList = partitionRootNode.SelectNodes(strXPath);

                if ((fileNodeList != null) && (0 < fileNodeList.Count))
                {
                    IFileInfoParser fileConfig;

                    if (IsNodeTagInstaller(targetNodeName))
                    {
                        fileConfig = new WinInstallerNodeConfig();
                    }
                    else
                    {
                        fileConfig = new LeafFileNodeConfig();
                    }
                    allFiles = new List<FullFileInfo>();
                    List<FullFileInfo> onlyOneFile;
                    foreach (XmlNode singleFileNode in fileNodeList)
                    {
                        parseResult = fileConfig.Parse(singleFileNode, out onlyOneFile);
                        if (parseResult)
                        {
                            if (onlyOneFile != null)
                            {
                                allFiles.AddRange(onlyOneFile);
                            }
                        }
                        else
                        {
                            allFiles = null;
                            break;
                        }
                    }
                }
                else
                {
                    allFiles = null;
                    parseResult = true;
                }

                return parseResult;
            }

            /// <summary>
            /// Parses an installer element. The program and filenode children are expected;
            /// arguments, priority, estimated_seconds, win_installer and package_list are optional.
            /// Only FileNodeConfig.Parse creates it.
            /// </summary>
            private class WinInstallerNodeConfig : IFileInfoParser
            {
                private const string NodeTag_Program = "program";

                private const string NodeTag_Arguments = "arguments";

                private const string NodeTag_PackageList = "package_list";

                // temp added for the priority
                private const string NodeTag_Priority = "priority";
                private const string NodeTag_estimated_seconds = "estimated_seconds";

                // to added for the new win installer_method
                private const string NodeTag_is_win_installer = "win_installer";

                public bool Parse(XmlNode installerNode, out List<FullFileInfo> allUpdatedFiles)
                {
                    bool parseResult = false;
                    ProgramInfo program;
                    FullFileInfo installerFileInfo;
                    string argument = null;

                    List<FullFileInfo> multiFiles;

                    int Priority = -1;          // -1 means invalid value, fff(infinity) means the max , set default 60 seconds
                    int estimateSeconds = 60;
                    // win_installer stays false when it is missing or not a bool; priority and
                    // estimated_seconds likewise keep -1 and 60.
                    bool isWinInstaller = false;

                    allUpdatedFiles = null;
                    Utils.Log.FatalIf((installerNode != null) && NodeTag_Installer.Equals(installerNode.Name), "Invalid installerNode:" + installerNode.InnerXml);

                    // Only a node named exactly "installer" is parsed. Any other node returns
                    // false with a null list, which FileNodeConfig.Parse treats as failure.
                    if ((installerNode != null) && NodeTag_Installer.Equals(installerNode.Name))
                    {
                        try
                        {
                            //***************** 01. Parsing Program Node ******************
                            XmlNode childNode = Utils.SelectSingleNode(installerNode, NodeTag_Program);
                            Utils.Log.FatalIf(childNode != null, "There isn't node program in installer. Installer:" + installerNode.InnerXml);
                            if (childNode != null)
                            {
                                program = ProgramNodeConfig.Parse(childNode);
                                if (program != null)
                                {
                                    // When the program is already current, the parse succeeds with
                                    // a null list, so neither the installer nor its package_list
                                    // files are added.
                                    bool bUpdateNeeded = program.IsUpdateNeeded();                                    
                                    if (!bUpdateNeeded)
                                    {
                                        parseResult = true;
                                    }
                                    // Program update needed.
                                    else
                                    {
                                        //***************** 02. Parsing Installer FileNode ******************
                                        childNode = Utils.SelectSingleNode(installerNode, NodeTag_Simple_FileNode);
                                        Utils.Log.FatalIf(childNode != null, "There isn't node filenode in installer. Installer:" + installerNode.InnerXml);
                                        if (childNode != null)
                                        {
                                            // A filenode that LeafFileNodeConfig rejects leaves
                                            // parseResult false, which fails the whole file list.
                                            installerFileInfo = LeafFileNodeConfig.Parse(childNode);
                                            Utils.Log.FatalIf(installerFileInfo != null, "Illegal filenode in installer. Installer:" + installerNode.InnerXml);
                                            if (installerFileInfo != null)
                                            {
                                                try
                                                {
                                                    // If the lookup or InnerText throws, the empty catch
                                                    // leaves argument null.
                                                    argument = Utils.SelectSingleNode(installerNode, NodeTag_Arguments).InnerText;
                                                }
                                                catch (Exception)
                                                {
                                                    // no argument, just ignore
                                                }

                                                try
                                                {
                                                    int iValue;
                                                    // A priority that is present but not numeric fails
                                                    // TryParse and keeps -1. The catch covers exceptions
                                                    // from the lookup itself.
                                                    if (int.TryParse(Utils.SelectSingleNode(installerNode, NodeTag_Priority).InnerText, out iValue))
                                                    {
                                                        Priority = iValue;
                                                    }
                                                }
                                                catch (Exception)
                                                {
                                                    // it's not a must in the xml, just ignore
                                                }
                                                try
                                                {
                                                    // try to parse the estimated time
                                                    int iValue;
                                                    if (int.TryParse(Utils.SelectSingleNode(installerNode, NodeTag_estimated_seconds).InnerText, out iValue))
                                                    {
                                                        estimateSeconds = iValue;
                                                    }
                                                }
                                                catch (Exception)
                                                {
                                                    // it's not a must in the xml, just ignore
                                                }

                                                try
                                                {
                                                    string bIsInstaller = Utils.SelectSingleNode(installerNode, NodeTag_is_win_installer).InnerText;
                                                    bool bInstaller = false;
                                                    if (bool.TryParse(bIsInstaller, out bInstaller))
                                                    {
                                                        isWinInstaller = bInstaller;
                                                    }
                                                }
                                                catch (Exception)
                                                {
                                                    // it's not a must in the xml, just ignore
                                                }

                                                // InstallerInfo goes into a List<FullFileInfo>, so
                                                // it is a FullFileInfo. It sits first, ahead of any
                                                // package_list files.
                                                InstallerInfo installerInfo = new InstallerInfo(program, installerFileInfo, argument, estimateSeconds, Priority, isWinInstaller);
                                                allUpdatedFiles = new List<FullFileInfo>();
                                                allUpdatedFiles.Add(installerInfo);

                                                //******* 03. Search PackageList nodes which includes the files to be replaced after the installation.
                                                childNode = Utils.SelectSingleNode(installerNode, NodeTag_PackageList);
                                                if (childNode != null)
                                                {
                                                    // package_list is parsed with the plain filenode
                                                    // tag, so its entries go through LeafFileNodeConfig.
                                                    // If one fails, parseResult is false while
                                                    // allUpdatedFiles still holds the installer entry,
                                                    // and FileNodeConfig.Parse then discards both.
                                                    parseResult = Common.FileNodeConfig.Parse(childNode, NodeTag_Simple_FileNode, null, null, out multiFiles);
                                                    if (parseResult && ( multiFiles != null))
                                                    {
                                                        allUpdatedFiles.AddRange(multiFiles);
                                                    }
                                                }
                                                else
                                                {
                                                    parseResult = true;
                                                }
                                            }   //if ((installerFileInfo != null)...
                                        }   //if ((childNode != null)&&...
                                    } // Program update needed.
                                }   //if ((program != null)...
                            }   // installerNode> program
                        }
                        catch (Exception e)
                        {
                            // Any other exception yields false. By then allUpdatedFiles may
                            // already hold the installer entry.
                            Utils.Log.Fatal("WinInstallerNodeConfig.Parse failed. Exception:" + e);
                            parseResult = false;
                        }
                    }   //if ((installerNode != null) && NodeTag_Installer.Equals(installerNode.Name))

                    return parseResult;
                }

                /// <summary>
                /// Example: "setup v1.2.exe" becomes "setup+v1_2_exe\".
                /// </summary>
                private static string calcInstallerFolderFromFileName(string installerFileName)
                {
                    Utils.Log.FatalIf(!string.IsNullOrWhiteSpace(installerFileName), null);
                    //=====Win update location. ======
                    // 01. all "." in file name will be replaced by "_"
                    // 02. all " " in file name will be replaced by "+"
                    return installerFileName.Replace('.', '_').Replace(' ', '+') + @"\";
                }
            }
        }

        /// <summary>
        /// Holds one post-install tool's settings loaded from a signed XML file, and runs the tool.
        /// The run counter is kept per Signature through UpdaterUtils, so isValid and Run share it
        /// across instances.
        /// </summary>
        public class PostInstallConfig
        {
            private const string _nodeTagSetting = "setting";
            private const string _nodeAttributeName = "name";

            /// <summary>
            /// Settings are matched by their name attribute against these full names, such as
            /// "plugin.custom.installer.path". The switch compares them exactly, case included.
            /// </summary>
            private const string _node_Name_Value_Base = "plugin.custom.installer.";
            private const string _node_Name_Value_Path = _node_Name_Value_Base + @"path";
            private const string _node_Name_Value_Signature = _node_Name_Value_Base + @"signature";
            private const string _node_Name_Value_Args = _node_Name_Value_Base + @"args";
            private const string _node_Name_Value_ExpireAfter = _node_Name_Value_Base + @"expireafter";
            private const string _node_Name_Value_Type = _node_Name_Value_Base + @"type";
            private const string _node_Name_Value_MaxRuns = _node_Name_Value_Base + @"maxruns";


            private const string _platform_node_tag = "platform";
            /// <summary>
            /// Parent name for settings that apply when the current platform has no settings of its
            /// own.
            /// </summary>
            private const string _any_platform_value = "any";

            /// <summary>
            /// Returns null when the file is missing, when GetSignedManifestContentNode gives null,
            /// or when no setting matches either the platform or "any". Settings are setting
            /// elements in the root's default namespace whose parent's name attribute equals the
            /// platform id. The "any" group is used only when there are none, so the two groups are
            /// never merged.
            /// </summary>
            public static PostInstallConfig InitFrom(string pathCustomActionXML)
            {
                PostInstallConfig config = null;

                if (System.IO.File.Exists(pathCustomActionXML))
                {
                    XmlNode customAcitonNode = UpdateChecker.GetSignedManifestContentNode(pathCustomActionXML);
                    string platformId = Backend.ManifestConfig.PlatformID;

                    if (customAcitonNode != null)
                    {
                        XElement customAcitonXElement = customAcitonNode.GetXElement();
                        IEnumerable<XElement> desiredPlatformActionSettings = null;

                        XNamespace nameSpace = customAcitonXElement.GetDefaultNamespace();

                        // first , search for the config for current platform
                        if (!string.IsNullOrEmpty(platformId))
                        {
                            // The query is deferred and runs again at each Count() and at the
                            // foreach in the private InitFrom.
                            desiredPlatformActionSettings =
                                from setting in customAcitonXElement.Descendants(nameSpace + _nodeTagSetting)
                                where (setting.Parent.Attribute(_nodeAttributeName).Value == platformId)
                                select setting;
                        }

                        // second, if config for current platform id not exists, find the common settings "any"
                        if ((desiredPlatformActionSettings == null) || (desiredPlatformActionSettings.Count() < 1))
                        {
                            // A null or empty platform id goes straight to the "any" group.
                            desiredPlatformActionSettings =
                            from setting in customAcitonXElement.Descendants(nameSpace + _nodeTagSetting)
                            where (setting.Parent.Attribute(_nodeAttributeName).Value == _any_platform_value)
                            select setting;
                        }

                        config = InitFrom(desiredPlatformActionSettings);
                    }
                }
                return config;
            }

            /// <summary>
            /// Starts from the property defaults and overwrites one property per recognised
            /// setting. Unknown names and settings without a name attribute are ignored, and a
            /// later duplicate wins over an earlier one.
            /// </summary>
            private static PostInstallConfig InitFrom(IEnumerable<XElement> actionSettings)
            {
                PostInstallConfig config = null;
                if (actionSettings != null && actionSettings.Count() > 0)
                {
                    config = new PostInstallConfig();

                    foreach (var settingNode in actionSettings)
                    {
                        if (settingNode.HasAttributes)
                        {
                            var nameAttribute = settingNode.Attribute(_nodeAttributeName);

                            if (nameAttribute != null)
                            {
                                string nameString = nameAttribute.Value;

                                switch (nameString)
                                {
                                    case _node_Name_Value_Path:
                                        config.Path = settingNode.Value;
                                        break;
                                    case _node_Name_Value_Signature:
                                        config.Signature = settingNode.Value;
                                        break;
                                    case _node_Name_Value_Args:
                                        config.Args = settingNode.Value;
                                        break;
                                    case _node_Name_Value_ExpireAfter:
                                        // The value is converted to UTC through its offset;
                                        // DateTimeOffset.TryParse takes text without an offset in
                                        // the local offset. Unparseable text leaves ExpireAfter at
                                        // DateTime.MinValue, which hasExpired treats as already
                                        // past.
                                        DateTimeOffset expireTime = DateTimeOffset.MinValue;
                                        if (DateTimeOffset.TryParse(settingNode.Value, out expireTime))
                                        {
                                            config.ExpireAfter = expireTime.UtcDateTime;
                                        }
                                        break;
                                    case _node_Name_Value_Type:
                                        config.Type = settingNode.Value;
                                        break;
                                    case _node_Name_Value_MaxRuns:
                                        // Negative or non-numeric text fails uint.TryParse and
                                        // keeps the default of 1. "0" is accepted and makes
                                        // hasRunMaxTimes true from the start.
                                        uint maxRuns = 0;
                                        if (uint.TryParse(settingNode.Value, out maxRuns))
                                        {
                                            config.MaxRuns = maxRuns;
                                        }
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                    }
                }
                return config;
            }


            // Properties //
            public string Path
            { get; set; } = string.Empty;
            public string Signature
            { get; set; } = string.Empty;
            public string Args
            { get; set; } = string.Empty;
            /// <summary>
            /// The MinValue default means a config with no valid expireafter setting is never
            /// valid.
            /// </summary>
            public DateTime ExpireAfter
            { get; set; } = DateTime.MinValue;
            public string Type
            { get; set; } = string.Empty;
            /// <summary>
            /// With the default of 1, the tool stays valid until the first Run that passes the file
            /// checks raises its counter.
            /// </summary>
            public uint MaxRuns
            { get; set; } = 1;

            /// <summary>
            /// InitFrom never sets this. The caller must fill it with the local file path before
            /// Run; otherwise the File.Exists check fails and Run returns 1.
            /// </summary>
            public string PostInstallToolLocalPath
            { get; set; } = string.Empty;

            /// <summary>
            /// Compares in UTC: the config is unexpired while the current UTC time is at or before
            /// ExpireAfter.
            /// </summary>
            private bool hasExpired()
            {
                return (DateTime.UtcNow > ExpireAfter);
            }

            /// <summary>
            /// Reads the persisted count for this Signature, so settings with the same signature
            /// share one counter.
            /// </summary>
            private bool hasRunMaxTimes()
            {
                return (UpdaterUtils.GetPostInstallerRunCount(Signature) >= MaxRuns);
            }

            /// <summary>
            /// All three conditions must hold. Run does not call this itself.
            /// </summary>
            public bool isValid()
            {
                return ((!hasExpired()) && (!hasRunMaxTimes()) && !string.IsNullOrEmpty(Path));
            }

            /// <summary>
            /// Launches the tool only when the local file exists, passes Utils.IsSignedByTorritix,
            /// and matches Signature through Utils.isFileMD5Matched. It returns 1 when a check
            /// fails or the launch throws; otherwise it returns the code from
            /// ProcessHelper.LaunchApp.
            /// </summary>
            public int Run(string additionalArgs = null)
            {
                int exitCode = 1;

                if (System.IO.File.Exists(PostInstallToolLocalPath) &&
                    Utils.IsSignedByTorritix(PostInstallToolLocalPath) &&
                    Utils.isFileMD5Matched(PostInstallToolLocalPath, Signature))
                {
                    if (!string.IsNullOrEmpty(additionalArgs))
                    {
                        // additionalArgs replaces Args rather than being appended, and the new
                        // value stays on the instance for later runs.
                        Args = @"" + additionalArgs;
                    }

                    Utils.Log.Info($"Ready to run post install action: {PostInstallToolLocalPath} {((string.IsNullOrEmpty(Args)) ? " " : Args)}");

                    try
                    {
                        exitCode = ProcessHelper.LaunchApp(PostInstallToolLocalPath, Args, 60, null, ".", ProcessWindowStyle.Hidden, true, false, false);

                        Utils.Log.Info($"Finished to run custom action: {PostInstallToolLocalPath} {((string.IsNullOrEmpty(Args)) ? " " : Args)} with exit code {exitCode}");
                    }
                    catch (Exception ex)
                    {
                        Utils.Log.Error("Error occured while run post install action: " + ex.Message);
                    }
                    finally
                    {
                        // The count is raised in finally, so a launch that throws still uses up a
                        // run, while calls stopped by the file checks do not count. Example: with
                        // MaxRuns 2 and a count of 1 before, this call makes the count 2 and
                        // isValid turns false.
                        uint runCount = UpdaterUtils.GetPostInstallerRunCount(Signature);
                        UpdaterUtils.SetPostInstallerRunCount(Signature, ++runCount);
                    }
                }
                return exitCode;
            }
        }
    }
}
