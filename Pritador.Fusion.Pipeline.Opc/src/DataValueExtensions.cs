/*
 * Converts the value in an OPC UA DataValue into a plain .NET object, choosing the conversion by
 * the built-in type of its wrapped variant. The result types match
 * BuiltInTypeExtensions.ToArrowType: text for text-like types, DateTimeOffset for timestamps, and
 * long or ulong for the abstract integer types.
 */
using System;
using NormeTra.UaBase;

namespace Pritador.Fusion.Pipeline.Opc
{
    public static class DataValueExtensions
    {
        public static object GetObjectValue(this DataValue item)
        {
            switch (item.WrappedValue.DataType)
            {
                case BuiltInType.Boolean:
                case BuiltInType.SByte:
                case BuiltInType.Byte:
                case BuiltInType.Int16:
                case BuiltInType.UInt16:
                case BuiltInType.Int32:
                case BuiltInType.UInt32:
                case BuiltInType.Int64:
                case BuiltInType.UInt64:
                case BuiltInType.Float:
                case BuiltInType.Double:
                case BuiltInType.String:
                case BuiltInType.ByteString:
                case BuiltInType.Enumeration:
                    return item.Value;

                // A DateTime is wrapped in a DateTimeOffset whose offset follows its Kind. A Utc
                // value gets a zero offset, and a Local or Unspecified value gets the machine's
                // local offset. Any other boxed type throws.
                case BuiltInType.DateTime:
                    return item.Value switch
                    {
                        DateTime dateTime => new DateTimeOffset(dateTime),
                        DateTimeOffset dateTimeOffset => dateTimeOffset,
                        _ => throw new NotImplementedException(),
                    };

                // Each of these values is returned as the text from its own ToString.
                case BuiltInType.Guid:
                case BuiltInType.XmlElement:
                case BuiltInType.QualifiedName:
                case BuiltInType.LocalizedText:
                    return item.Value.ToString();

                // This is an unboxing cast, so it succeeds only when the boxed value is exactly a
                // long. Any other type throws InvalidCastException, and the ulong case below works
                // the same way.
                case BuiltInType.Integer:
                    return (long)item.Value;

                case BuiltInType.UInteger:
                    return (ulong)item.Value;

                // These types have no conversion and throw NotImplementedException, Null included.
                case BuiltInType.Null:
                case BuiltInType.NodeId:
                case BuiltInType.ExpandedNodeId:
                case BuiltInType.StatusCode:
                case BuiltInType.ExtensionObject:
                case BuiltInType.DataValue:
                case BuiltInType.Variant:
                case BuiltInType.DiagnosticInfo:
                case BuiltInType.Number:
                    throw new NotImplementedException();
                default:
                    return item.Value;
            }
        }
    }
}
