/*
 * Passes the incoming batch unchanged to the next stage.
 */
using Apache.Arrow;
using Pritador.Fusion.Infrastructure.Pipeline;

namespace Pritador.Fusion.Pipeline.Standard;

public class ForwardOperator : BasePipelineOperator
{
    public override Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch recordBatch, CancellationToken cancellationToken)
    {
        return context.ForwardAsync(recordBatch);
    }
}
