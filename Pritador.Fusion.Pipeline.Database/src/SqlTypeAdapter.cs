using System.Data.Common;
using Apache.Arrow;
using Apache.Arrow.Types;
using Pritador.Arrow;
using Pritador.Fusion.Pipeline.Database.Infrastructure;
using Pritador.Fusion.Pipeline.Database.Operators;

namespace Pritador.Fusion.Pipeline.Database;

/// <summary>
/// Shared type mapping for the providers: ANSI type names to Arrow type ids, provider columns to
/// Arrow types, and key comparisons to SQL operators. Each provider overrides what differs.
/// </summary>
public abstract class SqlTypeAdapter : ISqlTypeAdapter
{
    /// <summary>
    /// Largest precision a Decimal128 holds; wider numerics are read as doubles.
    /// </summary>
    private const int MaxDecimal128Precision = 38;

    /// <summary>
    /// A builder for one column of the given Arrow type.
    /// </summary>
    public static IArrowArrayBuilder GetBuilder(IArrowType arrowType) => arrowType.ToBuilder();

    /// <summary>
    /// Maps a lowercase type name to an Arrow type id; null when the name is unknown.
    /// </summary>
    public virtual ArrowTypeId? GetArrowTypeId(string dataTypeName, int? precision = null, int? scale = null)
    {
        return dataTypeName switch
        {
            "bit" or "bool" or "boolean" => ArrowTypeId.Boolean,
            "tinyint" => ArrowTypeId.UInt8,
            "smallint" => ArrowTypeId.Int16,
            "int" or "integer" => ArrowTypeId.Int32,
            "bigint" => ArrowTypeId.Int64,
            "decimal" or "numeric" => ArrowTypeFromNumeric(precision ?? MaxDecimal128Precision, scale ?? 0),
            "real" => ArrowTypeId.Float,
            "float" or "double" or "double precision" => ArrowTypeId.Double,
            "date" => ArrowTypeId.Date32,
            "datetime" or "datetime2" or "smalldatetime" or "timestamp" => ArrowTypeId.Timestamp,
            "time" => ArrowTypeId.Time64,
            "char" or "varchar" or "nchar" or "nvarchar" or "text" or "ntext" => ArrowTypeId.String,
            "binary" or "varbinary" or "blob" => ArrowTypeId.Binary,
            _ => null
        };
    }

    /// <summary>
    /// Exact numerics become Decimal128 up to its 38 digits; wider ones fall back to Double.
    /// </summary>
    protected static ArrowTypeId ArrowTypeFromNumeric(int precision, int scale)
    {
        return precision is > 0 and <= MaxDecimal128Precision && scale >= 0 && scale <= precision
            ? ArrowTypeId.Decimal128
            : ArrowTypeId.Double;
    }

    /// <summary>
    /// The Arrow type of a result column: by its type name first, then by its CLR type. Null when
    /// neither is known.
    /// </summary>
    public virtual IArrowType GetArrowType(DbColumn column)
    {
        var name = column.DataTypeName?.ToLowerInvariant();
        var typeId = string.IsNullOrEmpty(name)
            ? null
            : GetArrowTypeId(name, column.NumericPrecision, column.NumericScale);

        if (typeId is null)
        {
            if (column.DataType is null)
            {
                return null!;
            }

            try
            {
                return column.DataType.ToArrowType();
            }
            catch (ArgumentOutOfRangeException)
            {
                return null!;
            }
        }

        return typeId.Value switch
        {
            ArrowTypeId.Decimal128 => new Decimal128Type(column.NumericPrecision ?? MaxDecimal128Precision, column.NumericScale ?? 0),
            ArrowTypeId.Timestamp => new TimestampType(TimeUnit.Millisecond, TimeZoneInfo.Utc),
            ArrowTypeId.Time32 => new Time32Type(TimeUnit.Millisecond),
            ArrowTypeId.Time64 => new Time64Type(TimeUnit.Nanosecond),
            _ => typeId.Value.ToArrowType()
        };
    }

    /// <summary>
    /// The provider's column type for an Arrow type, as used in DDL.
    /// </summary>
    public abstract string GetProviderType(ArrowTypeId arrowType);

    public virtual bool AppendToBuilder(IArrowArrayBuilder builder, Field field, DbColumn column, object value) => false;

    public virtual object? GetValue(DbDataReader reader, Field field, DbColumn column, int ordinalIndex) => null;

    /// <summary>
    /// The SQL operator of a key comparison.
    /// </summary>
    public string AsText(SqlInsertOperator.KeyComparison comparison)
    {
        return comparison switch
        {
            SqlInsertOperator.KeyComparison.Equals => "=",
            SqlInsertOperator.KeyComparison.NotEquals => "<>",
            SqlInsertOperator.KeyComparison.GreaterThan => ">",
            SqlInsertOperator.KeyComparison.GreaterThanOrEquals => ">=",
            SqlInsertOperator.KeyComparison.LessThan => "<",
            SqlInsertOperator.KeyComparison.LessThanOrEquals => "<=",
            _ => throw new ArgumentOutOfRangeException(nameof(comparison), comparison, null)
        };
    }
}
