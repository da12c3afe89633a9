/*
 * Hosts one resource per grain activation, keyed by the resource Guid. Activation either builds an
 * in-memory record for a registered virtual resource handler or loads the stored record, then
 * wraps it in a DefaultResourceContext along with the controller resolved for its kind. Every
 * later call reads or changes the resource through that context, which lives for the activation
 * and is disposed on deactivation. Update, copy and delete pair repository writes with license
 * allocation changes on the license grain keyed by Guid.Empty. Commands and streams go to the
 * IResourceHandler registered for the kind, and their results come back as JSON strings.
 */
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Attributes;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Licensing;
using Pritador.Fusion.Infrastructure.Domain.Modules;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Service.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Orleans.Concurrency;
using Orleans.Placement;
using Orleans.Runtime;
using Orleans.Serialization;
using Polly;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Pritador.Fusion.Service.Grains;

/// <summary>
/// KeepAlive exempts the activation from idle collection, so it ends only through an explicit
/// deactivation such as the DeactivateOnIdle calls below.
/// </summary>
[PreferLocalPlacement]
[KeepAlive]
public class ResourceGrain(
    ILogger<ResourceGrain> logger,
    IResourceRepository resourceRepository,
    ILinkRepository linkRepository,
    IModuleRegistry moduleRegistry
) : Orleans.Grain, IResourceGrain
{
    private ILogger<ResourceGrain> Logger { get; } = logger;

    private IResourceRepository ResourceRepository { get; } = resourceRepository;

    private ILinkRepository LinkRepository { get; } = linkRepository;

    private IModuleRegistry ModuleRegistry { get; } = moduleRegistry;

    /// <summary>
    /// Assigned in OnActivateAsync before the resource is loaded, and used by CopyAsync and
    /// DeleteAsync.
    /// </summary>
    private ILicenseGrain LicenseGrain { get; set; }

    /// <summary>
    /// Assigned as the last step of activation; every public method reads it, so it must be set
    /// before any grain call runs.
    /// </summary>
    private DefaultResourceContext Context { get; set; }

    public override async Task OnActivateAsync(CancellationToken cancellationToken)
    {
        var timestamp = DateTime.UtcNow;

        // The same Guid is the repository key and, as a string, the id under which a virtual
        // resource handler is looked up.
        var currentId = this.GetPrimaryKey();

        // Resource may either be a registered virtual resource handler or a regular resource backed by persistence
        var handler = ModuleRegistry.ResolveComponent<VirtualResourceRegistration>(
            ModuleComponentType.VirtualResourceHandler,
            currentId.ToString()
        );

        LicenseGrain = GrainFactory.GetGrain<ILicenseGrain>(Guid.Empty);

        // A virtual resource never touches the repository: its record is built here with the
        // handler's Kind and the activation time used for both timestamp arguments.
        var resource = handler != null
            ? new Resource(currentId, "virtual resource handler", handler.Kind, 1, timestamp, timestamp, new Dictionary<string, string>())
            : await ResourceRepository.GetAsync(currentId, cancellationToken);

        // A null record means the repository has no entry for this Guid; throwing here fails the
        // activation, so the caller that triggered it receives the error.
        if (resource == null)
        {
            throw ApiExceptionFactory.CreateNew(error =>
            {
                error.Code("00007")
                    .Message("Resource not found")
                    .Metadata("ResourceId", currentId);
            });
        }

        // Base activation runs only once a resource exists, and before the context and controller
        // are built.
        await base.OnActivateAsync(cancellationToken);

        Context = await InitializeAsync(resource);
    }

    public override async Task OnDeactivateAsync(DeactivationReason reason, CancellationToken cancellationToken)
    {
        await Context.DisposeAsync();
    }

    /// <summary>
    /// Initializes the resource.
    /// </summary>
    /// <param name="resource">
    /// The resource to initialize the controller of.
    /// </param>
    private async Task<DefaultResourceContext> InitializeAsync(Resource resource)
    {
        // Remains null when no Resource component is registered for the kind, and the context is
        // then built without a controller.
        IResource controller = null;

        var controllerRegistration = ModuleRegistry.FindComponent(ModuleComponentType.Resource, resource.Kind);

        try
        {
            if (controllerRegistration != null)
            {
                controller = ModuleRegistry.ResolveComponent<IResource>(controllerRegistration.Type,
                    controllerRegistration.Id
                );

                // A registration that cannot be resolved is treated as an error rather than
                // silently running the resource without a controller.
                if (controller == null)
                {
                    Logger.LogError(
                        "Resource controller registered but could not be resolved. The module the " +
                        "resource belongs to may be missing, corrupted, or otherwise unavailable.");
                    throw new ApiExceptionBuilder().Code("00007").Message("Resource could not be initialized due to internal error")
                        .Build();
                }
            }

            // ConfigureAsync must run before InitializeAsync, so the controller is initialized
            // with the resource's configuration already applied.
            var context = new DefaultResourceContext(Logger, GrainFactory, GrainContext, this, resource, controller);

            await context.ConfigureAsync(resource);
            await context.InitializeAsync();

            return context;
        } 
        catch (Exception e)
        {
            // Any failure is logged, the activation is marked for deactivation so the next call
            // retries with a fresh activation, and the exception is rethrown so the current
            // activation fails.
            Logger.LogError(e, "Failed to initialize resource controller of kind <{ResourceKind}> for resource <{ResourceId}>",
                resource.Kind, resource.Id);
            DeactivateOnIdle();
            throw;
        }
    }

    /// <inheritdoc />
    [Authorize(Admin = true)]
    public async Task UpdateAsync(Immutable<Resource> resource, CancellationToken cancellationToken)
    {
        // The persisted value is Context.Resource as it stands after configuration, not the
        // incoming argument; if ConfigureAsync throws, nothing is written.
        await Context.ConfigureAsync(resource.Value);
        await ResourceRepository.UpdateAsync(Context.Resource, cancellationToken);
    }

    /// <inheritdoc />
    [Authorize(Admin = true)]
    public async Task<Guid> CopyAsync(CancellationToken cancellationToken)
    {
        var timestamp = DateTime.UtcNow;
        // The copy keeps whatever Id Copy assigns, and that Id is the one that gets stored,
        // licensed and returned; a name of "Sales" becomes "Sales (copy)".
        var newResource = Context.Resource.Copy();
        newResource.Name += " (copy)";
        newResource.DateCreated = timestamp;
        newResource.DateLastModified = timestamp;

        await ResourceRepository.AddAsync(newResource);

        // The allocation is added only after the insert; if it fails, the stored copy remains.
        await LicenseGrain.AddAllocationAsync(new LicenseAllocation
        {
            EntityType = LicenseConstants.ResourceKind,
            EntityId = newResource.Id
        }, cancellationToken);

        return newResource.Id;
    }

    /// <inheritdoc />
    [Authorize(Admin = true)]
    public async Task DeleteAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The finally block runs the cleanup even when the controller fails to shut down; that
            // exception still propagates once cleanup ends.
            await Context.ShutdownAsync();
        }
        finally
        {
            await LicenseGrain.RemoveAllocationAsync(this.GetPrimaryKey(), cancellationToken);

            // This step never throws, because DeleteAssociatedDataAsync logs its own failures, so
            // the record deletion after it still runs.
            await DeleteAssociatedDataAsync();

            await ResourceRepository.DeleteAsync(this.GetPrimaryKey(), cancellationToken);

            DeactivateOnIdle();
        }
    }

    /// <inheritdoc />
    [Authorize]
    public Task<Resource> GetAsync(CancellationToken cancellationToken)
    {
        // Returns the record cached in the context; no repository read happens.
        return Task.FromResult(Context.Resource);
    }

    /// <inheritdoc />
    [Authorize(Admin = true)]
    public async Task<string> CreateLinkAsync(CancellationToken cancellationToken = default)
    {
        // User can only create links for dashboard resources
        if (!Context.Resource.Kind.Equals("presentation/dashboard"))
        {
            throw new ApiExceptionBuilder().Code("00003")
                .Message("Unsupported resource kind")
                .Build();
        }

        var refId = Context.Resource.Id.ToString();
        // An existing link for this resource is reused, so repeated calls return the same key.
        var link = await LinkRepository.GetLinkByRefAsync(refId, cancellationToken);

        if (!string.IsNullOrEmpty(link?.Id))
        {
            return link.Id;
        }

        var id = GenerateLinkUrlKey();

        link = new Link
        {
            Id = id,
            Data = new Dictionary<string, object>(),
            Ref = refId
        };

        // The link stores the license resource kind and a presentation intent alongside its
        // reference to this resource.
        link.Add("kind", LicenseConstants.ResourceKind);
        link.Add("intent", "presentation");

        await LinkRepository.AddLinkAsync(link, cancellationToken);

        return id;
    }

    /// <inheritdoc />
    [Authorize(Admin = true)]
    public async Task<string> CommandAsync(ResourceCommand command, CancellationToken cancellationToken = default)
    {
        // The handler is resolved again on every call, and it receives a fresh context carrying
        // the command.
        var answer = ResolveHandler().CommandAsync(CreateHandlerContext(command, cancellationToken), cancellationToken);

        // The timeout is in milliseconds; 0 lets the command run until it completes.
        var result = command.Timeout > 0
            ? await answer.WaitAsync(TimeSpan.FromMilliseconds(command.Timeout), cancellationToken)
            : await answer;

        // Uses the JsonSerializerOptions registered in the service provider, the same options
        // StreamAsync uses.
        return JsonSerializer.Serialize(result, ServiceProvider.GetRequiredService<JsonSerializerOptions>());
    }

    /// <inheritdoc />
    [Authorize(Admin = true)]
    public async IAsyncEnumerable<string> StreamAsync(string streamName, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var options = ServiceProvider.GetRequiredService<JsonSerializerOptions>();

        // Streams get a context with a null command, and the cancellation token reaches the
        // handler only through that context; each item is serialized as it arrives.
        await foreach (var item in ResolveHandler().StreamAsync(CreateHandlerContext(null, cancellationToken), streamName))
        {
            yield return JsonSerializer.Serialize(item, options);
        }
    }

    /// <summary>
    /// The handler registered for the resource's kind; a virtual resource carries the kind its
    /// handler was registered under.
    /// </summary>
    private IResourceHandler ResolveHandler()
    {
        return ModuleRegistry.ResolveComponent<IResourceHandler>(ModuleComponentType.ResourceHandler, Context.Resource.Kind)
               ?? throw new ApiExceptionBuilder().Code("00003").Message("Unsupported resource kind").Build();
    }

    private DefaultResourceHandlerContext CreateHandlerContext(ResourceCommand command, CancellationToken cancellationToken)
    {
        // Built from the current Context.Resource at call time, so a handler sees any
        // configuration applied by an earlier UpdateAsync.
        return new DefaultResourceHandlerContext(Logger, GrainFactory, GrainContext, Context.Resource, command,
            ServiceProvider.GetRequiredService<Serializer>(), cancellationToken);
    }

    /// <summary>
    /// Deletes the resource's associated data.
    /// </summary>
    private async Task DeleteAssociatedDataAsync()
    {
        var resourceId = this.GetPrimaryKey();
        // The directory location comes from AppInfo for this resource Guid.
        var path = AppInfo.GetResourceDataDirectory(resourceId);

        try
        {
            // Yields five delays from Backoff.Exponential for i = 0 through 4, so the delete is
            // tried at most six times in all.
            IEnumerable<TimeSpan> RetryPolicy()
            {
                const int retryCount = 5;

                for (var i = 0; i < retryCount; i++)
                {
                    Logger.LogInformation(
                        "Retrying delete of associated data for resource <{ResourceId}> (attempt {AttemptNumber})",
                        resourceId, i + 1);

                    yield return Backoff.Exponential(i);
                }
            }

            var policy = Polly.Policy
                .Handle<Exception>()
                .WaitAndRetryAsync(RetryPolicy());

            await policy.ExecuteAsync(async () =>
            {
                // Task.Run keeps the blocking recursive delete off the grain's scheduler; a
                // directory that does not exist counts as success.
                await Task.Run(() =>
                {
                    if (Directory.Exists(path))
                    {
                        Directory.Delete(path, true);
                    }
                });
            });

            Logger.LogInformation("Deleted associated data for resource <{ResourceId}>", resourceId);
        }
        catch (Exception e)
        {
            // A failure after all retries is only logged and never rethrown, so deleting the
            // resource record still goes ahead.
            Logger.LogError(e, "Failed to delete associated data for resource <{ResourceId}>", resourceId);
        }
    }

    internal static string GenerateLinkUrlKey()
    {
        // Sixteen bytes, which is 128 bits, are filled by the cryptographic random generator
        // before being encoded as text.
        Span<byte> bytes = stackalloc byte[16];

        System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);

        // Generate a zbase32 encoded string
        return RadixEncoding.Encode(RadixEncoding.ZBase32, bytes);
    }
}
