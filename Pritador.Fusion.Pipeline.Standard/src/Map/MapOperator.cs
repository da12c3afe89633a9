/*
 * Copies, renames, casts or computes columns of an incoming record batch and emits the result as a
 * new batch. The configured column mappings come first, optionally followed by every input field
 * not named as a source, and they are checked against the input schema before any rows are
 * touched. Then the rows are cut by the skip and take settings, and each mapping yields an array.
 * That array is either an existing column or an expression evaluated once per row, and it is cast
 * and appended in mapping order. Every failure is reported through context.Error and ends the run
 * without emitting anything, so Success receives either a complete batch or nothing.
 */
using Apache.Arrow;
using Pritador.Arrow;
using Pritador.Arrow.Algorithms;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;
using System;
using Apache.Arrow.Memory;
using Apache.Arrow.Types;
using System.Threading;
using System.Collections.Generic;
using Pritador.ExpressionEngine;

namespace Pritador.Fusion.Pipeline.Standard.Map;

public class MapOperator : BasePipelineOperator
{
    /// <summary>
    /// Pairs a kind with a value: under Count the value is a number of rows, and under Percent it
    /// is a percentage, as in the default take of 100.0.
    /// </summary>
    public class SubsetRange
    {
        public SubsetKind Kind  { get; set; }
        public double     Value { get; set; }
    }

    /// <summary>
    /// Bound per run from the operator context; a null Take or Skip is replaced with a default in
    /// ExecuteAsync, and a null Columns is treated as an empty list.
    /// </summary>
    public class Options
    {
        public SubsetRange                    Take                        { get; set; }
        public SubsetRange                    Skip                        { get; set; }
        public bool                           IncludeUnspecifiedColumns   { get; set; }
        public IEnumerable<ColumnOptions>?    Columns                     { get; set; }
    }

    /// <summary>
    /// Describes one output column: Column mode reads SourceFieldName and Expression mode reads
    /// Expression. DestinationFieldName must be non-empty and unique across all mappings, and a
    /// null TargetDataType keeps the type of the produced array.
    /// </summary>
    public class ColumnOptions
    {
        public string?          SourceFieldName     { get; set; }
        public string?          DestinationFieldName{ get; set; }
        public ArrowTypeId?     TargetDataType      { get; set; }
        public string?          DefaultValue        { get; set; }
        public string?          Expression          { get; set; }
        /// <summary>
        /// Unset, this is Column, the first member, which is also the mode of the columns added for
        /// unspecified fields.
        /// </summary>
        public MappingMode      Mode                { get; set; }
    }

    /// <summary>
    /// The only output channel; nothing is emitted on any error path.
    /// </summary>
    public enum Selector
    {
        Success
    }

    public enum MappingMode
    {
        Column,
        Expression
    }

    /// <summary>
    /// Mirrors the algorithm library's subset kinds so configuration does not depend on that
    /// library's enum.
    /// </summary>
    public enum SubsetKind
    {
        Count,
        Percent
    }

    /// <summary>
    /// Translates by member name rather than numeric value, so the two enums may differ in order.
    /// ExecuteAsync calls this before its try block, so the exception for an unknown kind reaches
    /// the caller rather than context.Error.
    /// </summary>
    private static Subset ToSubset(SubsetRange range)
    {
        Pritador.Arrow.Algorithms.SubsetKind kind;

        switch (range.Kind)
        {
            case SubsetKind.Count:
                kind = Pritador.Arrow.Algorithms.SubsetKind.Count;
                break;

            case SubsetKind.Percent:
                kind = Pritador.Arrow.Algorithms.SubsetKind.Percent;
                break;

            default:
                throw new ArgumentOutOfRangeException(nameof(range.Kind), range.Kind, $"unsupported subset kind");
        }

        return new Subset(kind, range.Value);
    }

    /// <summary>
    /// Order matters: configuration, column list, validation, row subsetting, per-column build, and
    /// a single emit at the end.
    /// </summary>
    public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        var options     = context.Configuration<Options>();
        // Defaults skip nothing and take everything: skip 0 rows by count, take 100 percent.
        var skip        = options.Skip ?? new SubsetRange { Kind = SubsetKind.Count,   Value = 0 };
        var take        = options.Take ?? new SubsetRange { Kind = SubsetKind.Percent, Value = 100.0 };
        // Columns are built and validated before subsetting, so validation sees the full input
        // schema.
        var columns     = BuildColumns(options, data);

