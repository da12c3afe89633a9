/*
 * Creates an empty Arrow array builder matching a given Arrow data type, or matching the type of
 * an existing array. This lets a caller build a new column shaped like a source column.
 */
using Apache.Arrow;
using Apache.Arrow.Types;
using System;

namespace Pritador.Arrow.Algorithms
{
    public static class BuilderExtension
    {
        /// <summary>
        /// Uses only the array's data type; no values are copied into the new builder.
        /// </summary>
        public static IArrowArrayBuilder BuilderOf(this IArrowArray array) => array.Data.DataType.BuilderOf();
        /// <summary>
        /// Timestamp and binary builders receive the type instance, so details such as timestamp
        /// unit carry over. Unlisted types, including decimal and time types, throw
        /// NotImplementedException.
        /// </summary>
        public static IArrowArrayBuilder BuilderOf(this IArrowType type) => type switch
        {
            BooleanType => new BooleanArray.Builder(),
            Int64Type => new Int64Array.Builder(),
            Int32Type => new Int32Array.Builder(),
            Int16Type => new Int16Array.Builder(),
            Int8Type => new Int8Array.Builder(),
            UInt64Type => new UInt64Array.Builder(),
            UInt32Type => new UInt32Array.Builder(),
            UInt16Type => new UInt16Array.Builder(),
            UInt8Type => new UInt8Array.Builder(),
            FloatType => new FloatArray.Builder(),
            DoubleType => new DoubleArray.Builder(),
            Date32Type => new Date32Array.Builder(),
            Date64Type => new Date64Array.Builder(),
            StringType => new StringArray.Builder(),
            TimestampType timestampType => new TimestampArray.Builder(timestampType),
            BinaryType binaryType => new BinaryArray.Builder(binaryType),
            _ => throw new NotImplementedException()
        };
    }
}
