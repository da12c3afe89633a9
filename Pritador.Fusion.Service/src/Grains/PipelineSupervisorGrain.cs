/*
 * Supervises pipeline jobs by keeping an in-memory list of active jobs, which is loaded from the
 * job repository on activation and reloaded after job history is deleted or inactive jobs are
 * hidden. ExecuteAsync checks that the pipeline exists, stores a pending job and publishes a
 * creation event. It then runs the job grain and updates the pipeline's execution date.
 * UpdateJobAsync and NotifyJobDeletedAsync add, replace or remove list entries. InitializeAsync
 * may succeed once per activation: it either resumes the loaded jobs or, without the auto-start
 * license, cancels and drops them.
 */
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Attributes;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Licensing;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Infrastructure.Streaming;
using Pritador.Fusion.Service.Persistence;
using Pritador.Fusion.Service.Services;
using Microsoft.Extensions.Logging;
using Orleans;

namespace Pritador.Fusion.Service.Grains;

public class PipelineSupervisorGrain : Grain, IPipelineSupervisorGrain
{
	private readonly IPipelineRepository _pipelines;
	private readonly IPipelineJobRepository _jobs;
	private readonly ILicenseService _licenseService;
	private readonly IPipelineAlertRepository _pipelineAlerts;
	private readonly ILogger? _logger;

	public PipelineSupervisorGrain(IPipelineRepository pipelines, IPipelineJobRepository jobs, ILoggerFactory loggerFactory, ILicenseService licenseService, IPipelineAlertRepository pipelineAlerts)
	{
		_pipelines = pipelines;
		_jobs = jobs;
		_licenseService = licenseService;
		_pipelineAlerts = pipelineAlerts;
		_logger = loggerFactory.CreateLogger<PipelineSupervisorGrain>();
		ActiveJobs = new List<PipelineJob>();
	}

	/// <summary>
	/// Holds the jobs the repository reports as active. FetchAsync replaces it wholesale,
	/// UpdateJobAsync upserts into it, and NotifyJobDeletedAsync and CancelActiveJobsAsync remove
	/// from it.
	/// </summary>
	private List<PipelineJob> ActiveJobs { get; }

	/// <summary>
	/// This flag lives on the activation only, so a new activation starts with it false again.
	/// </summary>
	private bool Initialized { get; set; }

	/// <summary>
	/// Loads the active job list before any call is served, so InitializeAsync has jobs to resume.
	/// </summary>
	public override Task OnActivateAsync(CancellationToken cancellationToken)
	{
		return FetchAsync();
	}

	[Authorize(Admin = true)]
	public async Task InitializeAsync()
	{
		// A second call throws instead of resuming the same jobs twice.
		if (Initialized)
		{
			_logger!.LogError("Pipeline supervisor already initialized");
			throw new InvalidOperationException();
		}

		Initialized = true;
		await ResumeActiveJobsAsync();
	}

	[Authorize(Admin = true)]
	public async Task<PipelineJob> ExecuteAsync(Guid pipelineId, PipelineExecutionOptions options, CancellationToken cancellationToken)
	{
		_logger!.LogInformation("Creating job for pipeline <{PipelineId}>", pipelineId);

		options ??= new PipelineExecutionOptions();
		// The pipeline is fetched only to confirm it exists; a missing ID throws before any job
		// record is written.
		var pipeline = await _pipelines.GetAsync(pipelineId, cancellationToken)
			?? throw new PipelineException($"Could not find pipeline with ID <{pipelineId}>");

		var job = await StartJobAsync(pipelineId, options, cancellationToken);

		// Resolve job result and return
		return await job.GetAsync();
	}

	[Authorize(Admin = true)]
	public Task<ICollection<PipelineJob>> GetActiveJobsAsync(CancellationToken cancellationToken)
	{
		// Returns a copy, so callers do not see later changes to the grain's list.
		return Task.FromResult<ICollection<PipelineJob>>(new List<PipelineJob>(ActiveJobs));
	}

	/// <summary>
	/// Deletes each active job of the pipeline through its job grain first, then removes every
	/// stored job record for the pipeline, including finished ones.
	/// </summary>
	[Authorize(Admin = true)]
	public async Task DeleteAllJobsAsync(Guid pipelineId, CancellationToken cancellationToken)
	{
		// Cancel any ongoing jobs
		await Task.WhenAll(ActiveJobs
			.Where(job => job.PipelineId == pipelineId)
			.Select(job => GetJobGrain(job.Id).DeleteAsync())
		);

		// Remove all job entries
		await _jobs.DeleteAllByPipelineIdAsync(pipelineId);
	}

	[Authorize(Admin = true)]
	public ValueTask NotifyJobDeletedAsync(Guid id)
	{
		// An unknown ID removes nothing.
		ActiveJobs.RemoveAll(x => x.Id == id);
		return default;
	}

	/// <summary>
	/// A null pipelineId cancels every active job. Entries are not removed from the list here.
	/// </summary>
	[Authorize(Admin = true)]
	public async Task CancelAllJobsAsync(Guid? pipelineId)
	{
		// Cancel any incomplete jobs
		var jobs = pipelineId != null
			? ActiveJobs.Where(job => job.PipelineId == pipelineId)
			: ActiveJobs;

		if (pipelineId != null)
		{
			_logger!.LogTrace("Cancelling all jobs for pipeline <{PipelineId}>", pipelineId.Value);
		}
		else
		{
			_logger!.LogTrace("Cancelling all jobs");
		}

		await Task.WhenAll(jobs.Select(job => GetJobGrain(job.Id).CancelAsync()));
	}

