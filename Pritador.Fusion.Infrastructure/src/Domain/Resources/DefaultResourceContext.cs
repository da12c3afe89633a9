using Pritador.Fusion.Infrastructure.Domain.Licensing;
using Pritador.Fusion.Infrastructure.Domain.System;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Streaming;
using Pritador.Fusion.Infrastructure.Traits;
using Microsoft.Extensions.Logging;
using Orleans;
using Orleans.Runtime;

namespace Pritador.Fusion.Infrastructure.Domain.Resources;

/// <summary>
/// State management implementation for a generic resource
/// </summary>
public class DefaultResourceContext : IResourceContext, IAsyncDisposable
{
    public IGrainFactory GrainFactory { get; }
    public Resource Resource { get; }

    /// <summary>
    /// Created on first use; it finds the calling job's event stream per alert, so one serves all.
    /// </summary>
    public Lazy<PipelineAlertDispatcher> AlertDispatcher { get; }

    public IGrainBase GrainBase { get; }

    private IResource Controller { get; }
    private CancellationTokenSource CancellationTokenSource { get; }
    private IGrainContext GrainContext { get; }
    private ILogger Log { get; }
    private Task LicenseListenerTask { get; set; }
    private bool IsLicensed { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="DefaultResourceContext" /> class.
    /// </summary>
    /// <param name="logger">The grain logger</param>
    /// <param name="grainFactory">The grain factory</param>
    /// <param name="context">The grain's execution context</param>
    /// <param name="grainBase">The parent grain</param>
    /// <param name="resource">The managed resource state</param>
    /// <param name="controller">The resource controller</param>
    public DefaultResourceContext(
        ILogger<IResourceGrain> logger,
        IGrainFactory grainFactory,
        IGrainContext context,
        IGrainBase grainBase,
        Resource resource,
        IResource controller = null)
    {
        Log = logger;
        LicenseListenerTask = Task.CompletedTask;
        CancellationTokenSource = new CancellationTokenSource();
        GrainContext = context;
        GrainFactory = grainFactory;
        GrainBase = grainBase;
        AlertDispatcher = new(CreateAlertDispatcher);
        Controller = controller;
        Resource = resource;
        IsLicensed = false;
    }

    /// <summary>
    /// Configures the grain for initial activation
    /// </summary>
    public async Task InitializeAsync()
    {
        // Without a controller the context only holds state: no licensing, no services.
        if (Controller == null)
        {
            return;
        }

        await Controller.InitializeAsync(this);

        // The listener is subscribed before services start, so license changes that arrive during
        // startup are not missed.
        SubscribeToLicenseEvents();
        await StartAsync();
    }

    /// <summary>
    /// Applies an updated resource configuration
    /// </summary>
    public async Task ConfigureAsync(Resource resource)
    {
        Resource.Name = resource.Name;
        Resource.Version = resource.Version;
        Resource.DateLastModified = DateTime.UtcNow;
        // Copies the configuration entries so later changes to the caller's dictionary do not
        // reach this resource. This throws if the incoming Configuration is null.
        Resource.Configuration =  resource.Configuration.ToDictionary(kv => kv.Key, kv => kv.Value);

        if (Controller == null)
        {
            return;
        }

        await Controller.ConfigureAsync(this);
    }

    /// <summary>
    /// Registers the trait with the grain context
    /// </summary>
    public void RegisterTrait<T>() where T : class, IResourceTrait
    {
        // Throws InvalidCastException if the controller does not implement T. A null controller
        // registers null.
        GrainContext.SetComponent<T>((T)Controller);
    }

    /// <summary>
    /// Performs graceful disposal of a grain
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Controller == null)
        {
            return;
        }

        try
        {
            //stop listen for license events and allow ongoing iterations to complete
            await CancellationTokenSource.CancelAsync();

            await ShutdownAsync();
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Unhandled error attempting to gracefully shutdown resource <{ResourceId}>",
                Resource.Id);
        }
        finally
        {
            // Runs even when shutdown throws. The controller is disposed before the listener task
            // is awaited, so the listener may still be running against a disposed controller.
            await ((IAsyncDisposable)Controller).DisposeAsync();

            //wait for any active license event processing to complete
            await LicenseListenerTask;
        }
    }

    /// <summary>
    /// Shuts down internal resource services
    /// </summary>
    public async Task ShutdownAsync()
    {
        try
        {
            if (Controller is IResourceService service)
            {
                await service.StopAsync();
            }
        }
        catch (Exception ex) when (ex is TaskCanceledException or OperationCanceledException) { }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to stop resource service for resource <{ResourceId}>", Resource.Id);

            throw;
        }
    }

    /// <summary>
    /// Starts internal resource services
    /// </summary>
    private async Task StartAsync()
    {
        try
        {
            if (Controller is IResourceService service)
            {
                await service.StartAsync();
            }
        }
        catch (Exception ex) when (ex is TaskCanceledException or OperationCanceledException) { }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to start resource service for resource <{ResourceId}>", Resource.Id);

            throw;
        }
    }

    /// <summary>
    /// Consumes license events until the token is cancelled in DisposeAsync. The controller hears
    /// about a change only when the licensed state of this resource flips; repeated events with the
    /// same state are skipped.
    /// </summary>
    private async Task ProcessLicenseEventsAsync(ILicenseListener licenseListener)
    {
        var licenseEvents = GrainBase.GetStream<LicenseEvent>(BroadcastStreamId.Create(Constants.LicenseNamespace, Guid.Empty));

        await foreach (var licenseEvent in licenseEvents.SubscribeAsync(
                           CancellationTokenSource.Token))
        {
            if (licenseEvent is not LicenseUpdatedEvent licenseUpdated)
            {
                continue;
            }

            var isLicensed = licenseUpdated.License?.LicensedEntities?.Contains(Resource.Id) ?? false;

            // IsLicensed starts false, so an unlicensed first event triggers nothing, while a
            // licensed first event counts as a change.
            var updated = IsLicensed != isLicensed;
            IsLicensed = isLicensed;

            if (!updated)
            {
                continue;
            }

            // A failing handler is logged and swallowed so the loop keeps listening for later
            // events.
            try
            {
                await licenseListener.LicenseAllocationChangedAsync(IsLicensed);
            }
            catch (Exception ex)
            {
                Log.LogError(
                    ex,
                    "Failed to update the compute resource <{ResourceId}> after license event",
                    Resource.Id);
            }
        }
    }

    /// <summary>
    /// Creates a pipeline dispatcher for sending alerts to the event stream of the calling job
    /// </summary>
    private PipelineAlertDispatcher CreateAlertDispatcher()
    {
        return new PipelineAlertDispatcher(jobId =>
            GrainBase.GetStream<PipelineJobEvent>(BroadcastStreamId.Create(Constants.PipelineEventNamespace, jobId)));
    }

    /// <summary>
    /// Subscribes to license events and spawns a task to handle incoming events
    /// </summary>
    private void SubscribeToLicenseEvents()
    {
        if (Controller is not ILicenseListener licenseListener)
        {
            return;
        }

        // Not awaited here. DisposeAsync awaits it so that event processing in progress can
        // finish.
        LicenseListenerTask = ProcessLicenseEventsAsync(licenseListener);

        Log.LogInformation(
            "Subscribed to license events for resource <{ResourceId}>",
            Resource.Id);
    }
}
