using Apache.Arrow;
using MessagePack;
using MessagePack.Formatters;
using Pritador.Fusion.Infrastructure.Serialization;

namespace Pritador.Fusion.Pipeline.Database.StoreForward;

/// <summary>
/// Writes a record batch as the bytes of an Arrow IPC stream (nil for null), the same bytes a grain
/// call carries, so database commands can be kept in the store-and-forward cache and read back.
/// </summary>
public sealed class DbRecordBatchFormatter : IMessagePackFormatter<RecordBatch>
{
    private static readonly RecordBatchSurrogateConverter Converter = new();

    public void Serialize(ref MessagePackWriter writer, RecordBatch value, MessagePackSerializerOptions options)
    {
        if (value is null)
        {
            writer.WriteNil();
            return;
        }

        writer.Write(Converter.ConvertToSurrogate(value).Content);
    }

    public RecordBatch Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        if (reader.TryReadNil())
        {
            return null!;
        }

        var bytes = reader.ReadBytes();
        if (bytes is null)
        {
            return null!;
        }

        return Converter.ConvertFromSurrogate(new RecordBatchSurrogate { Content = System.Buffers.BuffersExtensions.ToArray(bytes.Value) });
    }
}
