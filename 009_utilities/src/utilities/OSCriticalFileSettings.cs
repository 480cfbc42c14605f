/*
 * Holds a fixed, read-only table that maps an OS name to the system files that identify it; at
 * present it has one key, Win10, with six paths relative to the drive root. The table is static
 * and shared by all instances. The first constructor call fills it under a lock, and it is read
 * through ContainsKey, Keys and the indexer.
 */
using System.Collections;
using System.Collections.Generic;

namespace utilities
{
    /// <summary>
    /// Pairs an OS key with one file path relative to the drive root, e.g.
    /// Windows\System32\ntdll.dll.
    /// </summary>
    public class OSIdentityDatum
    {
        public OSIdentityDatum(string argOSName, string argFileRelativePath) 
        {
            OSName = argOSName;
            FileRelativePath = argFileRelativePath;
        }
        public string OSName { get; set; }
        public string FileRelativePath { get; set; }
    }

    public class OSCriticalFileSettings
    {
        #region definition
        private static bool s_completed = false;
        private static Dictionary<string, List<OSIdentityDatum>> s_settings;
        #endregion

        #region define constructor
        public OSCriticalFileSettings()
        {
            // Checked outside and again inside the lock, so that concurrent first constructions
            // build the table only once; later constructions do nothing.
            if (s_completed == false)
            {
                lock (typeof(OSCriticalFileSettings))
                {
                    if (s_completed == true)
                    {
                        return;
                    }

                    // settings
                    s_settings = new Dictionary<string,List<OSIdentityDatum>>();

                    // win10 settings
                    // compare file: Windows\System32\kernel32.dll, Windows\System32\advapi32.dll, Windows\System32\KernelBase.dll, Windows\System32\ntdll.dll, Windows\System32\ApiSetSchema.dll and Windows\System32\apphelp.dll
                    List<OSIdentityDatum> win10Files = new List<OSIdentityDatum>();
                    win10Files.Add(new OSIdentityDatum("Win10", @"Windows\System32\kernel32.dll"));
                    win10Files.Add(new OSIdentityDatum("Win10", @"Windows\System32\advapi32.dll"));
                    win10Files.Add(new OSIdentityDatum("Win10", @"Windows\System32\KernelBase.dll"));
                    win10Files.Add(new OSIdentityDatum("Win10", @"Windows\System32\ntdll.dll"));
                    win10Files.Add(new OSIdentityDatum("Win10", @"Windows\System32\ApiSetSchema.dll"));
                    win10Files.Add(new OSIdentityDatum("Win10", @"Windows\System32\apphelp.dll"));
                    s_settings.Add("Win10", win10Files);

                    s_completed = true;
                }
            }
        }

        /// <summary>
        /// We don't support adding new data to collection in this class.
        /// This is why we don't define an Add() method in this class.
        /// </summary>
        /// <param name="argOSName"></param>
        /// <returns></returns>
        public bool ContainsKey(string argOSName)
        {
            return s_settings.ContainsKey(argOSName);
        }

        public ICollection Keys
        {
            get { return s_settings.Keys;}
        }

        /// <summary>
        /// Throws KeyNotFoundException for a name not in the table, so call ContainsKey first. It
        /// returns the shared list itself, so a caller's changes to it affect every instance.
        /// </summary>
        public List<OSIdentityDatum> this[string argOSName]
        {
            get { return s_settings[argOSName]; }
        }
        #endregion
    }
}
