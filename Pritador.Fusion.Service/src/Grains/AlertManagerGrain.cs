/*
 * Stores system alerts for administrators and sends each dispatched alert out on a broadcast
 * stream. On activation the grain opens a stream keyed by its own primary key inside the alert
 * namespace. DispatchAsync publishes to that stream and then records the alert through the
 * repository. The admin-only methods list, fetch, acknowledge and delete stored alerts. Besides
 * the stream handle no state is kept, so every query goes straight to the repository.
 */
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Attributes;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Events;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Streaming;
using Pritador.Fusion.Service.Persistence;
using Orleans.Concurrency;
using Orleans.Streams;

namespace Pritador.Fusion.Service.Grains;

public sealed class AlertManagerGrain : Orleans.Grain, IAlertManagerGrain
{
	public AlertManagerGrain(IAlertRepository alertRepository)
	{
		this.alertRepository = alertRepository;
	}

	private IAlertRepository alertRepository;

	private IBroadcastStream<AlertDispatchEvent> AlertStream { get; set; }

	public override Task OnActivateAsync(CancellationToken cancellationToken)
	{
		// The stream handle is resolved once per activation and reused by every DispatchAsync call
		// on it.
		AlertStream = this.GetStream<AlertDispatchEvent>(BroadcastStreamId.Create(Constants.AlertNamespace, this.GetPrimaryKey())); return Task.CompletedTask;
	}

	[Authorize(Admin = true)]
	public async Task<Immutable<AlertIndex>> GetIndexAsync(DateTime? cutoff, CancellationToken cancellationToken)
	{
		AlertIndex alerts = new(await alertRepository.GetAllUnacknowledgedAsync(cutoff, cancellationToken));
		return alerts.AsImmutable();
	}

	[Authorize(Admin = true)]
	public async Task AcknowledgeAllAsync(DateTime cutoff, CancellationToken cancellationToken)
	{
		// The acknowledgement stamp comes from the server's UTC clock and is passed alongside the
		// caller's cutoff.
		await alertRepository.AcknowledgeAllAsync(cutoff, DateTime.UtcNow, cancellationToken);
	}

	[Authorize(Admin = true)]
	public async Task AcknowledgeAsync(Guid[] ids, CancellationToken cancellationToken)
	{
		await alertRepository.AcknowledgeAsync(ids, DateTime.UtcNow, cancellationToken);
	}

	public async Task DispatchAsync(Immutable<Alert> alert, CancellationToken cancellationToken)
	{
		// Note: The stream is unreliable, so the alert is recorded in the finally block even if publishing fails.
		try
		{
			// If publishing throws, that exception still reaches the caller, but only after the
			// repository write below completes.
			await AlertStream.PublishAsync(new AlertDispatchEvent(alert.Value)).ConfigureAwait(false);
		}
		finally
		{
			// Add the alert to the alert repository.
			await alertRepository.PutAsync(alert.Value, cancellationToken);
		}
	}

	[Authorize(Admin = true)]
	public async Task<Immutable<Alert?>> GetAlertAsync(Guid id, CancellationToken cancellationToken)
	{
		// When no alert matches the id, the result wraps null; the ! only silences the nullable
		// warning.
		return (await alertRepository.GetAsync(id, cancellationToken)).AsImmutable()!;
	}

	[Authorize(Admin = true)]
	public async Task DeleteAlertsAsync(DateTime cutoff, CancellationToken cancellationToken)
	{
		await alertRepository.DeleteAsync(cutoff, cancellationToken);
	}
}