	/// <summary>
	/// Stores the job as Pending with its three timestamps set to the same time. It then publishes
	/// the creation event on the shared Guid.Empty stream and on the job's own stream.
	/// </summary>
	private async Task<IPipelineJobGrain> StartJobAsync(Guid pipelineId, PipelineExecutionOptions options, CancellationToken cancellationToken)
	{
		// Create new job entry
		var jobId = Guid.NewGuid();

		_logger!.LogInformation("Starting job <{JobId}>", jobId);

		var now = DateTime.UtcNow;
		var job = new PipelineJob(
			jobId,
			pipelineId,
			PipelineJobStatus.Pending,
			now,
			now,
			now,
			null,
			null
		);

		// If saving fails, no event is published and no job grain is run.
		await _jobs.AddAsync(job);

		// Create job grain
		var jobGrain = GetJobGrain(jobId);

		try
		{
			// Notify pipeline watchers
			var stream = this.GetStream<PipelineJobEvent>(BroadcastStreamId.Create(Constants.PipelineEventNamespace, jobId));
			var eventData = new CreatedPipelineJobEvent(jobId, pipelineId, now);

			await this.GetStream<PipelineJobEvent>(BroadcastStreamId.Create(Constants.PipelineEventNamespace, Guid.Empty)).PublishAsync(eventData);

			await stream.PublishAsync(eventData);

			// Start executing job
			await jobGrain.ExecuteAsync(options, cancellationToken);

			// Update previous execution date for pipeline
			await GrainFactory.GetGrain<IPipelineGrain>(pipelineId).UpdateExecutionAsync(cancellationToken);
		}
		catch (Exception ex)
		{
			// Failures in publishing, execution or the execution-date update are logged and
			// rethrown, and the stored Pending record is left as it is.
			_logger.LogError(ex, "Failed to execute job");
			throw;
		}

		return jobGrain;
	}

	[Authorize(Admin = true)]
	public async Task HideInactiveJobsAsync()
	{
		_logger!.LogInformation("Hiding inactive jobs...");
		await FetchAsync();
	}

	[Authorize(Admin = true)]
	public async Task DeleteJobHistoryAsync(DateTime cutoff, CancellationToken cancellationToken)
	{
		await _jobs.DeleteHistoryAsync(cutoff, cancellationToken);

		// Re-fetch active jobs
		await FetchAsync();
	}

	[Authorize(Admin = true)]
	public async Task DeleteJobAlertsAsync(DateTime cutoff, CancellationToken cancellationToken)
	{
		await _pipelineAlerts.DeleteAsync(cutoff, cancellationToken);
	}

	/// <summary>
	/// Runs only from InitializeAsync. Without the auto-start license, the loaded jobs are
	/// cancelled and cleared instead of resumed.
	/// </summary>
	private async Task ResumeActiveJobsAsync()
	{
		// Verify license
		if (!await _licenseService.QueryAsync(LicenseEvaluation.CanAutoStartFlows))
		{
			_logger!.LogWarning("Rejected resuming {ActiveJobCount} active job(s) due to inactive license", ActiveJobs.Count);
			await CancelActiveJobsAsync();
			return;
		}

		// Resume active jobs
		await ResumeActiveJobsAsyncCore();
	}

	/// <summary>
	/// The list is cleared only after the fetch completes, so a failed fetch leaves the old list
	/// intact.
	/// </summary>
	private async Task FetchAsync()
	{
		var activeJobs = await _jobs.GetActiveAsync();
		ActiveJobs.Clear();
		ActiveJobs.AddRange(activeJobs);
	}

	private IPipelineJobGrain GetJobGrain(Guid id)
	{
		return GrainFactory.GetGrain<IPipelineJobGrain>(id);
	}

	[Authorize(Admin = true)]
	public ValueTask UpdateJobAsync(PipelineJob job)
	{
		// Upsert by job ID: an unknown job is appended, and a known one is replaced in place.
		var index = ActiveJobs.FindIndex(x => x.Id == job.Id);
		if (index < 0)
		{
			ActiveJobs.Add(job);
		}
		else
		{
			ActiveJobs[index] = job;
		}
		return default;
	}

	/// <summary>
	/// Cancellation errors are logged, not thrown. The finally block empties the list even when a
	/// cancel fails, so nothing is resumed later.
	/// </summary>
	private async ValueTask CancelActiveJobsAsync()
	{
		// Cancel jobs in parallel
		try
		{
			await Task.WhenAll(ActiveJobs.Select(job => GetJobGrain(job.Id).CancelAsync()));
		}
		catch (Exception ex)
		{
			_logger!.LogError(ex, "Failed to cancel previously active jobs");
		}
		finally
		{
			// Clear from active jobs, so they do not get resumed
			ActiveJobs.Clear();
		}
	}

	private async ValueTask ResumeActiveJobsAsyncCore()
	{
		// Count cannot be negative, so this only catches an empty list.
		if (ActiveJobs.Count <= 0)
		{
			_logger!.LogInformation("No active jobs to resume...");
			return;
		}

		_logger!.LogInformation("Resuming {ActiveJobCount} active job(s)...", ActiveJobs.Count);

		// Fan off resume operations
		var tasks = ActiveJobs.Select(job => GetJobGrain(job.Id).ResumeAsync()).ToArray();

		// ToArray starts every resume call at once. If one fails, the error is logged and does not
		// stop the other resumes, which have already started.
		try
		{
			await Task.WhenAll(tasks);
		}
		catch (Exception ex)
		{
			_logger!.LogError(ex, "Resume failed for one or more job(s)");
		}
	}
}