        // The validator has already reported the reason, so this only stops the run.
        if (!ValidateColumnConfiguration(columns, context, data))
        {
            return;
        }

        // Collects output columns in the order of the mapping list, which becomes the output
        // column order.
        var batch       = new RecordBatch.Builder();
        var skipSubset  = ToSubset(skip);
        var takeSubset  = ToSubset(take);

        try
        {
            // Replaces data, so column lookups, expression row counts and the emitted batch all
            // use only the kept rows.
            data = data.Subset(skipSubset, takeSubset, SubsetDirection.Top);
        }
        catch (Exception outOfRange) when (outOfRange is ArgumentOutOfRangeException or IndexOutOfRangeException)
        {
            // The message uses data.Length before subsetting, because the assignment above did not
            // happen.
            context.Error(outOfRange, SubsetOperator.CreateOutOfRangeMessage(skipSubset, takeSubset, data.Length));
            return;
        }

        foreach (var column in columns)
        {
            // Declared outside the try so the error handlers can name the source type when the
            // column was resolved before the failure.
            IArrowArray? targetColumn       = null;
            // A fresh visitor for each column, so no cast state carries over between columns.
            CastVisitor  castVisitor        = new();

            try
            {
                switch(column.Mode) 
                {
                    case MappingMode.Column:
                        // Column mode looks the field up after subsetting, so the column holds
                        // only the kept rows.
                        targetColumn = data.Column(column.SourceFieldName);

                        if (targetColumn is null)
                        {
                            context.Error($"Column <{column.SourceFieldName}> not found in incoming dataset");
                            return;
                        }

                        break;

                    case MappingMode.Expression:
                        if (String.IsNullOrEmpty(column.Expression))
                        {
                            context.Error($"Expression must be specified when mapping from an expression");
                            return;
                        }

                        // The row-index sequence 0..Length-1 drives the expression, one evaluated
                        // value per remaining row; with 3 rows it is [0,1,2].
                        var sequence = new Int32Array.Builder().AppendRange(Enumerable.Range(0, data.Length)).Build();

                        // The expression is evaluated against the subset batch, so it can refer to
                        // its fields. A parse failure surfaces as FormatException and is reported
                        // as a syntax error below.
                        targetColumn = sequence.MapExpression(column.Expression!, data);
                        break;

                    default:
                        // Reached only for a Mode value outside the two declared members, for
                        // example one cast from an integer.
                        context.Error($"Unknown mapping mode <${column.Mode}>. Map aborted.");
                        return;
                }

                // With no TargetDataType the source type is kept, so the cast only copies the
                // column under its destination name.
                castVisitor.CastAndAppend(column.DestinationFieldName!, batch, targetColumn, column.TargetDataType ?? targetColumn.Data.DataType.TypeId, column.DefaultValue);
            }
            catch (Exception err)
            {
                // Chooses a message by exception type; a cast or unsupported-type error with no
                // resolved column falls to the generic message.
                switch(err)
                {
                    case FormatException formatError:
                        context.Error(formatError, $"The expression <{column.Expression}> could not be parsed due to a syntax error");
                        break;

                    // The when filters send these exceptions to the generic message when the
                    // column was never resolved.
                    case InvalidCastException when targetColumn != null:
                        context.Error($"Cannot convert column <{column.DestinationFieldName}> of type <{targetColumn.Data.DataType.Name}> to <{column.TargetDataType.GetValueOrDefault()}>");
                        break;

                    case NotImplementedException when targetColumn != null:
                        context.Error($"Converting column <{column.DestinationFieldName}> of type <{targetColumn.Data.DataType.Name}> is not supported");
                        break;

                    default:
                        context.Error(err, $"{(targetColumn != null ? $"Encountered an unexpected error converting column <{column.DestinationFieldName}> of type <{targetColumn.Data.DataType.Name}>" : "Encountered an unexpected error")}");
                        break;
                }

                // Any column failure aborts the whole map and nothing is emitted, even for columns
                // already appended.
                return;
            }
        }

