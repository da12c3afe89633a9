/*
 * Writes generated source text for a pipeline compilation to a TextWriter.
 */
namespace Pritador.Fusion.Pipeline.Compiler.Infrastructure;

public interface ISourceGenerator
{
	Task GenerateAsync(TextWriter writer, PipelineCompilation compilation, CancellationToken cancellationToken);
}
