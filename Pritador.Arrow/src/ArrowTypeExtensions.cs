using Apache.Arrow;
using Apache.Arrow.Types;

namespace Pritador.Arrow;

/// <summary>
/// This class contains extensions for working with the Arrow <see cref="IArrowType"/>
/// interface. Supporting many scenarios around converting between CLR types and
/// runtime Arrow types.
/// </summary>
public static class ArrowTypeExtensions
{
    /// <summary>
    /// Converts an <see cref="IArrowType"/> to the appropriate
    /// <see cref="IArrowArrayBuilder"/> instance. Note that only simple types are
    /// supported, complex types such as <see cref="ListArray"/>, <see cref="StructArray"/>
    /// and <see cref="UnionArray"/> are not supported.
    /// </summary>
    /// <param name="arrowType">The Arrow type to convert to a builder instance.</param>
    /// <returns>An appropriate <see cref="IArrowArrayBuilder"/> for the
    /// specified data type.</returns>
    /// <exception cref="ArgumentException">Thrown when the type is not one of the
    /// supported simple types.</exception>
    public static IArrowArrayBuilder ToBuilder(this IArrowType arrowType)
    {
        // Decimal and time builders need the concrete type for precision, scale or unit, so the
        // argument is cast; other builders use defaults. Timestamp builders therefore do not carry
        // the unit or time zone of the input type.
        return arrowType.TypeId switch
        {
            ArrowTypeId.FixedSizedBinary => new BinaryArray.Builder(),
            ArrowTypeId.Binary => new BinaryArray.Builder(),
            ArrowTypeId.Boolean => new BooleanArray.Builder(),
            ArrowTypeId.Date32 => new Date32Array.Builder(),
            ArrowTypeId.Date64 => new Date64Array.Builder(),
            ArrowTypeId.Double => new DoubleArray.Builder(),
            ArrowTypeId.Float => new FloatArray.Builder(),
            ArrowTypeId.Int8 => new Int8Array.Builder(),
            ArrowTypeId.Int16 => new Int16Array.Builder(),
            ArrowTypeId.Int32 => new Int32Array.Builder(),
            ArrowTypeId.Int64 => new Int64Array.Builder(),
            ArrowTypeId.String => new StringArray.Builder(),
            ArrowTypeId.Timestamp => new TimestampArray.Builder(),
            ArrowTypeId.UInt8 => new UInt8Array.Builder(),
            ArrowTypeId.UInt16 => new UInt16Array.Builder(),
            ArrowTypeId.UInt32 => new UInt32Array.Builder(),
            ArrowTypeId.UInt64 => new UInt64Array.Builder(),
            ArrowTypeId.Decimal128 => new Decimal128Array.Builder((Decimal128Type)arrowType),
            ArrowTypeId.Decimal256 => new Decimal256Array.Builder((Decimal256Type)arrowType),
            ArrowTypeId.Time32 => new Time32Array.Builder((Time32Type)arrowType),
            ArrowTypeId.Time64 => new Time64Array.Builder((Time64Type)arrowType),
            _ => throw new ArgumentException("Unsupported data type", "typeId"),
        };
    }

    /// <summary>
    /// Picks a runtime type based on the supplied <see cref="ArrowTypeId"/>.
    /// </summary>
    /// <param name="typeId">The <see cref="ArrowTypeId"/> to get the corresponding
    /// CLR/.NET runtime type for.</param>
    /// <returns>A runtime type corresponding to the specified <see cref="ArrowTypeId"/>.</returns>
    /// <exception cref="ArgumentException">Thrown when the ArrowTypeId is
    /// unsupported. This occurs for complex types such as <see cref="ListArray"/>,
    /// <see cref="StructArray"/> and <see cref="UnionArray"/>.</exception>
    public static Type ToRuntimeType(this ArrowTypeId typeId)
    {
        // Timestamp maps to DateTime, while the array reader returns DateTimeOffset for timestamp
        // cells, so a caller comparing these types gets different results. Decimal256 has no entry
        // and throws, although the builder and reader handle it.
        return typeId switch
        {
            ArrowTypeId.Boolean => typeof(bool),
            ArrowTypeId.Binary => typeof(byte[]),
            ArrowTypeId.String => typeof(string),
            ArrowTypeId.UInt8 => typeof(byte),
            ArrowTypeId.Int8 => typeof(sbyte),
            ArrowTypeId.UInt16 => typeof(ushort),
            ArrowTypeId.Int16 => typeof(short),
            ArrowTypeId.UInt32 => typeof(uint),
            ArrowTypeId.Int32 => typeof(int),
            ArrowTypeId.Int64 => typeof(long),
            ArrowTypeId.UInt64 => typeof(ulong),
            ArrowTypeId.Float => typeof(float),
            ArrowTypeId.Double => typeof(double),
            ArrowTypeId.Decimal128 => typeof(decimal),
            ArrowTypeId.Timestamp => typeof(DateTime),
            ArrowTypeId.Date32 => typeof(DateTime),
            ArrowTypeId.Date64 => typeof(DateTime),
            ArrowTypeId.Time32 => typeof(TimeSpan),
            ArrowTypeId.Time64 => typeof(TimeSpan),
            _ => throw new ArgumentException("unsupported Arrow type", nameof(typeId)),
        };
    }

