/*
 * Activates every stored resource at startup by calling GetAsync on each resource grain, which
 * forces that grain's activation and controller setup. InitializeAsync may complete only once per
 * activation, and a second call throws. A resource that fails to activate is logged and does not
 * stop the others.
 */
using Pritador.Fusion.Infrastructure.Grains;
using Microsoft.Extensions.Logging;
using Orleans.Runtime;

namespace Pritador.Fusion.Service.Grains;

public class ResourceSupervisorGrain(ILogger<ResourceSupervisorGrain> logger) : Orleans.Grain, IResourceSupervisorGrain
{
    private ILogger<ResourceSupervisorGrain> Logger { get; } = logger;
    
    private bool IsInitialized { get; set; }

    /// <inheritdoc />
    public async Task InitializeAsync()
    {
        if (IsInitialized)
        {
            Logger.LogError("Resource supervisor already initialized");
            throw new InvalidOperationException();
        }

        var store = GrainFactory.GetGrain<IResourceStoreGrain>(Guid.Empty);
        // Fetches the complete resource index from the store grain keyed by Guid.Empty.
        var resources = await store.GetAllAsync();

        // All grains are activated at the same time, not one after another.
        var tasks = resources.Items.Select(x => BootstrapResourceAsync(x.Id)).ToList();

        await Task.WhenAll(tasks);

        // Set only after every bootstrap has finished; if reading the store throws, the flag stays
        // false and a later call can try again.
        IsInitialized = true;
    }

    private async Task BootstrapResourceAsync(Guid resourceId)
    {
        var grain = GrainFactory.GetGrain<IResourceGrain>(resourceId);

        try
        {
            // The returned record is used only for logging; what matters is that the call
            // activates the grain.
            var result = await grain.GetAsync();

            Logger.LogInformation("Bootstrapped resource <{ResourceId}> with name {ResourceName}", result.Id, result.Name);
        } 
        // Catch all since Get() may fail for any reason
        catch (Exception e)
        {
            Logger.LogError(e, "Failed to bootstrap resource <{ResourceId}>", resourceId);
        }
    }
}
