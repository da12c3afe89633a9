/*
 * Maps an Arrow type id to a boxed zero-like default of the matching CLR type, such as false, 0,
 * an empty string or an empty byte array. Temporal types get their raw integer storage: Date32 and
 * Time32 yield an int 0, while Date64, Timestamp and Time64 yield a long 0. Any other id, for
 * example Decimal128, throws ArgumentException.
 */
using Apache.Arrow.Types;

namespace Pritador.Fusion.Pipeline.Database.Extensions;

public static class ArrowTypeIdExtensions
{
    public static object ToDefaultValue(this ArrowTypeId typeId)
    {
        return typeId switch
        {
            ArrowTypeId.Boolean => false,
            ArrowTypeId.UInt8 => (byte)0,
            ArrowTypeId.Int8 => (sbyte)0,
            ArrowTypeId.UInt16 => (ushort)0,
            ArrowTypeId.Int16 => (short)0,
            ArrowTypeId.UInt32 => 0u,
            ArrowTypeId.Int32 => 0,
            ArrowTypeId.UInt64 => (ulong)0,
            ArrowTypeId.Int64 => 0L,
            ArrowTypeId.Float => 0f,
            ArrowTypeId.Double => 0d,
            ArrowTypeId.String => string.Empty,
            ArrowTypeId.Date32 => 0,
            ArrowTypeId.Date64 => 0L,
            ArrowTypeId.Timestamp => 0L,
            ArrowTypeId.Time32 => 0,
            ArrowTypeId.Time64 => 0L,
            ArrowTypeId.Binary => Array.Empty<byte>(),

            _ => throw new ArgumentException("Unsupported data type", nameof(typeId))
        };
    }
}
