// Stand-in for ByteString of the old protobuf runtime Google.ProtocolBuffers (not served by any registry):
// an immutable run of bytes.
namespace Google.ProtocolBuffers
{
    public sealed class ByteString
    {
        private readonly byte[] bytes;

        private ByteString(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public static readonly ByteString Empty = new ByteString(new byte[0]);

        public static ByteString CopyFrom(byte[] bytes)
        {
            return new ByteString((byte[])bytes.Clone());
        }

        public int Length
        {
            get { return bytes.Length; }
        }

        public byte[] ToByteArray()
        {
            return (byte[])bytes.Clone();
        }
    }
}
