/*
 * Builds an UpdateRequirement from a signed property-override XML file. The file is copied to a
 * temp file, loaded from that copy and signature-checked through UpdateChecker.verifyManifest;
 * then the block whose biosid matches the platform ID, or else an "any" block, supplies the DUP
 * minimum version, OS version bounds and exclusion flag. Every buildbranch entry in the document
 * is pushed into the SystemBuildInfo singleton, and the silent-update agent version range is read
 * last. GetInstanceFromFile returns null when loading fails, the signature is not valid, or no
 * biosid block applies.
 */
using System;
using System.IO;
using System.Xml;
using utilities;
using Excal;

namespace PrisaRix
{
    public class UpdateRequirement
    {
        /// <summary>
        /// Element and key names looked up in the property file; iSexcludedAttributeName serves
        /// both as an attribute name on property elements and as a property key value.
        /// </summary>
        private const string biosTagName = "biosid";
        private const string propertyNodeName = "property";
        private const string iSexcludedAttributeName = "isexcluded";
        private const string requiredOSMinVersion = "requiredosversion.minversion";
        private const string requiredOSMaxVersion = "requiredosversion.maxversion";
        private const string requiredDUPMinVersion = "requireddupversion.minversion";
        private const string buildTagName = "buildbranch";
        private const string buildNameTag = "buildname";
        private const string buildVerTag = "buildversion";

        // DSU cannot install update of dependenct agents silently,
        // these is used to define the version of the dependent agents,
        // when dependent agents updates matches the value, DSU will
        // run silent update instead of report progress.
        private const string SilentMinVersionKey = "silentupdate.if.agentminversion";
        private const string SilentMaxVersionKey = "silentupdate.if.agentmaxversion";

        /// <summary>
        /// Private so that instances only come from GetInstanceFromFile.
        /// </summary>
        private UpdateRequirement() { }

        /// <summary>
        /// Holds the platform ID read from SMbios_utils, compared against each biosid element's
        /// text.
        /// </summary>
        public string BisoID
        {
            get;
            set;
        }

        public Version DUPMinVersion
        {
            get;
            set;
        }

        public string OSMinVersion
        {
            get;
            set;
        }

        public string OSMaxVersion
        {
            get;
            set;
        }

        public bool IsExcluded
        {
            get;
            set;
        }

        // Set to null when not in use.
        // Otherwise, dependent agents be updated than the
        // min version and less than or equals max version
        // can be installed silently
        public System.Version SilentAgentMinVersion
        {
            get;
            set;
        }
        
        public System.Version SilentAgentMaxVersion
        {
            get;
            set;
        }

        public static UpdateRequirement GetInstanceFromFile(string propertyFile)
        {
            // The platform ID is read before parsing because block selection below compares
            // against it.
            UpdateRequirement cur = new UpdateRequirement();

            cur.BisoID = SMbios_utils.getPlatformID();
            Utils.Log.Debug("Get PlatformID:" + cur.BisoID);

            XmlDocument xmldoc = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the file are not fetched.
            xmldoc.XmlResolver = null;
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmldoc.NameTable);
            // Property elements live in the XML Signature namespace, so XPath queries use the "ns"
            // prefix bound here.
            nsmgr.AddNamespace("ns", "http://www.w3.org/2000/09/xmldsig#");

            string verifiedCopy = null;
            try
            {
                verifiedCopy = Path.GetTempFileName();
                // Loading and verifying the same temp copy means the signature check covers
                // exactly the bytes that were parsed, even if propertyFile changes afterwards.
                File.Copy(propertyFile, verifiedCopy, true);
                xmldoc.Load(verifiedCopy);
                Utils.Log.Debug("Load " + propertyFile + " successfully");
            }
            catch
            {
                Utils.Log.Error("Load " + propertyFile + " failed.");
                if (verifiedCopy != null)
                    File.Delete(verifiedCopy);
                return null;
            }

            bool signed;
            try
            {
                // The finally deletes the temp copy whether verification returns or throws; an
                // exception from verifyManifest still leaves this method.
                signed = UpdateChecker.verifyManifest(verifiedCopy);
            }
            finally
            {
                File.Delete(verifiedCopy);
            }
            if (!signed)
            {
                Utils.Log.Error("UpdateRequirement Signature error for property_overrides.xml");
                return null;
            }

