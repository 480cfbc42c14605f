/*
 * Wraps WMI ManagementBaseObject results describing boot configuration elements in typed classes.
 * BcdElementFactory scans an element object's property names and returns the subclass for the
 * first value-bearing property it recognises. Each subclass constructor reads that property once
 * and exposes it read-only, and its ToString gives the text other code compares against. Device
 * elements pass their nested object to BcdDeviceData.BcdDeviceDataFactory; file and partition
 * device data read a Path, and file data also builds its Parent through the same factory.
 */
using System.Management;
using System.Text;

namespace utilities
{
    /// <summary>
    /// Base wrapper holding the WMI object plus its ObjectId and Type; the factory falls back to
    /// this plain type when no known value property exists, and ToString is then the default object
    /// text.
    /// </summary>
    public class BcdElement
    {
        protected ManagementBaseObject InternalObject;

        public BcdElement(ManagementBaseObject EleObject)
        {
            InternalObject = EleObject;
            this.ObjectId = (string)InternalObject.Properties["ObjectId"].Value;
            // The Type value goes through its text before conversion, so a null value or text that
            // is not an unsigned 32-bit number makes construction throw.
            this.TypeId = System.Convert.ToUInt32(InternalObject.Properties["Type"].Value.ToString());
        }

        public string ObjectId { get; private set; }
        public uint TypeId { get; private set; }


        public static BcdElement BcdElementFactory(ManagementBaseObject obj)
        {

            // Properties are scanned in collection order, skipping ObjectId, Type and
            // StoreFilePath; the first other property with one of the six known names decides the
            // subclass, unknown names are passed over, and names match case-sensitively, so
            // "string" would not select the string element.
            foreach (PropertyData d in obj.Properties) {

                if (d.Name.Equals("ObjectId", System.StringComparison.CurrentCulture)||
                       d.Name.Equals("Type", System.StringComparison.CurrentCulture)||
                       d.Name.Equals("StoreFilePath", System.StringComparison.CurrentCulture)
                   ) {

                           continue;
                } else {
                    if ( d.Name.Equals("String", System.StringComparison.CurrentCulture)) {

                       return new BcdStringElement(obj);

                    }else if ( d.Name.Equals("Id", System.StringComparison.CurrentCulture)) {

                       return new BcdObjectElement(obj);

                    }else if ( d.Name.Equals("Boolean", System.StringComparison.CurrentCulture)) {

                       return new BcdBooleanElement(obj);

                    }else if ( d.Name.Equals("Integer", System.StringComparison.CurrentCulture)) {

                       return new BcdIntegerElement(obj);

                    }else if ( d.Name.Equals("Device", System.StringComparison.CurrentCulture)) {
                       return new BcdDeviceElement(obj);

                    }else if ( d.Name.Equals("Ids", System.StringComparison.CurrentCulture)) {
                       return new BcdObjectListElement(obj);
                    }

                }
                
            }

            // Reached when no property carries one of the six names, for example an object holding
            // only ObjectId and Type.
            return new BcdElement(obj);

        }
        
    }


    public class BcdStringElement:BcdElement
    {
        
        public BcdStringElement(ManagementBaseObject EleObject):base(EleObject)
        {
            // The cast accepts a null WMI value, in which case StringValue and ToString return
            // null.
            this.StringValue = (string)InternalObject.Properties["String"].Value;
        }

        public override string ToString()
        {
            return this.StringValue;
        }
        public string StringValue { get; private set; }
    }


    public class BcdObjectElement:BcdElement
    {

        public BcdObjectElement(ManagementBaseObject EleObject):base(EleObject)
        {
            this.Id = (string)InternalObject.Properties["Id"].Value;
        }
        public override string ToString()
        {
            return this.Id;
        }
        public string Id { get; private set; }

    }

    public class BcdBooleanElement:BcdElement
    {
        
        public BcdBooleanElement(ManagementBaseObject EleObject):base(EleObject)
        {
            // Unboxing cast, so the WMI value must be a boxed bool; anything else makes the
            // constructor throw.
            this.BooleanValue = (bool)InternalObject.Properties["Boolean"].Value;
        }
        public override string ToString()
        {
            return this.BooleanValue.ToString();
        }
        public bool BooleanValue { get; private set; }
    }

    public class BcdIntegerElement:BcdElement
    {   
        public BcdIntegerElement(ManagementBaseObject EleObject):base(EleObject)
        {
            // Converted through its text form, so a value arriving as the number 42 or as the
            // string "42" both give 42.
            this.IntegerValue = System.Convert.ToUInt64(InternalObject.Properties["Integer"].Value.ToString());
        }
        public override string ToString()
        {
            return this.IntegerValue.ToString();
        }
        public ulong IntegerValue { get; private set; }
    }

    public class BcdDeviceElement:BcdElement
    {
        
        public BcdDeviceElement(ManagementBaseObject EleObject):base(EleObject)
        {
            // The concrete device data type is chosen by the device factory from the nested
            // object's contents.
            this.Device = BcdDeviceData.BcdDeviceDataFactory((ManagementBaseObject)InternalObject.Properties["Device"].Value);
        }
        public override string ToString()
        {
            return this.Device.ToString();
        }
        public BcdDeviceData Device { get; private set; }
    }


    public class BcdObjectListElement:BcdElement
    {
        
        public BcdObjectListElement(ManagementBaseObject EleObject):base(EleObject)
        {
            this.Ids = (string[])InternalObject.Properties["Ids"].Value;
        }
        public override string ToString()
        {
            StringBuilder strb = new StringBuilder();
            // Every Id is followed by one space, so {"{a}", "{b}"} renders as "{a} {b} " with a
            // trailing space, and an empty array gives an empty string.
            foreach (string s in Ids) {
                strb.Append(s).Append(" ");
            }
            return strb.ToString();
        }
        public string[] Ids { get; private set; }
    }

    public class BcdDeviceFileData:BcdDeviceData
    {
        
        public BcdDeviceFileData(ManagementBaseObject deviceData):base(deviceData)
        {
            this.Path = this.InternalDeviceDataObject.Properties["Path"].Value.ToString();
            // Parent is itself built by the device factory, so a file device can chain through
            // further parent devices.
            this.Parent = BcdDeviceData.BcdDeviceDataFactory((ManagementBaseObject)InternalDeviceDataObject.Properties["Parent"].Value);
        }
        public override string ToString()
        {
            // Calls Parent.ToString, so the text nests each parent's description after " Parent :
            // " down the whole chain.
            return base.ToString()+" Path : "+this.Path+" Parent : "+this.Parent.ToString();
        }
        public string Path { get; private set; }
        public BcdDeviceData Parent { get; private set; }
    }

    public class BcdDevicePartitionData:BcdDeviceData
    {
       public BcdDevicePartitionData(ManagementBaseObject deviceData):base(deviceData)
        {
            this.Path = this.InternalDeviceDataObject.Properties["Path"].Value.ToString();
        }
        public override string ToString()
        {
            return base.ToString()+" Path : "+this.Path;
        }
        public string Path { get; private set; }
    }

}
