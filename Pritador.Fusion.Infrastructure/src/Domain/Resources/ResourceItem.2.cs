using Orleans;
using Orleans.Concurrency;

namespace Pritador.Fusion.Infrastructure.Domain.Resources
{
    /// <summary>
    ///  Provides core information about a <see cref="Resource"/>.
    /// </summary>
    [GenerateSerializer]
    public class ResourceItem
    {
        /// <summary>
        /// Gets the resource identifier.
        /// </summary>
        [Id(0)]
        public Guid Id { get; set; }

        /// <summary>
        /// Gets the name of the resource.
        /// </summary>
        [Id(1)]
        public string Name { get; set; }

        /// <summary>
        /// Gets the kind of this resource.
        /// </summary>
        [Id(2)]
        public string Kind { get; set; }

        /// <summary>
        /// Gets the version of this resource.
        /// </summary>
        [Id(3)]
        public int Version { get; set; }

        /// <summary>
        /// Gets the date this resource was created on.
        /// </summary>
        [Id(4)]
        public DateTime DateCreated { get; set; }

        /// <summary>
        /// Gets the date this resource was last modified on.
        /// </summary>
        [Id(5)]
        public DateTime DateLastModified { get; set; }
    }
}
