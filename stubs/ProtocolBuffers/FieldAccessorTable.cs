// Stand-in for the field access of the old protobuf runtime Google.ProtocolBuffers (not served by any
// registry): what generated messages need to know of their fields, read from the descriptor that the served
// Google.Protobuf parsed.
using System;
using System.Globalization;
using System.Linq;
using gpr = global::Google.Protobuf.Reflection;

namespace Google.ProtocolBuffers.FieldAccess
{
    /// <summary>
    /// The fields of one message type. Accessor name i belongs to the field declared at position i; number,
    /// type, label, packing and default of each field come from the descriptor.
    /// </summary>
    public abstract class FieldAccessorTable
    {
        internal readonly gpr::FieldDescriptor[] Fields;
        internal readonly string[] Names;
        private readonly Type messageType;

        internal FieldAccessorTable(Descriptors.MessageDescriptor descriptor, string[] propertyNames, Type messageType)
        {
            Fields = descriptor.Proto.Fields.InDeclarationOrder().ToArray();
            if (Fields.Length != propertyNames.Length)
            {
                throw new ArgumentException("One accessor name is needed for each field of " + messageType.Name);
            }
            Names = propertyNames;
            this.messageType = messageType;
        }

        internal int IndexOf(int fieldNumber)
        {
            return Array.FindIndex(Fields, f => f.FieldNumber == fieldNumber);
        }

        /// <summary>C# type of the field's values; enums and messages are the generated types of the same name.</summary>
        internal Type ClrType(int index)
        {
            gpr::FieldDescriptor field = Fields[index];
            switch (field.FieldType)
            {
                case gpr::FieldType.Enum:
                    return messageType.Assembly.GetType(messageType.Namespace + "." + field.EnumType.Name, true);
                case gpr::FieldType.Message:
                    return messageType.Assembly.GetType(messageType.Namespace + "." + field.MessageType.Name, true);
                default:
                    return WireCodec.ScalarTypes[field.FieldType];
            }
        }

        /// <summary>
        /// Value of an unset field: an empty message, "" or empty bytes, else the schema's default, else the first
        /// enum value or zero. Text defaults of the schema are not used, so no schema text reaches data or logs.
        /// </summary>
        internal object DefaultValue(int index)
        {
            gpr::FieldDescriptor field = Fields[index];
            gpr::FieldDescriptorProto proto = field.ToProto();
            string text = proto.HasDefaultValue ? proto.DefaultValue : null;
            Type type = ClrType(index);
            switch (field.FieldType)
            {
                case gpr::FieldType.Message:
                    return Activator.CreateInstance(type);
                case gpr::FieldType.Enum:
                    return Enum.Parse(type, text ?? field.EnumType.Values[0].Name);
                case gpr::FieldType.Bytes:
                    return ByteString.Empty;
                case gpr::FieldType.String:
                    return string.Empty;
                default:
                    return text == null ? Activator.CreateInstance(type) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
        }
    }

    public sealed class FieldAccessorTable<TMessage, TBuilder> : FieldAccessorTable
    {
        public FieldAccessorTable(Descriptors.MessageDescriptor descriptor, string[] propertyNames)
            : base(descriptor, propertyNames, typeof(TMessage))
        {
        }
    }
}
