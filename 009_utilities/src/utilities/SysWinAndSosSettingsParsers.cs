/*
 * Two singleton settings readers built on SysSettingsParser. The Windows reader parses one XML
 * file under the common application data folder through the inherited one-file Parse. The SOS
 * reader merges a base file with a debug file, and after each parse also builds a list of OS image
 * entries from the same two files. Each creates its instance on the first GetInstace call, and
 * construction parses immediately.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;

namespace utilities
{
    public class SysWinSettingsParser : SysSettingsParser
    {

        // Singleton implementation
        // Implementation details can be in:
        // http://msdn.microsoft.com/en-us/library/ff650316.aspx

        protected SysWinSettingsParser()
        {
            // The base constructor has already set the platform key; _file must be set before
            // Reload, which skips parsing when the file does not exist.
            _file = Default_Sys_Settings_Win_Path; // set default file name for win sys settings configuration file
            Reload();
        }

        private static string Default_Sys_Settings_Win_Path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "torritix", "saremediation", "settings", "sys_settings_win.xml");
        private static SysWinSettingsParser _instance = null;
        private static readonly object _mutex = new object();

        /// <summary>
        /// Double-checked locking: the outer test skips the lock once the instance exists, and the
        /// inner test stops two threads that both saw null from each building one.
        /// </summary>
        public static SysWinSettingsParser GetInstace()
        {
            if (_instance == null)
            {
                lock (_mutex)
                {
                    if (_instance == null)
                    {
                        _instance = new SysWinSettingsParser();
                    }
                }
            }
            return _instance;
        }

    }

    public class SysSosSettingsParser : SysSettingsParser
    {
        // Use path of "[base:]path\apps\bin\sys_settings_sos.xml"
        public static string Base_Sys_Settings_Sos_Path;

        // Use path of "[debug:]path\data\sys_settings_sos.xml"
        public static string Debug_Sys_Settings_Sos_Path;

        
        private static SysSosSettingsParser _instance = null;
        private static readonly object _mutex = new object();
        private const string BaseFileName = "sys_settings_sos.xml";
        private static readonly string DebugFileName = Path.Combine("data", BaseFileName);

        /// <summary>
        /// Both defaults derive from the file named by ProgramInfo.GetCurrentProcessFileName: for
        /// C:\tools\app.exe the base path is C:\tools\sys_settings_sos.xml and the debug path
        /// C:\data\sys_settings_sos.xml.
        /// </summary>
        private static void InitalConfigPath()
        {
            // sys_settings_sos.xml path set
            FileInfo file = new FileInfo(ProgramInfo.GetCurrentProcessFileName());
            // get current working directory
            Base_Sys_Settings_Sos_Path = Path.Combine(file.Directory.FullName, BaseFileName);
            // set default debug file path on the root of the current drive
            Debug_Sys_Settings_Sos_Path = Path.Combine(file.Directory.Root.FullName, DebugFileName);
        }

        /// <summary>
        /// Runs before any static member is used, so a later ReSetFilePath call replaces these
        /// defaults rather than being overwritten by them.
        /// </summary>
        static SysSosSettingsParser()
        {
            InitalConfigPath();
        }


        // os mappings
        protected List<OSInfo> _OSMaps;


        /// <summary>
        /// _file is not set here; the overridden Reload parses the two static paths instead.
        /// </summary>
        protected SysSosSettingsParser()
        {
            Reload();
        }

        public static SysSosSettingsParser GetInstace()
        {
            if (_instance == null)
            {
                lock (_mutex)
                {
                    if (_instance == null)
                    {
                        _instance = new SysSosSettingsParser();
                    }
                }
            }
            return _instance;
        }

        /// <summary>
        /// Changes only the paths; an existing instance keeps its settings until Reload is called.
        /// </summary>
        public static void ReSetFilePath(string dir)
        {
            Base_Sys_Settings_Sos_Path = Path.Combine(dir, "apps", "bin", BaseFileName);
            Debug_Sys_Settings_Sos_Path = Path.Combine(dir, DebugFileName);
        }

        public override void Reload()
        {
            Utils.Log.Info("SOS setting load base: " + Base_Sys_Settings_Sos_Path);
            Utils.Log.Info("SOS setting load debug: " + Debug_Sys_Settings_Sos_Path);
            Parse(Base_Sys_Settings_Sos_Path, Debug_Sys_Settings_Sos_Path);
        }

        protected override bool Parse(string baseSettingsPath, string overrideSettingsPath)
        {
            // The two-file base Parse returns true in every case, so the OS map is rebuilt on
            // every reload.
            bool succ =  base.Parse(baseSettingsPath, overrideSettingsPath);
            if (succ)
            {
                _OSMaps = ParseOSMapping(baseSettingsPath, overrideSettingsPath);
            }
            return succ;
        }


        /// <summary>
        /// Reads the override file first, then the base file, keeping only the first entry per
        /// Code, SubCode and Index, so the override entry wins: if both list code win, subcode 10,
        /// index 0, the debug file's entry is kept. The result is never null.
        /// </summary>
        private List<OSInfo> ParseOSMapping(string baseSettingsPath, string overrideSettingsPath)
        {
            List<OSInfo> tmp = new List<OSInfo>();
            //reinit OSMapping
            List<string> files = new List<string>();
            files.Add(overrideSettingsPath);
            files.Add(baseSettingsPath);

            foreach (string file in files)
            {
                if (!File.Exists(file))
                {
                    Utils.Log.Warning("ParseOSMapping file not existed: " + file);
                    continue;
                }

                List<OSInfo> newl = ParseOSMapping(file);
                if (newl != null)
                {
                    foreach (OSInfo o in newl)
                    {
                        if (!tmp.Contains(o))
                        {
                            tmp.Add(o);
                        }
                    }
                }
            }
            return tmp;
        }

        /// <summary>
        /// Returns null for a blank or missing path, a failed release-build manifest check or any
        /// parse error, so one bad file drops all its entries while the other file still counts.
        /// </summary>
        private List<OSInfo> ParseOSMapping(string file)
        {
            Utils.Log.Debug("ParseOSMapping file: " + file);
            if (string.IsNullOrWhiteSpace(file) || !File.Exists(file))
            {
                Utils.Log.Warning("ParseOSMapping file not existed: " + file);
                return null;
            }
            if (Utils.IsReleaseBuild())
            {
                if (!UpdateChecker.verifyManifest(file))
                {
                    Utils.Log.Error("Failed to pass OS mapping file signature checking: " + file);
                    return null;
                }
            }

            IEnumerable<OSInfo> osmaps = null;
            try
            { 
                XDocument doc = XDocument.Load(file);
                // Sometimes the document root is "Object" which has namespace, sometimes "platform"
                // without namespace, so select the namespace from the Object first
                XElement root = doc.Root;
                XNamespace ns = root.GetDefaultNamespace();

                osmaps = from os in doc.Root.Element(ns + "Object").Element(ns + "osmap").Elements(ns + "os")
                        select new OSInfo()
                        {
                            // A missing index becomes 0; a non-numeric one makes the int cast
                            // throw, sending the whole file to the catch. Missing code or subcode
                            // attributes give null.
                            Index = (int)(os.Attribute("index") ?? new XAttribute("index", 0)),
                            Code = (string)os.Attribute("code"),
                            SubCode = (string)os.Attribute("subcode"),
                            Locales = (from lang in os.Elements(ns + "lang")
                                    select lang.Value).ToList(),
                            Wim = (from url in os.Elements(ns + "url")
                                    select new WimInfo()
                                    {
                                        Signature = (string)url.Attribute("signature"),
                                        Url = url.Value
                                    }).ToList(),
                        };
                // The query is lazy; ToList runs it here, so its errors reach the catch below.
                osmaps = osmaps.ToList();
            }
            catch (Exception e)
            {
                osmaps = null;
                Utils.Log.Error("ParseOSMapping exception: " + e);
            }

            if (osmaps != null)
            {
                return osmaps.ToList();
            }
            else
            {
                return null;
            }

        }
    }

}
