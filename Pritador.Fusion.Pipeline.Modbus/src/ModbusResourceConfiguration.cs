/*
 * Settings read from a Modbus resource: the connection endpoint and timeouts, addressing and
 * word-swap options, and the tag and group definitions that operators select from.
 */
namespace Pritador.Fusion.Pipeline.Modbus
{
    public class ModbusResourceConfiguration
    {
        public ModbusConnectionOptions Connection { get; set; } = null!;
        public ModbusOptions Options { get; set; } = null!;
        public ModbusItem[] Tags { get; set; } = Array.Empty<ModbusItem>();
        /// <summary>
        /// Groups refer to entries in Tags by Id. Both arrays default to empty rather than null.
        /// </summary>
        public ModbusItemGroup[] Groups { get; set; } = Array.Empty<ModbusItemGroup>();
    }

    public class ModbusOptions
    {
        public AddressingMode AddressingMode { get; set; }
        public bool IsZeroBased { get; set; }
        public int RegisterWriteFunction { get; set; }
        public int CoilWriteFunction { get; set; }
        public bool WordSwapFloat { get; set; }
        public bool WordSwapInt { get; set; }
    }

    public class ModbusConnectionOptions
    {
        public string RoutePath { get; set; } = null!;
        public int Port { get; set; }
        public int UnitId { get; set; }
        public int TimeoutConnectMilliseconds { get; set; }
        public int TimeoutTransactionMilliseconds { get; set; }
    }
}
