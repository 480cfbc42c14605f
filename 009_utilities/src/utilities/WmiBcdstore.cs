/*
 * Opens a Boot Configuration Data store through the WMI BcdStore class and gives access to its
 * objects and their elements. The constructor calls the class-level OpenStore method once and
 * keeps the store object it returns. Every later store call rebinds that object to a
 * ManagementObject by its relative path, because only a ManagementObject can invoke instance
 * methods. EnumerateObjects wraps each returned object in a BCDObject, which rebinds the same way
 * through Reopen and then reads, sets or deletes elements by numeric type. Element reads and
 * deletes go through OSUtilities, and BCDObject's element methods catch and log any exception and
 * answer null or false instead of throwing.
 */
using System;
using System.Linq;
using System.Management;

namespace utilities
{
    /// <summary>
    /// A BCD store opened through WMI (root\WMI BcdStore); "" opens the system store.
    /// </summary>
    public class WmiBcdstore
    {
        public enum BuiltinElementType : uint
        {
            BcdDeviceInteger_SdiDevice = 0x31000003,
        }

        /// <summary>
        /// Shared by every instance; EnablePrivileges turns on the privileges held by the process
        /// token for calls made through this connection.
        /// </summary>
        private static readonly ManagementScope Scope = new ManagementScope(@"root\WMI", new ConnectionOptions() { EnablePrivileges = true });
        private readonly ManagementBaseObject _store;

        public WmiBcdstore(string store)
        {
            // OpenStore is a static method of the WMI class, so it is invoked on the class itself
            // and not on an instance.
            using (ManagementClass bcdStore = new ManagementClass(Scope, new ManagementPath("BcdStore"), null))
            {
                ManagementBaseObject inParams = bcdStore.GetMethodParameters("OpenStore");
                inParams["File"] = store;
                ManagementBaseObject outParams = bcdStore.InvokeMethod("OpenStore", inParams, null);
                // A false ReturnValue throws, so any instance that exists holds an opened store.
                if (!(bool)outParams["ReturnValue"])
                {
                    throw new InvalidOperationException("Can't open BCD store '" + store + "'");
                }
                _store = (ManagementBaseObject)outParams["Store"];
            }
        }

        private ManagementObject StoreObject
        {
            // A new binding is made on each access, because _store is a ManagementBaseObject,
            // which has no InvokeMethod.
            get { return new ManagementObject(Scope, new ManagementPath(_store["__RELPATH"].ToString()), null); }
        }

        public BCDObject[] EnumerateObjects(BCDObjectType type)
        {
            ManagementObject store = StoreObject;
            ManagementBaseObject inParams = store.GetMethodParameters("EnumerateObjects");
            inParams["Type"] = (uint)type;
            ManagementBaseObject outParams = store.InvokeMethod("EnumerateObjects", inParams, null);
            var objects = outParams["Objects"] as ManagementBaseObject[];
            // When Objects is missing or is not an array, the as-cast gives null, and the method
            // returns an empty array instead.
            return (objects ?? new ManagementBaseObject[0]).Select(o => new BCDObject(o)).ToArray();
        }

        /// <summary>The BCD object with that Id, or null when the store has none.</summary>
        public ManagementObject OpenObject(string id)
        {
            ManagementObject store = StoreObject;
            ManagementBaseObject inParams = store.GetMethodParameters("OpenObject");
            inParams["Id"] = id;
            ManagementBaseObject outParams = store.InvokeMethod("OpenObject", inParams, null);
            if (!(bool)outParams["ReturnValue"])
            {
                return null;
            }
            // Reopen turns the returned object into a ManagementObject, so callers can invoke its
            // methods.
            return BCDObject.Reopen((ManagementBaseObject)outParams["Object"]);
        }

        /// <summary>The element of that type on the object, or null when it has none.</summary>
        public ManagementBaseObject GetElement(ManagementObject obj, BuiltinElementType type)
        {
            ManagementBaseObject element;
            return OSUtilities.GetElement(obj, (uint)type, out element) ? element : null;
        }
    }

    /// <summary>
    /// One object of a BCD store (boot manager, OS loader, ...).
    /// </summary>
    public class BCDObject
    {
        /// <summary>
        /// Unlike WmiBcdstore.Scope, this scope does not enable privileges; objects rebound by
        /// Reopen use it.
        /// </summary>
        private static readonly ManagementScope Scope = new ManagementScope(@"root\WMI");
        private readonly ManagementObject _object;

        public BCDObject(ManagementBaseObject obj)
        {
            _object = Reopen(obj);
            Id = (string)obj["Id"];
        }

        internal static ManagementObject Reopen(ManagementBaseObject obj)
        {
            // An object that already is a ManagementObject is returned as it is; any other object
            // is rebound by its __RELPATH.
            return obj as ManagementObject ?? new ManagementObject(Scope, new ManagementPath(obj["__RELPATH"].ToString()), null);
        }

        public string Id { get; private set; }

        /// <summary>The element of that type, or null when it is missing or cannot be read.</summary>
        public BcdElement GetElement(uint type)
        {
            try
            {
                ManagementBaseObject element;
                // element is used only when OSUtilities.GetElement reports true; any exception,
                // including one from BcdElementFactory, is logged and gives null.
                return OSUtilities.GetElement(_object, type, out element) ? BcdElement.BcdElementFactory(element) : null;
            }
            catch (Exception e)
            {
                Utils.Log.Error("BCDObject.GetElement failed: " + e.Message);
                return null;
            }
        }

        public bool SetIntegerElement(ulong value, uint type)
        {
            try
            {
                ManagementBaseObject inParams = _object.GetMethodParameters("SetIntegerElement");
                inParams["Type"] = type;
                inParams["Integer"] = value;
                return (bool)_object.InvokeMethod("SetIntegerElement", inParams, null)["ReturnValue"];
            }
            catch (Exception e)
            {
                Utils.Log.Error("BCDObject.SetIntegerElement failed: " + e.Message);
                return false;
            }
        }

        public bool DeleteElement(uint type)
        {
            try
            {
                return OSUtilities.DeleteElement(_object, type);
            }
            catch (Exception e)
            {
                Utils.Log.Error("BCDObject.DeleteElement failed: " + e.Message);
                return false;
            }
        }
    }
}
