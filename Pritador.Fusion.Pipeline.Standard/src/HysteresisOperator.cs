/*
 * Filters a stream of record batches down to the rows where the rate of change of one value column
 * shifts by more than a threshold, and adds each emitted row's slope as an extra column. Each
 * batch runs under the context lock. The persisted State gives the previous value, the previous
 * slope and the last reported slope. SlopeCalculateVisitor measures each row against the previous
 * value, and ValueSetVisitor then writes the row's own value back for the next row. When a row
 * crosses the threshold, the row before it is emitted too if it was not already. State, including
 * a one-row copy of the batch's last row, is committed after each batch so crossings at batch
 * boundaries are caught.
 */
using System.Runtime.InteropServices;
using Apache.Arrow;
using Pritador.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Pipeline.Standard.Hysteresis;

namespace Pritador.Fusion.Pipeline.Standard;

public class HysteresisOperator : BasePipelineOperator
{
    public enum Selector
    {
        Success
    }

    private string _column => _options.ValueColumn;

    public class Options
    {
        public double RateChangeThreshold { get; set; }
        public string ValueColumn { get; set; }
        public string HysteresisColumn { get; set; }
    }

    /// <summary>
    /// The three fields share offset 0, so one 8-byte slot holds the previous value and is read as
    /// unsigned, signed or floating point to match the column's type.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public class ValueHolder
    {
        [FieldOffset(0)] public ulong UIn64Value;

        [FieldOffset(0)] public Int64 Int64Value;

        [FieldOffset(0)] public double Float64;
    }

    public class State
    {
        public ValueHolder LastReadValue { get; set; }

        /// <summary>
        /// Slope of the most recently emitted row; each new slope is compared with this, not with
        /// the previous row's slope.
        /// </summary>
        public double LastReportedSlope { get; set; }

        /// <summary>
        /// Slope of the previous row whether or not it was emitted; it becomes that row's output
        /// value when a crossing pulls the row in.
        /// </summary>
        public double LastSlope { get; set; }

        public Schema ExpectedSchema { get; set; }

        /// <summary>
        /// A one-row copy of the previous batch's final row, emitted ahead of this batch's row 0
        /// when the crossing falls on the batch boundary.
        /// </summary>
        public RecordBatch LastRowFromPrevious { get; set; }

        public bool LastRowFromPreviousRecorded { get; set; }
    }

    private double _rateChangeThreshold;
    private Options _options;
    private readonly ValueSetVisitor _setter;
    private readonly SlopeCalculateVisitor _slopeVisitor;
    private readonly SchemaEqualityComparer _schemaEquality;

    public HysteresisOperator()
    {
        _setter = new ValueSetVisitor();
        _slopeVisitor = new SlopeCalculateVisitor();
        _schemaEquality = new SchemaEqualityComparer();
    }

    public override Task InitializeAsync(IPipelineOperatorContext context)
    {
        _options = context.Configuration<Options>();
        if (string.IsNullOrWhiteSpace(_options.ValueColumn))
        {
            context.FatalError("Hysteresis value column not set");
        }

        if (string.IsNullOrWhiteSpace(_options.HysteresisColumn))
        {
            context.FatalError("Hysteresis output column not set");
        }

        // A negative setting acts like its positive, so -0.5 compares as 0.5.
        _rateChangeThreshold = Math.Abs(_options.RateChangeThreshold);
        return Task.CompletedTask;
    }

