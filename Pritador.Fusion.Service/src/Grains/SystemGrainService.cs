/*
 * Gathers a telemetry snapshot of this silo and reports it to the system grain whose key is
 * Guid.Empty. The snapshot holds CPU load, memory, build version, uptime and database file size.
 * Start runs one collection immediately. If the service options mark the system as set up, Start
 * then registers a timer that repeats the collection every TelemetryInterval; Stop disposes that
 * timer before stopping the base service.
 */
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.System;
using static Pritador.Fusion.Infrastructure.Domain.System.SystemInformation;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Service.Options;
using Pritador.Fusion.Service.Platform;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Orleans.Concurrency;
using Orleans.Runtime;

namespace Pritador.Fusion.Service.Grains
{
    public class SystemGrainService : GrainService, ISystemGrainService
    {
        /// <summary>
        /// Period of the repeating collection timer registered in Start.
        /// </summary>
        private static readonly TimeSpan TelemetryInterval = TimeSpan.FromSeconds(5);
        private ILogger<SystemGrainService> _log;
        private IGrainFactory _grainFactory;
        private ILocalSiloDetails _silo;
        private IOptions<ServiceOptions> _serviceOptions;
        private IEnvironmentPlatform _platform;
        private const string TelemetryTimerName = "TelemetryConsumerTimer";

        public SystemGrainService(ILoggerFactory loggerFactory, ILogger<SystemGrainService> logger, IGrainFactory grainFactory, ILocalSiloDetails localSiloDetails, IOptions<ServiceOptions> options, IEnvironmentPlatform environmentPlatform, GrainId id, Silo silo)
            : base(id, silo, loggerFactory)
        {
            _log = logger;
            _grainFactory = grainFactory;
            _silo = localSiloDetails;
            _serviceOptions = options;
            _platform = environmentPlatform;

            // Uptime is measured from construction of the service, in UTC, not from the first
            // collection.
            StartupTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Stays null when Setup is false because no timer is registered, which is why Stop
        /// disposes it through a null-conditional call.
        /// </summary>
        private IDisposable CollectTimer { get; set; }
        private DateTime StartupTime { get; }

        public override async Task Start()
        {
            await base.Start();

            // This first collection runs whether or not the system is set up, so each start
            // reports at least one node summary.
            await CollectTelemetryAsync();

            if (!_serviceOptions.Value.Setup)
                return;

            // The due time is zero, so a second collection follows right after the one above, then
            // one every 5 seconds.
            CollectTimer = RegisterTimer(CollectTelemetryAsync, null, TimeSpan.Zero, TelemetryInterval);
        }

        public override Task Stop()
        {
            CollectTimer?.Dispose();

            return base.Stop();
        }

        private ValueTask<DatabaseInfo> FetchDatabaseInfo()
        {
            long GetDBSize()
            {
                // The Data Source of the SQLite connection string is treated as a file path; if no
                // file exists there, the size is 0.
                FileInfo dbFile = new(new SqliteConnectionStringBuilder(_serviceOptions.Value.Database.ConnectionString).DataSource);

                if (!dbFile.Exists)
                    return 0L;

                return dbFile.Length;
            }

            async ValueTask<DatabaseInfo> DoFetchInfo()
            {
                long dbSize = 0L;

                // Only standalone clusters read the file; any other mode reports a storage size of
                // 0.
                if (_serviceOptions.Value.Cluster.Standalone)
                {
                    // The blocking file lookup runs as a task on the TaskSchedulers.System
                    // scheduler instead of inline in this method.
                    dbSize = await Task.Factory.StartNew(GetDBSize,
                        CancellationToken.None,
                        TaskCreationOptions.None,
                        TaskSchedulers.System);
                }

                return new DatabaseInfo() { StorageSize = dbSize };
            }

            return DoFetchInfo();
        }

        private async Task CollectTelemetryAsync(object state = null)
        {
            _log.LogTrace("Collecting telemetry...");

            ISystemGrain systemGrain = _grainFactory.GetGrain<ISystemGrain>(Guid.Empty);

            // Query platform metrics
            PlatformMetrics platformMetrics = await _platform.GetMetricsAsync();
            double? Load = platformMetrics.ProcessorLoad;
            double? AvailableMemory = platformMetrics.AvailablePhysicalMemory;
            double? TotalMemory = platformMetrics.TotalPhysicalMemory;
            // Used memory is total minus available, for example 16 minus 6 gives 10; if either
            // value is missing, it is null.
            double? UsedMemory = AvailableMemory != null && TotalMemory != null ? TotalMemory - AvailableMemory : null;

            // Consolidate build info
            var version = typeof(SystemGrain).Assembly.GetName().Version;
            // Only Major, Minor and Build come from the assembly version; the prerelease tag and
            // commit hash come from BuildInfo.
            var serverVersion = new Pritador.Fusion.Infrastructure.Domain.SemanticVersion(version.Major, version.Minor, version.Build, BuildInfo.VersionPrerelease, BuildInfo.VcsCommitHash);

            // Calculate the uptime
            TimeSpan uptime = DateTime.UtcNow - StartupTime;

            Node nodeTelemetry = new()
            {
                Name = _silo.Name,
                Version = serverVersion,
                Timestamp = DateTimeOffset.Now,
                Uptime = uptime,
                Cpu = Load,
                MemoryAvailable = AvailableMemory,
                MemoryUsed = UsedMemory,
                MemoryTotal = TotalMemory,
                DeploymentName = BuildInfo.DeploymentType,
                DeploymentReleaseId = BuildInfo.DeploymentReleaseId,
                DeploymentBranch = BuildInfo.DeploymentType,
                Database = await FetchDatabaseInfo()
            };

            try
            {
                // A failed report is logged, not rethrown, so neither Start nor a timer tick fails
                // when the system grain call fails.
                await systemGrain.RecordNodeSummaryAsync(nodeTelemetry.AsImmutable());
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to report telemetry.");
            }
            
            _log.LogTrace("Collected telemetry");
        }
    }
}
