// Stand-in for the outside firmware library SystemHelper (BIOS interface and system identifiers). There is no
// firmware here: the SOS mailbox flash pages (4 pages of 1 KB) and the firmware flags are files in the folder
// that the environment variable STUB_SOS_FLASH_DIR names (default <temp>/SOSFlash), so that two processes share
// one mailbox. Service tag, board PPID, BIOS platform id and BIOS version are the environment variables
// STUB_SERVICE_TAG, STUB_BOARD_PPID, STUB_PLATFORM_ID and STUB_BIOS_VERSION (unset = empty).
// This file is compiled into the Mailbox assembly (see 003_Mailbox/Mailbox.csproj), because GetBCActivateState
// returns Mailbox.DiagDriverBridge.BCActivateState.
using System;
using System.IO;
using BCActivateState = Mailbox.DiagDriverBridge.BCActivateState;

namespace SystemHelper
{
    internal class SystemHelperFactory
    {
        private static readonly SystemHelperFactory instance = new SystemHelperFactory();
        private static string logMsg = string.Empty;

        public static SystemHelperFactory Instance
        {
            get { return instance; }
        }

        public BiosInterop BiosInterop { get; private set; }

        public SystemInfo SystemInfo { get; private set; }

        /// <summary>Opens the flash folder, creating it; throws when that fails.</summary>
        public void Initializer(bool supportWMI)
        {
            Directory.CreateDirectory(BiosInterop.Folder);
            BiosInterop = new BiosInterop();
            SystemInfo = new SystemInfo();
            logMsg = "SOS flash pages in " + BiosInterop.Folder;
        }

        public static string GetLogMsg()
        {
            return logMsg;
        }
    }

    internal class BiosInterop
    {
        public int SOSPageSize
        {
            get { return 1024; }
        }

        public int SOSNumPages
        {
            get { return 4; }
        }

        public ushort SOSPageIdxMin
        {
            get { return 0; }
        }

        internal static string Folder
        {
            get { return Environment.GetEnvironmentVariable("STUB_SOS_FLASH_DIR") ?? Path.Combine(Path.GetTempPath(), "SOSFlash"); }
        }

        /// <summary>The page's bytes; a page never written reads as zeros.</summary>
        public byte[] GetSOSMailboxPage(ushort index)
        {
            string path = PagePath(index);
            return File.Exists(path) ? File.ReadAllBytes(path) : new byte[SOSPageSize];
        }

        public void SetSOSMailboxPage(ushort index, byte[] page)
        {
            if (page.Length != SOSPageSize)
            {
                throw new ArgumentException("A flash page holds " + SOSPageSize + " bytes");
            }
            Directory.CreateDirectory(Folder);
            File.WriteAllBytes(PagePath(index), page);
        }

        public bool IsSosEnabled()
        {
            return bool.Parse(Read("SosEnabled", "false"));
        }

        public bool SetSosEnabled(bool enabled)
        {
            return Write("SosEnabled", enabled.ToString());
        }

        public bool IsBiosConnectedEnabled()
        {
            return bool.Parse(Read("BiosConnectEnabled", "false"));
        }

        public bool SetBiosConnectedEnabled(bool enabled)
        {
            return Write("BiosConnectEnabled", enabled.ToString());
        }

        public BCActivateState GetBCActivateState()
        {
            return (BCActivateState)Enum.Parse(typeof(BCActivateState), Read("BCActivateState", BCActivateState.DEACTIVATE.ToString()));
        }

        public void SetBCActivateState(BCActivateState state)
        {
            Write("BCActivateState", state.ToString());
        }

        /// <summary>This firmware boots nothing: no boot to the recovery OS, no preboot flows.</summary>
        public bool IsSupportBootToSOS()
        {
            return false;
        }

        public bool IsSupportExcaliburPreboot()
        {
            return false;
        }

        private string PagePath(ushort index)
        {
            if (index < SOSPageIdxMin || index >= SOSPageIdxMin + SOSNumPages)
            {
                throw new ArgumentOutOfRangeException("index");
            }
            return Path.Combine(Folder, "page" + index + ".bin");
        }

        private static string Read(string name, string defaultValue)
        {
            string path = Path.Combine(Folder, name);
            return File.Exists(path) ? File.ReadAllText(path) : defaultValue;
        }

        private static bool Write(string name, string value)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, name), value);
            return true;
        }
    }

    internal class SystemInfo
    {
        public string GetServiceTag()
        {
            return Setting("STUB_SERVICE_TAG");
        }

        public string GetMotherboardPPID()
        {
            return Setting("STUB_BOARD_PPID");
        }

        public string GetBiosPlatformID()
        {
            return Setting("STUB_PLATFORM_ID");
        }

        public string GetBiosVersion()
        {
            return Setting("STUB_BIOS_VERSION");
        }

        private static string Setting(string name)
        {
            return Environment.GetEnvironmentVariable(name) ?? string.Empty;
        }
    }
}
