/*
 * Runs one pipeline job per grain activation, keyed by the job's Guid. Activation loads the job
 * record and its stored alert counts. ExecuteAsync or ResumeAsync then calls
 * ExecuteEntryPointAsync, which starts the pipeline on the thread pool beside an alert loop and a
 * debug event loop, and joins the three into JobTask; OnJobComplete settles the final status and
 * clears the run. Every status change goes through UpdateAsync, which saves the job, publishes the
 * change on the job's stream and the global stream, and notifies the supervisor and lifecycle
 * service. A non-null run token source marks a live run, and the read-only calls deactivate the
 * grain when it is null.
 */
using System.Collections.Immutable;
using System.Threading.Channels;

using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Attributes;
using Pritador.Fusion.Infrastructure.Domain.Modules;
using Pritador.Fusion.Infrastructure.Domain.Pipelines;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Infrastructure.Streaming;
using Pritador.Fusion.Pipeline.Compiler;
using Pritador.Fusion.Pipeline.Compiler.Codegen;
using Pritador.Fusion.Pipeline.Compiler.Runtime;
using Pritador.Fusion.Service.Persistence;

using Microsoft.Extensions.Logging;

using Orleans;
using Orleans.Runtime;
using Orleans.Concurrency;

namespace Pritador.Fusion.Service.Grains;

/// <summary>
/// Coordinates running a pipeline.
/// </summary>
[KeepAlive]
public class PipelineJobGrain : Grain<PipelineJobState>, IPipelineJobGrain, IDisposable
{
    private readonly IPipelineRepository _pipelineRepository;
    private readonly IPipelineJobRepository _pipelineJobRepository;
    private readonly IPipelineAlertRepository _pipelineAlertRepository;
    /// <summary>
    /// Key/value memory held only in this instance and never written to state or a repository, so
    /// it is lost whenever the grain deactivates.
    /// </summary>
    private readonly IDictionary<string, string> _memory;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;
    /// <summary>
    /// Set when a run is launched and cleared by OnJobComplete; while it is set, CanExecute and
    /// ResumeAsync refuse to start another run.
    /// </summary>
    private Task? JobTask { get; set; }
    /// <summary>
    /// Alert loop of the latest run; OnJobComplete does not clear it, so OnDeactivateAsync can
    /// still await it after JobTask is null.
    /// </summary>
    private Task? AlertTask { get; set; }
    private readonly Infrastructure.Pipeline.IJobLifecycleService _jobLifecycleService;
    private readonly PipelineTypeRegistry _typeRegistry;
    private readonly IModuleRegistry _moduleRegistry;
    /// <summary>
    /// Built per run in ExecuteEntryPointAsync and cleared in OnJobComplete; DebugCommandAsync and
    /// PushAlert reach the running pipeline through it.
    /// </summary>
    private IPipelineContext? JobContext { get; set; }
    /// <summary>
    /// Per-run source linked to the grain token; DeactivateIfNotRunning takes a non-null value to
    /// mean a run is live.
    /// </summary>
    private CancellationTokenSource? CancellationTokenSource { get; set; }
    /// <summary>
    /// Lives for the whole activation and is cancelled only in OnDeactivateAsync; cancelling it
    /// also cancels the linked run token and stops the alert loop.
    /// </summary>
    private CancellationTokenSource GrainCancellationTokenSource { get; set; }
    /// <summary>
    /// Loaded in OnActivateAsync, which runs before any grain call, so the null-forgiving default
    /// is never read.
    /// </summary>
    private PipelineJob Job { get; set; } = null!;
    private IPipelineSupervisorGrain Supervisor { get; set; } = null!;
    private IBroadcastStream<PipelineJobEvent> GlobalJobEventStream { get; set; } = null!;
    private IBroadcastStream<PipelineJobEvent> JobEventStream { get; set; } = null!;
    private IBroadcastStream<PipelineDebugEvent> JobDebuggerStream { get; set; } = null!;

