/*
 * Keeps one lazily opened OPC-UA session per configured resource and serves read, write, browse
 * and connection-test requests through it. ConfigureAsync must run first. Under the writer lock it
 * drops any open session and rebuilds the id and alias tag lookups from the resource's options.
 * Every request then goes through InvokeSessionAsync, which takes the reader lock, opens the
 * session on first use and turns failures into ApiException. Reads and writes first resolve the
 * requested tag ids into pooled Tag arrays with ConfigureTags, then hand the session a segment of
 * those arrays.
 */
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Traits;
using Microsoft.Extensions.Logging;
using System.Buffers;
using NormeTra.UaBase;
using Nito.AsyncEx;

namespace Pritador.Fusion.Pipeline.Opc;

public class OpcClient : IDisposable
{
    public OpcClient(ILoggerFactory loggerFactory)
    {
        Logger = loggerFactory.CreateLogger<OpcClient>();
        SessionFactory = new OpcSessionFactory(loggerFactory.CreateLogger<OpcSessionFactory>());
        TagIdLookup = new Dictionary<string, OpcResourceOptions.Tag>();
        TagAliasLookup = new Dictionary<string, OpcResourceOptions.Tag>();
        // Many requests can share the session at once under the reader lock, while ConfigureAsync
        // takes the writer lock to replace the session and the lookups on its own.
        ReaderWriterLock = new AsyncReaderWriterLock();
    }

    private ILogger Logger { get; }
    private OpcSessionFactory SessionFactory { get; }
    private Guid ResourceId { get; set; }
    private IDictionary<string, OpcResourceOptions.Tag> TagIdLookup { get; }
    private IDictionary<string, OpcResourceOptions.Tag> TagAliasLookup { get; }
    private OpcResourceOptions Options { get; set; }
    private Resource Resource { get; set; }
    private OpcSession Session { get; set; }
    private AsyncReaderWriterLock ReaderWriterLock { get; }
    /// <summary>
    /// Arrays are rented per request and returned afterwards without clearing, so Tag objects left
    /// in a rented array are reused and overwritten by ConfigureTags instead of being allocated
    /// again.
    /// </summary>
    private readonly ArrayPool<OpcResourceOptions.Tag> _tagPool = ArrayPool<OpcResourceOptions.Tag>.Create();
    private readonly ArrayPool<Variant> _variantPool = ArrayPool<Variant>.Create();

    public async Task ConfigureAsync(Resource resource, CancellationToken cancellationToken)
    {
        // The writer lock waits for every in-flight request holding the reader lock, so no request
        // is still using the session when it is disposed here.
        using var _ = await ReaderWriterLock.WriterLockAsync();

        // Dropping the session means the next request opens a fresh one with the new options.
        if (Session != null)
        {
            Session.Dispose();
            Session = null;
        }

        // A resource with no OPC options falls back to default options instead of failing.
        var configuration = resource.Configuration.GetConfiguration<OpcResourceOptions>() ?? new OpcResourceOptions();

        ResourceId = resource.Id;
        TagIdLookup.Clear();
        TagAliasLookup.Clear();
        Options = configuration;
        Resource = resource;
        // Options and configuration are the same object, so this also makes the loops below treat
        // missing tags as an empty list.
        Options.Tags ??= [];
        // Indexer assignment means a later tag with a duplicate id or alias replaces the earlier
        // one instead of throwing.
        foreach (var tag in configuration.Tags)
            TagIdLookup[tag.Id] = tag;
        foreach (var tag in configuration.Tags)
            TagAliasLookup[tag.GetAlias()] = tag;
    }

    /// <summary>
    /// Executes the <see cref="OpcClient"/> request using an open <see cref="OpcSession"/>.
    /// </summary>
    /// <typeparam name="T">The type of the value that will be returned from a successful invocation.</typeparam>
    /// <param name="sessionHandlerAsync">The result of invoking the callback if successful.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The asynchronous promise to handle the request.</returns>
    /// <exception cref="ApiException">Unexpected exception occurred during processing that could not be handled.</exception>
    private async Task<T> InvokeSessionAsync<T>(
        Func<OpcSession, CancellationToken, Task<T>> sessionHandlerAsync,
        CancellationToken cancellationToken)
    {
        // Acquire a reader lock to ensure configuration is finished before handling.
        using var _ = await ReaderWriterLock.ReaderLockAsync();

        try
        {
            // The session is opened on the first request after configuration, using the stored
            // resource id and options, and is kept for later requests.
            if (Session == null)
                Session = await SessionFactory.GetOrCreateSessionAsync(ResourceId, Options, cancellationToken);

            // Any failure here or while opening the session is rethrown as an ApiException. Status
            // errors carry the server message, and any other exception is wrapped whole.
            return await sessionHandlerAsync(Session, cancellationToken);
        }
        catch (StatusException ex)
        {
            // Something happened in the request.
            throw ApiExceptionFactory.CreateNew(x => x
                .Code(OpcErrorCodes.OpcException)
                .Message($"Got status exception while testing connection, '{ex.Message}'")
                .Resource(Resource));
        }
        catch (Exception ex)
        {
            // Unexpected exception.
            throw ApiExceptionFactory.CreateNew(x => x
                .Code(OpcErrorCodes.ConfigurationNotFound)
                .Message("Encountered an unexpected exception while testing connection.")
                .Resource(Resource)
                .WithException(ex));
        }
    }

