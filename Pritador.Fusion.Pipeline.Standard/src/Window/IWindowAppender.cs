using Apache.Arrow;
using Pritador.Fusion.Infrastructure.Pipeline;

namespace Pritador.Fusion.Pipeline.Standard.Window;

/// <summary>
/// Adds a batch to the operator's current window and emits the window when it is complete.
/// </summary>
public interface IWindowAppender
{
    Task AppendAsync(RecordBatch data, IPipelineOperatorContext pipelineOperatorContext);
}