    /// <summary>
    /// Creates a new <see cref="PipelineJobGrain"/> instance.
    /// </summary>
    public PipelineJobGrain(IPipelineRepository pipelineRepository,
                            IPipelineJobRepository pipelineJobRepository,
                            IPipelineAlertRepository pipelineAlertRepository,
                            ILoggerFactory loggerFactory,
                            Infrastructure.Pipeline.IJobLifecycleService jobLifecycleService,
                            IModuleRegistry moduleRegistry)
    {
        // Created here so it already exists when ExecuteEntryPointAsync links each run's token
        // source to it.
        GrainCancellationTokenSource = new CancellationTokenSource();
        // The global stream is keyed by Guid.Empty and shared by all jobs, while the two streams
        // below use this grain's own key.
        GlobalJobEventStream = this.GetStream<PipelineJobEvent>(BroadcastStreamId.Create(Constants.PipelineEventNamespace, Guid.Empty));
        JobEventStream = this.GetStream<PipelineJobEvent>(BroadcastStreamId.Create(Constants.PipelineEventNamespace, this.GetPrimaryKey()));
        JobDebuggerStream = this.GetStream<PipelineDebugEvent>(BroadcastStreamId.Create(Constants.PipelineDebugNamespace, this.GetPrimaryKey()));
        _memory = new Dictionary<string, string>();
        _typeRegistry = new PipelineTypeRegistry();
        _pipelineRepository = pipelineRepository;
        _pipelineJobRepository = pipelineJobRepository;
        _pipelineAlertRepository = pipelineAlertRepository;
        _jobLifecycleService = jobLifecycleService;
        _loggerFactory = loggerFactory;
        _moduleRegistry = moduleRegistry;
        _logger = loggerFactory.CreateLogger<PipelineJobGrain>();
    }

    /// <summary>
    /// Builds a runtime in three steps: it compiles the topology into a compilation, generates C#
    /// source into a StringWriter, then loads that source together with the assemblies the
    /// generator collected.
    /// </summary>
    private async Task<ClrPipelineRuntime> CompileAsync(PipelineTopology topology, PipelineCompilerOptions options)
    {
        // Module types are registered into the grain's shared type registry on every call, before
        // the compiler reads it.
        _typeRegistry.RegisterModuleTypes(_moduleRegistry);
        // Compile pipeline into CLR types
        var compiler = new PipelineCompiler(_typeRegistry, _loggerFactory);
        // The compiler step takes CancellationToken.None, so once a compile has started it runs to
        // the end.
        var compilation = compiler.Compile(topology, options, CancellationToken.None);
        // Generate C# source
        var codegen = new ClrSourceGenerator(new ClrSourceGenerator.GeneratorOptions()
        {
            Debug = options.Debug,
            VerboseSourceOutput = false,
            JobId = Job.Id
        });
        await using var writer = new StringWriter();

        await codegen.GenerateAsync(writer, compilation, CancellationToken.None);

        // Read C# source, then load Assembly
        var sourceName = $"Pipeline_{topology.Id.ToString().Replace("-", "")}";
        // The source name comes from the topology id in its default hyphenated form with the
        // hyphens removed, e.g. 0f8fad5b-d9cb-469f-a165-70867728950e gives
        // Pipeline_0f8fad5bd9cb469fa16570867728950e.
        var source = writer.ToString();

        return ClrPipelineRuntime.FromSource(sourceName, source, codegen.CollectedAssemblies);
    }