    /// <summary>
    /// Returns the specified <see cref="ArrowTypeId"/> as a string suitable for
    /// showing to the user/caller.
    /// </summary>
    /// <param name="typeId">The type to return the human readable string for.</param>
    /// <returns>A human readable string representation of the specified type.</returns>
    /// <exception cref="NotImplementedException">Thrown when the typeId is not
    /// recognised.</exception>
    public static string ToHumanReadableString(this ArrowTypeId typeId)
    {
        // Floating point names use bit widths, so Float reads "Float32" and Double "Float64";
        // String is shown as "Text". Any identifier not listed throws.
        return typeId switch
        {
            ArrowTypeId.Null => "Null",

            ArrowTypeId.Boolean => "Boolean",

            // Unsigned integer types
            ArrowTypeId.UInt8 => "UInt8",
            ArrowTypeId.UInt16 => "UInt16",
            ArrowTypeId.UInt32 => "UInt32",
            ArrowTypeId.UInt64 => "UInt64",

            // Signed integer types
            ArrowTypeId.Int8 => "Int8",
            ArrowTypeId.Int16 => "Int16",
            ArrowTypeId.Int32 => "Int32",
            ArrowTypeId.Int64 => "Int64",

            // Floating point types
            ArrowTypeId.HalfFloat => "Float16",
            ArrowTypeId.Float => "Float32",
            ArrowTypeId.Double => "Float64",

            // Text
            ArrowTypeId.String => "Text",
            ArrowTypeId.Binary => "Binary",
            ArrowTypeId.FixedSizedBinary => "Fixed Binary",

            // Date & time types
            ArrowTypeId.Date32 => "Date32",
            ArrowTypeId.Date64 => "Date64",
            ArrowTypeId.Timestamp => "Timestamp",
            ArrowTypeId.Time32 => "Time32",
            ArrowTypeId.Time64 => "Time64",
            ArrowTypeId.Interval => "Interval",

            // Decimal types
            ArrowTypeId.Decimal128 => "Decimal128",
            ArrowTypeId.Decimal256 => "Decimal256",

            // Nested types
            ArrowTypeId.List => "List",
            ArrowTypeId.Struct => "Struct",
            ArrowTypeId.Union => "Union",
            ArrowTypeId.Dictionary => "Dictionary",
            ArrowTypeId.Map => "Map",
            _ => throw new NotImplementedException(),
        };
    }

    /// <summary>
    /// Returns <c>true</c> if the specified <see cref="ArrowTypeId"/> is supported.
    /// </summary>
    /// <param name="typeId">The type to check for supported status.</param>
    /// <returns><c>true</c> if the type is supported; otherwise <c>false</c>.</returns>
    public static bool IsSupportedType(this ArrowTypeId typeId)
    {
        // Narrower than the builder and runtime type maps: dates, times, Decimal256 and fixed-size
        // binary can be built or mapped but report false here.
        return typeId switch
        {
            ArrowTypeId.Boolean => true,
            ArrowTypeId.UInt8 => true,
            ArrowTypeId.Int8 => true,
            ArrowTypeId.UInt16 => true,
            ArrowTypeId.Int16 => true,
            ArrowTypeId.UInt32 => true,
            ArrowTypeId.Int32 => true,
            ArrowTypeId.UInt64 => true,
            ArrowTypeId.Int64 => true,
            ArrowTypeId.Float => true,
            ArrowTypeId.Double => true,
            ArrowTypeId.String => true,
            ArrowTypeId.Binary => true,
            ArrowTypeId.Timestamp => true,
            ArrowTypeId.Decimal128 => true,
            _ => false,
        };
    }
}
