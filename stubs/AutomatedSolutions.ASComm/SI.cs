// Part of the ASComm stand-in: the Siemens S7 driver. The in-memory S7 CPU at a route path has
// byte-addressed memory areas (M, I/E, Q/A and data blocks DBn, 64 KiB each, zeroed at first use);
// an item's address (MB0, MW2, M0.1, DB1.DBW0, DB1.DBX0.1, ...) picks the area and byte (and bit),
// its data type how many bytes make one element, big-endian as S7 stores them. An address that does
// not parse fails with ObjectDoesNotExist.
using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;

namespace AutomatedSolutions.ASCommStd.SI.S7
{
    /// <summary>
    /// Reads and writes items against the in-memory S7 CPU that is shared per route path, so
    /// devices opened on the same route path see each other's writes. Each call parses the address
    /// and checks that the elements, at the width of the item's type, end within the 64 KiB area.
    /// It then locates and copies every element under a lock on that memory. Bit items (type B)
    /// pack onward from the start bit: DB1.DBX0.6 with three elements uses bits 6 and 7 of byte 0
    /// and bit 0 of byte 1. A String element takes 256 bytes, which are a maximum-length byte of
    /// 254, a length byte, then ASCII text. An item with no S7 type is read and written as Byte,
    /// and the Model is kept but not used.
    /// </summary>
    public enum Model
    {
        S7_200,
        S7_300,
        S7_400,
        S7_1200,
        S7_1500
    }

    public enum DataType
    {
        B,
        Byte,
        Char,
        Word,
        Int,
        DoubleWord,
        DoubleInt,
        String,
        Real
    }

    public class Item : ASCommStd.Item
    {
        public DataType HWDataType { get; set; }
    }

    internal sealed class S7Memory
    {
        public const int AreaSize = 65536;
        private readonly Dictionary<string, byte[]> _areas = new();

        public byte[] Area(string name)
        {
            if (!_areas.TryGetValue(name, out var area))
                _areas[name] = area = new byte[AreaSize];
            return area;
        }
    }

