using System.Management;
using System.Net.NetworkInformation;
using Microsoft.Dism;
using NativeWrapper;
using System.Security.Cryptography.X509Certificates;
using Excal;
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Xml;
using Microsoft.Win32;
using utilities.Loggers;

namespace utilities {
    /// <summary>
    /// Helpers shared by every part: registry, XML, hashes, paths, setup state, counters and logging.
    /// </summary>
    public static partial class Utils
    {
        public const string PATH_SEPARATOR_WINDOWS_STRING = "\\";
        public const string HTTP_URL_PATH_SEPARATOR = "/";

        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string DownloadFailCountName = "DownloadFailCount";
        private const string UpdateRequestCountName = "UpdateRequestCount";

        public static bool IsReleaseBuild()
        {
#if DEBUG
            return false;
#else
            return true;
#endif
        }

        /// <summary>
        /// Root of the system drive: the root of the Windows system folder, or, where the runtime has
        /// no system folder, the SystemDrive environment variable.
        /// </summary>
        public static string GetSystemDrive()
        {
            string systemDirectory = Environment.SystemDirectory;
            return string.IsNullOrEmpty(systemDirectory) ? Environment.GetEnvironmentVariable("SystemDrive") : Path.GetPathRoot(systemDirectory);
        }

        #region XML
        /// <summary>First direct child whose local name is tag, whatever its namespace; null if none.</summary>
        public static XmlNode SelectSingleNode(XmlNode parent, string tag)
        {
            XmlNodeList list = SelectNodes(parent, tag);
            return (list != null && list.Count > 0) ? list[0] : null;
        }

        /// <summary>Direct children whose local name is tag, whatever their namespace; null if none.</summary>
        public static XmlNodeList SelectNodes(XmlNode parent, string tag)
        {
            if (parent == null || string.IsNullOrEmpty(tag))
            {
                return null;
            }
            XmlNodeList list = parent.SelectNodes(string.Format("*[local-name()='{0}']", tag));
            return (list != null && list.Count > 0) ? list : null;
        }

        /// <summary>XPath for every descendant named tag, optionally with attr equal to val.</summary>
        public static string MakeupAllSubFilesXPathSearchCondition(XmlNode node, string tag, string attr = null, string val = null)
        {
            string xpath = string.Format(".//*[local-name()='{0}']", tag);
            if (!string.IsNullOrEmpty(attr))
            {
                xpath += string.Format("[@{0}='{1}']", attr, val);
            }
            return xpath;
        }
        #endregion

