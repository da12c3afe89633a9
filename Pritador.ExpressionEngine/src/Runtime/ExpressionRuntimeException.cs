/*
 * An ExpressionException subtype whose two constructors pass the message, and optionally an inner
 * exception, to the base.
 */
using System;

namespace Pritador.ExpressionEngine.Runtime;

public class ExpressionRuntimeException : ExpressionException
{
    public ExpressionRuntimeException(string message)
        : base(message) { }

    public ExpressionRuntimeException(string message, Exception ex)
        : base(message, ex) { }
}
