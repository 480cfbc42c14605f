// Stand-in for the outside generated WMI wrapper Microsoft.WMI.BCD (root\WMI BcdStore and BcdObject) and its
// BCDConst constants. Each call is the WMI method of the same name, made through System.Management: the
// boot configuration store is the Windows host's, and where WMI is missing (Mono) System.Management throws.
using System.Management;

namespace Microsoft.WMI.BCD
{
    public class BcdStore
    {
        readonly ManagementObject store;

        public BcdStore(ManagementObject store) { this.store = store; }

        public static ManagementScope StaticScope { get; set; }

        public static bool OpenStore(string File, ref ManagementBaseObject Store)
        {
            using (ManagementClass bcdStore = new ManagementClass(StaticScope, new ManagementPath("BcdStore"), null))
                return Wmi.Call(bcdStore, "OpenStore", "Store", ref Store, "File", File);
        }

        public bool OpenObject(string Id, ref ManagementBaseObject Object)
        {
            return Wmi.Call(store, "OpenObject", "Object", ref Object, "Id", Id);
        }

        public bool CreateObject(string Id, uint Type, ref ManagementBaseObject Object)
        {
            return Wmi.Call(store, "CreateObject", "Object", ref Object, "Id", Id, "Type", Type);
        }
    }

    public class BcdObject
    {
        readonly ManagementObject bcdObject;

        public BcdObject(ManagementScope scope, string Id, string StoreFilePath)
            : this(new ManagementObject(scope, new ManagementPath(string.Format("BcdObject.Id=\"{0}\",StoreFilePath=\"{1}\"", Id, StoreFilePath)), null)) { }

        public BcdObject(ManagementObject bcdObject) { this.bcdObject = bcdObject; }

        public string Id { get { return (string)bcdObject["Id"]; } }

        public bool GetElement(uint Type, ref ManagementBaseObject Element) { return Wmi.Call(bcdObject, "GetElement", "Element", ref Element, "Type", Type); }
        public bool DeleteElement(uint Type) { return Set("DeleteElement", "Type", Type); }
        public bool SetStringElement(uint Type, string String) { return Set("SetStringElement", "Type", Type, "String", String); }
        public bool SetIntegerElement(ulong Integer, uint Type) { return Set("SetIntegerElement", "Type", Type, "Integer", Integer); }
        public bool SetBooleanElement(bool Boolean, uint Type) { return Set("SetBooleanElement", "Type", Type, "Boolean", Boolean); }
        public bool SetObjectElement(string Id, uint Type) { return Set("SetObjectElement", "Type", Type, "Id", Id); }
        public bool SetObjectListElement(string[] Ids, uint Type) { return Set("SetObjectListElement", "Type", Type, "Ids", Ids); }

        public bool SetPartitionDeviceElement(uint Type, uint DeviceType, string AdditionalOptions, string Path)
        {
            return Set("SetPartitionDeviceElement", "Type", Type, "DeviceType", DeviceType, "AdditionalOptions", AdditionalOptions, "Path", Path);
        }

        public bool SetFileDeviceElement(uint Type, uint DeviceType, string AdditionalOptions, string Path, uint ParentDeviceType, string ParentAdditionalOptions, string ParentPath)
        {
            return Set("SetFileDeviceElement", "Type", Type, "DeviceType", DeviceType, "AdditionalOptions", AdditionalOptions, "Path", Path,
                "ParentDeviceType", ParentDeviceType, "ParentAdditionalOptions", ParentAdditionalOptions, "ParentPath", ParentPath);
        }

        bool Set(string method, params object[] namesAndValues)
        {
            ManagementBaseObject none = null;
            return Wmi.Call(bcdObject, method, null, ref none, namesAndValues);
        }
    }

    static class Wmi
    {
        /// <summary>Invokes the method with the named in-parameters; returns its ReturnValue and, when named, one out-parameter.</summary>
        internal static bool Call(ManagementObject target, string method, string outName, ref ManagementBaseObject outValue, params object[] namesAndValues)
        {
            ManagementBaseObject inParams = target.GetMethodParameters(method);
            for (int i = 0; i < namesAndValues.Length; i += 2)
                inParams[(string)namesAndValues[i]] = namesAndValues[i + 1];
            ManagementBaseObject result = target.InvokeMethod(method, inParams, null);
            if (outName != null) outValue = (ManagementBaseObject)result[outName];
            return (bool)result["ReturnValue"];
        }
    }

    /// <summary>Element and object types of the boot configuration data, as in Microsoft's published BCD tables.</summary>
    public static class BCDConst
    {
        public const uint LibraryApplication = 0x10000000;
        public const uint BCDE_DATA_TYPE_PARTITION_PATH = 2;
        public const uint DerfaultApplicationTimeout = 30;

        public static class BcdDeviceDrive { public const uint HardDisk = 2; }
        public static class BcdDeviceObjectTypes { public const uint RamDiskDevice = 0x30000000; }
        public static class BcdLibraryObjectApplicationTypes { public const uint OsLoader = 0x10200003; }
        public static class BcdBootMgrObjectTypes { public const uint ApplicationReportsFirmwareResult = 0x00100002; }
        public static class BcdToolsObjectTypes { public const uint WindowsMemoryTester = 0x00200005; }
        public static class BcdLibraryDeviceElementTypes { public const uint ApplicationDevice = 0x11000001; }
        public static class BcdLibraryStringElementTypes { public const uint ApplicationPath = 0x12000002; public const uint Locale = 0x12000005; }
        public static class BcdApplicationObjectElementTypes { public const uint Description = 0x12000004; public const uint BootLoaderSettingsList = 0x14000006; }
        public static class BcdBootLdrObjectElementTypes { public const uint BootDevice = 0x11000001; public const uint RecoverySequence = 0x14000008; public const uint OSDevice = 0x21000001; }
        public static class BcdBootMgrObjectElementTypes { public const uint RecoverySequence = 0x14000008; public const uint Default = 0x23000003; }
        public static class BcdBootMgrObjectListElementTypes { public const uint BootSequence = 0x24000002; public const uint ToolsDisplayOrder = 0x24000010; }
        public static class BcdBootMgrIntegerElementTypes { public const uint ApplicationTimeout = 0x25000004; }
        public static class BcdBootMgrBooleanElementTypes { public const uint Timeout = 0x25000004; }
        public static class BcdRamdiskDeviceElementTypes { public const uint SdiPath = 0x32000004; }
        public static class BcdDeviceObjectElementTypes { public const uint RamdiskSdiDevice = 0x31000003; }
        public static class BcdOSLoaderObjectElementTypes { public const uint SystemRoot = 0x22000002; }
        public static class BcdOSLoaderIntegerElementTypes { public const uint NxPolicy = 0x25000020; public const uint BootMenuPolicy = 0x250000C2; }
        public static class BcdOSLoaderBooleanElementTypes { public const uint WinPEMode = 0x26000022; }
        public static class BcdMemDiagBooleanElementTypes { public const uint DiagnosticTestPasses = 0x25000001; }
    }
}
