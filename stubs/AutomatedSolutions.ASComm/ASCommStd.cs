// A stand-in for the ASComm.NET Std driver library (AutomatedSolutions.ASCommStd): only the members
// the PLC (Pritador.Fusion.Pipeline.IndustrialAutomation) and Modbus (Pritador.Fusion.Pipeline.Modbus) parts call. It talks to no hardware: each device, found by its
// family and route path, is a plain in-memory device on this machine (see StandInDevices.cs), so
// what a write stores a read returns. Only loopback hosts (127.x, ::1, localhost) answer; any other
// host fails as an unreachable device does, with a ChannelException.
using System.Collections.ObjectModel;

namespace AutomatedSolutions.ASCommStd;

/// <summary>One tag/address to read or write; Values holds an object[] of Elements values after a call.</summary>
public class Item
{
    public string Label { get; set; } = string.Empty;
    public string HWTagName { get; set; } = string.Empty;
    public int Elements { get; set; } = 1;
    public object? Tag { get; set; }
    public object? Values { get; set; }
}

/// <summary>The outcome of one item; EvArgs is null when IsOK.</summary>
public class Result
{
    public bool IsOK { get; private set; }
    public DeviceEventArgs? EvArgs { get; private set; }

    internal void Set(DeviceEventArgs? error)
    {
        IsOK = error is null;
        EvArgs = error;
    }
}

public class DeviceEventArgs : EventArgs
{
    public enum ErrorCodes
    {
        ObjectDoesNotExist,
        IllegalDataValue,
        IllegalDataAddress
    }

    public DeviceEventArgs(ErrorCodes errorCode, string message)
    {
        ErrorCode = errorCode;
        Message = message;
    }

    public ErrorCodes ErrorCode { get; }
    public string Message { get; }
}

public class DeviceException : Exception
{
    public DeviceException(DeviceEventArgs.ErrorCodes errorCode, string message) : base(message)
    {
        ErrorCode = errorCode;
    }

    public DeviceEventArgs.ErrorCodes ErrorCode { get; }
}

public class ChannelException : Exception
{
    public ChannelException(string message) : base(message)
    {
    }
}

/// <summary>A communication channel; disposing it detaches its devices.</summary>
public class Channel : IDisposable
{
    public Collection<Device> Devices { get; } = new();

    public void Dispose() => Devices.Clear();
}

/// <summary>
/// A device on a route path. Every call leaves exactly one Result per item, in item order
/// (pre-filled results are updated in place); when any item failed, the call then throws a
/// DeviceException with the first failure's code, after all items were tried.
/// </summary>
public abstract class Device
{
    protected Device(string routePath, int timeoutConnect, int timeoutTransaction)
    {
        RoutePath = routePath;
        TimeoutConnect = timeoutConnect;
        TimeoutTransaction = timeoutTransaction;
    }

    public string RoutePath { get; }
    public int TimeoutConnect { get; }
    public int TimeoutTransaction { get; set; }
    public string Label { get; set; } = string.Empty;

    /// <summary>Reads one item; throws DeviceException for an item the device rejects.</summary>
    protected abstract void ReadItem(Item item);

    /// <summary>Writes one item's value (a scalar or an array of element values).</summary>
    protected abstract void WriteItem(Item item, object? value);

    public Task ReadAsync(IList<Item> items, IList<Result> results) =>
        RunAsync(items, results, (item, _) => ReadItem(item));

    public Task WriteAsync(IList<Item> items, object[] values, IList<Result> results) =>
        RunAsync(items, results, (item, i) => WriteItem(item, i < values.Length ? values[i] : null));

    public Task ReadAsync(Item item, Result result) => RunAsync([item], [result], (x, _) => ReadItem(x));

    private Task RunAsync(IList<Item> items, IList<Result> results, Action<Item, int> action)
    {
        StandInDevices.EnsureReachable(RoutePath, TimeoutConnect);

        DeviceEventArgs? firstError = null;
        for (var i = 0; i < items.Count; i++)
        {
            DeviceEventArgs? error = null;
            try
            {
                action(items[i], i);
            }
            catch (DeviceException e)
            {
                items[i].Values = null;
                error = new DeviceEventArgs(e.ErrorCode, e.Message);
                firstError ??= error;
            }

            if (i < results.Count)
                results[i].Set(error);
            else
            {
                var result = new Result();
                result.Set(error);
                results.Add(result);
            }
        }

        if (firstError is not null)
            throw new DeviceException(firstError.ErrorCode, firstError.Message);

        return Task.CompletedTask;
    }
}
