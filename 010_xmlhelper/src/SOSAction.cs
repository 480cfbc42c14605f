/*
 * Writes and reads actions.xml in an SOS folder, the document carrying copy, delete and
 * registry-change actions. Build turns the three lists into an "action" root with a copies
 * section, written even when empty, plus deletenodes and registryChanges sections for non-null
 * lists, and saves it. Parse loads the same document and rebuilds the lists section by section; a
 * bad entry nulls only its own list and stops that section. The element names below are shared by
 * both methods, so a change on one side must be matched on the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using System.Xml.Linq;
using utilities;
using xmlhelper;

namespace xmlhelper
{
    public class SOSAction
    {
        /// <summary>
        /// Stored directly in sosFullPath, joined with a Windows separator before normalization.
        /// </summary>
        private const string FileName = "actions.xml";
        /// <summary>
        /// Root element; the registry action element uses the same name, which does not clash
        /// because Parse only looks up direct children of each element.
        /// </summary>
        private const string NodeTag_root = "action";

        //copies item node tag & attribute
        private const string NodeTag_copies                 = "copies";
        private const string NodeTag_copies_copy            = "copy";
        private const string NodeTag_copy_source_file       = "source_file";
        private const string NodeTag_copy_source_directory  = "source_directory";
        private const string NodeTag_copy_target_path       = "target_path";
        /// <summary>
        /// Attribute on target_path holding the copy's target partition; Parse reads it back as a
        /// string.
        /// </summary>
        private const string NodeTag_target_path_attribute_partition = "partition";
        private const string NodeTag_copy_container         = "container";
        /// <summary>
        /// Written by Build for every copy; Parse treats it as optional and uses false when it is
        /// missing or unparsable.
        /// </summary>
        private const string NodeTag_driverInject           = "driverInject";

        //delete nodes tag & attribute
        private const string NodeTag_delete_nodes    = "deletenodes";
        private const string NodeTag_delete_node     = "deletenode";
        /// <summary>
        /// Shared by delete and registry-change nodes; Parse's registry branch uses the same text
        /// as a literal.
        /// </summary>
        private const string NodeTag_partition       = "partition";
        /// <summary>
        /// Written as "True" or "False" from bool.ToString; Parse reads it with bool.TryParse and
        /// falls back to false on other text.
        /// </summary>
        private const string NodeTag_ShouldMirror    = "ShouldMirror";
        private const string NodeTag_register        = "register";
        /// <summary>
        /// Same text as NodeTag_copy_target_path, so copy and delete entries use one element name.
        /// </summary>
        private const string NodeTag_target_path     = "target_path";
        private const string NodeTag_new_data        = "newdata";

        //registry change information
        private const string NodeTag_registry_change_nodes = "registryChanges";
        private const string NodeTag_registry_change_node  = "registryChange";
        private const string NodeTag_registry_target_node  = "target";
        private const string NodeTag_registry_action_node  = "action";
        private const string NodeTag_registry_object_node  = "object";
        private const string NodeTag_registry_hive         = "hive";
        private const string NodeTag_registry_path         = "path";
        /// <summary>
        /// Action name and object name share "name"; an Element lookup on an action sees only its
        /// direct child, never the one inside object.
        /// </summary>
        private const string NodeTag_registry_ActionName = "name";
        private const string NodeTag_registry_ObjectType = "type";
        private const string NodeTag_registry_ObjectName = "name";
        private const string NodeTag_registry_ObjectKind = "kind";
        private const string NodeTag_registry_ObjectValue = "value";
        /// <summary>
        /// Optional like type, name, kind and value: Build writes each only when not blank, and
        /// Parse leaves a missing one null.
        /// </summary>
        private const string NodeTag_registry_ObjectOldName = "name_old";

        /// <summary>
        /// Returns true only when the folder can be prepared and the document saves. A null copies
        /// list becomes empty so the copies section is always written, which lets Parse report
        /// success for a document with nothing else in it; null delNodes or regChangeNodes leave
        /// their sections out, while empty lists write empty sections.
        /// </summary>
        public static bool Build(string sosFullPath,
                                 List<SOSCopyItem> copies,
                                 List<DeleteNodeInfo> delNodes,
                                 List<RegistryChangeInfo> regChangeNodes)
        {
            // CreateDirectory throws rather than returning on failure, and nothing in this method
            // catches it.
            Directory.CreateDirectory(sosFullPath);
            string xmlFileFullPath = Utils.UnifyFileFullName(sosFullPath + Utils.PATH_SEPARATOR_WINDOWS_STRING + FileName);
            if (copies == null)
            {
                copies = new List<SOSCopyItem>();
                Utils.Log.Info("SOSAction copies is null!");
            }
            bool isSuccessful = Utils.CreateFileDirectory(xmlFileFullPath);
            if (isSuccessful)
            {
                //copies node
                string TagName_root = NodeTag_root; // "action";
                XElement copyNodes = new XElement(NodeTag_copies);
                // Child order is fixed here, but Parse finds children by name, so order does not
                // matter on reading.
                foreach (SOSCopyItem copyInfo in copies)
                {
                    string optFileNodeName = null;
                    // Directories are written under a different tag, and Parse reads either.
                    if (copyInfo.IsFile)
                    {
                        optFileNodeName = NodeTag_copy_source_file;
                    }
                    else
                    {
                        optFileNodeName = NodeTag_copy_source_directory;
                    }
                    XElement source = new XElement(optFileNodeName, copyInfo.SourcePath);
                    XElement container = new XElement(NodeTag_copy_container, copyInfo.Container);
                    // An XElement with bool content writes "true" or "false", which bool.Parse
                    // accepts when reading back.
                    XElement driverInject = new XElement(NodeTag_driverInject, copyInfo.DriverInject);
                    XElement target = new XElement(NodeTag_copy_target_path, 
                                                           new XAttribute(NodeTag_target_path_attribute_partition, copyInfo.TargetPartition),
                                                           copyInfo.TargetPath);
                    XElement copyNodeElement = new XElement(NodeTag_copies_copy);
                    copyNodeElement.Add(source);
                    copyNodeElement.Add(container);
                    copyNodeElement.Add(driverInject);
                    copyNodeElement.Add(target);
                    copyNodes.Add(copyNodeElement);
                }

                // The root starts with the copies section; the other sections are appended after
                // it only when their lists are not null.
                XElement nodesRoot = new XElement(TagName_root, copyNodes);

                // delete nodes.
                XElement deleteNodes = new XElement(NodeTag_delete_nodes);
                if (delNodes != null )
                {
                    Utils.Log.Debug("deletecount " + delNodes.Count);
                    foreach (DeleteNodeInfo nodeInfo in delNodes)
                    {
                        // The partition enum is written as text through Backend.convertPart, and
                        // Parse maps it back with the overload taking a string.
                        XElement nodePartition = new XElement(NodeTag_partition, Backend.convertPart(nodeInfo.Partition));
                        XElement nodeContainer = new XElement(NodeTag_copy_container, nodeInfo.Container);
                        // bool.ToString gives "True" or "False", which bool.Parse in Parse reads
                        // back case-insensitively.
                        XElement nodeIsReg = new XElement(NodeTag_register, nodeInfo.IsRegisterKey.ToString());
                        XElement nodeTargetPath = new XElement(NodeTag_target_path, nodeInfo.TargetPath);
                        XElement nodeNewData = new XElement(NodeTag_new_data, nodeInfo.NewData);
                        XElement nodeShouldMirror = new XElement(NodeTag_ShouldMirror, nodeInfo.IsMirror.ToString());

                        // IfNewRelease is not written, so it does not survive a Build and Parse
                        // round trip.
                        XElement deleteNode = new XElement(NodeTag_delete_node);
                        deleteNode.Add(nodePartition);
                        deleteNode.Add(nodeContainer);
                        deleteNode.Add(nodeIsReg);
                        deleteNode.Add(nodeTargetPath);
                        deleteNode.Add(nodeNewData);
                        deleteNode.Add(nodeShouldMirror);
                        deleteNodes.Add(deleteNode);
                    }
                    nodesRoot.Add(deleteNodes);
                }

                // registry change nodes.
                XElement registryChangeNodes = new XElement(NodeTag_registry_change_nodes);
                /*<registryChanges>
		            <registryChange>
				        < partition >install</partition>
				        <container>\windows</container>
				        <target>
					        <hive>HKEY_LOCAL_MACHINE</hive>
					        <path>SYSTEM\Setup</path>
					        <action>
						        <name>UpdatePageSize</name>
						        <object>
							        <type>PageSize</type>
							        <name>Settings</name>
							        <kind>DWORD</kind>
							        <value>4</value>
							        <name_old>MaxSize</name_old>
						        </object>
					        </action>
				        </target>
                    </registryChange>
                 </registryChanges>*/
                if (regChangeNodes != null)
                {
                    Utils.Log.Debug("regChangecount " + regChangeNodes.Count);
                    // Each change nests as registryChange, target, action, object, one element per
                    // TargetInfo, ActionInfo and RegObjectInfo, mirroring the sample above.
                    foreach(RegistryChangeInfo changeInfo in regChangeNodes)
                    {
                        XElement changePartition = new XElement(NodeTag_partition, Backend.convertPart(changeInfo.Partition));
                        XElement changeContainer = new XElement(NodeTag_copy_container, changeInfo.Container);
                        XElement regChangeNode = new XElement(NodeTag_registry_change_node);
                        regChangeNode.Add(changePartition);
                        regChangeNode.Add(changeContainer);
                        foreach(TargetInfo targetInfo in changeInfo.TargetInfos) 
                        {
                            XElement targetHive = new XElement(NodeTag_registry_hive, targetInfo.Hive);
                            XElement targetPath = new XElement(NodeTag_registry_path, targetInfo.Path);
                            XElement targetNode = new XElement(NodeTag_registry_target_node);
                            targetNode.Add(targetHive);
                            targetNode.Add(targetPath);
                            foreach(ActionInfo actInfo in targetInfo.ActionInfos)
                            {
                                XElement actionName = new XElement(NodeTag_registry_ActionName, actInfo.Name);
                                XElement actionNode = new XElement(NodeTag_registry_action_node);
                                actionNode.Add(actionName);
                                foreach(RegObjectInfo objInfo in actInfo.ObjInfos)
                                {
                                    XElement objectNode = new XElement(NodeTag_registry_object_node);
                                    // Blank object fields are left out, and Parse reads missing
                                    // ones as null, so an empty or whitespace value comes back as
                                    // null.
                                    if (!string.IsNullOrWhiteSpace(objInfo.Type))
                                    {
                                        XElement objectType = new XElement(NodeTag_registry_ObjectType, objInfo.Type);
                                        objectNode.Add(objectType);
                                    }
                                    if (!string.IsNullOrWhiteSpace(objInfo.Name))
                                    {
                                        XElement objectName = new XElement(NodeTag_registry_ObjectName, objInfo.Name);
                                        objectNode.Add(objectName);
                                    }
                                    if (!string.IsNullOrWhiteSpace(objInfo.Kind))
                                    {
                                        XElement objectKind = new XElement(NodeTag_registry_ObjectKind, objInfo.Kind);
                                        objectNode.Add(objectKind);
                                    }
                                    if (!string.IsNullOrWhiteSpace(objInfo.Value))
                                    {
                                        XElement objectValue = new XElement(NodeTag_registry_ObjectValue, objInfo.Value);
                                        objectNode.Add(objectValue);
                                    }
                                    if (!string.IsNullOrWhiteSpace(objInfo.OldName))
                                    {
                                        XElement objectOldName = new XElement(NodeTag_registry_ObjectOldName, objInfo.OldName);
                                        objectNode.Add(objectOldName);
                                    }
                                    actionNode.Add(objectNode);
                                }
                                targetNode.Add(actionNode);
                            }
                            regChangeNode.Add(targetNode);
                        }
                        registryChangeNodes.Add(regChangeNode);
                    }
                    nodesRoot.Add(registryChangeNodes);
                }

                // save xml file
                XDocument sosActionDoc = new XDocument(nodesRoot);
                try
                {
                    // Save replaces any existing actions.xml; a write error is caught, logged and
                    // returned as false.
                    sosActionDoc.Save(xmlFileFullPath);
                    isSuccessful = true;
                }
                catch (Exception ex)
                {
                    isSuccessful = false;
                    Utils.Log.Fatal("doc.Save exception:" + ex);
                }
            }
            else
            {
                Utils.Log.Fatal("CreateFileDirectory(xmlFileFullPath) failed Path:" + xmlFileFullPath);
            }

            Utils.Log.Info("SOSAction.Build isSuccessful:" + isSuccessful.ToString());
            return isSuccessful;
        }

        /// <summary>
        /// Returns false with all three outputs null when actions.xml is missing. Otherwise the
        /// first section present sets success, and a later one can keep it or, on a bad entry,
        /// clear it. A list stays null when its section has no entries, so callers must handle null
        /// rather than an empty list.
        /// </summary>
        public static bool Parse(string sosFullPath,
                                 out List<SOSCopyItem> copies,
                                 out List<DeleteNodeInfo> delNodes,
                                 out List<RegistryChangeInfo> registryChanges)
        {
            string xmlFileFullPath = Utils.UnifyFileFullName(sosFullPath + Utils.PATH_SEPARATOR_WINDOWS_STRING + FileName);
            Utils.Log.FatalIf(!string.IsNullOrWhiteSpace(xmlFileFullPath) && File.Exists(xmlFileFullPath), null);

            bool isSuccessful = false;
            // Outputs are nulled before the existence check so every return path assigns them.
            copies = null;
            delNodes = null;
            registryChanges = null;
            if (!File.Exists(xmlFileFullPath))
            {
                Utils.Log.Warning("SOS Actions xml doesn't exist:" + xmlFileFullPath);
                Utils.Log.Info("SOSAction.Parse isSuccessful:" + isSuccessful.ToString());
                return isSuccessful;
            }
            // Load sits outside any try, so unreadable or malformed XML throws out of this method
            // instead of returning false.
            XElement doc = XDocument.Load(xmlFileFullPath).Root;

            // copies
            XElement copyNodes = doc.Element(NodeTag_copies);
            Utils.Log.FatalIf(copyNodes != null, null);
            if (copyNodes != null)
            {
                IEnumerable<XElement> readNodes = copyNodes.Elements(NodeTag_copies_copy);
                // Success is set as soon as the section exists, even when it has no copy elements;
                // copies then stays null.
                isSuccessful = true;
                Utils.Log.InfoIf(readNodes != null, "copyNodes is null");
                if (readNodes != null)
                {
                    List<XElement> lstCopyNodes = readNodes.ToList();
                    Utils.Log.InfoIf((lstCopyNodes != null && 0 < lstCopyNodes.Count), "copyNodesList is empty");
                    if (lstCopyNodes != null && 0 < lstCopyNodes.Count)
                    {
                        copies = new List<SOSCopyItem>();
                        foreach(var node in lstCopyNodes)
                        {
                            try
                            {
                                //"source_file" or "source_directory";
                                XElement xeSource = node.Element(NodeTag_copy_source_file) ?? node.Element(NodeTag_copy_source_directory);
                                // A copy with neither source tag, or with no container,
                                // target_path or partition attribute, throws here or below and
                                // fails the whole copies section.
                                string strSourcePath = xeSource.Value;
                                XElement xeTarget = node.Element(NodeTag_copy_target_path);

                                string strContainer = node.Element(NodeTag_copy_container).Value;
                                XElement xeDriverInject = node.Element(NodeTag_driverInject);
                                bool bDriverInject = false;
                                // driverInject is optional: missing or unparsable text leaves
                                // false, and a parse error is only logged.
                                if (xeDriverInject != null)
                                {
                                    try
                                    {
                                        bDriverInject = bool.Parse(xeDriverInject.Value);
                                    }
                                    catch (Exception ex)
                                    {
                                        Utils.Log.Error("driver inject node value parse error:" + ex);
                                    }
                                }

                                string strTargetPath = xeTarget.Value;
                                string strTargetPartition = xeTarget.Attribute(NodeTag_target_path_attribute_partition).Value;
                                // IsFile is true when the element found was source_file; a
                                // source_directory element gives a directory copy.
                                SOSCopyItem copyInfo = new SOSCopyItem(strSourcePath, strTargetPartition, strTargetPath, strContainer, bDriverInject, xeSource.Name == NodeTag_copy_source_file);
                                bDriverInject = false;
                                copies.Add(copyInfo);
                            }
                            catch (Exception ex)
                            {
                                // One bad entry discards all copies read so far and stops the
                                // loop; the delete and registry sections are still read.
                                copies = null;
                                isSuccessful = false;
                                Utils.Log.Fatal("Parse CopyItem Exception:" + ex);
                                break;
                            }
                        }
                    }
                }
            }

            // delete nodes
            XElement deleteNodes = doc.Element(NodeTag_delete_nodes);
            if (deleteNodes != null)
            {
                IEnumerable<XElement> readNodes = deleteNodes.Elements(NodeTag_delete_node);
                // A later section sets success only when no earlier section was read, so an
                // earlier failed section is not hidden.
                isSuccessful = isSuccessful || copyNodes == null;
                if (readNodes != null)
                {
                    List<XElement> lstNodes = readNodes.ToList();
                    if (lstNodes != null && 0 < lstNodes.Count)
                    {
                        delNodes = new List<DeleteNodeInfo>();
                        foreach (var node in lstNodes)
                        {
                            try
                            {
                                PartitionType partition = Backend.convertPart(node.Element(NodeTag_partition).Value);
                                string container = node.Element(NodeTag_copy_container).Value;
                                // register must read as a bool or the entry throws; Build writes
                                // "True" or "False".
                                bool bReg = bool.Parse(node.Element(NodeTag_register).Value);
                                string strTargetPath = node.Element(NodeTag_target_path).Value;
                                string strData = node.Element(NodeTag_new_data).Value;
                                bool bMirror = false;
                                // An unparsable ShouldMirror value falls back to false instead of
                                // failing the entry.
                                if (!bool.TryParse(node.Element(NodeTag_ShouldMirror).Value, out bMirror))
                                {
                                    bMirror = false; 
                                }
                                Utils.Log.Debug("IsMirror: " + bMirror.ToString());

                                // ifNewRelease is not passed, so every parsed node has it false.
                                DeleteNodeInfo nodeInfo = new DeleteNodeInfo(partition, bReg, strTargetPath, strData, container, bMirror);
                                delNodes.Add(nodeInfo);
                            }
                            catch (Exception ex)
                            {
                                // A bad delete node nulls delNodes and clears success, but copies
                                // already read are kept.
                                delNodes = null;
                                isSuccessful = false;
                                Utils.Log.Fatal("Parse CopyItem Exception:" + ex);
                                break;
                            }
                        }
                    }
                }
            }

            /* Sample
            *<registryChanges>
		    *    <registryChange>
				*    <partition>log</partition>
				*    <container>\Windows\System32\winevt\Logs</container>
				*    <target>
					*    <hive>HKEY_LOCAL_MACHINE</hive>
					*    <path>SYSTEM\ControlSet001\Services\EventLog\System\dummy</path>
					*    <action>
						*    <name>NestedRule1 Ex 2B</name>
						*    <object>
							*    <type>EventSize</type>
							*    <name>MaxSize</name>
							*    <kind>DWORD</kind>
							*    <value>7D0000</value>
							*    <name_old>Settingsss</name_old>
						*    </object>
					*    </action>
					*    <action>
						*    <name>NestedRule1 Ex 2</name>
						*    <object>
							*    <type>EventSize</type>
							*    <name>MaxSize</name>
							*    <kind>DWORD</kind>
							*    <value>400000</value>
							*    <name_old>Settingsss</name_old>
						*    </object>
					*    </action>
				*    </target>
		    *    </registryChange>
	        *</registryChanges>
            */
            XElement registryNodes = doc.Element(NodeTag_registry_change_nodes);
            if (registryNodes != null)
            {
                IEnumerable<XElement> readRegistryNodes = registryNodes.Elements(NodeTag_registry_change_node);
                // E.g. copies parsed but a delete node failed: false || false stays false; a
                // document with only registryChanges: false || (true && true) gives true.
                isSuccessful = isSuccessful || (copyNodes == null && deleteNodes == null);
                if (readRegistryNodes != null)
                {
                    List<XElement> lstNodes = readRegistryNodes.ToList();
                    if (lstNodes != null && 0 < lstNodes.Count)
                    {
                        registryChanges = new List<RegistryChangeInfo>();
                        foreach (var node in lstNodes)
                        {
                            try
                            {
                                PartitionType partition = Backend.convertPart(node.Element("partition").Value);
                                string container = node.Element(NodeTag_copy_container).Value;
                                List<TargetInfo> targetInfoList = new List<TargetInfo>();
                                IEnumerable<XElement> targetNodes = node.Elements(NodeTag_registry_target_node);
                                if (targetNodes != null)
                                {
                                    List<XElement> targetlist = targetNodes.ToList();
                                    if (targetlist != null && 0 < targetlist.Count)
                                    {
                                        foreach(var targetnode in targetlist)
                                        {
                                            // hive and path are required; a target without them
                                            // throws and fails the whole registry section.
                                            string targetHive = targetnode.Element(NodeTag_registry_hive).Value;
                                            string targetPath = targetnode.Element(NodeTag_registry_path).Value;
                                            List<ActionInfo> actionInfoList = new List<ActionInfo>();
                                            IEnumerable<XElement> actionNodes = targetnode.Elements(NodeTag_registry_action_node);
                                            if (actionNodes != null)
                                            {
                                                List<XElement> actionlist = actionNodes.ToList();
                                                if (actionlist != null && 0 < actionlist.Count)
                                                {
                                                    foreach (var actionnode in actionlist)
                                                    {
                                                        // Each action needs a name; its objects are
                                                        // optional, so an action without object elements
                                                        // keeps an empty list.
                                                        string actionName = actionnode.Element(NodeTag_registry_ActionName).Value;
                                                        List<RegObjectInfo> regObjInfoList = new List<RegObjectInfo>();
                                                        IEnumerable<XElement> objectNodes = actionnode.Elements(NodeTag_registry_object_node);
                                                        if (objectNodes != null)
                                                        {
                                                            List<XElement> registrylist = objectNodes.ToList();
                                                            if (registrylist != null && 0 < registrylist.Count)
                                                            {
                                                                foreach (var registrynode in registrylist)
                                                                {
                                                                    string regObjType = null;
                                                                    string regObjName = null;
                                                                    string regObjKind = null;
                                                                    string regObjValue = null;
                                                                    string regObjOldName = null;
                                                                    // Each object field is optional and stays null when
                                                                    // its element is missing.
                                                                    if (registrynode.Element(NodeTag_registry_ObjectType) != null)
                                                                    {
                                                                        regObjType = registrynode.Element(NodeTag_registry_ObjectType).Value;
                                                                    }
                                                                    if (registrynode.Element(NodeTag_registry_ObjectName) != null)
                                                                    {
                                                                        regObjName = registrynode.Element(NodeTag_registry_ObjectName).Value;
                                                                    }
                                                                    if (registrynode.Element(NodeTag_registry_ObjectKind) != null)
                                                                    {
                                                                        regObjKind = registrynode.Element(NodeTag_registry_ObjectKind).Value;
                                                                    }
                                                                    if (registrynode.Element(NodeTag_registry_ObjectValue) != null)
                                                                    {
                                                                        regObjValue = registrynode.Element(NodeTag_registry_ObjectValue).Value;
                                                                    }
                                                                    if (registrynode.Element(NodeTag_registry_ObjectOldName) != null)
                                                                    {
                                                                        regObjOldName = registrynode.Element(NodeTag_registry_ObjectOldName).Value;
                                                                    }
                                                                    RegObjectInfo registryObjInfo = new RegObjectInfo(
                                                                        regObjType, regObjName, regObjKind, regObjValue, regObjOldName);
                                                                    regObjInfoList.Add(registryObjInfo);
                                                                }
                                                            }
                                                        }
                                                        ActionInfo actInfo = new ActionInfo(actionName, regObjInfoList);
                                                        actionInfoList.Add(actInfo);
                                                    }
                                                }

                                            }
                                            // A target with no action elements is still added,
                                            // with an empty action list.
                                            TargetInfo targetInfo = new TargetInfo(targetHive, targetPath, actionInfoList);
                                            targetInfoList.Add(targetInfo);
                                        }
                                    }
                                }
                                // Entries keep document order, since each list is appended as its
                                // nodes are read.
                                RegistryChangeInfo registryInfo = new RegistryChangeInfo(partition, container, targetInfoList);
                                registryChanges.Add(registryInfo);
                            }
                            catch (Exception ex)
                            {
                                // One bad registry entry discards every registry change read so
                                // far; copies and delete nodes from the earlier sections stay as
                                // read.
                                registryChanges = null;
                                isSuccessful = false;
                                Utils.Log.Fatal("Parse registry change items Exception:" + ex);
                                break;
                            }
                        }
                    }
                }
            }

            // The returned flag can be false while some outputs are filled, e.g. copies read but a
            // delete node failed, so callers must check each list for null.
            Utils.Log.Info("SOSAction.Parse isSuccessful:" + isSuccessful.ToString());
            return isSuccessful;
        }
    }
}
