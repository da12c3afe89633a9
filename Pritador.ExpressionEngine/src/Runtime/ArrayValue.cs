/*
 * Wraps an Apache Arrow array as an expression value with the Array type id; ArrayTypeDefinitions
 * implements its methods and properties.
 */
using Apache.Arrow;
using Pritador.ExpressionEngine.Runtime.Values;

namespace Pritador.ExpressionEngine.Runtime;

public class ArrayValue(IArrowArray value) : Value
{
    public IArrowArray Value { get; } = value;

    public override KnownTypeId GetTypeId() => TypeId;
    public static readonly KnownTypeId TypeId = KnownTypeId.Array;
}
