/*
 * Converts tag values into OPC UA Variants for writing, choosing the conversion first by the tag's
 * DeviceType name and then by its Arrow type. The object overload handles the string-backed UA
 * types and millisecond timestamps. It sends any other string on to the string overload for
 * parsing, and otherwise wraps the value with a type inferred from its runtime type. GetAlias
 * gives the display name used in write results.
 */
using System;
using Apache.Arrow.Memory;
using Apache.Arrow.Types;
using NormeTra.UaBase;

namespace Pritador.Fusion.Pipeline.Opc;

public static class OpcTagValueExtensions
{
    public static Variant ToVariant(this OpcResourceOptions.Tag item, object value)
    {
        // convert to see type based on the reference type dotnet
        // otherwise, the client can ignore the device type and try to use the arrow type to convert it
        if (Enum.TryParse(item.DeviceType, true, out BuiltInType deviceType))
        {
            switch (deviceType)
            {
                // Only these two device types are rejected here; device types not listed in this
                // switch fall through to the timestamp, string and runtime-type handling.
                case BuiltInType.NodeId:
                case BuiltInType.Variant:
                {
                    throw new NotImplementedException($"{deviceType} type is not supported");
                }
                // These device types need a string value, which is wrapped in the matching UA
                // type; any other runtime type makes CreateVariant throw ArgumentException.
                case BuiltInType.Guid:
                    return CreateVariant<string>(v => new Variant(new Uuid(v)), deviceType);
                case BuiltInType.XmlElement:
                    return CreateVariant<string>(v => new Variant(new XmlString(v)), deviceType);
                case BuiltInType.LocalizedText:
                    return CreateVariant<string>(v => new Variant(new LocalizedText(v)), deviceType);
                case BuiltInType.QualifiedName:
                    return CreateVariant<string>(v => new Variant(new QualifiedName(v)), deviceType);
            }
        }

        // A Timestamp tag whose value's text is a whole number is read as Unix epoch milliseconds,
        // e.g. 1500 becomes a UTC DateTime 1.5 seconds after the epoch; a numeric string is also
        // caught here, so it never reaches the string overload's DateTime.Parse.
        if (item.Type == ArrowTypeId.Timestamp && long.TryParse(value.ToString(), out var ms))
        {
            return new Variant(DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime, TypeInfo.Construct(typeof(DateTime)));
        }

        // Remaining strings are parsed by the string overload according to DeviceType and Arrow
        // type.
        if (value is string str)
        {
            return item.ToVariant(str);
        }
        
        // Non-string values keep their own CLR type, from which TypeInfo.Construct builds the
        // Variant's type info.
        return new Variant(value, TypeInfo.Construct(value));

        // Local helper shared by the special cases; it uses the captured value and checks its
        // runtime type before calling the factory.
        Variant CreateVariant<T>(Func<T, Variant> createVariant, BuiltInType type)
        {
            if (value is T typedValue)
            {
                return createVariant(typedValue);
            }
            else
            {
                throw new ArgumentException($"Expected type '{typeof(T).Name}' for '{type}' but got '{value.GetType()}'");
            }
        }
    }

    /// <summary>
    /// Returns Alias unless it is null or empty, in which case the tag's Path is used as its name.
    /// </summary>
    public static string GetAlias(this OpcResourceOptions.Tag tag)
    {
        if (!string.IsNullOrEmpty(tag.Alias))
        {
            return tag.Alias;
        }
        return tag.Path;
    }

    /// <summary>
    /// Parses a text value into a Variant: a recognised DeviceType decides for the string-backed UA
    /// types, and otherwise the tag's Arrow type selects the CLR parse.
    /// </summary>
    public static Variant ToVariant(this OpcResourceOptions.Tag item, string value)
    {
        // convert to see type based on the reference type dotnet
        // otherwise, the client can ignore the device type and try to use the arrow type to convert it
        if (Enum.TryParse(item.DeviceType, true, out BuiltInType deviceType))
        {
            switch (deviceType)
            {
                // Structured or composite device types cannot be built from text here and throw
                // NotImplementedException.
                case BuiltInType.NodeId:
                case BuiltInType.Variant:
                case BuiltInType.ExpandedNodeId:
                case BuiltInType.StatusCode:
                case BuiltInType.ExtensionObject:
                case BuiltInType.DiagnosticInfo:
                case BuiltInType.Number:
                {
                    throw new NotImplementedException($"{deviceType} type is not supported");
                }
                case BuiltInType.Guid:
                    return new Variant(new Uuid(value));
                case BuiltInType.XmlElement:
                    return new Variant(new XmlString(value));
                case BuiltInType.LocalizedText:
                    return new Variant(new LocalizedText(value));
                case BuiltInType.QualifiedName:
                    return new Variant(new QualifiedName(value));
            }
        }

        // Parsing uses the current culture and throws on bad or out-of-range text, e.g. "300" for
        // UInt8 gives OverflowException and "yes" for Boolean gives FormatException.
        switch (item.Type)
        {
            case ArrowTypeId.Boolean:
                return new Variant(bool.Parse(value));
            case ArrowTypeId.UInt8:
                return new Variant(byte.Parse(value));
            case ArrowTypeId.Int8:
                return new Variant(sbyte.Parse(value));
            case ArrowTypeId.UInt16:
                return new Variant(ushort.Parse(value));
            case ArrowTypeId.Int16:
                return new Variant(short.Parse(value));
            case ArrowTypeId.UInt32:
                return new Variant(uint.Parse(value));
            case ArrowTypeId.Int32:
                return new Variant(int.Parse(value));
            case ArrowTypeId.UInt64:
                return new Variant(ulong.Parse(value));
            case ArrowTypeId.Int64:
                return new Variant(long.Parse(value));
            case ArrowTypeId.Float:
                return new Variant(float.Parse(value));
            case ArrowTypeId.Double:
                return new Variant(double.Parse(value));
            case ArrowTypeId.String:
                return new Variant(value);
            // Unlike the object overload, timestamp text here is parsed as a date string, not as
            // epoch milliseconds.
            case ArrowTypeId.Timestamp:
                return new Variant(DateTime.Parse(value));
            // Arrow types with no case above, such as binary or list types, are rejected.
            default:
                throw new NotImplementedException($"Arrow Type '{item.Type}' is not supported");
        }
    }
}
