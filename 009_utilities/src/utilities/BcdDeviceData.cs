using System.Linq;
using System.Management;

namespace utilities
{
    /// <summary>
    /// Wraps the Device value of a BCD device element (WMI BcdDeviceData and its subclasses).
    /// </summary>
    public class BcdDeviceData
    {
        protected ManagementBaseObject InternalDeviceDataObject;

        public BcdDeviceData(ManagementBaseObject deviceData)
        {
            InternalDeviceDataObject = deviceData;
            this.DeviceType = System.Convert.ToUInt32(InternalDeviceDataObject.Properties["DeviceType"].Value);
        }

        public uint DeviceType { get; private set; }

        /// <summary>A file device has a Parent and a Path, a partition device only a Path; anything else stays plain.</summary>
        public static BcdDeviceData BcdDeviceDataFactory(ManagementBaseObject obj)
        {
            var names = obj.Properties.Cast<PropertyData>().Select(p => p.Name).ToList();
            if (names.Contains("Parent") && names.Contains("Path"))
            {
                return new BcdDeviceFileData(obj);
            }
            if (names.Contains("Path"))
            {
                return new BcdDevicePartitionData(obj);
            }
            return new BcdDeviceData(obj);
        }

        public override string ToString()
        {
            return "DeviceType : " + this.DeviceType;
        }
    }
}
