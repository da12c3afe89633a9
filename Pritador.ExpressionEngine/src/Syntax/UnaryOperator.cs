/*
 * Unary sign operators; Positive emits no code and folds to its operand.
 */
namespace Pritador.ExpressionEngine.Syntax;

public enum UnaryOperator
{
    Negative,
    Positive
}
