using Pritador.ExpressionEngine.Compiler.Passes;

namespace Pritador.ExpressionEngine.Compiler;

/// <summary>
/// Represents the options for the <see cref="ExpressionCompiler"/>.
/// </summary>
public class ExpressionCompilerOptions
{
    /// <summary>
    /// A default set of options.
    /// </summary>
    public static ExpressionCompilerOptions Default => new()
    {
    };

    /// <summary>
    /// Set whether optimizations should be applied.
    /// </summary>
    public bool Optimize { get; set; }

    /// <summary>
    /// Instantiates <see cref="ExpressionCompilerOptions"/>.
    /// </summary>
    public ExpressionCompilerOptions()
    {
        // Set in the constructor, so every new instance, including Default, optimizes unless told
        // otherwise.
        Optimize = true;
    }
}
