/*
 * Keeps one pipeline topology per grain key cached in memory and mirrors changes to the pipeline
 * repository. Activation loads the record by the grain's Guid key, and later calls read or edit
 * the cached Pipeline and then persist it. Deletion also asks the supervisor grain to remove the
 * pipeline's jobs.
 */
using System;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Attributes;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Service.Persistence;
using Orleans;
using Orleans.Concurrency;
using Orleans.Configuration;
using System.Threading;
using System.Threading.Tasks;

namespace Pritador.Fusion.Service.Grains;

public class PipelineGrain : Grain, IPipelineGrain
{
    private IPipelineRepository pipelines;

    public PipelineGrain(IPipelineRepository pipelines)
    {
        this.pipelines = pipelines;
    }

    private PipelineTopology Pipeline { get; set; }

    public override async Task OnActivateAsync(CancellationToken cancellationToken)
    {
        var id = this.GetPrimaryKey();
        // Pipeline holds the repository result for this key before any call arrives.
        var pipeline = await pipelines.GetAsync(id, cancellationToken);
        Pipeline = pipeline;
    }

    [AuthorizeAttribute(Admin = true)]
    public async Task UpdateAsync(PipelineTopology topology, CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;
        Pipeline = topology;
        Pipeline.DateLastModified = now;

        try
        {
            await pipelines.UpdateAsync(Pipeline, cancellationToken);
        }
        catch (Exception e)
        {
            // Failures resurface as API exceptions that keep only the original message.
            throw ApiExceptionFactory.CreateNew(x =>
            {
                x.Code("00000").Message(e.Message);
            });
        }
    }

    [AuthorizeAttribute(Admin = true)]
    public async Task DeleteAsync(CancellationToken cancellationToken = default)
    {
        // Keying by Guid.Empty makes every pipeline grain reach the same supervisor activation.
        var supervisor = GrainFactory.GetGrain<IPipelineSupervisorGrain>(Guid.Empty);
        var id = this.GetPrimaryKey();

        await supervisor.DeleteAllJobsAsync(id);
        await pipelines.DeleteAsync(id);
        // Drops this activation after the call, so the deleted topology is not served from memory
        // again.
        DeactivateOnIdle();
    }

    [AuthorizeAttribute(Admin = true)]
    public Task<Immutable<PipelineTopology>> GetAsync(CancellationToken cancellationToken = default)
    {
        // Immutable lets Orleans skip copying the cached object, so callers must not mutate it.
        return Task.FromResult(Pipeline.AsImmutable());
    }

    [AuthorizeAttribute(Admin = true)]
    public async Task UpdateExecutionAsync(CancellationToken cancellationToken = default)
    {
        Pipeline.DateLastExecuted = DateTime.UtcNow;
        // Only the execution timestamp is persisted; .Value is safe because it was assigned just
        // above.
        await pipelines.UpdateExecutionStatusAsync(
            this.Pipeline.Id,
            this.Pipeline.DateLastExecuted.Value,
            cancellationToken);
    }

    [AuthorizeAttribute(Admin = true)]
    public async Task<Guid> CopyAsync(CancellationToken cancellationToken)
    {
        var now = DateTime.UtcNow;
        var copy = new PipelineTopology.Builder()
            .CopyFrom(Pipeline)
            .DateCreated(now)
            .DateLastModified(now)
            .DateLastExecuted(null)
            .Build();

        // A name "Daily" becomes "Daily (copy)"; with no name the result is "??? (copy)".
        copy.Metadata["name"] = (copy.FindMetadataValue("name") ?? "???") + " (copy)";
        await pipelines.AddAsync(copy, cancellationToken);
        return copy.Id;
    }
}

[Orleans.GenerateSerializer]
public class PipelineJobState
{
    /// <summary>
    /// Id(0) fixes this property's serializer field identity.
    /// </summary>
    [Id(0)]
    public PipelineExecutionOptions ExecutionOptions { get; set; }
}
