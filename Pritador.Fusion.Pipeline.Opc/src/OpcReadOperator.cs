/*
 * Pipeline operator that reads the selected OPC tags each time it runs and emits them as one Arrow
 * record batch. The incoming batch is not used. The read is scheduled through the context and goes
 * through the resource's IOpcClientResource trait, so the resource id and tag ids set during
 * initialization must already be in place.
 */
using Pritador.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Pipeline.Opc.Traits;

namespace Pritador.Fusion.Pipeline.Opc;

public class OpcReadOperator : OpcOperator
{
    private string[] _tagIds = [];

    public override async Task InitializeAsync(Infrastructure.Pipeline.IPipelineOperatorContext context)
    {
        await base.InitializeAsync(context);

        var options = context.Configuration<OperatorOptions>();
        // These ids are sent unchanged with every read, and the client resolves them by id against
        // the resource's configured tags.
        _tagIds = options.Ids;
    }

    public override async Task ExecuteAsync(
        Infrastructure.Pipeline.IPipelineOperatorContext context,
        Apache.Arrow.RecordBatch data,
        CancellationToken cancellationToken)
    {
        await context.ScheduleAsync(async _ =>
        {
            var resource = context.GetResourceTrait<IOpcClientResource>(Resource);

            try
            {
                // Execute the read request.
                var request = new OpcReadRequest { TagIds = _tagIds };
                var results = await resource.ReadAsync(request, cancellationToken);

                // Wrap the results into an arrow record batch.
                var builder = new Apache.Arrow.RecordBatch.Builder();
                foreach (var result in results.Results)
                {
                    // Binary and timestamp values need typed column builders, so they are appended
                    // explicitly, while other values go through AppendValue.
                    switch (result.ArrowTypeId)
                    {
                        case Apache.Arrow.Types.ArrowTypeId.Binary:
                            // A Binary result must hold a byte array. Any other value throws here,
                            // and the catch below sends the batch to the Error selector.
                            var byteData = (byte[])result.Value;
                            builder.Append(result.Alias, false, x => x.Binary(x =>
                            {
                                x.Append(byteData.AsSpan());
                            }));
                            break;
                        case Apache.Arrow.Types.ArrowTypeId.Timestamp:
                            builder.Append(result.Alias, false, x => x.Timestamp(x =>
                            {
                                x.Append((DateTimeOffset)result.Value);
                            }));
                            break;

                        default:
                            builder.AppendValue(result.Value, result.Alias);
                            break;
                    }

                    // Each tag yields two columns: its value named by alias, and its status named
                    // by alias plus "_Status", for example Temp and Temp_Status.
                    builder.AppendValue(result.StatusValue, $"{result.Alias}_Status");
                }

                var resultData = builder.Build();
                await context.EmitAsync(resultData, Selector.Success);
            }
            catch (Exception ex)
            {
                // Handle any exceptions that may have thrown while reading the values.
                context.Error(ex, "Failed to read values from OPC-UA session: {0}", ex.Message);
                // On any failure, including read errors wrapped as ApiException, nothing is
                // emitted on Success and a null batch goes to the Error selector.
                await context.EmitAsync(null, Selector.Error);
            }
        });
    }
}
