/*
 * Defines what expressions can do with record batch values: pick a column by name or position,
 * take a subset, take the first or last column, and read the row and column counts. Columns are
 * returned as ArrayValue, so ArrayTypeDefinitions handles any further access. Arguments are popped
 * from the context stack last parameter first.
 */
using Pritador.Arrow;
using Pritador.ExpressionEngine.Runtime.Values;

namespace Pritador.ExpressionEngine.Runtime.TypeDefinitions;

public static class RecordBatchTypeDefinitions
{
    public static readonly Lazy<ObjectDefinition> TypeDefinition = new(GetDefinition);

    private static ObjectDefinition GetDefinition() =>
        new ObjectDefinition.Builder()
            .Method(
                b => b.Name("$_index")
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

            .Property("length", GetLength)
            .Property("columnCount", GetColumnCount)
            .Build();
    
    /// <summary>
    /// RecordBatch.Length is the number of rows; the number of columns comes from GetColumnCount.
    /// </summary>
    private static Value GetLength(ExpressionRuntimeContext ctx, Value value)
    {
        var recordBatch = value.Expect<RecordBatchValue>();
        return new NumberValue(recordBatch.Value.Length);
    }

    private static Value GetColumnCount(ExpressionRuntimeContext ctx, Value value)
    {
        var recordBatch = value.Expect<RecordBatchValue>();
        return new NumberValue(recordBatch.Value.ColumnCount);
    }

    /// <summary>
    /// "$_index" declares no typed parameter, so the popped value is checked here and may be either
    /// a string or a number.
    /// </summary>
    private static Value Index(ExpressionRuntimeContext ctx, Value value)
    {
        var recordBatch = value.Expect<RecordBatchValue>();
        var index = ctx.Pop();
        
        if(index is StringValue s)
        {
            if(!recordBatch.Value.Schema.Fields.ContainsKey(s.Value))
            {
                // ExpressionTemplateEvaluator rewraps this KeyNotFoundException into an
                // ExpressionRuntimeException that keeps this message.
                throw new KeyNotFoundException("Column <" + s.Value + "> not found");
            }
            
            return new ArrayValue(recordBatch.Value.Column(s.Value));
        }

        // Anything other than a string must be a number, or Expect throws
        // ExpressionInvalidTypeException. For example, index 2 on a three-column batch returns the
        // third column.
        var intIndex = (int)index.Expect<NumberValue>().Value;

        if(intIndex >= recordBatch.Value.ColumnCount)
        {
            throw new IndexOutOfRangeException($"Column index <{intIndex}> is out of range. The column index must be between 0 - {recordBatch.Value.ColumnCount - 1} inclusive");
        }

        return new ArrayValue(recordBatch.Value.Column(intIndex));
    }

    private static Value Slice(ExpressionRuntimeContext ctx, Value value)
    {
        var recordBatch = value.Expect<RecordBatchValue>();
        // length is the last declared parameter, so it is popped before startIndex.
        var length = ctx.Pop<NumberValue>();
        var startIndex = ctx.Pop<NumberValue>();
        
        return new RecordBatchValue(recordBatch.Value.Subset((int)startIndex.Value, (int)length.Value));
    }

    private static Value First(ExpressionRuntimeContext ctx, Value value)
    {
        var recordBatch = value.Expect<RecordBatchValue>();        
        // first and last return columns, not rows: Column(0) here and Column(ColumnCount - 1)
        // below.
        return new ArrayValue(recordBatch.Value.Column(0));
    }
    
    private static Value Last(ExpressionRuntimeContext ctx, Value value)
    {
        var recordBatch = value.Expect<RecordBatchValue>();        
        // With zero columns this asks for column -1.
        return new ArrayValue(recordBatch.Value.Column(recordBatch.Value.ColumnCount - 1));
    }      
}
