/*
 * Contract for one pipeline step: InitializeAsync prepares it with its operator context, and
 * ExecuteAsync processes one Apache Arrow RecordBatch.
 */
using System.Threading.Tasks;

using Apache.Arrow;

namespace Pritador.Fusion.Infrastructure.Pipeline;

public interface IPipelineOperator
{
    Task InitializeAsync(IPipelineOperatorContext context);

    Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken);
}
