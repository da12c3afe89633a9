/*
 * Debugger modes; Running aliases Watching and Break aliases Paused.
 */
namespace Pritador.Fusion.Infrastructure.Domain.Pipelines;

public enum PipelineDebuggerMode
{
    Unknown,
    Watching,
    Paused,
    Running = Watching,
    Break = Paused,
}
