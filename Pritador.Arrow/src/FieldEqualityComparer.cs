/*
 * Treats two Arrow fields as equal when name, type id and nullability all match; the hash mixes
 * the same three values, so equal fields hash alike.
 */
using System.Collections.Generic;
using Apache.Arrow;
using Apache.Arrow.Types;

namespace Pritador.Arrow;

public class FieldEqualityComparer : EqualityComparer<Field>
{
    public static readonly FieldEqualityComparer Instance = new();
    
    public override bool Equals(Field? x, Field? y)
    {
        if (x == null && y == null) return true;
        if (x == null || y == null) return false;

        var nameEqual = x.Name == y.Name;
        // Only TypeId is compared, so parameters such as a timestamp's unit do not count.
        var typeEqual = x.DataType.TypeId == y.DataType.TypeId;
        var nullabilityEqual = x.IsNullable == y.IsNullable;

        return nameEqual && typeEqual && nullabilityEqual;
    }

    public override int GetHashCode(Field obj)
    {
        if (obj == null) return 0;

        return (obj.DataType.TypeId, obj.Name, obj.IsNullable).GetHashCode();
    }
}
