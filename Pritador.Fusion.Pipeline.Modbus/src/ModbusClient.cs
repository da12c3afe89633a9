/*
 * Serializes all access to one Modbus device. ConfigureAsync stores the resource options and
 * indexes their tags by id and by tag name. The first read or write after that lazily builds a
 * ModbusConnection from those options. Every configure and I/O call goes through a single-slot
 * semaphore, so reconfiguration never overlaps a transfer and only one request talks to the device
 * at a time. Requests name tags by id; the client resolves them to tag definitions, copies them
 * into pooled arrays, hands a bounded segment to the connection and returns the arrays afterwards.
 */
using System.Buffers;
using AutomatedSolutions.ASCommStd.MB.Client.Net;
using Microsoft.Extensions.Logging;

namespace Pritador.Fusion.Pipeline.Modbus;

public class ModbusClient : IDisposable
{
    private readonly ILoggerFactory _loggerFactory;

    #region Properties

    /// <summary>
    /// Shared with every ModbusConnection this client creates; each connection adds its device here
    /// and removes it when disposed.
    /// </summary>
    private Channel Channel { get; }
    private ArrayPool<AutomatedSolutions.ASCommStd.Item> ItemPool { get; }

    private ArrayPool<ModbusItem> ModbusItemPool { get; }

    /// <summary>
    /// Initial count of 1 makes this an async lock around configuration and all device I/O.
    /// </summary>
    private SemaphoreSlim Semaphore { get; }

    /// <summary>
    /// Null until the first read or write after configuration, and reset to null on reconfigure, so
    /// the next I/O call rebuilds it with the new options.
    /// </summary>
    private ModbusConnection? Connection { get; set; }

    private ModbusResourceConfiguration? ResourceOptions { get; set; }

    private IDictionary<Guid,  ModbusItem> TagsById { get; }
    
    /// <summary>
    /// Keyed by GetTagName, which is the tag's Name, or its Address when Name is null or empty;
    /// only the non-id write resolution uses it.
    /// </summary>
    private IDictionary<string, ModbusItem> TagsByAlias { get; }

    #endregion

    public ModbusClient(ILoggerFactory loggerFactory)
    {
        Channel = new Channel();
        ItemPool = ArrayPool<AutomatedSolutions.ASCommStd.Item>.Create();
        ModbusItemPool = ArrayPool<ModbusItem>.Create();
        Semaphore = new SemaphoreSlim(1);
        TagsById = new Dictionary<Guid, ModbusItem>();
        TagsByAlias = new Dictionary<string, ModbusItem>();
        _loggerFactory = loggerFactory;
    }

    public async Task ConfigureAsync(ModbusResourceConfiguration options, CancellationToken cancellationToken)
    {
        await Semaphore.WaitAsync(cancellationToken);
        try
        {
            // Recreate client
            if (Connection != null)
            {
                // Detaches devices from the shared channel before the old connection is dropped,
                // so the rebuilt connection's device is the only one registered.
                Channel.Devices.Clear();
                Connection.Dispose();
                Connection = null;
            }

            ResourceOptions = options;

            TagsById.Clear();
            TagsByAlias.Clear();
            // Null tags become an empty list, so the loops below and later lookups see an empty
            // index rather than failing.
            ResourceOptions.Tags ??= Array.Empty<ModbusItem>();
            // Indexer assignment means duplicate ids or tag names do not throw; the later tag
            // wins.
            foreach (var tag in ResourceOptions.Tags)
                TagsById[tag.Id] = tag;
            foreach (var tag in ResourceOptions.Tags)
                TagsByAlias[tag.GetTagName()] = tag;
        }
        finally
        {
            Semaphore.Release();
        }
    }

    #region IO

    private async Task<T> GetConnectionAsync<T>(Func<ModbusConnection, Task<T>> connectionHandlerAsync, CancellationToken cancellationToken)
    {
        await Semaphore.WaitAsync(cancellationToken);
        try
        {
            // ResourceOptions must already be set, so ConfigureAsync has to run before the first
            // read or write.
            if (Connection == null)
                Connection = CreateConnection(ResourceOptions!, Channel, ItemPool, _loggerFactory);
            // The handler runs while the semaphore is still held, so the whole device transfer is
            // serialized, not just connection creation.
            return await connectionHandlerAsync(Connection);
        }
        finally
        {
            Semaphore.Release();
        }
    }
    public async Task<ModbusReadWriteResult> ReadItemsAsync(ModbusReadRequest readRequest, CancellationToken cancellationToken)
    {
        return await GetConnectionAsync<ModbusReadWriteResult>(async connection =>
        {
            // Only the first count entries are valid because the rented array may be longer, which
            // is why the segment below is bounded by count.
            var items = FindReadItems(readRequest, out var count);
            try
            {
                // This needs to happen within the semaphore for performance reasons (i.e. `IDevice.ReadAsync` is not
                // thread safe and will fail if called when currently being read/write, it will also be dog slow)
                return await connection.ReadAsync(new ArraySegment<ModbusItem>(items, 0, count));
            }
            finally
            {
                // The pooled ModbusItem instances stay in the returned array and are overwritten
                // by UpdateTag on the next rent.
                ModbusItemPool.Return(items);
            }
        }, cancellationToken);
    }

