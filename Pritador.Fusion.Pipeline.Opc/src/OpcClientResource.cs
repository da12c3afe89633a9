/*
 * Exposes the OPC client to the resource system. It registers the connectable and OPC client
 * traits, hands the resource configuration to one long-lived OpcClient, and forwards browse, read
 * and write calls to it. Connection tests instead use a short-lived client built from the supplied
 * configuration, which leaves the live session and lookups untouched.
 */
using Pritador.Fusion.Infrastructure.Attributes;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Traits;
using Pritador.Fusion.Pipeline.Opc.Traits;
using Pritador.Fusion.Pipeline.Opc.ResourceHandlers;
using Microsoft.Extensions.Logging;

namespace Pritador.Fusion.Pipeline.Opc;

public class OpcClientResource : IResource, IOpcClientResource, IConnectable
{
    private readonly ILoggerFactory loggerFactory;

    public OpcClientResource(ILoggerFactory loggerFactory)
    {
        this.loggerFactory = loggerFactory;
        Client = new OpcClient(this.loggerFactory);
    }

    private OpcClient Client { get; }
    private Resource Resource { get; set; }

    public Task InitializeAsync(IResourceContext context)
    {
        context.RegisterTrait<IConnectable>();
        context.RegisterTrait<IOpcClientResource>();

        return Task.CompletedTask;
    }

    public async Task ConfigureAsync(IResourceContext context)
    {
        Resource = context.Resource;

        // Reconfiguring disposes the client's current session, so the next request reconnects with
        // the new settings.
        await Client.ConfigureAsync(Resource, CancellationToken.None);
    }

    [Licensable]
    public async Task<OpcBrowseResponse> BrowseAsync(OpcBrowseRequest browseRequest, CancellationToken cancellationToken)
    {
        return await Client.BrowseAsync(browseRequest, cancellationToken);
    }

    [Licensable]
    public async Task<OpcReadResult> ReadAsync(OpcReadRequest readRequest, CancellationToken cancellationToken)
    {
        return await Client.ReadAsync(readRequest, cancellationToken);
    }

    [Licensable]
    public async Task<TestConnectionResult> TestConnectionAsync(IDictionary<string, string> configuration, CancellationToken cancellationToken)
    {
        // A separate client lets unsaved settings be tested without replacing the configured
        // session, and it is disposed when the method returns.
        using var opcClient = new OpcClient(loggerFactory);

        // Resource.Id is read from the configured resource, so ConfigureAsync must have run before
        // a connection test.
        var resource = new Resource(Resource.Id,
            "Connection Test",
            OpcConstants.ResourceId,
            0,
            DateTime.UtcNow,
            DateTime.UtcNow,
            configuration);
        await opcClient.ConfigureAsync(resource, cancellationToken);

        return await opcClient.TestConnectionAsync(cancellationToken);
    }

    [Licensable]
    public async Task<OpcWriteResult> WriteAsync(OpcWriteRequest writeRequest, CancellationToken cancellationToken)
    {
        return await Client.WriteAsync(writeRequest, cancellationToken);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        Client.Dispose();
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        // Disposal has no asynchronous work, so the synchronous path is reused and a completed
        // task is returned.
        Dispose();

        return ValueTask.CompletedTask;
    }
}
