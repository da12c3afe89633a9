namespace Pritador.ExpressionEngine;

/// <summary>
/// Base of the errors raised while parsing, compiling or evaluating an expression.
/// </summary>
public class ExpressionException : Exception
{
    public ExpressionException(string message)
        : base(message) { }

    public ExpressionException(string message, Exception innerException)
        : base(message, innerException) { }
}