            XmlNodeList nodeList = xmldoc.GetElementsByTagName(biosTagName);
            XmlNode target = null;
            XmlNode any = null;
            // An exact platform match wins at once. Among "any" blocks the first is kept, and each
            // later one replaces it only if its block has a property element carrying an
            // isexcluded attribute; e.g. with three "any" blocks where only the third has that
            // attribute, the third is used.
            foreach (XmlNode n in nodeList)
            {
                //Find proper override file based on exactly match BIOSID or any.
                if (n.InnerText == cur.BisoID)
                {
                    target = n;
                    break;
                }
                else if (n.InnerText == "any")
                {
                    if (any == null)
                    {
                        any = n;
                    }
                    else
                    {
                        // The biosid's grandparent is the block whose ns:property children hold
                        // this block's settings.
                        XmlNodeList propertys = n.ParentNode.ParentNode.SelectNodes("ns:property", nsmgr);
                        foreach (XmlNode node in propertys)
                        {
                            if (node.Attributes[iSexcludedAttributeName] != null)
                            {
                                any = n;
                                break;
                            }
                        }
                    }
                }
            }
            if (target == null && any == null)
            {
                return null;
            }
            else if (target == null)
            {
                target = any;
            }
            // Only properties with a key attribute count; unknown keys are ignored, and a repeated
            // key overwrites the earlier value.
            foreach (XmlNode n in target.ParentNode.ParentNode.SelectNodes("ns:property", nsmgr))
            {
                if (n.Attributes["key"] == null)
                    continue;

                switch (n.Attributes["key"].Value)
                {
                    case requiredDUPMinVersion:
                        cur.DUPMinVersion = ConvertStrToVersion(n.InnerText.Trim());
                        break;
                    case requiredOSMinVersion:
                        cur.OSMinVersion = n.InnerText.Trim();
                        break;
                    case requiredOSMaxVersion:
                        cur.OSMaxVersion = n.InnerText.Trim();
                        break;
                    case iSexcludedAttributeName:
                        // Any casing of "true" with surrounding whitespace gives true; every other
                        // text gives false.
                        cur.IsExcluded = n.InnerText.ToUpper().Trim() == "TRUE";
                        break;
                    default:
                        break;
                }
            }
            // Build entries are read from the whole document, not only from the selected block.
            nodeList = xmldoc.GetElementsByTagName(buildTagName);
            if (nodeList != null)
            {
                var buildinfoInstace = SystemBuildInfo.GetInstace();
                foreach (XmlNode buildnode in nodeList)
                {
                    XmlNode temp = Utils.SelectSingleNode(buildnode, buildNameTag);
                    if (temp == null)
                    {
                        // A build entry missing its name or version stops reading all remaining
                        // entries, not just this one.
                        break;
                    }
                    var name = temp.InnerText.Trim();
                    temp = Utils.SelectSingleNode(buildnode, buildVerTag);
                    if (temp == null)
                    {
                        break;
                    }
                    var version = temp.InnerText.Trim();
                    // A buildversion text that Version cannot parse throws out of
                    // GetInstanceFromFile.
                    buildinfoInstace.AddBuildInfo(name, new Version(version));
                }
            }

            ReadSilentAgentVersion(xmldoc, ref cur);
            return cur;
        }

        /// <summary>
        /// Each bound is set only when exactly one element with that name exists and its trimmed
        /// text is non-empty; otherwise it stays null.
        /// </summary>
        private static void ReadSilentAgentVersion(XmlDocument doc, ref UpdateRequirement ur)
        {
            string val = null;
            ur.SilentAgentMinVersion = null;
            ur.SilentAgentMaxVersion = null;
            try
            {
                var nodes = doc.GetElementsByTagName(SilentMinVersionKey);
                if (nodes != null && nodes.Count == 1)
                {
                    val = nodes[0].InnerText.Trim();
                    if (val.Length > 0)
                    {
                        ur.SilentAgentMinVersion = new System.Version(val);
                        Utils.Log.Info("ReadSilentAgentVersion min version: " + val);
                    }
                }
                nodes = doc.GetElementsByTagName(SilentMaxVersionKey);
                if (nodes != null && nodes.Count == 1)
                {
                    val = nodes[0].InnerText.Trim();
                    if (val.Length > 0)
                    {
                        ur.SilentAgentMaxVersion = new System.Version(val);
                        Utils.Log.Info("ReadSilentAgentVersion max version: " + val);
                    }
                }
            }
            catch(Exception ex)
            {
                Utils.Log.Error("read silent update version failed: " + ex);
                ur.SilentAgentMinVersion = null;
                ur.SilentAgentMaxVersion = null;
            }
        }

        private static Version ConvertStrToVersion(string verStr)
        {
            Version version = null;
            if (string.IsNullOrWhiteSpace(verStr))
            {
                version = new Version("0.0.0.0");
            }
            else
            {
                verStr = verStr.Trim();
                if ("*".Equals(verStr))
                {
                    version = new Version("0.0.0.0");
                }
                else
                {
                    try
                    {
                        version = new Version(verStr);
                    }
                    catch (Exception)
                    {
                        Utils.Log.Error("Wrong version : " + verStr);
                    }
                }
            }
            return version;
        }
    }
}
