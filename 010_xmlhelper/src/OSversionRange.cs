/*
 * Reads an optional OS version range from the RequiredOSVersion element, found by a search
 * expression built from the content node. Exactly one match is needed; its maxosversion and
 * minosversion attributes are returned upper-cased, and each is left null when absent. Any other
 * match count only logs and still returns true, so false means an exception was thrown while
 * reading.
 */
using System;
using System.Xml;
using utilities;

namespace xmlhelper
{
    public class OsversionRange
    {
        private const string OSVerTag = "RequiredOSVersion";
        private const string MaxVerAttr = "maxosversion";
        private const string MinVerAttr = "minosversion";

        public static bool GetVersionRange(XmlNode contentNode, out string maxVersion, out string minVersion)
        {
            bool bLoadOk = true;
            maxVersion = null;
            minVersion = null;

            string searchTag = Utils.MakeupAllSubFilesXPathSearchCondition(contentNode, OSVerTag, null, null);
            // SelectNodes runs outside the try, so if it throws, the exception reaches the caller
            // instead of turning into a false result.
            XmlNodeList nodeList = contentNode.SelectNodes(searchTag);
            try
            {
                if (nodeList != null && 1 == nodeList.Count)
                {
                    Utils.Log.Debug("Found node for requeired OS version node.");
                    var attr = nodeList[0].Attributes[MaxVerAttr];

                    string value = null;
                    if (attr != null)
                    {
                        value = attr.Value;
                        // An empty attribute yields an empty version string, while a missing
                        // attribute leaves the out value null, so callers can tell the two apart.
                        if (value == null)
                            value = string.Empty;

                        maxVersion = value.ToUpper();
                    }
                    
                    attr = nodeList[0].Attributes[MinVerAttr];
                    if (attr != null)
                    {
                        value = attr.Value;
                        if (value == null)
                            value = string.Empty;

                        minVersion = value.ToUpper();
                    }
                    
                    Utils.Log.Debug("Found node for requeired OS version node. maxversion: " + maxVersion + ". minversion:" + minVersion);
                }
                else
                {
                    MBLog.Logger.Debug("Required OS version range node is absent!");
                }
            }
            catch (Exception e)
            {
                MBLog.Logger.Error("parse system build branch exception: " + e.Message);
                bLoadOk = false;
            }

            return bLoadOk;
        }
    }
}
