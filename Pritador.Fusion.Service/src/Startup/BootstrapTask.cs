/*
 * Runs as a silo startup task to bring the service into working order after installation. If
 * post-installation setup is incomplete, it only logs a warning. Otherwise, in a fixed order, it
 * migrates the database when enabled, initializes the system and license grains, registers
 * installed modules, then initializes the resource and pipeline supervisor grains. Each of these
 * singleton grains is addressed by Guid.Empty. License failures are logged and bootstrap
 * continues, while a failure in the system, resource or pipeline step is logged and rethrown,
 * ending Execute early.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Domain.Modules;
using Pritador.Fusion.Service.Options;
using Pritador.Fusion.Service.Persistence.Sqlite;
using Pritador.Licensing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Orleans;
using Orleans.Runtime;
namespace Pritador.Fusion.Service.Startup;

public sealed class BootstrapTask : IStartupTask
{
    private readonly ILogger<BootstrapTask> log;
    private readonly IGrainFactory grainFactory;
    private readonly IModuleRegistry moduleRegistry;
    private readonly SqliteDbConnectionFactory connectionFactory;
    private readonly IOptions<ServiceOptions> serviceOptions;
    private readonly IOptions<DatabasePersistenceOptions> databasePersistenceOptions;

    /// <summary>
    /// Dependencies come from the silo's container; the options are kept as IOptions and read
    /// through Value when Execute runs.
    /// </summary>
    public BootstrapTask(
        ILogger<BootstrapTask> log,
        IGrainFactory grainFactory,
        IModuleRegistry moduleRegistry,
        SqliteDbConnectionFactory connectionFactory,
        IOptions<ServiceOptions> serviceOptions,
        IOptions<DatabasePersistenceOptions> databasePersistenceOptions
        )
    {
        this.log = log;
        this.grainFactory = grainFactory;
        this.moduleRegistry = moduleRegistry;
        this.connectionFactory = connectionFactory;
        this.serviceOptions = serviceOptions;
        this.databasePersistenceOptions = databasePersistenceOptions;
    }

    /// <summary>
    /// Order matters: the schema is migrated before any grain below is initialized, and modules are
    /// registered before the resource and pipeline supervisors initialize, so the registry is
    /// already populated when they start.
    /// </summary>
    public async Task Execute(CancellationToken cancellationToken)
    {
        // Setup false short-circuits every step, migration included.
        if (!serviceOptions.Value.Setup)
        {
            log.LogWarning("Skipping bootstrapping: post-installation setup has not completed");
            return;
        }

        await BootstrapDatabaseAsync(cancellationToken);

        await BootstrapSystemAsync();

        await BootstrapLicenseAsync(cancellationToken);

        await SetupModulesAsync(cancellationToken);

        await StartResourcesAsync();

        await StartPipelinesAsync();

        log.LogInformation("Bootstrap complete");
    }

    /// <summary>
    /// Only LicenseException is caught: a license that fails to load is logged and bootstrap goes
    /// on to modules, resources and pipelines, while any other exception propagates out of Execute.
    /// </summary>
    private async Task BootstrapLicenseAsync(CancellationToken cancellationToken)
    {
        try
        {
            // InitializeAsync is awaited before GetLicenseAsync, so the logged status is read
            // after initialization.
            var licenseGrain = grainFactory.GetGrain<ILicenseGrain>(Guid.Empty);

            await licenseGrain.InitializeAsync(cancellationToken);

            var license = await licenseGrain.GetLicenseAsync();

            log.LogInformation(
                "License Status={LicenseStatus}, License Type={LicenseType}, DateExpires={LicenseDateExpires}",
                license.Status,
                license.LicenseType,
                license.DateExpires
            );
        }
        catch (LicenseException exception)
        {
            log.LogError(exception, "Failed to load license");
        }
    }

    private async Task BootstrapDatabaseAsync(CancellationToken cancellationToken)
    {
        // With Migrate false the schema is left as it is, and the later steps still run against
        // it.
        if (!databasePersistenceOptions.Value.Migrate)
        {
            log.LogInformation("Skipping database migration");
            return;
        }

        log.LogInformation("Migrating system database...");

        await connectionFactory.MigrateAsync();

        log.LogInformation("Migration complete");
    }

    private async Task SetupModulesAsync(CancellationToken cancellationToken)
    {
        log.LogInformation("Registering modules...");

        await moduleRegistry.RegisterInstalledModulesAsync();

        // Counts are taken after registration finishes; Modules and Components are each enumerated
        // once for this log line.
        log.LogInformation("Registered {ModuleCount} module(s) with {ComponentCount} component(s)", moduleRegistry.Modules.Count(), moduleRegistry.Components.Count());
    }

    private async Task StartResourcesAsync()
    {
        log.LogInformation("Initializing resource supervisor...");

        try
        {
            var supervisorGrain = grainFactory.GetGrain<IResourceSupervisorGrain>(Guid.Empty);
            await supervisorGrain.InitializeAsync();
        }
        catch (Exception exception)
        {
            // Rethrown after logging, so Execute stops here and the pipeline supervisor is never
            // initialized.
            log.LogError(exception, "Failed to initialize resource supervisor");
            throw;
        }
    }

    private async Task StartPipelinesAsync()
    {
        log.LogInformation("Initializing pipeline supervisor...");

        try
        {
            var grain = grainFactory.GetGrain<IPipelineSupervisorGrain>(Guid.Empty);
            await grain.InitializeAsync();
        }
        catch (Exception exception)
        {
            // Rethrown after logging, so Execute never reaches its completion log.
            log.LogError(exception, "Failed to initialize pipeline supervisor");
            throw;
        }
    }

    private async Task BootstrapSystemAsync()
    {
        log.LogInformation("Initializing scheduled maintenance...");

        try
        {
            var grain = grainFactory.GetGrain<ISystemGrain>(Guid.Empty);
            await grain.InitializeAsync();
        }
        catch (Exception exception)
        {
            // Rethrown, so a failure here stops Execute before the license, modules, resources and
            // pipelines are touched.
            log.LogError(exception, "Failed to initialize scheduled maintenance");
            throw;
        }
    }
}
