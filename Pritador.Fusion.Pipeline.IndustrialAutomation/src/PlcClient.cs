using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutomatedSolutions.ASCommStd;
using AutomatedSolutions.ASCommStd.AB.Logix;
using Item = AutomatedSolutions.ASCommStd.Item;
using Pritador.Fusion.Pipeline.IndustrialAutomation.Connections;
using Pritador.Fusion.Pipeline.IndustrialAutomation.Models;

namespace Pritador.Fusion.Pipeline.IndustrialAutomation;

/// <summary>
/// Manages collection of Tags and defers interprets requested tags to the connection.
/// </summary>
public class PlcClient: IDisposable
{
    /// <summary>
    /// One permit serializes configuration and every connection use, so a reconfigure cannot
    /// dispose the connection while a read or write is still using it.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1);
    private PlcResourceOptions ResourceOptions { get; set; }
    private PlcConnection _plcConnection;
    private ArrayPool<Item> ItemPool { get; } = ArrayPool<Item>.Create();
    private ArrayPool<PlcTag> PlcTagPool { get; } = ArrayPool<PlcTag>.Create();
    private IDictionary<Guid, PlcTag> TagsById { get; } = new Dictionary<Guid, PlcTag>();
    private IDictionary<string, PlcTag> TagsByAlias { get; } = new Dictionary<string, PlcTag>();

