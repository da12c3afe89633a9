/*
 * Sets up the service host: an Orleans silo on loopback whose name, cluster id and ports come from
 * the bound ServiceOptions, plus the dependency-injection registrations its grains and services
 * use. UseClusterHost is the one public entry point. It configures the silo, then registers
 * services directly and through private helpers for platform detection, licensing, health
 * monitoring and SQLite persistence. Nearly every service is a singleton, so the memory cache,
 * JSON options, license provider and similar state are shared across the process. ServiceOptions
 * is bound from the configuration root in the silo callback and in ConfigureHealthMonitoring, and
 * is also registered for IOptions injection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain.Licensing;
using Pritador.Fusion.Infrastructure.Domain.Modules;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Infrastructure.Security;
using Pritador.Fusion.Infrastructure.Streaming;
using Pritador.Fusion.Service.Filters;
using Pritador.Fusion.Service.Grains;
using Pritador.Fusion.Service.Health;
using Pritador.Fusion.Service.Options;
using Pritador.Fusion.Service.Persistence;
using Pritador.Fusion.Service.Persistence.Sqlite;
using Pritador.Fusion.Service.Platform;
using Pritador.Fusion.Service.Services;
using Pritador.Fusion.Service.Services.Backup;
using Pritador.Fusion.Service.Services.Module;
using Pritador.Fusion.Service.Startup;
using Pritador.Licensing;
using Pritador.Licensing.Cryptlex;
using Microsoft.Extensions.Logging;
using Orleans.Configuration;
using Orleans.Hosting;
using Orleans.Serialization;
using Orleans.Storage;
namespace Pritador.Fusion.Service;

public static class AppHostBuilderExtensions
{
    /// <summary>
    /// Returns the same builder so calls can be chained; the UseOrleans and ConfigureServices
    /// callbacks only run when the host is built.
    /// </summary>
    public static IHostBuilder UseClusterHost(this IHostBuilder builder)
    {
        builder
            .UseOrleans((context, orleans) =>
            {
                // Bound from the configuration root, so ServiceOptions properties map to top-level
                // configuration keys.
                var config = context.Configuration.Get<ServiceOptions>()!;
                // UseLocalhostClustering sets fixed values, but options configure actions apply in
                // registration order. The Configure calls below therefore replace the "dev" ids
                // and the 11111/30000 ports with configured values and the ServiceId from
                // Constants. Incoming call filters run in the order added, so AuthFilter sees each
                // call before LicenseFilter.
                orleans
                    .UseLocalhostClustering(
                        siloPort: 11111,
                        gatewayPort: 30000,
                        primarySiloEndpoint: null,
                        serviceId: "dev",
                        clusterId: "dev"
                    )
                    .UseInMemoryReminderService()
                    .Configure<SiloMessagingOptions>(context.Configuration.GetSection("Silo:Messaging"))
                    .Configure<SchedulingOptions>(context.Configuration.GetSection("Silo:Scheduling"))
                    .Configure<SiloOptions>(options =>
                    {
                        options.SiloName = config.Name;
                    })
                    .Configure<Orleans.Configuration.ClusterOptions>(options =>
                    {
                        options.ClusterId = config.Cluster.Id;
                        options.ServiceId = Constants.ServiceId;
                    })
                    .Configure<EndpointOptions>(options =>
                    {
                        options.SiloPort = config.Cluster.SiloPort;
                        options.GatewayPort = config.Cluster.GatewayPort;
                        // Matches the localhost clustering above, so the endpoint published for
                        // this silo is only reachable from the same machine.
                        options.AdvertisedIPAddress = IPAddress.Loopback;
                    })
                    .AddStartupTask<BootstrapTask>(20000)
                    .AddGrainService<SystemGrainService>()
                    .AddIncomingGrainCallFilter<AuthFilter>()
                    .AddIncomingGrainCallFilter<LicenseFilter>()
                    .AddMemoryGrainStorageAsDefault();
            })
        .ConfigureServices((hostContext, services) =>
        {
            // Registers ServiceOptions for IOptions injection, bound to the whole configuration
            // root, the same binding read directly in the silo callback and in
            // ConfigureHealthMonitoring.
            services.Configure<ServiceOptions>(hostContext.Configuration);

            ConfigurePlatform(hostContext, services);

            ConfigureLicensing(hostContext, services);

            ConfigureHealthMonitoring(hostContext, services);

            ConfigurePersistence(hostContext, services);

            services.AddSingleton<InstallService>();

            services.AddSingleton<ExpressionEngine.IExpressionEvaluatorFactory, ExpressionEngine.DefaultExpressionEvaluatorFactory>();

            services.AddSingleton<IJobLifecycleService, Pritador.Fusion.Service.Services.JobLifecycleService>();

            services.AddSingleton<IModuleRegistry, ModuleRegistry>();

            services.AddSingleton<IBroadcastStreamFactory, BroadcastStreamFactory>();

            services.AddSingleton<IGrainStorage, SqliteGrainStorage>();

            services.AddSingleton<BackupSchemaExtractor>();

            services.AddSingleton<BackupRestoreService>();

            services.AddSingleton(TimeProvider.System);

            // Cache settings come from the MemoryCache section; when that section is missing Get
            // returns null and default options are used. The cache is created here once and
            // shared.
            services.AddSingleton<IMemoryCache>(new MemoryCache(hostContext.Configuration.GetSection("MemoryCache").Get<MemoryCacheOptions>() ?? new()));

            // One shared serializer configuration: camelCase names when writing, case-insensitive
            // matching when reading, cycles written as null instead of throwing, and JSON nested
            // deeper than 64 levels rejected.
            services.AddSingleton(new JsonSerializerOptions
            {
                ReferenceHandler = ReferenceHandler.IgnoreCycles,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                PropertyNameCaseInsensitive = true,
                MaxDepth = 64,
                WriteIndented = true
            });

            // A single SecretEncoder built with fixed Iterations and MemorySize, so every consumer
            // encodes with identical parameters.
            services.AddSingleton(new SecretEncoder(new()
            {
                Iterations = 10,
                MemorySize = 65536
            }));

            // One HttpClient instance shared by every consumer that injects it.
            services.AddSingleton<HttpClient>();
        });

        return builder;
    }

    private static void ConfigureHealthMonitoring(HostBuilderContext context, IServiceCollection services)
    {
        var config = context.Configuration.Get<ServiceOptions>()!;
        // Monitoring is opt-in. When no options bind or Monitoring.Enabled is false, neither the
        // factory nor any monitor is registered.
        if (config is null || !config.Health.Monitoring.Enabled)
        {
            return;
        }

        services.AddSingleton<HealthMonitorFactory>();

        // Each enabled monitor with a non-blank key gets its own transient registration. Resolving
        // IEnumerable<HealthMonitor> builds one fresh monitor per entry, while resolving a single
        // HealthMonitor yields the last one. Example: monitors a (enabled), b (disabled) and an
        // enabled one keyed " " register only a.
        foreach (var monitor in config.Health.Monitoring.Monitors.Where(monitor => monitor.Enabled && !string.IsNullOrWhiteSpace(monitor.Key)))
        {
            // The foreach variable is new on each iteration, so each factory lambda captures its
            // own monitor key.
            services.AddTransient<HealthMonitor>(serviceProvider =>
            {
                var healthMonitorFactory = serviceProvider.GetRequiredService<HealthMonitorFactory>();
                return healthMonitorFactory.CreateHealthMonitor(monitor.Key);
            });
        }

    }

    private static void ConfigurePersistence(HostBuilderContext context, IServiceCollection services)
    {
        // Binds the Database section; BootstrapTask reads its Migrate flag to decide whether to
        // migrate at startup.
        services.Configure<DatabasePersistenceOptions>(context.Configuration.GetSection("Database"));

        services.AddSingleton<SqliteDbConnectionFactory>();

        services.AddSingleton<IDashboardRepository, SqliteDbDashboardRepository>();

        services.AddSingleton<IPreferencesRepository, SqliteDbPreferencesRepository>();

        services.AddSingleton<IPipelineRepository, SqliteDbPipelineRepository>();

        services.AddSingleton<IPipelineJobRepository, SqliteDbPipelineJobRepository>();

        services.AddSingleton<IPipelineAlertRepository, SqliteDbPipelineAlertRepository>();

        services.AddSingleton<ITagRepository, SqliteDbTagRepository>();

        services.AddSingleton<IAlertRepository, SqliteDbAlertRepository>();

        services.AddSingleton<IResourceRepository, SqliteDbResourceRepository>();

        services.AddSingleton<ILicenseRepository, SqliteDbLicenseRepository>();

        services.AddSingleton<ISystemFlagsRepository, SystemFlagsRepository>();

        services.AddSingleton<IGrainStateRepository, SqliteDbGrainStateRepository>();

        services.AddSingleton<IConfigurationRepository, SqliteDbConfigurationRepository>();

        services.AddSingleton<IMaintenanceHistoryRepository, SqliteDbMaintenanceHistoryRepository>();

        services.AddSingleton<IUserRepository, SqliteDbUserRepository>();

        services.AddSingleton<ILinkRepository, SqliteDbLinkRepository>();
    }

    private static void ConfigurePlatform(HostBuilderContext context, IServiceCollection services)
    {
        IEnvironmentPlatform environmentPlatform;
        // The platform is detected once, while services are registered. The chosen instance is the
        // single IEnvironmentPlatform for the process, and any OS other than Windows or Linux gets
        // the generic implementation.
        if (OperatingSystem.IsWindows())
        {
            environmentPlatform = new WindowsEnvironmentPlatform();
        }
        else if (OperatingSystem.IsLinux())
        {
            environmentPlatform = new LinuxEnvironmentPlatform();
        }
        else
        {
            environmentPlatform = new GenericEnvironmentPlatform();
        }
        services.AddSingleton(typeof(IEnvironmentPlatform), environmentPlatform);
    }

    private static void ConfigureLicensing(HostBuilderContext context, IServiceCollection services)
    {
        services.AddSingleton<ILicenseService, LicenseService>();
        var options = context.Configuration.GetSection("Licensing").Get<CryptlexLicenseProvider.Options>()!;
        // Merges the configured known metadata keys, if any, with Dashboards and Resources. The
        // HashSet drops duplicates, so listing either one in configuration is harmless. Example:
        // configured [Dashboards, X] gives {Dashboards, X, Resources}.
        var knownMetadata = new HashSet<string>(options.KnownMetadata ?? Enumerable.Empty<string>())
        {
            LicenseMetadata.Dashboards,
            LicenseMetadata.Resources
        };

        // Any DataDirectory from configuration is replaced, so license data always lives under
        // License in the app's config directory.
        options.DataDirectory = Path.Combine(AppInfo.ConfigDirectory, "License");
        options.KnownMetadata = knownMetadata;

        // Created during registration, before the provider is constructed; CreateDirectory does
        // nothing when the directory already exists.
        Directory.CreateDirectory(options.DataDirectory);

        // Constructed here rather than by the container, so the provider receives the adjusted
        // options, not the raw bound ones.
        services.AddSingleton(typeof(ILicenseProvider), new CryptlexLicenseProvider(options));
    }
}
