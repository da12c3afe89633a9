/*
 * Fires a pipeline batch on a Quartz cron schedule. InitializeAsync turns the configured mode,
 * times and time zone into a cron schedule builder and starts the default Quartz scheduler,
 * keeping both in fields. Each ExecuteAsync call registers its own job, carrying the context and
 * batch in its job data, with a trigger built from that builder, then waits until cancellation and
 * deletes the job. When the trigger fires, the nested job reads the context and batch back out of
 * the merged job data and forwards the batch. If InitializeAsync did not set both fields,
 * ExecuteAsync reports an error and returns.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Apache.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;
using Microsoft.Extensions.Logging;
using Quartz;
using Quartz.Impl;

namespace Pritador.Fusion.Pipeline.Standard;

public class ScheduleOperator : BasePipelineOperator
{
    // Trigger data names:
    private const string PipelineContext = "PipelineContext";
    private const string RecordBatch = "RecordBatch";

    /// <summary>
    /// Set only when CreateScheduleBuilder accepted the configuration; while null, ExecuteAsync
    /// refuses to schedule anything.
    /// </summary>
    private IScheduleBuilder? _scheduleBuilder;
    private IScheduler? _scheduler;

    /// <summary>
    /// Numbering starts at 1, so an options object with no Mode set (value 0) matches no member and
    /// CreateScheduleBuilder throws its invalid-mode error.
    /// </summary>
    public enum ScheduleMode
    {
        CronExpression = 1,
        Daily,
        Weekly,
        Monthly
    }

    /// <summary>
    /// Hour and Minute apply to Daily, Weekly and Monthly; DayOfMonth only to Monthly; DaysOfWeek
    /// only to Weekly; CronExpression only to CronExpression mode.
    /// </summary>
    public class Options
    {
        public string? CronExpression { get; set; }
        public int Hour { get; set; }
        public int Minute { get; set; }
        public int DayOfMonth { get; set; }
        public DayOfWeek[]? DaysOfWeek { get; set; }
        public ScheduleMode Mode { get; set; }
        public string? TimeZone { get; set; }
    }

    public override async Task InitializeAsync(IPipelineOperatorContext context)
    {
        var options = context.Configuration<Options>();

        // A missing TimeZone means UTC, and an unknown ID also falls back to UTC with a warning
        // instead of failing initialization.
        var timeZoneStr = options.TimeZone ?? TimeZoneInfo.Utc.Id;
        if (!TimeZoneInfo.TryFindSystemTimeZoneById(timeZoneStr, out var timeZone) || timeZone == null)
        {
            context.Warning($"Timezone <{timeZoneStr}> is not a valid IANA timezone ID. Defaulting to <{TimeZoneInfo.Utc.Id}>");
            timeZone = TimeZoneInfo.Utc;
        }

        // The filter catches only exceptions whose message starts with "Scheduler", which all of
        // CreateScheduleBuilder's own validation errors do; any other exception propagates out of
        // InitializeAsync.
        try
        {
            _scheduleBuilder = CreateScheduleBuilder(context, options, timeZone);
        }
        catch (Exception ex) when (ex.Message.StartsWith("Scheduler", StringComparison.InvariantCultureIgnoreCase))
        {
            if (ex.Message.StartsWith("Scheduler", StringComparison.InvariantCultureIgnoreCase))
            {
                context.Error(ex, ex.Message);
            }
            else
            {
                context.Error(ex, "Schedule configuration was invalid.");
            }
            // Returning here leaves _scheduleBuilder null, so every later ExecuteAsync reports
            // that the operator is not configured.
            return;
        }

        try
        {
            // A failure here is reported but not rethrown, so InitializeAsync still completes.
            _scheduler = await StdSchedulerFactory.GetDefaultScheduler();

            // start the scheduler
            await _scheduler.Start();
        }
        catch (Exception ex)
        {
            context.Error(ex, "Error initializing scheduler.");
        }
    }

    public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        if (_scheduleBuilder == null || _scheduler == null)
        {
            context.Error("Operator is not configured and will not emit.");
            return;
        }

        // No identity is given to the job, so Quartz generates a key for each call and several
        // batches can be scheduled side by side; StartNow with a cron schedule fires at the next
        // matching time, not immediately.
        try
        {
            // trigger and job data
            IDictionary<string, object> triggerData = new Dictionary<string, object>
            {
                { PipelineContext, context },
                { RecordBatch, data }
            };

            // create job
            var job = JobBuilder.Create<ScheduleJob>()
                .UsingJobData(new JobDataMap(triggerData))
                .Build();

            // create trigger
            var trigger = TriggerBuilder.Create()
                .StartNow()
                .WithSchedule(_scheduleBuilder)
                .Build();

            // schedule job
            await _scheduler.ScheduleJob(job, trigger, cancellationToken);

            // Keeps the call alive until cancellation, so the job keeps firing for this batch;
            // on cancel the job is removed from the shared scheduler, which other instances
            // still use.
            try
            {
                // On cancellation Task.Delay throws TaskCanceledException, an
                // OperationCanceledException; the finally deletes the job first and the outer
                // catch then ends the call quietly.
                await Task.Delay(Timeout.Infinite, cancellationToken);
            }
            finally
            {
                // CancellationToken.None is used because the call's own token is already cancelled
                // here and would stop the deletion.
                await _scheduler.DeleteJob(job.Key, CancellationToken.None);
            }
        }
        catch (OperationCanceledException)
        {
            // do nothing
        }
        catch (Exception ex)
        {
            // Any other failure, such as ScheduleJob rejecting the job, is logged and then raised
            // as fatal for the operator.
            context.Log.LogError(ex, "Error initializing scheduler.");
            context.FatalError("Error initializing scheduler.");
        }
    }

    /// <summary>
    /// Example: Daily with Hour 9 and Minute 30 yields a trigger firing at 09:30 each day in the
    /// chosen time zone. Hour, Minute and DayOfMonth are not range-checked here.
    /// </summary>
    private static CronScheduleBuilder CreateScheduleBuilder(IPipelineOperatorContext context, Options options, TimeZoneInfo timeZone)
    {
        // check configuration
        if (options.Mode == ScheduleMode.CronExpression)
        {
            if (string.IsNullOrWhiteSpace(options.CronExpression))
            {
                throw new Exception("Scheduler CRON expression is required");
            }
        }
        else if (options.Mode == ScheduleMode.Weekly)
        {
            if (options.DaysOfWeek == null || options.DaysOfWeek.Length == 0)
            {
                throw new Exception("Scheduler days of week selection is not configured");
            }
        }

        switch (options.Mode)
        {
            case ScheduleMode.CronExpression: return CronScheduleBuilder.CronSchedule(new CronExpression(options.CronExpression)).InTimeZone(timeZone);
            case ScheduleMode.Daily: return CronScheduleBuilder.DailyAtHourAndMinute(options.Hour, options.Minute).InTimeZone(timeZone);
            // The null-forgiving DaysOfWeek is backed by the Weekly check above, which throws on
            // null or empty.
            case ScheduleMode.Weekly: return CronScheduleBuilder.AtHourAndMinuteOnGivenDaysOfWeek(options.Hour, options.Minute, options.DaysOfWeek!).InTimeZone(timeZone);
            case ScheduleMode.Monthly: return CronScheduleBuilder.MonthlyOnDayAndHourAndMinute(options.DayOfMonth, options.Hour, options.Minute).InTimeZone(timeZone);
            default: throw new Exception("Scheduler not set to valid mode.");
        }
    }

    /// <summary>
    /// Quartz runs this on each firing; all its input comes from the job data map filled in
    /// ExecuteAsync.
    /// </summary>
    private class ScheduleJob : IJob
    {
        public async Task Execute(IJobExecutionContext context)
        {
            var jobData = context.MergedJobDataMap;
            // A missing RecordBatch entry forwards null rather than throwing.
            var pipelineContext = (IPipelineOperatorContext)jobData[PipelineContext];

            // extract rb
            RecordBatch? rb = jobData.TryGetValue(RecordBatch, out var rbData)
                ? (RecordBatch?)rbData
                : null;

            // forward
            await pipelineContext.ForwardAsync(rb);
        }
    }
}
