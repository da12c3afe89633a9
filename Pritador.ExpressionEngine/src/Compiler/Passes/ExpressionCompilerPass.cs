/*
 * Base for compiler passes, each acting on a shared ExpressionCompilerContext.
 */
namespace Pritador.ExpressionEngine.Compiler.Passes;

public abstract class ExpressionCompilerPass
{
    public abstract void Execute(ExpressionCompilerContext context);
}
