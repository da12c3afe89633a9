/*
 * Projects an Arrow record batch onto a configured list of columns, optionally renaming them and
 * optionally dropping duplicate rows. InitializeAsync reads the options, keeps the entries with a
 * non-empty source in configured order, and checks destination names for duplicates. ExecuteAsync
 * emits ColumnNotFound with no batch when any selected source is missing from the input schema.
 * Otherwise it emits the projected batch on Success, built either by passing the source arrays
 * straight through or, with Distinct, by copying only the first row of each set of equal selected
 * values.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Apache.Arrow;
using Pritador.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;

namespace Pritador.Fusion.Pipeline.Standard;

public class SelectOperator : BasePipelineOperator
{
    public enum Selector
    {
        Success = 0,
        ColumnNotFound = 1
    }

    public class Options
    {
        public IEnumerable<Column>? Columns { get; set; }
        public bool Distinct { get; set; }
    }

    public class Column
    {
        public Column()
        {
        }

        public Column(string source, string? destination = null)
        {
            Source = source;
            Destination = destination;
        }

        public string? Source { get; set; }
        public string? Destination { get; set; }
    }

    private Options? _options;
    /// <summary>
    /// Configured columns with a non-empty Source, in configured order; this order sets the output
    /// column order.
    /// </summary>
    private Column[]? _orderedColumns;

    public override Task InitializeAsync(IPipelineOperatorContext context)
    {
        _options = context.Configuration<Options>();

        if (_options.Columns == null || !_options.Columns.Any())
        {
            context.FatalError("Invalid configuration.");
            return Task.CompletedTask;
        }

        _orderedColumns = _options.Columns!.Where(x => !string.IsNullOrEmpty(x.Source)).ToArray();

        if (!_orderedColumns.Any())
        {
            context.FatalError("No valid columns found in operator configuration.");
        }

        // The check counts every configured entry, including ones with an empty source. Example:
        // Source "a" plus Source "b" renamed to "a" give one distinct destination for two entries,
        // which is fatal.
        var destinations = _options.Columns.Select(x => GetDestinationColumnName(x)).Distinct();

        if (destinations.Count() != _options.Columns.Count())
        {
            context.FatalError("Duplicate destination columns defined in configuration.");
        }

        if (_options.Columns.Any(x => string.IsNullOrEmpty(x.Source)))
        {
            context.Warning("One or more columns have an empty source column and will be ignored.");
        }

        return Task.CompletedTask;
    }

    public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        // All missing sources are gathered into one error message rather than failing on the
        // first.
        if (_orderedColumns!.Any(c => !data.Schema!.Fields!.ContainsKey(c.Source!)))
        {
            var notFound = _orderedColumns!.Where(c => !data.Schema!.Fields!.ContainsKey(c.Source!)).Select(x => x.Source);

            context.Error($"Columns <{string.Join(",", notFound)}> in configuration not found in input data.");

            await context.EmitAsync(null, Selector.ColumnNotFound);
            return;
        }

        if (_options!.Distinct)
        {
            await context.EmitAsync(AppendDistinctData(data), Selector.Success);
        }
        else
        {
            await context.EmitAsync(AppendAllData(data), Selector.Success);
        }
    }

    private RecordBatch AppendAllData(RecordBatch data)
    {
        var builder = new RecordBatch.Builder();

        foreach (var column in _orderedColumns!)
        {
            // Arrays are passed through unchanged under the destination name, so one source
            // selected twice appears twice under different names.
            builder.Append(GetDestinationColumnName(column), false, data.Column(column.Source!));
        }

        return builder.Build();
    }

    private RecordBatch AppendDistinctData(RecordBatch data)
    {
        // Keyed by source name; a source selected more than once shares a single helper.
        var appendHelpers = _orderedColumns!.Select(col => col.Source!).Distinct().ToDictionary(source => source, source => new AppendHelper(data.Column(source)));

        // One array per selected entry, in the same order as _orderedColumns.
        var columns = _orderedColumns!.Select(x => data.Column(x.Source!)).ToArray();
        var foundSet = new HashSet<int>(new RowEqualityComparer(columns));

        // Example: selected rows (1,2), (1,2), (1,3) keep rows 0 and 2; row 1 fails the Add and is
        // skipped.
        for (var i = 0; i < data.Length; ++i)
        {
            // Rows are treated as duplicates when all their selected cells are equal. The first
            // occurrence is kept.
            if (!foundSet.Add(i))
            {
                continue;
            }

            // Every helper gets the same kept rows, so all output arrays end with the same length.
            foreach (var appendHelper in appendHelpers)
            {
                appendHelper.Value.AppendRowValue(i);
            }
        }

        var builder = new RecordBatch.Builder();

        foreach (var column in _orderedColumns!)
        {
            var field = data.Schema!.Fields[column.Source!];
            var array = appendHelpers[column.Source!].BuildArray();

            // This path keeps the source field's nullability.
            builder.Append(GetDestinationColumnName(column), field.IsNullable, array);
        }

        return builder.Build();
    }

    private static string GetDestinationColumnName(Column column)
    {
        // A null, empty or whitespace-only Destination falls back to the source name.
        return string.IsNullOrWhiteSpace(column.Destination) ? column.Source! : column.Destination!;
    }
}
