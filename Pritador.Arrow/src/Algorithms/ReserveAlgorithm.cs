/*
 * Adds a Reserve extension to IArrowArrayBuilder so a caller holding only the untyped builder
 * interface can pre-size it. The method matches the builder's concrete type against a fixed set of
 * Arrow builders (signed and unsigned integers, floats, strings, binary, booleans, decimals,
 * dates, times and timestamps). It then forwards the length to that builder's own Reserve. Any
 * builder outside that set throws NotSupportedException instead of being skipped without notice.
 */
using Apache.Arrow;

namespace Pritador.Arrow.Algorithms;

/// <summary>
/// Provides methods to reserver a buffer for the Apache Arrow Builder.
/// </summary>
public static class ReserveAlgorithm
{
    /// <summary>
    /// Reserve a buffer for initialize the Apache Arrow Builder
    /// </summary>
    /// <param name="builder">Apache Arrow Builder</param>
    /// <param name="length">The number of buffer reserve for the Builder</param>
    public static void Reserve(this IArrowArrayBuilder builder, int length)
    {
        // Each case routes the call to one concrete builder type's Reserve. The listed types are
        // all distinct, so the order of the cases does not change which one matches.
        switch (builder)
        {
            case Int8Array.Builder sb:
                sb.Reserve(length);
                break;

            case Int16Array.Builder int16:
                int16.Reserve(length);
                break;

            case Int32Array.Builder int32:
                int32.Reserve(length);
                break;

            case Int64Array.Builder int64:
                int64.Reserve(length);
                break;

            case UInt8Array.Builder ubyte:
                ubyte.Reserve(length);
                break;

            case UInt16Array.Builder ushort16:
                ushort16.Reserve(length);
                break;

            case UInt32Array.Builder uint32:
                uint32.Reserve(length);
                break;

            case UInt64Array.Builder uint64:
                uint64.Reserve(length);
                break;

            case FloatArray.Builder float32:
                float32.Reserve(length);
                break;

            case DoubleArray.Builder float64:
                float64.Reserve(length);
                break;

            case StringArray.Builder sBuilder:
                sBuilder.Reserve(length);
                break;

            case BinaryArray.Builder bBuilder:
                bBuilder.Reserve(length);
                break;

            // The name bBuilder is reused from the binary case, which is allowed because each case
            // section scopes its own pattern variables.
            case BooleanArray.Builder bBuilder:
                bBuilder.Reserve(length);
                break;

            case Decimal128Array.Builder decBuilder:
                decBuilder.Reserve(length);
                break;

            case Decimal256Array.Builder decBuilder:
                decBuilder.Reserve(length);
                break;

            case Date32Array.Builder dBuilder:
                dBuilder.Reserve(length);
                break;

            case Date64Array.Builder dBuilder:
                dBuilder.Reserve(length);
                break;

            case Time32Array.Builder tBuilder:
                tBuilder.Reserve(length);
                break;

            case Time64Array.Builder tBuilder:
                tBuilder.Reserve(length);
                break;

            case TimestampArray.Builder tBuilder:
                tBuilder.Reserve(length);
                break;

            // Unlisted builder types fail here, so a caller never wrongly assumes capacity was
            // reserved. A null builder also lands here, because no type pattern matches null.
            default:
                throw new NotSupportedException();
        }
    }
}
