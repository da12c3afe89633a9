/*
 * Data types a PLC tag can have. Auto is zero, so it is the default.
 */
namespace Pritador.Fusion.Pipeline.IndustrialAutomation;

public enum PlcTagType
{
    Auto = 0,
    Bool,
    UInt8,
    Int8,
    UInt16,
    Int16,
    UInt32,
    Int32,
    UInt64,
    Int64,
    Float,
    Double,
    String,
    Struct
}
