// Stand-in for an OPC UA server, part of the NormeTra.UaBase stand-in (the SDK is not served here).
// A plain in-memory server, one per endpoint URL within the process: a NormeTra.UaClient Session opened
// on that URL browses, reads, writes and calls on it. On this machine (localhost, 127.0.0.1, ::1) the
// first connect starts the server for its URL; other hosts have none. Security mode None only;
// anonymous or user name sign-in. Nodes get in through the small seeding calls below, or by a write
// to a node id the server does not hold, which creates that variable under the Objects folder.
using System.Collections.Concurrent;

namespace NormeTra.UaBase;

public static class StandInServer
{
    private static readonly ConcurrentDictionary<string, AddressSpace> Endpoints = new();

    /// <summary>
    /// Starts (or returns the running) server for an opc.tcp endpoint URL. Host case, a trailing slash
    /// and a missing port (4840) do not make another endpoint.
    /// </summary>
    public static AddressSpace Start(string endpointUrl) =>
        Endpoints.GetOrAdd(Key(endpointUrl), _ => new AddressSpace());

    /// <summary>
    /// The server listening on the URL. On this machine one is started at the first connect; another
    /// host where none was started gives null.
    /// </summary>
    internal static AddressSpace? Find(string endpointUrl) =>
        Endpoints.TryGetValue(Key(endpointUrl), out var server) ? server
        : new Uri(endpointUrl).IsLoopback ? Start(endpointUrl) : null;

    private static string Key(string endpointUrl)
    {
        if (!Uri.TryCreate(endpointUrl, UriKind.Absolute, out var uri) || uri.Scheme != "opc.tcp")
            throw new StatusException(StatusCodes.BadTcpEndpointUrlInvalid);
        var port = uri.Port < 0 ? 4840 : uri.Port;
        return $"opc.tcp://{uri.Host.ToLowerInvariant()}:{port}{uri.AbsolutePath.TrimEnd('/')}";
    }
}

/// <summary>
/// The nodes of one stand-in server: the Objects folder (i=84) and the objects and variables added
/// under it. A variable's data type is the built-in type of its first value; writes must fit it. A
/// write of a value to a node id it lacks adds that variable under the Objects folder.
/// </summary>
public sealed class AddressSpace
{
    private static readonly NodeId ObjectsFolder = new(84, 0);

    /// <summary>The standard data type hierarchy (HasSubtype), by numeric id in namespace 0.</summary>
    private static readonly Dictionary<uint, uint> SuperTypes = new()
    {
        [1] = 24, [12] = 24, [13] = 24, [14] = 24, [15] = 24, [16] = 24, [17] = 24, [18] = 24, [19] = 24,
        [20] = 24, [21] = 24, [22] = 24, [23] = 24, [25] = 24, [26] = 24, [29] = 24,
        [10] = 26, [11] = 26, [27] = 26, [28] = 26,
        [2] = 27, [4] = 27, [6] = 27, [8] = 27,
        [3] = 28, [5] = 28, [7] = 28, [9] = 28,
    };

    private readonly object _lock = new();
    private readonly Dictionary<NodeId, Node> _nodes = new();
    private readonly Dictionary<string, string> _users = new();

    internal AddressSpace()
    {
        _nodes[ObjectsFolder] = new Node(ObjectsFolder, "Objects", NodeClass.Object, null);
    }

    /// <summary>Adds an object (a folder) under parent, or under the Objects folder.</summary>
    public void AddObject(NodeId nodeId, string name, NodeId? parent = null) =>
        Add(new Node(nodeId, name, NodeClass.Object, null), parent);

    /// <summary>Adds a variable holding value under parent, or under the Objects folder.</summary>
    public void AddVariable(NodeId nodeId, string name, Variant value, NodeId? parent = null)
    {
        var dataType = value.DataType == BuiltInType.Null ? BuiltInType.Variant : value.DataType;
        Add(new Node(nodeId, name, NodeClass.Variable, new NodeId((uint)dataType, 0)) { Value = value }, parent);
    }

    /// <summary>Once a user is added, sessions must sign in with a user name and its password.</summary>
    public void AddUser(string userName, string password)
    {
        lock (_lock)
            _users[userName] = password;
    }

    internal static NodeId? SuperTypeOf(NodeId dataTypeId) =>
        dataTypeId is { NamespaceIndex: 0, Numeric: { } id } && SuperTypes.TryGetValue(id, out var super)
            ? new NodeId(super, 0)
            : null;

    internal StatusCode ActivateSession(string? userName, string? password)
    {
        lock (_lock)
        {
            if (_users.Count == 0)
                return StatusCodes.Good;
            if (userName == null)
                return StatusCodes.BadIdentityTokenRejected;
            return _users.TryGetValue(userName, out var expected) && expected == password
                ? StatusCodes.Good
                : StatusCodes.BadUserAccessDenied;
        }
    }

