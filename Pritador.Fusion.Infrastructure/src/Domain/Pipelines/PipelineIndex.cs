/*
 * Serializable collection of pipeline summaries, copied into an array when the index is built.
 */
using System.Collections.Generic;
using System.Linq;

namespace Pritador.Fusion.Infrastructure.Domain.Pipelines;

[Orleans.GenerateSerializer]
public class PipelineIndex
{
    public PipelineIndex(IEnumerable<PipelineItem> items)
    {
        // The array is a snapshot of the sequence, and being fixed-size, adding or removing
        // through Items throws.
        Items = items.ToArray();
    }

    [Orleans.Id(0)]
    public ICollection<PipelineItem> Items { get; }
}
