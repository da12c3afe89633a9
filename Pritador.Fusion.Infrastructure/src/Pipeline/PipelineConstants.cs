/*
 * Shared pipeline constants, including a zero-row Arrow record batch whose schema has no fields
 * and no metadata.
 */
using Apache.Arrow;

namespace Pritador.Fusion.Infrastructure.Pipeline;

public static class PipelineConstants
{
    public static readonly string EmptyDatasetMessage = "Received an empty dataset.";
    public static readonly RecordBatch EmptyRecordBatch = new(new(Enumerable.Empty<Field>(), Enumerable.Empty<KeyValuePair<string, string>>()), Enumerable.Empty<IArrowArray>(), 0);
}
