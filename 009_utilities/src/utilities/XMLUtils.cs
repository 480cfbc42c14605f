/*
 * Reads a child element's text and a bool attribute from an XElement, logging a warning or an
 * error through Utils.Log when the item is missing or malformed.
 */
using System;
using System.Xml.Linq;

namespace utilities
{
    public static class XMLUtils
    {
        public static string ParseElementNodeString(XElement baseElement, string nodeTag)
        {
            string str = null;

            Utils.Log.FatalIf(baseElement != null && !string.IsNullOrWhiteSpace(nodeTag), null);

            // Element matches only a direct child, and Value joins all of its descendant text; a
            // missing child leaves str null.
            XElement elemTag = baseElement.Element(nodeTag);
            if (elemTag != null)
            {
                str = elemTag.Value;
            }
            else
            {
                Utils.Log.Warning("This element hasn't sub node with tag:" + nodeTag + ", element:" + baseElement);
            }

            return str;
        }

        public static bool ParseElementAttributeBool(XElement baseElement, string attrTag, bool defaultValue, out bool value)
        {
            bool ret;
            Utils.Log.FatalIf(baseElement != null && !string.IsNullOrWhiteSpace(attrTag), null);

            XAttribute attribute = baseElement.Attribute(attrTag);
            // A missing attribute is not a failure: value takes defaultValue and the method
            // returns true.
            if (attribute == null)
            {
                value = defaultValue;
                ret = true;
            }
            else
            {
                // When parsing fails, TryParse sets value to false and the method returns false,
                // so callers must check the result before using value.
                ret = bool.TryParse(attribute.Value, out value);
                if (!ret)
                {
                    Utils.Log.Error("This attribute should be bool! Tag:" + attrTag + ", baseElement:" + baseElement);
                }
            }

            return ret;
        }
    }
}
