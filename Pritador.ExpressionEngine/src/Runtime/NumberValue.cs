/*
 * Wraps a double as a runtime value whose reported type id is always Number.
 */
using Pritador.ExpressionEngine.Runtime.Values;

namespace Pritador.ExpressionEngine.Runtime;

public class NumberValue(double value) : Value
{
    public static readonly KnownTypeId TypeId = KnownTypeId.Number;
    public double Value { get; } = value;

    public override KnownTypeId GetTypeId() => TypeId;

    /// <summary>
    /// Uses the current culture, so 1.5 may print as "1,5".
    /// </summary>
    public override string ToString() => Value.ToString();
}
