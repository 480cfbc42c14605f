/*
 * Carries the values that CreateSOSEntry and CreateWinREEntry gather for one recovery entry into
 * BaseCreateBCDEntry, BuildMgrBCDEntry and BuildMemdiagBCDEntry. Reguid is rewritten by
 * BaseCreateBCDEntry to the loader object's real Id, which later steps read. ESPDrivePath is set
 * only by CreateSOSEntry.
 */
using System;
using Microsoft.WMI.BCD;
using System.Management;
using utilities;
using System.Security.Principal;

namespace OSRIUtils
{
    /// <summary>
    /// Generate bcd parameter
    /// </summary>
    public class BCDGeneratorParameter
    {
        public string Reguid { get; set; }
        public string OSDrive { get; set; }
        public string ExcaliburDeviceOption { get; set; }
        public string SdiPath { get; set; }
        public string PartitionPath { get; set; }
        public string WinLoadPath { get; set; }
        public string Description { get; set; }
        public string BootLoaderSettingsGroupId { get; set; }
        public string Locale { get; set; }
        public UInt32 DisplayMessageType { get; set; }
        public string WimPath { get; set; }
        public string StorePath { get; set; }
        public string SysRootPath { get; set; }
        public UInt64 NxPolicy { get; set; }
        public UInt64 BootMenuPolicy { get; set; }
        public bool WinPEMode { get; set; }
        public string ESPDrivePath { get; set; }
    }
}