        // Built only after every column has been appended successfully.
        await context.EmitAsync(batch.Build(), Selector.Success);
    }

    /// <summary>
    /// ToList copies the configured mappings, so appending unspecified fields never changes
    /// options.Columns. Example: input fields a, b, c with one mapping from b to x and
    /// IncludeUnspecifiedColumns set gives [b→x, a→a, c→c].
    /// </summary>
    private static ICollection<ColumnOptions> BuildColumns(Options options, RecordBatch data)
    {
        // Configured columns come first in output order, followed by unlisted source fields.
        var  result  = options.Columns?.ToList() ??  new List<ColumnOptions>();

        if (options.IncludeUnspecifiedColumns)
        {
            // Only SourceFieldName counts as "defined", so an expression column that names an
            // existing field still adds that field again under its own name.
            var definedColumns = result.Select(x => x.SourceFieldName).ToHashSet();
            // The added fields follow the enumeration order of the schema's field collection.
            var unspecified    = data.Schema.Fields
                                    .Where(x => !definedColumns.Contains(x.Value.Name))
                                    .Select(x => new ColumnOptions
                                    {
                                        SourceFieldName      = x.Value.Name,
                                        DestinationFieldName = x.Value.Name
                                    });
                                          
            // Added columns take the default mode, Column, and keep their source type and name.
            result.AddRange (unspecified);
        }


        return result; 
    }

    /// <summary>
    /// Runs four checks in a fixed order and stops at the first failure, reporting it through
    /// context.Error. Positions in the messages are zero-based indexes into the combined list, so
    /// they can point at appended columns as well.
    /// </summary>
    private static bool ValidateColumnConfiguration(ICollection<ColumnOptions> columns, IPipelineOperatorContext context, RecordBatch data)
    {
        // Validate every expression mapping has an expression
        var expressionMappingsWithnoExpression = columns.Select((column, index) => (index, column))
                                                        .Where(x => x.column.Mode == MappingMode.Expression && string.IsNullOrWhiteSpace(x.column.Expression))
                                                        .ToArray();
        // Here a whitespace-only expression also counts as missing, which is stricter than the
        // null-or-empty check in ExecuteAsync.
        if (expressionMappingsWithnoExpression.Length > 0)
        {
            context.Error($"Found one or more columns mappings with no source column and an empty expression. Expressions are required when no source column is specified: [{string.Join(',', expressionMappingsWithnoExpression.Select(x => x.index))}]");
            return false;
        }

        // Validate no destination is empty
        var columnDestinationsEmpty = columns.Select((column, index) => (index, column))
                                             .Where(x => string.IsNullOrEmpty(x.column.DestinationFieldName))
                                             .ToArray();
        if (columnDestinationsEmpty.Length > 0)
        {
            context.Error($"Found instance/s with missing source and/or destination information at position/s [{string.Join(',', columnDestinationsEmpty.Select(x => x.index))}]");
            return false;
        }

        // Validate no duplicate output columns
        var outputColumns         = columns.GroupBy(x => x.DestinationFieldName).ToArray(); 
        var duplicateOutputColumns = outputColumns.Any (x => x.Count() > 1);

        if (duplicateOutputColumns )
        {
            context.Error($"Configuration resulted in duplicate output columns, [{string.Join(',', outputColumns.Where(x => x.Count() > 1).Select(x => x.Key))}]");
            return false;
        }

        // Validate no missing source columns
        var missingSourceColumns = columns
                                    .Where(x => x.Mode == MappingMode.Column && !string.IsNullOrEmpty(x.SourceFieldName))
                                    .Where(x => !data.Schema.Fields.ContainsKey(x.SourceFieldName!))
                                    .ToArray();

        if (missingSourceColumns.Length > 0)
        {
            context.Error($"Configuration has {Pluralize(missingSourceColumns, "a column", "columns")} not found in dataset, [{string.Join(',', missingSourceColumns.Select(x => x.SourceFieldName!))}]");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns the singular form only for a count of exactly one; every other count, zero included,
    /// gets the plural.
    /// </summary>
    private static string Pluralize<T>(ICollection<T> values, string singular, string plural)
        => values.Count == 1 ? singular : plural; 
}
