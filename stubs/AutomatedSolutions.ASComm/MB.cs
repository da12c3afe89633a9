// Part of the ASComm stand-in: the Modbus TCP master driver. The in-memory slave at a route path
// ("host:port,unit") has the four Modbus tables of 65536 entries each (coils, discrete inputs,
// input registers, holding registers), zeroed at first use. An item's HWTagName is its offset in
// the table of its HWTagType (minus 1 with one-based addressing); its data type sets how many
// registers one element takes (1 for INT/SHORT, 2 for MB_LONG/DWORD/REAL, high word first unless
// word-swapped, StringLength/2 rounded up for STRING, two ASCII characters per register). An
// offset outside the table, or a write to an input table, fails with IllegalDataAddress.
using System.Text;

namespace AutomatedSolutions.ASCommStd.MB.Client
{
    public enum WriteCoilFunction
    {
        WriteSingleCoil,
        WriteMultipleCoils
    }

    public enum WriteRegisterFunction
    {
        WriteSingleRegister,
        WriteMultipleRegisters
    }

    public enum AddressType
    {
        ZeroBased,
        OneBased
    }

    public enum TagType
    {
        Coil,
        Input,
        InputRegister,
        HoldingRegister
    }

    public enum DataType
    {
        INT,
        SHORT,
        MB_LONG,
        DWORD,
        REAL,
        STRING
    }

    public class Item : ASCommStd.Item
    {
        public TagType HWTagType { get; set; }
        public DataType HWDataType { get; set; }
        public int StringLength { get; set; }
    }

    internal sealed class ModbusMemory
    {
        public const int Size = 65536;
        public readonly bool[] Coils = new bool[Size];
        public readonly bool[] Inputs = new bool[Size];
        public readonly ushort[] InputRegisters = new ushort[Size];
        public readonly ushort[] HoldingRegisters = new ushort[Size];
    }

    public class Device : ASCommStd.Device
    {
        private readonly ModbusMemory _memory;

        public Device(string routePath, int timeoutConnect, int timeoutTransaction)
            : base(routePath, timeoutConnect, timeoutTransaction)
        {
            _memory = StandInDevices.Get<ModbusMemory>("MB", routePath);
        }

        /// <summary>
        /// This stub never reads these two settings, so every write is stored the same way. The
        /// real driver uses them to choose between the Modbus single-write and multiple-write
        /// functions.
        /// </summary>
        public WriteCoilFunction WriteCoilFunction { get; set; }
        public WriteRegisterFunction WriteRegisterFunction { get; set; }
        public bool WordSwapFloat { get; set; }
        public bool WordSwapLong { get; set; }
        public AddressType AddressType { get; set; }

        protected override void ReadItem(ASCommStd.Item item)
        {
            var mb = (Item)item;
            var count = Math.Max(1, item.Elements);
            lock (_memory)
            {
                if (mb.HWTagType is TagType.Coil or TagType.Input)
                {
                    var bits = mb.HWTagType == TagType.Coil ? _memory.Coils : _memory.Inputs;
                    var start = Offset(mb, count);
                    item.Values = Enumerable.Range(start, count).Select(i => (object)bits[i]).ToArray();
                    return;
                }

                var table = mb.HWTagType == TagType.HoldingRegister ? _memory.HoldingRegisters : _memory.InputRegisters;
                var size = Registers(mb);
                var first = Offset(mb, count * size);
                item.Values = Enumerable.Range(0, count).Select(i => Decode(mb, table.AsSpan(first + i * size, size))).ToArray();
            }
        }

