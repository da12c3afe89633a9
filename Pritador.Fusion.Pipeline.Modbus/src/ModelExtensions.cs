/*
 * Converts between the types used to plan and encode Modbus transfers: Arrow type ids become byte
 * sizes and the ASComm client's DataType. It also classifies functions as read or write and as
 * single or multiple. GenerateItems relies on ToSize and IsMultipleRegisterFunction to space item
 * addresses, and the function test uses IsReadFunction to choose its branch.
 */
using AutomatedSolutions.ASCommStd.MB.Client;
using Apache.Arrow.Types;

namespace Pritador.Fusion.Pipeline.Modbus;

internal static class ModelExtensions
{
    /// <summary>
    /// Returns the size in bytes. Boolean counts as 2, so it takes one 16-bit register like Int16.
    /// String throws because its size comes from a character count, which callers work out
    /// themselves.
    /// </summary>
    public static uint ToSize(this ArrowTypeId item)
    {
        switch (item)
        {
            case ArrowTypeId.Boolean:
            case ArrowTypeId.UInt16:
            case ArrowTypeId.Int16:
            {
                return 2;
            }

            case ArrowTypeId.UInt32:
            case ArrowTypeId.Int32:
            case ArrowTypeId.Float:
            {
                return 4;
            }

            // special case since its variable length
            case ArrowTypeId.String:
            {
                throw new ArgumentException("cannot calculate size on variable length type");
            }
            default:
                throw new ArgumentException($"Received unexpected modbus data type '{item}'");
        }
    }

    /// <summary>
    /// Boolean and Int16 both map to INT, and types not listed throw.
    /// </summary>
    public static DataType ToAscomm(this ArrowTypeId item)
    {
        switch (item)
        {
            case ArrowTypeId.Boolean:
            case ArrowTypeId.Int16:
            {
                return DataType.INT;
            }
            case ArrowTypeId.UInt16:
            {
                return DataType.SHORT;
            }
            case ArrowTypeId.Int32:
            {
                return DataType.MB_LONG;
            }
            case ArrowTypeId.UInt32:
            {
                return DataType.DWORD;
            }
            case ArrowTypeId.Float:
            {
                return DataType.REAL;
            }

            // special case since its variable length
            case ArrowTypeId.String:
            {
                return DataType.STRING;
            }
            default:
                throw new ArgumentException($"Received unexpected modbus data type '{item}'");
        }
    }

    /// <summary>
    /// True for functions that span several points, for which the function test builds
    /// request.Length items; single-point functions get one item.
    /// </summary>
    public static bool IsMultipleRegisterFunction(this ModbusFunction item)
    {
        return item switch
        {
            ModbusFunction.ReadHoldingRegisters or ModbusFunction.ReadInputRegisters
                or ModbusFunction.WriteMultipleCoils or ModbusFunction.WriteMultipleHoldingRegisters
                => true,
            ModbusFunction.ReadCoil or ModbusFunction.ReadDiscreteInput
                or ModbusFunction.WriteSingleCoil or ModbusFunction.WriteSingleHoldingRegister
                => false,
            _ => throw new AggregateException($"Received unexpected modbusFunction '{item}'")
        };
    }
    /// <summary>
    /// Splits the eight functions into reads and writes; any other value throws.
    /// </summary>
    public static bool IsReadFunction(this ModbusFunction item)
    {
        return item switch
        {
            ModbusFunction.ReadHoldingRegisters or ModbusFunction.ReadInputRegisters
                or ModbusFunction.ReadCoil or ModbusFunction.ReadDiscreteInput
                => true,
            ModbusFunction.WriteMultipleCoils or ModbusFunction.WriteMultipleHoldingRegisters
                or ModbusFunction.WriteSingleCoil or ModbusFunction.WriteSingleHoldingRegister
                => false,
            _ => throw new AggregateException($"Received unexpected modbusFunction '{item}'")
        };
    }
}
