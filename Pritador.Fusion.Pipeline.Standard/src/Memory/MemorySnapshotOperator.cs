/*
 * Reads the pipeline job's shared key/value memory and emits it as a two-column Arrow batch. The
 * grain call runs through context.ScheduleAsync, which fills a captured local. A snapshot is
 * emitted as a new batch on Success. A missing snapshot or any exception logs an error and passes
 * the incoming batch on through ReadError.
 */
using Apache.Arrow;
using Apache.Arrow.Types;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;
using Orleans;
using Orleans.Concurrency;

namespace Pritador.Fusion.Pipeline.Standard.Memory
{
    public class MemorySnapshotOperator : BasePipelineOperator
    {
        public enum Selector
        {
            Success     = 0,
            ReadError   = 1,
        }

        public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
        {
            // Stays null if the scheduled callback never assigns it or the snapshot holds a null
            // dictionary, which sends control to the else branch.
            IReadOnlyDictionary<string, string>? memory = null;

            try
            {
                await context.ScheduleAsync(async grainFactory =>
                {
                    Immutable<IReadOnlyDictionary<string, string>> snapshot = await grainFactory
                        .GetGrain<Pritador.Fusion.Infrastructure.Grains.IPipelineJobGrain>(context.JobId)
                        .GetMemorySnapshotAsync();

                    memory = snapshot.Value;
                });

                if (memory != null)
                {
                    // Row i of Key pairs with row i of Value by position. An empty memory yields a
                    // batch with zero rows, and the input batch is not carried into the output.
                    var batch = new RecordBatch
                        .Builder()
                        .Append("Key",
                            nullable: false,
                            builder => builder
                                .String(x => x.AppendRange(memory.Keys)))
                        .Append("Value",
                            nullable: false,
                            builder => builder
                                .String(x => x.AppendRange(memory.Values)))
                        .Build();

                    await context.EmitAsync(batch, Selector.Success);
                }
                else
                {
                    context.Error($"Memory unavailable");
                    await context.EmitAsync(data, Selector.ReadError);
                }
            }
            catch (Exception err)
            {
                context.Error(err, $"Read error");
                await context.EmitAsync(data, Selector.ReadError);
            }
        }
    }
}
