using System;
using Apache.Arrow;
using Apache.Arrow.Types;
using MessagePack;
using Orleans;

namespace Pritador.Fusion.Pipeline.Database.Commands
{
    /// <summary>
    /// Bevat de opgeslagen informatie voor het uitvoeren van stored procedures.
    /// </summary>
    [GenerateSerializer]
    public abstract partial class DbCommand : IEquatable<DbCommand?>
    {
        /// <summary>
        /// Identifies one command; equality and hashing use it alone.
        /// </summary>
        [Id(0)]
        public string ETag { get; set; } = Guid.NewGuid().ToString("N");

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // Hashes only ETag, matching Equals, so equal commands always produce the same hash.
            return HashCode.Combine(ETag);
        }

        /// <inheritdoc/>
        public bool Equals(DbCommand? other)
        {
            // Two commands count as equal only when they share the exact runtime type and ETag, so
            // different subclasses with the same ETag never compare equal.
            return ReferenceEquals(this, other)
                || other is not null && GetType() == other.GetType()
                && ETag == other.ETag;
        }

        /// <inheritdoc/>
        public override bool Equals(object? obj)
        {
            return ReferenceEquals(this, obj)
                || obj is DbCommand other && GetType() == other.GetType()
                && ETag == other.ETag;
        }
    }
}
