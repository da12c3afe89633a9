/*
 * Flattens list-valued columns into plain columns. For each mapping, the elements of the source
 * list column are concatenated row after row into one column, which is named by the destination
 * name or, if that is blank, by the source name. Every output column is padded with nulls to the
 * longest column's element count so that all of them fit in one record batch. Each mapping decides
 * whether null elements inside lists are kept or dropped. Bad configuration and failures send the
 * unchanged input to Error, while empty mappings or empty input only log a warning and emit
 * nothing.
 */
using Apache.Arrow;
using Apache.Arrow.Types;
using Pritador.Arrow;
using Pritador.Arrow.Algorithms;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Pritador.Fusion.Pipeline.Standard;

public class ToColumnOperator : BasePipelineOperator
{
    /// <summary>
    /// Describes one list column to flatten. AllowNull keeps null list elements as nulls instead of
    /// dropping them, and a blank DestinationColumn falls back to the source name.
    /// </summary>
    public class ColumnMapping
    {
        public string SourceColumn { get; set; }
        public string DestinationColumn { get; set; }
        public bool AllowNull { get; set; }
    }

    public class Options
    {
        public ColumnMapping[] Columns { get; set; }
    }

    /// <summary>
    /// Pairs a mapping with its source list array and the number of elements its flattened column
    /// will hold before padding.
    /// </summary>
    private readonly struct ColumnInfo
    {
        public readonly ColumnMapping Mapping;
        public readonly ListArray Array;
        public readonly int Length;

        public ColumnInfo(ColumnMapping mapping, ListArray array)
        {
            Mapping = mapping;
            Array = array;
            Length = CalculateColumnLength(Array, Mapping.AllowNull);
        }

        /// <summary>
        /// Sums the element counts of all rows. Example: rows [1, null, 3] and [4] give 4 with
        /// AllowNull and 3 without, which matches what ToColumn appends.
        /// </summary>
        private static int CalculateColumnLength(ListArray array, bool allowNull)
        {
            IEnumerable<int> GetRowLength()
            {
                for (int i = 0; i < array.Length; i++)
                {
                    var length = array.GetValueLength(i);

                    if (!allowNull && array.IsValid(i))
                    {
                        // The row's null elements are dropped, so they are not counted.
                        length -= array.GetSlicedValues(i).NullCount;
                    }

                    yield return length;
                }
            }

            return GetRowLength().Sum();
        }
    }

    public enum Selector
    {
        Success,
        Error
    }

    public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        try
        {
            // Missing configuration becomes default options, whose Columns is null, so the check
            // below sends the batch to Error.
            var options = context.Configuration<Options>() ?? new Options();
            var builder = new RecordBatch.Builder();

            if (options.Columns?.Length == 0) 
            {
                context.Warning("No column mappings are configured. Configure at least one column mapping.");
                return;
            }

            if (options.Columns == null || options.Columns.Any(x => string.IsNullOrEmpty(x.SourceColumn)))
            {
                context.Error("One or more source columns names are missing and are required.");
                await context.EmitAsync(data, Selector.Error);
                return;
            }

            if (data.IsEmpty())
            {
                context.Warning(PipelineConstants.EmptyDatasetMessage);
                return;
            }

            // Only requires some field in the whole schema to be a list; each mapped column is
            // then read with an as-cast to ListArray.
            var hasListColumn = data.Schema.Fields.Any(x => IsSupportedArray(x.Value));
            if(!hasListColumn)
            {
                context.Warning("One or more source columns are not list columns");
                await context.EmitAsync(data, Selector.Error);
                return;
            }

            // All lengths are computed before building, so the longest flattened column sets the
            // row count of the output.
            var columns = (options.Columns ?? Enumerable.Empty<ColumnMapping>()).Select(x => new ColumnInfo(x, data.Column(x.SourceColumn) as ListArray)).ToArray();
            var maxLength = columns.Max(x => x.Length);

            foreach (var column in columns)
            {
                try
                {
                    var mapping = column.Mapping;
                    var array = ToColumn(column.Array, mapping, maxLength);
                    var name = string.IsNullOrWhiteSpace(mapping.DestinationColumn) ? mapping.SourceColumn : mapping.DestinationColumn;
                    // The field is nullable when the mapping allows nulls or when padding appended
                    // nulls to this column.
                    builder.Append(name, mapping.AllowNull || array.NullCount > 0, array);
                }
                catch (InvalidOperationException ex)
                {
                    context.Error(ex, $"Column <{column.Mapping.SourceColumn}> does not exist in the incoming record batch.");
                    await context.EmitAsync(data, Selector.Error);
                    return;
                }
            }

            var result = builder.Build();
            await context.EmitAsync(result, Selector.Success);
        }
        catch (Exception ex)
        {
            // Any other failure during lookup, flattening or building routes the unchanged input
            // to Error.
            context.Error(ex, $"Failed to copy column data. Check column mapping and/or incoming data.");
            await context.EmitAsync(data, Selector.Error);
        }
    }

    private static bool IsSupportedArray(Field field)
    {
        return field.DataType.TypeId == ArrowTypeId.List;
    }

    /// <summary>
    /// Builds a column of the list's value type. Valid elements are appended in row order, null
    /// elements only when AllowNull is set, and then nulls until the padding length is reached.
    /// </summary>
    private static IArrowArray ToColumn(ListArray array, ColumnMapping mapping, int padding)
    {
        var builder = ((ListType)array.Data.DataType).ValueDataType.BuilderOf();

        for (var i = 0; i < array.Length; i++)
        {
            // A null list row adds nothing to the column.
            if (!array.IsValid(i)) continue;

            var values = array.GetSlicedValues(i);
            for (var n = 0; n < values.Length; n++)
            {
                if (values.IsValid(n))
                {
                    builder.Append(values.GetValue(n));
                }
                else if (mapping.AllowNull)
                {
                    builder.AppendNull();
                }
            }
        }

        // Example: with padding 5 and 3 appended values, two nulls are added; a column already at
        // or above the padding length gets none.
        var sizeRemaining = Math.Max(0, padding - builder.Length);

        for (var i = 0; i < sizeRemaining; i++)
        {
            builder.AppendNull();
        }

        return builder.Build();
    }
}
