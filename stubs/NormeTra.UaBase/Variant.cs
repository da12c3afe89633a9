// Stand-in for the NormeTra.UaBase OPC UA SDK, which is not served here: values and their types.
// Only the members that NormeTra.UaClient and Pritador.Fusion.Pipeline.Opc call, written from those callers.
using System.Globalization;

namespace NormeTra.UaBase;

/// <summary>
/// The OPC UA built-in types (0-25) and the abstract numeric/enumeration types after them. Each value
/// is also the numeric id of its DataType node in namespace 0 (BaseDataType, i=24, stands for Variant).
/// </summary>
public enum BuiltInType
{
    Null = 0,
    Boolean = 1,
    SByte = 2,
    Byte = 3,
    Int16 = 4,
    UInt16 = 5,
    Int32 = 6,
    UInt32 = 7,
    Int64 = 8,
    UInt64 = 9,
    Float = 10,
    Double = 11,
    String = 12,
    DateTime = 13,
    Guid = 14,
    ByteString = 15,
    XmlElement = 16,
    NodeId = 17,
    ExpandedNodeId = 18,
    StatusCode = 19,
    QualifiedName = 20,
    LocalizedText = 21,
    ExtensionObject = 22,
    DataValue = 23,
    Variant = 24,
    DiagnosticInfo = 25,
    Number = 26,
    Integer = 27,
    UInteger = 28,
    Enumeration = 29,
}

/// <summary>
/// The built-in type of a CLR type or value; types the stand-in does not know map to Null.
/// </summary>
public sealed class TypeInfo
{
    private static readonly Dictionary<Type, BuiltInType> Map = new()
    {
        [typeof(bool)] = BuiltInType.Boolean,
        [typeof(sbyte)] = BuiltInType.SByte,
        [typeof(byte)] = BuiltInType.Byte,
        [typeof(short)] = BuiltInType.Int16,
        [typeof(ushort)] = BuiltInType.UInt16,
        [typeof(int)] = BuiltInType.Int32,
        [typeof(uint)] = BuiltInType.UInt32,
        [typeof(long)] = BuiltInType.Int64,
        [typeof(ulong)] = BuiltInType.UInt64,
        [typeof(float)] = BuiltInType.Float,
        [typeof(double)] = BuiltInType.Double,
        [typeof(string)] = BuiltInType.String,
        [typeof(DateTime)] = BuiltInType.DateTime,
        [typeof(Uuid)] = BuiltInType.Guid,
        [typeof(byte[])] = BuiltInType.ByteString,
        [typeof(XmlString)] = BuiltInType.XmlElement,
        [typeof(NodeId)] = BuiltInType.NodeId,
        [typeof(StatusCode)] = BuiltInType.StatusCode,
        [typeof(QualifiedName)] = BuiltInType.QualifiedName,
        [typeof(LocalizedText)] = BuiltInType.LocalizedText,
        [typeof(DataValue)] = BuiltInType.DataValue,
        [typeof(Variant)] = BuiltInType.Variant,
    };

    private TypeInfo(BuiltInType builtInType)
    {
        BuiltInType = builtInType;
    }

    public BuiltInType BuiltInType { get; }

    /// <summary>An array type gives the type of its elements (byte[] is a ByteString).</summary>
    public static TypeInfo Construct(Type type)
    {
        if (Map.TryGetValue(type, out var builtInType))
            return new TypeInfo(builtInType);
        return type.IsArray ? Construct(type.GetElementType()!) : new TypeInfo(BuiltInType.Null);
    }

    public static TypeInfo Construct(object value) => Construct(value.GetType());
}

/// <summary>
/// A value with its OPC UA built-in type. The default Variant is the null value.
/// </summary>
public readonly struct Variant
{
    internal Variant(object? value, BuiltInType dataType)
    {
        Value = value;
        DataType = dataType;
    }

    public Variant(bool value) : this(value, BuiltInType.Boolean) { }
    public Variant(sbyte value) : this(value, BuiltInType.SByte) { }
    public Variant(byte value) : this(value, BuiltInType.Byte) { }
    public Variant(short value) : this(value, BuiltInType.Int16) { }
    public Variant(ushort value) : this(value, BuiltInType.UInt16) { }
    public Variant(int value) : this(value, BuiltInType.Int32) { }
    public Variant(uint value) : this(value, BuiltInType.UInt32) { }
    public Variant(long value) : this(value, BuiltInType.Int64) { }
    public Variant(ulong value) : this(value, BuiltInType.UInt64) { }
    public Variant(float value) : this(value, BuiltInType.Float) { }
    public Variant(double value) : this(value, BuiltInType.Double) { }
    public Variant(string value) : this(value, BuiltInType.String) { }
    public Variant(DateTime value) : this(value, BuiltInType.DateTime) { }
    public Variant(Uuid value) : this(value, BuiltInType.Guid) { }
    public Variant(XmlString value) : this(value, BuiltInType.XmlElement) { }
    public Variant(LocalizedText value) : this(value, BuiltInType.LocalizedText) { }
    public Variant(QualifiedName value) : this(value, BuiltInType.QualifiedName) { }

    /// <summary>An array of values, typed by its elements.</summary>
    public Variant(Array value) : this(value, TypeInfo.Construct(value).BuiltInType) { }

    public Variant(object value, TypeInfo typeInfo) : this(value, typeInfo.BuiltInType) { }

    public BuiltInType DataType { get; }

    public object? Value { get; }

    /// <summary>
    /// The value when it is a T (or, for T = Variant, this variant itself); otherwise defaultValue.
    /// </summary>
    public T GetValue<T>(T defaultValue)
    {
        if (Value is T value)
            return value;
        return this is T self ? self : defaultValue;
    }

    public static implicit operator Variant(uint value) => new(value);
    public static implicit operator Variant(bool value) => new(value);
    public static implicit operator Variant(string value) => new(value);

    public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture) ?? string.Empty;
}

public sealed class Uuid
{
    private readonly Guid _guid;

    public Uuid(string text)
    {
        _guid = Guid.Parse(text);
    }

    public override string ToString() => _guid.ToString();
}

public sealed class XmlString
{
    private readonly string _xml;

    public XmlString(string xml)
    {
        _xml = xml;
    }

    public override string ToString() => _xml;
}

public sealed class LocalizedText
{
    public LocalizedText(string text)
    {
        Text = text;
    }

    public string Text { get; }

    public override string ToString() => Text;
}

public sealed class QualifiedName
{
    public QualifiedName(string name)
    {
        Name = name;
    }

    public string Name { get; }

    public override string ToString() => Name;
}

/// <summary>
/// A value read from (or written to) a node, with its status and timestamps.
/// </summary>
public class DataValue
{
    public DataValue()
    {
    }

    public Variant WrappedValue { get; set; }

    public object? Value => WrappedValue.Value;

    public StatusCode StatusCode { get; set; }

    public DateTime SourceTimestamp { get; set; }

    public DateTime ServerTimestamp { get; set; }
}
