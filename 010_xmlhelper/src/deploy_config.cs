/*
 * Builds two kinds of XML for a deployment package and reads one of them back.
 * SignatureHeader.Build returns a complete XML-DSig skeleton document. Its Reference points by
 * fragment URI at the Object element in the same document. Its DigestValue, SignatureValue and
 * KeyInfo are left empty. InstallerInfoWrapper.Build and Parse mirror each other: Build writes one
 * installer element per InstallerInfo, and Parse turns those elements back into InstallerInfo
 * objects, using defaults for missing or unparseable values. Each installer element holds program
 * and file nodes from Common, plus priority, arguments, estimated_seconds and win_installer
 * elements. No state is shared beyond the tag and algorithm constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using utilities;
using xmlhelper.Win;

namespace xmlhelper
{
    /// <summary>
    /// SignatureHeader.Build
    /// </summary>
    public class SignatureHeader
    {
        //namespace
        private const string Namespace = @"http://www.w3.org/2000/09/xmldsig#";

        //xml_Version
        private const string XML_Version = "1.0";
        //xml_Encoing
        private const string XML_Encoding = "utf-8";

        //signature wrapper
        private const string TAG_SignatureWrapper = "Signature";
        //signed info wrapper
        private const string TAG_SignedInfoWrapper = "SignedInfo";

        //CanonicalizationMethod
        private const string TAG_CanonicalizationMethod = "CanonicalizationMethod";
        //CanonicalizationMethod algorithm
        private const string CanonicalizationAlgorithm = "http://www.w3.org/2001/10/xml-exc-c14n#";


        //SignatureMethod
        private const string TAG_SignatureMethod = "SignatureMethod";
        //SignatureMethod algorithm
        private const string SignatureAlgorithm = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
        //SignatureMethod algorithm sha256
        private const string SignatureAlgorithm_sha256 = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";

        //ref
        private const string TAG_Reference = "Reference";

        //digest method
        private const string TAG_DigestMethod = "DigestMethod";
        //digest method algorithm
        private const string DigestAlgorithm = "http://www.w3.org/2000/09/xmldsig#sha1";
        //digest method algorithm sha256
        private const string DigestAlgorithm_Sha256 = "http://www.w3.org/2001/04/xmlenc#sha256";


        //signature URI
        private const string SignatureURI = "WindowsManifest";

        /// <summary>
        /// build
        /// </summary>
        /// <param name="reference"></param>
        /// <returns></returns>
        public static XDocument Build(string reference = null, bool sha256 = false)
        {
            // A null or empty reference falls back to "WindowsManifest". The same value becomes
            // the Object Id and, prefixed with "#", the Reference URI, so the Reference always
            // names the Object in this document.
            string refUri = SignatureURI;
            if (!string.IsNullOrEmpty(reference))
            {
                refUri = reference;
            }
            string strSignatureMethod = SignatureAlgorithm;
            string strDigestMethod = DigestAlgorithm;
            // The sha256 flag switches the signature and digest algorithms together, so one
            // document never mixes SHA-1 and SHA-256; false gives rsa-sha1 with sha1.
            if (sha256)
            {
                strSignatureMethod = SignatureAlgorithm_sha256;
                strDigestMethod = DigestAlgorithm_Sha256;
            }

            //namespace
            XNamespace ns = XNamespace.Get(Namespace);

            //create document
            XDocument ret = new XDocument(new XDeclaration(XML_Version, XML_Encoding, null));

            //build node tree
            XElement abSignature = new XElement(ns + TAG_SignatureWrapper);

            // Children of SignedInfo follow XML-DSig schema order: CanonicalizationMethod,
            // SignatureMethod, then Reference with DigestMethod and an empty DigestValue. For
            // reference "pkg" the Reference gets URI "#pkg" and the Object gets Id "pkg".
            XElement signedInfo = new XElement(ns + TAG_SignedInfoWrapper, new XElement(ns + TAG_CanonicalizationMethod, new XAttribute("Algorithm", CanonicalizationAlgorithm)), new XElement(ns + TAG_SignatureMethod, new XAttribute("Algorithm", strSignatureMethod)), new XElement(ns + TAG_Reference, new XAttribute("URI", "#" + refUri), new XElement(ns + TAG_DigestMethod, new XAttribute("Algorithm", strDigestMethod)), new XElement(ns + "DigestValue")));

            // SignatureValue, KeyInfo and Object are created empty; nothing in this method fills
            // them.
            XElement signatureValue = new XElement(ns + "SignatureValue");
            XElement keyInfo = new XElement(ns + "KeyInfo");
            XElement manifestObject = new XElement(ns + "Object", new XAttribute("Id", refUri));

            // The Add calls run in schema order: SignedInfo, SignatureValue, KeyInfo, Object.
            // Reordering them would reorder the output elements.
            abSignature.Add(signedInfo);
            abSignature.Add(signatureValue);
            abSignature.Add(keyInfo);
            abSignature.Add(manifestObject);

            ret.Add(abSignature);

            return ret;
        }
    }

    public class InstallerInfoWrapper
    {
        private const string NodeTag_windows_installers = "windows_installers";
        private const string NodeTag_installer = "installer";
        private const string NodeTag_installer_priority = "priority";
        private const string NodeTag_installer_arguments = "arguments";
        private const string NodeTag_installer_estimated_seconds = "estimated_seconds";
        private const string NodeTag_installer_is_win_installer = "win_installer";

        /// <summary>
        /// Returns true on every path shown; results of the Common node builders go only to
        /// Utils.Log.FatalIf and never change it. A null or empty list still produces an empty
        /// windows_installers element in installersNode.
        /// </summary>
        public static bool Build(List<InstallerInfo> installerInfos, out XElement installersNode)
        {
            bool isSuccessful = true;
            installersNode = new XElement(NodeTag_windows_installers);
            if (installerInfos != null && installerInfos.Count > 0)
            {
                XElement programNode;
                XElement leafFileNode;
                foreach (InstallerInfo installerInfo in installerInfos)
                {
                    Utils.Log.FatalIf(Common.ProgramNodeConfig.Build(installerInfo.Program, out programNode), null);
                    Utils.Log.FatalIf(Common.LeafFileNodeConfig.Build(installerInfo, out leafFileNode), null);

                    // Each installer element gets the program node, the file node, then priority,
                    // arguments, estimated_seconds and win_installer as text. Parse looks the last
                    // four up by tag name, so their order does not matter to it.
                    installersNode.Add(new XElement(NodeTag_installer, programNode, leafFileNode,
                        new XElement(NodeTag_installer_priority, installerInfo.Priority),
                        new XElement(NodeTag_installer_arguments, installerInfo.Arguments),
                        new XElement(NodeTag_installer_estimated_seconds, installerInfo.EstimatedSeconds),
                        new XElement(NodeTag_installer_is_win_installer, installerInfo.IsWinInstaller)
                        ));
                }
            }
            return isSuccessful;
        }

        /// <summary>
        /// Returns false when the parent or the windows_installers element is missing, or when an
        /// installer's program or file node fails to parse (that installer is skipped); an
        /// installer element with no installer children returns true with installerInfos left null.
        /// </summary>
        public static bool Parse(XElement installersParentNode, out List<InstallerInfo> installerInfos)
        {
            bool isSuccessful = false;
            installerInfos = null;
            //windows installers
            if (installersParentNode == null)
            {
                Utils.Log.Fatal("installersParentNode is null");
                return isSuccessful;
            }

            XElement innerNode;
            // Only the first windows_installers child of the parent is read; any further ones are
            // ignored.
            XElement windows_installersNode = installersParentNode.Element(NodeTag_windows_installers);
            if (windows_installersNode == null)
            {
                Utils.Log.Warning("windows installers node doesn't exit");
                return isSuccessful;
            }
            // From here the result stays true unless some installer fails its program or file
            // parse.
            isSuccessful = true;
            //installers
            IEnumerable<XElement> installerNodes =
                     windows_installersNode.Elements(NodeTag_installer);
            // InfoIf logs when its condition is false, so this logs only for a null sequence, which
            // Elements never returns.
            Utils.Log.InfoIf(installerNodes != null, "windows installerNodes is null");

            if (installerNodes != null)
            {
                List<XElement> installerNodeList = installerNodes.ToList();
                // A missing windows_installers element and one with no installer children both
                // leave installerInfos null; only the return value tells them apart.
                if (installerNodeList == null || installerNodeList.Count <= 0)
                {
                    Utils.Log.Info("installerNodeList is empty");
                }
                else
                {
                    // The list is created once, before the loop. Failing installers are skipped
                    // while later ones are still collected, so a false result can come with a
                    // partly filled list.
                    installerInfos = new List<InstallerInfo>();
                    ProgramInfo program;
                    FullFileInfo stPack_Ffi;
                    foreach (XElement customUpdate in installerNodeList)
                    {
                        //program
                        bool programParsed = Common.ProgramNodeConfig.ParseByParentElement(customUpdate, out program);
                        Utils.Log.FatalIf(programParsed, null);
                        //stpack full file info
                        bool fileParsed = Common.LeafFileNodeConfig.ParseByParentElement(customUpdate, out stPack_Ffi);
                        Utils.Log.FatalIf(fileParsed, null);
                        // Both parses have already run and been logged by this point; either one
                        // failing skips the installer without building an InstallerInfo.
                        if (!programParsed || !fileParsed)
                        {
                            isSuccessful = false;
                            continue;
                        }
                        //arguments
                        innerNode = customUpdate.Element(NodeTag_installer_arguments);
                        string arguments;
                        if (innerNode != null)
                        {
                            // A present but empty arguments element gives an empty string; only a
                            // missing element gives null.
                            arguments = innerNode.Value;
                        }
                        else
                        {
                            arguments = null;
                        }
                        //priority
                        int priority = 0;
                        innerNode = customUpdate.Element(NodeTag_installer_priority);
                        // A missing priority keeps 0. Text such as "high" is logged as fatal,
                        // TryParse leaves priority at 0, and the installer is still added.
                        if (innerNode != null && !int.TryParse(innerNode.Value, out priority))
                        {
                            Utils.Log.Fatal("priority(" + innerNode.Value + ") is illegal! ");
                        }
                        //estimated_seconds
                        int estimated_seconds = 60;
                        // Estimated seconds default to 60. A missing element, or text such as
                        // "1.5" that int.TryParse rejects, keeps 60 without any log entry.
                        innerNode = customUpdate.Element(NodeTag_installer_estimated_seconds);
                        int tmpInt;
                        if (innerNode != null && int.TryParse(innerNode.Value, out tmpInt))
                        {
                            estimated_seconds = tmpInt;
                        }
                        bool isWinInstaller = false;
                        innerNode = customUpdate.Element(NodeTag_installer_is_win_installer);
                        if (innerNode != null)
                        {
                            bool tmpBool = false;
                            // bool.TryParse accepts "true" or "false" in any letter case; values
                            // such as "1" or "yes" leave isWinInstaller false.
                            if (bool.TryParse(innerNode.Value, out tmpBool))
                            {
                                isWinInstaller = tmpBool;
                            }
                        }

                        // The constructor takes estimated seconds before priority, which differs
                        // from the order of the XML elements.
                        InstallerInfo installerInfo = new InstallerInfo(program, stPack_Ffi, arguments, estimated_seconds, priority, isWinInstaller);
                        Utils.Log.Debug("installer:" + installerInfo.ToString());
                        installerInfos.Add(installerInfo);
                    }
                }
            }
            return isSuccessful;
        }

    }
}
