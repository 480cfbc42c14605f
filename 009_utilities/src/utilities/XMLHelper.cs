/*
 * Loads, creates, saves and extends XML documents on disk, and merges the child elements of one
 * XML file into another. LoadXMLFile either parses an existing file or writes a new one holding a
 * declaration and a root element; CreateNode and SaveXMLFile let a caller add elements and persist
 * them. Every XmlDocument created here has XmlResolver set to null, so external resources are not
 * fetched while loading. MergeEventFile treats the last child of each document as its event
 * container and deletes the source file once the merge reports success. Failures are logged and
 * returned as null or false rather than thrown.
 */
using System.Xml;
using System;
using System.Collections;
using System.IO;

namespace utilities
{
    public class XMLHelper
    {
        /// <summary>
        /// A missing file is created on disk at once with a root element named by root, so the
        /// returned document already matches the file; an existing file is loaded as is and root is
        /// ignored. Returns null when creating or loading fails.
        /// </summary>
        public static XmlDocument LoadXMLFile(string filePath, string root = null)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            // first to check if the Xml file is existed
            if (!File.Exists(filePath))
            {
                try
                {
                    // not exitsted, try to create it
                    xmlDoc.AppendChild(xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null));
                    xmlDoc.AppendChild(xmlDoc.CreateElement(root));

                    // then save this xml 
                    xmlDoc.Save(filePath);
                    Utils.Log.Debug(string.Format("Create file {0} succeed", filePath));
                }
                catch (Exception e)
                {
                    Utils.Log.Error(string.Format("Create file {0} failed: {1}", filePath, e.Message));
                    return null;
                }
            }
            else
            {
                try
                {
                    // load this xml file
                    xmlDoc.Load(filePath);
                    Utils.Log.Debug(string.Format("Load file {0} succeed", filePath));
                }
                catch (Exception e)
                {
                    // load file failed
                    Utils.Log.Error(string.Format("Load file {0} failed: {1}", filePath, e.Message));
                    return null;
                }
            }

