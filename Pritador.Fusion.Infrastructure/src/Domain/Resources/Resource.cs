using Orleans;
using Orleans.Concurrency;

namespace Pritador.Fusion.Infrastructure.Domain.Resources
{
    /// <summary>
    /// Represents a fabric resource to be used by an operation or pipeline.
    /// </summary>
    [GenerateSerializer]
    public class Resource : Entity
    {
        /// <summary>
        /// Initializes a new instance of <see cref="Resource"/>.
        /// </summary>
        /// <param name="resource">The <see cref="Resource"/> to copy.</param>
        public Resource(
            Resource resource)
        {
            // The identifier is kept, so the copy and the source refer to the same resource; use
            // Copy for a new identity.
            this.Id = resource.Id;
            this.Name = resource.Name;
            this.Kind = resource.Kind;
            this.Version = resource.Version;
            this.DateCreated = resource.DateCreated;
            this.DateLastModified = resource.DateLastModified;
            // The configuration is copied into a new dictionary so edits to this copy do not
            // change the source resource. Unlike Copy, this throws if the source configuration is
            // null, and ToDictionary throws on duplicate keys.
            this.Configuration = resource.Configuration.ToDictionary(item => item.Key, item => item.Value);
        }
        /// <summary>
        /// Initializes a new instance of <see cref="Resource"/>.
        /// </summary>
        /// <param name="id">The resource's identifier.</param>
        /// <param name="name">The resource's name.</param>
        /// <param name="kind">The resource's kind.</param>
        /// <param name="version">The resource's version.</param>
        /// <param name="dateCreated">The date the resource was created on.</param>
        /// <param name="dateLastModified">The date and time the resource was last modified.</param>
        /// <param name="configuration">The resource's configuration.</param>
        public Resource(
            Guid id, 
            string name,
            string kind, 
            int version,
            DateTime dateCreated,
            DateTime dateLastModified,
            IDictionary<string, string> configuration)
        {
            this.Id = id;
            this.Name = name;
            this.Kind = kind;
            this.Version = version;
            this.DateCreated = dateCreated;
            this.DateLastModified = dateLastModified;
            // The dictionary is stored by reference, not copied, so changes made by the caller
            // show up in this resource and the reverse.
            this.Configuration = configuration;
        }

        /// <summary>
        /// Gets or sets the resource's name.
        /// </summary>
        [Id(0)]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the resource's kind.
        /// </summary>
        [Id(1)]
        public string Kind { get; set; }

        /// <summary>
        /// Gets or sets the resource's version.
        /// </summary>
        [Id(2)]
        public int Version { get; set; }

        /// <summary>
        /// Gets or sets the resource's configuration.
        /// </summary>
        [Id(3)]
        public IDictionary<string, string> Configuration { get; set; }

        /// <summary>
        /// Creates a copy of the resource with a new identifier and version zero.
        /// </summary>
        public Resource Copy()
        {
            // Only the identifier and version change; name, kind, dates and configuration are
            // carried over, so the copy keeps the original creation and modification dates.
            return new Resource(
                Guid.NewGuid(),
                this.Name,
                this.Kind,
                0,
                this.DateCreated,
                this.DateLastModified,
                this.Configuration?.ToDictionary(kv => kv.Key, kv => kv.Value));
        }
    }
}
