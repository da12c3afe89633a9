/*
 * Defines what expressions can call on Arrow array values: indexing, slice, first, last and join,
 * plus the length, offset and nullCount properties. Each handler receives the runtime context and
 * the receiver, checks the receiver with Expect, and pops its arguments from the context stack.
 * Arguments are popped last parameter first, so the Pop calls must list the parameters in reverse
 * order. The definition is built on first access to TypeDefinition.
 */
using Apache.Arrow;
using Pritador.Arrow;
using Pritador.ExpressionEngine.Runtime.Values;
using Pritador.ExpressionEngine.Visitors;

namespace Pritador.ExpressionEngine.Runtime.TypeDefinitions;

public static class ArrayTypeDefinitions
{
    public static readonly Lazy<ObjectDefinition> TypeDefinition = new(GetDefinition);

    private static ObjectDefinition GetDefinition() =>
        new ObjectDefinition.Builder()
            .Method(b => b.Name("$_index")
                .Parameter("index", KnownTypeId.Number)
                .Invoke(Index))
            .Method(b => b
                .Name("slice")
                .Parameter("startIndex", KnownTypeId.Number)
                .Parameter("length", KnownTypeId.Number)
                .Invoke(Slice))
            .Method(b => b
                .Name("first")
                .Invoke(First))
            .Method(b => b
                .Name("last")
                .Invoke(Last))
            .Method(b => b
                .Name("join")
                .Parameter("delimiter", KnownTypeId.String)
                .Invoke(Join))
            
            .Property("length", GetLength)
            .Property("offset", GetOffset)
            .Property("nullCount", GetNullCount)
            .Build();

    /// <summary>
    /// Handles "$_index". The popped number is cast to int, and the element is read through
    /// ArrowArrayIndexVisitor after the visitor has visited the array.
    /// </summary>
    private static Value Index(ExpressionRuntimeContext ctx, Value value)
    {
        var arr = value.Expect<ArrayValue>();
        var index = ctx.Pop<NumberValue>();

        var arrVisitor = new ArrowArrayIndexVisitor();
        arr.Value.Accept(arrVisitor);

        return arrVisitor.GetValueAtIndex((int)index.Value, arr.Value);
    }

    /// <summary>
    /// length, offset and nullCount are read directly from the Arrow array. offset is the array's
    /// start position within its buffers, which is nonzero for a sliced array.
    /// </summary>
    private static Value GetLength(ExpressionRuntimeContext ctx, Value value)
    {
        var arr = value.Expect<ArrayValue>();
        return new NumberValue(arr.Value.Length);
    }

    private static Value GetOffset(ExpressionRuntimeContext ctx, Value value)
    {
        var arr = value.Expect<ArrayValue>();
        return new NumberValue(arr.Value.Offset);
    }

    private static Value GetNullCount(ExpressionRuntimeContext ctx, Value value)
    {
        var arr = value.Expect<ArrayValue>();
        return new NumberValue(arr.Value.NullCount);
    }

    private static Value Slice(ExpressionRuntimeContext ctx, Value value)
    {
        var arr = value.Expect<ArrayValue>();
        // length is the last declared parameter, so it sits on top of the stack and is popped
        // before startIndex. For slice(2, 3), 3 is popped first, then 2.
        var length = ctx.Pop<NumberValue>();
        var startIndex = ctx.Pop<NumberValue>();

        // The receiver is cast to the concrete Apache.Arrow.Array to reach Slice(offset, length),
        // and the result is wrapped in a new ArrayValue.
        return new ArrayValue((arr.Value as Apache.Arrow.Array).Slice((int)startIndex.Value, (int)length.Value));
    }

    private static Value First(ExpressionRuntimeContext ctx, Value value)
    {
        var arr = value.Expect<ArrayValue>();
        var visitor = new ArrowArrayIndexVisitor(); 

        return visitor.GetValueAtIndex(0, arr.Value);
    }

    private static Value Last(ExpressionRuntimeContext ctx, Value value)
    {
        var arr = value.Expect<ArrayValue>();
        var visitor = new ArrowArrayIndexVisitor();

        // For an empty array the index passed here is -1.
        return visitor.GetValueAtIndex(arr.Value.Length - 1, arr.Value);
    }

    private static Value Join(ExpressionRuntimeContext ctx, Value value)
    {
        var arr = value.Expect<ArrayValue>();
        var delimiter = ctx.Pop<StringValue>();

        var builder = new System.Text.StringBuilder();

        // The delimiter goes only between elements. ["a","b","c"] with "," gives "a,b,c", a single
        // element gives just that element, and an empty array gives an empty string.
        for (int i = 0; i < arr.Value.Length; i++)
        {
            builder.Append(arr.Value.GetValue(i));
            if (i < arr.Value.Length - 1)
            {
                builder.Append(delimiter.Value);
            }
        }
        
        return new StringValue(builder.ToString());
    }
}
