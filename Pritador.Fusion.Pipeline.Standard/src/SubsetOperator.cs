/*
 * Takes a slice of each incoming record batch, counted from either the top or the bottom. It first
 * skips a number of rows, then takes a number of rows, and each amount is given either as a row
 * count or as a percentage. InitializeAsync validates the configured amounts once. ExecuteAsync
 * converts them into Subset values and delegates the slicing to the BottomSubset and TopSubset
 * extensions. It then emits on one of three selectors: the sliced batch on Success, or null on
 * EmptyRecordBatch or SliceOutOfRange.
 */
using System.Text;
using Apache.Arrow;
using Pritador.Abstractions;
using Pritador.Arrow.Algorithms;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;
using Microsoft.Extensions.Logging;

namespace Pritador.Fusion.Pipeline.Standard;

public class SubsetOperator : BasePipelineOperator
{
    public enum Selector
    {
        Success,
        EmptyRecordBatch,
        SliceOutOfRange
    }

    public enum SliceDirection
    {
        Top,
        Bottom
    }

    public enum CountType
    {
        Count,
        Percent
    }

    public class Options
    {
        public SliceDirection Direction { get; set; }
        public CountType SkipCountType { get; set; }
        public double SkipLength { get; set; }
        public CountType LengthCountType { get; set; }
        public double SelectLength { get; set; }
    }

    private Options _options;

    /// <summary>
    /// The take amount is checked per count type. Counts are rounded up first, so 0.2 becomes 1 and
    /// passes, while 0 or -0.5 becomes 0 and fails. Percentages must be strictly positive.
    /// SkipCountType is not checked here, so an unsupported value only surfaces in ToSubset at
    /// execution.
    /// </summary>
    public override Task InitializeAsync(IPipelineOperatorContext context)
    {
        _options = context.Configuration<Options>();

        // Validate select length for counts
        switch (_options.LengthCountType)
        {
            case CountType.Count:
                if (IntCeiling(_options.SelectLength) < 1)
                {
                    context.FatalError("Amount for take operator configuration needs to be greater than zero.");
                }
                break;
            case CountType.Percent:
                if (_options.SelectLength <= 0)
                {
                    context.FatalError("Amount for take operator configuration needs to be greater than zero.");
                }
                break;
            // Reached only when the enum holds a value outside Count and Percent, for example an
            // unnamed number from configuration.
            default:
                throw new InvalidOperationException("Selected Count type not supported.");
        }

        // Validate skip length
        if (_options.SkipLength < 0)
        {
            context.FatalError("Skip length must be greater than or equal to zero.");
        }

        return Task.CompletedTask;
    }

    private static int IntCeiling(double value)
    {
        return (int)Math.Ceiling(value);
    }

    public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        // An empty batch is never sliced; null is emitted on EmptyRecordBatch instead.
        if (data.Length == 0)
        {
            await context.EmitAsync(null, Selector.EmptyRecordBatch);
            return;
        }

        // Convert counts to their relative percentages
        var skip = ToSubset(_options.SkipCountType, IntCeiling(_options.SkipLength));
        var take = ToSubset(_options.LengthCountType, IntCeiling(_options.SelectLength));

        // Bottom selects BottomSubset, and every other direction, including Top, falls back to
        // TopSubset.
        var maybeRecordBatch = _options.Direction switch
        {
            SliceDirection.Bottom => data.BottomSubset(skip, take),
            _ => data.TopSubset(skip, take)
        };
 
        // An empty result means the skip and take combination does not fit the batch length. In
        // that case the warning is logged only if the warning level is enabled, and null is
        // emitted on SliceOutOfRange.
        if (!maybeRecordBatch.TryGetValue(out var recordBatch))
        {
            if (context.Log.IsWarningEnabled())
            {
                context.Log.SubsetOutOfRange(data.Length, skip, take);
            }

            await context.EmitAsync(null, Selector.SliceOutOfRange);

            return;
        }

        await context.EmitAsync(recordBatch, Selector.Success);
    }

    private Subset ToSubset(CountType countType, double value)
    {
        return countType switch
        {
            CountType.Count => new Subset(SubsetKind.Count, value),
            CountType.Percent => new Subset(SubsetKind.Percent, value),
            _ => throw new ArgumentOutOfRangeException(nameof(countType), $"{countType} is not supported")
        };
    }

    /// <summary>
    /// Builds a readable description of an out-of-range slice. Counts are shown as raw values.
    /// Percentages are shown zero-padded to two digits along with the record count they stand for,
    /// which is length times percent over 100, rounded up. For example, 5 percent of 50 records is
    /// shown as "05% (3 record(s))", because 2.5 rounds up to 3. An unknown kind is shown as an
    /// empty string.
    /// </summary>
    internal static string CreateOutOfRangeMessage(Subset skip, Subset take, int length)
    {
        string ToSubsetDisplayString(Subset subset)
        {
            return subset.Kind switch
            {
                SubsetKind.Count => $"{subset.Value} record(s)",
                SubsetKind.Percent => $"{subset.Value:00}% ({Math.Ceiling(length * subset.Value / 100)} record(s))",
                _ => string.Empty
            };
        }

        var builder = new StringBuilder();
        builder.Append("The combination of skip and take values is out of range for the provided dataset");
        builder.Append($" ({length} records(s)). ");
        builder.Append("Skip: ");
        builder.Append(ToSubsetDisplayString(skip));
        builder.Append(", ");
        builder.Append("Take: ");
        builder.Append(ToSubsetDisplayString(take));
        return builder.ToString();
    }
}
