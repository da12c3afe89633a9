/*
 * Round-trips Apache Arrow record batches through the Orleans serializer and deep copier. Both are
 * built from the assembly that holds RecordBatchSurrogate. A shared three-row batch with nulls and
 * a non-ASCII string is compared cell by cell after each trip. An empty batch and a
 * DashboardDataSource message carrying a batch are checked as well.
 */
using Apache.Arrow;
using Microsoft.Extensions.DependencyInjection;
using Orleans.Serialization;
using Pritador.Arrow;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Infrastructure.Serialization;

namespace Pritador.Tests.Infrastructure;

public class RecordBatchSerializationTests
{
    /// <summary>
    /// AddAssembly on the surrogate's assembly lets the serializer pick up the RecordBatch
    /// handling; both Serializer and DeepCopier are resolved from this provider.
    /// </summary>
    private static readonly IServiceProvider Services = new ServiceCollection()
        .AddSerializer(builder => builder.AddAssembly(typeof(RecordBatchSurrogate).Assembly))
        .BuildServiceProvider();

    /// <summary>
    /// Each nullable column holds its null in a different row (value in row 1, name in row 2), and
    /// "é" takes two UTF-8 bytes, so string offsets are exercised.
    /// </summary>
    private static RecordBatch Batch() => new RecordBatch.Builder()
        .Append("id", false, c => c.Int32(b => b.AppendRange([1, 2, 3])))
        .Append("value", true, c => c.Double(b => b.Append(1.5).AppendNull().Append(-2)))
        .Append("name", true, c => c.String(b => b.Append("a").Append("é").AppendNull()))
        .Build();

    private static void AssertSameBatch(RecordBatch expected, RecordBatch actual)
    {
        Assert.Equal(expected.Length, actual.Length);
        // Fields are compared by name, type id and nullability, not by full type details.
        Assert.Equal(expected.Schema.FieldsList.Select(f => (f.Name, f.DataType.TypeId, f.IsNullable)),
            actual.Schema.FieldsList.Select(f => (f.Name, f.DataType.TypeId, f.IsNullable)));

        for (var c = 0; c < expected.ColumnCount; c++)
            for (var r = 0; r < expected.Length; r++)
                Assert.Equal(expected.Column(c).GetValue(r), actual.Column(c).GetValue(r));
    }

    [Fact]
    public void Record_batch_goes_through_the_orleans_serializer_and_copier()
    {
        var serializer = Services.GetRequiredService<Serializer>();
        var batch = Batch();

        AssertSameBatch(batch, serializer.Deserialize<RecordBatch>(serializer.SerializeToArray(batch)));
        AssertSameBatch(batch, Services.GetRequiredService<DeepCopier>().Copy(batch));

        // The empty batch must come back with no rows and no columns.
        var empty = serializer.Deserialize<RecordBatch>(serializer.SerializeToArray(PipelineConstants.EmptyRecordBatch));
        Assert.Equal(0, empty.Length);
        Assert.Equal(0, empty.ColumnCount);
    }

    [Fact]
    public void Grain_message_carrying_a_record_batch_round_trips()
    {
        var serializer = Services.GetRequiredService<Serializer>();
        var jobId = Guid.NewGuid();
        var message = new DashboardDataSource(Batch(), "source", Guid.NewGuid(), jobId, DateTime.UtcNow);

        // Serializing as the base type DashboardEvent means the concrete type must be restored
        // from the payload; IsType fails if anything else comes back.
        var result = Assert.IsType<DashboardDataSource>(
            serializer.Deserialize<DashboardEvent>(serializer.SerializeToArray<DashboardEvent>(message)));

        // Of the scalar fields, only the name and the job id are compared.
        Assert.Equal(("source", jobId), (result.Name, result.JobId));
        AssertSameBatch(message.RecordBatch, result.RecordBatch);
    }
}
