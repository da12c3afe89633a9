/*
 * Emits each row of the input batch as its own one-row batch on Row, then forwards the whole batch
 * unchanged. An empty batch gives only a warning and no output.
 */
using Apache.Arrow;
using Pritador.Arrow;
using Pritador.Arrow.Algorithms;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;

namespace Pritador.Fusion.Pipeline.Standard;

public class ForEachOperator : BasePipelineOperator
{
    public class Options
    {
        public bool Concurrent { get; set; }
    }

    public enum Selector
    {
        Row = 0
    }

    public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        if (data.IsEmpty())
        {
            context.Warning(PipelineConstants.EmptyDatasetMessage);

            return;
        }

        // Without configuration, rows are emitted one after another.
        var options = context.Configuration<Options>() ?? new Options();

        if (options.Concurrent)
        {
            // Starts every row's emit at once and waits for all of them; the cancellation token is
            // not checked in this mode.
            await Task.WhenAll(Enumerable.Range(0, data.Length)
                .Select(idx => context.EmitAsync(data.Subset(idx, 1), Selector.Row)));
        }
        else
        {
            for (var i = 0; i < data.Length; i++)
            {
                // Checked before each row. A cancellation throws out of the loop, so the final
                // forward is skipped.
                cancellationToken.ThrowIfCancellationRequested();

                var set = data.Subset(i, 1);

                await context.EmitAsync(set, Selector.Row);
            }
        }

        await context.ForwardAsync(data);
    }
}
