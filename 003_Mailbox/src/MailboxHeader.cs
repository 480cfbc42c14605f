/*
 * Models the text header that sits in front of a mailbox payload: five colon-separated fields for
 * format, version, signature, payload length and secure number. InitFromHeader parses such bytes
 * into the properties. AsByteArray writes them back into a fixed-size, zero-padded buffer, and
 * both directions use Encoding.Default. The format field is kept as its raw string and becomes a
 * MailboxType only through the lookup table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using utilities;

namespace Mailbox
{
    internal class MailboxHeader
    {
        private static readonly Dictionary<string, MailboxType> FormatString2Type = new Dictionary<string, MailboxType>()
        {
            {"json", MailboxType.Json},
            {"gpb", MailboxType.ProtoBuffer },
        };
        private string _formatString;

        const char FieldDelimitter = ':';

        public string  FormatString => _formatString;

        public MailboxType MailboxType
        {
            // Throws KeyNotFoundException when the stored format string is not one of the table's
            // keys, for example "xml".
            get { return FormatString2Type[_formatString]; }
            set
            {
                // A value with no entry in the table leaves the format string unchanged.
                foreach (var entry in FormatString2Type)
                {
                    if (value == entry.Value)
                    {
                        _formatString = entry.Key;
                        return;
                    }
                }
            }
        }
        public string  VersionInfo             { get;    set; }      // for backward compatibility
        public string  Signature               { get;    set; }      // for security
        public int     PayloadLength           { get;    set; }      // for parsing
        public int     SecureNo                { get;    set; }      // for parsing

        public bool InitFromHeader(byte[] buffer)
        {
            Utils.Log.Info($"MailboxHeader. {nameof(InitFromHeader)}(). buffer.Count():{buffer?.Count()}");
            // The limit is the same length AsByteArray pads to, so a buffer of that exact size is
            // accepted.
            if (buffer == null || buffer.Count() > Constants.MaxStringLengthMailboxHeader)
            {
                Utils.Log.Error($"MailboxHeader. {nameof(InitFromHeader)}(). Invalid buffer.Count():{buffer?.Count()}, "
                    + $"is longer than {Constants.MaxStringLengthMailboxHeader}");
                return false;
            }

            var retVal = true;

            // For "json:1.0:abc:120:7" the fields are format json, version 1.0, signature abc,
            // payload length 120 and secure number 7.
            var fields = Encoding.Default.GetString(buffer).Split(FieldDelimitter);

            // Fields beyond the fifth are ignored. Because ':' is the delimiter, a version or
            // signature that contains it shifts every later field.
            if (fields == null || fields.Count() < 5)
            {
                Utils.Log.Error($"Mailbox header split error");
                return false;
            }

            int dataValue;
            if (!int.TryParse(fields[3], out dataValue))
            {
                Utils.Log.Error($"MailboxHeader. {nameof(InitFromHeader)}(). int.TryParse failed, "
                    + $"length is illegal:{fields[3]}");
                return false;
            }
            // PayloadLength is set before SecureNo is parsed, so a bad secure number returns false
            // with PayloadLength already changed. The string fields are set only once both numbers
            // have parsed.
            PayloadLength = dataValue;


            int secureValue;
            if (!int.TryParse(fields[4], out secureValue))
            {
                Utils.Log.Error($"MailboxHeader. {nameof(InitFromHeader)}(). int.TryParse failed, "
                    + $"secureNo is illegal:{fields[4]}");
                return false;
            }
            SecureNo = secureValue;


            _formatString = fields[0];
            VersionInfo = fields[1];
            Signature = fields[2];
            Utils.Log.Info($"MailboxHeader. {nameof(InitFromHeader)}(). succeeded.");
            return retVal;
        }

        public byte[] AsByteArray()
        {
            Utils.Log.Info($"MailboxHeader. {nameof(AsByteArray)}().");
            var retVal = new byte[Constants.MaxStringLengthMailboxHeader];

            var s =  FormatString;
            s += FieldDelimitter;
            s += VersionInfo;
            s += FieldDelimitter;
            s += Signature;
            s += FieldDelimitter;
            s += PayloadLength.ToString();
            s += FieldDelimitter;
            s += SecureNo.ToString();
            var bytes = Encoding.Default.GetBytes(s);
            
            Array.Clear(retVal, 0, Constants.MaxStringLengthMailboxHeader);
            var length = bytes.Count();

            // A longer serialized header is cut at the limit, which can drop the end of the secure
            // number; a shorter one keeps its trailing zero bytes.
            var actualLength = (Constants.MaxStringLengthMailboxHeader > length) ? length : Constants.MaxStringLengthMailboxHeader;
            Array.Copy(bytes, retVal, actualLength); 

            return retVal;
        }
    }
}
