/*
 * A runtime error tied to one parameter of a called function, recording the function name, the
 * parameter name and its zero-based index. The second constructor keeps the underlying exception
 * as the inner exception.
 */
using System;

namespace Pritador.ExpressionEngine.Runtime;

public class ExpressionParameterException : ExpressionRuntimeException
{
    public string MethodName { get; }
    public string ParameterName { get; }
    public int ParameterIndex { get; }

    public ExpressionParameterException(
        string functionName,
        string parameterName,
        int parameterIndex,
        string message) : base(message)
    {
        // The functionName argument is exposed as MethodName.
        MethodName = functionName;
        ParameterName = parameterName;
        ParameterIndex = parameterIndex;
    }

    public ExpressionParameterException(
        string functionName,
        string parameterName,
        int parameterIndex,
        string message,
        Exception ex) : base(message, ex)
    {
        MethodName = functionName;
        ParameterName = parameterName;
        ParameterIndex = parameterIndex;
    }
}
