/*
 * Exercises the system grain, the system flags grain and the preferences store as the
 * administrator. Results are read back in several ways: through grain calls, from the default
 * SQLite database opened read-only, from Quartz schedulers in this process, from files under the
 * AppInfo log directory and from cluster.Logs. Maintenance tests save a configuration, check the
 * triggers it produces and its history, and then save an enabled configuration with no schedules.
 * That final save keeps their triggers from firing during later tests. Several checks poll with
 * HostRuns.UntilAsync, because telemetry and triggers run in the background.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Orleans.Concurrency;
using Orleans.Runtime;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.System;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Service.Health;
using Pritador.Fusion.Service.Health.Monitors;
using Schedule = Pritador.Scheduling.Models.Schedule;
using Pritador.Tests.Host;
using Pritador.Tests.Network;
using Quartz;
using Quartz.Impl;
using Quartz.Impl.Matchers;
using static Pritador.Fusion.Infrastructure.Domain.System.ScheduledMaintenanceConfiguration;

namespace Pritador.Tests.Api;

/// <summary>
/// ISystemGrain (information, reset, logs, database, maintenance), ISystemFlagsGrain and
/// IPreferencesStoreGrain through the gateway, signed in as the administrator.
/// </summary>
[Collection(ClusterCollection.Name)]
public sealed class SystemTests(ClusterFixture cluster)
{
    private ISystemGrain System => cluster.Grains.GetGrain<ISystemGrain>(Guid.Empty);

    /// <summary>
    /// Pins seconds to 0, minute and hour to the given values and sets the timezone; the other
    /// fields keep Schedule's defaults. For example, Daily(3, 0, "UTC") fires at 03:00:00 UTC every
    /// day.
    /// </summary>
    private static Schedule Daily(int hour, int minute, string timezone) => new()
    {
        Seconds = new Schedule.ValueItem(0), Minute = new Schedule.ValueItem(minute), Hour = new Schedule.ValueItem(hour), Timezone = timezone
    };

    private static async Task<long> CountAsync(string table)
    {
        // Opens the same database file the silo writes, read-only, so counting rows cannot change
        // it.
        await using var connection = new SqliteConnection($"Data Source={Path.Combine(AppInfo.DataDirectory, AppInfo.DefaultDatabaseFilename)};Mode=ReadOnly");
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = $"select count(*) from {table}";
        // SQLite returns count(*) as a 64-bit integer, so the scalar is unboxed as long.
        return (long)(await command.ExecuteScalarAsync())!;
    }

    /// <summary>The triggers of the scheduler the system grain schedules maintenance on.</summary>
    private static async Task<int> MaintenanceTriggersAsync()
    {
        var count = 0;
        // StdSchedulerFactory.GetAllSchedulers returns every Quartz scheduler registered in this
        // process. That includes the one the system grain schedules on, because the silo runs
        // here.
        foreach (var scheduler in await new StdSchedulerFactory().GetAllSchedulers())
        {
            foreach (var key in await scheduler.GetJobKeys(GroupMatcher<JobKey>.AnyGroup()))
            {
                // Jobs are matched by type name in every group. For example, one enabled schedule
                // with maintenance enabled yields a count of 1.
                if ((await scheduler.GetJobDetail(key))!.JobType.Name == "MaintenanceJob")
                {
                    count += (await scheduler.GetTriggersOfJob(key)).Count;
                }
            }
        }

        return count;
    }

    [Fact]
    public async Task SystemInformation_HasTheNodeTelemetry_TheConfiguredMonitors_AndAdvisoriesUntilAcknowledged()
    {
        cluster.SignIn();
        var ping = await System.PingAsync();
        // The test cluster reports itself as already set up and standalone.
        Assert.Equal((true, true), (ping.Setup, ping.Standalone));

        SystemInformation info = null!;
        // Telemetry is reported in the background, so this polls until a node appears; info keeps
        // the last result read inside the lambda.
        Assert.True(await HostRuns.UntilAsync(async () => (info = await System.GetSystemInformationAsync()).Nodes.Length > 0));
        var node = Assert.Single(info.Nodes);
        Assert.Equal(cluster.Services.GetRequiredService<ILocalSiloDetails>().Name, node.Name);
        Assert.True(node.MemoryTotal > 0 && node.Database!.StorageSize > 0);
        Assert.True(info.HealthMonitoring);
        // Exactly one health monitor is registered: the utilization monitor.
        var monitor = Assert.Single(cluster.Services.GetServices<HealthMonitor>());
        Assert.Equal((HealthMonitors.Utilization, typeof(SystemUtilizationMonitor)), (monitor.Key, monitor.GetType()));
        // These messages would come from the background monitor and telemetry loops, whose
        // failures do not reach any grain call.
        Assert.False(cluster.Logs.Contains("Failed to evaluate health monitor") || cluster.Logs.Contains("Failed to report telemetry"));

        // An advisory is kept by code: a second dispatch updates it, acknowledging removes it.
        await System.DispatchAdvisoryAsync(new Advisory { Code = 9001, Subject = "first", Message = "m", Impact = AdvisoryImpact.High }.AsImmutable());
        await System.DispatchAdvisoryAsync(new Advisory { Code = 9001, Subject = "second", Message = "m", Impact = AdvisoryImpact.Low }.AsImmutable());
        // Both dispatches used code 9001. Single proves the second replaced the first, and its
        // subject and impact are the newer ones.
        var advisory = Assert.Single((await System.GetSystemInformationAsync()).Advisories, x => x.Code == 9001);
        Assert.Equal(("second", AdvisoryImpact.Low), (advisory.Subject, advisory.Impact));
        await System.AcknowledgeAdvisoryAsync(9001);
        Assert.DoesNotContain((await System.GetSystemInformationAsync()).Advisories, x => x.Code == 9001);
    }

    [Fact]
    public async Task Reset_DeletesTheLogsAndEveryPipelineAndResource_AnEmptyRequestIsIgnored()
    {
        cluster.SignIn();
        var log = Path.Combine(AppInfo.LogsDirectory, "reset.log");
        await File.WriteAllTextAsync(log, "line");
        var pipeline = new PipelineTopology.Builder().Id(Guid.NewGuid()).Metadata("name", "reset").Build();
        await cluster.Grains.GetGrain<IPipelineStoreGrain>(Guid.Empty).AddAsync(pipeline, default);
        await HostRuns.CreateResourceAsync(cluster, "network/socket", new());

        // A request with no flags set deletes nothing; the log file survives.
        await System.ResetAsync(new ResetRequest());
        Assert.True(File.Exists(log));

        // All three flags are set. Logs removes the file; Data empties the pipeline and resource
        // stores.
        await System.ResetAsync(new ResetRequest { Logs = true, Data = true, License = true });

        Assert.False(File.Exists(log));
        Assert.Empty((await cluster.Grains.GetGrain<IPipelineStoreGrain>(Guid.Empty).GetAllAsync()).Value.Items);
        Assert.Empty((await cluster.Grains.GetGrain<IResourceStoreGrain>(Guid.Empty).GetAllAsync()).Items);
        // The License flag is confirmed only through its log message.
        Assert.True(cluster.Logs.Contains("Resetting license configuration"));
    }

    [Fact]
    public async Task DeleteLogs_KeepsLogsNewerThanTheCutoff_AndCompactDatabaseRuns()
    {
        cluster.SignIn();
        var log = Path.Combine(AppInfo.LogsDirectory, "nested", "old.log");
        var other = Path.Combine(AppInfo.LogsDirectory, "notes.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        await File.WriteAllTextAsync(log, "line");
        await File.WriteAllTextAsync(other, "text");

        // A cutoff a day ago keeps the file just written, which is newer than the cutoff.
        await System.DeleteLogsAsync(DateTime.UtcNow.AddDays(-1));
        Assert.True(File.Exists(log));
        // A cutoff one minute ahead makes the file older than the cutoff. The nested .log is
        // deleted while notes.txt at the top level stays, so deletion reaches subdirectories but
        // not every file.
        await System.DeleteLogsAsync(DateTime.UtcNow.AddMinutes(1));
        Assert.False(File.Exists(log));
        Assert.True(File.Exists(other));

        await System.CompactDatabaseAsync();
        // Compaction has no return value, so only the log line confirms it ran.
        Assert.True(cluster.Logs.Contains("Compacted database"));
    }

    [Fact]
    public async Task MaintenanceConfiguration_SavedEnabledAndFetched_ItsSchedulesGoToQuartz_AndItIsKeptOverARestart()
    {
        cluster.SignIn();
        var nightly = new ScheduleItem
        {
            Id = Guid.NewGuid(), Name = "nightly", Enabled = true, CutOffDays = 30, Actions = [MaintenanceType.Logs], Schedule = Daily(3, 0, "UTC")
        };

        await System.SaveMaintenanceConfigurationAsync(new ScheduledMaintenanceConfiguration { Enabled = true, Schedules = [nightly] });
        var fetched = (await System.FetchMaintenanceConfigurationAsync())!;
        Assert.True(fetched.Enabled);
        Assert.Equal((nightly.Id, "nightly", "UTC"), (fetched.Schedules.Single().Id, fetched.Schedules.Single().Name, fetched.Schedules.Single().Schedule!.Timezone));
        // One enabled schedule under enabled maintenance yields exactly one Quartz trigger.
        Assert.Equal(1, await MaintenanceTriggersAsync());

        // Disabling maintenance removes the triggers but keeps the stored schedules.
        await System.EnableScheduledMaintenanceAsync(false);
        Assert.False((await System.FetchMaintenanceConfigurationAsync())!.Enabled);
        Assert.Equal(0, await MaintenanceTriggersAsync());

        // After the restart, both the disabled flag and the schedule are read back from storage.
        await cluster.RestartAsync();
        fetched = (await System.FetchMaintenanceConfigurationAsync())!;
        Assert.False(fetched.Enabled);
        Assert.Equal(nightly.Id, fetched.Schedules.Single().Id);

        // A schedule in an unknown timezone is not scheduled; its history records the failed start.
        var broken = new ScheduleItem { Id = Guid.NewGuid(), Enabled = true, Actions = [MaintenanceType.Logs], Schedule = Daily(3, 0, "No/Such_Zone") };
        await System.SaveMaintenanceConfigurationAsync(new ScheduledMaintenanceConfiguration { Enabled = true, Schedules = [nightly, broken] });
        // The count stays 1: only nightly is scheduled.
        Assert.Equal(1, await MaintenanceTriggersAsync());
        var history = Assert.Single((await System.FetchMaintenanceScheduleHistoryAsync(broken.Id, null))!);
        // The history entry for the broken schedule holds its configuration and no action results.
        Assert.Equal((broken.Id, 0), (history.Configuration.Id, history.ActionResults.Length));
        Assert.True(cluster.Logs.Contains($"Timezone value 'No/Such_Zone' for schedule {broken.Id} was not found"));

        // Enabled with no schedules, which leaves no maintenance triggers for later tests.
        await System.SaveMaintenanceConfigurationAsync(new ScheduledMaintenanceConfiguration { Enabled = true });
    }

    [Fact]
    public async Task ScheduledMaintenance_RunsWhenItsTriggerFires_AndRecordsTheRunUnderItsSchedule()
    {
        cluster.SignIn();
        // Every second (a new Schedule is "* * * ? * * *").
        var everySecond = new ScheduleItem
        {
            Id = Guid.NewGuid(), Name = "tick", Enabled = true, CutOffDays = 30, Actions = [MaintenanceType.Alerts], Schedule = new Schedule { Timezone = "UTC" }
        };

        await System.SaveMaintenanceConfigurationAsync(new ScheduledMaintenanceConfiguration { Enabled = true, Schedules = [everySecond] });
        // The finally block removes the every-second schedule even when an assertion fails;
        // otherwise it would keep running alerts maintenance during other tests.
        try
        {
            ICollection<MaintenanceHistory> runs = [];
            // The trigger fires in the background, so this polls the history under the schedule's
            // id until a run is recorded.
            Assert.True(await HostRuns.UntilAsync(async () => (runs = (await System.FetchMaintenanceScheduleHistoryAsync(everySecond.Id, 1))!).Count > 0));
            var run = runs.Single();
            Assert.Equal(("tick", MaintenanceType.Alerts, true), (run.Configuration.Name, run.ActionResults.Single().Action, run.ActionResults.Single().Success));
        }
        finally
        {
            await System.SaveMaintenanceConfigurationAsync(new ScheduledMaintenanceConfiguration { Enabled = true });
        }
    }

    [Fact]
    public async Task RunMaintenanceNow_RunsEachActionOnce_DeletesWhatIsOlderThanTheCutoff_AndRecordsHistory()
    {
        cluster.SignIn();
        var alerts = cluster.Grains.GetGrain<IAlertManagerGrain>(Guid.Empty);
        // Created 40 days ago, beyond the 30-day cutoff, so alerts maintenance removes it while
        // the recent one stays.
        var old = new AlertBuilder().Title("old").Created(DateTime.UtcNow.AddDays(-40)).Build();
        var recent = new AlertBuilder().Title("recent").Build();
        await alerts.DispatchAsync(old.AsImmutable());
        await alerts.DispatchAsync(recent.AsImmutable());

        var actions = new[] { MaintenanceType.Alerts, MaintenanceType.Logs, MaintenanceType.PipelineJobs, MaintenanceType.PipelineEvents, MaintenanceType.Database };
        // Alerts is requested twice. The results list each action once, in the order of its first
        // appearance, which equals actions.
        var run = await System.RunMaintenanceAsync(new MaintenanceRequest { CutOffDays = 30, Actions = [.. actions, MaintenanceType.Alerts] });

        Assert.Equal(actions, run.ActionResults.Select(x => x.Action));
        Assert.All(run.ActionResults, x => Assert.True(x.Success, x.ErrorMessage));
        var index = (await alerts.GetIndexAsync(null)).Value.Alerts;
        Assert.DoesNotContain(index, x => x.Id == old.Id);
        Assert.Contains(index, x => x.Id == recent.Id);

        // A run requested directly is recorded under the Guid.Empty schedule id, with the
        // request's cutoff in its configuration.
        var history = (await System.FetchMaintenanceScheduleHistoryAsync(Guid.Empty, 1))!.Single();
        Assert.Equal((Guid.Empty, 30), (history.Configuration.Id, history.Configuration.CutOffDays));
        Assert.Equal(actions, history.ActionResults.Select(x => x.Action));
    }

    [Fact]
    public async Task NextScheduleExecutions_FollowTheScheduleInItsTimezone_AnUnknownTimezoneIsReported()
    {
        cluster.SignIn();
        // A fixed UTC midnight makes the expected times exact.
        var start = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        var utc = await System.FetchNextScheduleExecutionsAsync(start, 3, Daily(2, 30, "UTC"));
        // 02:30 in UTC gives start plus 2.5 hours, then the same time on each of the next two
        // days.
        Assert.Equal([start.AddHours(2.5), start.AddDays(1).AddHours(2.5), start.AddDays(2).AddHours(2.5)], utc!);
        var newYork = await System.FetchNextScheduleExecutionsAsync(start, 1, Daily(2, 30, "America/New_York"));
        // The start falls in winter, when America/New_York is five hours behind UTC. 02:30 local
        // is therefore 07:30 UTC, or start plus 7.5 hours.
        Assert.Equal(start.AddHours(7.5), Assert.Single(newYork!));

        // An unknown timezone is reported as an ApiException, not as an empty list.
        var unknown = await Assert.ThrowsAsync<ApiException>(() => System.FetchNextScheduleExecutionsAsync(start, 1, Daily(2, 30, "No/Such_Zone")));
        Assert.Equal(("00003", "Selected timezone was not found in system"), (unknown.Code, unknown.Message));
    }

    [Fact]
    public async Task SystemFlags_SetReplacesTheValue_AndPreferencesAreStoredOnFirstRead()
    {
        cluster.SignIn();
        var flags = cluster.Grains.GetGrain<ISystemFlagsGrain>(Guid.Empty);
        await flags.SetAsync(new SystemFlag("tests.flag", "one", DateTime.UtcNow).AsImmutable(), default);
        // Setting the same key again replaces its value instead of adding a second flag.
        await flags.SetAsync(new SystemFlag("tests.flag", "two", DateTime.UtcNow).AsImmutable(), default);
        var fetched = (await flags.FetchAsync(default)).Value;
        Assert.True(fetched.HasFlag("tests.flag"));
        Assert.Equal("two", fetched.Flags.Single(x => x.Key == "tests.flag").Value);

        var preferences = cluster.Grains.GetGrain<IPreferencesStoreGrain>(Guid.Empty);
        // The first read stores the preferences, so the table then holds exactly one row.
        var read = await preferences.GetAsync();
        Assert.Equal(1, await CountAsync("preferences"));
        // Updating with unchanged values returns them, and a fresh read returns the same.
        Assert.Equal(read, await preferences.UpdateAsync(read));
        Assert.Equal(read, await preferences.GetAsync());
    }
}