    public override Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        // The state read, update and commit all happen inside the lock, so batches cannot
        // interleave their changes to the shared State.
        return context.LockAsync(stateContext => DoWorkAsync(context, stateContext, data));
    }


    private async Task DoWorkAsync(IPipelineOperatorContext context, IPipelineStateContext stateContext, RecordBatch data)
    {
        var state = await stateContext.GetAsync<State>();

        CheckIncomingSchema(context, state, data);

        IArrowArray dataColumn = data.Column(_column);
        var appenders = new AppendHelper[state.ExpectedSchema.Fields.Count];
        var hysteresisColumn = new DoubleArray.Builder();
        // int.MinValue means no row of this batch has been emitted yet; it can never equal i - 1
        // in the loop.
        int lastAdded = int.MinValue;

        if (state.LastReadValue == null)
        {
            SetAppenders(appenders, data);

            //Set baseline values
            state.LastReadValue = new ValueHolder();

            // Row 0 is stored, so the loop's slope for row 1 is taken against it.
            _setter.SetValue(dataColumn, 0, state.LastReadValue);
            // The first row ever seen is emitted with slope 0, which also makes 0 the baseline
            // LastReportedSlope.
            Append(0, 0);
        }
        else
        {
            //Evaluate based on before
            double slope = CalculateSlope(dataColumn, 0, state);

            if (SlopePastThreshold(state, slope, _rateChangeThreshold))
            {
                // If the previous batch already emitted its last row, it is not repeated.
                if (!state.LastRowFromPreviousRecorded)
                {
                    SetAppenders(appenders, state.LastRowFromPrevious);
                    Append(0, state.LastSlope);
                }

                SetAppenders(appenders, data);
                Append(0, slope);
            }
            else
            {
                // Appenders must point at this batch before the loop, even when row 0 is not
                // emitted.
                SetAppenders(appenders, data);
            }

            state.LastSlope = slope;
            _setter.SetValue(dataColumn, 0, state.LastReadValue);
        }

        for (int i = 1; i < data.Length; i++)
        {
            double slope = CalculateSlope(dataColumn, i, state);

            if (SlopePastThreshold(state, slope, _rateChangeThreshold))
            {
                // Pulls in the row before a crossing unless it was just emitted; if rows 3 and 4
                // both cross, row 3 is added once.
                if ((i - 1) != lastAdded)
                {
                    Append((i - 1), state.LastSlope);
                }

                Append(i, slope);
            }

            state.LastSlope = slope;


            _setter.SetValue(dataColumn, i, state.LastReadValue);
        }

        // Marks whether the final row was already emitted, so the next batch does not re-emit it
        // from the saved copy.
        state.LastRowFromPreviousRecorded = lastAdded == data.Length - 1;

        var hValues = hysteresisColumn.Build();
        // State and the last-row copy are committed for every batch, so a crossing at the start
        // of the next batch sees this batch's final row; a batch without output emits nothing.
        SetLastRow(state, data);
        await stateContext.CommitAsync(state);

        if (hValues.Length > 0)
        {
            RecordBatch output = BuildOutputRecordBatch(state, appenders, hValues);
            await context.EmitAsync(output, Selector.Success);
        }

        void Append(int row, double slope)
        {
            foreach (var appendHelper in appenders)
            {
                appendHelper.AppendRowValue(row);
            }

            hysteresisColumn.Append(slope);

            state.LastReportedSlope = slope;
            lastAdded = row;
        }
    }

    /// <summary>
    /// Runs for every batch, including those that emit nothing, so the saved row always matches
    /// LastReadValue.
    /// </summary>
    private static void SetLastRow(State state, RecordBatch data)
    {
        var visitor = new SubsetVisitor();
        state.LastRowFromPrevious = visitor.GetSubsetRecordBatch(data, new[] { data.Length - 1 });
    }

    private static bool SlopePastThreshold(State state, double slope, double rateChangeThreshold)
    {
        // Strictly greater: with threshold 0.5 and last reported slope 1.0, slope 1.6 differs by
        // 0.6 and is emitted, slope 1.3 differs by 0.3 and is not, and 1.5 is not.
        return Math.Abs(state.LastReportedSlope - slope) > rateChangeThreshold;
    }

    private double CalculateSlope(IArrowArray column, int row, State state)
    {
        return _slopeVisitor.CalculateSlope(column, row, state.LastReadValue);
    }

    private RecordBatch BuildOutputRecordBatch(State state, AppendHelper[] appenders, DoubleArray hysteresisValueArray)
    {
        var recordBatchBuilder = new RecordBatch.Builder();
        for (int i = 0; i < state.ExpectedSchema.Fields.Count; i++)
        {
            var field = state.ExpectedSchema.GetFieldByIndex(i);
            recordBatchBuilder.Append(field.Name, field.IsNullable, appenders[i].BuildArray());
        }

        // One non-nullable slope per emitted row, in the same order the appenders added rows.
        recordBatchBuilder.Append(_options.HysteresisColumn, false, hysteresisValueArray);

        return recordBatchBuilder.Build();
    }

    private void CheckIncomingSchema(IPipelineOperatorContext context, State state, RecordBatch data)
    {
        // Detect Schema Changes
        if (state.ExpectedSchema == null)
        {
            state.ExpectedSchema = data.Schema;
        }
        else
        {
            // The first batch's schema fixes the appender count and output layout, so later
            // batches must match it.
            if (!_schemaEquality.Equals(state.ExpectedSchema, data.Schema))
            {
                context.FatalError("Incoming schema did not match first schema");
            }
        }
    }

    /// <summary>
    /// Reuses existing appenders and only swaps their source array, so rows taken from the saved
    /// previous row and from the current batch build into one output column.
    /// </summary>
    private static void SetAppenders(AppendHelper[] appenders, RecordBatch data)
    {
        for (int i = 0; i < data.Schema.Fields.Count; i++)
        {
            IArrowArray field = data.Column(i);
            if (appenders[i] == null)
            {
                appenders[i] = new AppendHelper(field);
            }
            else
            {
                appenders[i].SetNewArray(field);
            }
        }
    }
}
