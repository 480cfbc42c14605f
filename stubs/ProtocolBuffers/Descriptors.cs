// Stand-in for the descriptor types of the old protobuf runtime Google.ProtocolBuffers (not served by any
// registry). The embedded schema bytes are parsed by the served Google.Protobuf, as the old runtime did itself.
using System;
using System.Collections.Generic;
using System.Linq;
using gp = global::Google.Protobuf;
using gpr = global::Google.Protobuf.Reflection;

namespace Google.ProtocolBuffers
{
    /// <summary>Registry of extensions handed back by a generated file's assigner; options stay unknown fields here.</summary>
    public sealed class ExtensionRegistry
    {
        private ExtensionRegistry()
        {
        }

        public static ExtensionRegistry CreateInstance()
        {
            return new ExtensionRegistry();
        }
    }
}

namespace Google.ProtocolBuffers.Descriptors
{
    /// <summary>A parsed .proto file.</summary>
    public sealed class FileDescriptor
    {
        public delegate ExtensionRegistry InternalDescriptorAssigner(FileDescriptor descriptor);

        internal readonly gpr::FileDescriptor Proto;

        internal FileDescriptor(gpr::FileDescriptor proto)
        {
            Proto = proto;
            MessageTypes = proto.MessageTypes.Select(m => new MessageDescriptor(m)).ToList().AsReadOnly();
        }

        public IList<MessageDescriptor> MessageTypes { get; private set; }

        /// <summary>
        /// Builds the file from its serialized FileDescriptorProto, linked against its dependencies, and hands it
        /// to the generated code's assigner.
        /// </summary>
        public static FileDescriptor InternalBuildGeneratedFileFrom(byte[] descriptorData, FileDescriptor[] dependencies, InternalDescriptorAssigner descriptorAssigner)
        {
            List<gp::ByteString> files = dependencies.Select(d => d.Proto.SerializedData).ToList();
            files.Add(gp::ByteString.CopyFrom(descriptorData));
            FileDescriptor root = new FileDescriptor(gpr::FileDescriptor.BuildFromByteStrings(files).Last());
            descriptorAssigner(root);
            return root;
        }
    }

    /// <summary>A message type of a parsed file.</summary>
    public sealed class MessageDescriptor
    {
        internal readonly gpr::MessageDescriptor Proto;

        internal MessageDescriptor(gpr::MessageDescriptor proto)
        {
            Proto = proto;
        }
    }
}

namespace Google.ProtocolBuffers.DescriptorProtos
{
    /// <summary>
    /// The C# options file that generated schemas import. Its extensions only steer code generation, so it is
    /// built as an empty file of the same name and package.
    /// </summary>
    public static class CSharpOptions
    {
        private static readonly Descriptors.FileDescriptor descriptor = new Descriptors.FileDescriptor(
            gpr::FileDescriptor.BuildFromByteStrings(new[] { gp::MessageExtensions.ToByteString(
                new gpr::FileDescriptorProto { Name = "google/protobuf/csharp_options.proto", Package = "google.protobuf" }) }).Single());

        public static Descriptors.FileDescriptor Descriptor
        {
            get { return descriptor; }
        }

        public static void RegisterAllExtensions(ExtensionRegistry registry)
        {
        }
    }
}

namespace Google.ProtocolBuffers.Collections
{
    /// <summary>List helpers of the old runtime.</summary>
    public static class Lists
    {
        public static IList<T> AsReadOnly<T>(IList<T> list)
        {
            return new System.Collections.ObjectModel.ReadOnlyCollection<T>(list);
        }
    }
}