        #region strings and paths
        /// <summary>
        /// Turns '/' and '\' into the platform's separator ('\' on Windows) and collapses repeated
        /// separators; a trailing separator stays.
        /// </summary>
        public static string UnifyFileFullName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return name;
            }
            char sep = Path.DirectorySeparatorChar;
            string twoSeps = new string(sep, 2);
            string unified = name.Replace('/', sep).Replace('\\', sep);
            // Leading separators collapse too: FullFileInfo compares "\" + path for paths with and without one.
            while (unified.Contains(twoSeps))
            {
                unified = unified.Replace(twoSeps, sep.ToString());
            }
            return unified;
        }

        public static bool IsWhiteSpaceIncluded(string str)
        {
            return str != null && str.Any(char.IsWhiteSpace);
        }

        public static bool IsCompleteHttpURL(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>Folder of this assembly, without a trailing separator.</summary>
        public static string GetInstallPath()
        {
            return Path.GetDirectoryName(typeof(Utils).Assembly.Location);
        }

        /// <summary>Creates the folder that will hold the file.</summary>
        public static bool CreateFileDirectory(string file)
        {
            try
            {
                string dir = Path.GetDirectoryName(file);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Error("CreateFileDirectory failed: " + file + ", " + e.Message);
                return false;
            }
        }

        /// <summary>Copies a file over any existing one, creating the target folder; throws on failure.</summary>
        public static void copy_entry(string src, string dst)
        {
            string dir = Path.GetDirectoryName(dst);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.Copy(src, dst, true);
        }

        /// <summary>
        /// Deletes a folder, clearing read-only flags first. Links (junctions, symbolic links, mount
        /// points) are removed as entries; what they point at is never entered.
        /// </summary>
        public static void DeleteReadOnlyDirectory(string path, bool recursive)
        {
            var dir = new DirectoryInfo(path);
            if (!dir.Exists)
            {
                return;
            }
            dir.Attributes = FileAttributes.Normal;
            if (recursive)
            {
                foreach (FileSystemInfo entry in dir.GetFileSystemInfos())
                {
                    if ((entry.Attributes & FileAttributes.ReparsePoint) != 0 || !(entry is DirectoryInfo))
                    {
                        entry.Attributes = FileAttributes.Normal;
                        if (entry is DirectoryInfo)
                        {
                            Directory.Delete(entry.FullName, false);
                        }
                        else
                        {
                            entry.Delete();
                        }
                    }
                    else
                    {
                        DeleteReadOnlyDirectory(entry.FullName, true);
                    }
                }
            }
            dir.Delete(false);
        }
        #endregion

        #region hashes and bytes
        public static string GetMD5(byte[] data)
        {
            if (data == null)
            {
                return null;
            }
            using (MD5 md5 = MD5.Create())
            {
                return ToHex(md5.ComputeHash(data));
            }
        }

        public static string GenerateMD5FromFile(string file)
        {
            return HashFile(MD5.Create(), file);
        }

        public static bool isFileMD5Matched(string file, string md5)
        {
            return !string.IsNullOrEmpty(md5) && File.Exists(file) && string.Equals(GenerateMD5FromFile(file), md5, StringComparison.OrdinalIgnoreCase);
        }

        public static string GenSHA256HashStringFromFile(string file)
        {
            return HashFile(SHA256.Create(), file);
        }

        /// <summary>Hex digest of the file; "" when it can't be read.</summary>
        private static string HashFile(HashAlgorithm algorithm, string file)
        {
            try
            {
                using (algorithm)
                using (FileStream fs = File.OpenRead(file))
                {
                    return ToHex(algorithm.ComputeHash(fs));
                }
            }
            catch (Exception e)
            {
                Log.Error("Hashing failed: " + file + ", " + e.Message);
                return string.Empty;
            }
        }

        private static string ToHex(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }

        /// <summary>Hex text to bytes; null when the text is empty, of odd length or not hex.</summary>
        public static byte[] HexStrToByte(string hex)
        {
            if (string.IsNullOrEmpty(hex) || hex.Length % 2 != 0)
            {
                return null;
            }
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                if (!byte.TryParse(hex.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber, null, out bytes[i]))
                {
                    return null;
                }
            }
            return bytes;
        }

        public static bool IsByteArrayEqual(byte[] a, byte[] b)
        {
            return (a == null || b == null) ? a == b : a.SequenceEqual(b);
        }

        public static object AsJSONObject(byte[] data, Type type)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream(data))
                {
                    return new DataContractJsonSerializer(type).ReadObject(ms);
                }
            }
            catch (Exception e)
            {
                Log.Error("AsJSONObject failed: " + e.Message);
                return null;
            }
        }

        public static byte[] AsJSONBytes(object obj)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    new DataContractJsonSerializer(obj.GetType()).WriteObject(ms, obj);
                    return ms.ToArray();
                }
            }
            catch (Exception e)
            {
                Log.Error("AsJSONBytes failed: " + e.Message);
                return null;
            }
        }

        /// <summary>Decrypts the Base64 Wi-Fi profile that was encrypted with the machine's service tag as seeds.</summary>
        public static bool DecryptedWifiProfile(string data, string serviceTag, ref string xml)
        {
            if (string.IsNullOrEmpty(data) || string.IsNullOrEmpty(serviceTag))
            {
                return false;
            }
            SecureCipher cipher = new SecureCipher();
            if (!cipher.SetCryptoSeeds(serviceTag, serviceTag, serviceTag))
            {
                return false;
            }
            string plain = cipher.DecryptBase64EncodedData(data);
            if (string.IsNullOrEmpty(plain))
            {
                return false;
            }
            xml = plain;
            return true;
        }
        #endregion

        #region network addresses
        /// <summary>"a.b.c.d" with a as the high byte; an invalid address gives 0.</summary>
        public static UInt32 ConvertIPv4StringToUInt32(string ip)
        {
            System.Net.IPAddress address;
            if (string.IsNullOrEmpty(ip) || !System.Net.IPAddress.TryParse(ip, out address)
                || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            {
                return 0;
            }
            byte[] b = address.GetAddressBytes();
            return ((UInt32)b[0] << 24) | ((UInt32)b[1] << 16) | ((UInt32)b[2] << 8) | b[3];
        }

        public static string ConvertUInt32ToIPv4String(UInt32 ip)
        {
            return string.Format("{0}.{1}.{2}.{3}", ip >> 24, (ip >> 16) & 0xFF, (ip >> 8) & 0xFF, ip & 0xFF);
        }

        public static bool IsValidIPv4AddressUInt32(UInt32 ip)
        {
            return ip != 0;
        }

        /// <summary>"AA-BB-CC-DD-EE-FF" (or with ':') to its 48-bit value; an invalid address gives 0.</summary>
        public static UInt64 ConvertMacStringToUInt64(string mac)
        {
            if (string.IsNullOrEmpty(mac))
            {
                return 0;
            }
            string[] parts = mac.Split('-', ':');
            if (parts.Length != 6)
            {
                return 0;
            }
            UInt64 value = 0;
            foreach (string p in parts)
            {
                byte b;
                if (p.Length != 2 || !byte.TryParse(p, System.Globalization.NumberStyles.HexNumber, null, out b))
                {
                    return 0;
                }
                value = (value << 8) | b;
            }
            return value;
        }

        public static string ConvertUInt64ToMacString(UInt64 mac)
        {
            string[] parts = new string[6];
            for (int i = 0; i < 6; i++)
            {
                parts[i] = ((mac >> (8 * (5 - i))) & 0xFF).ToString("X2");
            }
            return string.Join("-", parts);
        }

        public static bool IsValidMacAddressUInt64(UInt64 mac)
        {
            return mac != 0 && (mac >> 48) == 0;
        }

        /// <summary>An Ethernet or Wi-Fi adapter that has a hardware address.</summary>
        public static bool isLegalIface(NetworkInterface iface)
        {
            if (iface == null)
            {
                return false;
            }
            bool kind = iface.NetworkInterfaceType == NetworkInterfaceType.Ethernet || iface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
            PhysicalAddress mac = iface.GetPhysicalAddress();
            return kind && mac != null && mac.GetAddressBytes().Any(b => b != 0);
        }
        #endregion

        #region registry
        public static bool GetLocalMachineRegistryString(string subKey, string name, out object value, RegistryView view)
        {
            RegistryValueKind kind = RegistryValueKind.Unknown;
            value = null;
            return GetRegistryInfo(RegistryHive.LocalMachine, subKey, name, ref value, ref kind, view);
        }

        public static bool SetLocalMachineRegistryKey(string subKey, string name, object value, RegistryValueKind kind, RegistryView view)
        {
            return SetRegistryInfo(RegistryHive.LocalMachine, subKey, name, value, kind, view);
        }

        /// <summary>Reads a value; false when the key or value is missing or cannot be read.</summary>
        public static bool GetRegistryInfo(RegistryHive hive, string subKey, string name, ref object value, ref RegistryValueKind kind, RegistryView view)
        {
            try
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey key = root.OpenSubKey(subKey))
                {
                    object v = key == null ? null : key.GetValue(name);
                    if (v == null)
                    {
                        return false;
                    }
                    value = v;
                    kind = key.GetValueKind(name);
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Warning("GetRegistryInfo failed: " + subKey + "\\" + name + ", " + e.Message);
                return false;
            }
        }

        public static bool SetRegistryInfo(RegistryHive hive, string subKey, string name, object value, RegistryValueKind kind, RegistryView view)
        {
            try
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey key = root.CreateSubKey(subKey))
                {
                    // As .NET Framework does, a String value is stored as the value's text (the switch setters pass bools); Mono would throw.
                    key.SetValue(name, kind == RegistryValueKind.String && value != null ? value.ToString() : value, kind);
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Error("SetRegistryInfo failed: " + subKey + "\\" + name + ", " + e.Message);
                return false;
            }
        }

        public static bool DelRegistry(RegistryHive hive, string subKey, string name, RegistryView view)
        {
            try
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey key = root.OpenSubKey(subKey, true))
                {
                    if (key == null || key.GetValue(name) == null)
                    {
                        return false;
                    }
                    key.DeleteValue(name);
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Error("DelRegistry failed: " + subKey + "\\" + name + ", " + e.Message);
                return false;
            }
        }

        /// <summary>Name of the Uninstall entry whose DisplayName (and Publisher, when given) match; null if none.</summary>
        private static string FindUninstallEntry(string displayName, string publisher, RegistryView view, Func<RegistryKey, bool> found)
        {
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (RegistryKey uninstall = root.OpenSubKey(UninstallKey))
            {
                if (uninstall == null)
                {
                    return null;
                }
                foreach (string name in uninstall.GetSubKeyNames())
                {
                    using (RegistryKey app = uninstall.OpenSubKey(name))
                    {
                        if (app != null && string.Equals(app.GetValue("DisplayName") as string, displayName, StringComparison.OrdinalIgnoreCase)
                            && (publisher == null || string.Equals(app.GetValue("Publisher") as string, publisher, StringComparison.OrdinalIgnoreCase))
                            && found(app))
                        {
                            return name;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>The cached installer bundle of an installed program, from its Uninstall entry.</summary>
        public static bool GetAppPackegeCachePath(string appName, out string path, RegistryView view)
        {
            string cache = null;
            try
            {
                FindUninstallEntry(appName, null, view, app => (cache = app.GetValue("BundleCachePath") as string) != null);
            }
            catch (Exception e)
            {
                Log.Error("GetAppPackegeCachePath failed: " + e.Message);
            }
            path = cache;
            return !string.IsNullOrEmpty(cache);
        }

        public static bool DelAppRegistryKey(string appName, RegistryView view)
        {
            try
            {
                string entry = FindUninstallEntry(appName, null, view, app => true);
                if (entry == null)
                {
                    return false;
                }
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey uninstall = root.OpenSubKey(UninstallKey, true))
                {
                    uninstall.DeleteSubKeyTree(entry);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Error("DelAppRegistryKey failed: " + e.Message);
                return false;
            }
        }

        /// <summary>DisplayVersion of the installed program with that name and publisher; null if not installed.</summary>
        public static string RetrieveProgVersion(string name, string publisher)
        {
            string version = null;
            try
            {
                foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    if (FindUninstallEntry(name, publisher, view, app => (version = app.GetValue("DisplayVersion") as string) != null) != null)
                    {
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("RetrieveProgVersion failed: " + e.Message);
            }
            return version;
        }

        public static int GetDownloadFailCount() { return GetCounter(DownloadFailCountName); }
        public static void SetDownloadFailCount(int count) { SetCounter(DownloadFailCountName, count); }
        public static int GetUpdateRequestCount() { return GetCounter(UpdateRequestCountName); }
        public static void SetUpdateRequestCount(int count) { SetCounter(UpdateRequestCountName, count); }

        private static int GetCounter(string name)
        {
            object value;
            int count;
            return GetLocalMachineRegistryString(UpdaterUtils.DUPlugin_Debug_HKLM_Regsitry_Entry, name, out value, RegistryView.Registry64)
                && int.TryParse(value.ToString(), out count) ? count : 0;
        }

        private static void SetCounter(string name, int count)
        {
            SetLocalMachineRegistryKey(UpdaterUtils.DUPlugin_Debug_HKLM_Regsitry_Entry, name, count.ToString(), RegistryValueKind.String, RegistryView.Registry64);
        }
        #endregion

        #region system state
        public static void GetUserInfo(out string localUser, out string localDomain, out string domain, out string sid, WindowsIdentity id)
        {
            string name = id.Name ?? string.Empty;
            int sep = name.IndexOf('\\');
            localDomain = sep < 0 ? Environment.MachineName : name.Substring(0, sep);
            localUser = sep < 0 ? name : name.Substring(sep + 1);
            domain = Environment.UserDomainName;
            sid = id.User == null ? string.Empty : id.User.Value;
        }

        public static bool IsAdministrator()
        {
            try
            {
                return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception e)
            {
                Log.Error("IsAdministrator failed: " + e.Message);
                return false;
            }
        }

        private static int ReadSetupFlag(string subKey, string name)
        {
            object value;
            int flag;
            return GetLocalMachineRegistryString(subKey, name, out value, RegistryView.Registry64) && int.TryParse(value.ToString(), out flag) ? flag : 0;
        }

        /// <summary>True once Windows setup, OOBE and audit mode are over.</summary>
        public static bool IsInUserMode()
        {
            return ReadSetupFlag(@"SYSTEM\Setup", "SystemSetupInProgress") == 0
                && ReadSetupFlag(@"SYSTEM\Setup", "OOBEInProgress") == 0
                && ReadSetupFlag(@"SYSTEM\Setup", "AuditInProgress") == 0;
        }

        /// <summary>True when the image state is IMAGE_STATE_COMPLETE, or when no state is recorded.</summary>
        public static bool IsImageComplete()
        {
            object value;
            if (!GetLocalMachineRegistryString(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\State", "ImageState", out value, RegistryView.Registry64))
            {
                return true;
            }
            return "IMAGE_STATE_COMPLETE".Equals(value as string, StringComparison.OrdinalIgnoreCase);
        }

        public static bool ShouldDisableTelemetryPosting()
        {
            return SysWinSettingsParser.GetInstace().GetBoolValue(SysSettingsConstants.TelemetryDisableTag, false);
        }

        public static bool ShouldDisableAgentService()
        {
            return SysWinSettingsParser.GetInstace().GetBoolValue(SysSettingsConstants.AgentServiceDisableTag, false);
        }

        /// <summary>True when the file carries a valid Authenticode signature whose signer is the publisher.</summary>
        public static bool IsSignedByTorritix(string file)
        {
            try
            {
                X509Certificate2 signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
                X509Chain chain = new X509Chain();
                return chain.Build(signer) && signer.GetNameInfo(X509NameType.SimpleName, false) == DorviNor.MainOSContents.Publisher;
            }
            catch (Exception e)
            {
                Log.Warning("IsSignedByTorritix: no valid signature on " + file + ", " + e.Message);
                return false;
            }
        }
        #endregion

        #region log export
        /// <summary>Copies the BCD stores found under the ESP root (EFI\Microsoft\Boot\BCD*) into destDir.</summary>
        public static void ExportBCDFiles(string espRoot, string destDir, string suffix)
        {
            string bootDir = Path.Combine(espRoot, "EFI", "Microsoft", "Boot");
            if (!Directory.Exists(bootDir))
            {
                Log.Warning("ExportBCDFiles: no boot folder under " + espRoot);
                return;
            }
            Directory.CreateDirectory(destDir);
            foreach (string bcd in Directory.GetFiles(bootDir, "BCD*"))
            {
                FileUtils.CopyFileQuietly(bcd, Path.Combine(destDir, Path.GetFileName(bcd) + suffix));
            }
        }

        /// <summary>Writes what "reagentc /info" prints into destFile.</summary>
        public static void ExportReagentcInfoOutput(string destFile)
        {
            var psi = new System.Diagnostics.ProcessStartInfo("reagentc.exe", "/info")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using (var p = System.Diagnostics.Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                File.WriteAllText(destFile, output);
            }
        }

        /// <summary>
        /// Mounts the Image partition at imageRoot (a link; its parent folder must exist), lists its
        /// WIM images with their versions into destFile and unmounts it again.
        /// </summary>
        public static void ExportWimsInImagePartition(string destFile, string imageRoot)
        {
            SymlnkBroker.mk_image_lnk(imageRoot);
            try
            {
                using (StreamWriter sw = new StreamWriter(destFile, true))
                {
                    foreach (string wim in Directory.GetFiles(imageRoot, "*.wim", SearchOption.AllDirectories)
                        .Concat(Directory.GetFiles(imageRoot, "*.swm", SearchOption.AllDirectories)))
                    {
                        sw.WriteLine(wim + " " + new FileInfo(wim).Length + " " + DismUtils.Instance.GetWimVersion(wim));
                    }
                }
            }
            finally
            {
                PartitionHelper.remove_mp_dir(imageRoot);
            }
        }
        #endregion

        /// <summary>
        /// The log of every part. It writes through MBLog.Logger and never throws. The *If methods are
        /// assertions: they log when the condition is false.
        /// </summary>
        public static class Log
        {
            public static void Debug(string msg) { Write(LogLevel.Debug, msg); }
            public static void Info(string msg) { Write(LogLevel.Info, msg); }
            public static void Warning(string msg) { Write(LogLevel.Warning, msg); }
            public static void Error(string msg) { Write(LogLevel.Error, msg); }
            public static void Fatal(string msg) { Write(LogLevel.Fatal, msg); }
            public static void TempLog(string msg) { Write(LogLevel.Debug, msg); }

            public static void DebugIf(bool cond, string msg = null) { if (!cond) Write(LogLevel.Debug, Assertion(msg)); }
            public static void InfoIf(bool cond, string msg = null) { if (!cond) Write(LogLevel.Info, Assertion(msg)); }
            public static void WarningIf(bool cond, string msg = null) { if (!cond) Write(LogLevel.Warning, Assertion(msg)); }
            public static void ErrorIf(bool cond, string msg = null) { if (!cond) Write(LogLevel.Error, Assertion(msg)); }
            public static void FatalIf(bool cond, string msg = null) { if (!cond) Write(LogLevel.Fatal, Assertion(msg)); }

            public static void TraceFunctionCall([CallerMemberName] string caller = null, [CallerFilePath] string file = null)
            {
                Write(LogLevel.Debug, "Call " + Path.GetFileNameWithoutExtension(file) + "." + caller);
            }

            private static string Assertion(string msg)
            {
                return "Assertion failed" + (msg == null ? string.Empty : ": " + msg);
            }

            private static void Write(LogLevel level, string msg)
            {
                try
                {
                    switch (level)
                    {
                        case LogLevel.Debug: MBLog.Logger.Debug("{0}", msg); break;
                        case LogLevel.Info: MBLog.Logger.Info("{0}", msg); break;
                        case LogLevel.Warning: MBLog.Logger.Warn("{0}", msg); break;
                        case LogLevel.Error: MBLog.Logger.Error("{0}", msg); break;
                        default: MBLog.Logger.Fatal("{0}", msg); break;
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
