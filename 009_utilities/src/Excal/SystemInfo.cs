/*
 * Reads machine and Windows facts, one independent call at a time. Registry values come through
 * ReadHKLM on the 64-bit view of HKLM and WMI properties through ReadWmi; other facts come from
 * DriveInfo, the network stack, the environment and helper calls. A failed read in either reader
 * becomes null or an empty string, and Convert.ToString turns a null registry value into an empty
 * string, so most getters return empty instead of throwing.
 */
using System;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using utilities;

namespace Excal
{
    /// <summary>
    /// Facts about this machine and its Windows installation, read from the registry and WMI. A
    /// value that cannot be read comes back empty (or 0), never as an exception.
    /// </summary>
    public static class SystemInfo
    {
        private const string BiosKey = @"HARDWARE\DESCRIPTION\System\BIOS";
        private const string WindowsKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        /// <summary>
        /// Returns null when the value cannot be read. The 64-bit view keeps a 32-bit process from
        /// being redirected to the WOW6432Node copy of SOFTWARE keys.
        /// </summary>
        private static object ReadHKLM(string subKey, string name)
        {
            object value;
            return Utils.GetLocalMachineRegistryString(subKey, name, out value, RegistryView.Registry64) ? value : null;
        }

        /// <summary>
        /// Returns the trimmed property of the first instance the query yields. No instance, or any
        /// exception while querying, gives an empty string.
        /// </summary>
        private static string ReadWmi(string wmiClass, string property)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + wmiClass))
                {
                    foreach (ManagementBaseObject o in searcher.Get())
                    {
                        return Convert.ToString(o[property]).Trim();
                    }
                }
            }
            catch (Exception e)
            {
                Utils.Log.Warning("SystemInfo: can't read " + wmiClass + "." + property + ": " + e.Message);
            }
            return string.Empty;
        }

        public static bool hasConnection()
        {
            // True when a network interface other than loopback or tunnel is up; it says nothing
            // about whether a given host can be reached.
            return NetworkInterface.GetIsNetworkAvailable();
        }

        public static string GetBiosVersion()
        {
            return Convert.ToString(ReadHKLM(BiosKey, "BIOSVersion"));
        }

        public static string GetPlatformName()
        {
            return Convert.ToString(ReadHKLM(BiosKey, "SystemProductName"));
        }

        public static string GetPlatformID()
        {
            return SMbios_utils.getPlatformID();
        }

        public static string GetServiceTag()
        {
            return ReadWmi("Win32_BIOS", "SerialNumber");
        }

        /// <summary>Version of the update application, or of the named application; null when not installed.</summary>
        public static string GetDUVersion(string appName = null)
        {
            // A null appName falls back to MainOSContents.DUAppName; the publisher is
            // MainOSContents.Publisher in every case.
            return Utils.RetrieveProgVersion(appName ?? DorviNor.MainOSContents.DUAppName, DorviNor.MainOSContents.Publisher);
        }

        public static string GetOSFriendlyName()
        {
            return Convert.ToString(ReadHKLM(WindowsKey, "ProductName"));
        }

        /// <summary>Windows version as major.minor.build (the build that manifests name); null when it is not recorded.</summary>
        public static string GetOsVer()
        {
            // Major and minor are DWORD values that Windows 10 and later record, and build is the
            // CurrentBuildNumber string. For 10, 0 and "19045" the result is "10.0.19045"; if any
            // of the three is missing, the result is null.
            object major = ReadHKLM(WindowsKey, "CurrentMajorVersionNumber"), minor = ReadHKLM(WindowsKey, "CurrentMinorVersionNumber");
            object build = ReadHKLM(WindowsKey, "CurrentBuildNumber");
            if (major == null || minor == null || build == null)
            {
                return null;
            }
            return string.Format("{0}.{1}.{2}", major, minor, build);
        }

        public static string GetOsType()
        {
            // Reports the bitness of Windows, not of this process, so a 32-bit process on 64-bit
            // Windows still gets x64.
            return Environment.Is64BitOperatingSystem ? "x64" : "x86";
        }

        public static string GetOsSKU()
        {
            return Convert.ToString(ReadHKLM(WindowsKey, "EditionID"));
        }

        /// <summary>Free space of the system drive in GB; 0 when unknown.</summary>
        public static long GetMainDriveFreeSize()
        {
            try
            {
                // Free bytes available to the current user, divided by 2^30 and truncated, so
                // 161061273600 bytes gives 150.
                return new DriveInfo(Utils.GetSystemDrive()).AvailableFreeSpace / (1024L * 1024 * 1024);
            }
            catch (Exception e)
            {
                Utils.Log.Warning("SystemInfo: can't read free space: " + e.Message);
                return 0;
            }
        }

        /// <summary>Physical memory in MB; 0 when unknown.</summary>
        public static long GetTotalMemSize()
        {
            ulong bytes;
            // WMI reports bytes, and an empty or unparsable result gives 0. For example,
            // 17179869184 bytes / 1048576 gives 16384 MB.
            return ulong.TryParse(ReadWmi("Win32_ComputerSystem", "TotalPhysicalMemory"), out bytes) ? (long)(bytes / (1024 * 1024)) : 0;
        }

        /// <summary>When Windows was installed (OOBE done), as yyyy-MM-dd HH:mm:ss UTC; empty when unknown.</summary>
        public static string GetOOBETimeStamp()
        {
            // InstallDate counts seconds after 1970-01-01 UTC. The result is formatted in UTC,
            // with no conversion to local time.
            object installDate = ReadHKLM(WindowsKey, "InstallDate");
            return installDate == null ? string.Empty
                : new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(Convert.ToInt64(installDate)).ToString("yyyy-MM-dd HH:mm:ss");
        }

        public static string GetProcessorName()
        {
            // Trim drops spaces around the stored name; a missing value trims an empty string.
            return Convert.ToString(ReadHKLM(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString")).Trim();
        }

        public static string GetLatestDNetVer()
        {
            return Convert.ToString(ReadHKLM(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Version"));
        }

        /// <summary>Program that opens http links for the current user; null when none is set.</summary>
        public static string GetDefBrowser()
        {
            try
            {
                // Reads the user's ProgId for http, then the default value of that ProgId's
                // shell\open\command under HKCR. A missing key or empty value at either step gives
                // null.
                using (RegistryKey choice = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice"))
                {
                    string progId = choice == null ? null : choice.GetValue("ProgId") as string;
                    if (string.IsNullOrEmpty(progId))
                    {
                        return null;
                    }
                    using (RegistryKey command = Registry.ClassesRoot.OpenSubKey(progId + @"\shell\open\command"))
                    {
                        string line = command == null ? null : command.GetValue(null) as string;
                        if (string.IsNullOrEmpty(line))
                        {
                            return null;
                        }
                        // A quoted command yields the text between its first two quotes, so
                        // "C:\Apps\web.exe" %1 gives C:\Apps\web.exe; an unquoted one yields the
                        // text before the first space. A quote that never closes makes Substring
                        // throw, and the catch returns null.
                        return line.StartsWith("\"") ? line.Substring(1, line.IndexOf('"', 1) - 1) : line.Split(' ')[0];
                    }
                }
            }
            catch (Exception e)
            {
                Utils.Log.Warning("SystemInfo: can't read default browser: " + e.Message);
                return null;
            }
        }
    }
}
