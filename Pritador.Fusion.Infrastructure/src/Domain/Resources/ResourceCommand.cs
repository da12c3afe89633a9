using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain.Resources
{
    /// <summary>
    /// Represents a command processed by a resource.
    /// </summary>
    [GenerateSerializer]
    public class ResourceCommand
    {
        /// <summary>
        /// Gets or sets the name of the resource command.
        /// </summary>
        [Id(0)]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets a key-value pair collection that represent the resource command's parameters.
        /// </summary>
        [Id(1)]
        public IDictionary<string, string> Parameters { get; set; }

        /// <summary>
        /// Gets or sets the maximum amount of time the resource command is allowed to run for before a timeout exception is thrown.
        /// </summary>
        [Id(2)]
        public int Timeout { get; set; }
    }
}
