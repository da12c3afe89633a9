/*
 * Error categories for PLC operations, with explicit values. Zero, the default, is Unknown.
 */
namespace Pritador.Fusion.Pipeline.IndustrialAutomation;

public enum PlcErrorCode
{
    Unknown = 0,
    InvalidConfiguration = 1,
    InvalidRoute = 2,
    NetworkUnreachable = 3,
    Timeout = 4,
    ReadError = 5,
    WriteError = 6,
    UnsupportedData = 7,
    ChannelError = 8
}
