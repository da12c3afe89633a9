/*
 * Maps OPC UA built-in value types to Apache Arrow type identifiers, and returns null for any type
 * that has no mapping.
 */
using Apache.Arrow.Types;
using System;
using NormeTra.UaBase;

namespace Pritador.Fusion.Pipeline.Opc
{
    public static class BuiltInTypeExtensions
    {
        /// <summary>
        /// Types with no flat Arrow counterpart fall to the discard arm and return null, so callers
        /// must check for null. These include QualifiedName, NodeId, StatusCode, ExtensionObject,
        /// Variant and DataValue.
        /// </summary>
        public static ArrowTypeId? ToArrowType(this BuiltInType item)
        {
            // Guid, XmlElement and LocalizedText map to String, matching GetObjectValue, which
            // turns those values into text. Integer and UInteger widen to Int64 and UInt64, and
            // Enumeration is stored as Int32.
            return item switch
            {
                BuiltInType.Null => ArrowTypeId.Null,
                BuiltInType.Boolean => ArrowTypeId.Boolean,
                BuiltInType.SByte => ArrowTypeId.Int8,
                BuiltInType.Byte => ArrowTypeId.UInt8,
                BuiltInType.Int16 => ArrowTypeId.Int16,
                BuiltInType.UInt16 => ArrowTypeId.UInt16,
                BuiltInType.Int32 => ArrowTypeId.Int32,
                BuiltInType.UInt32 => ArrowTypeId.UInt32,
                BuiltInType.Int64 => ArrowTypeId.Int64,
                BuiltInType.UInt64 => ArrowTypeId.UInt64,
                BuiltInType.Float => ArrowTypeId.Float,
                BuiltInType.Double => ArrowTypeId.Double,
                BuiltInType.String => ArrowTypeId.String,
                BuiltInType.DateTime => ArrowTypeId.Timestamp,
                BuiltInType.Guid => ArrowTypeId.String,
                BuiltInType.ByteString => ArrowTypeId.Binary,
                BuiltInType.XmlElement => ArrowTypeId.String,
                BuiltInType.LocalizedText => ArrowTypeId.String,
                BuiltInType.Integer => ArrowTypeId.Int64,
                BuiltInType.UInteger => ArrowTypeId.UInt64,
                BuiltInType.Enumeration => ArrowTypeId.Int32,
                _ => null
            };
        }
    }
}
