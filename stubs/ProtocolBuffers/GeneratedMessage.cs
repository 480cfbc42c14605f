// Stand-in for the generated-message base classes of the old protobuf runtime Google.ProtocolBuffers (not
// served by any registry). Field values are kept by accessor index; the wire format is written and read with
// the served Google.Protobuf's coded streams, fields in number order, unknown fields skipped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using gp = global::Google.Protobuf;
using gpr = global::Google.Protobuf.Reflection;
using WireType = global::Google.Protobuf.WireFormat.WireType;

namespace Google.ProtocolBuffers
{
    public abstract class AbstractMessage
    {
        /// <summary>Set fields by accessor index; a repeated field holds a List&lt;object&gt;.</summary>
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();

        internal abstract FieldAccess.FieldAccessorTable Table { get; }

        internal object GetValue(int index)
        {
            object value;
            return values.TryGetValue(index, out value) ? value : Table.DefaultValue(index);
        }

        internal IList<T> GetList<T>(int index)
        {
            object list;
            return Collections.Lists.AsReadOnly(values.TryGetValue(index, out list) ? ((List<object>)list).Cast<T>().ToList() : new List<T>());
        }

        internal void SetValue(int index, object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            if (Table.Fields[index].IsRepeated)
            {
                object list;
                if (!values.TryGetValue(index, out list))
                {
                    values[index] = list = new List<object>();
                }
                ((List<object>)list).Add(value);
            }
            else
            {
                values[index] = value;
            }
        }

        /// <summary>Name of the first required field left unset, here or in a sub-message; null if none.</summary>
        internal string FindMissingField()
        {
            for (int i = 0; i < Table.Fields.Length; i++)
            {
                if (Table.Fields[i].IsRequired && !values.ContainsKey(i))
                {
                    return Table.Names[i];
                }
            }
            return values.Values.SelectMany(v => v as List<object> ?? new List<object> { v }).OfType<AbstractMessage>()
                .Select(m => m.FindMissingField()).FirstOrDefault(name => name != null);
        }

        public byte[] ToByteArray()
        {
            MemoryStream stream = new MemoryStream();
            gp::CodedOutputStream output = new gp::CodedOutputStream(stream);
            foreach (int i in values.Keys.OrderBy(k => Table.Fields[k].FieldNumber))
            {
                gpr::FieldDescriptor field = Table.Fields[i];
                List<object> items = values[i] as List<object> ?? new List<object> { values[i] };
                if (field.IsPacked)
                {
                    MemoryStream packed = new MemoryStream();
                    gp::CodedOutputStream packedOutput = new gp::CodedOutputStream(packed);
                    items.ForEach(item => WireCodec.Write(packedOutput, field, item));
                    packedOutput.Flush();
                    output.WriteTag(field.FieldNumber, WireType.LengthDelimited);
                    output.WriteBytes(gp::ByteString.CopyFrom(packed.ToArray()));
                }
                else
                {
                    foreach (object item in items)
                    {
                        output.WriteTag(field.FieldNumber, WireCodec.WireTypeOf(field));
                        WireCodec.Write(output, field, item);
                    }
                }
            }
            output.Flush();
            return stream.ToArray();
        }

        /// <summary>Reads the fields in data over this message; repeated scalars may come packed or one by one.</summary>
        internal void MergeFrom(byte[] data)
        {
            gp::CodedInputStream input = new gp::CodedInputStream(data);
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                int index = Table.IndexOf(gp::WireFormat.GetTagFieldNumber(tag));
                WireType wireType = gp::WireFormat.GetTagWireType(tag);
                if (index < 0)
                {
                    input.SkipLastField();
                    continue;
                }
                gpr::FieldDescriptor field = Table.Fields[index];
                if (field.IsRepeated && wireType == WireType.LengthDelimited && WireCodec.WireTypeOf(field) != WireType.LengthDelimited)
                {
                    gp::CodedInputStream packed = new gp::CodedInputStream(input.ReadBytes().ToByteArray());
                    while (!packed.IsAtEnd)
                    {
                        Store(index, packed);
                    }
                }
                else if (wireType != WireCodec.WireTypeOf(field))
                {
                    // A known field that arrives with another wire type is skipped and lost,
                    // whereas the old runtime keeps such a field among the message's unknown
                    // fields.
                    input.SkipLastField();
                }
                else
                {
                    Store(index, input);
                }
            }
        }

