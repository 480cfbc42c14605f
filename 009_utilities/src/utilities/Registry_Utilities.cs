extern alias HiveParser;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using Microsoft.Win32.SafeHandles;
using Ionic.Zip;
using Registry = HiveParser::Registry;


namespace utilities
{
    public class Registry_Utilities
    {
        private Registry.RegistryHive _registryhive;
        /// <summary>
        /// constructor
        /// </summary>
        public Registry_Utilities(string hivepath)
        {
            if (File.Exists(hivepath))
            {
                // If the file is missing the hive stays null; LoadHive then returns false, and the
                // lookup methods must not be called.
                _registryhive = new Registry.RegistryHive(hivepath);
            }else
            {
                _registryhive = null;
            }
        }

        /// <summary>
        /// Parses all the Registry keys in the hive and stores it in memory
        /// </summary>
        /// <returns>True if successful, False otherwise</returns>
        public bool LoadHive()
        {
            // Lookups depend on this parsing having run first.
            return (_registryhive != null && _registryhive.ParseHive());
        }

        /// <summary>
        /// Finds a given key value for a key path
        /// </summary>
        /// <param name="keyPath">The relative path to the key you are trying to find the value for.</param>
        /// <param name="valueName">The key value</param>
        /// <returns>The value of the valueName in keyPath</returns>
        public string GetKeyValue(string keyPath, string valueName)
        {
            Registry.Abstractions.RegistryKey foundKey = _registryhive.FindKey(keyPath);
            if (foundKey == null)
            {
                // A missing key and a missing value both give an empty string, so the caller
                // cannot tell them apart from an empty value.
                return string.Empty;
            }

            foreach (Registry.Abstractions.KeyValue valueData in foundKey.Values)
            {
                // Value names are matched by ordinal, case-sensitive comparison, and the first
                // match wins.
                if (valueData.ValueName.Equals(valueName))
                {
                    
                    return valueData.ValueData.ToString();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Same lookup as GetKeyValue, but returns the value object, or null when the key or the
        /// value is missing.
        /// </summary>
        public  Registry.Abstractions.KeyValue GetKeyValueAsObject(string keyPath, string valueName)
        {
            Registry.Abstractions.RegistryKey foundKey = _registryhive.FindKey(keyPath);
            if (foundKey == null)
            {
                return null;
            }

            foreach (Registry.Abstractions.KeyValue valueData in foundKey.Values)
            {
                if (valueData.ValueName.Equals(valueName))
                {

                    return valueData;
                }
            }

            return null;

        }

        public  List<Registry.Abstractions.RegistryKey> GetAllKeyValues(string keyPath)
        {

            return _registryhive.FindKeySubset(keyPath);

        }
       
    }
}
