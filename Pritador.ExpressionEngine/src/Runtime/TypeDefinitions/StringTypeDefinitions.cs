/*
 * Defines string methods for expressions: character indexing, trim, slice, first, last and split,
 * plus a length property. Positions come from number arguments cast to int and are passed to
 * string.Substring. An out-of-range position therefore raises ArgumentOutOfRangeException, which
 * ExpressionTemplateEvaluator rewraps with the same message.
 */
using System.Linq;
using Apache.Arrow;
using Apache.Arrow.Types;
using Pritador.Arrow;
using Pritador.ExpressionEngine.Runtime.Values;

namespace Pritador.ExpressionEngine.Runtime.TypeDefinitions;

public static class StringTypeDefinitions
{
    public static readonly Lazy<ObjectDefinition> TypeDefinition = new(GetDefinition);

    private static ObjectDefinition GetDefinition() =>
        new ObjectDefinition
        .Builder()
        .Method(b => b.Name("$_index")
            .Parameter("index", KnownTypeId.Number)
            .Invoke(Index))
        .Method(b => b
            .Name("trim")
            .Invoke(Trim))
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
            .Name("split")
            .Parameter("splitChar", KnownTypeId.String)
            .Invoke(Split))
            
        .Property("length", GetLength)
        .Build();

    private static Value Index(ExpressionRuntimeContext ctx, Value value)
    {
        var str = value.Expect<StringValue>();
        var index = ctx.Pop<NumberValue>();

        // Returns a one-character string rather than a char, so "abc" at index 1 gives "b".
        return new StringValue(str.Value.Substring((int)index.Value, 1));
    }

    private static Value GetLength(ExpressionRuntimeContext ctx, Value value)
    {
        var str = value.Expect<StringValue>();
        return new NumberValue(str.Value.Length);
    }

    private static Value Slice(ExpressionRuntimeContext ctx, Value value)
    {
        var str = value.Expect<StringValue>();
        // length is the last parameter and is popped first. "hello".slice(1, 3) gives "ell".
        var length = ctx.Pop<NumberValue>();
        var startIndex = ctx.Pop<NumberValue>();

        return new StringValue(str.Value.Substring((int)startIndex.Value, (int)length.Value));
    }

    public static Value Split(ExpressionRuntimeContext ctx, Value value)
    {
        var str = value.Expect<StringValue>();
        var splitChar = ctx.Pop<StringValue>();

        // Splits on the whole separator string, not on each of its characters.
        var split = str.Value.Split(splitChar.Value);
        var builder = new Apache.Arrow.ListArray.Builder(StringType.Default);

        // All parts go into a single list entry. The result is an array of length 1 whose one
        // element is the list of parts, so "a,b" split on "," gives [["a","b"]].
        builder.Append().ValueBuilder.Cast<StringArray.Builder>().AppendRange(split);
        return new ArrayValue(builder.Build());
    }

    private static Value Trim(ExpressionRuntimeContext ctx, Value value)
    {
        var str = value.Expect<StringValue>();
        return new StringValue(str.Value.Trim());
    }

    private static Value First(ExpressionRuntimeContext ctx, Value value)
    {
         var str = value.Expect<StringValue>();
        // Enumerable.First on an empty string throws InvalidOperationException, which the
        // evaluator reports as "Unexpected error".
        return new StringValue(str.Value.First().ToString());
    }
    
    private static Value Last(ExpressionRuntimeContext ctx, Value value)
    {
         var str = value.Expect<StringValue>();
        // Likewise, Enumerable.Last throws InvalidOperationException on an empty string.
        return new StringValue(str.Value.Last().ToString());
    }
}
