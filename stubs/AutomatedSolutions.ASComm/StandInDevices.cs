// Part of the ASComm stand-in: the in-memory devices behind the driver classes. A device is found
// by its family ("AB" for both Allen-Bradley drivers and the Logix browse, "S7", "MB") and its
// route path, and lives for the life of the process.
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;

namespace AutomatedSolutions.ASCommStd;

internal static class StandInDevices
{
    private static readonly ConcurrentDictionary<string, object> Devices = new();

    public static T Get<T>(string family, string routePath) where T : new() =>
        (T)Devices.GetOrAdd(family + "|" + routePath.Trim(), _ => new T());

    /// <summary>
    /// The host is the route path up to the first ',' (and ':' port); only loopback hosts answer.
    /// </summary>
    public static void EnsureReachable(string routePath, int timeoutConnect)
    {
        var host = (routePath ?? string.Empty).Split(',')[0].Trim();
        if (host.StartsWith('['))
            host = host[1..host.IndexOf(']')];
        else if (host.Count(c => c == ':') == 1)
            host = host[..host.IndexOf(':')];

        var isLoopback = host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                         || (IPAddress.TryParse(host, out var address) && IPAddress.IsLoopback(address));
        if (!isLoopback)
            throw new ChannelException($"No response from device at <{host}> within {timeoutConnect} ms");
    }

    /// <summary>A written value as its elements: an array or list gives its items, anything else one element.</summary>
    public static object?[] Elements(object? value) => value switch
    {
        null => throw Bad("No value to write"),
        string s => [s],
        IEnumerable e => e.Cast<object?>().ToArray(),
        _ => [value]
    };

    public static object Convert(object? value, Type type)
    {
        try
        {
            if (type == typeof(bool) && value is string s)
                return bool.TryParse(s, out var b) ? b : double.Parse(s, CultureInfo.InvariantCulture) != 0;
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture)
                   ?? throw Bad($"Value <null> cannot be written as {type.Name}");
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            throw Bad($"Value <{value}> cannot be written as {type.Name}");
        }
    }

    public static DeviceException Bad(string message) => new(DeviceEventArgs.ErrorCodes.IllegalDataValue, message);
}
