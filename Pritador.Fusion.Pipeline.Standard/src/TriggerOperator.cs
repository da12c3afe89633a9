/*
 * Routes each incoming batch to Triggered or NotTriggered by comparing one column against a stored
 * baseline batch. The mode can be change, rise, fall, distance, or Always. InitializeAsync reads
 * the options and chooses how the baseline is saved, so it must run before ExecuteAsync.
 * ExecuteAsync holds the state lock while it loads State, evaluates the column through
 * ValueVisitor, applies the reset rule that decides whether the next batch may trigger, and
 * commits. While triggering is blocked, nothing is evaluated and the baseline stays unchanged.
 * Every batch is emitted, and the selector tells whether it triggered.
 */
using Apache.Arrow;
using Pritador.Arrow;
using Pritador.Arrow.Algorithms;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;
using System;
using System.Threading;
using System.Threading.Tasks;

#pragma warning disable CA1822
namespace Pritador.Fusion.Pipeline.Standard;

public class TriggerOperator : BasePipelineOperator
{
    /// <summary>
    /// Persisted state. PreviousData is the baseline batch, CanTrigger gates evaluation, and
    /// ResetCount with LastResetTimestamp drive the Count and Time resets. A new state can trigger
    /// at once, and its reset clock starts when it is created.
    /// </summary>
    public class State
    {
        public RecordBatch PreviousData { get; set; }
        public bool CanTrigger { get; set; }
        public uint ResetCount { get; set; }
        public DateTime LastResetTimestamp { get; set; }

