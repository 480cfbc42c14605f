using System.Xml;
using System.Xml.Linq;

namespace xmlhelper
{
    /// <summary>
    /// Converts between the LINQ to XML and the DOM views of the same XML.
    /// </summary>
    public static class XMLExtensions
    {
        /// <summary>An XmlDocument whose root is a copy of the element, so that its children can be searched from the document.</summary>
        public static XmlNode GetXmlNode(this XElement element)
        {
            XmlDocument doc = new XmlDocument();
            using (XmlReader reader = element.CreateReader())
            {
                doc.Load(reader);
            }
            return doc;
        }

        /// <summary>An XElement copy of the node; for a document, of its root element.</summary>
        public static XElement GetXElement(this XmlNode node)
        {
            XmlNode source = (node is XmlDocument) ? ((XmlDocument)node).DocumentElement : node;
            return XElement.Parse(source.OuterXml);
        }
    }
}
