/*
 * Represents the expression null. IsNull is overridden to true, Default gives a shared instance,
 * and the value prints as "<null>".
 */
namespace Pritador.ExpressionEngine.Runtime;

using Pritador.ExpressionEngine.Runtime.Values;

public class NullValue : Value
{
    public override bool IsNull => true;

    public override KnownTypeId GetTypeId() => TypeId;

    public static readonly KnownTypeId TypeId = KnownTypeId.Null;

    public static readonly NullValue Default = new();

    public override string ToString() => "<null>";
}
