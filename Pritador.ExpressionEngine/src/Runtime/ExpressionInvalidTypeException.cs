/*
 * A runtime error carrying the expected and actual type ids of a value.
 * ExpressionRuntimeContext.Pop<T> catches it and rethrows it with the function's parameter name
 * and position.
 */
using Pritador.ExpressionEngine.Runtime.Values;

namespace Pritador.ExpressionEngine.Runtime;

public class ExpressionInvalidTypeException : ExpressionRuntimeException
{
    public KnownTypeId ExpectedType { get; }
    public KnownTypeId ActualType { get; }

    public ExpressionInvalidTypeException(KnownTypeId expectedType, KnownTypeId actualType) : base($"Expected value {expectedType} but found {actualType}")
    {
        ExpectedType = expectedType;
        ActualType = actualType;
    }
}
