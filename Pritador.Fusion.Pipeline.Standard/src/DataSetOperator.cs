/*
 * Builds a constant Arrow record batch from configuration once, then emits that same batch on
 * every execution, whatever data arrives. InitializeAsync rejects repeated column names and asks
 * BuildGenerator for a function per column. Each function turns that column's string values into
 * an array of its configured Arrow type. The results are appended in configured order and the
 * batch is kept in a field, so InitializeAsync must run before ExecuteAsync.
 */
using Apache.Arrow;
using Apache.Arrow.Types;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;


namespace Pritador.Fusion.Pipeline.Standard;

public class DataSetOperator
    : BasePipelineOperator
{
    /// <summary>
    /// The only outcome; execution has no error route.
    /// </summary>
    public enum Selector
    {
        Success
    }

    public class Options
    {
        /// <summary>
        /// Column definitions that make up the dataset
        /// </summary>
        public IEnumerable<Column> Columns { get; set; }
    }

    public class Column
    {
        public string Name { get; set; }

        /// <summary>
        /// The values defined for the column, one string per row.
        /// </summary>
        public string[] Values { get; set; }

        /// <summary>
        /// Picks the parser in BuildGenerator; a type id without a case there is reported as
        /// unsupported.
        /// </summary>
        public ArrowTypeId ArrowTypeId { get; set; }
    }

    /// <summary>
    /// Set once by InitializeAsync and shared by every later ExecuteAsync call; it stays null until
    /// initialization runs.
    /// </summary>
    private RecordBatch _recordBatch;

    public override Task InitializeAsync(IPipelineOperatorContext context)
    {
        Options options = context.Configuration<Options>();

        // Materialized so the second loop walks the columns in their configured order; a null
        // Columns makes ToArray throw.
        var columns = options.Columns.ToArray();

        // Compares the name count with the distinct name count, e.g. names A, B, A give 3 against
        // 2; a repeat would otherwise make Dictionary.Add below throw an ArgumentException that
        // nothing catches.
        if (options.Columns.Select(x => x.Name).Count() != options.Columns.Select(x => x.Name).Distinct().Count())
        {
            context.FatalError("Duplicate column names");
        }

        var generators = new Dictionary<string, Func<int, IArrowArray>>(columns.Length);

        foreach (Column column in options.Columns)
        {
            try
            {
                // Only the type id is checked at this point, because the Select projections in
                // BuildGenerator are lazy. Value parsing runs when the generator is invoked in the
                // next loop, so a bad value surfaces there as a FormatException or
                // OverflowException rather than the exception caught here.
                generators.Add(column.Name, BuildGenerator(column));
            }
            catch (ArgumentOutOfRangeException)
            {
                // ArgumentOutOfRangeException comes from BuildGenerator's default case and means
                // the type id has no parser.
                context.FatalError($"Column data type <{column.ArrowTypeId}> is not supported");
            }
        }

        var builder = new RecordBatch.Builder();

        foreach (var column in columns)
        {
            var generator = generators[column.Name];
            var values = generator(columns.Length);

            // Each column is declared non-nullable.
            builder.Append(column.Name, false, values);
        }

        _recordBatch = builder.Build();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Maps a column's type id to a function that builds its Arrow array from the string values.
    /// Numeric and boolean cases use the type's Parse with the current culture, so "1.5" for Double
    /// depends on the decimal separator. The parsing runs again each time the returned function is
    /// invoked, and out-of-range text such as "300" for UInt8 throws OverflowException.
    /// </summary>
    private static Func<int, IArrowArray> BuildGenerator(Column columnSettings)
    {
        switch (columnSettings.ArrowTypeId)
        {
            // Strings are stored unchanged, encoded as UTF-8.
            case ArrowTypeId.String:
                return new Func<int, IArrowArray>(
                    count => new StringArray.Builder().AppendRange(columnSettings.Values, Encoding.UTF8).Build());
            case ArrowTypeId.UInt8:
                var uint8Values = columnSettings.Values.Select(byte.Parse);
                return new Func<int, IArrowArray>(count => new UInt8Array.Builder().AppendRange(uint8Values).Build());
            case ArrowTypeId.UInt16:
                var uint16Values = columnSettings.Values.Select(ushort.Parse);
                return new Func<int, IArrowArray>(count => new UInt16Array.Builder().AppendRange(uint16Values).Build());
            case ArrowTypeId.UInt32:
                var uint32Values = columnSettings.Values.Select(uint.Parse);
                return new Func<int, IArrowArray>(count => new UInt32Array.Builder().AppendRange(uint32Values).Build());
            case ArrowTypeId.UInt64:
                var uint64Values = columnSettings.Values.Select(ulong.Parse);
                return new Func<int, IArrowArray>(count => new UInt64Array.Builder().AppendRange(uint64Values).Build());
            case ArrowTypeId.Int8:
                var int8Values = columnSettings.Values.Select(sbyte.Parse);
                return new Func<int, IArrowArray>(count => new Int8Array.Builder().AppendRange(int8Values).Build());
            case ArrowTypeId.Int16:
                var int16Values = columnSettings.Values.Select(short.Parse);
                return new Func<int, IArrowArray>(count => new Int16Array.Builder().AppendRange(int16Values).Build());
            case ArrowTypeId.Int32:
                var int32Values = columnSettings.Values.Select(int.Parse);
                return new Func<int, IArrowArray>(count => new Int32Array.Builder().AppendRange(int32Values).Build());
            case ArrowTypeId.Int64:
                var int64Values = columnSettings.Values.Select(long.Parse);
                return new Func<int, IArrowArray>(count => new Int64Array.Builder().AppendRange(int64Values).Build());
            case ArrowTypeId.Float:
                var floatValues = columnSettings.Values.Select(float.Parse);
                return new Func<int, IArrowArray>(count => new FloatArray.Builder().AppendRange(floatValues).Build());
            case ArrowTypeId.Double:
                var doubleValues = columnSettings.Values.Select(double.Parse);
                return new Func<int, IArrowArray>(count => new DoubleArray.Builder().AppendRange(doubleValues).Build());
            case ArrowTypeId.Boolean:
                var boolValues = columnSettings.Values.Select(bool.Parse);
                return new Func<int, IArrowArray>(count => new BooleanArray.Builder().AppendRange(boolValues).Build());
            // Values are Unix epoch milliseconds, e.g. "1500" becomes 1.5 seconds after the epoch
            // at offset zero.
            case ArrowTypeId.Timestamp:
                var timestamp = columnSettings.Values.Select(
                    x => DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(x)));
                return new Func<int, IArrowArray>(
                    count => new TimestampArray.Builder().AppendRange(timestamp).Build());
            default:
                // InitializeAsync catches this and turns it into a fatal configuration error.
                throw new ArgumentOutOfRangeException();
        }
    }

    // Emit the configured dataset
    public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
        => await context.EmitAsync(_recordBatch, Selector.Success);
}
