/*
 * Keeps one shared settings object that reads a settings file through its SysSettingsParser base,
 * then extracts an OS mapping list from the same file. The path lives in a static field set by
 * ReSetFilePath or by Reload(path), and Reload() reuses whatever path was stored last. Parse runs
 * the base parse first and only on success replaces OSMaps. OSMaps stays null until that first
 * success, and it becomes null when the mapping read fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using utilities;

namespace xmlhelper
{
    public class CloudSystemSetting : SysSettingsParser
    {
        public const string CloudSysSetting = @"cloudsettings";
        /// <summary>
        /// Shared by every caller. Reload(path) overwrites it before parsing, so a later Reload()
        /// reads the same file again.
        /// </summary>
        public static string Base_Sys_Settings_Sos_Path;

        private static CloudSystemSetting _instance = null;
        private static readonly object _mutex = new object();

        protected List<OSInfo> _OSMaps;
        public List<OSInfo> OSMaps => _OSMaps;

        protected CloudSystemSetting()
        {

        }

        /// <summary>
        /// Double-checked locking: the outer test skips the lock once the object exists, and the
        /// inner test stops two threads that both saw null from creating two objects.
        /// </summary>
        public static CloudSystemSetting GetInstace()
        {
            if (null == _instance)
            {
                lock (_mutex)
                {
                    if (null == _instance)
                    {
                        _instance = new CloudSystemSetting();
                    }
                }
            }

            return _instance;
        }

        public static void ReSetFilePath(string path)
        {
            Base_Sys_Settings_Sos_Path = path;
        }

        public override void Reload()
        {
            Utils.Log.Info("CloudSystemSetting SOS setting load base: " + Base_Sys_Settings_Sos_Path);
            Parse(Base_Sys_Settings_Sos_Path);
        }

        /// <summary>
        /// Returns false without touching the stored path when the file is absent. Otherwise it
        /// stores the path first, then returns the parse result.
        /// </summary>
        public bool Reload(string path)
        {
            bool reload = false;
            if (File.Exists(path))
            {
                Utils.Log.Info("CloudSystemSetting SOS setting load base: " + path);
                Base_Sys_Settings_Sos_Path = path;
                reload = Parse(Base_Sys_Settings_Sos_Path);
            }

            return reload;
        }

        protected override bool Parse(string baseSettingsPath)
        {
            // OSMaps keeps its previous value when the base parse fails, because the mapping is
            // read only after success.
            bool bRead = base.Parse(baseSettingsPath);
            if (true == bRead)
            {
                _OSMaps = ParseOSMapping(baseSettingsPath);
            }

            return bRead;
        }

        /// <summary>
        /// Expects root/Object/osmap/os elements in the root's default namespace, each with lang
        /// and url children. Returns null for a blank or missing path and for any load or parse
        /// error.
        /// </summary>
        private List<OSInfo> ParseOSMapping(string file)
        {
           
            Utils.Log.Debug("CloudSystemSetting ParseOSMapping file: " + file);
            if (true == string.IsNullOrWhiteSpace(file) || false == File.Exists(file))
            {
                Utils.Log.Warning("CloudSystemSetting ParseOSMapping file not existed: " + file);
                return null;
            }

            IEnumerable<OSInfo> enumerable = null;
            try
            {
                XDocument doc = System.Xml.Linq.XDocument.Load(file);
                System.Xml.Linq.XElement root = doc.Root;
                System.Xml.Linq.XNamespace ns = root.GetDefaultNamespace();

                // The query is lazy; the missing-element and cast errors it can throw surface
                // at the ToList inside this try.
                enumerable = from e in doc.Root.Element(ns + "Object").Element(ns + "osmap").Elements(ns + "os")
                             select new OSInfo()
                             {
                                 // A missing index attribute is replaced by one valued 0, so the
                                 // int cast gives 0 instead of throwing. Missing code and subcode
                                 // attributes cast to null.
                                 Index = (int)(e.Attribute("index") ?? new XAttribute("index", 0)),
                                 Code = (string)e.Attribute("code"),
                                 SubCode = (string)e.Attribute("subcode"),
                                 Locales = (from r in e.Elements(ns + "lang") select r.Value).ToList(),
                                 Wim = (from r in e.Elements(ns + "url")
                                        select new WimInfo { Signature = (string)r.Attribute("signature"), Url = r.Value }).ToList()
                             };
                enumerable = enumerable.ToList();

            }
            catch (Exception ex)
            {
                enumerable = null;
                Utils.Log.Error("CloudSystemSetting ParseOSMapping exception: " + ex);
            }

            // enumerable already holds a List here, and ToList builds a further list from it.
            if (null != enumerable)
                return enumerable.ToList();

            return null;
        }
    }
}
