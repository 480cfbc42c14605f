/*
 * Reads the supported-locale list from a signed backend manifest into the caller's language
 * filter. It also sets the static IsSupportAllLocale flag, which is reset to false at the start of
 * each call. The first configured manifest section that appears exactly once in the manifest
 * decides the result. The call returns false when the path is empty, the file is missing, the
 * signed content cannot be loaded, no section matches, or parsing throws.
 */
using System;
using System.IO;
using System.Xml;
using utilities;
using xmlhelper;
using static xmlhelper.Common;

namespace PrisaRix
{
    class SupportedLocalesParser
    {
        /// <summary>
        /// Shared static state that only has meaning after the most recent call to
        /// ParseBackendLocaleList.
        /// </summary>
        public static bool IsSupportAllLocale = false;
        public static bool ParseBackendLocaleList(string backendManifestFilePath, ref SupportedLangFilter langFilter)
        {
            bool isSuccessful = false;
            IsSupportAllLocale = false;

            if (!string.IsNullOrEmpty(backendManifestFilePath))
            {
                try
                {
                    if (new FileInfo(backendManifestFilePath).Exists)
                    {
                        XmlNode rootNode = UpdateChecker.GetSignedManifestContentNode(backendManifestFilePath);

                        if (null != rootNode)
                        {
                            foreach (Backend.ManifestConfig manifestConfig in Backend.Manifests)
                            {
                                XmlNodeList xnList;
                                xnList = Utils.SelectNodes(rootNode, manifestConfig.XmlRootNodeTag);
                                // A section is used only when its tag occurs exactly once; zero or
                                // several matches move on to the next configuration.
                                if (null != xnList && 1 == xnList.Count)
                                {
                                    var supportedLocaleNode = Utils.SelectNodes(xnList[0], LocaleInfoWrapper.NodeTag_supported_locale);
                                    // The section must hold exactly one supported-locale node, or
                                    // the result stays false.
                                    if (null != supportedLocaleNode && 1 == supportedLocaleNode.Count)
                                    {
                                        Utils.Log.Info("Found node for windows manifest.");
                                        isSuccessful = LocaleInfoWrapper.Parse(xnList[0], LocaleInfoWrapper.NodeTag_supported_locale, ref langFilter, ref IsSupportAllLocale);
                                    }
                                    Utils.Log.FatalIf(isSuccessful, "ParseBackendLocaleList failed!");
                                    // Ends the search after the first matching section, whether or
                                    // not its locales parsed.
                                    break;
                                }
                            }
                        }
                        else
                        {
                            Utils.Log.Error("ResolveLocale get root node failed");
                            isSuccessful = false;
                        }
                    }
                    else
                    {
                        Utils.Log.Fatal("backendManifestFilePath not exist! " + backendManifestFilePath);
                        isSuccessful = false;
                    }
                }
                catch (Exception e)
                {
                    Utils.Log.Fatal("ParseFiles exception:" + e);
                    isSuccessful = false;
                }
            }
            else
            {
                Utils.Log.Fatal("backendManifestFilePath in empty!");
                isSuccessful = false;
            }
            Utils.Log.Info("ParseBackendLocaleList isSuccessful:" + isSuccessful.ToString());
            return isSuccessful;
        }
    }
}
