// Stand-in for the outside offline registry hive parser (namespace Registry), written from its only caller,
// 009 Registry_Utilities.cs. It reads a Windows registry hive file ("regf" format: base block, hive bins,
// nk/vk cells, li/lf/lh/ri sub-key lists, value data inline, in a cell or in "db" big-data segments) into
// memory. Only the members that caller uses are public.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Registry.Abstractions;

namespace Registry
{
    public class RegistryHive
    {
        private const int HiveBinsStart = 0x1000;
        private const int BigDataSegmentSize = 16344;
        private readonly string _path;
        private byte[] _data;
        private RegistryKey _root;

        public RegistryHive(string path)
        {
            _path = path;
        }

        /// <summary>Reads the whole hive into memory; false when the file is missing or not a valid hive.</summary>
        public bool ParseHive()
        {
            try
            {
                _data = File.ReadAllBytes(_path);
                if (_data.Length < HiveBinsStart + 0x20 || Encoding.ASCII.GetString(_data, 0, 4) != "regf"
                    || Encoding.ASCII.GetString(_data, HiveBinsStart, 4) != "hbin")
                {
                    return false;
                }
                _root = ReadKey(BitConverter.ToInt32(_data, 0x24), 0);
                return true;
            }
            catch (Exception)
            {
                _root = null;
                return false;
            }
            finally
            {
                _data = null;
            }
        }

        /// <summary>The key at keyPath (backslash separated, relative to the root key, case-insensitive); null if missing.</summary>
        public RegistryKey FindKey(string keyPath)
        {
            RegistryKey key = _root;
            foreach (string part in (keyPath ?? string.Empty).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (key == null)
                {
                    break;
                }
                key = key.SubKeys.FirstOrDefault(k => string.Equals(k.KeyName, part, StringComparison.OrdinalIgnoreCase));
            }
            return key;
        }

        /// <summary>The sub-keys of the key at keyPath; null if the key is missing.</summary>
        public List<RegistryKey> FindKeySubset(string keyPath)
        {
            RegistryKey key = FindKey(keyPath);
            return key == null ? null : new List<RegistryKey>(key.SubKeys);
        }

        // Cell offsets count from the first hive bin; a cell starts with its (negative when in use) size.
        private int Cell(int offset)
        {
            return HiveBinsStart + offset + 4;
        }

        private string Signature(int cell)
        {
            return Encoding.ASCII.GetString(_data, cell, 2);
        }

        private string Name(int start, int length, bool ascii)
        {
            return ascii ? Encoding.GetEncoding(28591).GetString(_data, start, length) : Encoding.Unicode.GetString(_data, start, length);
        }

        private RegistryKey ReadKey(int offset, int depth)
        {
            int nk = Cell(offset);
            if (Signature(nk) != "nk" || depth > 512)
            {
                throw new InvalidDataException("not a key cell at " + offset);
            }
            var key = new RegistryKey
            {
                KeyName = Name(nk + 0x4C, BitConverter.ToUInt16(_data, nk + 0x48), (BitConverter.ToUInt16(_data, nk + 2) & 0x20) != 0)
            };
            if (BitConverter.ToUInt32(_data, nk + 0x14) > 0)
            {
                foreach (int sub in SubKeyOffsets(BitConverter.ToInt32(_data, nk + 0x1C)))
                {
                    key.SubKeys.Add(ReadKey(sub, depth + 1));
                }
            }
            int valueCount = BitConverter.ToInt32(_data, nk + 0x24);
            int valueList = Cell(BitConverter.ToInt32(_data, nk + 0x28));
            for (int i = 0; i < valueCount; i++)
            {
                key.Values.Add(ReadValue(BitConverter.ToInt32(_data, valueList + 4 * i)));
            }
            return key;
        }