            return xmlDoc;
        }

        /// <summary>
        /// Returns false instead of throwing when Save fails, for example on an unwritable path;
        /// only the exception message is logged.
        /// </summary>
        public static bool SaveXMLFile(XmlDocument xmlDoc, string filePath)
        {
            try
            {
                xmlDoc.Save(filePath);
                return true;
            }
            catch (Exception e)
            {
                Utils.Log.Error(string.Format("Load file {0} failed: {1}", filePath, e.Message));
                return false;
            }
        }

        /// <summary>
        /// The append is the last step, so any earlier failure leaves parentNode unchanged.
        /// parentNode must belong to xmlDoc or AppendChild throws and false is returned. Keys are
        /// cast to string while iterating and values go through ToString, so a non-string key or
        /// null value also gives false.
        /// </summary>
        public static bool CreateNode(XmlDocument xmlDoc, XmlNode parentNode, string name, string value, Hashtable attributes = null)
        {
            try 
	        {	        
		        XmlElement xmlElement = xmlDoc.CreateElement(name);
                xmlElement.InnerText = value;
                if (attributes != null)
                {
                    foreach (string k in attributes.Keys)
                    {
                        xmlElement.SetAttribute(k, attributes[k].ToString());
                    }
                }

                parentNode.AppendChild(xmlElement);
                Utils.Log.Debug(string.Format("Create Node {0} Succeed", name));
                return true;
            }
            catch (Exception e)
            {
		        Utils.Log.Error(string.Format("Create Node {0} failed: {1}", name, e.Message));
                return false;
            }
        }

        /// <summary>
        /// Identical paths and a missing source count as success and touch neither file, and a
        /// missing destination becomes a plain copy of the source. Otherwise the source's events
        /// are appended to the destination, skipping exact duplicates and stopping once the
        /// destination holds MaxEventCount children. Whenever the result is true, the finally block
        /// deletes the source, so a successful call consumes it.
        /// </summary>
        public static bool MergeEventFile(string sourcepath, string destpath, int MaxEventCount = int.MaxValue)
        {
            // Plain string comparison, so two spellings of the same path are not seen as equal.
            if (sourcepath == destpath)
            {
                Utils.Log.Debug(string.Format("MergeEventFile path are same return {0}", sourcepath));
                return true;
            }
            if (!File.Exists(sourcepath))
            {
                Utils.Log.Info(string.Format("MergeEventFile Source file is not exist {0}", sourcepath));
                return true;
            }
            bool result = true;
            string backendFile = sourcepath;
            string destFile = destpath;
            Utils.Log.Debug(string.Format("MergeEventFile from {0} to {1}", sourcepath, destpath));
            if( !File.Exists(backendFile) )
            {
                return false;
            }

            try 
            {
                if (!File.Exists(destFile))
                {
                    File.Copy(backendFile, destFile);
                }
                else
                {
                    int event_nr = 0;
                    XmlDocument backXml = new XmlDocument();
                    XmlDocument resXml = new XmlDocument();
                    backXml.XmlResolver = null;
                    resXml.XmlResolver = null;
                    resXml.Load(destFile);
                    backXml.Load(backendFile);
                    // LastChild is used as the container, which passes over an XML declaration
                    // that comes before the root element.
                    XmlNode backRoot = backXml.LastChild;
                    if (backRoot != null && backRoot.ChildNodes != null)
                    {
                        // Merge
                        Utils.Log.Debug(string.Format( "MergeEventFile {0} to {1}",backendFile,destFile ));       

                        // A destination whose container has no children is overwritten by the
                        // source instead of merged.
                        if (resXml.LastChild == null || resXml.LastChild.ChildNodes == null 
                            || resXml.LastChild.ChildNodes.Count == 0)//the telemetry file has only invalide node like declaration or node is null
                        {
                             File.Copy(backendFile, destFile, true);
                        }
                        else
                        {
                            XmlNode backEvents = backXml.LastChild;
                            // Counting starts from the destination's existing children, so the
                            // limit caps the final total: with 3 existing events, a limit of 5 and
                            // 4 new distinct events, 2 are appended.
                            event_nr = resXml.LastChild.ChildNodes.Count;
                            Utils.Log.Info(string.Format("To be merged events. event_nr:{0}, back:{1}", event_nr, backEvents.ChildNodes.Count));
                            foreach (XmlNode node in backEvents.ChildNodes)
                            {
                                bool isAdd = true;
                                if(event_nr >= MaxEventCount)
                                {
                                    Utils.Log.Error("Too many events. Cancel adding more");
                                    break;
                                }
                                Utils.Log.Debug("To be merged: check duplicated ");       
                                foreach (XmlNode resNode in resXml.LastChild.ChildNodes)
                                {
                                    // Duplicates are found by exact OuterXml text, so a difference
                                    // only in attribute order or whitespace counts as a new event.
                                    // The check also covers nodes appended earlier in this loop,
                                    // so a repeated source event is added only once.
                                    if (resNode.OuterXml.Equals(node.OuterXml))
                                    {
                                        Utils.Log.Debug(string.Format("Same event:{0}", resNode.OuterXml));
                                        isAdd = false;
                                        break;
                                    }
                                }

                                Utils.Log.Debug(string.Format("Add {0} ", isAdd));
                                if (isAdd)
                                {
                                    Utils.Log.Debug("Add merge event ");
                                    // ImportNode deep-copies the node into resXml, since a node
                                    // owned by backXml cannot be appended to another document.
                                    resXml.LastChild.AppendChild(resXml.ImportNode(node, true));
                                    event_nr ++;
                                }
                            }
                            // Saved even when nothing was appended, for instance when the limit
                            // was already reached.
                            resXml.Save(destFile);
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                Utils.Log.Error("Merge back telemetry event faile: " + exp);       
                result = false;
            }
            finally
            {
                try
                {
                    // result also stays true when nothing was merged, such as when the source
                    // container is empty, so the source is deleted then too; only an exception
                    // keeps it. A failed delete is logged but does not change the returned value.
                    if (result)
                    {
                        Utils.Log.Info("Delete backend file."+backendFile);
                        File.Delete(backendFile);
                    }
                    else
                    {
                        Utils.Log.Warning("Since failed to merge, so don't delete backend file." + backendFile);
                    }
                }
                catch (Exception ex)
                {
                    Utils.Log.Error("delete backend file failed: " + ex);
                }
            }
         
            return result;
        }
    }
}
