/*
 * Loads a partition-layout manifest and turns it into Disklayouts objects. Parse checks that the
 * file exists and verifies its signature, but only in release builds. It then loads the XML with
 * DTDs ignored and no resolver, and hands the document to QueryDisklayouts. That method filters
 * the disklayout elements by condition and mode and fills in any partition GUIDs the file leaves
 * out. The result is stored in DisklayoutsData for callers to read after Parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using utilities;

namespace OSRIUtils
{
    public class PartitionManifestParser : Singleton<PartitionManifestParser>
    {
        protected string FilePath { get; set; }
        public Disklayouts DisklayoutsData { get; set; }
        /// <summary>
        /// OS and DATA share one type GUID, and WINRETOOLS, Image and the last key share another.
        /// Keys are the enum names, compared case-sensitively by the default comparer.
        /// </summary>
        protected Dictionary<string, string> PartitionTypeGUIDMatchDic { get; } = new Dictionary<string, string>()
        {
                { SchemaPartitionType.ESP.ToString(), "C12A7328-F81F-11D2-BA4B-00A0C93EC93B"},
                { SchemaPartitionType.MSR.ToString(), "E3C9E316-0B5C-4DB8-817D-F92DF00215AE"},
                { SchemaPartitionType.OS.ToString(), "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7"},
                { SchemaPartitionType.DATA.ToString(), "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7"},
                { SchemaPartitionType.WINRETOOLS.ToString(), "DE94BBA4-06D1-4D40-A16A-BFD50179D6AC"},
                { SchemaPartitionType.Image.ToString(), "DE94BBA4-06D1-4D40-A16A-BFD50179D6AC"},
                { SchemaPartitionType.DELLSUPPORT.ToString(), "DE94BBA4-06D1-4D40-A16A-BFD50179D6AC"}
        };
        
        /// <summary>
        /// A blank file argument leaves FilePath at its previous value, and File.Exists then fails
        /// on it, so a call with no arguments returns false.
        /// </summary>
        public bool Parse(string file = null, SchemaCondition condition = SchemaCondition.None, SchemaMode mode = SchemaMode.None)
        {
            bool result = false;
            try
            {
                if (!string.IsNullOrWhiteSpace(file))
                {
                    FilePath = file;
                }

                Utils.Log.Info("PartitionManifestParser file: " + file);

                if (!File.Exists(file))
                {
                    Utils.Log.Warning("PartitionManifestParser file not existed: " + file);
                    return false;
                }

                // Non-release builds skip the signature check and accept any file that exists.
                if (Utils.IsReleaseBuild() && !UpdateChecker.verifyManifest(file))
                {
                    Utils.Log.Error("Failed to pass Partition Manifest file signature checking: " + file);
                    return false;
                }

                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                XDocument doc;
                using (var reader = XmlReader.Create(file, settings))
                {
                    doc = XDocument.Load(reader);
                }
                // QueryDisklayouts returns null when the Object or disklayouts element is missing.
                // Parse still reports true in that case and stores null.
                DisklayoutsData = QueryDisklayouts(doc, condition, mode);
                result = true;
            }
            catch (Exception ex)
            {
                Utils.Log.Error("PartitionManifestParser.Parse exception: " + ex);
            }

            return result;
        }

        /// <summary>
        /// A condition of SchemaCondition.None or a mode of SchemaMode.None matches every layout.
        /// Otherwise the attribute must equal the enum name exactly. For example, WIN10S keeps only
        /// layouts with condition="WIN10S" and drops layouts that have no condition attribute at
        /// all.
        /// </summary>
        private Disklayouts QueryDisklayouts(XDocument doc, SchemaCondition condition, SchemaMode mode)
        {
            Disklayouts disklayouts = null;
            XElement root = doc.Root;
            XNamespace ns = root.GetDefaultNamespace();
            IEnumerable<Disklayout> layouts = null;
            try
            {
                // The Object and disklayouts lookups run immediately, so a missing element throws
                // inside this try. The Where and Select steps are deferred until ToList below, so
                // a "default" value that bool.Parse rejects throws there instead, reaching the
                // catch in Parse, which returns false. A layout without a "default" attribute
                // counts as not default.
                layouts = doc.Root.Element(ns + "Object").Element(ns + "disklayouts").Elements(ns + "disklayout")
                    .Where(e => condition == SchemaCondition.None || (string)e.Attribute("condition") == condition.ToString())
                    .Where(e => mode == SchemaMode.None || (string)e.Attribute("mode") == mode.ToString())
                    .Select(e => new Disklayout
                    {
                        PartionList = e.Elements(ns + "partition").Select(p => new PartitionSchema
                        {
                            Size = (string)p.Attribute("size"),
                            Index = (string)p.Attribute("Index"),
                            Type = (string)p.Attribute("type"),
                            Label = (string)p.Attribute("label"),
                            GUID = (string)p.Attribute("GUID"),
                            FSType = (string)p.Attribute("FSType"),
                            Kind = (string)p.Attribute("kind"),
                            Weight = (string)p.Attribute("weight")
                        }).ToList(),
                        Condition = (string)e.Attribute("condition"),
                        Mode = (string)e.Attribute("mode"),
                        IsDefault = e.Attribute("default") != null && bool.Parse(e.Attribute("default").Value)
                    });
            }
            catch (Exception ex)
            {
                layouts = null;
                Utils.Log.Error("PartitionManifestParser.QuerySettings exception: " + ex);
            }

            if (layouts != null)
            {
                disklayouts = new Disklayouts();
                disklayouts.DisklayoutList = layouts.ToList();
                disklayouts.DisklayoutList.ForEach(layout =>
                {
                    layout.PartionList.ForEach(partition =>
                    {
                        // The GUID lookup uses the label, not the type attribute. A partition
                        // labelled "ESP" with no GUID gets the ESP table entry, while a partition
                        // labelled "esp" or with an unlisted label keeps its null GUID.
                        if (string.IsNullOrEmpty(partition.GUID) && partition.Label != null && PartitionTypeGUIDMatchDic.ContainsKey(partition.Label))
                        {
                            partition.GUID = PartitionTypeGUIDMatchDic[partition.Label];
                        }
                    });
                });
            }

            return disklayouts;
        }
    }

    /// <summary>
    /// The attribute names here mirror the manifest, but QueryDisklayouts reads the document with
    /// LINQ to XML, so its own attribute names decide what is parsed. Every value, including size
    /// and index, stays a string.
    /// </summary>
    [XmlRoot("partition")]
    public class PartitionSchema
    {
        [XmlAttribute("size")]
        public string Size { get; set; }
        [XmlAttribute("Index")]
        public string Index { get; set; }
        [XmlAttribute("weight")]
        public string Weight { get; set; }
        [XmlAttribute("kind")]
        public string Kind { get; set; }
        [XmlAttribute("type")]
        public string Type { get; set; }
        [XmlAttribute("label")]
        public string Label { get; set; }
        [XmlAttribute("GUID")]
        public string GUID { get; set; }
        [XmlAttribute("FSType")]
        public string FSType { get; set; }
    }

    [XmlRoot("disklayout")]
    public class Disklayout
    {
        [XmlElement("partition")]
        public List<PartitionSchema> PartionList { get; set; }
        [XmlAttribute("condition")]
        public string Condition { get; set; }
        [XmlAttribute("mode")]
        public string Mode { get; set; }
        [XmlAttribute("default")]
        public bool IsDefault { get; set; }
    }

    [XmlRoot("disklayouts")]
    public class Disklayouts
    {
        [XmlElement("disklayout")]
        public List<Disklayout> DisklayoutList { get; set; }
    }
}
