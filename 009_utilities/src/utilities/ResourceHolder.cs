/*
 * Supplies localized strings from a per-language satellite assembly chosen once for the process.
 * GetInstance creates the single instance under a lock. The constructor picks a culture: the
 * active logon user's language from the registry when running as the system account, or the
 * current UI culture otherwise. LoadSupportedLanguage maps that culture to an entry of
 * SupportedLanguages and opens a ResourceManager over the matching Deployer.resources.dll; the
 * string getters read from it and return null when it could not be created. CultureNameMapToSelect
 * is static and independent of the instance, mapping a culture to a name in mainLanguage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace utilities
{
    public class ResourceHolder
    {
        /// <summary>
        /// Null until LoadSupportedLanguage succeeds. The constructor is its only caller, so a
        /// failed load makes every lookup return null for the life of the process.
        /// </summary>
        private ResourceManager _resMan;
        /// <summary>
        /// Set once by GetInstance; the lock plus the second null check keep two threads from both
        /// building an instance.
        /// </summary>
        private static ResourceHolder _instance = null;
        private static object _lock = new object();
        private const string RESOURCE_ASSEMBLY_NAME = "Deployer.resources.dll";
        private const string DEFAULT_LANGUAGE = "en";

        private class LanguageInfo
        {
            /// <summary>
            /// Prefixed to every folder name, so entries resolve to paths such as resource\fr under
            /// the install path.
            /// </summary>
            private const string ResourceDllBaseFolderName = @"resource\";
            public string LanguageName;
            public string ResourceAssemblyFolder;
            public string ResourceAssemblyBaseName;
            public LanguageInfo(string languageName, string resourceAssemblyFolderName, string resourceAssemblyBaseName)
            {
                LanguageName = languageName;
                ResourceAssemblyFolder = ResourceDllBaseFolderName + resourceAssemblyFolderName;
                ResourceAssemblyBaseName = resourceAssemblyBaseName;
            }
        }

        /// <summary>
        /// Fallbacks consulted only when neither the culture's full name nor its two-letter code is
        /// in SupportedLanguages. The full name is tried against these keys before the two-letter
        /// code.
        /// </summary>
        private static readonly Dictionary<string, string> LanguageConversionFilter = new Dictionary<string, string>
        {
            { "zh-hk", "zh-tw" },
            { "zh", "zh-cn" }
        };

        //ALL the supported UI lang mapping table.
        private static readonly LanguageInfo[] SupportedLanguages = new LanguageInfo[]
        {
            new LanguageInfo("ar", "ar", "Deployer.Resx.Resources.ar"),
            new LanguageInfo("cs", "cs", "Deployer.Resx.Resources.cs"),
            new LanguageInfo("da", "da", "Deployer.Resx.Resources.da"),
            new LanguageInfo("de", "de", "Deployer.Resx.Resources.de"),
            new LanguageInfo("el", "el", "Deployer.Resx.Resources.el"),
            new LanguageInfo("en", "en", "Deployer.Resx.Resources.en"),
            new LanguageInfo("es", "es", "Deployer.Resx.Resources.es"),
            new LanguageInfo("fi", "fi", "Deployer.Resx.Resources.fi"),
            new LanguageInfo("fr", "fr", "Deployer.Resx.Resources.fr"),
            new LanguageInfo("he", "he", "Deployer.Resx.Resources.he"),
            new LanguageInfo("hu", "hu", "Deployer.Resx.Resources.hu"),
            new LanguageInfo("it", "it", "Deployer.Resx.Resources.it"),
            new LanguageInfo("ja-jp", "ja-JP", "Deployer.Resx.Resources.ja-JP"),
            new LanguageInfo("ko", "ko", "Deployer.Resx.Resources.ko"),
            new LanguageInfo("nb", "nb", "Deployer.Resx.Resources.nb"),
            new LanguageInfo("no", "no", "Deployer.Resx.Resources.no"),
            new LanguageInfo("nl", "nl", "Deployer.Resx.Resources.nl"),
            new LanguageInfo("pl", "pl", "Deployer.Resx.Resources.pl"),
            new LanguageInfo("pt-br", "pt-br", "Deployer.Resx.Resources.pt-br"),
            new LanguageInfo("ro", "ro", "Deployer.Resx.Resources.ro"),
            new LanguageInfo("pt-pt", "pt-pt", "Deployer.Resx.Resources.pt-pt"),
            new LanguageInfo("ru", "ru", "Deployer.Resx.Resources.ru"),
            new LanguageInfo("sk", "sk", "Deployer.Resx.Resources.sk"),
            new LanguageInfo("sl", "sl", "Deployer.Resx.Resources.sl"),
            new LanguageInfo("sv", "sv", "Deployer.Resx.Resources.sv"),
            new LanguageInfo("tr", "tr", "Deployer.Resx.Resources.tr"),
            new LanguageInfo("uk", "uk", "Deployer.Resx.Resources.uk"),
            new LanguageInfo("zh-cn", "zh-cn", "Deployer.Resx.Resources.zh-cn"),
            new LanguageInfo("zh-mo", "zh-mo", "Deployer.Resx.Resources.zh-mo"),
            new LanguageInfo("zh-tw", "zh-tw", "Deployer.Resx.Resources.zh-tw"),
            new LanguageInfo("zh-hk", "zh-hk", "Deployer.Resx.Resources.zh-hk"),
            new LanguageInfo("zh-sg", "zh-sg", "Deployer.Resx.Resources.zh-sg"),
        };

        /// <summary>
        /// Whichever culture is chosen, a missing or unloadable resource assembly is logged rather
        /// than thrown, and _resMan stays null.
        /// </summary>
        private ResourceHolder(bool runAsSysAccount)
        {
            CultureInfo selectedUICultureInfo;
            if (runAsSysAccount)
            {
                //self process, service runs as local system account, CurrentUICulture mostly get local OS culture,
                selectedUICultureInfo = GetLogonUserUICultureInfo();
            }
            else
            {
                selectedUICultureInfo = System.Globalization.CultureInfo.CurrentUICulture;
            }

            LoadSupportedLanguage(selectedUICultureInfo);
        }

        /// <summary>
        /// runAsSysAccount matters only on the first call, and later calls return the existing
        /// instance whatever they pass. Example: GetInstance(false) after GetInstance() still
        /// returns strings for the culture chosen from the registry.
        /// </summary>
        public static ResourceHolder GetInstance(bool runAsSysAccount = true)
        {
            if (_instance == null)
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new ResourceHolder(runAsSysAccount);
                    }
                }
            }

            return _instance;
        }

        public string GetResStringByKey(string key)
        {
            // A null manager or a blank key returns null with a log entry instead of reaching
            // GetString, which rejects a null name.
            if ((null == _resMan) || string.IsNullOrWhiteSpace(key))
            {
                Utils.Log.Fatal("ResourceHolder.GetResStringByKey _resMan == null. key = " + key);
                return null;
            }
           return _resMan.GetString(key);
        }

        public string GetResStringByKeyParms(string key, params object[] args)
        {
            // A null or empty template, including a failed lookup, gives null. Otherwise args fill
            // the placeholders, and string.Format throws FormatException when the template refers
            // to an index beyond args, e.g. "{1}" with one argument.
            var strTemplateValue = GetResStringByKey(key);
            if (!string.IsNullOrEmpty(strTemplateValue))
            {
                return string.Format(strTemplateValue, args);
            }
            Utils.Log.Fatal("ResourceHolder.GetResStringByKeyParms _resMan == null. key =" + key);
            return null;
        }
        /// <summary>
        /// Starts from DorviNor.MainOSContents.DefaultSOSLanguage and replaces it only when the
        /// active user's registry hive yields a language, so a failure at any step still returns a
        /// culture built from that default.
        /// </summary>
        private CultureInfo GetLogonUserUICultureInfo()
        {
            var uiLanguageString = DorviNor.MainOSContents.DefaultSOSLanguage;
            var thisPCName = System.Environment.MachineName;
            Utils.Log.Info("ResourceHolder start to get logon user's UI culture information");

            string sid, activeDomain, activeUserName, defaultTorritixConfigDir, defaultLocalProfileDir;
            int sessionID;

            if (!AccountUtils.GetActiveAccount(out sid, out activeUserName, out activeDomain, out defaultTorritixConfigDir, out defaultLocalProfileDir, out sessionID))
            {
                Utils.Log.Error("ResourceHolder GotActiveUser failed.");
            }
            else
            {
                bool bActive;
                // The activeDomain value returned here becomes the first segment of the subkey
                // path under HKEY_USERS.
                if (AccountUtils.ParseUserSIDActiveStatus(sid, activeUserName, out  activeDomain, out bActive) && !string.IsNullOrEmpty(activeDomain))
                {
                    try
                    {
                        var p2 = System.IO.Path.Combine(activeDomain, DorviNor.RegistryContents.LanguageProfileKeyString);
                        // If that subkey does not exist, OpenSubKey returns null and the next call
                        // throws; the catch logs it and the default language stands.
                        var theDollRegKey = Microsoft.Win32.Registry.Users.OpenSubKey(p2);
                        // An explicit override value takes precedence over the language list.
                        object objectOverride1 = theDollRegKey.GetValue(DorviNor.RegistryContents.LanguageProfileOverrideValueName);
                        if (objectOverride1 != null)
                        {
                            uiLanguageString = objectOverride1.ToString();
                        }
                        else
                        {
                            // Reads the multi-string list and takes its first entry. An absent
                            // value yields the empty default array and keeps the default language;
                            // a value of another type fails the cast and lands in the catch.
                            var LanguagesRoot = (string[])theDollRegKey.GetValue(DorviNor.RegistryContents.LanguageProfileValueName, new string[] { });
                            if (LanguagesRoot != null && LanguagesRoot.Length != 0)
                            {
                                uiLanguageString = LanguagesRoot[0];
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Utils.Log.Error(string.Format("ResourceHolder read user {0} registry failed. {1}", activeDomain, e.Message));
                    }
                }
                else
                {
                    Utils.Log.Error(string.Format("ResourceHolder ParseUserSIDActiveStatus failed with user name {0}.", activeUserName));
                }
            }

            Utils.Log.Info(string.Format("ResourceHolder finally get logon user's UI culture name is {0}", uiLanguageString));
            // CreateSpecificCulture turns a neutral name into a specific culture, e.g. "de"
            // becomes de-DE.
            return (CultureInfo.CreateSpecificCulture(uiLanguageString));
        }

        /// <summary>
        /// Loads the install path plus resource\&lt;folder&gt;\Deployer.resources.dll and opens the
        /// resource set named by the entry's base name. Example: for French the path ends in
        /// resource\fr\Deployer.resources.dll and the base name is Deployer.Resx.Resources.fr.
        /// </summary>
        private bool LoadSupportedLanguage(System.Globalization.CultureInfo cultureInfo)
        {
            bool bSuccess = false;
            string strLangFolder, strResourceFileBaseName;

            GetCultureResourceAssemblyInfo(cultureInfo, out strLangFolder, out strResourceFileBaseName);

            string installPath = Utils.GetInstallPath() + @"\" + strLangFolder + @"\" + RESOURCE_ASSEMBLY_NAME;
            Assembly ass = null;
            try
            {
                // LoadFrom throws if the file is missing or is not an assembly; the catch logs it
                // and leaves _resMan null.
                ass = Assembly.LoadFrom(installPath);
                Utils.Log.FatalIf((null != ass));
                if ((null != ass))
                {
                    _resMan = new ResourceManager(strResourceFileBaseName, ass);
                    bSuccess = true;
                }
            }
            catch (Exception e)
            {
                Utils.Log.Fatal("Failed to load resource. Exception:" + e);
            }

            return bSuccess;
        }

        /// <summary>
        /// Picks a language in three stages. First the culture's full name, then its two-letter
        /// code, are looked up in SupportedLanguages; next the same two names are tried against the
        /// LanguageConversionFilter keys; finally English. Examples: fr-CA fails on its full name
        /// and matches on "fr"; zh-Hans reaches zh-cn through the "zh" filter key; th-TH and the
        /// invariant culture, whose name is empty, both end on en.
        /// </summary>
        private void GetCultureResourceAssemblyInfo(CultureInfo cultureInfo, out string resAssemblyFolder, out string resAssemblyBaseName)
        {
            string currentLangName = cultureInfo.Name;    // zh-CN
            string currentLang2 = cultureInfo.TwoLetterISOLanguageName;    // zh

            string lang = null;
            if (IsSupportedLanguage(currentLangName))
            {
                lang = currentLangName;
            }
            else if (IsSupportedLanguage(currentLang2))
            {
                lang = currentLang2;
            }
            else
            {
                bool filterSuccess = false;
                foreach (KeyValuePair<string, string> pair in LanguageConversionFilter)
                {
                    if (InnerUtils.isStringEqualIgoreCase(pair.Key, currentLangName))
                    {
                        lang = pair.Value;
                        filterSuccess = true;
                        break;
                    }
                }

                if (!filterSuccess)
                {
                    foreach (KeyValuePair<string, string> pair in LanguageConversionFilter)
                    {
                        if (InnerUtils.isStringEqualIgoreCase(pair.Key, currentLang2))
                        {
                            lang = pair.Value;
                            filterSuccess = true;
                            break;
                        }
                    }
                }

                if (!filterSuccess)
                {
                    //Fallback to English
                    lang = DEFAULT_LANGUAGE;
                }
            }

            // Both filter values and "en" are table names, so the lookup below finds an entry for
            // every outcome of the steps above.
            GetLangResourceAssemblyInfo(lang, out resAssemblyFolder, out resAssemblyBaseName);
        }

        /// <summary>
        /// Linear scan of SupportedLanguages, comparing names through
        /// InnerUtils.isStringEqualIgoreCase; a null or blank name is never supported.
        /// </summary>
        private bool IsSupportedLanguage(string targetLang)
        {
            bool isSupported = false;
            Utils.Log.FatalIf((!string.IsNullOrWhiteSpace(targetLang)));
            if (!string.IsNullOrWhiteSpace(targetLang))
            {
                foreach (LanguageInfo li in SupportedLanguages)
                {
                    if (InnerUtils.isStringEqualIgoreCase(li.LanguageName, targetLang))
                    {
                        isSupported = true;
                        break;
                    }
                }
            }
            return isSupported;
        }

        /// <summary>
        /// Same scan as IsSupportedLanguage, but it also returns the matched entry's folder and
        /// base name; both stay null when nothing matches.
        /// </summary>
        private bool GetLangResourceAssemblyInfo(string targetLang, out string resAssemblyFolder, out string resAssemblyBaseName)
        {
            bool isSupported = false;
            resAssemblyFolder = null;
            resAssemblyBaseName = null;

            Utils.Log.FatalIf((!string.IsNullOrWhiteSpace(targetLang)));
            if (!string.IsNullOrWhiteSpace(targetLang))
            {
                foreach (LanguageInfo li in SupportedLanguages)
                {
                    if (InnerUtils.isStringEqualIgoreCase(li.LanguageName, targetLang))
                    {
                        isSupported = true;
                        resAssemblyFolder = li.ResourceAssemblyFolder;
                        resAssemblyBaseName = li.ResourceAssemblyBaseName;
                        break;
                    }
                }
            }

            return isSupported;
        }

        /// <summary>
        /// Names CultureNameMapToSelect may return besides the default. Order matters, because the
        /// prefix search takes the first entry that matches.
        /// </summary>
        private static List<string> mainLanguage = new List<string>() {
                          "ar-AE", "cs-CZ", "da-DK", "de-DE", "el-GR", "en-US", "es-ES", "fi-FI", "fr-FR", "he-IL", "hu-HU"
                        , "it-IT", "ja-JP", "ko-KR", "nl-NL", "nb-NO", "pl-PL", "pt-BR", "pt-PT", "ro-RO", "ru-RU", "ro-RO", "sk-SK"
                        , "sl-SI", "sv-SE", "tr-TR", "uk-UA", "zh-CN", "zh-MO", "zh-TW", "zh-HK", "zh-SG"};

        /// <summary>
        /// Returns the culture's own name when it is in mainLanguage, else the first entry starting
        /// with its two-letter code, else DorviNor.MainOSContents.DefaultSOSLanguage. The exact
        /// match is case-sensitive. Examples: fr-FR returns itself, fr-CA returns fr-FR, en-GB
        /// returns en-US, and zh-Hans returns zh-CN, the first zh entry.
        /// </summary>
        public static string CultureNameMapToSelect(CultureInfo cul)
        {
            string uiLanguageString = cul.Name;

            // A culture whose name equals DorviNor.LanguageInfoSpecial.nnNO is swapped for one
            // built from DorviNor.LanguageInfo.nbNO before matching, so both the name and the
            // two-letter code come from the replacement.
            if (DorviNor.LanguageInfoSpecial.nnNO.Equals(uiLanguageString))
            {
                cul = new CultureInfo(DorviNor.LanguageInfo.nbNO);
                uiLanguageString = cul.Name;
            }

            foreach (var al in mainLanguage)
            {
                if (uiLanguageString.Equals(al))
                {
                    return uiLanguageString;
                }
            }
            var lang = cul.TwoLetterISOLanguageName;
            foreach (var al in mainLanguage)
            {
                if (al.StartsWith(lang))
                {
                    return al;
                }
            }
            return DorviNor.MainOSContents.DefaultSOSLanguage;
        }
    }
}
