/*
 * Wraps a .NET string as an expression value, with an implicit conversion from string.
 */
using Pritador.ExpressionEngine.Runtime.Values;

namespace Pritador.ExpressionEngine.Runtime;

public class StringValue : Value
{
    public string Value { get; }

    public static implicit operator StringValue(string value) => new StringValue(value);

    public StringValue(string value)
    {
        // A null string is stored as empty, so Value is never null and the string methods can use
        // it without a check.
        Value = value ?? string.Empty;
    }

    public override KnownTypeId GetTypeId() => TypeId;

    public override string ToString() => Value;
    
    public static readonly KnownTypeId TypeId = KnownTypeId.String;
}