    public async Task<ModbusReadWriteResult> WriteAsync(ModbusWriteRequest writeRequest, CancellationToken cancellationToken)
    {
        return await GetConnectionAsync<ModbusReadWriteResult>(async connection =>
        {
            var items = FindWriteTags(writeRequest, out var count);
            try
            {

                return await connection.WriteAsync(new ArraySegment<ModbusItem>(items, 0, count), writeRequest.Values);
            }
            finally
            {
                ModbusItemPool.Return(items);
            }
        }, cancellationToken);

    }

    private ModbusItem[] FindReadItems(ModbusReadRequest request, out int count)
    {
        count = request.Ids.Length;
        var items = ModbusItemPool.Rent(request.Ids.Length);
        for (var i = 0; i < count; i++)
        {
            var id = request.Ids[i];
            // A per-request schema entry overrides the configured tag. With no schema or no entry,
            // the id must be configured, otherwise the dictionary indexer throws
            // KeyNotFoundException.
            if (request.Schema?.TryGetValue(id, out var tag) != true)
                tag = TagsById[id];

            UpdateTag(i, items, tag);
        }
        return items;
    }
    private ModbusItem[] FindWriteTags(ModbusWriteRequest request, out int count)
    {
        var items = ModbusItemPool.Rent(request.Ids.Length);
        Func<Guid, ModbusItem> getTag = request.ResolutionStrategy switch
        {
            ResolutionStrategy.LookupById => (Guid id) =>
            {
                if (request.Schema?.TryGetValue(id, out var item) == true)
                {
                    return item;
                }
                return TagsById[id];
            },
            // We are going to trust that the schema item ids match with the device's ids, which they should
            // when actually being read from the device - if modified for whatever reason and those read changes are written
            // then the id will break the handshake between InfluxDb and the device
            _ => (Guid id) =>
            {
                // Schema is required here and must contain the id. The schema item's Name then
                // selects the configured tag, so the configured address and type are written, not
                // the schema's; e.g. a schema item named "Pump1" resolves to TagsByAlias["Pump1"].
                var item = request.Schema![id];
                return TagsByAlias[item.Name!]; 
            }
        };

        for (var i = 0 ; i < request.Ids.Length; i++)
        {
            var item = getTag(request.Ids[i]);
            UpdateTag(i, items, item);
        }

        count = request.Ids.Length;
        return items;
    }

    /// <summary>
    /// Copies fields into a pool-owned instance, allocated only the first time that slot is used,
    /// instead of storing the configured tag itself in the shared pooled array.
    /// </summary>
    private static void UpdateTag(int index, ModbusItem[] items, ModbusItem item)
    {
        var current = items[index] ??= new();
        current.Name = item.Name;
        current.Id = item.Id;
        current.Address = item.Address;
        current.DataType = item.DataType;
        current.Length = item.Length;
    }

    #endregion

    /// <summary>
    /// Creates a new modbus connection instance
    /// </summary>
    private static ModbusConnection CreateConnection(ModbusResourceConfiguration resourceOptions, Channel channel, ArrayPool<AutomatedSolutions.ASCommStd.Item> itemPool, ILoggerFactory loggerFactory)
    {
        var connectionOptions = resourceOptions.Connection;
        var options = resourceOptions.Options;
        // Route string is "RoutePath:Port,UnitId"; e.g. route "plc", port 502 and unit 1 give
        // "plc:502,1".
        var device = new AutomatedSolutions.ASCommStd.MB.Client.Device($"{connectionOptions.RoutePath}:{connectionOptions.Port},{connectionOptions.UnitId}",
            connectionOptions.TimeoutConnectMilliseconds, connectionOptions.TimeoutTransactionMilliseconds)
        {
            WriteCoilFunction = (AutomatedSolutions.ASCommStd.MB.Client.WriteCoilFunction)options.CoilWriteFunction,
            WriteRegisterFunction = (AutomatedSolutions.ASCommStd.MB.Client.WriteRegisterFunction)options.RegisterWriteFunction,
            WordSwapFloat = options.WordSwapFloat,
            WordSwapLong = options.WordSwapInt
        };

        // Chooses whether the library counts register offsets from 0 or from 1.
        device.AddressType = options.IsZeroBased ? AutomatedSolutions.ASCommStd.MB.Client.AddressType.ZeroBased : AutomatedSolutions.ASCommStd.MB.Client.AddressType.OneBased;
        // Each connection's device gets a fresh unique label.
        device.Label = Guid.NewGuid().ToString();
        return new ModbusConnection(device, channel, resourceOptions, itemPool, loggerFactory.CreateLogger<ModbusConnection>());
    }

    public void Dispose()
    {
        Channel.Dispose();
        Connection?.Dispose();
        Semaphore.Dispose();
    }
}
