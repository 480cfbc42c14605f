// Stand-in for the outside Torritix.Excalibur.NativeWrapper library (Win32 P/Invoke wrappers).
// No Windows DLL is called: each function either does its work with managed code (file search,
// firmware variables kept in memory, an SMBIOS table read from the file that the environment
// variable STUB_SMBIOS_TABLE names) or fails the way the Windows call fails when the service is
// absent (false, 0, INVALID_HANDLE_VALUE, an error status).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Torritix.Excalibur.NativeWrapper
{
    public static class WinAPI
    {
        public const uint TOKEN_QUERY = 0x0008, TOKEN_ADJUST_PRIVILEGES = 0x0020;
        public const int SE_PRIVILEGE_ENABLED = 0x00000002;
        public const int CREATE_UNICODE_ENVIRONMENT = 0x00000400, CREATE_NO_WINDOW = 0x08000000;
        public const uint INFINITE = 0xFFFFFFFF;
        public const int USER_NORMAL_ACCOUNT = 1;
        public const int USER_INFO_LEVEL = 1;
        public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        const int ERROR_CALL_NOT_IMPLEMENTED = 120, ERROR_FILE_NOT_FOUND = 2, ERROR_ENVVAR_NOT_FOUND = 203;
        const int STATUS_NOT_IMPLEMENTED = unchecked((int)0xC0000002);

        public static class Constants
        {
            public const uint OBJ_CASE_INSENSITIVE = 0x00000040;
            public const uint SYMBOLIC_LINK_QUERY = 0x0001;
        }

        public enum USER_ACCOUNT_FLAGS { usri1_flags = 0x0001 | 0x10000 }
        public enum NET_API_STATUS : uint { NERR_Success = 0, ERROR_CALL_NOT_IMPLEMENTED = 120 }
        public enum WTS_CONNECTSTATE_CLASS { WTSActive, WTSConnected, WTSConnectQuery, WTSShadow, WTSDisconnected, WTSIdle, WTSListen, WTSReset, WTSDown, WTSInit }
        public enum WTS_INFO_CLASS { WTSInitialProgram, WTSApplicationName, WTSWorkingDirectory, WTSOEMId, WTSSessionId, WTSUserName }
        public enum Provider : uint { ACPI = 0x41435049, FIRM = 0x4649524D, RSMB = 0x52534D42 }
        public enum SymLnkType : uint { SYMLINK_FLAG_NONE = 0, SYMLINK_FLAG_DIRECTORY = 1 }
        public enum FirmwareType { FirmwareType_Unknown, FirmwareType_Bios, FirmwareType_UEFI, FirmwareType_Max }
        public enum MsgBoxStyle : int { MSGBOX_ERROR = 0x10, IconError = 0x10 }

        [StructLayout(LayoutKind.Sequential)]
        public struct LUID { public uint LowPart; public int HighPart; }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TOKEN_PRIVILEGES { public int m_nPrivilegeCount; public LUID m_oLUID; public int m_nAttributes; }
        [StructLayout(LayoutKind.Sequential)]
        public struct SECURITY_ATTRIBUTES { public int Length; public IntPtr lpSecurityDescriptor; public bool bInheritHandle; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct STARTUPINFO
        {
            public int cb; public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2; public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PROFILEINFO
        {
            public int dwSize, dwFlags; public string lpUserName, lpProfilePath, lpDefaultPath, lpServerName, lpPolicyPath; public IntPtr hProfile;
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }
        [StructLayout(LayoutKind.Sequential)]
        public struct WTS_SESSION_INFO { public int SessionID; [MarshalAs(UnmanagedType.LPStr)] public string pWinStationName; public WTS_CONNECTSTATE_CLASS State; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WIN32_FIND_DATA
        {
            public FileAttributes dwFileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime, ftLastAccessTime, ftLastWriteTime;
            public uint nFileSizeHigh, nFileSizeLow, dwReserved0, dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)] public string cAlternateFileName;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct USER_INFO_1
        {
            public string usri1_name, usri1_password; public int usri1_password_age, usri1_priv;
            public string usri1_home_dir, usri1_comment; public int usri1_flags; public string usri1_script_path;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct LOCALGROUP_MEMBERS_INFO_3 { public string lgrmi3_domainandname; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct UNICODE_STRING
        {
            public ushort Length, MaximumLength; public string Buffer;
            public UNICODE_STRING(string s) { Buffer = s; Length = (ushort)(s.Length * 2); MaximumLength = (ushort)(Length + 2); }
            public override string ToString() { return Buffer; }
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct OBJECT_ATTRIBUTES
        {
            public int Length; public IntPtr RootDirectory; public UNICODE_STRING ObjectName; public uint Attributes;
            public IntPtr SecurityDescriptor, SecurityQualityOfService;
            public OBJECT_ATTRIBUTES(string name, uint attrs)
            {
                Length = 0; RootDirectory = IntPtr.Zero; ObjectName = new UNICODE_STRING(name); Attributes = attrs;
                SecurityDescriptor = IntPtr.Zero; SecurityQualityOfService = IntPtr.Zero;
            }
        }

        // SMBIOS layouts as GetSystemFirmwareTable('RSMB') returns them.
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct RawSMBIOSData { public byte Used20CallingMethod, SMBIOSMajorVersion, SMBIOSMinorVersion, DmiRevision; public uint Length; }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SMBIOSHEADER { public byte Type, Length; public ushort Handle; }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct OEMString { public byte Type, Length; public ushort Handle; public byte Count; }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TORRITIXCallingInterface
        {
            public byte Type, Length; public ushort Handle; public ushort CmdIOAddress; public byte CmdIOCode; public uint SupportedCmds;
        }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TokenEntry { public ushort TokenID, Location, Value; }

        // .NET Framework has no setter for Marshal.GetLastWin32Error, so the error of the last failed call is kept here;
        // Mono has a non-public one, used to keep Marshal.GetLastWin32Error in step (Fail(0): the call succeeded).
        [ThreadStatic] static int lastError;
        static readonly MethodInfo monoSetLastError = typeof(Marshal).GetMethod("SetLastWin32Error", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        static void Fail(int error) { lastError = error; if (monoSetLastError != null) monoSetLastError.Invoke(null, new object[] { error }); }

        public static int GetLastError() { return lastError; }
        public static IntPtr GetCurrentProcess() { return new IntPtr(-1); }
        /// <summary>
        /// Every handle counts as closed here, even one that was never opened; Windows returns
        /// false for an invalid handle.
        /// </summary>
        public static bool CloseHandle(IntPtr h) { return true; }

        // Security, tokens, sessions, profiles: there is no Windows security subsystem here.
        public static bool OpenProcessToken(IntPtr process, uint access, ref IntPtr token) { Fail(ERROR_CALL_NOT_IMPLEMENTED); return false; }
        public static bool LookupPrivilegeValue(string system, string name, ref LUID luid) { Fail(ERROR_CALL_NOT_IMPLEMENTED); return false; }
        public static bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TOKEN_PRIVILEGES state, int len, IntPtr prev, IntPtr retLen) { Fail(ERROR_CALL_NOT_IMPLEMENTED); return false; }
        public static bool CreateEnvironmentBlock(ref IntPtr env, IntPtr token, bool inherit) { Fail(ERROR_CALL_NOT_IMPLEMENTED); return false; }
        public static bool LoadUserProfile(IntPtr token, ref PROFILEINFO profile) { Fail(ERROR_CALL_NOT_IMPLEMENTED); return false; }
        public static bool UnloadUserProfile(IntPtr token, IntPtr profile) { Fail(ERROR_CALL_NOT_IMPLEMENTED); return false; }
        public static bool DestroyEnvironmentBlock(IntPtr env) { Fail(ERROR_CALL_NOT_IMPLEMENTED); return false; }
        public static bool CreateProcessAsUser(IntPtr token, string app, string cmd, ref SECURITY_ATTRIBUTES pa, ref SECURITY_ATTRIBUTES ta,
            bool inherit, int flags, IntPtr env, string dir, ref STARTUPINFO si, ref PROCESS_INFORMATION pi) { Fail(ERROR_CALL_NOT_IMPLEMENTED); return false; }
        /// <summary>
        /// Returns WAIT_FAILED at once, whatever the handle and timeout, and sets no last error;
        /// Windows waits on the handle.
        /// </summary>
        public static uint WaitForSingleObject(IntPtr handle, uint ms) { return 0xFFFFFFFF; }
        public static bool GetExitCodeProcess(IntPtr process, ref int code) { Fail(ERROR_CALL_NOT_IMPLEMENTED); return false; }
        public static uint WTSGetActiveConsoleSessionId() { return 0xFFFFFFFF; }
        public static bool WTSQuerySessionInformation(IntPtr server, int session, WTS_INFO_CLASS cls, ref IntPtr buffer, ref uint bytes) { Fail(ERROR_CALL_NOT_IMPLEMENTED); return false; }
        public static void WTSFreeMemory(IntPtr memory) { }
        public static bool WTSQueryUserToken(uint session, ref IntPtr token) { Fail(ERROR_CALL_NOT_IMPLEMENTED); return false; }
        public static IntPtr WTSOpenServer(string name) { return IntPtr.Zero; }
        public static int WTSEnumerateSessions(IntPtr server, int reserved, int version, ref IntPtr info, ref int count) { count = 0; Fail(ERROR_CALL_NOT_IMPLEMENTED); return 0; }
        public static void WTSCloseServer(IntPtr server) { }
        public static NET_API_STATUS NetUserAdd(string server, int level, ref USER_INFO_1 info, out uint parmErr) { parmErr = 0; return NET_API_STATUS.ERROR_CALL_NOT_IMPLEMENTED; }
        public static NET_API_STATUS NetLocalGroupAddMembers(string server, string group, int level, ref LOCALGROUP_MEMBERS_INFO_3 buf, int count) { return NET_API_STATUS.ERROR_CALL_NOT_IMPLEMENTED; }
        public static int RegLoadKey(uint hKey, string subKey, string file) { return ERROR_CALL_NOT_IMPLEMENTED; }
        public static int RegUnLoadKey(uint hKey, string subKey) { return ERROR_CALL_NOT_IMPLEMENTED; }
        /// <summary>
        /// Writes the caption and text to standard error and returns at once, ignoring the window,
        /// style, language and timeout; Windows shows a box and waits until it is answered or the
        /// time runs out.
        /// </summary>
        public static int MessageBoxTimeout(IntPtr hwnd, string text, string caption, int type, short lang, int ms)
        {
            Console.Error.WriteLine(caption + ": " + text);
            return 32000; // IDTIMEOUT: nobody answers the box here.
        }

        // Object manager and volume mount points: no NT namespace here.
        public static uint QueryDosDevice(string device, StringBuilder target, int max) { Fail(ERROR_FILE_NOT_FOUND); return 0; }
        public static bool DeleteVolumeMountPoint(string mountPoint) { Fail(ERROR_CALL_NOT_IMPLEMENTED); return false; }
        public static int NtOpenSymbolicLinkObject(out SafeFileHandle handle, uint access, ref OBJECT_ATTRIBUTES attrs) { handle = new SafeFileHandle(IntPtr.Zero, false); return STATUS_NOT_IMPLEMENTED; }
        public static int NtQuerySymbolicLinkObject(SafeFileHandle handle, out UNICODE_STRING target, out int size) { target = new UNICODE_STRING(string.Empty); size = 0; return STATUS_NOT_IMPLEMENTED; }

        public static bool CreateSymbolicLink(string link, string target, SymLnkType type)
        {
            // A \\?\GLOBALROOT device path does not exist here; a link to a real folder or file is refused as well.
            Fail(ERROR_CALL_NOT_IMPLEMENTED);
            return false;
        }

        // File search over the managed file system; handles index the open searches.
        static readonly Dictionary<long, IEnumerator<FileSystemInfo>> searches = new Dictionary<long, IEnumerator<FileSystemInfo>>();
        static long nextSearch = 1;

        /// <summary>
        /// The managed enumeration yields no "." or ".." entries, and any failure, a missing folder
        /// included, is reported as ERROR_FILE_NOT_FOUND; for a subfolder Windows lists both
        /// entries, and for a missing folder it reports ERROR_PATH_NOT_FOUND.
        /// </summary>
        public static IntPtr FindFirstFile(string pattern, ref WIN32_FIND_DATA data)
        {
            try
            {
                string dir = Path.GetDirectoryName(pattern), mask = Path.GetFileName(pattern);
                var e = ((IEnumerable<FileSystemInfo>)new DirectoryInfo(string.IsNullOrEmpty(dir) ? "." : dir)
                    .GetFileSystemInfos(string.IsNullOrEmpty(mask) ? "*" : mask)).GetEnumerator();
                if (!e.MoveNext()) { Fail(ERROR_FILE_NOT_FOUND); return INVALID_HANDLE_VALUE; }
                Fill(e.Current, ref data);
                lock (searches) { searches[nextSearch] = e; return new IntPtr(nextSearch++); }
            }
            catch (Exception) { Fail(ERROR_FILE_NOT_FOUND); return INVALID_HANDLE_VALUE; }
        }

        public static bool FindNextFile(IntPtr h, ref WIN32_FIND_DATA data)
        {
            IEnumerator<FileSystemInfo> e;
            // An unknown handle gives false without setting the last error; Windows sets
            // ERROR_INVALID_HANDLE.
            lock (searches) { if (!searches.TryGetValue(h.ToInt64(), out e)) return false; }
            // At the end of a search false comes back without setting the last error; Windows sets
            // ERROR_NO_MORE_FILES.
            if (!e.MoveNext()) return false;
            Fill(e.Current, ref data);
            return true;
        }

        public static bool FindClose(IntPtr h) { lock (searches) { return searches.Remove(h.ToInt64()); } }

        /// <summary>
        /// Only the attributes and the name are filled; the times, sizes and short name keep
        /// whatever the caller's struct held, whereas Windows fills them all.
        /// </summary>
        static void Fill(FileSystemInfo info, ref WIN32_FIND_DATA data)
        {
            data.dwFileAttributes = info.Attributes;
            data.cFileName = info.Name;
        }

        // UEFI: variables live in memory for the life of the process; the firmware counts as UEFI
        // only when STUB_FIRMWARE_UEFI is set to 1.
        static readonly Dictionary<string, byte[]> firmwareVariables = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Variables are read and written whatever GetFirmwareType reports and without any
        /// privilege; on Windows the call fails on BIOS firmware or without the system-environment
        /// privilege.
        /// </summary>
        public static uint GetFirmwareEnvironmentVariable(string name, string guid, byte[] buffer, uint size)
        {
            byte[] value;
            lock (firmwareVariables)
            {
                if (!firmwareVariables.TryGetValue(guid + name, out value)) { Fail(ERROR_ENVVAR_NOT_FOUND); return 0; }
            }
            if (value.Length > size || buffer == null) { Fail(122); return 0; }
            Array.Copy(value, buffer, value.Length);
            return (uint)value.Length;
        }

        public static bool SetFirmwareEnvironmentVariable(string name, string guid, byte[] buffer, uint size)
        {
            lock (firmwareVariables)
            {
                if (size == 0) return firmwareVariables.Remove(guid + name);
                if (buffer == null || size > buffer.Length) { Fail(998); return false; }
                byte[] value = new byte[size];
                Array.Copy(buffer, value, size);
                firmwareVariables[guid + name] = value;
            }
            return true;
        }

        public static bool GetFirmwareType(ref FirmwareType type)
        {
            type = Environment.GetEnvironmentVariable("STUB_FIRMWARE_UEFI") == "1" ? FirmwareType.FirmwareType_UEFI : FirmwareType.FirmwareType_Bios;
            return true;
        }

        /// <summary>
        /// Copies the raw SMBIOS table (RawSMBIOSData header followed by the structures) from the file
        /// named by STUB_SMBIOS_TABLE; without one there is no table and 0 is returned.
        /// </summary>
        public static int GetSystemFirmwareTable(Provider provider, int id, IntPtr buffer, int size)
        {
            string file = Environment.GetEnvironmentVariable("STUB_SMBIOS_TABLE");
            // Only the RSMB provider is served and the table id is ignored; Windows also serves
            // ACPI and FIRM tables.
            if (provider != Provider.RSMB || string.IsNullOrEmpty(file) || !File.Exists(file)) { Fail(ERROR_FILE_NOT_FOUND); return 0; }
            byte[] table = File.ReadAllBytes(file);
            Fail(0);
            if (buffer == IntPtr.Zero || size < table.Length) return table.Length;
            Marshal.Copy(table, 0, buffer, table.Length);
            return table.Length;
        }
    }
}
