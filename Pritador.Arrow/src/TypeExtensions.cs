/*
 * Maps a CLR type to an Arrow type, first by its TypeCode and then, for codes the switch does not
 * list, by exact checks for DateTimeOffset and byte arrays; anything else throws
 * ArgumentOutOfRangeException.
 */
using System;
using Apache.Arrow.Types;

namespace Pritador.Arrow;

public static class TypeExtensions
{
    public static IArrowType ToArrowType(this Type type)
    {
        var typeCode = Type.GetTypeCode(type);
        
        // Char maps to the 16-bit signed integer type, not to a string type.
        return typeCode switch
        {
            TypeCode.Char => Int16Type.Default,
            TypeCode.Byte => UInt8Type.Default,
            TypeCode.SByte => Int8Type.Default,
            
            TypeCode.Boolean => BooleanType.Default,
            
            TypeCode.UInt16 => UInt16Type.Default,
            TypeCode.UInt32 => UInt32Type.Default,
            TypeCode.UInt64 => UInt64Type.Default,
            
            TypeCode.Int16 => Int16Type.Default,
            TypeCode.Int32 => Int32Type.Default,
            TypeCode.Int64 => Int64Type.Default,
            
            TypeCode.Single => FloatType.Default,
            TypeCode.Double => DoubleType.Default,
            
            TypeCode.DateTime => TimestampType.Default,
            
            TypeCode.DBNull => NullType.Default,
            
            TypeCode.String => StringType.Default,
            
            _ => CheckComplexTypes()
        };

        // Only reached for TypeCodes the switch lacks, such as Object or Decimal.
        IArrowType CheckComplexTypes()
        {
            if (type == typeof(DateTime))
            {
                return Date64Type.Default;
            }

            // DateTimeOffset reports TypeCode Object, so it lands here and maps to timestamp like
            // DateTime.
            if (type == typeof(DateTimeOffset))
            {
                return TimestampType.Default;
            }
            
            // Only byte[] matches exactly; other array types fall through and throw.
            if (type == typeof(byte[]))
            {
                return BinaryType.Default;
            }
            
            // Nullable value types report TypeCode Object, so int? ends here and throws.
            throw new ArgumentOutOfRangeException(nameof(type), "Unsupported data type <" + type.Name + ">");
        }
    }
}
