/*
 * Describes a program by the display name, version and publisher that appear in the machine-wide
 * Uninstall registry entries, and compares it with what is installed. IsUpdateNeeded scans the
 * 32-bit Uninstall view for an entry with the same name and publisher. It then decides by version
 * comparison, or, when UpdaterUtils allows downgrades, by exact version equality. IsAppInstalled
 * matches by name alone and reports the installed version. IsVersionDowngrade asks
 * Utils.RetrieveProgVersion for the installed version and reports whether it is newer than this
 * one.
 */
using MBLog;
using System;
using System.Diagnostics;
using System.Linq;
using ZXing.Common;
using ZXing.QrCode;
using System.Drawing.Imaging;
using ZXing;
using System.Text;
using Microsoft.Win32;

namespace utilities {
    /// <summary>
    /// Program information from registry
    /// </summary>
    public class ProgramInfo
    {
        /// <summary>
        /// Program display name -> DisplayName in registry
        /// </summary>
        public string DisplayName { get; private set; }
        /// <summary>
        /// Program display version -> DisplayVersion in registry
        /// </summary>
        public string DisplayVersion { get; private set; }
        /// <summary>
        /// Program publisher -> Publisher in registry
        /// </summary>
        public string Publisher { get; private set; }
        /// <summary>
        /// constructor by display name, display version and publisher
        /// </summary>
        public ProgramInfo(string displayName, string displayVersion, string publisher)
        {
            DisplayName = displayName;
            DisplayVersion = displayVersion;
            Publisher = publisher;
        }
        /// <summary>
        /// copy constructor
        /// </summary>
        public ProgramInfo(ProgramInfo info) :
            this(info.DisplayName, info.DisplayVersion, info.Publisher)
        {}
        /// <summary>
        /// Check if software need update
        /// If the version is the same or higher, do not need update
        /// </summary>
        public bool IsUpdateNeeded()
        {
            // Stays true when no entry matches or every matching entry lacks a version: either way
            // an install is considered needed.
            bool ret = true;
            // On 64-bit Windows the Registry32 view reads the 32-bit Uninstall entries, not the
            // 64-bit ones.
            RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            RegistryKey subKeys = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            string[] productKeys = subKeys.GetSubKeyNames();
            foreach (string sKey in productKeys)
            {
                RegistryKey sp = subKeys.OpenSubKey(sKey);
                string displayName = (string)sp.GetValue(@"DisplayName");
                string publisher = (string)sp.GetValue(@"Publisher");
                string displayVersion = sp.GetValue(@"DisplayVersion")?.ToString();
                sp.Close();
                // Ordinal, case-sensitive match on both name and publisher. A match without a
                // version is skipped, so a later duplicate entry can still decide.
                if (DisplayName.Equals(displayName) && Publisher.Equals(publisher))
                {
                    //if timeSource == 1, cmos time is greater than file time, we should allow downgrade.
                    if (true == UpdaterUtils.AllowDowngradeSOS())
                    {
                        // In downgrade mode only exact equality counts, ignoring case. For
                        // example, installed "1.2.3" against this "1.2.3" gives false, but
                        // installed "2.0" against "1.5" leaves true so the older build can be
                        // installed.
                        if (string.IsNullOrEmpty(displayVersion))
                        {
                            continue;
                        }
                        else
                        {
                            if (string.Compare(displayVersion, DisplayVersion,true) == 0)
                            {
                                //Do not need to downgrade
                                ret = false;
                            }
                            break;
                        }
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(displayVersion))
                        {
                            continue;
                        }
                        else
                        {
                            // Example: installed 1.2.3 against this 1.3.0 gives v1 < v2, so the
                            // result stays true; installed 1.3.0 gives false. Strings that Version
                            // cannot parse throw, and nothing here catches the exception.
                            Version v1 = new Version(displayVersion);
                            Version v2 = new Version(DisplayVersion);
                            if (v1.CompareTo(v2) < 0)
                            {
                                break;
                            }
                            else//No need to update
                            {
                                ret = false;
                                break;
                            }
                        }

                    }
                }
            }
            subKeys.Close();
            baseKey.Close();
            return ret;
        }

        /// <summary>
        /// Check application installed by app name
        /// </summary> 
        /// <param name="appName">application display name</param>
        public static bool IsAppInstalled(string appName, out string appVer, Microsoft.Win32.RegistryView regView = Microsoft.Win32.RegistryView.Registry32)
        {
            bool ret = false;
            string displayVersion = null;
            appVer = null;

            RegistryKey baseKey = null;
            RegistryKey subKeys = null;
            RegistryKey currentKey = null;
            // A null or empty name returns false with appVer null, without opening the registry.
            if (string.IsNullOrEmpty(appName))
            {
                return false;
            }
            try
            {
                // regView selects the 32-bit or 64-bit Uninstall view; the default is 32-bit.
                baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, regView);
                subKeys = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                string[] productKeys = subKeys.GetSubKeyNames();
                foreach (string sKey in productKeys)
                {
                    currentKey = subKeys.OpenSubKey(sKey);
                    string displayName = (string)currentKey.GetValue(@"DisplayName");
                    displayVersion = currentKey.GetValue(@"DisplayVersion")?.ToString();
                    currentKey.Close();
                    // Cleared after closing so that finally does not close the same key a second
                    // time.
                    currentKey = null;
                    // The first exact, case-sensitive DisplayName match wins. Publisher is not
                    // considered.
                    if (appName.Equals(displayName))
                    {
                        appVer = displayVersion;
                        ret = true;
                        break;
                    }                   
                }
            }
            catch (Exception) { }
            finally
            {
                try
                {
                    currentKey?.Close();
                    subKeys?.Close();
                    baseKey?.Close();
                }
                catch (Exception) { }
                
            }
            return ret;
        }

        /// <summary>
        /// Decide if software version is downgraded
        /// </summary>
        public bool IsVersionDowngrade()
        {
            bool ret = false;
            try
            {
                // Without a version of its own, this object never counts as a downgrade.
                if (!string.IsNullOrEmpty(DisplayVersion))
                {
                    string versionInstalled = Utils.RetrieveProgVersion(DisplayName, Publisher);
                    if (versionInstalled != null)
                    {
                        Utils.Log.Debug("IsUninstallNeeded(): " + versionInstalled);
                        Version v1 = new Version(versionInstalled);
                        Version v2 = new Version(DisplayVersion);
                        // True only when the installed version is strictly newer: installed 2.1.0
                        // against this 2.0.5 gives true. A parse failure is logged and gives
                        // false.
                        if (v1.CompareTo(v2) > 0)
                        {
                            ret = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Utils.Log.Error("IsUninstallNeeded(), exception:" + e);
            }
            return ret;
        }

        public override string ToString()
        {
            StringBuilder b = new StringBuilder();
            b.Append("DisplayName:").Append(DisplayName).Append(", DisplayVersion:")
                .Append(DisplayVersion).Append(", Publisher:").Append(Publisher);
            return b.ToString();
        }

        public static string GetCurrentProcessFileName()
        {
            // Full path of the current process's executable, or null when the main module is
            // unavailable.
            return Process.GetCurrentProcess()?.MainModule?.FileName;
        }
    }
}
