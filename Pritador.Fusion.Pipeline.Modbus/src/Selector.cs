/*
 * Two outcome labels: Success and ReadError.
 */
namespace Pritador.Fusion.Pipeline.Modbus;

public enum Selector
{
    Success,
    ReadError
}
