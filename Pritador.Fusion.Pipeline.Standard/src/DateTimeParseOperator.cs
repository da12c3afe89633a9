/*
 * Converts one column into Arrow timestamps expressed in a chosen time zone and replaces it in the
 * batch. ExecuteAsync requires a Format, fills the column and zone defaults, then picks a
 * ParseDateTime overload by the column's array type. Timestamps are shifted to the zone; dates,
 * and strings without zone information, are read as wall time in the zone; numbers and numeric
 * strings are read as Unix seconds or milliseconds. A missing column, an unsupported array type or
 * a FormatException sends the input batch unchanged to Error.
 */
using Apache.Arrow.Memory;
using Apache.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Extensions;
using Pritador.Fusion.Infrastructure.Pipeline;
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Pritador.Arrow.Algorithms;
using Pritador.Arrow;
using Apache.Arrow.Types;

namespace Pritador.Fusion.Pipeline.Standard;

/// <summary>
/// Parses the datetime fields of the schema into arrow timestamp
/// </summary>
public class DateTimeParseOperator
    : BasePipelineOperator
{
    #region Constants

    public static readonly string DefaultSourceColumn = "Timestamp";

    /// <summary>
    /// Fixed culture for every string parse, so results do not depend on the machine's culture.
    /// </summary>
    public static readonly CultureInfo DefaultCultureInfo = CultureInfo.GetCultureInfo("en-US");

    private static readonly string DefaultTimeZoneId = "UTC";

    #endregion

    #region Public Methods

    public override Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        var options = context.Configuration<Options>() ?? new();

        try
        {
            // The check applies to every input type, although the timestamp and date overloads
            // never read Format.
            if (string.IsNullOrEmpty(options.Format))
            {
                context.Error("Timestamp format must be specified");
                return context.EmitAsync(data, Selector.Error);
            }
            // Only null is replaced; an empty id is mapped to UTC by FindTimeZoneInfo.
            options.TimeZoneId ??= DefaultTimeZoneId;
            options.Column = string.IsNullOrWhiteSpace(options.Column) ? DefaultSourceColumn : options.Column;

            if (data.IsMissingColumns(new[] { options.Column }, out string message))
            {
                context.Error(message);
                return context.EmitAsync(data, Selector.Error);
            }

            var column = data.Column(options.Column);
            var timeZone = FindTimeZoneInfo(options.TimeZoneId);
            // Int32 values bind to the long overload through implicit widening, so they accept the
            // same "seconds" and "milliseconds" formats as Int64; any other array type yields
            // null.
            IArrowArray resultArray = column switch
            {
                TimestampArray timestampArray => timestampArray.Map<DateTimeOffset, DateTimeOffset>(
                    x => ParseDateTime(options, timeZone, x)),
                Date32Array date32Array => date32Array.Map<DateTime, DateTimeOffset>(
                    x => ParseDateTime(options, timeZone, x)),
                Date64Array date64Array => date64Array.Map<DateTime, DateTimeOffset>(
                    x => ParseDateTime(options, timeZone, x)),
                Int32Array int32Array => int32Array.Map<int, DateTimeOffset>(
                    x => ParseDateTime(options, timeZone, x)),
                Int64Array int64Array => int64Array.Map<long, DateTimeOffset>(
                    x => ParseDateTime(options, timeZone, x)),
                StringArray stringArray => stringArray.Map<string, DateTimeOffset>(
                    x => ParseDateTime(options, timeZone, x)),
                _ => null,
            };

            if (resultArray == null)
            {
                // Reached for array types outside the switch, e.g. a DoubleArray column.
                context.Error("Unsupported data type <" + column.Data.DataType.Name + ">");
                return context.EmitAsync(data, Selector.Error);
            }

            // transform the column values into a timestamp array
            var transformedBatch = new RecordBatch.Builder().Transform(data, column, resultArray).Build();

            // emit the results
            return context.EmitAsync(transformedBatch, Selector.Success);
        }
        catch (FormatException ex)
        {
            // Only FormatException is handled; a TimeZoneNotFoundException or an OverflowException
            // from Convert.ToInt64 leaves ExecuteAsync.
            context.Error(ex, "Input timestamp is in an invalid or unsupported format.");
            return context.EmitAsync(data, Selector.Error);
        }
    }

    #endregion

    #region Helper Methods

    private static TimeZoneInfo FindTimeZoneInfo(string tzId)
    {
        return string.IsNullOrEmpty(tzId) ? TimeZoneInfo.Utc : TimeZoneInfo.FindSystemTimeZoneById(tzId);
    }

    /// <summary>
    /// Keeps the instant and changes only the offset, e.g. 12:00+00:00 in a zone at +02:00 becomes
    /// 14:00+02:00.
    /// </summary>
    private static DateTimeOffset ParseDateTime(Options options, TimeZoneInfo timezone, DateTimeOffset value)
    {
        return TimeZoneInfo.ConvertTime(value, timezone);
    }

    /// <summary>
    /// Treats the date's clock time as local to the zone, using the offset the zone has at that
    /// time.
    /// </summary>
    private static DateTimeOffset ParseDateTime(Options options, TimeZoneInfo timezone, System.DateTime value)
    {
        var offset = timezone.GetUtcOffset(value);

        return new DateTimeOffset(value, offset);
    }

    /// <summary>
    /// "auto" parses freely and assumes UTC when no offset is given. "milliseconds" and "seconds"
    /// read Unix epoch numbers into offset-zero values, and any other Format is an exact pattern.
    /// </summary>
    private static DateTimeOffset ParseDateTime(Options options, TimeZoneInfo timezone, string value)
    {
        var result = options.Format switch
        {
            "auto" => DateTimeOffset.Parse(value, DefaultCultureInfo, DateTimeStyles.AssumeUniversal),
            "milliseconds" => System.DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(value)).UtcDateTime,
            "seconds" => System.DateTimeOffset.FromUnixTimeSeconds(Convert.ToInt64(value)).UtcDateTime,
            _ => ParseDateTimeExact(options, timezone, value),
        };

        // translate to utc
        if (result.Offset == TimeSpan.Zero
            && options.Format == "auto"
            && DateTime.Parse(value, DefaultCultureInfo, DateTimeStyles.RoundtripKind).Kind == DateTimeKind.Unspecified)
        {
            var offset = timezone.GetUtcOffset(result.DateTime);
            result = new DateTimeOffset(result.DateTime, offset);
        }

        // Re-expresses the instant in the zone; the 08:00+02:00 case above comes out unchanged.
        return TimeZoneInfo.ConvertTime(result, timezone);
    }

    /// <summary>
    /// ParseExact runs with no styles, so a pattern without zone specifiers gives an Unspecified
    /// kind. A pattern with one gives a kind whose instant the implicit conversion to
    /// DateTimeOffset keeps.
    /// </summary>
    private static DateTimeOffset ParseDateTimeExact(Options options, TimeZoneInfo timezone, string value)
    {
        var date = DateTime.ParseExact(value, options.Format, DefaultCultureInfo);

        if (date.Kind == DateTimeKind.Unspecified)
        {
            // translate time to utc
            var offset = timezone.GetUtcOffset(date);
            // E.g. 09:15 wall time in a zone at -05:00 becomes 09:15-05:00, which is 14:15 UTC.
            return new DateTimeOffset(date, offset);
        }

        // assume UTC is defined
        return date;
    }

    /// <summary>
    /// Also serves Int32 columns; e.g. "seconds" with 60 gives one minute past the Unix epoch, then
    /// shifted to the zone. Any other Format throws ArgumentException, which ExecuteAsync does not
    /// catch.
    /// </summary>
    private static DateTimeOffset ParseDateTime(Options options, TimeZoneInfo timezone, long value)
    {
        var result = options.Format switch
        {
            "milliseconds" => DateTimeOffset.FromUnixTimeMilliseconds(value),
            "seconds" => DateTimeOffset.FromUnixTimeSeconds(value),
            _ => throw new ArgumentException("Invalid or unsupported format option for numeric timestamp", nameof(options)),
        };

        return TimeZoneInfo.ConvertTime(result, timezone);
    }

    #endregion

    #region Helper Classes

    public class Options
    {
        /// <summary>
        /// Blank values fall back to DefaultSourceColumn.
        /// </summary>
        public string Column { get; set; }

        /// <summary>
        /// Required; "auto", "milliseconds", "seconds", or a custom DateTime.ParseExact pattern.
        /// Numeric columns accept only the two unit names.
        /// </summary>
        public string Format { get; set; }

        /// <summary>
        /// Time Zone Identifier for the source column
        /// </summary>
        public string TimeZoneId { get; set; }
    }

    public enum Selector
    {
        Success,
        /// <summary>
        /// Carries the input batch unchanged.
        /// </summary>
        Error,
    }

    #endregion
}