    public virtual async Task ConfigureAsync(PlcResourceOptions options, CancellationToken cancellationToken)
    {
        await _semaphore.WaitAsync(cancellationToken);

        try
        {
            // Reconfiguring drops the old connection; the next call through GetConnectionAsync
            // builds a fresh one from the new options.
            if (_plcConnection != null)
            {
                _plcConnection.Dispose();
                _plcConnection = null;
            }
        
            ResourceOptions = options;
        
            TagsById.Clear();
            TagsByAlias.Clear();
        
            // A null tag list becomes empty, so the loops below and later lookups never see null.
            if (ResourceOptions.Tags is null)
                ResourceOptions.Tags = Array.Empty<PlcTag>();
        
            foreach (var plcTag in ResourceOptions.Tags)
                TagsById[plcTag.Id] = plcTag;
            // The alias map is keyed by GetTagName, so a tag with no name is found by its address;
            // a duplicate name quietly replaces the earlier entry.
            foreach (var plcTag in ResourceOptions.Tags)
                TagsByAlias[plcTag.GetTagName()] = plcTag;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Every connection use runs inside the semaphore, and the connection is created lazily on
    /// first use after configuration.
    /// </summary>
    private async Task<T> GetConnectionAsync<T>(
        Func<PlcConnection, Task<T>> connectionHandlerAsync, CancellationToken cancellationToken)
    {
        await _semaphore.WaitAsync(cancellationToken);

        try
        {
            // ConfigureAsync must have run first, since ResourceOptions is null until then.
            _plcConnection ??= CreateConnection(ResourceOptions.Connection, ItemPool);
            return await connectionHandlerAsync(_plcConnection);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public virtual async Task<PlcResult[]> ReadAsync(ReadRequest readRequest, CancellationToken cancellationToken)
    {
        return await GetConnectionAsync(async connection =>
        {
            // The rented array may be longer than requested, so only the first count entries are
            // passed on.
            var tags = FindReadTags(readRequest, out var count);
            try
            {
                return await connection.ReadAsync(
                    new ArraySegment<PlcTag>(tags, 0, count), cancellationToken);
            }
            finally
            {
                // The array goes back to the pool whether the read succeeds or throws.
                PlcTagPool.Return(tags);
            }
        }, cancellationToken);
    }

    public virtual async Task<PlcResult[]> WriteAsync(WriteRequest writeRequest, CancellationToken cancellationToken)
    {
        return await GetConnectionAsync(async connection =>
        {
            var tags = FindWriteTags(writeRequest, out var count);
            try
            {
                return await connection.WriteAsync(
                    new ArraySegment<PlcTag>(tags, 0, count), writeRequest.Values, cancellationToken);
            }
            finally
            {
                PlcTagPool.Return(tags);
            }
        }, cancellationToken);
    }

    public virtual async Task TestConnectionAsync(CancellationToken cancellationToken)
    {
        await GetConnectionAsync(async connection =>
        {
            await connection.TestConnectionAsync(cancellationToken);
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Reads the tag database for the connected device.
    /// </summary>
    /// <param name="options">Action-specific configuration for the database read operation</param>
    /// <param name="cancellationToken"></param>
    /// <returns>The tag database read from the device.</returns>
    public virtual async Task<TagDatabase> ReadTagDatabaseAsync(
        ReadTagDatabaseOptions options,
        CancellationToken cancellationToken)
    {
        // The timeout is raised only for this read and then restored; an exception from the read
        // skips the restore and leaves the higher timeout on the connection.
        return await GetConnectionAsync(async connection =>
        {
            // During a database read, the timeout is typically set much higher to account for
            // slow performing aspects of PLCs. For example, Siemens Profinet S7 PLCs are awful
            // slow with getting members of a struct.
            var originalTimeout = connection.TransactionTimeout;
            connection.TransactionTimeout = options.TransactionTimeout;
            var tagDatabase = await connection.ReadTagDatabaseAsync(cancellationToken);
            connection.TransactionTimeout = originalTimeout;
            return tagDatabase;
        }, cancellationToken);
    }

    // --- No locking exists beyond this point.

    private static PlcConnection CreateConnection(
        PlcConnectionOptions plcConnectionOptions,
        ArrayPool<Item> tagPool)
    {
        // A missing model is rejected before any connection is attempted.
        if (string.IsNullOrWhiteSpace(plcConnectionOptions.Model))
            throw new ArgumentNullException(nameof(plcConnectionOptions.Model));

        // Zero means unset and falls back to 5000 ms, so 0 leaves the 5000 ms default in place;
        // other values pass through unchanged.
        var connectionTimeout = plcConnectionOptions.TimeoutConnectMilliseconds == 0
            ? 5000
            : plcConnectionOptions.TimeoutConnectMilliseconds;

        var transactionTimeout = plcConnectionOptions.TimeoutTransactionMilliseconds == 0
            ? 5000
            : plcConnectionOptions.TimeoutTransactionMilliseconds;

        // Logix models are tried first, and only L7x and L8x build a connection; any other Logix
        // value falls through to the Siemens parse and then the final error.
        if (Enum.TryParse<Model>(plcConnectionOptions.Model, out var alModel))
        {
            if (alModel == Model.L7x)
                return ControlLogixConnection.Create(
                    plcConnectionOptions.RoutePath,
                    alModel,
                    connectionTimeout,
                    transactionTimeout,
                    tagPool);

            if (alModel == Model.L8x)
                return LogixConnection.Create(
                    plcConnectionOptions.RoutePath,
                    connectionTimeout,
                    transactionTimeout,
                    tagPool);
        }

        if (Enum.TryParse<AutomatedSolutions.ASCommStd.SI.S7.Model>(plcConnectionOptions.Model, out var siModel))
            return SiemensConnection.Create(
                plcConnectionOptions.RoutePath,
                siModel,
                connectionTimeout,
                transactionTimeout,
                tagPool);

        throw new ArgumentException($"Device model <{plcConnectionOptions.Model}> is invalid");
    }

    private PlcTag[] FindWriteTags(WriteRequest request, out int count)
    {
        // The pool may hand back a larger array whose slots still hold tags from earlier requests;
        // UpdateTag overwrites only the slots in use.
        var plcTags = PlcTagPool.Rent(request.TagIds.Length);

        Func<Guid, PlcTag> finder = request.ResolutionStrategy == ResolutionStrategy.LookupById
            ? (id) =>
            {
                // In this scenario, the ID is always provided by the consumer based in its
                // opinion on the current schema.
                if (request.Schema is not null && request.Schema.TryGetValue(id, out var plcTag))
                {
                    return plcTag;
                }

                // A write id missing from both the request schema and the configured tags throws
                // KeyNotFoundException.
                return TagsById[id];
            }
            : (id) =>
            {
                // In this scenario, the consumer provides the schema, which may contain
                // wrong ids if they are not updated. Therefore, instead of using the id to locate
                // the tag, we first find the candidate tag by id. And then perform a lookup on this resource
                // to find the matching resource tag id that should be used for the write. In this way,
                // the Pipeline system functions better when the device schema changes over the course of development.
                var candidateTag = request.Schema[id];
                // The request schema is required here, and the alias must match a configured tag,
                // or the lookup throws.
                return TagsByAlias[candidateTag.GetTagName()];
            };

        for (var i = 0; i < request.TagIds.Length; i++)
        {
            var tagId = request.TagIds[i];
            var existingTag = finder(tagId);
            UpdateTag(i, plcTags, existingTag);
        }

        count = request.TagIds.Length;
        return plcTags;
    }

    private PlcTag[] FindReadTags(ReadRequest request, out int count)
    {
        count = request.TagIds.Length;
        var plcTags = PlcTagPool.Rent(request.TagIds.Length);

        for (var i = 0; i < count; i++)
        {
            var tagId = request.TagIds[i];
            PlcTag plcTag = null;

            // Tags in the request schema take priority; otherwise the id must exist in the
            // configured tags, or KeyNotFoundException is thrown.
            if (request.Schema?.TryGetValue(tagId, out plcTag) != true)
                plcTag = TagsById[tagId];

            UpdateTag(i, plcTags, plcTag);
        }

        return plcTags;
    }

    /// <summary>
    /// The source tag's fields are copied into a pooled PlcTag, so the connection works on the
    /// pooled copy instead of the configured or schema tag.
    /// </summary>
    private static void UpdateTag(int index, PlcTag[] plcTags, PlcTag plcTag)
    {
        // Pool slots start out null and are reused later, so an instance is created only once per
        // slot.
        plcTags[index] ??= new PlcTag();

        var rentedTag = plcTags[index];
        rentedTag.Id = plcTag.Id;
        rentedTag.Index = plcTag.Index;
        rentedTag.Name = plcTag.Name;
        rentedTag.Address = plcTag.Address;
        rentedTag.Dimensions = plcTag.Dimensions;
        rentedTag.Type = plcTag.Type;
        rentedTag.Length = plcTag.Length;
    }

    public virtual void Dispose()
    {
        _plcConnection?.Dispose();
    }
}
