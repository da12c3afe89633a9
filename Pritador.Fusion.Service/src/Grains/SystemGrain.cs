/*
 * Acts as the cluster-wide system coordinator. It answers pings and system-information queries
 * from in-memory advisories and node summaries, runs the registered health monitors on a timer,
 * and carries out admin actions: schema extraction, install, import/export, log deletion, reset
 * and SQLite compaction. Scheduled maintenance is driven by a Quartz scheduler. InitializeAsync
 * loads the saved configuration into CurrentMaintenanceConfiguration and starts the scheduler, so
 * it must run before any maintenance configuration call. Each change then persists the
 * configuration and rebuilds every Quartz job. Jobs call back into RunMaintenanceAsync, which a
 * semaphore serializes against manual runs.
 */
using System.Text.Json;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Attributes;
using Pritador.Fusion.Infrastructure.Database;
using Pritador.Fusion.Infrastructure.Domain.Backup;
using Pritador.Fusion.Infrastructure.Domain.Schema;
using Pritador.Fusion.Infrastructure.Domain.System;
using static Pritador.Fusion.Infrastructure.Domain.System.SystemInformation;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Service.Health;
using Pritador.Fusion.Service.Options;
using Pritador.Fusion.Service.Persistence;
using Pritador.Fusion.Service.Persistence.Sqlite;
using Pritador.Fusion.Service.Services;
using Pritador.Fusion.Service.Services.Backup;
using Pritador.Scheduling;
using Pritador.Scheduling.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Orleans;
using Orleans.Concurrency;
using Orleans.Runtime;
using Quartz;

namespace Pritador.Fusion.Service.Grains;

