/*
 * One compiler pass, run against PipelineCompiler's shared compilation context, returning a
 * boolean.
 */
namespace Pritador.Fusion.Pipeline.Compiler.Infrastructure;

internal interface IPipelineCompilerPass
{
	bool Compile(PipelineCompiler.CompilationContext compilationContext);
}
