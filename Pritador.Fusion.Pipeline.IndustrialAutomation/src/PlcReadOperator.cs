/*
 * Pipeline operator that reads a fixed set of PLC tags each time it executes and emits them as a
 * one-row Arrow record batch. InitializeAsync resolves the configured tag and group ids once into
 * a ReadRequest. ExecuteAsync ignores its input batch and schedules a read through the resource's
 * IPlcClient trait. Output goes to the Success selector; when any tag fails or a PlcException
 * occurs, a null batch goes to ReadError instead.
 */
using Apache.Arrow;
using Apache.Arrow.Memory;
using Apache.Arrow.Types;
using Pritador.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Pipeline.IndustrialAutomation.Models;
using Pritador.Fusion.Pipeline.IndustrialAutomation.Traits;
using Pritador.Arrow.Algorithms;

namespace Pritador.Fusion.Pipeline.IndustrialAutomation;

public class PlcReadOperator : PlcPipelineOperator
{
    private Guid ResourceId { get; set; }
    private ReadRequest ReadRequest { get; set; }

    public override async Task InitializeAsync(IPipelineOperatorContext context)
    {
        var options = context.Configuration<Options>();
        var resourceOptions = await GetResourceOptionsAsync(context, options.Resource);
        var tags = GetTags(context, resourceOptions, options);

        ResourceId = options.Resource;
        ReadRequest = new()
        {
            TagIds = tags.Select(x => x.Id).ToArray()
        };
    }

    public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        await context.ScheduleAsync(async grainFactory =>
        {
            try
            {
                var results = await context.GetResourceTrait<IPlcClient>(ResourceId).ReadTagsAsync(ReadRequest, cancellationToken);

                // A single failed tag fails the whole read, and no partial batch is emitted.
                if (results.Any(x => !x.Success))
                {
                    var affectedTags = GetAffectedTags(results);
                    context.Error("One or more tags failed to read: {0}", string.Join(", ", affectedTags));
                    await context.EmitAsync((RecordBatch)null, Selector.ReadError);
                    return;
                }

                var builder = new RecordBatchBuilderEx();

                for (int i = 0; i < results.Length; i++)
                {
                    AppendItem(builder, results[i]);
                }

                var recordBatch = builder.Build();
                await context.EmitAsync(recordBatch, Selector.Success);

            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown instead of being reported as a read error; exception
                // types other than PlcException also propagate.
                throw;
            }
            catch (PlcException ex)
            {
                HandleException(context, ex);
                await context.EmitAsync((RecordBatch)null, Selector.ReadError);
            }
        });
    }

    private static void AppendItem(RecordBatchBuilderEx builder, PlcResult result)
    {
        // Each branch below appends exactly one entry to its column: a binary value, a scalar, or
        // one list holding every value.
        var value = result.Value;

        // try to process byte[]

        if (value.Length > 0 && value[0] is byte[] bytes)
        {
            // When the first value is a byte array, the column is binary and only that first array
            // is written.
            var arrayBuilder = new BinaryArray.Builder();
            arrayBuilder.Append(bytes.AsSpan());
            builder.Append(f => f.Name(result.TagName).DataType(BinaryType.Default).Nullable(false), arrayBuilder.Build());
            return;
        }

        // try to process non-array types

        var valueType = Type.GetTypeArray(value).First();
        // The Arrow type comes from the runtime type of the first value.
        IArrowType valueDataType = valueType.ToArrowType();
        string columnName = result.TagName;

        // A tag with at most one value and no dimensions becomes a plain scalar column; having
        // dimensions forces a list even for a single value.
        if (value.Length <= 1 && (result.Dimensions is null || result.Dimensions.Length == 0))
        {
            var builderEx = valueDataType.BuilderOf();
            AppendObjectAlgorithm.Append(builderEx, value[0]);
            builder.Append(f => f.Name(columnName).DataType(valueDataType).Nullable(false), builderEx.Build());
            return;
        }

        // process listarray

        var listBuilder = new ListArray.Builder(valueDataType);
        listBuilder.Append();

        foreach (var item in value)
        {
            AppendObjectAlgorithm.Append(listBuilder.ValueBuilder, item);
        }

        var metadata = new Dictionary<string, string>();

        // Each dimension becomes a field metadata entry; for example, Dimensions [2, 3] give dim:0
        // = 2 and dim:1 = 3.
        if (result.Dimensions is not null)
        {
            for (int i = 0; i < result.Dimensions.Length; i++)
            {
                metadata.Add($"dim:{i}", $"{result.Dimensions[i]}");
            }
        }

        var list = listBuilder.Build() as ListArray;
        builder.Append(f => f.Name(columnName).DataType(list.Data.DataType).Metadata(metadata).Nullable(false), list);
    }

    public enum Selector
    {
        Success,
        ReadError
    }
}
