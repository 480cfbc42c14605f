/*
 * Parses upgrade exception XML and keeps a local driver manifest. SOSRelException reads
 * upgradeexceptions/supported_release/version entries in one of two ways. It turns them into
 * BackendUpInfo records (SOS version, minimum driver cab version, locale filter), or into
 * BuildNodeInfo pairs of a detached version element and its platform list. BuildExceptElement
 * wraps such elements back into the same upgradeexceptions/supported_release shape. DriverFileInfo
 * pairs a file name with an MD5 string and compares both exactly. SOSDrvManifest reads the
 * manifest into DriverFileInfo entries and rewrites it, with incoming entries replacing stored
 * ones of the same name.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using utilities;
using static xmlhelper.Common;

namespace xmlhelper
{
    public class BackendUpInfo
    {
        /// <summary>
        /// The SOS version string.
        /// </summary>
        public string Version;

        /// <summary>
        /// The min required DRV cab version.
        /// </summary>
        public Version MinDUPVer;

        /// <summary>
        /// Whether the locales are not limited.
        /// </summary>
        public bool IsNoLocaleLimit;

        /// <summary>
        /// The language filter.
        /// </summary>
        public SupportedLangFilter LangFilter;
    }

    /// <summary>
    /// The supported release by SOS
    /// </summary>
    public class BuildNodeInfo
    {
        /// <summary>
        /// The XLINQ element which includes LocaleInfoWrapper::LocaleInfo and DUPVer
        /// </summary>
        public XElement Element;
        
        /// <summary>
        /// Platform list to covered by this backwards
        /// </summary>
        public List<string> PlatformList;
    }

    /// <summary>
    /// The tag names define the expected shape. upgradeexceptions holds one supported_release,
    /// which holds version elements. Each version carries sos_version, the required driver cab
    /// version data, optional supported locales and a platforms list.
    /// </summary>
    public class SOSRelException
    {
        #region BackendUpInfo
        private const string VerNodeTag = "version";
        private const string SOSVerNodeTag = "sos_version";

        private const string SupportRelNodeTag = "supported_release";
        #endregion

        private const string PlatformListNodeTag = "platforms";
        public const string PlatformNodeTag = "platform";

        public const string RelExceptNodeTag = "upgradeexceptions";
        /// <summary>
        /// Platform value that, per its inline note, means every platform; nothing in this class
        /// compares against it.
        /// </summary>
        public const string AnyPlatform = "any"; // if the platform list specify "any",  means every platform

        /// <summary>
        /// Only Parse supported_release part of the exception xml
        /// </summary>
        public static bool ParseBackendExceptionInfo(System.Xml.XmlNode rootNode, out List<BackendUpInfo> upList)
        {
            // A null root returns true with upList still null, so true does not imply a list.
            // upList is created once the single supported_release has version children. Each
            // version is added only after its sos_version, driver cab version and locale data are
            // read.
            bool bRead = false;
            upList = null;

            if (rootNode == null)
            {
                MBLog.Logger.Info("ParseException(): root Node is null");
                return true;
            }

            try
            {
                System.Xml.XmlNode targetNode;
                System.Xml.XmlNodeList tempList = null;
                tempList = Utils.SelectNodes(rootNode, SupportRelNodeTag);

                if (tempList != null && 1 == tempList.Count)
                {
                    tempList = Utils.SelectNodes(tempList[0], VerNodeTag);
                    if (tempList != null && tempList.Count != 0)
                    {
                        upList = new List<BackendUpInfo>();
                        foreach (System.Xml.XmlNode node in tempList)
                        {
                            // A version without sos_version stops the loop, and entries read
                            // before it stay in upList.
                            targetNode = Utils.SelectSingleNode(node, SOSVerNodeTag);
                            if (targetNode == null)
                            {
                                bRead = false;
                                break;
                            }

                            BackendUpInfo info = new BackendUpInfo();

                            // old version
                            info.Version = targetNode.InnerText.Trim();
                           
                            // new version
                            System.Version reqDriverCabVer;
                            // Reads the minimum driver cab version from the same version node. A
                            // false result stops the loop before this entry is added.
                            bRead = Backend.ReqiredDUPVerConfig.Parse(
                                    node,
                                    out reqDriverCabVer);
                            if (bRead == false )
                            {
                                break;
                            }
                            else
                            {
                                info.MinDUPVer = reqDriverCabVer;
                            }

                            // Supported locale parse
                            System.Xml.XmlNodeList targetNodeList = Utils.SelectNodes(node, LocaleInfoWrapper.NodeTag_supported_locale);
                            // supported_locale is optional, but if present it must occur exactly
                            // once; two or more stop the loop without adding this entry.
                            if (targetNodeList != null)
                            {
                                if (1 == targetNodeList.Count)
                                {
                                    // Passing the fields by ref lets LocaleInfoWrapper fill
                                    // LangFilter and IsNoLocaleLimit directly on this record.
                                    LocaleInfoWrapper.Parse(node, LocaleInfoWrapper.NodeTag_supported_locale, ref info.LangFilter, ref info.IsNoLocaleLimit);
                                }
                                else
                                {
                                    bRead = false;
                                    break;
                                }
                            }

                            upList.Add(info);
                        }
                    }
                    bRead = true;
                }
            }
            catch (Exception e)
            {
                MBLog.Logger.Error("ParseException() error: " + e);
                bRead = false;
            }

            return bRead;
        }

        /// <summary>
        /// True here means the document loaded. reList stays null when there is not exactly one
        /// upgradeexceptions element; otherwise it carries what ParseBackendExceptionInfo produced.
        /// </summary>
        public static bool ParseSOSBackendFileException(string filenName, out List<BackendUpInfo> reList)
        {
            bool bRead = false;
            reList = null;

            if (System.IO.File.Exists(filenName))
            {
                try
                {
                    System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                    doc.Load(filenName);
                    // GetElementsByTagName searches the whole document, so the exceptions element
                    // need not be the root.
                    System.Xml.XmlNodeList tempNodeList = doc.GetElementsByTagName(RelExceptNodeTag);
                    if (tempNodeList != null && tempNodeList.Count == 1)
                    {
                        ParseBackendExceptionInfo(tempNodeList[0], out reList);
                    }

                    bRead = true;
                }
                catch (Exception e)
                {
                    MBLog.Logger.Error("ParseException() error: " + e);
                    bRead = false;
                }
            }

            return bRead;
        }

        /// <summary>
        /// Returns null for a missing file or any exception. Otherwise it returns a list, which is
        /// empty when no version carries a non-empty platforms list.
        /// </summary>
        public static List<BuildNodeInfo> ExtractExceptFileInfo(string filenName)
        {
            List<BuildNodeInfo> reList = null;

            if (System.IO.File.Exists(filenName) == false)
                return null;

            try
            {
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.Load(filenName);
                System.Xml.XmlNodeList tempNodeList = doc.GetElementsByTagName(RelExceptNodeTag);
                if (tempNodeList != null && tempNodeList.Count == 1)
                {
                    System.Xml.XmlNode targetNode = Utils.SelectSingleNode(tempNodeList[0], SupportRelNodeTag);

                    if (targetNode != null)
                    {
                        tempNodeList = Utils.SelectNodes(targetNode, VerNodeTag);

                        if (tempNodeList != null && tempNodeList.Count > 0)
                        {
                            // Each version node is deep-copied into a scratch document, so
                            // removing its platforms child below leaves the loaded document
                            // unchanged.
                            System.Xml.XmlDocument tempDoc = new System.Xml.XmlDocument();
                            reList = new List<BuildNodeInfo>();
                            
                            foreach (System.Xml.XmlNode node in tempNodeList)
                            {
                                System.Xml.XmlNode copyNode = tempDoc.ImportNode(node, true);

                                System.Xml.XmlNode platformNode = Utils.SelectSingleNode(copyNode, PlatformListNodeTag);
                                // Versions without a platforms child, or whose platforms has no
                                // platform children, are skipped rather than reported.
                                if (platformNode != null)
                                {
                                    System.Xml.XmlNodeList platformNodeList = Utils.SelectNodes(platformNode, PlatformNodeTag);
                                    if (platformNodeList != null && platformNodeList.Count > 0)
                                    {
                                        BuildNodeInfo info = new BuildNodeInfo();

                                        info.PlatformList = new List<string>();
                                       
                                        foreach (System.Xml.XmlNode tempNode in platformNodeList)
                                        {
                                            info.PlatformList.Add(tempNode.InnerText.Trim());
                                        }

                                        // The platforms child is removed before conversion, so
                                        // Element holds the version data without the list already
                                        // stored in PlatformList.
                                        copyNode.RemoveChild(platformNode);

                                        info.Element = XMLExtensions.GetXElement(copyNode);

                                        reList.Add(info);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                reList = null;
                MBLog.Logger.Error("ParseException() error: " + e);
            }

            return reList;
        }

        /// <summary>
        /// Returns null for a null or empty list. Otherwise it returns upgradeexceptions containing
        /// one supported_release with the given elements in order, the shape ExtractExceptFileInfo
        /// reads.
        /// </summary>
        public static XElement BuildExceptElement(List<XElement> list)
        {
            XElement exception = null;
            if (null != list && list.Count != 0)
            {
                XElement rootNode = new XElement(SupportRelNodeTag);

                foreach (XElement node in list)
                {
                    rootNode.Add(node);
                }

                exception = new XElement(RelExceptNodeTag);
                exception.Add(rootNode);
            }

            return exception;
        }
    }

    /// <summary>
    /// File name and MD5 text of one driver. Null inputs become empty strings, so the stored fields
    /// are never null.
    /// </summary>
    public class DriverFileInfo
    {
        public string FileName { get; private set; }

        public string MD5 { get; private set; }

        public DriverFileInfo(string file, string md5Code)
        {
            FileName = null == file ? string.Empty : file;

            MD5 = null == md5Code ? string.Empty : md5Code;
        }

        /// <summary>
        /// Check whether driver are same
        /// </summary>
        public bool IsMatched(DriverFileInfo drv)
        {
            if (null == drv)
                return false;

            // string.Equals is ordinal and case-sensitive, so MD5 values that differ only in
            // letter case do not match.
            if (string.Equals(this.FileName, drv.FileName) && string.Equals(this.MD5, drv.MD5))
                return true;

            return false;
        }

        /// <summary>
        /// Check the driver whether they are the same. 
        /// Two use scenario:
        /// 1: Check manifest driver list is same as downloaded list or not. 
        /// 2: To check injected driver list is same as backup manifest list or not. If not remove invalidate entry
        /// </summary>
        public bool IsMatched(string fileName, string md5)
        {
            // Same test as the other overload, but the arguments are not normalized. ("a.inf",
            // null) does not match an entry built from ("a.inf", null), because the stored MD5 is
            // an empty string.
            if (string.Equals(this.FileName, fileName) && string.Equals(this.MD5, md5))
                return true;

            return false;
        }
    }

    /// <summary>
    /// Persists the installed driver list as localfiles/filenode entries, each holding target_path
    /// and md5, at a path fixed when the type initializes.
    /// </summary>
    public class SOSDrvManifest
        {
            /// <summary>
            /// Resolved once for the sos_drivers name; UpdateManifest creates its parent folder
            /// when needed.
            /// </summary>
            private static readonly string _drvManifestName = DorviNor.MainOSContents.GetPartLocalManPath("sos_drivers");

            private const string _drvRootNodeTag = "localfiles";
            private const string _drvFileNodeTag = "filenode";
            private const string _drvTargetPathTag = "target_path";
            private const string _drvMD5Tag = "md5";

            /// <summary>
            /// Move the same item to the last one, because we think the last one is new version driver
            /// </summary>
            private static List<DriverFileInfo> AddDriverList(List<DriverFileInfo> drvList)
            {
                // Merges by file name only: every stored entry whose name appears in drvList is
                // dropped, then drvList is appended. Stored [a, b] with new [b', c] gives [a, b',
                // c]. Iterating backwards keeps indices valid while removing, and GetDrvInfoList
                // always returns a list for AddRange to extend.
                List<DriverFileInfo> curList = null;

                GetDrvInfoList(out curList);

                if (null != curList && curList.Count > 0)
                {
                    for (int i = curList.Count - 1; i >= 0; --i)
                    {
                        if (drvList.Exists(e => string.Equals(e.FileName, curList[i].FileName)))
                        {
                            curList.RemoveAt(i);
                        }
                    }
                }

                // Entries with the same name inside drvList itself are all kept.
                curList.AddRange(drvList);

                return curList;
            }

            /// <summary>
            /// Update some file's info in the manifest.
            /// </summary>
            public static void UpdateManifest(List<DriverFileInfo> drvList)
            {
                List<DriverFileInfo> consolidatedList = null;

                MBLog.Logger.Info("SOSDrvManifest.UpdateManifest()");

                // Null or empty input leaves the file untouched rather than rewriting it with only
                // the stored entries.
                if (null == drvList || drvList.Count == 0)
                    return;

                consolidatedList = AddDriverList(drvList);

                // GetParent runs outside the try, so a path error there reaches the caller.
                string path = System.IO.Directory.GetParent(_drvManifestName).FullName;

                try
                {
                    if (System.IO.Directory.Exists(path) == false)
                        System.IO.Directory.CreateDirectory(path);

                    System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                    doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
                    System.Xml.XmlElement root_Node = doc.CreateElement(_drvRootNodeTag, null);

                    foreach (var tempDrv in consolidatedList)
                    {
                        System.Xml.XmlElement localFileNode = doc.CreateElement(_drvFileNodeTag);
                        System.Xml.XmlElement targetPathNode = doc.CreateElement(_drvTargetPathTag);
                        targetPathNode.InnerText = tempDrv.FileName;
                        localFileNode.AppendChild(targetPathNode);
                        targetPathNode = doc.CreateElement(_drvMD5Tag);
                        targetPathNode.InnerText = tempDrv.MD5;
                        localFileNode.AppendChild(targetPathNode);
                        root_Node.AppendChild(localFileNode);
                    }
                    doc.AppendChild(root_Node);
                    // The whole file is rewritten from consolidatedList. Errors while creating the
                    // folder or saving are logged and not rethrown.
                    doc.Save(_drvManifestName);
                }
                catch (Exception e)
                {
                    MBLog.Logger.Info("Update installed driver list failed!");
                    MBLog.Logger.Error(e.Message);
                }
            }

            /// <summary>
            /// Always yields a list. It is empty when the file is missing, the root element is not
            /// unique, or loading fails; entries read before an exception stay in it.
            /// </summary>
            public static void GetDrvInfoList(out List<DriverFileInfo> drvList)
            {
                drvList = new List<DriverFileInfo>();
                MBLog.Logger.Info("SOSDrvManifest.GetDrvInfoList()");

                if (System.IO.File.Exists(_drvManifestName) == false)
                    return;

                try
                {
                    System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                    doc.Load(_drvManifestName);
                    System.Xml.XmlNodeList rootNode = doc.GetElementsByTagName(_drvRootNodeTag);
                    if (rootNode == null || rootNode.Count != 1)
                        return;

                    System.Xml.XmlNodeList tempNode = Utils.SelectNodes(rootNode[0], _drvFileNodeTag);
                    if (tempNode != null && 0 < tempNode.Count)
                    {
                        System.Xml.XmlNode tempFileNode;
                        string path, md5;
                        foreach (System.Xml.XmlNode node in tempNode)
                        {
                            tempFileNode = Utils.SelectSingleNode(node, _drvTargetPathTag);
                            // filenode entries lacking target_path or md5 are skipped, and their
                            // text is taken untrimmed.
                            if (tempFileNode != null)
                            {
                                path = tempFileNode.InnerText;
                                tempFileNode = Utils.SelectSingleNode(node, _drvMD5Tag);
                                if (tempFileNode != null)
                                {
                                    md5 = tempFileNode.InnerText;
                                    DriverFileInfo drv = new DriverFileInfo(path, md5);
                                    drvList.Add(drv);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    MBLog.Logger.Info("Read installed driver list failed!");
                    MBLog.Logger.Error(e.Message);
                }
            }
        }
}
