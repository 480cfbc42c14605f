/*
 * Loads name/value settings from XML files into a concurrent lookup, ranking values for this
 * machine's platform above values marked for any platform. The constructor fixes the platform key.
 * A Parse overload fills _sysSettings from one file or from a base file plus an override file, and
 * the GetValue family reads from it, falling back to the caller's default. Derived classes choose
 * the files and call Reload; a parse that yields no settings leaves the previous _sysSettings in
 * place.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace utilities
{
    public abstract class SysSettingsParser
    {
        protected const string AnyPlatform = "any";
        protected const string Name = "name";
        protected const string Setting = "setting";

        protected string _file;
        protected string _platform;
        /// <summary>
        /// Filled only by the two-file Parse and rebuilt on each call, one for "any" blocks and one
        /// for current-platform blocks, each merged across both files.
        /// </summary>
        protected Dictionary<string, string> _anySettings;
        protected Dictionary<string, string> _spSettings;
        

        /// <summary>
        /// The lookup every getter reads; it stays null until a parse yields at least one setting
        /// and is replaced whole rather than edited.
        /// </summary>
        protected ConcurrentDictionary<string, string> _sysSettings;

        /// <summary>
        /// The key is lowercased because QuerySettings compares the XML name attribute
        /// case-sensitively, so platform names in the files must be lowercase to match; an empty ID
        /// falls back to "any".
        /// </summary>
        public SysSettingsParser()
        {
            _platform = SMbios_utils.getPlatformID();
            if (!String.IsNullOrEmpty(_platform))
            {
                _platform = _platform.ToLower();
            }
            else
            {
                _platform = AnyPlatform;
            }
        }

        /// <summary>
        /// A non-blank argument replaces _file, so later Reload calls read the same file. Returns
        /// false when the file is missing, fails the release-build manifest check, or fails to
        /// load; otherwise true, even when no setting was found.
        /// </summary>
        protected virtual bool Parse(string file = null)
        {
            if (!string.IsNullOrWhiteSpace(file))
            {
                _file = file;
            }
            Utils.Log.Debug("SysSettingsParser file: " + _file);
            if (!File.Exists(_file))
            {
                Utils.Log.Warning("SysSettingsParser file not existed: " + _file);
                return false;
            }
            if (Utils.IsReleaseBuild())
            {
                if (!UpdateChecker.verifyManifest(_file))
                {
                    Utils.Log.Error("Failed to pass system settings file signature checking: " + _file);
                    return false;
                }
            }

            try
            {
                XDocument doc = XDocument.Load(_file);
                List<Platform> anyPlatformSettings = QuerySettings(doc, AnyPlatform);
                List<Platform> currentPlatformSettings = QuerySettings(doc, this._platform);

                Dictionary<string, string> settings = new Dictionary<string, string>();
                 
                // fill settings for current platform
                foreach (Platform pf in currentPlatformSettings)
                {
                    // Current-platform values go in first; a name repeated across matching blocks
                    // keeps the last value.
                    foreach (Settings s in pf.PFSettings)
                    {
                        settings[s.Name] = s.Value;
                    }
                }

                // fill settings for any platform
                foreach (Platform pf in anyPlatformSettings)
                {
                    foreach (Settings s in pf.PFSettings)
                    {
                        // Any-platform values only fill names the current platform left unset,
                        // e.g. any timeout=30 with platform timeout=60 gives 60.
                        if (!settings.ContainsKey(s.Name))
                        {
                            settings[s.Name] = s.Value;
                        }
                    }
                }

                // An empty result keeps the old _sysSettings rather than clearing it.
                if (settings != null && settings.Count > 0 )
                {
                    _sysSettings = new ConcurrentDictionary<string, string>(settings);
                }
                
            }
            catch (Exception e)
            {
                Utils.Log.Error("Failed to parse system settings, exception: " + e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Always returns true; a missing, unverified or unloadable file is logged and skipped.
        /// Files are read base first, then override, so within one tier the override file wins a
        /// shared name; afterwards every current-platform value beats every any-platform value,
        /// whichever file it came from.
        /// </summary>
        protected virtual bool Parse(string baseSettingsPath, string overrideSettingsPath)
        {
             // Init member settings dictionary.
            _anySettings = new Dictionary<string, string>();
            _spSettings = new Dictionary<string, string>();

            //reinit sys settings
            Dictionary<string, string> settings = new Dictionary<string, string>();
            List<string> files = new List<string>();
            files.Add(baseSettingsPath);
            files.Add(overrideSettingsPath);

            foreach (string file in files)
            { 
                if (!File.Exists(file))
                {
                    Utils.Log.Warning("SysSettingsParser file not existed: " + file);
                    continue;
                }
                if (Utils.IsReleaseBuild())
                {
                    if (!UpdateChecker.verifyManifest(file))
                    {
                        Utils.Log.Error("Failed to pass system settings file signature checking: " + file);
                        continue;
                    }
                }

                try
                {
                    XDocument doc = XDocument.Load(file);
                    List<Platform> anyPlatformSettings = QuerySettings(doc, AnyPlatform);
                    List<Platform> currentPlatformSettings = QuerySettings(doc, this._platform);

                    // fill settings for any platform
                    foreach (Platform pf in anyPlatformSettings)
                    {
                        foreach (Settings s in pf.PFSettings)
                        {
                            // add setting to member dictionary
                            _anySettings[s.Name] = s.Value;
                        }
                    }

                    // fill settings for current platform
                    foreach (Platform pf in currentPlatformSettings)
                    {
                        foreach (Settings s in pf.PFSettings)
                        {
                            // add setting to member dictionary
                            _spSettings[s.Name] = s.Value;
                        }
                    }
                }
                catch (Exception e)
                {
                    Utils.Log.Error("Failed to parse system settings, exception: " + e);
                    continue;
                }
            }

            if (settings != null)
            {
                if (_anySettings != null)
                {
                    // settings is still empty here, so this just copies _anySettings with no key
                    // clashes.
                    settings = settings.Concat(_anySettings).ToDictionary(x => x.Key, x => x.Value);
                }
                if (_spSettings != null)
                {
                    // Example: base has any a=1, override has any a=2, base has platform a=3;
                    // _anySettings holds a=2 and this loop sets a=3.
                    foreach (KeyValuePair<string, string> pair in _spSettings)
                    {
                        settings[pair.Key] = pair.Value;
                    }
                }
            }

            if (settings != null && settings.Count > 0)
            {
                _sysSettings = new ConcurrentDictionary<string, string>(settings);
            }
            return true;
        }

        /// <summary>
        /// Returns the platform elements under Object/settings whose name attribute equals platform
        /// exactly, each turned into its list of setting name/value pairs; several matching blocks
        /// give several entries.
        /// </summary>
        private List<Platform> QuerySettings(XDocument doc, string platform)
        {
            // Sometimes the document root is "Object" which has namespace, sometimes "platform"
            // without namespace, so select the namespace from the Object first
            XElement root = doc.Root;
            XNamespace ns = root.GetDefaultNamespace();

            IEnumerable<Platform> platformInfos = null;

            try
            {
                // The Element chain runs when the query is built, so a missing Object or settings
                // element throws into the catch; the where and select run later, in ToList.
                platformInfos = from platformInfo in doc.Root.Element(ns + "Object").Element(ns + "settings").Elements(ns + "platform")
                                where (string)platformInfo.Attribute(Name) == platform
                                select new Platform()
                                {
                                    PFSettings = (from i in platformInfo.Elements(ns + Setting)
                                            select new Settings()
                                            {
                                                Name = (string)i.Attribute(Name),
                                                Value = i.Value
                                            }).ToList()
                                };
            }
            catch (Exception e)
            {
                platformInfos = null;
                Utils.Log.Error("QuerySettings exception: " + e);
            }

            if (platformInfos != null)
            {
                return platformInfos.ToList();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Re-reads _file through the one-file Parse; if the file is gone nothing happens and
        /// loaded settings stay.
        /// </summary>
        public virtual void Reload()
        {
            if (File.Exists(_file))
            {
                Parse(_file);
            }
        }

        public string GetValue(string key)
        {
            return GetValue(key, null);
        }

        /// <summary>
        /// Returns defaultVal for a null or empty key, before anything is loaded, or for an unknown
        /// name; names match case-sensitively.
        /// </summary>
        public string GetValue(string key, string defaultVal)
        {
            if (string.IsNullOrEmpty(key) || _sysSettings == null)
            {
                return defaultVal;
            }

            if (!_sysSettings.ContainsKey(key))
            {
                return defaultVal;
            }
            return _sysSettings[key];
        }

        /// <summary>
        /// TryParse accepts "true" or "false" in any case; on failure it writes false into tmp, so
        /// the default is restored, e.g. "yes" yields defaultVal.
        /// </summary>
        public bool GetBoolValue(string key, bool defaultVal)
        {
            bool tmp = defaultVal;
            var tmpstr = GetValue(key);
            if (tmpstr != null)
            {
                if (!Boolean.TryParse(tmpstr, out tmp))
                {
                    tmp = defaultVal;
                }
            }
            return tmp;
        }

        /// <summary>
        /// TryParse writes 0 on failure, hence the restore; "12abc" or "2147483648", which
        /// overflows int, both yield defaultVal.
        /// </summary>
        public int GetIntValue(string key, int defaultVal)
        {
            int tmp = defaultVal;
            var tmpstr = GetValue(key);
            if (tmpstr != null)
            {
                if (!Int32.TryParse(tmpstr, out tmp))
                {
                    tmp = defaultVal;
                }
            }
            return tmp;
        }
    }
}
