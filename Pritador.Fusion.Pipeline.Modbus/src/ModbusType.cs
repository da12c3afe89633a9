/*
 * Lists Modbus data object kinds, from coils and registers to file records.
 */
namespace Pritador.Fusion.Pipeline.Modbus;

public enum ModbusType
{
    Coil,
    DiscreteInput,
    HoldingRegister,
    InputRegister,
    ExceptionStatus,
    CommEventCounter,
    CommEventLog,
    SlaveId,
    FifoQueue,
    FileRecord
}
