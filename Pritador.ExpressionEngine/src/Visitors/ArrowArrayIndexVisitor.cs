/*
 * Reads one row of an Arrow array as an expression Value through the visitor pattern.
 * GetValueAtIndex stores the row index in a field, lets the array dispatch to its matching Visit
 * overload, and returns the value that overload stored. Numbers become NumberValue (booleans as 1
 * or 0), strings and timestamps become StringValue, and list rows become an ArrayValue of the
 * sliced child values. Because the index and the result live in fields, one instance must not
 * serve two calls at once.
 */
using Apache.Arrow;
using Pritador.ExpressionEngine.Runtime;
using Pritador.ExpressionEngine.Runtime.Values;
using Pritador.Arrow;
using System;

namespace Pritador.ExpressionEngine.Visitors;

public class ArrowArrayIndexVisitor :
    IArrowArrayVisitor<BooleanArray>,
    IArrowArrayVisitor<UInt8Array>,
    IArrowArrayVisitor<Int8Array>,
    IArrowArrayVisitor<UInt16Array>,
    IArrowArrayVisitor<Int16Array>,
    IArrowArrayVisitor<UInt32Array>,
    IArrowArrayVisitor<Int32Array>,
    IArrowArrayVisitor<UInt64Array>,
    IArrowArrayVisitor<Int64Array>,
    IArrowArrayVisitor<FloatArray>,
    IArrowArrayVisitor<DoubleArray>,
    IArrowArrayVisitor<StringArray>,
    IArrowArrayVisitor<TimestampArray>,
    IArrowArrayVisitor<ListArray>
{
    int _index;
    Value _result;
    public Value GetValueAtIndex(int index, IArrowArray array)
    {
        // For example, a length of 3 allows indices 0 to 2; index 3 throws with the message range
        // "0 - 2".
        if (array.Length <= index)
            throw new IndexOutOfRangeException($"Row index <{index}> is out of range. The row index must be between 0 - {array.Length - 1} inclusive");

        _index = index;
        array.Accept(this);
        return _result;
    }

    void SetResult(double value) => _result = new NumberValue(value);

    public void Visit(BooleanArray array) => SetResult(array.GetValue(_index) == true ? 1 : 0);

    /// <summary>
    /// A null slot yields default(T), i.e. 0, rather than a NullValue.
    /// </summary>
    T GetValue<T>(PrimitiveArray<T> array)
        where T : struct, IEquatable<T>
        => array.GetValue(_index) ?? default;

    public void Visit(UInt8Array array) => SetResult(GetValue(array));
    public void Visit(Int8Array array) => SetResult(GetValue(array));
    public void Visit(UInt16Array array) => SetResult(GetValue(array));
    public void Visit(Int16Array array) => SetResult(GetValue(array));
    public void Visit(UInt32Array array) => SetResult(GetValue(array));
    public void Visit(Int32Array array) => SetResult(GetValue(array));
    /// <summary>
    /// 64-bit values are widened to double, which is exact only up to 2^53.
    /// </summary>
    public void Visit(UInt64Array array) => SetResult(GetValue(array));
    public void Visit(Int64Array array) => SetResult(GetValue(array));
    public void Visit(FloatArray array) => SetResult(GetValue(array));
    public void Visit(DoubleArray array) => SetResult(GetValue(array));
    public void Visit(StringArray array) => _result = new StringValue(array.GetStringSafe(_index));
    /// <summary>
    /// A null timestamp gives a StringValue holding null.
    /// </summary>
    public void Visit(TimestampArray array) => _result = new StringValue(array.GetTimestamp(_index)?.ToString());
    public void Visit(ListArray array) => _result = new ArrayValue(array.GetSlicedValues(_index));
    /// <summary>
    /// The fallback for array types without a typed overload above.
    /// </summary>
    public void Visit(IArrowArray array) => throw new NotSupportedException($"Array type <{array.Data.DataType.TypeId}> is not supported");
}
