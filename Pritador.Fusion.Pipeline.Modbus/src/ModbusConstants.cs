/*
 * Holds the resource name string that identifies Modbus resources.
 */
namespace Pritador.Fusion.Pipeline.Modbus;

public static class ModbusConstants
{
    public const string ModbusResource = "iiot/modbus";
}