    public class Device : ASCommStd.Device
    {
        private static readonly Regex Address = new(
            @"^(?:DB(?<db>\d+)\.DB[XBWD]?|(?<area>[MIQEA])[XBWD]?)(?<byte>\d+)(?:\.(?<bit>[0-7]))?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private const int StringSize = 256;
        private readonly S7Memory _memory;

        public Device(string routePath, Model model, int timeoutConnect, int timeoutTransaction)
            : base(routePath, timeoutConnect, timeoutTransaction)
        {
            Model = model;
            _memory = StandInDevices.Get<S7Memory>("S7", routePath);
        }

        public Model Model { get; }

        protected override void ReadItem(ASCommStd.Item item)
        {
            var type = (item as Item)?.HWDataType ?? DataType.Byte;
            var count = Math.Max(1, item.Elements);
            lock (_memory)
            {
                var (area, offset, bit) = Locate(item.HWTagName, type, count);
                item.Values = Enumerable.Range(0, count).Select(i => ReadElement(area, offset, bit, type, i)).ToArray();
            }
        }

        protected override void WriteItem(ASCommStd.Item item, object? value)
        {
            var type = (item as Item)?.HWDataType ?? DataType.Byte;
            var values = StandInDevices.Elements(value).Select(v => StandInDevices.Convert(v, ClrType(type))).ToArray();
            lock (_memory)
            {
                var (area, offset, bit) = Locate(item.HWTagName, type, values.Length);
                for (var i = 0; i < values.Length; i++)
                    WriteElement(area, offset, bit, type, i, values[i]);
                item.Values = values;
            }
        }

        private (byte[] Area, int Offset, int Bit) Locate(string address, DataType type, int count)
        {
            var match = Address.Match(address ?? string.Empty);
            if (!match.Success)
                throw new DeviceException(DeviceEventArgs.ErrorCodes.ObjectDoesNotExist, $"Address <{address}> does not exist");

            var name = match.Groups["db"].Success
                ? "DB" + int.Parse(match.Groups["db"].Value)
                : match.Groups["area"].Value.ToUpperInvariant() switch { "E" => "I", "A" => "Q", var a => a };
            var offset = int.Parse(match.Groups["byte"].Value);
            var bit = match.Groups["bit"].Success ? int.Parse(match.Groups["bit"].Value) : 0;
            var end = type == DataType.B ? offset + (bit + count + 7) / 8 : offset + count * Width(type);
            if (end > S7Memory.AreaSize)
                throw new DeviceException(DeviceEventArgs.ErrorCodes.ObjectDoesNotExist, $"Address <{address}> is out of range");

            return (_memory.Area(name), offset, bit);
        }

        private static int Width(DataType type) => type switch
        {
            DataType.B or DataType.Byte or DataType.Char => 1,
            DataType.Word or DataType.Int => 2,
            DataType.String => StringSize,
            _ => 4
        };

        private static Type ClrType(DataType type) => type switch
        {
            DataType.B => typeof(bool),
            DataType.Byte => typeof(byte),
            DataType.Char => typeof(sbyte),
            DataType.Word => typeof(ushort),
            DataType.Int => typeof(short),
            DataType.DoubleWord => typeof(uint),
            DataType.DoubleInt => typeof(int),
            DataType.String => typeof(string),
            _ => typeof(float)
        };

        private static object ReadElement(byte[] area, int offset, int bit, DataType type, int index)
        {
            if (type == DataType.B)
                return (area[offset + (bit + index) / 8] & (1 << ((bit + index) % 8))) != 0;

            var span = area.AsSpan(offset + index * Width(type));
            return type switch
            {
                DataType.Byte => span[0],
                DataType.Char => (sbyte)span[0],
                DataType.Word => BinaryPrimitives.ReadUInt16BigEndian(span),
                DataType.Int => BinaryPrimitives.ReadInt16BigEndian(span),
                DataType.DoubleWord => BinaryPrimitives.ReadUInt32BigEndian(span),
                DataType.DoubleInt => BinaryPrimitives.ReadInt32BigEndian(span),
                DataType.String => Encoding.ASCII.GetString(span.Slice(2, Math.Min(span[1], (byte)(StringSize - 2)))),
                _ => BinaryPrimitives.ReadSingleBigEndian(span)
            };
        }

        private static void WriteElement(byte[] area, int offset, int bit, DataType type, int index, object value)
        {
            if (type == DataType.B)
            {
                var mask = (byte)(1 << ((bit + index) % 8));
                ref var b = ref area[offset + (bit + index) / 8];
                b = (bool)value ? (byte)(b | mask) : (byte)(b & ~mask);
                return;
            }

            var span = area.AsSpan(offset + index * Width(type));
            switch (type)
            {
                case DataType.Byte: span[0] = (byte)value; break;
                case DataType.Char: span[0] = (byte)(sbyte)value; break;
                case DataType.Word: BinaryPrimitives.WriteUInt16BigEndian(span, (ushort)value); break;
                case DataType.Int: BinaryPrimitives.WriteInt16BigEndian(span, (short)value); break;
                case DataType.DoubleWord: BinaryPrimitives.WriteUInt32BigEndian(span, (uint)value); break;
                case DataType.DoubleInt: BinaryPrimitives.WriteInt32BigEndian(span, (int)value); break;
                case DataType.Real: BinaryPrimitives.WriteSingleBigEndian(span, (float)value); break;
                case DataType.String:
                    var text = Encoding.ASCII.GetBytes((string)value);
                    if (text.Length > StringSize - 2)
                        throw StandInDevices.Bad($"String of {text.Length} characters is longer than {StringSize - 2}");
                    span[0] = StringSize - 2;
                    span[1] = (byte)text.Length;
                    text.CopyTo(span[2..]);
                    break;
            }
        }
    }
}

namespace AutomatedSolutions.ASCommStd.SI.S7.Net
{
    public class Channel : ASCommStd.Channel
    {
    }
}
