/*
 * Base for a device connection; the constructor attaches the device to the channel. ReadAsync and
 * WriteAsync rent pooled items, let the subclass map tags onto them, run the device call, and turn
 * the per-item results into PlcResult entries in tag order. HandlePlcException sorts device,
 * socket and channel errors: some are rethrown as PlcException or as the original exception, while
 * others are ignored so the partial results still get collected. Subclasses supply
 * TestConnectionAsync and ConfigureItems, and may override ReadTagDatabaseAsync, which otherwise
 * throws NotSupportedException. Dispose disposes only the channel.
 */
using AutomatedSolutions.ASBrowseStd;
using AutomatedSolutions.ASCommStd;
using Pritador.Cip;
using Pritador.EthernetIp;
using Pritador.Fusion.Pipeline.IndustrialAutomation.Models;
using System.Buffers;
using System.Net.Sockets;

namespace Pritador.Fusion.Pipeline.IndustrialAutomation;

public abstract class PlcConnection : IDisposable
{
    private readonly Device _device;
    private readonly Channel _channel;

    public abstract Task TestConnectionAsync(CancellationToken cancellationToken);
    protected abstract void ConfigureItems(Item[] items, IReadOnlyList<PlcTag> tags);
    protected Device Device => _device;

    public int TransactionTimeout
    {
        get => Device.TimeoutTransaction;
        set => Device.TimeoutTransaction = value;
    }

    private ArrayPool<Item> ItemPool { get; }

    protected PlcConnection(Device device, Channel channel, ArrayPool<Item> itemPool)
    {
        ItemPool = itemPool;
        _device = device;
        _channel = channel;
        _channel.Devices.Add(_device);
    }

    public virtual Task<TagDatabase> ReadTagDatabaseAsync(CancellationToken cancellationToken)
    {
        throw new NotSupportedException();
    }

    public async Task<PlcResult[]> ReadAsync(IReadOnlyList<PlcTag> tags, CancellationToken cancellationToken)
    {
        // ArrayPool.Rent can return an array longer than requested, so the segment below limits
        // the device call to exactly tags.Count items; ConfigureItems still receives the whole
        // rented array.
        var items = ItemPool.Rent(tags.Count);

        ConfigureItems(items, tags);

        var results = new List<Result>();
        var itemsSegment = new ArraySegment<Item>(items, 0, tags.Count());

        // The rented array goes back to the pool on every path, and only after CollectResults has
        // copied each item's values out.
        try
        {
            await _device.ReadAsync(itemsSegment, results);
            return CollectResults(tags, itemsSegment, results);
        }
        catch (Exception e)
        {
            // HandlePlcException either throws or returns. It returns for an ignored device error
            // code or for a socket error other than unreachable or timed out. In that case the
            // results gathered so far are reported, and items without a result are marked as
            // failures.
            HandlePlcException(e);
            return CollectResults(tags, itemsSegment, results);
        }
        finally { ItemPool.Return(items); }
    }

    public async Task<PlcResult[]> WriteAsync(IReadOnlyList<PlcTag> tags, object[] values, CancellationToken cancellationToken)
    {
        var items = ItemPool.Rent(tags.Count);
        var itemsSegment = new ArraySegment<Item>(items, 0, tags.Count);

        ConfigureItems(items, tags);

        var results = new List<Result>();

        try
        {
            await _device.WriteAsync(itemsSegment, values, results);
            return CollectResults(tags, itemsSegment, results);
        }
        catch (Exception e)
        {
            HandlePlcException(e);
            return CollectResults(tags, itemsSegment, results);
        }
        finally { ItemPool.Return(items); }
    }

    public void Dispose()
    {
        _channel.Dispose();
    }

    private PlcResult[] CollectResults(IReadOnlyList<PlcTag> tags, IList<Item> items, List<Result> plcResults)
    {
        // Results are sized by items, not plcResults; items without a matching result are reported
        // as failures.
        var returnItems = new PlcResult[items.Count];

        for (var i = 0; i < items.Count; i++)
        {
            var tag = tags[i];
            var item = items[i];
            // Results are matched to items by position. With 3 items and 2 results, items 0 and 1
            // take their result's status and message, while item 2 gets Success false and the
            // no-result message.
            var hasResult = i < plcResults.Count;

            returnItems[i] = new PlcResult
            {
                Value = (object[])item.Values,
                Success = hasResult && plcResults[i].IsOK,
                ErrorMessage = !hasResult ? "No result was returned for this item." : plcResults[i].IsOK ? string.Empty : plcResults[i].EvArgs.Message,
                TagId = tag.Id,
                TagName = tag.GetTagName(),
                Dimensions = tag.Dimensions
            };
        }

        return returnItems;
    }

    private void HandlePlcException(Exception exception)
    {
        switch (exception)
        {
            case SocketException ex: HandleSocketException(ex); break;
            case DeviceException ex: HandleDeviceException(ex); break;
            case ChannelException ex: HandleChannelException(ex); break;
            default: throw new PlcException(PlcErrorCode.Unknown, exception.Message, exception);
        }
    }

    private void HandleDeviceException(DeviceException ex)
    {
        switch (ex.ErrorCode)
        {
            // These two device error codes are ignored, so the read or write goes on to report
            // per-item results instead of failing the whole call; any other code rethrows the
            // DeviceException.
            case DeviceEventArgs.ErrorCodes.IllegalDataValue:
            case DeviceEventArgs.ErrorCodes.ObjectDoesNotExist:
                break;
            default:
                throw ex;
        }
    }

    private void HandleSocketException(SocketException ex)
    {
        switch (ex.SocketErrorCode)
        {
            case SocketError.NetworkUnreachable:
                throw new PlcException(PlcErrorCode.NetworkUnreachable, ex.Message, ex);
            case SocketError.TimedOut:
                throw new PlcException(PlcErrorCode.NetworkUnreachable);
        }
    }

    private void HandleChannelException(ChannelException ex)
    {
        throw new PlcException(PlcErrorCode.ChannelError, ex.Message);
    }
}
