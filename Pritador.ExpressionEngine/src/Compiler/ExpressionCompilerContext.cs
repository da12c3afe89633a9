using Pritador.ExpressionEngine.Syntax;

namespace Pritador.ExpressionEngine.Compiler;

/// <summary>
/// Implements the context for the expression compiler.
/// </summary>
public class ExpressionCompilerContext
{
    /// <summary>
    /// The generator for emitting bytecode.
    /// </summary>
    public ExpressionCodeGenerator CodeGen { get; }

    /// <summary>
    /// Exposes the resulting syntax tree.
    /// </summary>
    public SyntaxTree Syntax { get; }

    /// <summary>
    /// Instantiates <see cref="ExpressionCompilerContext"/>.
    /// </summary>
    /// <param name="syntax"></param>
    public ExpressionCompilerContext(SyntaxTree syntax)
    {
        // Each context owns its own generator, so instructions from separate compiles never mix.
        CodeGen = new();
        Syntax = syntax;
    }

    /// <summary>
    /// Builds the <see cref="ExpressionUnit"/> out of this context.
    /// </summary>
    /// <returns></returns>
    public ExpressionUnit Build()
    {
        // Passes must have emitted all code before this is called.
        return CodeGen.Generate();
    }
}
