/*
 * Parses the start of a UEFI load option from the first lenght bytes of buffer: a UInt32 attribute
 * word, a UInt16 file path list length, then a null-terminated UTF-16 description. Nothing after
 * the description is read, and Id is left for the caller to set.
 */
using System;
using System.IO;
using System.Text;

namespace utilities
{
    /// <summary>
    /// 
    /// </summary>
    public class EFIBootEntry
    {

        public UInt32 Attributes;
        public UInt16 FilePathListLength;
        public string Description;
        public UInt16 Id;

        /// <summary>
        /// 
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="lenght"></param>
        /// <returns></returns>
        public static EFIBootEntry ParseBuffer(byte[] buffer, int lenght)
        {
            EFIBootEntry entry = new EFIBootEntry();
            using (BinaryReader br = new BinaryReader(new MemoryStream(buffer, 0, lenght)))
            {
                entry.Attributes = br.ReadUInt32();
                entry.FilePathListLength = br.ReadUInt16();
                StringBuilder sb = new StringBuilder();
                while (true)
                {
                    // Reads UTF-16 code units until a zero. If there is no zero before the length
                    // limit, ReadUInt16 throws EndOfStreamException.
                    UInt16 char_c = br.ReadUInt16();
                    if (char_c == 0)
                        break;
                    sb.Append(Convert.ToChar(char_c));
                }
                entry.Description = sb.ToString();
            }
            return entry;
        }
    }
}
