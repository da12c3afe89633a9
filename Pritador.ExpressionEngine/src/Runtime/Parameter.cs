using Pritador.ExpressionEngine.Runtime.Values;

namespace Pritador.ExpressionEngine.Runtime;

/// <summary>
/// A Parameter is a two-element tuple.
/// It consists of a name and a value type.
/// </summary>
/// <param name="Name">An unmodified name, ex: Age or "Hire Date"</param>
public record Parameter(string Name, KnownTypeId ValueType);
