/*
 * Compilation settings, carrying a single debug flag.
 */
namespace Pritador.Fusion.Pipeline.Compiler;

public class PipelineCompilerOptions {
    public bool Debug { get; set; }
}
