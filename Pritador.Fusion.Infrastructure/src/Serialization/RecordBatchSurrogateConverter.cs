using Apache.Arrow;
using Apache.Arrow.Ipc;

using Orleans;

namespace Pritador.Fusion.Infrastructure.Serialization;

/// <summary>
/// Carries a record batch across grain calls as one Arrow IPC stream (schema and batch).
/// </summary>
[RegisterConverter]
public sealed class RecordBatchSurrogateConverter : IConverter<RecordBatch, RecordBatchSurrogate>
{
    public RecordBatch ConvertFromSurrogate(in RecordBatchSurrogate surrogate)
    {
        using var reader = new ArrowStreamReader(new MemoryStream(surrogate.Content));
        return reader.ReadNextRecordBatch();
    }

    public RecordBatchSurrogate ConvertToSurrogate(in RecordBatch value)
    {
        using var stream = new MemoryStream();
        using (var writer = new ArrowStreamWriter(stream, value.Schema, leaveOpen: true))
        {
            writer.WriteRecordBatch(value);
            writer.WriteEnd();
        }

        return new RecordBatchSurrogate
        {
            Content = stream.ToArray()
        };
    }
}
