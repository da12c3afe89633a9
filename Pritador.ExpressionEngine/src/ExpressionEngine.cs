using System.Collections.Immutable;
using Pritador.ExpressionEngine.Runtime;

namespace Pritador.ExpressionEngine;

/// <summary>
/// Represents an expression function.
/// </summary>
/// <param name="context"></param>
/// <returns></returns>
public delegate Value ExpressionFunction(ExpressionRuntimeContext context);