    /// <inheritdoc />
    public override async Task OnActivateAsync(CancellationToken cancellationToken)
    {
        // Read state
        var id = this.GetPrimaryKey();

        // Grain state, which holds the execution options saved by ExecuteAsync, is read before the
        // key is checked.
        await ReadStateAsync();

        // The empty Guid is the key of the global event stream and of the supervisor grain, so it
        // cannot name a job.
        if (id == Guid.Empty)
        {
            throw new PipelineException($"Invalid job ID <{id}>.");
        }

        // A missing job record throws here, so the activation fails instead of running with no
        // Job.
        Job = await _pipelineJobRepository.GetAsync(id) ?? throw new PipelineException($"Job <{id}> does not exist.");
        Supervisor = GrainFactory.GetGrain<Infrastructure.Grains.IPipelineSupervisorGrain>(Guid.Empty);

        // Seeds Job.AlertSummary with the stored counts, so DispatchAlertAsync adds to totals from
        // earlier runs.
        await GetAlertSummaryAsync();
    }

    /// <inheritdoc />
    public override async Task OnDeactivateAsync(DeactivationReason reason, CancellationToken cancellationToken)
    {
        // After a finished run, the alert queue still stores what the run raised last: it ends
        // at the final status, so it is awaited before the grain token stops it.
        if (JobTask is null && AlertTask is not null)
        {
            // The empty continuation completes whatever the alert task ends with, so a faulted
            // alert loop or an expired deactivation token does not stop the rest of the
            // deactivation.
            await AlertTask.WaitAsync(cancellationToken).ContinueWith(_ => { }, CancellationToken.None);
        }

        // Cancelling the grain token also cancels the linked run token, which stops operators, the
        // alert loop and the debug loop before JobTask is awaited.
        await GrainCancellationTokenSource.CancelAsync();

        if (JobTask is not null)
        {
            // Wait for job to finish
            await JobTask;
        }
    }

    /// <inheritdoc />
    [Authorize(Admin = true)]
    public async Task ResumeAsync(CancellationToken cancellationToken)
    {
        // A run already going in this activation is left to go on; resuming would start a second.
        if (JobTask is not null)
        {
            return;
        }

        // CanResume only accepts Failed or Running; any other status is logged and the grain
        // deactivates once idle.
        if (!CanResume())
        {
            _logger.LogError("Attempted to resume a job in a non-resumable state");

            DeactivateOnIdle();

            return;
        }

        try
        {
            // A resumed run always starts with debugging off, whatever options the first run used.
            var options = new PipelineCompilerOptions() { Debug = false };

            await ExecuteEntryPointAsync(options);
        }
        catch (Exception ex)
        {
            // Patch status to failed
            await UpdateAsync(job => job.Fault());

            // The catch sets Fault first and then calls FaultAsync, which pushes the alert, passes
            // the job through Faulting, cancels any run and sets Fault again.
            DeactivateOnIdle();

            _logger.LogError(ex, "Failed to resume job");

            // Set job status to failed
            await FaultAsync("Failed to resume job due to unexpected error");
        }
    }

