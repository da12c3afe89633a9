/*
 * Result of a successful pipeline compilation: the options it ran with, the built module, and a
 * diagnostics list that starts empty.
 */
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Pipeline.Compiler.Ir;

namespace Pritador.Fusion.Pipeline.Compiler;

public class PipelineCompilation {
    public PipelineCompilerOptions Options { get; }

    public Module Module { get; }
    public IList<PipelineDiagnostic> Diagnostics { get; }

    public PipelineCompilation(PipelineCompilerOptions options, Module module) {
        Options = options;
        Module = module;

        Diagnostics = [];
    }
}