    public async Task<OpcReadResult> ReadAsync(OpcReadRequest readRequest, CancellationToken cancellationToken)
    {
        return await InvokeSessionAsync(
            async (session, token) =>
            {
                var tagCount = readRequest.TagIds.Length;
                // Rent may return a longer array than requested, so only the first tagCount
                // entries are filled and passed on through the segment.
                var tags = _tagPool.Rent(tagCount);
                try
                {
                    // Reads always resolve by id, preferring an entry in the request schema over
                    // the configured tag.
                    ConfigureTags(tags, readRequest.TagIds, readRequest.Schema, ResolutionStrategy.LookupById);

                    return await session.ReadAsync(new ArraySegment<OpcResourceOptions.Tag>(tags, 0, tagCount), token);
                }
                finally
                {
                    // Returned in finally so the array goes back to the pool even when resolution
                    // or the read throws.
                    _tagPool.Return(tags);
                }
            },
            cancellationToken);
    }

    public async Task<OpcWriteResult> WriteAsync(OpcWriteRequest writeRequest, CancellationToken cancellationToken)
    {
        return await InvokeSessionAsync(
            async (session, token) =>
            {
                var tagCount = writeRequest.TagIds.Length;
                var tags = _tagPool.Rent(tagCount);
                // Values are paired with tags by index, so Values must hold at least as many
                // entries as TagIds.
                var variants = _variantPool.Rent(tagCount);
                try
                {
                    ConfigureTags(tags, writeRequest.TagIds, writeRequest.Schema, writeRequest.ResolutionStrategy);

                    for (var i = 0; i < tagCount; i++)
                    {
                        var value = writeRequest.Values[i];
                        var tag = tags[i];
                        // Each value is converted with the resolved tag's settings, so this loop
                        // must run after ConfigureTags has filled the tags.
                        variants[i] = tag.ToVariant(value);
                    }

                    return await session.WriteAsync(new ArraySegment<OpcResourceOptions.Tag>(tags, 0, tagCount),
                        new ArraySegment<Variant>(variants, 0, tagCount), token);
                }
                finally
                {
                    _tagPool.Return(tags);
                    _variantPool.Return(variants);
                }
            },
            cancellationToken);
    }

    public async Task<ResourceHandlers.OpcBrowseResponse> BrowseAsync(ResourceHandlers.OpcBrowseRequest request, CancellationToken cancellationToken)
    {
        try
        {
            // Failures from the session call arrive as ApiException and are rethrown below, so
            // callers see them as exceptions rather than as an unsuccessful response.
            var tags = await InvokeSessionAsync((session, token) =>
                {
                    return session.BrowseAsync(request.Path, token);
                },
                cancellationToken);

            return new ResourceHandlers.OpcBrowseResponse
            {
                Message = string.Empty,
                Success = true,
                Tags = tags
            };
        }
        catch (StatusException ex)
        {
            Logger.LogError(ex, "Unhandled exception while browsing OPC-UA server.");
            return new ResourceHandlers.OpcBrowseResponse
            {
                Success = false,
                Message = ex.Message,
                Tags = Array.Empty<ResourceHandlers.OpcBrowseResponse.Tag>()
            };
        }
        catch (ApiException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception is logged and reported as an unsuccessful response with a
            // generic message and no tags.
            Logger.LogError(ex, "Unhandled exception while browsing OPC-UA server.");
            return new ResourceHandlers.OpcBrowseResponse
            {
                Success = false,
                Message = "Unexpected Error",
                Tags = Array.Empty<ResourceHandlers.OpcBrowseResponse.Tag>()
            };
        }
    }

    /// <summary>
    /// Copies the settings of each selected tag into tags[i], in the same order as selectedTagIds,
    /// so index i of the output matches index i of the request. A missing id or alias throws
    /// KeyNotFoundException, which InvokeSessionAsync turns into an ApiException.
    /// </summary>
    private void ConfigureTags(OpcResourceOptions.Tag[] tags,
        string[] selectedTagIds,
        IDictionary<string, OpcResourceOptions.Tag> schema,
        ResolutionStrategy resolutionStrategy)
    {
        OpcResourceOptions.Tag FindById(string id)
        {
            // A null schema, or one without the id, falls through to the configured tags. For
            // example, id "t1" present in both resolves to the schema entry.
            return schema?.TryGetValue(id, out var result) == true
                ? result
                : TagIdLookup[id];
        }

        OpcResourceOptions.Tag FindByAlias(string id)
        {
            // The token must be a schema key. The alias of that schema entry then selects the
            // configured tag from the alias lookup, which is keyed by GetAlias.
            var schemaValue = schema[id];
            return TagAliasLookup[schemaValue.Alias];
        }

        for (var i = 0; i < selectedTagIds.Length; i++)
        {
            var tagToken = selectedTagIds[i];
            var tag = (resolutionStrategy == ResolutionStrategy.LookupById)
                ? FindById(tagToken)
                : FindByAlias(tagToken);

            // Tag objects already in a reused pooled array are overwritten in place, and only
            // empty slots get a new instance. Copying fields keeps the configured lookup objects
            // themselves out of the pool.
            tags[i] ??= new OpcResourceOptions.Tag();
            tags[i].DeviceType = tag.DeviceType;
            tags[i].Type = tag.Type;
            tags[i].Alias = tag.Alias;
            tags[i].Path = tag.Path;
            tags[i].Id = tag.Id;
        }
    }

    /// <summary>
    /// Tests the connection to the OPC-UA server.
    /// </summary>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns>The <see cref="TestConnectionResult"/> result.</returns>
    public async Task<TestConnectionResult> TestConnectionAsync(CancellationToken cancellationToken)
    {
        // The handler never touches the session. Reaching it means the session opened, and any
        // failure to open surfaces as an ApiException rather than a result with Success false.
        return await InvokeSessionAsync((_, _) =>
            {
                return Task.FromResult(new TestConnectionResult
                {
                    Success = true,
                    Errors = []
                });
            },
            cancellationToken);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Session is reset to null, so a request made after disposal would open a new session.
        Session?.Dispose();
        Session = null;
    }
}