    /// <inheritdoc />
    [Authorize(Admin = true)]
    public Task<PipelineJob> GetAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Returns the cached Job, with the changes UpdateAsync made in memory, rather than
            // reading it again from the repository.
            return Task.FromResult(Job);
        }
        finally
        {
            // The finally schedules deactivation only when no run is live, so a grain that is only
            // being queried does not stay active.
            DeactivateIfNotRunning();
        }
    }

    /// <inheritdoc />
    [Authorize(Admin = true)]
    public async Task<PipelineJob> CancelAsync()
    {
        try
        {
            if (Job.Status is PipelineJobStatus.Cancelled)
            {
                // No-op
                return Job;
            }

            // Only Queued or Running jobs can be cancelled; other statuses return the job
            // unchanged and only log an error.
            if (!CanCancel())
            {
                _logger.LogError("Attempted to cancel job in a non-cancellable state: {JobStatus}", Job.Status);

                return Job;
            }

            _logger.LogTrace("Job <{JobId}> cancelling", Job.Id);

            try
            {
                // Update status
                await UpdateAsync(job => job.Cancelling());

                // This cancels the run token and then awaits JobTask, so by the time state is
                // cleared OnJobComplete has already run. It skipped its status update, as the job
                // is Cancelling.
                await CancelOperatorExecutionAsync();

                // Clear state 
                await ClearStateAsync();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Failed to cancel job");

                await FaultAsync();
            }
            finally
            {
                _logger.LogTrace("Job <{JobId}> cancelled", Job.Id);

                // This runs whether or not cancelling succeeded, so Cancel is also applied after
                // FaultAsync has set Fault in the catch.
                await UpdateAsync(job => job.Cancel());
            }

            return Job;
        }
        finally
        {
            // By now CancelOperatorExecutionAsync has nulled the run token source, so a cancelled
            // job always schedules deactivation.
            DeactivateIfNotRunning();
        }
    }

    [Authorize(Admin = true)]
    /// <inheritdoc />
    public async Task ExecuteAsync(PipelineExecutionOptions options, CancellationToken cancellationToken)
    {
        // CanExecute refuses when a run is already live or the status is not Queued; the call then
        // returns with no error to the caller.
        if (!CanExecute())
        {
            _logger.LogError("Attempted to execute job in a non-executable state: {JobStatus}", Job.Status);
            return;
        }

        _logger.LogTrace("Job <{JobId}> executing", Job.Id);

        // Set state
        State.ExecutionOptions = options;

        // The options are saved to grain state before launch; CancelAsync clears them again
        // through ClearStateAsync.
        await WriteStateAsync();

        var compilerOptions = new PipelineCompilerOptions()
        {
            Debug = options.Debug
        };

        // Returns once the run has been launched, not when the pipeline finishes; completion is
        // handled by OnJobComplete.
        await ExecuteEntryPointAsync(compilerOptions);
    }

    /// <inheritdoc />
    [Authorize(Admin = true)]
    public async Task<ICollection<PipelineAlert>> GetAlertsAsync(CancellationToken cancellationToken)
    {
        return await _pipelineAlertRepository.GetPipelineAlertsAsync(Job.Id, null, cancellationToken);
    }

    /// <inheritdoc />
    [Authorize(Admin = true)]
    public async Task DeleteAsync()
    {
        // Cancel (if applicable) if the job is being deleted
        await CancelAsync();

        var id = this.GetPrimaryKey();

        // Delete job from storage
        await _pipelineJobRepository.DeleteAsync(id);
        // The supervisor is told only after the job has been deleted from storage.
        await Supervisor.NotifyJobDeletedAsync(id);
    }

    /// <inheritdoc />
    [Authorize(Admin = true)]
    public Task DebugCommandAsync(PipelineDebugCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);

        // A debugger exists only while a run's task is executing, since it is attached inside the
        // run and detached in OnJobComplete.
        var debugger = JobContext?.Debugger;

        if (debugger is null)
        {
            _logger.LogWarning("Attempt to dispatch debug command with no debugger attached");
            // When a run context exists but no debugger is attached, an unattached event is queued
            // so that ProcessDebugEventsAsync forwards it to the debug stream; TryWrite does not
            // wait for room.
            JobContext?.DebugEventChannel.Writer.TryWrite(new PipelineDebuggerUnattached());

            return Task.CompletedTask;
        }

        _logger.LogTrace("Debug command {CommandId} for job <{JobId}>", command.CommandId, Job.Id);

        // Each command id maps to exactly one debugger call; Disable, Enable, Set and Remove act
        // on command.Target, and Reset clears every breakpoint.
        switch (command.CommandId)
        {
            case PipelineDebugCommandId.SaveState:
                debugger.SaveState();
                break;
            case PipelineDebugCommandId.Break:
                debugger.Break();
                break;
            case PipelineDebugCommandId.Continue:
                debugger.Continue();
                break;
            case PipelineDebugCommandId.Step:
                debugger.Step();
                break;
            case PipelineDebugCommandId.Disable:
                debugger.DisableBreakpoint(command.Target);
                break;
            case PipelineDebugCommandId.Enable:
                debugger.EnableBreakpoint(command.Target);
                break;
            case PipelineDebugCommandId.Set:
                debugger.SetBreakpoint(command.Target);
                break;
            case PipelineDebugCommandId.Remove:
                debugger.RemoveBreakpoint(command.Target);
                break;
            case PipelineDebugCommandId.Reset:
                debugger.RemoveAllBreakpoints();
                break;
            default:
                _logger.LogWarning("Unrecognized debugger command <{CommandId}>", command.CommandId);
                break;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns false when the pipeline is empty and was only marked complete, and true once the
    /// run, alert loop and debug loop are started.
    /// </summary>
    private async Task<bool> ExecuteEntryPointAsync(PipelineCompilerOptions options)
    {
        try
        {
            // Pipeline alert dispatcher
            var alertDispatcher = new PipelineAlertDispatcher(JobEventStream);
            // Capture Orleans' current scheduler
            var orleansTaskScheduler = TaskScheduler.Current;
            // Get topology
            var topology = await _pipelineRepository.GetAsync(Job.PipelineId, CancellationToken.None);
            // Don't start empty pipelines
            if (topology.Operators.Count == 0 || topology.Pipes.Count == 0)
            {
                // A topology with no operators or no pipes never runs; for example 3 operators and
                // 0 pipes mark the job Completed and return false.
                await UpdateAsync(job => job.Complete());

                return false;
            }
            // Cancellation
            CancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(GrainCancellationTokenSource.Token);
            // Create job context
            JobContext = new RuntimePipelineContext(Job.Id, topology.Id, GrainFactory, alertDispatcher, _logger, CancellationTokenSource.Token);
            // Copied into a local so the thread-pool lambda below uses this value instead of
            // reading the grain property off the grain's scheduler.
            var grainContext = GrainContext;
            // The alert queue subscribes before the job starts and runs until the job's final
            // status, so alerts raised at the start and the end of a run are stored as well.
            var alerts = AlertTask = ProcessAlertsAsync(GrainCancellationTokenSource.Token);

            // Set status
            await UpdateAsync(job => job.Start());

            // Spin up job
            var task = Task.Run(async () =>
            {
                // Clear request context from Orleans request (otherwise contention for context)
                RequestContext.Clear();
                // The debugger lives only as long as this lambda; the using block disposes it when
                // the pipeline returns or throws.
                using var debugger = new RuntimePipelineDebugger(_logger, JobContext.DebugEventChannel);
                JobContext.AttachDebugger(debugger);

                var pipelineLoader = new PipelineExecutor(_loggerFactory, grainContext, _moduleRegistry);
                var executionOptions = new PipelineExecutionOptions()
                {
                    Debug = options.Debug,
                    MaximumDegreeOfParallelism = -1 // Max
                };
                // Execute
                await pipelineLoader.ExecuteAsync(JobContext, topology, executionOptions, CancellationTokenSource.Token);
            }).ContinueWith((task, _) => OnJobComplete(task), null, CancellationToken.None, TaskContinuationOptions.None, orleansTaskScheduler);

            // JobTask joins three tasks: the pipeline run with its completion handler, the alert
            // loop and the debug event loop, so awaiting JobTask waits until the run has been
            // finalized and both loops have drained.
            JobTask = Task.WhenAll(task.Unwrap(), alerts, ProcessDebugEventsAsync(CancellationTokenSource.Token));

            // Reached as soon as the tasks are started, without waiting for any of them.
            return true;
        }
        catch (Exception)
        {
            // Any failure while setting up the run faults the job first, then surfaces to the
            // caller as a PipelineException.
            await FaultAsync("Failed to execute pipeline");
            
            throw new PipelineException("Failed to execute pipeline");
        }
    }

    private async Task OnJobComplete(Task task)
    {
        // Only an exception counts as a fault: a run that ends cancelled has no Exception, so it
        // is later marked Complete unless a cancel is in progress.
        var faulted = task.Exception is not null;

        try
        {
            if (faulted)
            {
                _logger.LogError(task.Exception, "Job completed with an exception");
                // The alert is pushed while JobContext is still set and before the final status,
                // so the alert loop is still subscribed and stores it.
                PushAlert(PipelineAlertSeverity.Error, "Job completed with one or more errors");
            }
        }
        finally
        {
            // Stop operators
            await CancellationTokenSource!.CancelAsync();

            try
            {
                // Skip update if grain is cancelling or a cancel request is under way: that request
                // sets the final status
                if (!GrainCancellationTokenSource.IsCancellationRequested && Job.Status is not PipelineJobStatus.Cancelling)
                {
                    if (faulted)
                    {
                        await UpdateAsync(job => job.Fault());
                    }
                    else
                    {
                        await UpdateAsync(job => job.Complete());
                    }
                }
                
                JobContext!.DetachDebugger();
            }
            finally
            {
                // Clearing these fields marks the grain as not running, so CanExecute, ResumeAsync
                // and DeactivateIfNotRunning treat it as idle.
                CancellationTokenSource?.Dispose();
                CancellationTokenSource = null;
                JobTask = null;
                JobContext = null;
            }

            DeactivateOnIdle();
        }
    }

    /// <summary>
    /// Forwards each debugger event from the run's channel to the per-job debug stream until the
    /// run token is cancelled in OnJobComplete.
    /// </summary>
    private async Task ProcessDebugEventsAsync(CancellationToken cancellationToken)
    {
        _logger.LogTrace("Processing job event queue for <{JobId}>", Job.Id);

        try
        {
            // Process debugger events for UI
            await foreach (var @event in JobContext!.DebugEventChannel.Reader.ReadAllAsync(cancellationToken))
            {
                await JobDebuggerStream.PublishAsync(@event);
            }
        }
        catch (Exception ex) when (ex is TaskCanceledException or OperationCanceledException)
        {
            _logger.LogTrace(ex, "Canceled event processing for job <{JobId}>", Job.Id);
        }
        catch (Exception ex)
        {
            // Errors are logged instead of rethrown, so a failing debug loop does not fault
            // JobTask.
            _logger.LogError(ex, "Unhandled debug event stream error");
        }

    }

    /// <summary>
    /// Subscribes to this job's event stream with the grain token, so only a final status event or
    /// deactivation ends it, not the run token.
    /// </summary>
    private async Task ProcessAlertsAsync(CancellationToken cancellationToken)
    {
        _logger.LogTrace("Processing alert queue for job <{JobId}>", Job.Id);

        try
        {
            // Process alert events
            await foreach (var @event in JobEventStream.SubscribeAsync(cancellationToken).ConfigureAwait(false))
            {
                // Only alert events are persisted. Status-change events published on the same
                // stream by UpdateAsync are skipped here, up to the final one or a cancel, which
                // ends the run.
                if (@event is AlertPipelineJobEvent alertEvent)
                {
                    await DispatchAlertAsync(alertEvent.Alert, cancellationToken);
                }
                else if (@event is StatusChangedPipelineJobEvent { Status: PipelineJobStatus.Completed or PipelineJobStatus.Faulted or PipelineJobStatus.Cancelling or PipelineJobStatus.Cancelled })
                {
                    // For example, a Queued to Running event is skipped, while Running to
                    // Completed ends the loop.
                    break;
                }
            }
        }
        catch (Exception ex) when (ex is TaskCanceledException or OperationCanceledException)
        {
            _logger.LogTrace(ex, "Canceled alert processing for job <{JobId}>", Job.Id);
        }
    }

    /// <summary>
    /// The counter is incremented before the insert, so the in-memory summary counts an alert even
    /// if storing it fails.
    /// </summary>
    private async ValueTask DispatchAlertAsync(PipelineAlert alert, CancellationToken cancellationToken)
    {
        try
        {
            // Increment severity counter
            Job.AlertSummary[alert.Severity].Increment();
            // Insert into database
            await _pipelineAlertRepository.InsertPipelineAlertAsync(alert, cancellationToken);
        }
        catch (Exception ex) when (ex is TaskCanceledException or OperationCanceledException)
        {
            // Ignore
        }
        catch (Exception ex)
        {
            // Publish error
            _logger.LogError(ex, "Failed to issue alert: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Alerts go through the run context onto the job event stream, where ProcessAlertsAsync picks
    /// them up and stores them.
    /// </summary>
    private void PushAlert(PipelineAlertSeverity severity, string message)
    {
        // Before a run has set up its job context (the pipeline lookup failed, say) there is no
        // job to alert, and the caller goes on to fault the job.
        JobContext?.Alert(severity, message);
    }

    /// <summary>
    /// Order matters: the alert is pushed while a context may still exist, the job moves to
    /// Faulting, the run is cancelled and awaited, and the finally always ends at Fault.
    /// </summary>
    private async Task FaultAsync(string? message = null)
    {
        _logger.LogTrace("Job {JobId} faulted", Job.Id);

        if (message is not null)
        {
            PushAlert(PipelineAlertSeverity.Error, message);
        }

        try
        {
            // Set job status to failing
            await UpdateAsync(job => job.Faulting());

            await CancelOperatorExecutionAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update job status to <{JobStatus}>", PipelineJobStatus.Faulted);
        }
        finally
        {
            // Set job status to failed
            await UpdateAsync(job => job.Fault());
        }
    }

    /// <summary>
    /// Stored summaries replace the entry for their severity; severities with no stored summary
    /// keep their current entry.
    /// </summary>
    private async ValueTask GetAlertSummaryAsync()
    {
        foreach (var summary in await _pipelineAlertRepository.GetAlertSummaryAsync(Job.Id, CancellationToken.None))
        {
            Job.AlertSummary[summary.Severity] = summary;
        }
    }

    /// <summary>
    /// Cancels the run token and awaits JobTask, which includes OnJobComplete and both loops, so
    /// when this returns the run has been fully finalized.
    /// </summary>
    private async Task CancelOperatorExecutionAsync()
    {
        try
        {
            if (CancellationTokenSource is not null)
            {
                // Cancel all operators
                await CancellationTokenSource.CancelAsync();
            }

            if (JobTask is not null)
            {
                // Wait for job to finish
                await JobTask;
            }

        }
        catch (Exception ex) when (ex is not OperationCanceledException or TaskCanceledException)
        {
            _logger.LogError(ex, "Failed to wait for job completion");
        }
        finally
        {
            // OnJobComplete usually has already disposed and nulled the source; this covers the
            // case where no run task was awaited.
            CancellationTokenSource?.Dispose();
            CancellationTokenSource = null;
        }
    }

    /// <summary>
    /// Applies the action to the in-memory Job, saves the whole job, and only when the status
    /// actually changed publishes to both streams and notifies the supervisor. For example, Running
    /// to Completed publishes one event, while applying Fault to an already Faulted job only saves
    /// it.
    /// </summary>
    private async Task UpdateAsync(Action<PipelineJob> action)
    {
        try
        {
            // Take snapshot
            var previousStatus = Job.Status;
            // Perform action
            action(Job);
            // Take snapshot
            var currentStatus = Job.Status;
            // Update job (completed)
            await _pipelineJobRepository.UpdateAsync(Job);

            // Notify job status change
            if (previousStatus != currentStatus)
            {
                _logger.LogTrace("Job <{JobId}> transitioned status from {PreviousStatus} -> {CurrentStatus}", Job.Id, previousStatus, currentStatus);
                // The lifecycle service is notified in the finally, so it hears about the change
                // even when publishing or the supervisor call throws.
                try
                {
                    // Notify job stream of job status change
                    var statusChangedEvent = new StatusChangedPipelineJobEvent(Job.Id, Job.PipelineId, previousStatus, currentStatus);

                    await JobEventStream.PublishAsync(statusChangedEvent);
                    await GlobalJobEventStream.PublishAsync(statusChangedEvent);
                    // Notify supervisor of job update
                    await Supervisor.UpdateJobAsync(Job);
                }
                finally
                {
                    await _jobLifecycleService.NotifyAsync(Job.Id, currentStatus);
                }
            }
        }
        catch (Exception ex)
        {
            // Every error is logged and swallowed, so callers never see a failed update, and the
            // in-memory Job keeps the new status even if saving it failed.
            _logger.LogError(ex, "Error updating job status");
        }
    }

    private bool CanResume()
    {
        return Job.Status switch
        {
            PipelineJobStatus.Failed or PipelineJobStatus.Running => true,
            _ => false,
        };
    }

    private bool CanCancel()
    {
        return Job.Status switch
        {
            PipelineJobStatus.Queued or PipelineJobStatus.Running => true,
            _ => false,
        };
    }

    /// <summary>
    /// Both conditions must hold: no run is live in this activation and the job is still Queued.
    /// </summary>
    private bool CanExecute()
    {
        // Can only run if job task is not running
        if (JobTask is not null)
        {
            return false;
        }
        // Can only run if job is in a "ready" state
        return Job.Status is PipelineJobStatus.Queued;
    }

    /// <inheritdoc />
    [Authorize(Admin = true)]
    public Task<Immutable<IReadOnlyDictionary<string, string>>> GetMemorySnapshotAsync()
    {
        try
        {
            // The dictionary is copied so the caller gets a snapshot, and the Immutable wrapper
            // lets Orleans pass it without copying it again.
            return Task.FromResult<Immutable<IReadOnlyDictionary<string, string>>>(new Dictionary<string, string>(_memory).AsImmutable<IReadOnlyDictionary<string, string>>());
        }
        finally
        {
            DeactivateIfNotRunning();
        }
    }

    /// <inheritdoc />
    [Authorize(Admin = true)]
    public Task<string?> ReadMemoryAsync(string key)
    {
        try
        {
            // A missing key returns null rather than throwing.
            if (_memory.TryGetValue(key, out var value))
            {
                return Task.FromResult<string?>(value);
            }

            return Task.FromResult<string?>(null);
        }
        finally
        {
            DeactivateIfNotRunning();
        }
    }

    /// <inheritdoc />
    [Authorize(Admin = true)]
    public Task WriteMemoryAsync(string key, string value)
    {
        try
        {
            // Overwrites any existing value; written memory lasts only until the grain
            // deactivates, which happens once the call ends when no run is live.
            _memory[key] = value;

            return Task.CompletedTask;
        }
        finally
        {
            DeactivateIfNotRunning();
        }
    }

    /// <summary>
    /// A run counts as live while the run token source is set; otherwise deactivation is requested,
    /// which Orleans carries out once the grain is idle.
    /// </summary>
    private void DeactivateIfNotRunning()
    {
        if (CancellationTokenSource is not null)
        {
            return;
        }

        DeactivateOnIdle();
    }

    internal static void ConfigureChannelOptions(BoundedChannelOptions options)
    {
        // Bounded to 100 items; in Wait mode a writer waits for room instead of dropping items.
        options.Capacity = 100;
        options.FullMode = BoundedChannelFullMode.Wait;
    }

    #region IDisposable
    /// <inheritdoc />
    public void Dispose()
    {

        if (JobTask is not null)
        {
            // Blocks synchronously until the run, its completion handler and both loops have
            // finished, then disposes the task.
            JobTask.Wait();
            JobTask.Dispose();
        }

        // The debugger, the run token source and the grain token source are disposed in that
        // order; each null-conditional call skips whatever a finished run already cleared.
        JobContext?.Debugger?.Dispose();
        CancellationTokenSource?.Dispose();
        GrainCancellationTokenSource.Dispose();
    }


    #endregion
}
