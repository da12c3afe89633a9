/*
 * Lists the eight Modbus read and write operations that a function test can perform.
 */
namespace Pritador.Fusion.Pipeline.Modbus;

public enum ModbusFunction
{
    ReadCoil,
    ReadDiscreteInput,
    ReadHoldingRegisters,
    ReadInputRegisters,
    WriteSingleCoil,
    WriteSingleHoldingRegister,
    WriteMultipleCoils,
    WriteMultipleHoldingRegisters,
}
