// Stand-in for the outside UnattendUtils library (reads and writes Windows answer files, unattend.xml).
// It writes the given object under the element that a simple XPath names (steps with an optional
// [@attribute='value'] test, matched by local name, as answer files have a default namespace).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace UnattendUtils
{
    /// <summary>Now is written as the answer-file value Always.</summary>
    public enum WillReboot { Never, Now, OnRequest }

    public class RunSynchronousCommand
    {
        public string Action { get; set; }
        public string Description { get; set; }
        public uint Order { get; set; }
        public string Path { get; set; }
        public WillReboot WillReboot { get; set; }
    }

    public class RunSynchronous
    {
        public List<RunSynchronousCommand> RunSynchronousCommands { get; set; }
    }

    /// <summary>Writes a T into an answer file: each property becomes a child element of the XPath's element; a list
    /// property becomes one child per item, named after the item's type, and an item's Action becomes its wcm:action.</summary>
    public class XDocOperation<T> : IDisposable
    {
        const string UnattendNamespace = "urn:schemas-microsoft-com:unattend";
        static readonly XNamespace wcm = "http://schemas.microsoft.com/WMIConfig/2002/State";
        readonly string path;
        XDocument doc;

        public XDocOperation(string path) { this.path = path; }

        public bool IsExist() { return File.Exists(path); }

        public void Init() { doc = XDocument.Load(path); }

        /// <summary>Writes the value at the XPath's element and saves; missing elements are made when createMissing, else false.</summary>
        public bool Update(string xpath, bool createMissing, T value)
        {
            XElement node = doc == null ? null : Find(xpath, createMissing);
            if (node == null) return false;
            if (doc.Root.GetNamespaceOfPrefix("wcm") == null) doc.Root.SetAttributeValue(XNamespace.Xmlns + "wcm", wcm.NamespaceName);
            Write(node, value);
            doc.Save(path);
            return true;
        }

        /// <summary>Makes a new answer file holding the value at the XPath.</summary>
        public bool Create(string xpath, T value)
        {
            doc = new XDocument(new XElement(XName.Get("unattend", UnattendNamespace)));
            return Update(xpath, true, value);
        }

        public void Dispose() { doc = null; }

        XElement Find(string xpath, bool createMissing)
        {
            XElement current = doc.Root;
            bool anywhere = xpath.StartsWith("//");
            foreach (string step in xpath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Match m = Regex.Match(step, @"^([\w.-]+)(?:\[@([\w.-]+)='([^']*)'\])?$");
                string name = m.Groups[1].Value, attribute = m.Groups[2].Value, attributeValue = m.Groups[3].Value;
                XElement next = (anywhere ? current.DescendantsAndSelf() : current.Elements())
                    .FirstOrDefault(e => e.Name.LocalName == name && (attribute == "" || (string)e.Attribute(attribute) == attributeValue));
                if (next == null)
                {
                    if (!createMissing) return null;
                    current.Add(next = new XElement(current.Name.Namespace + name));
                    if (attribute != "") next.SetAttributeValue(attribute, attributeValue);
                }
                current = next;
                anywhere = false;
            }
            return current;
        }

        static void Write(XElement node, object value)
        {
            foreach (PropertyInfo property in value.GetType().GetProperties())
            {
                object v = property.GetValue(value, null);
                if (v is IList)
                {
                    Type itemType = property.PropertyType.GetGenericArguments()[0];
                    node.Elements().Where(e => e.Name.LocalName == itemType.Name).Remove();
                    foreach (object item in (IList)v)
                    {
                        XElement child = new XElement(node.Name.Namespace + itemType.Name);
                        node.Add(child);
                        Write(child, item);
                    }
                }
                else if (v != null && property.Name == "Action")
                {
                    node.SetAttributeValue(wcm + "action", v);
                }
                else if (v != null)
                {
                    XElement child = node.Elements().FirstOrDefault(e => e.Name.LocalName == property.Name);
                    if (child == null) node.Add(child = new XElement(node.Name.Namespace + property.Name));
                    child.Value = v is WillReboot && (WillReboot)v == WillReboot.Now ? "Always" : v.ToString();
                }
            }
        }
    }
}

namespace UnattendUtils.Components
{
    /// <summary>Settings of the Microsoft-Windows-International-Core component.</summary>
    public class InternationalCoreComponent
    {
        public string SystemLocale { get; set; }
        public string UILanguage { get; set; }
        public string UserLocale { get; set; }
    }
}
