using Orleans;
using Orleans.Concurrency;

namespace Pritador.Fusion.Infrastructure.Domain.Resources
{
    /// <summary>
    /// Represents an index item for a <see cref="Resource"/>.
    /// </summary>
    [GenerateSerializer]
    public class ResourceIndex
    {
        /// <summary>
        /// Initializes a new instance of <see cref="ResourceIndex"/>.
        /// </summary>
        /// <param name="items">A collection of <see cref="ResourceItem"/> to index.</param>
        public ResourceIndex(
            IEnumerable<ResourceItem> items)
        {
            // ToArray takes a snapshot, so later changes to the source sequence do not alter the
            // index; the array is fixed-size, so Add or Remove on Items throws.
            this.Items = items.ToArray();
        }

        /// <summary>
        /// Gets a read only collection of indexed items.
        /// </summary>
        [Id(0)]
        public ICollection<ResourceItem> Items { get; }
    }
}