        public State()
        {
            CanTrigger = true;
            LastResetTimestamp = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// ResetThreshold is a batch count for Count reset and milliseconds for Time reset. SeedValue
    /// supplies a baseline when none is stored, and DistanceThreshold is used only by Distance
    /// mode.
    /// </summary>
    public class Options
    {
        public string ColumnName { get; set; }
        public TriggerMode TriggerMode { get; set; }
        public TriggerResetBehavior TriggerResetBehavior { get; set; }
        public bool CompareWithLastEmittedValue { get; set; }
        public double DistanceThreshold { get; set; }
        public string SeedValue { get; set; }
        public int ResetThreshold { get; set; }
    }

    public enum TriggerMode
    {
        Delta,
        Rising,
        Falling,
        Distance,
        Always
    }

    public enum TriggerResetBehavior
    {
        Immediate,
        Count,
        Time
    }

    /// <summary>
    /// Compares one column of the current batch with the same column of the previous batch; after
    /// Accept, IsTriggered holds the result.
    /// </summary>
    private class ValueVisitor :
        IArrowArrayVisitor<FloatArray>,
        IArrowArrayVisitor,
        IArrowArrayVisitor<StringArray>,
        IArrowArrayVisitor<DoubleArray>,
        IArrowArrayVisitor<Int8Array>,
        IArrowArrayVisitor<Int16Array>,
        IArrowArrayVisitor<Int32Array>,
        IArrowArrayVisitor<Int64Array>,
        IArrowArrayVisitor<UInt8Array>,
        IArrowArrayVisitor<UInt16Array>,
        IArrowArrayVisitor<UInt32Array>,
        IArrowArrayVisitor<UInt64Array>,
        IArrowArrayVisitor<BooleanArray>
    {
        private IPipelineOperatorContext Context { get; }
        private Options Options { get; }
        private RecordBatch PreviousRecordBatch { get; }
        public bool IsTriggered { get; private set; }
        private string ColumnName { get; }

        public ValueVisitor(IPipelineOperatorContext context, Options options, string columnName, RecordBatch previousRecordBatch)
        {
            Context = context;
            Options = options;
            ColumnName = columnName;
            PreviousRecordBatch = previousRecordBatch;
            IsTriggered = false;
        }

        /// <summary>
        /// Puts previous on the left: Delta fires on inequality, Rising when previous &lt; current,
        /// Falling when previous &gt; current, and Distance when |previous - current| reaches
        /// DistanceThreshold. Example: Distance 2 with previous 10.0 and current 12.5 gives 2.5
        /// &gt;= 2, so it fires. Any other mode logs an error and gives false.
        /// </summary>
        private bool Evaluate<T>(T previous, T current)
        {
            switch (Options.TriggerMode)
            {
                case TriggerMode.Delta:
                    return Operation.NotEqual(previous, current);
                case TriggerMode.Rising:
                    return Operation.LessThan(previous, current);
                case TriggerMode.Falling:
                    return Operation.GreaterThan(previous, current);
                case TriggerMode.Distance:
                    return Operation.GreaterThanEqualTo(Operation.Abs(Operation.Subtract(previous, current)), Operation.Cast<double, T>(Options.DistanceThreshold));
                default:
                    Context.Error("Invalid trigger mode selected.");
                    return false;
            }
        }

        /// <summary>
        /// Compares ordinally and ignores case, so "abc" and "ABC" count as equal for Delta. Rising
        /// and Falling follow ordinal sort order, and other modes log an error.
        /// </summary>
        private bool Evaluate(string previous, string current)
        {
            var result = StringComparer.OrdinalIgnoreCase.Compare(previous, current);

            switch (Options.TriggerMode)
            {
                case TriggerMode.Delta:
                    return result != 0;
                case TriggerMode.Rising:
                    return result < 0;
                case TriggerMode.Falling:
                    return result > 0;
                default:
                    Context.Error($"String value trigger does not support {Options.TriggerMode}");
                    return false;
            }
        }

        public void Visit(FloatArray array) => VisitPrimitiveArray<float, FloatArray>(array);
        public void Visit(DoubleArray array) => VisitPrimitiveArray<double, DoubleArray>(array);
        public void Visit(Int8Array array) => VisitPrimitiveArray<sbyte, Int8Array>(array);
        public void Visit(Int16Array array) => VisitPrimitiveArray<short, Int16Array>(array);
        public void Visit(Int32Array array) => VisitPrimitiveArray<int, Int32Array>(array);
        public void Visit(Int64Array array) => VisitPrimitiveArray<long, Int64Array>(array);
        public void Visit(UInt8Array array) => VisitPrimitiveArray<byte, UInt8Array>(array);
        public void Visit(UInt16Array array) => VisitPrimitiveArray<ushort, UInt16Array>(array);
        public void Visit(UInt32Array array) => VisitPrimitiveArray<uint, UInt32Array>(array);
        public void Visit(UInt64Array array) => VisitPrimitiveArray<ulong, UInt64Array>(array);
        public void Visit(BooleanArray array) => VisitBooleanArray(array);
        public void Visit(StringArray array) => VisitStringArray(array);

        /// <summary>
        /// Tests every current value against every previous value and stops at the first pair that
        /// passes. Example for Rising: with previous [5] and current [3, 7], 5 &lt; 3 fails and 5
        /// &lt; 7 passes, so it triggers. Without a previous batch it triggers at once; if the
        /// previous column has a different array type, it logs an error and does not trigger.
        /// </summary>
        private void VisitGenericArray<T, TArray>(TArray array, Func<int, TArray, T> getValueAtIndex, Func<TArray, int> getLength, Func<T, T, bool> evaluate)
            where TArray : IArrowArray
        {
            if (PreviousRecordBatch == null)
            {
                IsTriggered = true;
                return;
            }

            var previousValues = PreviousRecordBatch.Column(ColumnName);
            if (previousValues is not TArray previousArray)
            {
                Context.Error($"Previous data column <{ColumnName}> was not a <{array.GetReadableArrayType()}>");
                return;
            }

            for (var i = 0; i < getLength(array); i++)
            {
                for (var n = 0; n < getLength(previousArray); n++)
                {
                    var currentValue = getValueAtIndex(i, array);
                    var previousValue = getValueAtIndex(n, previousArray);

                    if (!evaluate(previousValue, currentValue)) continue;

                    IsTriggered = true;
                    break;
                }

                if (IsTriggered) break;
            }
        }

        private void VisitPrimitiveArray<T, TArray>(TArray array)
            where T : struct, IEquatable<T>
            where TArray : PrimitiveArray<T>
        {
            VisitGenericArray<T, TArray>(array, 
                (index, values) => values.GetValue(index)!.Value,
                values => values.Length,
                (prev, current) => Evaluate(prev, current));
        }

        /// <summary>
        /// Booleans map to 1 and 0, so Rising fires on a change from false to true and Falling on a
        /// change from true to false.
        /// </summary>
        private void VisitBooleanArray(BooleanArray array)
        {
            VisitGenericArray<int, BooleanArray>(array,
                (index, values) => values.GetValue(index) == true ? 1 : 0,
                values => values.Length,
                (prev, current) => Evaluate(prev, current));
        }

        private void VisitStringArray(StringArray array)
        {
            VisitGenericArray<string, StringArray>(array, 
                (index, values) => values.GetStringSafe(index),
                values => values.Length,
                (prev, current) => Evaluate(prev, current));
        }

        /// <summary>
        /// Fallback for array types without a typed Visit: it logs the type and leaves the result
        /// untriggered.
        /// </summary>
        public void Visit(IArrowArray array)
        {
            var dataType = array?.Data.DataType.TypeId.ToHumanReadableString() ?? "null";
            Context.Error($"Unsupported data type '{dataType}' in input column");
            IsTriggered = false;
        }
    }

    public enum Selector
    {
        NotTriggered,
        Triggered
    }

    private Options _options;
    /// <summary>
    /// Chosen in InitializeAsync; it decides when PreviousData is replaced.
    /// </summary>
    private Action<State, RecordBatch, ValueVisitor> SaveState;

    /// <summary>
    /// ColumnName is required in every mode except Always.
    /// </summary>
    public override Task InitializeAsync(IPipelineOperatorContext context)
    {
        _options = context.Configuration<Options>();

        if (_options.TriggerMode != TriggerMode.Always && string.IsNullOrWhiteSpace(_options.ColumnName))
        {
            context.FatalError("Column name is required");
        }

        if (_options.CompareWithLastEmittedValue)
        {
            SaveState = SaveStateLastEmitValue;
        }
        else
        {
            SaveState = SaveStateLastValue;
        }

        return Task.CompletedTask;
    }

    public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        // Read, evaluate, update, commit and emit all run inside one state lock, and the state is
        // committed before the batch is emitted.
        await context.LockAsync(async stateContext =>
        {
            var now = DateTime.UtcNow;
            var state = await stateContext.GetAsync<State>();
            // While CanTrigger is false the column is not evaluated and SaveState is not called,
            // so the baseline does not change.
            var triggered = state.CanTrigger && EvaluateTrigger(context, state, data);

            if (triggered)
            {
                state.CanTrigger = false;
                state.ResetCount = 0;
                state.LastResetTimestamp = now;
            }

            // Sets whether the next batch may trigger. Example with Count and ResetThreshold 2: a
            // trigger sets the count to 0, then 0 >= 2 gives false and the count becomes 1. The
            // next batch gives 1 >= 2, false, and the count becomes 2. The one after gives 2 >= 2,
            // true, so two batches are skipped and the fourth is evaluated.
            switch (_options.TriggerResetBehavior)
            {
                case TriggerResetBehavior.Immediate:
                    state.CanTrigger = true;
                    break;
                case TriggerResetBehavior.Count:
                    state.CanTrigger = state.ResetCount >= _options.ResetThreshold;
                    state.ResetCount++;
                    break;
                case TriggerResetBehavior.Time:
                    // Evaluation reopens once ResetThreshold milliseconds have passed since the
                    // last trigger, or since the state was created if nothing has triggered yet.
                    state.CanTrigger = now >= state.LastResetTimestamp.AddMilliseconds(_options.ResetThreshold);
                    break;
            }

            await stateContext.CommitAsync(state);
            await context.EmitAsync(data, triggered ? Selector.Triggered : Selector.NotTriggered);
        });
    }

