/*
 * Base for pipeline operators: initialization defaults to an already completed no-op, so a
 * subclass only has to implement ExecuteAsync over an Arrow record batch.
 */
using Apache.Arrow;

namespace Pritador.Fusion.Infrastructure.Pipeline;

public abstract class BasePipelineOperator : IPipelineOperator
{
    public virtual Task InitializeAsync(IPipelineOperatorContext context)
    {
        return Task.CompletedTask;
    }

    public abstract Task ExecuteAsync(
        IPipelineOperatorContext context,
        RecordBatch data,
        CancellationToken cancellationToken
    );
}
