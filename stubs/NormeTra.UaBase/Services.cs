// Stand-in for the NormeTra.UaBase OPC UA SDK, which is not served here: service parameters and the
// small types the client library names. Only the members that NormeTra.UaClient and
// Pritador.Fusion.Pipeline.Opc call, written from those callers; numeric values follow the OPC UA specification.
namespace NormeTra.UaBase;

public static class Attributes
{
    public const uint DataType = 14;
    public const uint Value = 13;
}

public class ReadValueId
{
    public NodeId NodeId { get; set; } = null!;
    public uint AttributeId { get; set; }
}

public class WriteValue
{
    public NodeId NodeId { get; set; } = null!;
    public uint AttributeId { get; set; }
    public DataValue Value { get; set; } = null!;
}

/// <summary>One node found by a browse.</summary>
public class ReferenceDescription
{
    public NodeId NodeId { get; init; } = null!;
    public QualifiedName BrowseName { get; init; } = null!;
    public LocalizedText DisplayName { get; init; } = null!;
    public NodeClass NodeClass { get; init; }
}

/// <summary>
/// The results of a browse of several nodes. Only named by a struct in Pritador.Fusion.Pipeline.Opc's SessionExtensions;
/// the stand-in's sessions browse one node at a time and never fill one.
/// </summary>
public class BrowseResultCollection
{
}

public enum BrowseDirection
{
    Forward = 0,
}

/// <summary>Node classes; the values are also the bits of a browse's node class mask.</summary>
public enum NodeClass
{
    Object = 1,
    Variable = 2,
}

public enum TimestampsToReturn
{
    Both = 2,
    Neither = 3,
}

public static class TypeUtils
{
    /// <summary>
    /// The built-in type a DataType node stands for: the standard DataType nodes of namespace 0
    /// (i=1 … i=29) give their own built-in type, any other node gives Null.
    /// </summary>
    public static BuiltInType GetBuiltInType(NodeId dataTypeId, NodeCache cache)
    {
        if (dataTypeId is { NamespaceIndex: 0, Numeric: >= 1 and <= (uint)BuiltInType.Enumeration })
            return (BuiltInType)dataTypeId.Numeric.Value;
        return BuiltInType.Null;
    }
}

/// <summary>
/// What a session knows of its server's type hierarchy. The stand-in server has the standard data
/// types only, so this is the standard hierarchy.
/// </summary>
public sealed class NodeCache
{
    internal NodeCache()
    {
    }

    /// <summary>The direct supertype of a data type, or null for BaseDataType and unknown types.</summary>
    public NodeId? FindSuperType(NodeId dataTypeId) => AddressSpace.SuperTypeOf(dataTypeId);
}

[Flags]
public enum DiagnosticsMasks
{
    ServiceSymbolicId = 0x01,
    ServiceLocalizedText = 0x02,
    OperationSymbolicId = 0x20,
    OperationLocalizedText = 0x40,
}

public enum MonitoringMode
{
    Reporting = 2,
}

public class MonitoringFilterResult
{
}

[Flags]
public enum FileAccessModes : byte
{
    Read = 1,
}

public static class MethodIds
{
    public static readonly NodeId PubSubConfigurationType_ReserveIds = new(25505, 0);
    public static readonly NodeId PubSubConfigurationType_CloseAndUpdate = new(25508, 0);
    internal static readonly NodeId FileType_Open = new(11580, 0);
    internal static readonly NodeId FileType_Close = new(11583, 0);
}

public class NamespaceTable
{
    public NamespaceTable()
    {
    }
}

/// <summary>Writes named fields of saved client state.</summary>
public interface IEncoder
{
    void PushNamespace(string namespaceUri);
    void PopNamespace();
    void WriteNodeId(string fieldName, NodeId value);
    void WriteUInt32(string fieldName, uint value);
    void WriteDouble(string fieldName, double value);
    void WriteBoolean(string fieldName, bool value);
    void WriteInt32(string fieldName, int value);
    void WriteStatusCode(string fieldName, StatusCode value);
}

/// <summary>Reads back the fields an <see cref="IEncoder"/> wrote.</summary>
public interface IDecoder
{
    void PushNamespace(string namespaceUri);
    void PopNamespace();
    NodeId ReadNodeId(string fieldName);
    uint ReadUInt32(string fieldName);
    double ReadDouble(string fieldName);
    bool ReadBoolean(string fieldName);
    int ReadInt32(string fieldName);
    StatusCode ReadStatusCode(string fieldName);
}

public class PubSubConfigurationRefDataType
{
}

public class PubSubConfigurationValueDataType
{
}
