/*
 * Identifies a broadcast stream by a non-blank namespace plus a GUID. Equality, hashing and the
 * "Namespace:Id" text form all use both parts, and that text form serves as the grain key.
 */
using Orleans;

namespace Pritador.Fusion.Infrastructure.Streaming;

[Immutable, GenerateSerializer]
public readonly struct BroadcastStreamId : IEquatable<BroadcastStreamId>
{
    [Id(0)] public readonly string Namespace;
    [Id(1)] public readonly Guid Id;
    public static BroadcastStreamId Create(string ns, Guid id) => new(ns, id);
    private BroadcastStreamId(string ns, Guid id)
    {
        // Null, empty and whitespace-only namespaces throw, so every id built through Create has a
        // usable namespace.
        if (string.IsNullOrWhiteSpace(ns))
        {
            throw new ArgumentException("Namespace must not be empty", nameof(ns));
        }

        Namespace = ns;
        Id = id;
    }
    public bool Equals(BroadcastStreamId other) => Namespace == other.Namespace && Id.Equals(other.Id);
    public override bool Equals(object? obj) => obj is BroadcastStreamId other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(Namespace, Id);
    public override string ToString() => $"{Namespace}:{Id}";
}
