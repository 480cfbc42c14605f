/*
 * Describes an XML shape for XmlSerializer: a Platform holds repeated Setting elements, each read
 * into a Settings object with Name and Value child elements.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace utilities
{
    public class Settings
    {
        [XmlElement("Name", IsNullable = false)]
        public string Name { get; set; }

        [XmlElement("Value", IsNullable = false)]
        public string Value { get; set; }
    }

    public class Platform
    {
        [XmlElement("Setting", IsNullable = false)]
        public List<Settings> PFSettings { get; set; }
    }
}