    /// <summary>
    /// The children of a node that match the node class mask (0: all), at most max of them (0: all).
    /// The stand-in keeps no continuation points.
    /// </summary>
    internal List<ReferenceDescription> Browse(NodeId nodeId, uint nodeClassMask, uint max)
    {
        lock (_lock)
        {
            var node = Get(nodeId) ?? throw new StatusException(StatusCodes.BadNodeIdUnknown);
            var found = node.Children
                .Where(c => nodeClassMask == 0 || (nodeClassMask & (uint)c.NodeClass) != 0)
                .Select(c => new ReferenceDescription
                {
                    NodeId = c.NodeId,
                    BrowseName = new QualifiedName(c.Name),
                    DisplayName = new LocalizedText(c.Name),
                    NodeClass = c.NodeClass,
                });
            return (max == 0 ? found : found.Take((int)Math.Min(max, int.MaxValue))).ToList();
        }
    }

    internal DataValue Read(ReadValueId item, TimestampsToReturn timestamps)
    {
        var result = new DataValue();
        lock (_lock)
        {
            var node = Get(item.NodeId);
            if (node == null)
                result.StatusCode = StatusCodes.BadNodeIdUnknown;
            else if (node.NodeClass != NodeClass.Variable
                     || item.AttributeId is not (Attributes.Value or Attributes.DataType))
                result.StatusCode = StatusCodes.BadAttributeIdInvalid;
            else if (item.AttributeId == Attributes.DataType)
                result.WrappedValue = new Variant(node.DataType, BuiltInType.NodeId);
            else
            {
                result.WrappedValue = node.Value;
                if (timestamps == TimestampsToReturn.Both)
                {
                    result.SourceTimestamp = node.SourceTimestamp;
                    result.ServerTimestamp = DateTime.UtcNow;
                }
            }
        }
        return result;
    }

    /// <summary>Writes the Value attribute of a variable; the value's type must be its data type or a subtype.</summary>
    internal StatusCode Write(WriteValue item)
    {
        lock (_lock)
        {
            var node = Get(item.NodeId);
            var value = item.Value?.WrappedValue ?? default;
            if (node == null && item.NodeId != null && item.AttributeId == Attributes.Value && value.DataType != BuiltInType.Null)
            {
                AddVariable(item.NodeId, item.NodeId.Identifier, value);
                node = Get(item.NodeId);
            }
            if (node == null)
                return StatusCodes.BadNodeIdUnknown;
            if (node.NodeClass != NodeClass.Variable)
                return StatusCodes.BadAttributeIdInvalid;
            if (item.AttributeId != Attributes.Value)
                return StatusCodes.BadNotWritable;

            if (!IsSubtype(new NodeId((uint)value.DataType, 0), node.DataType!))
                return StatusCodes.BadTypeMismatch;

            node.Value = value;
            node.SourceTimestamp = item.Value!.SourceTimestamp == default ? DateTime.UtcNow : item.Value.SourceTimestamp;
            return StatusCodes.Good;
        }
    }

    /// <summary>The stand-in serves no methods: a call on a known object gives BadMethodInvalid.</summary>
    internal StatusCode Call(NodeId objectId, NodeId methodId)
    {
        lock (_lock)
            return Get(objectId) == null ? StatusCodes.BadNodeIdUnknown : StatusCodes.BadMethodInvalid;
    }

    private static bool IsSubtype(NodeId? type, NodeId super)
    {
        if (type is { Numeric: 0 })
            return false;
        for (; type != null; type = SuperTypeOf(type))
        {
            if (type.Equals(super))
                return true;
        }
        return false;
    }

    private Node? Get(NodeId? nodeId) => nodeId != null && _nodes.TryGetValue(nodeId, out var node) ? node : null;

    private void Add(Node node, NodeId? parent)
    {
        lock (_lock)
        {
            var parentNode = Get(parent ?? ObjectsFolder) ?? throw new ArgumentException($"No node {parent}.", nameof(parent));
            if (!_nodes.TryAdd(node.NodeId, node))
                throw new ArgumentException($"Node {node.NodeId} already exists.", nameof(node));
            parentNode.Children.Add(node);
        }
    }

    private sealed class Node(NodeId nodeId, string name, NodeClass nodeClass, NodeId? dataType)
    {
        public NodeId NodeId { get; } = nodeId;
        public string Name { get; } = name;
        public NodeClass NodeClass { get; } = nodeClass;
        public NodeId? DataType { get; } = dataType;
        public List<Node> Children { get; } = [];
        public Variant Value { get; set; }
        public DateTime SourceTimestamp { get; set; } = DateTime.UtcNow;
    }
}