        private void Store(int index, gp::CodedInputStream input)
        {
            gpr::FieldDescriptor field = Table.Fields[index];
            object value;
            if (field.FieldType == gpr::FieldType.Message)
            {
                AbstractMessage message = (AbstractMessage)Activator.CreateInstance(Table.ClrType(index));
                message.MergeFrom(input.ReadBytes().ToByteArray());
                value = message;
            }
            else if (field.FieldType == gpr::FieldType.Enum)
            {
                gpr::EnumValueDescriptor known = field.EnumType.FindValueByNumber(input.ReadEnum());
                // An enum number the schema does not define gives null and is then dropped,
                // whereas the old runtime keeps that number among the unknown fields.
                value = known == null ? null : Enum.Parse(Table.ClrType(index), known.Name);
            }
            else
            {
                value = WireCodec.Readers[field.FieldType](input);
            }
            if (value != null)
            {
                SetValue(index, value);
            }
        }
    }

    public abstract class GeneratedMessage<TMessage, TBuilder> : AbstractMessage
        where TMessage : GeneratedMessage<TMessage, TBuilder>, new()
        where TBuilder : GeneratedBuilder<TMessage, TBuilder>, new()
    {
        protected abstract FieldAccess.FieldAccessorTable<TMessage, TBuilder> InternalFieldAccessors { get; }

        internal override FieldAccess.FieldAccessorTable Table
        {
            get { return InternalFieldAccessors; }
        }

        protected T Get<T>(int index)
        {
            return (T)GetValue(index);
        }

        protected IList<T> GetRepeated<T>(int index)
        {
            return GetList<T>(index);
        }
    }

    public abstract class GeneratedBuilder<TMessage, TBuilder>
        where TMessage : GeneratedMessage<TMessage, TBuilder>, new()
        where TBuilder : GeneratedBuilder<TMessage, TBuilder>, new()
    {
        protected readonly TMessage result = new TMessage();

        /// <summary>Sets a field, or adds to a repeated one; null throws ArgumentNullException.</summary>
        protected TBuilder Set(int index, object value)
        {
            result.SetValue(index, value);
            return (TBuilder)this;
        }

        protected TBuilder AddRange<T>(int index, IEnumerable<T> values)
        {
            foreach (T value in values)
            {
                result.SetValue(index, value);
            }
            return (TBuilder)this;
        }

        public TBuilder MergeFrom(byte[] data)
        {
            result.MergeFrom(data);
            return (TBuilder)this;
        }

        /// <summary>The message; throws when a required field is unset.</summary>
        public TMessage Build()
        {
            // Only the first unset required field is named, and an InvalidOperationException is
            // thrown, whereas the old runtime throws UninitializedMessageException listing every
            // missing field.
            string missing = result.FindMissingField();
            if (missing != null)
            {
                throw new InvalidOperationException("Message missing required field: " + missing);
            }
            // The builder keeps this same message, so setting fields after Build also changes the
            // built message, unlike the old runtime, where a built message no longer changes.
            return result;
        }
    }

    /// <summary>Scalar values on the wire, by field type.</summary>
    internal static class WireCodec
    {
        internal static readonly Dictionary<gpr::FieldType, Type> ScalarTypes = new Dictionary<gpr::FieldType, Type>
        {
            { gpr::FieldType.Bool, typeof(bool) }, { gpr::FieldType.String, typeof(string) }, { gpr::FieldType.Bytes, typeof(ByteString) },
            { gpr::FieldType.Int32, typeof(int) }, { gpr::FieldType.SInt32, typeof(int) }, { gpr::FieldType.SFixed32, typeof(int) },
            { gpr::FieldType.UInt32, typeof(uint) }, { gpr::FieldType.Fixed32, typeof(uint) },
            { gpr::FieldType.Int64, typeof(long) }, { gpr::FieldType.SInt64, typeof(long) }, { gpr::FieldType.SFixed64, typeof(long) },
            { gpr::FieldType.UInt64, typeof(ulong) }, { gpr::FieldType.Fixed64, typeof(ulong) },
            { gpr::FieldType.Double, typeof(double) }, { gpr::FieldType.Float, typeof(float) },
        };

        internal static readonly Dictionary<gpr::FieldType, Func<gp::CodedInputStream, object>> Readers = new Dictionary<gpr::FieldType, Func<gp::CodedInputStream, object>>
        {
            { gpr::FieldType.Bool, i => i.ReadBool() }, { gpr::FieldType.String, i => i.ReadString() },
            { gpr::FieldType.Bytes, i => ByteString.CopyFrom(i.ReadBytes().ToByteArray()) },
            { gpr::FieldType.Int32, i => i.ReadInt32() }, { gpr::FieldType.SInt32, i => i.ReadSInt32() }, { gpr::FieldType.SFixed32, i => i.ReadSFixed32() },
            { gpr::FieldType.UInt32, i => i.ReadUInt32() }, { gpr::FieldType.Fixed32, i => i.ReadFixed32() },
            { gpr::FieldType.Int64, i => i.ReadInt64() }, { gpr::FieldType.SInt64, i => i.ReadSInt64() }, { gpr::FieldType.SFixed64, i => i.ReadSFixed64() },
            { gpr::FieldType.UInt64, i => i.ReadUInt64() }, { gpr::FieldType.Fixed64, i => i.ReadFixed64() },
            { gpr::FieldType.Double, i => i.ReadDouble() }, { gpr::FieldType.Float, i => i.ReadFloat() },
        };

        private static readonly Dictionary<gpr::FieldType, Action<gp::CodedOutputStream, object>> Writers = new Dictionary<gpr::FieldType, Action<gp::CodedOutputStream, object>>
        {
            { gpr::FieldType.Bool, (o, v) => o.WriteBool((bool)v) }, { gpr::FieldType.String, (o, v) => o.WriteString((string)v) },
            { gpr::FieldType.Bytes, (o, v) => o.WriteBytes(gp::ByteString.CopyFrom(((ByteString)v).ToByteArray())) },
            { gpr::FieldType.Message, (o, v) => o.WriteBytes(gp::ByteString.CopyFrom(((AbstractMessage)v).ToByteArray())) },
            { gpr::FieldType.Int32, (o, v) => o.WriteInt32((int)v) }, { gpr::FieldType.SInt32, (o, v) => o.WriteSInt32((int)v) }, { gpr::FieldType.SFixed32, (o, v) => o.WriteSFixed32((int)v) },
            { gpr::FieldType.UInt32, (o, v) => o.WriteUInt32((uint)v) }, { gpr::FieldType.Fixed32, (o, v) => o.WriteFixed32((uint)v) },
            { gpr::FieldType.Int64, (o, v) => o.WriteInt64((long)v) }, { gpr::FieldType.SInt64, (o, v) => o.WriteSInt64((long)v) }, { gpr::FieldType.SFixed64, (o, v) => o.WriteSFixed64((long)v) },
            { gpr::FieldType.UInt64, (o, v) => o.WriteUInt64((ulong)v) }, { gpr::FieldType.Fixed64, (o, v) => o.WriteFixed64((ulong)v) },
            { gpr::FieldType.Double, (o, v) => o.WriteDouble((double)v) }, { gpr::FieldType.Float, (o, v) => o.WriteFloat((float)v) },
        };

        internal static void Write(gp::CodedOutputStream output, gpr::FieldDescriptor field, object value)
        {
            if (field.FieldType == gpr::FieldType.Enum)
            {
                output.WriteEnum(field.EnumType.FindValueByName(value.ToString()).Number);
            }
            else
            {
                Writers[field.FieldType](output, value);
            }
        }

        internal static WireType WireTypeOf(gpr::FieldDescriptor field)
        {
            switch (field.FieldType)
            {
                case gpr::FieldType.String:
                case gpr::FieldType.Bytes:
                case gpr::FieldType.Message:
                    return WireType.LengthDelimited;
                case gpr::FieldType.Double:
                case gpr::FieldType.Fixed64:
                case gpr::FieldType.SFixed64:
                    return WireType.Fixed64;
                case gpr::FieldType.Float:
                case gpr::FieldType.Fixed32:
                case gpr::FieldType.SFixed32:
                    return WireType.Fixed32;
                default:
                    return WireType.Varint;
            }
        }
    }
}
