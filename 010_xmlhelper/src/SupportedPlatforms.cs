/*
 * Reads a platforms XML file into a PlatformListInfo. ParseFile loads the document through
 * GetRootNode and reads three things from the same root: a wave-to-language list under
 * launch/pluginwaves, OSRI launch waves under launch/osriwaves, and one PlatformInfo per platform
 * element. Each PlatformInfo carries plugin and OSRI support flags, their wave lists and alias
 * ids. A result exists only when at least one platform is read; a missing file, a missing root, no
 * usable platform or any exception gives null. The helpers are static and share no state.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Linq;

using utilities;

namespace xmlhelper
{
    // convert "SupportedPlaforms.xml" to "PlatformListInfo" instance
    public class SupportedPlatforms
    {
        // Macros
        const string NodeRootName = "platforms";

        const string NodePlatformName    = "platform";
        const string AttrPlatformIdName  = "id";
        const string AttrPlaformDescname = "description";

        const string NodeAliasName     = "alias";
        const string NodePluginSupportName = "pluginsupport";
        const string NodeOsriSupportName   = "osrisupport";
        
        const string NodeAliasIdName = "alternateid";

        const string AttrLauchName = "launch";
        const string NodeLanguageName = "language";

        /// <summary>
        /// Element whose inner text is one wave number, read by GetWaveList under pluginsupport or
        /// osrisupport.
        /// </summary>
        const string NodeWaveName  = "wave";
        const string NodeLauchName = "launch";

        const string NodePluginWavesName = "pluginwaves";
        /// <summary>
        /// Wave number as an attribute of launchwave elements in GetOsriLaunchWaveList;
        /// GetLanguageList uses the literal "wave" instead.
        /// </summary>
        const string AttrWaveName        = "wave"; // int
        const string NodeLaunchWaveName  = "launchwave";
        const string NodeOsriWavesName   = "osriwaves";


        // helper function
        // NOTE: CALLER NEED CHECK NULL RESULT
        static XmlNode GetRootNode(string fileName, string rootName)
        {
            // Returns null for a missing file, a load error (logged), or no element named
            // rootName; the first element with that name anywhere in the document is taken, since
            // the XmlNodeList indexer gives null for an empty list.
            XmlNode rootNode = null;
            if (!File.Exists(fileName))
            {
                return null;
            }

            try
            {
                XmlDocument xmlDoc = new XmlDocument();

                xmlDoc.Load(fileName);

                rootNode = xmlDoc.GetElementsByTagName(rootName)?[0]; //mark don't trim now
            }
            catch (Exception exp)
            {
                // LOG ERROR
                Utils.Log.Error("SupportedPlatforms get rootName error: " + exp);
                rootNode = null;
            }

            return rootNode;
        }


        // return null if Any exception occured
        // return non-null only if parsing correct
        static List<PlatformInfo> GetPlatformList(XmlNode rootNode)
        {
            List<PlatformInfo> platformList = null;

            if (null == rootNode)
            {
                return null;
            }

            XmlNodeList platformNodeList = Utils.SelectNodes(rootNode, NodePlatformName);
            if (null == platformNodeList)
            {
                return null;
            }

            string strPlatformId = null;

            bool pluginSupport = false;
            List<int> pluginWaveList = null;

            bool osriSupport   = false;
            List<int> osriWaveList = null;

            XmlAttribute attrLaunch = null;

            // each platform node
            platformList = new List<PlatformInfo>();

            foreach (XmlNode node in platformNodeList)
            {
                // platform-id
                strPlatformId = node.Attributes[AttrPlatformIdName]?.Value?.Trim();

                if (String.IsNullOrEmpty(strPlatformId))
                {
                    continue;
                }

                // each platform starts without support
                pluginSupport = false;
                // The flags and wave lists are declared outside the loop, so they are reset here;
                // without this a platform would keep the previous platform's values.
                pluginWaveList = null;
                osriSupport = false;
                osriWaveList = null;

                // plugin support
                XmlNode pluginSupportNode = Utils.SelectSingleNode(node, NodePluginSupportName);
                if (null != pluginSupportNode)
                {
                    attrLaunch = pluginSupportNode.Attributes[AttrLauchName];
                    if (null != attrLaunch)
                    {
                        // Boolean.TryParse ignores case and leaves the flag false for text that is
                        // not a boolean, so launch="yes" means no support. Example: launch="True"
                        // with waves 3 and "a" gives support with the wave list [3].
                        Boolean.TryParse(attrLaunch.Value?.Trim(), out pluginSupport);
                        if (pluginSupport)
                        {
                            pluginWaveList = GetWaveList(pluginSupportNode);
                        }
                    }
                }

                // osri support
                XmlNode osriSupportNode = Utils.SelectSingleNode(node, NodeOsriSupportName);
                if (null != osriSupportNode)
                {
                    attrLaunch = osriSupportNode.Attributes[AttrLauchName];
                    if (null != attrLaunch)
                    {
                        Boolean.TryParse(attrLaunch.Value?.Trim(), out osriSupport);
                        if (osriSupport)
                        {
                            osriWaveList = GetWaveList(osriSupportNode);
                        }
                    }
                }

                // combine them
                PlatformInfo platformInfo = new PlatformInfo(strPlatformId, pluginSupport, osriSupport);

                List<string> aliasIdList = GetAliasIdList(node);
                // AliasIdList is set only when the list has items, so an alias element with no
                // usable alternateid leaves it as the PlatformInfo constructor set it.
                if (null != aliasIdList && aliasIdList.Any())
                {
                    platformInfo.AliasIdList = aliasIdList;
                }

                // A wave list is null when its support is off or its node has no wave element.
                platformInfo.PluginWaveList = pluginWaveList;
                platformInfo.OsriWaveList   = osriWaveList;

                platformList.Add(platformInfo);
            }

            // An empty list comes back when every platform was skipped, and ParseFile treats that
            // like null.
            return platformList;
        }


        // return empty list if NO nodes are parsed
        static List<WaveLanguageListItem> GetLanguageList(XmlNode baseNode)
        {
            // Never returns null; an empty list means there is no launch/pluginwaves element or no
            // launchwave child in it.
            List<WaveLanguageListItem> resultLanguageList = new List<WaveLanguageListItem>();

            if (null == baseNode)
            {
                return resultLanguageList;
            }

            // get launch node
            XmlNode launchNode = Utils.SelectSingleNode(baseNode, NodeLauchName);
            if (null == launchNode)
            {
                return resultLanguageList;
            }

            // get wave language list node
            XmlNode pluginWavesNode = Utils.SelectSingleNode(launchNode, NodePluginWavesName);
            // The launchwave check only decides whether to read at all; the loop then visits every
            // child of pluginwaves and keeps those whose wave attribute parses as an integer.
            if ((null != pluginWavesNode) && (null != Utils.SelectNodes(pluginWavesNode, NodeLaunchWaveName)))
            {
                resultLanguageList = new List<WaveLanguageListItem>();

                int waveNumber = 0;

                foreach (XmlNode waveNode in pluginWavesNode)
                {
                    List<string> languageList = new List<string>();

                    // The ?. guards children without attributes, such as comments. Example:
                    // wave="2" with languages "en" and " " yields an item for wave 2 with [en]; a
                    // wave with no language element still yields an item with an empty list.
                    if (Int32.TryParse(waveNode.Attributes?["wave"]?.Value?.Trim(), out waveNumber))
                    {
                        // get language list
                        XmlNodeList existLanguageNodeList = Utils.SelectNodes(waveNode, NodeLanguageName);
                        if (null != existLanguageNodeList)
                        {
                            foreach (var node in existLanguageNodeList)
                            {
                                string iso = ((XmlNode)node).InnerText?.Trim();
                                if (!String.IsNullOrEmpty(iso))
                                {
                                    languageList.Add(iso);
                                }
                            }
                        }

                        resultLanguageList.Add(new WaveLanguageListItem(waveNumber, languageList));
                    }
                }
            }

            return resultLanguageList;
        }


        // return null if NO nodes are parsed
        static List<int> GetOsriLaunchWaveList(XmlNode baseNode)
        {
            // Returns null when the root or its launch element is missing, but an empty list when
            // launch has no osriwaves or none of its launchwave values parse.
            List<int> launchWaveList = new List<int>();

            if (null == baseNode)
            {
                return null;
            }

            // get launch node
            XmlNode launchNode = Utils.SelectSingleNode(baseNode, NodeLauchName);
            if (null == launchNode)
            {
                return null;
            }

            // get wave language list node
            XmlNode osriWavesNode = Utils.SelectSingleNode(launchNode, NodeOsriWavesName);
            if (null != osriWavesNode)
            {
                XmlNodeList launchWaveNodeList = Utils.SelectNodes(osriWavesNode, NodeLaunchWaveName);
                if (null != launchWaveNodeList)
                {
                    int waveNumber = 0;

                    foreach (var node in launchWaveNodeList)
                    {
                        // Int32.TryParse accepts surrounding whitespace, so wave=" 4 " gives 4;
                        // values that do not parse are skipped.
                        if (Int32.TryParse(((XmlNode)node).Attributes[AttrWaveName]?.Value, out waveNumber))
                        {
                            launchWaveList.Add(waveNumber);
                        }
                    }
                }
            }

            return launchWaveList;
        }


        // return null if NO nodes are parsed
        static List<string> GetAliasIdList(XmlNode baseNode)
        {
            // Null only when the alias element is missing; otherwise a list, possibly empty, of
            // trimmed, non-empty alternateid texts.
            List<string> aliasIdList = null;

            if (null == baseNode)
            {
                return null;
            }

            // get alias node
            XmlNode aliasNode = Utils.SelectSingleNode(baseNode, NodeAliasName);
            if (null == aliasNode)
            {
                return null;
            }

            // get alias id list
            aliasIdList = new List<string>();

            XmlNodeList nodeList = Utils.SelectNodes(aliasNode, NodeAliasIdName);
            if (null != nodeList)
            {
                string aliasid = null;

                foreach (var node in nodeList)
                {
                    aliasid = ((XmlNode)node).InnerText?.Trim();
                    if (!String.IsNullOrEmpty(aliasid))
                    {
                        aliasIdList.Add(aliasid);
                    }
                }
            }

            return aliasIdList;
        }


        // return null if NO nodes are parsed
        static List<int> GetWaveList(XmlNode baseNode)
        {
            List<int> waveList = null;

            if (null != baseNode)
            {
                XmlNodeList waveNodeList = Utils.SelectNodes(baseNode, NodeWaveName);
                // With no wave element the result is null, but wave texts that are not integers
                // are just skipped, so the list can be empty; waves "5" and "x" give [5].
                if ((null != waveNodeList) && (0 < waveNodeList.Count))
                {
                    waveList = new List<int>();

                    int waveNumber = 0;
                    foreach(XmlNode node in waveNodeList)
                    {
                        if (Int32.TryParse(node.InnerText?.Trim(), out waveNumber))
                        {
                            waveList.Add(waveNumber);
                        }
                    }
                }
            }
            return waveList;
        }


        // return null if Any exception occured
        public static PlatformListInfo ParseFile(string fileName)
        {
            // Any exception from the helpers is logged and makes the result null.
            PlatformListInfo TheListInfo = null;

            try
            {
                XmlNode rootNode = GetRootNode(fileName, NodeRootName);
                if (null != rootNode)
                {
                    // NOTE: allow languageList NULL
                    List<WaveLanguageListItem> languageList = GetLanguageList(rootNode);

                    // NOTE: allow osriWaveList NULL
                    List<int> osriWaveList = GetOsriLaunchWaveList(rootNode);

                    List<PlatformInfo> platformList = GetPlatformList(rootNode);
                    // Only the platform list decides success; the language list (never null) and
                    // the OSRI wave list (possibly null) are stored as read.
                    if ((null != platformList) && platformList.Any())
                    {
                        // create new
                        TheListInfo = new PlatformListInfo();
                        TheListInfo.WaveLanguageList = languageList;
                        TheListInfo.PlatformList     = platformList;
                        TheListInfo.OsriWaveList     = osriWaveList;
                    }
                }
            }
            catch (Exception exp)
            {
                Utils.Log.Fatal("Exception ParseFile:" + exp);

                TheListInfo = null;
            }

            return TheListInfo;
        }
    }
}
