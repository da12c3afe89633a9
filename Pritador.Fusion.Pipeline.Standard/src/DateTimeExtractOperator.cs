/*
 * Splits a timestamp column into calendar and clock parts as seen in a chosen time zone, UTC by
 * default. ExecuteAsync fills in default options and checks that the column exists and is a
 * TimestampArray. It then builds a new batch of Year, Month, Day, Hour, Minute, Second,
 * Millisecond, Offset and TimeZone columns, followed by the original values under the name
 * Timestamp. A failed check, or a FormatException while mapping, sends the untouched input batch
 * to Error; other input columns are not carried into the new batch.
 */
using Apache.Arrow.Memory;
using Apache.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Extensions;
using Pritador.Fusion.Infrastructure.Pipeline;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pritador.Arrow.Algorithms;

namespace Pritador.Fusion.Pipeline.Standard;

/// <summary>
/// Extracts all of the fields of a timestamp and converts them to UTC or the desired timezone before extracting
/// </summary>
public class DateTimeExtractOperator
    : BasePipelineOperator
{
    #region Constants

    /// <summary>
    /// Used when the configured column is null, empty or whitespace.
    /// </summary>
    public static readonly string DefaultSourceColumn = "Timestamp";

    /// <summary>
    /// Applied only when TimeZoneId is null; an empty id still reaches FindTimeZone, which also
    /// maps it to UTC.
    /// </summary>
    private static readonly string DefaultTimeZoneId = "UTC";

    #endregion

    #region Helper Methods

    /// <summary>
    /// An unknown id makes FindSystemTimeZoneById throw TimeZoneNotFoundException; ExecuteAsync
    /// calls this before its try block, so that exception leaves the method.
    /// </summary>
    private static TimeZoneInfo FindTimeZone(string id) =>
        string.IsNullOrEmpty(id) ? TimeZoneInfo.Utc : TimeZoneInfo.FindSystemTimeZoneById(id);

    #endregion

    #region Helper Classes

    /// <summary>
    /// Configuration settings for the operator
    /// </summary>
    public class Options
    {
        /// <summary>
        /// Timestamp column to extract dates from
        /// </summary>
        public string Column { get; set; }

        /// <summary>
        /// Timezone region identifier for the resulting date/time components. If not provided, UTC is assumed. See
        /// <see cref="TimeZoneInfo.Id"/>.
        /// </summary>
        public string TimeZoneId { get; set; }
    }

    public enum Selector
    {
        /// <summary>
        /// Success carries the new component batch; Error carries the input batch unchanged.
        /// </summary>
        Success, Error
    }

    #endregion

    public override Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        // A missing configuration falls back to a fresh Options, so every default applies; the
        // defaults are written back into the options object.
        var options = context.Configuration<Options>() ?? new();
        options.Column = string.IsNullOrWhiteSpace(options.Column) ? DefaultSourceColumn : options.Column;
        options.TimeZoneId ??= DefaultTimeZoneId;
        
        if (data.IsMissingColumns(new[] { options.Column }, out string message))
        {
            context.Error(message);
            return context.EmitAsync(data, Selector.Error);
        }

        // The column must already be a TimestampArray; string or date columns are rejected rather
        // than parsed.
        if (data.Column(options.Column) is not TimestampArray timestampArray)
        {
            context.Error("Source column must be a Timestamp array");
            return context.EmitAsync(data, Selector.Error);
        }

        var tz = FindTimeZone(options.TimeZoneId);

        try
        {
            // Every output column copies the source field's nullability.
            var nullable = data.Schema.GetFieldByName(options.Column).IsNullable;

            // Each component converts the UTC instant into the target zone on its own, so values
            // can roll over: an instant at 23:30 UTC in a zone at +02:00 gives Hour 1 and the
            // following Day. Offset is the zone's offset at that instant in hours, e.g. 5.5 for
            // +05:30, and it follows daylight saving. TimeZone repeats the zone id on every row.
            var batchBuilder1 = new RecordBatch.Builder()
                .Append("Year", nullable, timestampArray.Map<DateTimeOffset, int>(
                    x => { var dt = TimeZoneInfo.ConvertTimeFromUtc(x.UtcDateTime, tz); return dt.Year; }))
                .Append("Month", nullable, timestampArray.Map<DateTimeOffset, int>(
                    x => { var dt = TimeZoneInfo.ConvertTimeFromUtc(x.UtcDateTime, tz); return dt.Month; }))
                .Append("Day", nullable, timestampArray.Map<DateTimeOffset, int>(
                    x => { var dt = TimeZoneInfo.ConvertTimeFromUtc(x.UtcDateTime, tz); return dt.Day; }))
                .Append("Hour", nullable, timestampArray.Map<DateTimeOffset, int>(
                    x => { var dt = TimeZoneInfo.ConvertTimeFromUtc(x.UtcDateTime, tz); return dt.Hour; }))
                .Append("Minute", nullable, timestampArray.Map<DateTimeOffset, int>(
                    x => { var dt = TimeZoneInfo.ConvertTimeFromUtc(x.UtcDateTime, tz); return dt.Minute; }))
                .Append("Second", nullable, timestampArray.Map<DateTimeOffset, int>(
                    x => { var dt = TimeZoneInfo.ConvertTimeFromUtc(x.UtcDateTime, tz); return dt.Second; }))
                .Append("Millisecond", nullable, timestampArray.Map<DateTimeOffset, int>(
                    x => { var dt = TimeZoneInfo.ConvertTimeFromUtc(x.UtcDateTime, tz); return dt.Millisecond; }))
                .Append("Offset", nullable, timestampArray.Map<DateTimeOffset, double>(x => { return tz.GetUtcOffset(x).TotalHours; }))
                .Append("TimeZone", nullable, timestampArray.Map<DateTimeOffset, string>(x => tz.Id));

            // append the orignal timestamp to the new record batch
            var batchBuilder = batchBuilder1.Append("Timestamp", nullable, timestampArray);

            // emit the results
            return context.EmitAsync(batchBuilder.Build(), Selector.Success);
        }
        catch (FormatException ex)
        {
            // The exception is logged with the message and the original batch goes out on Error.
            context.Error(ex, "Input date/time value was not in the specified format or contains invalid data");
            return context.EmitAsync(data, Selector.Error);
        }
    }
}
