/*
 * Wraps an Arrow RecordBatch as an expression value. Unlike ArrayValue, its Value has a setter, so
 * the batch can be replaced after construction.
 */
using Apache.Arrow;
using Pritador.ExpressionEngine.Runtime.Values;

namespace Pritador.ExpressionEngine.Runtime;

public class RecordBatchValue(RecordBatch value) : Value
{
    public RecordBatch Value { get; set; } = value;

    public override KnownTypeId GetTypeId() => TypeId;
    public static readonly KnownTypeId TypeId = KnownTypeId.RecordBatch;
}
