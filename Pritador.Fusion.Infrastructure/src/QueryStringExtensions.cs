namespace Pritador.Fusion.Infrastructure;

public static class QueryStringExtensions
{
    /// <summary>
    /// "key=value" pairs joined by '&amp;', each key and value URL-encoded (no leading '?').
    /// </summary>
    public static string ToQueryString(this IEnumerable<KeyValuePair<string, string>> parameters)
        => string.Join("&", parameters.Select(x => $"{Uri.EscapeDataString(x.Key)}={Uri.EscapeDataString(x.Value ?? string.Empty)}"));
}
