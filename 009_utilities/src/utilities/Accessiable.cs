/*
 * Access bits; ReadWritable equals Readable | Writeable, and Unknown has no bits set.
 */
namespace utilities
{
    public enum Accessiable : ushort
    {
        Unknown = 0x0,
        Readable = 0x01,
        Writeable = 0x02,
        ReadWritable = 0x03
    }
}