    /// <summary>
    /// Always mode triggers without reading any column. A missing column logs an error, and an
    /// empty column returns false without touching the state.
    /// </summary>
    private bool EvaluateTrigger(IPipelineOperatorContext context, State state, RecordBatch data)
    {
        if (_options.TriggerMode == TriggerMode.Always)
        {
            return true;
        }

        var column = data.Column(_options.ColumnName);
        if (column == null)
        {
            context.Error($"Column <{_options.ColumnName}> does not exist");
            return false;
        }

        if (column.Length > 0)
        {
            // With no baseline stored, the SeedValue string becomes a one-row string array.
            // CastVisitor receives it along with the input column's type id, and the result is
            // stored as PreviousData, so the first batch is compared with the seed instead of
            // triggering automatically.
            if (state.PreviousData == null && !string.IsNullOrWhiteSpace(_options.SeedValue))
            {
                var stringBuilder = new StringArray.Builder();
                var seededValue = stringBuilder.Append(_options.SeedValue).Build();

                var castVisitor = new CastVisitor();
                var builder = new RecordBatch.Builder();
                castVisitor.CastAndAppend(_options.ColumnName, builder, seededValue, data.Schema.GetFieldByName(_options.ColumnName).DataType.TypeId, null);
                state.PreviousData = builder.Build();
            }

            var visitor = new ValueVisitor(context, _options, _options.ColumnName, state.PreviousData);
            column.Accept(visitor);
            SaveState(state, data, visitor);

            return visitor.IsTriggered;
        }

        return false;
    }

    /// <summary>
    /// The baseline becomes every batch that was evaluated.
    /// </summary>
    private static void SaveStateLastValue(State valueTriggerState, RecordBatch data, ValueVisitor visitor)
    {
        valueTriggerState.PreviousData = data;
    }

    /// <summary>
    /// Only a batch that triggered becomes the baseline, so later batches are compared with the
    /// last triggering batch.
    /// </summary>
    private static void SaveStateLastEmitValue(State valueTriggerState, RecordBatch data, ValueVisitor visitor)
    {
        if (visitor.IsTriggered)
        {
            valueTriggerState.PreviousData = data;
        }
    }
}
#pragma warning restore CA1822
