using Apache.Arrow;
using Apache.Arrow.Ipc;
using MessagePack;
using MessagePack.Formatters;

namespace Pritador.Fusion.Pipeline.Database.StoreForward;

/// <summary>
/// Writes a record batch as the bytes of an Arrow IPC stream (nil for null), so database commands
/// can be kept in the store-and-forward cache and read back.
/// </summary>
public sealed class DbRecordBatchFormatter : IMessagePackFormatter<RecordBatch>
{
    public void Serialize(ref MessagePackWriter writer, RecordBatch value, MessagePackSerializerOptions options)
    {
        if (value is null)
        {
            writer.WriteNil();
            return;
        }

        using var buffer = new MemoryStream();
        using (var arrowWriter = new ArrowStreamWriter(buffer, value.Schema, leaveOpen: true))
        {
            arrowWriter.WriteRecordBatch(value);
            arrowWriter.WriteEnd();
        }

        writer.Write(buffer.GetBuffer().AsSpan(0, (int)buffer.Length));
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

        using var arrowReader = new ArrowStreamReader(new MemoryStream(System.Buffers.BuffersExtensions.ToArray(bytes.Value)));
        return arrowReader.ReadNextRecordBatch();
    }
}
