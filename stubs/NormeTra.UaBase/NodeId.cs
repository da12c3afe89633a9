// Stand-in for the NormeTra.UaBase OPC UA SDK, which is not served here: node ids.
// Only the members that NormeTra.UaClient and Pritador.Fusion.Pipeline.Opc call, written from those callers.
using System.Globalization;

namespace NormeTra.UaBase;

/// <summary>
/// A node id: a namespace index and a numeric or string identifier, written "ns=2;s=Name" or "i=84"
/// (the namespace part is left out for namespace 0).
/// </summary>
public sealed class NodeId : IEquatable<NodeId>
{
    private readonly object _identifier;

    public NodeId(uint id, ushort ns)
        : this((object)id, ns)
    {
    }

    private NodeId(object identifier, ushort ns)
    {
        _identifier = identifier;
        NamespaceIndex = ns;
    }

    public ushort NamespaceIndex { get; }

    /// <summary>The numeric identifier, or null for a string identifier.</summary>
    internal uint? Numeric => _identifier as uint?;

    /// <summary>The identifier alone, as text: the name of a variable that a write creates.</summary>
    internal string Identifier => Convert.ToString(_identifier, CultureInfo.InvariantCulture)!;

    /// <summary>
    /// Parses "i=…" or "s=…", optionally preceded by "ns=N;". Any other text throws a StatusException
    /// with BadNodeIdInvalid.
    /// </summary>
    public static NodeId Parse(string text)
    {
        var rest = text ?? throw new StatusException(StatusCodes.BadNodeIdInvalid);
        ushort ns = 0;
        if (rest.StartsWith("ns=", StringComparison.Ordinal))
        {
            var end = rest.IndexOf(';');
            if (end < 0 || !ushort.TryParse(rest.AsSpan(3, end - 3), NumberStyles.None, CultureInfo.InvariantCulture, out ns))
                throw new StatusException(StatusCodes.BadNodeIdInvalid);
            rest = rest[(end + 1)..];
        }

        if (rest.StartsWith("i=", StringComparison.Ordinal)
            && uint.TryParse(rest.AsSpan(2), NumberStyles.None, CultureInfo.InvariantCulture, out var id))
            return new NodeId(id, ns);

        if (rest.StartsWith("s=", StringComparison.Ordinal) && rest.Length > 2)
            return new NodeId(rest[2..], ns);

        throw new StatusException(StatusCodes.BadNodeIdInvalid);
    }

    public bool Equals(NodeId? other) =>
        other != null && NamespaceIndex == other.NamespaceIndex && _identifier.Equals(other._identifier);

    public override bool Equals(object? obj) => Equals(obj as NodeId);

    public override int GetHashCode() => HashCode.Combine(NamespaceIndex, _identifier);

    public override string ToString()
    {
        var id = _identifier is uint n ? "i=" + n.ToString(CultureInfo.InvariantCulture) : "s=" + _identifier;
        return NamespaceIndex == 0 ? id : $"ns={NamespaceIndex};{id}";
    }
}
