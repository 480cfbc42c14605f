/*
 * Reads a cloud file list from XML. parse finds the system node under the given root. For each
 * group tag in NodeSetsList (images, drivers, apps, configs, serviceos, winresets), it asks
 * ReadEleInfo for every child element with the paired tag. Each child with non-blank trimmed text
 * becomes a CloudFileInfo whose Url is that text and whose AttrList copies the element's
 * attributes. Groups that end with no entries are dropped, and the groups that remain collect in
 * one FileListInfo in dictionary enumeration order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using utilities;
using static xmlhelper.CloudOsriConstant;

namespace xmlhelper
{
    public class CloudOSRI
    {
        private const string NodeTagSystem = "system";

        /// <summary>
        /// Maps each group container tag to the tag of its child elements. parse looks up each key
        /// under system, and ReadEleInfo reads the children named by the value.
        /// </summary>
        private static readonly Dictionary<string, string> NodeSetsList = new Dictionary<string, string>()
        {
            {NodeTagImages, NodeTagImage},
            {NodeTagDrvs, NodeTagDrv},
            {NodeTagApps, NodeTagApp},
            {NodeTagConifigSet, NodeTagConfig},
            {NodeTagSosSet, NodeTagSOS},
            {NodeTagWinreSet, NodeTagWinre},
        };

        /// <summary>
        /// infos is assigned first, so when system is missing the caller gets an empty list along
        /// with false. Missing or empty groups are skipped silently, so true can still come back
        /// with no groups.
        /// </summary>
        public static bool parse(XmlNode rootNode, out FileListInfo infos)
        {
            infos = new FileListInfo();

            var sysNode = Utils.SelectSingleNode(rootNode, NodeTagSystem);
            if (null == sysNode)
            {
                Utils.Log.Error("failed to find root node system");
                return false;
            }

            foreach (var keyPair in NodeSetsList)
            {
                var subNode = Utils.SelectSingleNode(sysNode, keyPair.Key);
                if (null != subNode)
                {
                    var result = ReadEleInfo(subNode, keyPair.Key, keyPair.Value);
                    // The null-conditional Any yields null when FileList is null, so comparing
                    // with true keeps both null and empty lists out.
                    if (null != result && true == result.FileList?.Any())
                    {
                        infos.GroupInfo.Add(result);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns null only when the child lookup gives null. Otherwise it returns a GroupInfo,
        /// possibly with an empty FileList, which parse then discards.
        /// </summary>
        private static GroupInfo ReadEleInfo(XmlNode baseNode, string group, string subTag)
        {
            GroupInfo eleInfo = null;

            var actualNode = Utils.SelectNodes(baseNode, subTag);
            if (null != actualNode)
            {
                eleInfo = new GroupInfo(group);

                string value;
                foreach (XmlNode actual in actualNode)
                {
                    // Elements whose trimmed text is null or empty are skipped, so <image>
                    // </image> adds nothing.
                    value = actual.InnerText?.Trim();
                    if (!string.IsNullOrEmpty(value))
                    {
                        Dictionary<string, string> attrs = new Dictionary<string, string>();

                        if (null != actual.Attributes)
                        {
                            foreach (XmlAttribute attr in actual.Attributes)
                            {
                                // The first occurrence of an attribute name wins; the check avoids
                                // the ArgumentException that Add would throw on a repeated key.
                                if (!attrs.ContainsKey(attr.Name))
                                {
                                    attrs.Add(attr.Name, attr.Value);
                                }
                            }
                        }

                        eleInfo.FileList.Add(new CloudFileInfo(subTag, value, attrs));
                    }
                }
            }

            return eleInfo;
        }

        /// <summary>
        /// One file entry: NodeName is the child tag such as image, Url is the element's trimmed
        /// text, and AttrList holds its attributes.
        /// </summary>
        public class CloudFileInfo
        {
            public string NodeName;

            public Dictionary<string, string> AttrList;

            public string Url;

            public CloudFileInfo(string tag, string value, Dictionary<string, string> attrs)
            {
                NodeName = tag;
                Url = value;
                AttrList = attrs;
            }
        }

        public class GroupInfo
        {
            public string Group;

            public List<CloudFileInfo> FileList;

            public GroupInfo(string group)
            {
                Group = group;
                FileList = new List<CloudFileInfo>();
            }
        }

        /// <summary>
        /// Result container built by parse; the list starts empty so callers can iterate it even
        /// when parse returns false.
        /// </summary>
        public class FileListInfo
        {
            public List<GroupInfo> GroupInfo;

            public FileListInfo()
            {
                GroupInfo = new List<GroupInfo>();
            }
        }
    }
}
