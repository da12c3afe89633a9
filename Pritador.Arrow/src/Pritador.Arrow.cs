/*
 * Extension methods for Apache Arrow's RecordBatch.Builder that build a batch by copying the
 * columns of an existing RecordBatch, swapping one column or adding generated ones, or that append
 * one-row columns from single .NET values. Every method adds its columns to the builder and
 * returns the same builder, so calls can be chained before the batch is built.
 */
using Apache.Arrow;
using Apache.Arrow.Types;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace Pritador.Arrow;

public static class RecordBatchBuilderExtensions
{
    /// <summary>
    /// Called by Enrich with the row count the new column must have.
    /// </summary>
    public delegate IArrowArray ArrayGenerator(int length);
    /// <summary>
    /// Copies every column of data in schema order. A column is swapped for output only when it is
    /// the very same array instance as input (reference comparison); if input is not a column of
    /// data, the copy is unchanged.
    /// </summary>
    public static RecordBatch.Builder Transform(this RecordBatch.Builder builder, RecordBatch data, IArrowArray input, IArrowArray output)
    {
        for (int i = 0; i < data.Schema.Fields.Count; i++)
        {
            var field = data.Schema.GetFieldByIndex(i);
            var array = data.Column(i);
            builder.Append(field.Name, field.IsNullable, array == input ? output : array);
        }
        return builder;
    }

    public static RecordBatch.Builder Enrich(this RecordBatch.Builder builder, RecordBatch data, params ValueTuple<string, ArrayGenerator>[] columns)
    {
        // An empty batch with no fields is still allowed and gets one-row generated columns (see
        // the length below).
        if (data.Length == 0 && data.Schema.Fields.Any())
        {
            throw new InvalidOperationException("Cannot enrich a dataset that has zero rows and a defined schema");
        }
        // Compares each schema key with every requested column name, so the message lists all
        // clashes at once, for example <a,b>.
        var duplicateColumns = data.Schema.Fields.Where(f => columns.Any(c => f.Key == c.Item1));
        if (duplicateColumns.Any())
        {
            throw new InvalidOperationException($"Column/s <{string.Join(',', duplicateColumns.Select(x => x.Key))}> already exist");
        }
        for (int i = 0; i < data.Schema.Fields.Count; i++)
        {
            var field = data.Schema.GetFieldByIndex(i);
            var array = data.Column(i);
            builder.Append(field.Name, field.IsNullable, array);
        }
        // Generators get the batch's row count, or 1 when there are no rows: a 3-row batch gives
        // 3, an empty field-less batch gives 1.
        var length = Math.Max(1, data.Length);
        foreach (var (key, value) in columns)
        {
            var array = value(length);
            // A new column is marked nullable only when the generated array actually holds nulls.
            builder.Append(key, array.NullCount > 0, array);
        }
        return builder;
    }

    /// <summary>
    /// Turns a member access such as () =&gt; item.Count into a one-row column named after the
    /// member ("Count"); any other lambda body leaves the builder unchanged.
    /// </summary>
    public static RecordBatch.Builder Append<T>(this RecordBatch.Builder builder, Expression<Func<T>> expr)
    {
        if (expr is not LambdaExpression lambda)
        {
            throw new InvalidOperationException("unsupported expression type");
        }
        if (lambda.Body is not MemberExpression body)
        {
            return builder;
        }
        var columnName = body.Member.Name;
        var nullable = IsNullable(typeof(T));
        var type = Type.GetTypeCode(typeof(T));
        // Runs the lambda once; dynamic defers the choice of the builder's Append overload to run
        // time.
        dynamic value = expr.Compile()();
        switch (type)
        {
            case TypeCode.Int32:
                builder.Append(columnName, nullable, array => array.Int32(x => x.Append(value)));
                break;
            case TypeCode.Double:
                builder.Append(columnName, nullable, array => array.Double(x => x.Append(value)));
                break;
            case TypeCode.Boolean:
                builder.Append(columnName, nullable, array => array.Boolean(x => x.Append(value)));
                break;
            // Types other than Int32, Double and Boolean add no column.
            default: break;
        }
        return builder;
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static T GetValue<T>(object? value) where T : struct
    {
        return (T)(value ?? default(T));
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static T GetValue<T>(object? value, Func<T> getDefault) where T : class
    {
        return (T)(value ?? getDefault());
    }

    /// <summary>
    /// Adds a one-row column whose Arrow type comes from the runtime type code of value. value must
    /// not be null, because GetType is called on it.
    /// </summary>
    public static RecordBatch.Builder AppendValue(this RecordBatch.Builder builder, object value, string columnName, bool nullable = false)
    {
        var type = Type.GetTypeCode(value.GetType());
        switch (type)
        {
            case TypeCode.Boolean:
                builder.Append(columnName, nullable, b => b.Boolean(a => a.Append(GetValue<bool>(value))));
                break;
            case TypeCode.Byte:
                builder.Append(columnName, nullable, b => b.UInt8(a => a.Append(GetValue<byte>(value))));
                break;
            case TypeCode.SByte:
                builder.Append(columnName, nullable, b => b.Int8(a => a.Append(GetValue<sbyte>(value))));
                break;
            case TypeCode.Char:
                // Chars are stored as their UTF-16 code in an Int16 column, so 'A' becomes 65.
                builder.Append(columnName, nullable, b => b.Int16(a => a.Append((short)(char)value)));
                break;
            case TypeCode.Int16:
                builder.Append(columnName, nullable, b => b.Int16(a => a.Append(GetValue<short>(value))));
                break;
            case TypeCode.Int32:
                builder.Append(columnName, nullable, b => b.Int32(a => a.Append(GetValue<int>(value))));
                break;
            case TypeCode.Int64:
                builder.Append(columnName, nullable, b => b.Int64(a => a.Append(GetValue<long>(value))));
                break;
            case TypeCode.UInt16:
                builder.Append(columnName, nullable, b => b.UInt16(a => a.Append(GetValue<ushort>(value))));
                break;
            case TypeCode.UInt32:
                builder.Append(columnName, nullable, b => b.UInt32(a => a.Append(GetValue<UInt32>(value))));
                break;
            case TypeCode.UInt64:
                builder.Append(columnName, nullable, b => b.UInt64(a => a.Append(GetValue<UInt64>(value))));
                break;
            case TypeCode.Single:
                builder.Append(columnName, nullable, b => b.Float(a => a.Append(GetValue<float>(value))));
                break;
            case TypeCode.Double:
                builder.Append(columnName, nullable, b => b.Double(a => a.Append(GetValue<double>(value))));
                break;
            case TypeCode.String:
                builder.Append(columnName, nullable, b => b.String(a => a.Append(GetValue(value,() => string.Empty))));
                break;
            case TypeCode.DateTime:
                // DateTime is converted to DateTimeOffset before it is appended as a timestamp.
                builder.Append(columnName, nullable, b => b.Timestamp(a => a.Append((DateTimeOffset)GetValue<DateTime>(value))));
                break;
            // Type codes such as Decimal or Object are rejected.
            default: throw new ArgumentException($"Unsupported data type '{type}'");

        }
        return builder;
    }

    /// <summary>
    /// True only for Nullable&lt;T&gt; types such as int?, not for reference types.
    /// </summary>
    static bool IsNullable(Type type) => Nullable.GetUnderlyingType(type) is not null;
}