        protected override void WriteItem(ASCommStd.Item item, object? value)
        {
            var mb = (Item)item;
            if (mb.HWTagType is TagType.Input or TagType.InputRegister)
                throw new DeviceException(DeviceEventArgs.ErrorCodes.IllegalDataAddress, $"Table {mb.HWTagType} is read-only");

            var elements = StandInDevices.Elements(value);
            lock (_memory)
            {
                if (mb.HWTagType == TagType.Coil)
                {
                    var values = elements.Select(v => (bool)StandInDevices.Convert(v, typeof(bool))).ToArray();
                    values.CopyTo(_memory.Coils, Offset(mb, values.Length));
                    item.Values = values.Cast<object>().ToArray();
                    return;
                }

                var size = Registers(mb);
                var first = Offset(mb, elements.Length * size);
                var registers = new ushort[elements.Length * size];
                var written = new object[elements.Length];
                for (var i = 0; i < elements.Length; i++)
                    written[i] = Encode(mb, elements[i], registers.AsSpan(i * size, size));
                registers.CopyTo(_memory.HoldingRegisters, first);
                item.Values = written;
            }
        }

        private int Offset(Item item, int length)
        {
            if (!int.TryParse(item.HWTagName, out var offset))
                throw new DeviceException(DeviceEventArgs.ErrorCodes.IllegalDataAddress, $"Illegal data address <{item.HWTagName}>");
            if (AddressType == AddressType.OneBased)
                offset--;
            if (offset < 0 || offset + length > ModbusMemory.Size)
                throw new DeviceException(DeviceEventArgs.ErrorCodes.IllegalDataAddress, $"Illegal data address <{item.HWTagName}>");
            return offset;
        }

        private static int Registers(Item item) => item.HWDataType switch
        {
            DataType.INT or DataType.SHORT => 1,
            DataType.STRING => Math.Max(1, (item.StringLength + 1) / 2),
            _ => 2
        };

        private bool Swapped(Item item) => item.HWDataType == DataType.REAL ? WordSwapFloat : WordSwapLong;

        private object Decode(Item item, ReadOnlySpan<ushort> r)
        {
            if (item.HWDataType == DataType.STRING)
            {
                var bytes = new byte[r.Length * 2];
                for (var i = 0; i < r.Length; i++)
                    (bytes[2 * i], bytes[2 * i + 1]) = ((byte)(r[i] >> 8), (byte)r[i]);
                return Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, Math.Max(item.StringLength, 0)));
            }

            if (item.HWDataType is DataType.INT or DataType.SHORT)
                return item.HWDataType == DataType.INT ? (short)r[0] : r[0];

            var bits = Swapped(item) ? (uint)(r[1] << 16 | r[0]) : (uint)(r[0] << 16 | r[1]);
            return item.HWDataType switch
            {
                DataType.MB_LONG => (int)bits,
                DataType.DWORD => bits,
                _ => BitConverter.UInt32BitsToSingle(bits)
            };
        }

        private object Encode(Item item, object? value, Span<ushort> r)
        {
            switch (item.HWDataType)
            {
                case DataType.STRING:
                    var text = Convert.ToString(value) ?? string.Empty;
                    var bytes = new byte[r.Length * 2];
                    Encoding.ASCII.GetBytes(text, 0, Math.Min(text.Length, item.StringLength), bytes, 0);
                    for (var i = 0; i < r.Length; i++)
                        r[i] = (ushort)(bytes[2 * i] << 8 | bytes[2 * i + 1]);
                    return text;
                case DataType.INT:
                    var s = (short)StandInDevices.Convert(value, typeof(short));
                    r[0] = (ushort)s;
                    return s;
                case DataType.SHORT:
                    var u = (ushort)StandInDevices.Convert(value, typeof(ushort));
                    r[0] = u;
                    return u;
            }

            object converted = item.HWDataType switch
            {
                DataType.MB_LONG => StandInDevices.Convert(value, typeof(int)),
                DataType.DWORD => StandInDevices.Convert(value, typeof(uint)),
                _ => StandInDevices.Convert(value, typeof(float))
            };
            var bits = converted switch
            {
                int i => (uint)i,
                uint w => w,
                _ => BitConverter.SingleToUInt32Bits((float)converted)
            };
            (r[0], r[1]) = Swapped(item) ? ((ushort)bits, (ushort)(bits >> 16)) : ((ushort)(bits >> 16), (ushort)bits);
            return converted;
        }
    }
}

namespace AutomatedSolutions.ASCommStd.MB.Client.Net
{
    public class Channel : ASCommStd.Channel
    {
    }
}
