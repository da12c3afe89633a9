namespace Pritador.Fusion.Infrastructure;

/// <summary>
/// ISO 8601 and HTTP (RFC 1123) text of dates, and Unix day numbers.
/// </summary>
public static class DateTimeExtensions
{
    public static string ToIsoString(this DateTime value, IFormatProvider? provider = null)
        => value.ToString("o", provider);

    public static string ToIsoString(this DateTimeOffset value, IFormatProvider? provider = null)
        => value.ToString("o", provider);

    public static string ToIsoDateString(this DateTimeOffset value, IFormatProvider? provider = null)
        => value.ToString("yyyy-MM-dd", provider);

    public static string ToIsoTimeString(this DateTimeOffset value, IFormatProvider? provider = null)
        => value.ToString("HH:mm:ss.fffzzz", provider);

    public static string ToHttpString(this DateTimeOffset value, IFormatProvider? provider = null)
        => value.ToString("r", provider);

    /// <summary>
    /// Whole days since 1970-01-01 UTC (Arrow date32).
    /// </summary>
    public static int ToUnixTimeDays(this DateTimeOffset value)
        => (int)Math.Floor(value.ToUnixTimeSeconds() / 86400d);
}