/// <summary>
/// The primary-constructor dependencies live as long as the grain. Options are read through
/// CurrentValue at each use, so changed settings apply to later calls without reactivating the
/// grain.
/// </summary>
[KeepAlive]
public class SystemGrain(
    ILocalSiloDetails localSiloDetails,
    InstallService installService,
    ILogger<SystemGrain> logger,
    IEnumerable<HealthMonitor> healthMonitors,
    IOptionsMonitor<ServiceOptions> options,
    IUserRepository userRepository,
    SqliteDbConnectionFactory connectionFactory,
    BackupSchemaExtractor schemaExtractor,
    BackupRestoreService backupRestoreService,
    TimeProvider timeProvider,
    IConfigurationRepository grainConfigurationRepository,
    IMaintenanceHistoryRepository maintenanceHistoryRepository
    ) : Grain, ISystemGrain
{

    #region Fields

    /// <summary>
    /// Initial count 1 makes this a mutex, so only one RunMaintenanceAsync is in progress at a
    /// time. A scheduled run and a manual run queue behind each other rather than overlapping.
    /// </summary>
    private readonly SemaphoreSlim ScheduledMaintenanceSemaphore = new(1);

    #endregion

    #region Properties

    /// <summary>
    /// Holds at most one advisory per Code when filled through DispatchAdvisoryAsync, because that
    /// method updates an existing entry instead of adding a duplicate. This code does not persist
    /// the list.
    /// </summary>
    private List<Advisory> Advisories { get; } = [];

    /// <summary>
    /// Keyed by node name, so a later summary for the same name replaces the earlier one.
    /// </summary>
    private Dictionary<string, Node> Silos { get; } = [];

    private DateTime StartupTime { get; set; }

    /// <summary>
    /// Keyed with Guid.Empty, so every call reaches the same single alert manager activation. The
    /// property is resolved afresh on each access.
    /// </summary>
    private IAlertManagerGrain AlertManager =>
        GrainFactory.GetGrain<IAlertManagerGrain>(Guid.Empty);

    /// <summary>
    /// Also keyed with Guid.Empty, giving one shared supervisor instance for the cleanup calls made
    /// during maintenance.
    /// </summary>
    private IPipelineSupervisorGrain Supervisor =>
        GrainFactory.GetGrain<IPipelineSupervisorGrain>(Guid.Empty);

    /// <summary>
    /// Stays null until InitializeScheduledMaintenanceAsync runs. After that it is the cached copy
    /// that every maintenance read and update works on.
    /// </summary>
    private ScheduledMaintenanceConfiguration? CurrentMaintenanceConfiguration { get; set; }

    /// <summary>
    /// Created and started during initialization. SetMaintenanceConfigurationAsync clears it and
    /// re-adds jobs whenever the configuration changes.
    /// </summary>
    private IScheduler? MaintenanceScheduler { get; set; }

    /// <summary>
    /// Replaced on every reconfiguration. Its token is stored in each job's data, so cancelling it
    /// signals runs started under the previous configuration.
    /// </summary>
    private CancellationTokenSource? MaintenanceSchedulerCancellationTokenSource { get; set; }

    #endregion

    #region Schema

    [Authorize(Admin = true)]
    public Task<SchemaAssemblyContainer> GetSchemaAsync() => schemaExtractor.GetSchemaAsync();

    /// <summary>
    /// Immutable&lt;T&gt; lets Orleans pass the export payload without a defensive copy. The schema
    /// is built from that payload rather than from the live system.
    /// </summary>
    [Authorize(Admin = true)]
    public Task<SchemaAssemblyContainer> GetExportSchemaAsync(Immutable<BackupResult> exportData) =>
        schemaExtractor.GetSchemaAsync(exportData.Value);

    #endregion

    public Task<InstallResult> InstallAsync(Immutable<InstallConfiguration> config)
    {
        // Install is refused with InvalidOperationException once the Setup option is true, so it
        // can only proceed while that flag is off.
        if (options.CurrentValue.Setup) throw new InvalidOperationException();
        return installService.InstallAsync(config.Value);
    }

    #region IGrain

    /// <summary>
    /// Registers a health timer only when monitoring is enabled and the interval is positive. Due
    /// time zero runs it immediately, then it repeats every MonitorInterval seconds. For example,
    /// an interval of 30 fires at 0s, 30s and 60s. The activation token is passed as the timer
    /// state and cast back in OnEvaluateSystemHealth.
    /// </summary>
    public override Task OnActivateAsync(CancellationToken cancellationToken)
    {
        // When first activated we want to evaluate system
        if (options.CurrentValue.Health.Monitoring.Enabled)
        {
            var interval = options.CurrentValue.Health.Monitoring.MonitorInterval;
            if (interval > 0)
            {
                RegisterTimer(
                    OnEvaluateSystemHealth,
                    cancellationToken,
                    TimeSpan.Zero, // Run immediately
                    TimeSpan.FromSeconds(interval)
                );
            }
        }
        
        StartupTime = DateTime.UtcNow;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Authentication is initialized first. If it throws, the exception propagates and scheduled
    /// maintenance is never initialized, leaving the scheduler and cached configuration null.
    /// </summary>
    [Authorize(Admin = true)]
    public async Task InitializeAsync()
    {
        await InitializeAuthAsync();
        await InitializeScheduledMaintenanceAsync();
    }

    /// <summary>
    /// Uses the auth grain keyed 0. Failures are logged and rethrown so the caller's initialization
    /// stops rather than continuing half-done.
    /// </summary>
    private async ValueTask InitializeAuthAsync()
    {
        logger.LogInformation("Initializing system authentication services...");

        try
        {
            logger.LogInformation("Initialized system authentication");

            // Initialize main auth
            var authGrain = GrainFactory.GetGrain<IAuthGrain>(0);
            await authGrain.InitializeAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to initialize authentication services");
            throw;
        }
    }

    /// <summary>
    /// If no configuration is stored under MaintenanceConfigurationKey, a default with Enabled set
    /// to true is used. The scheduler is built and started before SetMaintenanceConfigurationAsync,
    /// because that method dereferences it and clears it.
    /// </summary>
    private async ValueTask InitializeScheduledMaintenanceAsync()
    {
        var configuration =
            await grainConfigurationRepository.GetAsync<ScheduledMaintenanceConfiguration>(
                MaintenanceConfigurationKey);
        CurrentMaintenanceConfiguration = configuration ?? new ScheduledMaintenanceConfiguration() { Enabled = true };
        MaintenanceScheduler = await SchedulerBuilder.Create().BuildScheduler();
        await MaintenanceScheduler.Start();
        await SetMaintenanceConfigurationAsync();
    }

    #endregion
    
    #region Summary

    /// <summary>
    /// Summaries with a null value or null name are ignored without error. Any other summary
    /// overwrites the entry for its name.
    /// </summary>
    [Authorize(Admin = true)]
    public Task RecordNodeSummaryAsync(Immutable<Node> summary)
    {
        if (summary.Value?.Name == null) 
            return Task.CompletedTask;
        
        Silos[summary.Value.Name] = summary.Value;
        return Task.CompletedTask;
    }
    
    #endregion

    #region Core

    /// <summary>
    /// Ping method for checking service health
    /// </summary>
    public Task<Ping> PingAsync() =>
        Task.FromResult(new Ping { Setup = installService.IsSetup, SystemTime = DateTime.UtcNow, Standalone = installService.IsStandalone });

    /// <summary>
    /// ToArray snapshots the advisories and nodes. Later dispatches, acknowledgements or summaries
    /// do not change an already returned result.
    /// </summary>
    [Authorize(Admin = true)]
    public Task<SystemInformation> GetSystemInformationAsync()
    {
        var info = new SystemInformation
        {
            ClusterName = localSiloDetails.ClusterId,
            HealthMonitoring = options.CurrentValue.Health.Monitoring.Enabled,
            Advisories = Advisories.ToArray(),
            Nodes = Silos.Values.ToArray()
        };

        return Task.FromResult(info);
    }

    #endregion

    #region Advisories

    /// <summary>
    /// The timer state is the activation token passed in RegisterTimer. Each monitor's task gets a
    /// continuation that only logs failures, so one faulted monitor cannot fault the WhenAll and
    /// stop the others. The continuation uses CancellationToken.None so it is not itself cancelled.
    /// A cancelled monitor is neither faulted nor logged.
    /// </summary>
    private async Task OnEvaluateSystemHealth(object? state)
    {
        logger.LogTrace("Evaluating system health...");

        // Initiate health monitors
        await Task.WhenAll(healthMonitors.Select(x =>
            x.EvaluateAsync((CancellationToken)state!).ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    logger.LogError(task.Exception, "Failed to evaluate health monitor <{Key}>", x.Key);
                }
            }, CancellationToken.None)
            ));
    }

    /// <summary>
    /// Acknowledges an advisory and removes it from the system information
    /// </summary>
    [Authorize(Admin = true)]
    public Task AcknowledgeAdvisoryAsync(int code)
    {
        // Remove advisory with specified code
        Advisories.RemoveAll(x => x.Code == code);
        // Logged whether or not any advisory matched the code; an unknown code just removes
        // nothing.
        logger.LogInformation("Acknowledged advisory <{AdvisoryCode}>", code);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Dispatches an advisory and adds or replaces the advisory in the advisory collection
    /// </summary>
    [Authorize(Admin = true)]
    public Task DispatchAdvisoryAsync(Immutable<Advisory> dispatchedAdvisory)
    {
        logger.LogInformation("Dispatching advisory <{AdvisoryCode}>", dispatchedAdvisory.Value.Code);

        var advisory = dispatchedAdvisory.Value;
        // Matching is by Code only. A new code adds the incoming object itself. An existing code
        // keeps the stored object and copies the incoming fields onto it, so its other properties
        // survive.
        var found = Advisories.FirstOrDefault(x => x.Code == advisory.Code);

        if (found == null)
        {
            Advisories.Add(advisory);
            found = advisory;
        }

        // Stamped on both paths, so a newly added advisory also gets its modified time here rather
        // than from the caller.
        found.DateLastModified = DateTime.UtcNow;
        found.Message = advisory.Message;
        found.Subject = advisory.Subject;
        found.Impact = advisory.Impact;

        return Task.CompletedTask;
    }

    #endregion

    #region Backup

    /// <summary>
    /// Import system
    /// </summary>
    [Authorize(Admin = true)]
    public async Task<ImportResult> ImportAsync(BackupResult backupResult, BackupRequest request, CancellationToken cancellationToken)
    {
        logger.LogInformation("Import requested");

        // Import work is delegated entirely. This grain only logs before and after, and exceptions
        // propagate unchanged.
        var result = await backupRestoreService.ImportAsync(backupResult, request, cancellationToken);

        // A null Issues collection is logged as zero issues.
        logger.LogInformation("Import completed with <{IssueCount}> issue(s)", result.Issues?.Count ?? 0);

        return result;
    }

    /// <summary>
    /// Export system
    /// </summary>
    [Authorize(Admin = true)]
    public async Task<BackupResult> ExportAsync(BackupRequest request, CancellationToken cancellationToken)
    {
        // Null selections count as zero. Resolutions are logged on their own and left out of the
        // entity count. For example, 2 resources, 1 dashboard and null pipelines give a count of
        // 3.
        var resourceCount = request.ResourceIds?.Length ?? 0;
        var dashboardCount = request.DashboardIds?.Length ?? 0;
        var pipelineCount = request.PipelineIds?.Length ?? 0;
        var resolutionsCount = request.Resolutions?.Count ?? 0;
        var count = resourceCount + dashboardCount + pipelineCount;

        logger.LogInformation(
            "Export requested with filename <{Filename}>, <{ResolutionCount}> resolution(s) and <{Count}> selected entities",
            request.FileName, resolutionsCount, count);

        var result = await backupRestoreService.ExportAsync(request, cancellationToken);

        // These counts come from the returned result, so they reflect what was actually exported
        // rather than what was requested.
        var exportedResources = result.Resources?.Length ?? 0;
        var exportedDashboards = result.Dashboards?.Length ?? 0;
        var exportedPipelines = result.Pipelines?.Length ?? 0;

        logger.LogInformation(
            "Export completed with <{ResourceCount}> resource(s), <{DashboardCount}> dashboard(s), <{PipelineCount}> pipeline(s)",
            exportedResources, exportedDashboards, exportedPipelines);

        return result;
    }

    #endregion

    #region Actions

    /// <summary>
    /// Delete system logs
    /// </summary>
    [Authorize(Admin = true)]
    public async Task DeleteLogsAsync(DateTime? cutoff)
    {
        // Task.Run moves the blocking directory scan and deletes onto the thread pool instead of
        // the grain's scheduler.
        await Task.Run(() =>
            {
                // Matches *.log files in the logs directory and all its subdirectories.
                var files = Directory.EnumerateFiles(AppInfo.LogsDirectory, "*.log", new EnumerationOptions { RecurseSubdirectories = true });

                if (cutoff.HasValue)
                {
                    // Keeps only files created strictly before the cutoff, compared in UTC. With a
                    // null cutoff every matching log file is deleted.
                    files = files.Where(x => File.GetCreationTimeUtc(x) < cutoff.Value);
                }

                foreach (var filePath in files)
                {
                    try
                    {
                        // Each failed delete is logged and skipped, so one locked or missing file
                        // does not stop the rest from being removed.
                        File.Delete(filePath);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Got error while deleting log '{filePath}'", filePath);
                    }
                }
            }

        );
    }

    /// <summary>
    /// Reset the service
    /// </summary>
    [Authorize(Admin = true)]
    public async Task ResetAsync(ResetRequest request)
    {
        // A request with no options set is ignored with a warning instead of throwing.
        if (request.IsEmpty)
        {
            logger.LogWarning("Reset request has no parameters specified and will be ignored.");
            return;
        }

        logger.LogInformation("Reset requested <Logs = {LogsEnabled}, Data = {DataEnabled}, License = {LicenseEnabled}",
            request.Logs, request.Data, request.License);

        try
        {
            if (request.Logs)
            {
                logger.LogInformation("Resetting logs...");
                // A null cutoff removes every log file, not only older ones.
                await DeleteLogsAsync(null);
            }

            if (request.Data)
            {
                logger.LogInformation("Resetting data...");

                // Fetch entities

                var pipelineStoreGrain = GrainFactory.GetGrain<IPipelineStoreGrain>(Guid.Empty);
                var dashboardStore = GrainFactory.GetGrain<IDashboardStoreGrain>(Guid.Empty);
                var resourceStore = GrainFactory.GetGrain<IResourceStoreGrain>(Guid.Empty);

                // All three indexes are fetched before any delete starts, so the counts logged
                // below describe what existed at the start of the reset.
                var pipelineIndex = await pipelineStoreGrain.GetAllAsync();
                var dashboardIndex = await dashboardStore.GetAllAsync();
                var resourceIndex = await resourceStore.GetAllAsync();

                logger.LogInformation(
                    "Found {PipelineCount} pipeline(s), {DashboardCount} dashboard(s), {ResourceCount} resource(s) to reset",
                    pipelineIndex.Value.Items.Count, dashboardIndex.Items.Count, resourceIndex.Items.Count);

                // These Select calls are lazy. The delete calls begin when Task.WhenAll enumerates
                // the concatenation: dashboards first, then pipelines, then resources. All are
                // then awaited together, so the deletes run concurrently.
                var dashboardsTask = dashboardIndex.Items.Select(entity => GrainFactory
                    .GetGrain<IDashboardGrain>(entity.Id)
                    .DeleteAsync());

                var pipelinesTask = pipelineIndex.Value.Items.Select(entity => GrainFactory
                    .GetGrain<IPipelineGrain>(entity.Id)
                    .DeleteAsync());

                var resourcesTask = resourceIndex.Items.Select(entity => GrainFactory
                        .GetGrain<IResourceGrain>(entity.Id)
                        .DeleteAsync());

                await Task.WhenAll(dashboardsTask.Concat(pipelinesTask).Concat(resourcesTask));
            }

            if (request.License)
            {
                logger.LogInformation("Resetting license configuration...");
                // The license is reset last, after logs and data. A failure in an earlier step
                // skips it.
                await GrainFactory.GetGrain<ILicenseGrain>(Guid.Empty).ResetAsync();
            }
        }
        catch (Exception ex)
        {
            // Any failure in any step is logged and replaced by an API error with code 00000 and a
            // generic message. Steps already finished before the failure stay done.
            logger.LogError(ex, "Failed to reset system");
            throw ApiExceptionFactory.CreateNew(x => x
                .Code("00000")
                .Message("Failed to reset system")
                );
        }
    }

    [Authorize(Admin = true)]
    public async Task CompactDatabaseAsync()
    {
        try
        {
            // VACUUM makes SQLite rebuild the database file and reclaim unused pages. It runs
            // through the shared connection from the factory.
            logger.LogInformation("Compacting database...");
            var connection = connectionFactory.Connection;
            await connection.ExecuteAsync(context =>
            {
                context.Command("VACUUM").ExecuteNonQuery();
            });
            logger.LogInformation("Compacted database");
        }
        catch (Exception ex)
        {
            // Unlike reset, the failure is surfaced with code 00006 and carries the original
            // exception message.
            logger.LogError(ex, "Failed to compact database");
            throw ApiExceptionFactory.CreateNew(x => x
                .Code("00006")
                .Message(ex.Message)
            );
        }
    }
    
    #endregion

    #region Maintenance

    /// <summary>
    /// The configuration is stored under this key. The version value is passed with each save.
    /// </summary>
    private static readonly string MaintenanceConfigurationKey = "ScheduledMaintenanceGrain";
    private static readonly string MaintenanceConfigurationKeyVersion = "1";


    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
       WriteIndented = false,
    };

    /// <summary>
    /// Only Enabled and Schedules are copied onto the cached configuration, so any other fields
    /// keep their current values. The update then persists the configuration and reschedules.
    /// </summary>
    [Authorize(Admin = true)]
    public async Task SaveMaintenanceConfigurationAsync(ScheduledMaintenanceConfiguration scheduledMaintenanceConfiguration)
    {
        await UpdateMaintenanceConfigurationAsync((currentConfiguration) =>
        {
            currentConfiguration.Enabled = scheduledMaintenanceConfiguration.Enabled;
            currentConfiguration.Schedules = scheduledMaintenanceConfiguration.Schedules;
        });
    }

    /// <summary>
    /// This is a read-modify-write on the cached instance. The updater mutates the cached object,
    /// the whole object is saved, and only then are jobs rebuilt, so a save that throws skips
    /// rescheduling.
    /// </summary>
    private async Task UpdateMaintenanceConfigurationAsync(Action<ScheduledMaintenanceConfiguration> updater)
    {
        var currentConfiguration = await FetchMaintenanceConfigurationAsync();
        updater(currentConfiguration);
        await PersistMaintenanceConfigurationAsync(currentConfiguration);
        
        await SetMaintenanceConfigurationAsync();
    }
    
    /// <summary>
    /// Rebuilds the scheduler from scratch on every call. It cancels the old token, clears all jobs
    /// and triggers, then adds one cron job per enabled schedule. When the configuration is
    /// disabled it leaves the scheduler empty.
    /// </summary>
    private async Task SetMaintenanceConfigurationAsync()
    {
        
        // Cancel and dispose of any running jobs
        MaintenanceSchedulerCancellationTokenSource?.Cancel();
        // The old source is disposed only after cancellation, and a fresh source is created for
        // the jobs scheduled below.
        MaintenanceSchedulerCancellationTokenSource?.Dispose();
        MaintenanceSchedulerCancellationTokenSource = new CancellationTokenSource();

        // Clearing before reading the configuration means a disabled configuration leaves no stale
        // jobs behind.
        await MaintenanceScheduler!.Clear();
        
        // Schedule state
        var state = await FetchMaintenanceConfigurationAsync();
        
        if (!state.Enabled)
            return;

        foreach (var schedule in state.Schedules)
        {
            // Disabled schedules get neither a job nor a history entry.
            if (!schedule.Enabled)
                continue;
            
            // Job data
            var jobData = new JobDataMap((IDictionary<string, object>)new Dictionary<string, object>
            {
                { "context", this },
                { "schedule", schedule },
                { "taskScheduler", TaskScheduler.Current },
                { "cancellationToken", MaintenanceSchedulerCancellationTokenSource.Token}
            });
            
            // The job data above holds the grain object itself rather than a grain reference. It
            // also holds TaskScheduler.Current, captured on the activation, so MaintenanceJob can
            // run the maintenance call back on the grain's scheduler. Each schedule has its own
            // try, so one bad schedule does not stop the others from being scheduled.
            try
            {
                // Parse timezone
                var timezone = TimeZoneInfo.FindSystemTimeZoneById(schedule.Schedule.Timezone);

                // Create job
                var job = JobBuilder.Create<MaintenanceJob>()
                    .UsingJobData(jobData)
                    .Build();


                // Build cron expression
                var cron = schedule.Schedule.ToCron();

                // Trigger
                var trigger = TriggerBuilder.Create()
                    .WithCronSchedule(cron, b => b.InTimeZone(timezone))
                    .Build();

                // Schedule job
                await MaintenanceScheduler.ScheduleJob(job, trigger, MaintenanceSchedulerCancellationTokenSource.Token);
            }
            catch (FormatException ex)
            {
                // A format error while building the job or trigger becomes a failed initialization
                // record with the exception message. The loop then moves on to the next schedule.
                logger.LogError(ex, "Format exception while initiating scheduled maintenance item {scheduleId}", schedule.Id);
                var history = new MaintenanceHistory
                {
                    Configuration = schedule,
                    ActionResults = [],
                    Initialization = new ()
                    {
                        ErrorMessage = "Schedule format error: " + ex.Message,
                        Success = false,
                        Timestamp = timeProvider.GetUtcNow().UtcDateTime, 
                    }
                };
                await maintenanceHistoryRepository.AddHistoryAsync(history);
            }
            catch (Exception ex)
            {
                // The error message starts empty and is filled in by the switch below, according
                // to the exception type.
                var history = new MaintenanceHistory
                {
                    Configuration = schedule,
                    ActionResults = [],
                    Initialization = new ()
                    {
                        ErrorMessage = string.Empty,
                        Success = false,
                        Timestamp = timeProvider.GetUtcNow().UtcDateTime
                    }
                };

                // FindSystemTimeZoneById throws TimeZoneNotFoundException for an unknown id and
                // InvalidTimeZoneException for unusable zone data. Each case maps to its own
                // stored message.
                switch (ex)
                {
                    case InvalidTimeZoneException:
                        logger.LogError(ex, "Timezone value '{timezone}' for schedule {scheduleId} is invalid", schedule.Schedule.Timezone ,schedule.Id);
                        history.Initialization.ErrorMessage = "Invalid timezone selected";
                        break;

                    case TimeZoneNotFoundException:
                        logger.LogError(ex, "Timezone value '{timezone}' for schedule {scheduleId} was not found in the system", schedule.Schedule.Timezone ,schedule.Id);
                        history.Initialization.ErrorMessage = "Selected timezone not found";
                        break;
                    default:
                        logger.LogError(ex, "Unexpected exception while initiating scheduled maintenance item {scheduleId}", schedule.Id);
                        history.Initialization.ErrorMessage = "Selected timezone not found";
                        break;
                }
                
                // A failed schedule is recorded in history, so it is visible to users even though
                // no job exists for it.
                await maintenanceHistoryRepository.AddHistoryAsync(history);
            }
            
        }
    }

    /// <summary>
    /// Enable or disable scheduled maintenance
    /// </summary>
    /// <param name="value"></param>
    [Authorize(Admin = true)]
    public async Task EnableScheduledMaintenanceAsync(bool value)
    {
        // Only the enabled flag changes. Schedules are kept, and the configuration is still
        // persisted and the jobs rebuilt.
        await UpdateMaintenanceConfigurationAsync(currentConfiguration =>
        {
            currentConfiguration.Enabled = value;
        });
    }

    /// <summary>
    /// Returns the cached instance without a repository read. It is null until initialization, and
    /// callers mutating it change the live cache.
    /// </summary>
    [Authorize(Admin = true)]
    public Task<ScheduledMaintenanceConfiguration> FetchMaintenanceConfigurationAsync()
    {
        return Task.FromResult(CurrentMaintenanceConfiguration!);
    }

    /// <summary>
    /// Saves and then replaces the cache. Called directly, it does not reschedule jobs; only
    /// UpdateMaintenanceConfigurationAsync does.
    /// </summary>
    [Authorize(Admin = true)]
    public async Task PersistMaintenanceConfigurationAsync(ScheduledMaintenanceConfiguration configuration)
    {
        await grainConfigurationRepository.SetAsync(MaintenanceConfigurationKey, MaintenanceConfigurationKeyVersion, configuration);
        CurrentMaintenanceConfiguration = configuration;
    }

    /// <summary>
    /// Reads back the four values SetMaintenanceConfigurationAsync placed in the job data. The keys
    /// and types must match those written there.
    /// </summary>
    class MaintenanceJob : IJob
    {
        public async Task Execute(IJobExecutionContext context)
        {
            var jobData = context.MergedJobDataMap;
            // This is the grain instance placed in the job data, so RunMaintenanceAsync below is a
            // direct method call, not an Orleans message.
            var grainContext = (ISystemGrain)jobData["context"];
            var schedule = (ScheduledMaintenanceConfiguration.ScheduleItem)jobData["schedule"];
            var taskScheduler = (TaskScheduler)jobData["taskScheduler"];
            var cancellationToken = (CancellationToken)jobData["cancellationToken"];

            // StartNew with an async lambda returns a nested task, and awaiting it waits only for
            // the outer task. Execute therefore returns once the maintenance call has started on
            // the captured scheduler, while the run carries on there.
            await Task.Factory.StartNew(async () =>
            {
                await grainContext.RunMaintenanceAsync(schedule, cancellationToken);
            }, cancellationToken, TaskCreationOptions.None, taskScheduler);
        }
    }
    
    [Authorize(Admin = true)]
    public async Task<ICollection<MaintenanceHistory>> FetchMaintenanceScheduleHistoryAsync(Guid? scheduleId, int? limit)
    {
        // Filtering by schedule id and limiting the number of records are both left to the
        // repository.
        return await maintenanceHistoryRepository.FetchHistoryAsync(scheduleId, limit);
    }

    [Authorize(Admin = true)]
    public Task<DateTime[]> FetchNextScheduleExecutionsAsync(DateTime start, int count, Schedule schedule)
    {
        // An invalid expression is rejected with ArgumentException before the try block, so it is
        // not wrapped into an API error like the failures below.
        var cron = schedule.ToCron();
        if (!CronExpression.IsValidExpression(cron))
        {
            throw new ArgumentException("Received an invalid schedule configuration");
        }

        try
        {
            var expression = new CronExpression(cron);
            // Cron times are evaluated in the schedule's own time zone. A lookup failure here is
            // caught below and mapped to code 00003.
            expression.TimeZone = TimeZoneInfo.FindSystemTimeZoneById(schedule.Timezone);

            // The offset comes from start's Kind: UTC gives a zero offset, while Local or
            // Unspecified use the machine's local offset.
            var currentTimestamp = new DateTimeOffset(start);
            // A negative count makes this allocation throw, which the catch turns into a 00000
            // error. A count of zero returns an empty array.
            var values = new DateTime[count];
            for (var i = 0; i < count; i++)
            {
                // Each time is searched strictly after the previous one, so the results chain
                // forward. For example, a daily 02:00 schedule with count 3 yields three
                // consecutive days.
                var nextUtc = expression.GetNextValidTimeAfter(currentTimestamp);
                // If the expression has no further times, the loop stops early and the remaining
                // slots keep default(DateTime).
                if (!nextUtc.HasValue) break;

                // DateTimeOffset.DateTime drops the offset, so stored values have Kind
                // Unspecified.
                values[i] = nextUtc.Value.DateTime;
                currentTimestamp = nextUtc.Value;
            }
            
            return Task.FromResult(values);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Got error while fetching next schedule execution times");

            // Defaults apply to any unrecognised failure. Both time zone failures share code 00003
            // but keep distinct messages.
            var code = "00000";
            var error = "Got unexpected error while fetching next schedule execution times";
            var metadata = new Dictionary<string, object>
            {
                { "start", start.ToIsoString() },
                { "count", count.ToString() },
                { "timezone", schedule.Timezone! },
                { "cron", cron }
            };

            if (ex is InvalidTimeZoneException)
            {
                error = "Selected timezone is invalid";
                code = "00003";
            }
            else if (ex is TimeZoneNotFoundException)
            {
                error = "Selected timezone was not found in system";
                code = "00003";
            }

            throw new ApiExceptionBuilder()
                .Code(code)
                .WithException(ex)
                .Message(error)
                .Metadata(metadata)
                .Build();
        }
    }

    [Authorize(Admin = true)]
    public async Task<MaintenanceHistory> RunMaintenanceAsync(MaintenanceRequest maintenance, CancellationToken cancellationToken)
    {
        // Waiting honors the caller's token. A cancelled wait throws before the try, so the
        // semaphore is not released for a slot that was never taken.
        await ScheduledMaintenanceSemaphore.WaitAsync(cancellationToken);
        ScheduledMaintenanceConfiguration.ScheduleItem? scheduleItem = null;
        
        try
        {
            // Scheduled runs pass a ScheduleItem, which is kept for logging and history. Manual
            // requests are some other MaintenanceRequest.
            if (maintenance is ScheduledMaintenanceConfiguration.ScheduleItem v)
            {
                scheduleItem = v;
            }
            
            // A CutOffDays of -1 sets the cutoff to the current UTC time. Any other value counts
            // back from midnight today. For example, 7 gives today's date minus 7 days at 00:00.
            var cutoff = maintenance.CutOffDays == -1 ? timeProvider.GetUtcNow().UtcDateTime : DateTime.Today.AddDays(maintenance.CutOffDays * -1);

            // Runs one action and times it. Exceptions become a failed result instead of
            // propagating, so later actions still run. An action type not handled by the switch is
            // reported as a success that did nothing.
            async Task<MaintenanceActionResult> PerformAction(ScheduledMaintenanceConfiguration.MaintenanceType maintenanceType)
            {
                // GetUtcNow().DateTime holds UTC clock time with Kind Unspecified, and these
                // values are stored in the result.
                var startTimestamp = timeProvider.GetUtcNow().DateTime;
                try
                {
                    switch (maintenanceType)
                    {
                        case ScheduledMaintenanceConfiguration.MaintenanceType.Logs:
                            await DeleteLogsAsync(cutoff);
                            break;
                        case ScheduledMaintenanceConfiguration.MaintenanceType.Alerts:
                            await AlertManager.DeleteAlertsAsync(cutoff);
                            break;
                        case ScheduledMaintenanceConfiguration.MaintenanceType.PipelineEvents:
                            await Supervisor.DeleteJobAlertsAsync(cutoff);
                            break;
                        case ScheduledMaintenanceConfiguration.MaintenanceType.PipelineJobs:
                            await Supervisor.DeleteJobHistoryAsync(cutoff);
                            break;
                        case ScheduledMaintenanceConfiguration.MaintenanceType.Database:
                            await CompactDatabaseAsync();
                            break;
                    }

                    var endTimestamp = timeProvider.GetUtcNow().DateTime;

                    if (scheduleItem == null)
                    {
                        logger.LogInformation("Completed maintenance item: {type} in {duration}", maintenanceType,
                            endTimestamp - startTimestamp);
                    }
                    else
                    {
                        logger.LogInformation(
                            "Completed scheduled maintenance item: {type} in {duration} [{id}, {name}]",
                            maintenanceType, endTimestamp - startTimestamp, scheduleItem.Id, scheduleItem.Name);
                    }

                    return new MaintenanceActionResult
                    {
                        Action = maintenanceType,
                        Started = startTimestamp,
                        Completed = endTimestamp,
                        ErrorMessage = null,
                        Success = true
                    };
                }
                catch (Exception ex)
                {
                    if (scheduleItem == null)
                    {
                        logger.LogInformation(
                            "Encountered an error while executing a maintenance action '{action}'", maintenanceType);
                    }
                    else
                    {
                        logger.LogInformation(
                            "Encountered an error while executing a scheduled maintenance item: {type} [{id}, {name}]",
                            maintenanceType, scheduleItem!.Id, scheduleItem.Name);
                    }

                    return new MaintenanceActionResult
                    {
                        Action = maintenanceType,
                        Started = startTimestamp,
                        Completed = timeProvider.GetUtcNow().DateTime,
                        ErrorMessage = ex.Message,
                        Success = false
                    };
                }
            }
            
            // Duplicate actions run once, in first-seen order. For example, Logs, Database, Logs
            // becomes Logs, Database.
            var actions = maintenance.Actions
                .Distinct()
                .ToArray();
            
            var results = new MaintenanceActionResult[actions.Length];

            // Actions run one after another in list order, so a database compaction listed last
            // runs after the deletions listed before it.
            for (var i = 0; i < actions.Length; i++)
                results[i] = await PerformAction(actions[i]);

            // Manual runs are stored under a synthetic schedule with Guid.Empty as its id and no
            // schedule, so their history can be told apart from scheduled runs.
            if (scheduleItem == null)
            {
                scheduleItem = new ScheduledMaintenanceConfiguration.ScheduleItem
                {
                    Id = Guid.Empty,
                    Name = null,
                    Description = null,
                    CutOffDays = maintenance.CutOffDays,
                    Actions = actions,
                    Enabled = true,
                    Schedule = null
                };
            }

            // Persist data to system
            var history = new MaintenanceHistory
            {
                Configuration = scheduleItem,
                ActionResults = results
            };
            
            // Add to history
            await maintenanceHistoryRepository.AddHistoryAsync(history);
            
            // The history holds one result per distinct action, and failed actions do not make
            // this method throw.
            return history;

        }
        finally
        {
            // Released in finally, so an exception such as a failed history write still frees the
            // semaphore for the next run.
            ScheduledMaintenanceSemaphore.Release();
        }
    }
    #endregion
}
