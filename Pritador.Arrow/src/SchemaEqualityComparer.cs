/*
 * Compares Arrow schemas position by position with FieldEqualityComparer, so the same fields in
 * another order make schemas unequal. The hash adds each field through that comparer in order, so
 * schemas that compare equal hash alike.
 */
using System;
using Apache.Arrow;
using System.Collections.Generic;
using System.Linq;

namespace Pritador.Arrow;

public class SchemaEqualityComparer : EqualityComparer<Schema>
{
    public static readonly SchemaEqualityComparer Instance = new();
    
    public override bool Equals(Schema? x, Schema? y)
    {
        // Unlike FieldEqualityComparer, null on both sides counts as unequal here.
        if (x == null || y == null) return false;

        if (x.Fields.Count != y.Fields.Count) return false;

        // Compare fields by index
        // Don't compare metadata
        for (var i = 0; i < x.Fields.Count; i++)
        {
            var xf = x.GetFieldByIndex(i);
            var yf = y.GetFieldByIndex(i);

            if (!FieldEqualityComparer.Instance.Equals(xf, yf))
                return false;
        }

        return true;
    }
    
    public override int GetHashCode(Schema schema)
    {
        if (!schema.Fields.Any()) return 0;

        return schema.Fields.Values.Aggregate(
            new HashCode(),
            (hasher, field) 
                =>
            {
                // HashCode is a struct, so each step must return the updated copy for Aggregate to
                // carry forward.
                hasher.Add(field, FieldEqualityComparer.Instance);
                return hasher;
            })
            .ToHashCode();
    }
}
