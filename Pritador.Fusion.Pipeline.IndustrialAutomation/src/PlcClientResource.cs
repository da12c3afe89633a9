/*
 * Exposes a PLC as a platform resource. InitializeAsync registers the connectable and PLC-client
 * traits. ConfigureAsync loads the options and configures the single PlcClient this instance owns.
 * The read, write and tag-database methods marked Licensable then pass straight to that client,
 * using it as ConfigureAsync left it. TestConnectionAsync builds, configures and disposes its own
 * short-lived client, so the owned one is untouched, and Dispose and DisposeAsync release the
 * owned client.
 */
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Attributes;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Traits;
using Pritador.Fusion.Pipeline.IndustrialAutomation.Models;
using Pritador.Fusion.Pipeline.IndustrialAutomation.Traits;

namespace Pritador.Fusion.Pipeline.IndustrialAutomation;

public class PlcClientResource : IResource, IPlcClient, IConnectable
{
    private PlcClient PlcClient { get; } = new PlcClient();
    private PlcResourceOptions Options { get; set; }

    #region Resource Lifecycle

    public Task InitializeAsync(IResourceContext context)
    {
        context.RegisterTrait<IConnectable>();
        context.RegisterTrait<IPlcClient>();
        return Task.CompletedTask;
    }

    public async Task ConfigureAsync(IResourceContext context)
    {
        // When the resource has no stored configuration, an empty options object with default
        // connection settings and empty tag and group lists is used, so the client is still
        // configured instead of being left without options.
        Options = context.Resource.Configuration.GetConfiguration<PlcResourceOptions>() ?? new PlcResourceOptions()
        {
            Connection = new PlcConnectionOptions(),
            Tags = new List<PlcTag>(),
            TagGroups = new List<PlcTagGroup>()
        };
        await PlcClient.ConfigureAsync(Options, CancellationToken.None);
    }

    [Licensable]
    public async Task<TagDatabase> ReadTagDatabaseAsync(ReadTagDatabaseOptions readTagDatabaseRequest, CancellationToken cancellationToken)
    {
        return await PlcClient.ReadTagDatabaseAsync(readTagDatabaseRequest, cancellationToken);
    }

    [Licensable]
    public async Task<PlcResult[]> ReadTagsAsync(ReadRequest readRequest, CancellationToken cancellationToken)
    {
        return await PlcClient.ReadAsync(readRequest, cancellationToken);
    }

    [Licensable]
    public async Task<TestConnectionResult> TestConnectionAsync(IDictionary<string, string> configuration, CancellationToken cancellationToken)
    {
        var connOptions = configuration.GetConfiguration<PlcConnectionOptions>();
        // Only the connection settings come from the dictionary; the empty tag and group lists
        // mean the test client is configured with no tags at all.
        var resourceOptions = new PlcResourceOptions()
        {
            Connection = connOptions,
            TagGroups = Array.Empty<PlcTagGroup>(),
            Tags = Array.Empty<PlcTag>()
        };

        // Each exception has its own outcome. A device error, or a PlcException whose
        // IsConnectionError is true, becomes an API error carrying the original message under a
        // fixed code. An ApiException is rewrapped. Any other PlcException is swallowed, and the
        // method returns Success false. Exceptions of other types propagate unchanged.
        try
        {
            using (var plcClient = new PlcClient())
            {
                await plcClient.ConfigureAsync(resourceOptions, cancellationToken);
                await plcClient.TestConnectionAsync(cancellationToken);
                return new TestConnectionResult { Success = true };
            }
        }
        catch (AutomatedSolutions.ASCommStd.DeviceException ex)
        {
            throw ApiExceptionFactory.CreateNew(x => x.Code("00000").Message(ex.Message));
        }
        catch (PlcException ex)
        {
            if (ex.IsConnectionError())
            {
                throw ApiExceptionFactory.CreateNew(x => x.Code("00000").Message(ex.Message));
            }
        }
        catch (ApiException ex)
        {
            throw ApiExceptionFactory.CreateNew(b => b.WithException(ex));
        }

        return new TestConnectionResult { Success = false };
    }

    [Licensable]
    public async Task<PlcResult[]> WriteTagsAsync(WriteRequest writeRequest, CancellationToken cancellationToken)
    {
        return await PlcClient.WriteAsync(writeRequest, cancellationToken);
    }

    public void Dispose()
    {
        PlcClient.Dispose();
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    #endregion
}
