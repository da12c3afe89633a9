/*
 * Orleans grain that stores pipeline topologies through the pipeline repository for admin callers.
 * AddAsync stamps the creation and modification times, clears the last-executed time, then saves;
 * any repository failure is wrapped in an API exception. GetAllAsync returns the repository's
 * index wrapped as Immutable.
 */
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Attributes;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Pipelines;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Serialization;
using Pritador.Fusion.Service.Persistence;
using Orleans;
using Orleans.Concurrency;

namespace Pritador.Fusion.Service.Grains;

public class PipelineStoreGrain : Grain, IPipelineStoreGrain
{
	private readonly IPipelineRepository _pipelines;

	public PipelineStoreGrain(IPipelineRepository pipelines)
	{
		_pipelines = pipelines;
	}

	[Authorize(Admin = true)]
	public async Task AddAsync(PipelineTopology topology, CancellationToken cancellationToken)
	{
		// The time is read once so that a new topology gets identical created and modified dates.
		var now = DateTime.UtcNow;
		topology.DateCreated = now;
		topology.DateLastModified = now;
		topology.DateLastExecuted = null;

		// Create new pipeline
		try
		{
			await _pipelines.AddAsync(topology, cancellationToken);
		}
		catch (Exception ex)
		{
			throw ApiExceptionFactory.CreateNew(x => x
				.Code("00000")
				.Message("Failed to create pipeline")
				.WithException(ex)
			);
		}
	}

	[Authorize(Admin = true)]
	public async Task<Immutable<PipelineIndex>> GetAllAsync(CancellationToken cancellationToken)
	{
		return (await _pipelines.GetAllAsync(cancellationToken)).AsImmutable();
	}
}
