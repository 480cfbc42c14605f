/*
 * Reads a driver bundle description into a flat list of Platform records. Parse checks the file,
 * GetRootNode loads it and takes the first component element, and GetPlatforms hands each version
 * child to ParseVersion. ParseVersion reads the version's revision, url, sha256 and category once,
 * then emits one Platform per platform ID listed under it. A version naming three platforms
 * therefore yields three records sharing those values. Versions that fail to parse are dropped
 * without failing the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using utilities;

namespace excaliburehelper
{
    /// <summary>
    /// One bundle entry per BIOS ID. BiosID is trimmed and upper-cased, Category is lower-cased,
    /// and URL and Sha256 are trimmed; URL, Sha256 and Category may be null when their nodes are
    /// absent.
    /// </summary>
    public class Platform
    {
        public string BiosID;
        public uint Revision;
        public string Category;
        public string URL;
        public string Sha256;
    }

    public class DriverBundle
    {
        private const string Root_Component = "component";

        private const string Node_Version = "version";
        private const string Node_Platforms = "platforms";
        private const string Node_Platform = "platform";
        private const string Node_Category = "category";
        private const string Node_URL = "url";

        private const string Attr_Revision = "revision";
        private const string Attr_Sha256 = "sha256";

        /// <summary>
        /// Returns null for a blank or missing path or when no component element can be read.
        /// Otherwise it returns a list, possibly empty.
        /// </summary>
        public static List<Platform> Parse(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                Utils.Log.Warning("DriverBundle Parse, fileName is null!");
                return null;
            }

            if(!File.Exists(fileName))
            {
                Utils.Log.Warning("DriverBundle Parse, fileName doesn't exist!");
                return null;
            }

            // GetRootNode checks that the file exists again, so it keeps its own precondition when
            // called alone.
            var node = GetRootNode(fileName, Root_Component);
            if (node == null)
                return null;

            return GetPlatforms(node);
        }

        private static XmlNode GetRootNode(string fileName, string rootName)
        {
            if (!File.Exists(fileName))
            {
                Utils.Log.Warning("DriverBundle GetRootNode, fileName doesn't exist!");
                return null;
            }

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(fileName);
                // Searches the whole document and takes the first component element, ignoring any
                // others. Load errors are logged and give null.
                XmlNodeList nodeList = doc.GetElementsByTagName(rootName);
                if (nodeList == null || (nodeList != null && nodeList.Count <= 0))
                {
                    Utils.Log.Warning("DriverBundle GetRootNode, root is empty!");
                    return null;
                }
                
                return nodeList[0];
            }
            catch(Exception ex)
            {
                Utils.Log.Error("DriverBundle GetRootNode, exception is " + ex.ToString());
            }

            return null;
        }

        private static List<string> GetPlatformIDs(XmlNode node)
        {
            if(node == null)
            {
                Utils.Log.Warning("DriverBundle GetPlatformID, node is null!");
                return null;
            }

            // Platform IDs come from platforms/platform under the version node.
            var platformsNode = Utils.SelectSingleNode(node, Node_Platforms);

            var list = Utils.SelectNodes(platformsNode, Node_Platform);
            if (list == null)
            {
                Utils.Log.Warning("DriverBundle GetPlatformID, platforms is empty!");
                return null;
            }

            var rList = new List<string>();
            try
            {
                foreach(XmlNode n in list)
                {
                    // IDs are trimmed and upper-cased, so " abc1 " becomes ABC1; blank IDs are
                    // skipped.
                    var id = n.InnerText?.Trim().ToUpper();
                    if (!string.IsNullOrWhiteSpace(id))
                        rList.Add(id);
                }
            }
            catch (Exception ex)
            {
                Utils.Log.Error("DriverBundle GetPlatformIDs, exception is " + ex.ToString());
            }

            return rList;
        }
       
        private static List<Platform> ParseVersion(XmlNode node)
        {
            var rList = new List<Platform>();

            List<string> platformIDs = null;
            uint revision = 0;
            string category = string.Empty;
            string url = string.Empty;
            string sha256 = string.Empty;

            // revision must parse as an unsigned integer such as 12. A missing, negative or
            // non-numeric value rejects the whole version, because TryParse fails on null as well
            // as on bad text.
            if (!uint.TryParse(node.Attributes[Attr_Revision]?.Value?.Trim(), out revision))
            {
                Utils.Log.Error("DriverBundle ParseVersion, revision get failed!");
                return null;  
            }

            try
            {
                var urlNode = Utils.SelectSingleNode(node, Node_URL);
                // An absent url node leaves url and sha256 null rather than empty, overwriting the
                // empty defaults above.
                url = urlNode?.InnerText?.Trim();
                sha256 = urlNode?.Attributes[Attr_Sha256]?.Value?.Trim();

                // Category is lower-cased, while platform IDs are upper-cased.
                category = Utils.SelectSingleNode(node, Node_Category)?.InnerText?.Trim()?.ToLower();
            }
            catch(Exception ex)
            {
                Utils.Log.Error("DriverBundle ParseVersion of urlNode, exception is " + ex.ToString());
                return null;
            }

            platformIDs = GetPlatformIDs(node);
            // A version with no usable IDs gives null, which GetPlatforms skips.
            if (platformIDs == null || platformIDs.Any() == false)
            {
                Utils.Log.Warning("DriverBundle ParseVersion, platformIDs is empty!");
                return null;
            }
            
            try
            {
                foreach(var id in platformIDs)
                {
                    rList.Add(new Platform()
                    {
                        BiosID = id,
                        Revision = revision,
                        Category = category,
                        URL = url,
                        Sha256 = sha256,
                    });
                }
            }
            catch (Exception ex)
            {
                Utils.Log.Error("DriverBundle ParseVersion, exception is " + ex.ToString());
            }

            return rList;
        }

        private static List<Platform> GetPlatforms(XmlNode node)
        {
            if (node == null)
            {
                Utils.Log.Warning("DriverBundle GetPlatforms, node is null!");
                return null;
            }

            // Only version elements matched under component are read. A null lookup gives null,
            // while an exception midway keeps the records gathered so far.
            var versions = Utils.SelectNodes(node, Node_Version);
            if (versions == null)
            {
                Utils.Log.Warning("DriverBundle GetPlatforms, versions is null!");
                return null;
            }

            var rList = new List<Platform>();
            try
            {
                foreach (XmlNode v in versions)
                {
                    var vList = ParseVersion(v);
                    if(vList != null)
                        rList.AddRange(vList);
                }
            }
            catch(Exception ex)
            {
                Utils.Log.Error("DriverBundle GetPlatforms, exception is " + ex.ToString());
            }

            return rList;
        }
    }

}