        private IEnumerable<int> SubKeyOffsets(int listOffset)
        {
            int list = Cell(listOffset);
            string sig = Signature(list);
            int count = BitConverter.ToUInt16(_data, list + 2);
            for (int i = 0; i < count; i++)
            {
                switch (sig)
                {
                    case "li":
                        yield return BitConverter.ToInt32(_data, list + 4 + 4 * i);
                        break;
                    case "lf":
                    case "lh":
                        yield return BitConverter.ToInt32(_data, list + 4 + 8 * i);
                        break;
                    case "ri":
                        foreach (int sub in SubKeyOffsets(BitConverter.ToInt32(_data, list + 4 + 4 * i)))
                        {
                            yield return sub;
                        }
                        break;
                    default:
                        throw new InvalidDataException("unknown sub-key list " + sig);
                }
            }
        }

        private KeyValue ReadValue(int offset)
        {
            int vk = Cell(offset);
            if (Signature(vk) != "vk")
            {
                throw new InvalidDataException("not a value cell at " + offset);
            }
            uint size = BitConverter.ToUInt32(_data, vk + 4);
            byte[] raw;
            if ((size & 0x80000000) != 0)
            {
                // Up to four bytes are kept in the data offset field itself.
                raw = new byte[Math.Min(size & 0x7FFFFFFF, 4)];
                Array.Copy(_data, vk + 8, raw, 0, raw.Length);
            }
            else
            {
                raw = ReadData(BitConverter.ToInt32(_data, vk + 8), (int)size);
            }
            return new KeyValue
            {
                ValueName = Name(vk + 0x14, BitConverter.ToUInt16(_data, vk + 2), (BitConverter.ToUInt16(_data, vk + 0x10) & 1) != 0),
                ValueData = Convert(BitConverter.ToUInt32(_data, vk + 0x0C), raw)
            };
        }

        private byte[] ReadData(int offset, int size)
        {
            int cell = Cell(offset);
            var raw = new byte[size];
            if (size > BigDataSegmentSize && Signature(cell) == "db")
            {
                // Big data: a list of segments, each holding up to 16344 bytes.
                int segments = Cell(BitConverter.ToInt32(_data, cell + 4));
                for (int i = 0, done = 0; done < size; i++, done += BigDataSegmentSize)
                {
                    Array.Copy(_data, Cell(BitConverter.ToInt32(_data, segments + 4 * i)), raw, done, Math.Min(BigDataSegmentSize, size - done));
                }
            }
            else
            {
                Array.Copy(_data, cell, raw, 0, size);
            }
            return raw;
        }

        private static object Convert(uint type, byte[] raw)
        {
            switch (type)
            {
                case 1: // REG_SZ
                case 2: // REG_EXPAND_SZ
                case 6: // REG_LINK
                    return Encoding.Unicode.GetString(raw).TrimEnd('\0');
                case 4: // REG_DWORD
                    return raw.Length >= 4 ? BitConverter.ToUInt32(raw, 0) : (object)raw;
                case 5: // REG_DWORD_BIG_ENDIAN
                    return raw.Length >= 4 ? (uint)(raw[0] << 24 | raw[1] << 16 | raw[2] << 8 | raw[3]) : (object)raw;
                case 7: // REG_MULTI_SZ
                    string all = Encoding.Unicode.GetString(raw).TrimEnd('\0');
                    return all.Length == 0 ? new string[0] : all.Split('\0');
                case 11: // REG_QWORD
                    return raw.Length >= 8 ? BitConverter.ToUInt64(raw, 0) : (object)raw;
                default: // REG_NONE, REG_BINARY and the resource lists
                    return raw;
            }
        }
    }
}

namespace Registry.Abstractions
{
    public class RegistryKey
    {
        /// <summary>
        /// KeyName and SubKeys are internal here, while the library's RegistryKey exposes both
        /// publicly.
        /// </summary>
        internal string KeyName;
        internal readonly List<RegistryKey> SubKeys = new List<RegistryKey>();
        public List<KeyValue> Values = new List<KeyValue>();
    }

    public class KeyValue
    {
        public string ValueName;
        /// <summary>
        /// Holds a uint, ulong, string, string array or raw bytes, chosen by value type, whereas
        /// the library's ValueData is a string and its raw bytes are kept apart in ValueDataRaw.
        /// </summary>
        public object ValueData;
    }
}
