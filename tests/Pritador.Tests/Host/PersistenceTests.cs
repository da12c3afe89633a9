/*
 * Stores, reads, updates, copies and deletes pipelines through the grains, runs an empty pipeline
 * as a job, and writes grain state directly through the host's IGrainStorage. All tests share the
 * collection's running host, so each one creates fresh Guids and looks up only its own entries in
 * the shared index. The grain tests call SignIn first so later calls carry the access token. The
 * storage test resolves IGrainStorage from the host's services and makes no grain calls.
 */
using Microsoft.Extensions.DependencyInjection;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Grains;

namespace Pritador.Tests.Host;

/// <summary>
/// The Sqlite repositories written for the host, through the grains that use them.
/// </summary>
[Collection(ClusterCollection.Name)]
public sealed class PersistenceTests(ClusterFixture cluster)
{
    /// <summary>
    /// The rows count, the metadata value and the dashboard Guid are given as typed values but come
    /// back as strings, as the assertions below show.
    /// </summary>
    private static PipelineTopology CreateTopology(string name)
    {
        // Fresh ids on each call mean two topologies built here never share operator ids, which
        // the copy check relies on.
        Guid source = Guid.NewGuid(), sink = Guid.NewGuid();
        return new PipelineTopology.Builder()
            .Id(Guid.NewGuid())
            .EntryPoint(source)
            .Metadata("name", name)
            .Metadata("description", name + " description")
            .WithOperator(op => op.Id(source).Kind("tests/source").Configure("rows", 3).Metadata("x", 10))
            .WithOperator(op => op.Id(sink).Kind("tests/sink").Configure("dashboardId", Guid.Empty))
            .WithPipe(pipe => pipe.Source(source).Sink(sink).Selector(1))
            .Build();
    }

    [Fact]
    public async Task Pipeline_StoredWhole_UpdatedCopiedAndDeleted()
    {
        cluster.SignIn();
        var store = cluster.Grains.GetGrain<IPipelineStoreGrain>(Guid.Empty);
        var topology = CreateTopology("stored");

        await store.AddAsync(topology, default);

        // The index takes Name and Description from the "name" and "description" metadata;
        // DateLastExecuted stays null until a job has run.
        var item = (await store.GetAllAsync()).Value.Items.Single(x => x.Id == topology.Id);
        Assert.Equal(("stored", "stored description", (DateTime?)null), (item.Name, item.Description, item.DateLastExecuted));

        var pipeline = cluster.Grains.GetGrain<IPipelineGrain>(topology.Id);
        var read = (await pipeline.GetAsync()).Value;
        Assert.Equal(topology.EntryPointId, read.EntryPointId);
        Assert.Equal(topology.Operators.Select(x => (x.Id, x.Kind)), read.Operators.Select(x => (x.Id, x.Kind)));
        Assert.Equal("3", read.Operators[0].Configuration["rows"]);
        Assert.Equal("10", read.Operators[0].Metadata["x"]);
        var pipe = Assert.Single(read.Pipes);
        // The pipe keeps its own id and its source, sink and selector 1.
        Assert.Equal((topology.Pipes[0].Id, topology.Operators[0].Id, topology.Operators[1].Id, 1), (pipe.Id, pipe.SourceId, pipe.SinkId, pipe.Selector));

        // An update replaces the operators, pipes and metadata.
        var updated = new PipelineTopology.Builder().CopyFrom(CreateTopology("renamed")).Id(topology.Id).Build();
        await pipeline.UpdateAsync(updated);
        // CopyAsync returns the new pipeline's id; the copy is named after the updated topology
        // with " (copy)" appended.
        var copyId = await pipeline.CopyAsync();

        var index = (await store.GetAllAsync()).Value.Items;
        Assert.Equal("renamed", index.Single(x => x.Id == topology.Id).Name);
        Assert.Equal("renamed (copy)", index.Single(x => x.Id == copyId).Name);
        var copy = (await cluster.Grains.GetGrain<IPipelineGrain>(copyId).GetAsync()).Value;
        Assert.Equal(2, copy.Operators.Count);
        // An empty intersection shows the copy received new operator ids instead of reusing the
        // updated ones.
        Assert.Empty(copy.Operators.Select(x => x.Id).Intersect(updated.Operators.Select(x => x.Id)));

        await pipeline.DeleteAsync();
        Assert.DoesNotContain((await store.GetAllAsync()).Value.Items, x => x.Id == topology.Id);
    }

    [Fact]
    public async Task EmptyPipeline_RunsToCompletion_JobAndExecutionDateRecorded()
    {
        cluster.SignIn();
        var store = cluster.Grains.GetGrain<IPipelineStoreGrain>(Guid.Empty);
        // This topology has no operators and no entry point, only a name.
        var topology = new PipelineTopology.Builder().Id(Guid.NewGuid()).Metadata("name", "empty").Build();
        await store.AddAsync(topology, default);

        var job = await cluster.Grains.GetGrain<IPipelineSupervisorGrain>(Guid.Empty)
            .ExecuteAsync(topology.Id, new PipelineExecutionOptions(), default);

        var jobGrain = cluster.Grains.GetGrain<IPipelineJobGrain>(job.Id);
        // The status is polled every 100 ms for at most 20 seconds; only Completed ends the loop
        // early, so a failed job waits out the deadline before the assertion fails.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while ((await jobGrain.GetAsync()).Status != PipelineJobStatus.Completed && DateTime.UtcNow < deadline)
        {
            await Task.Delay(100);
        }

        Assert.Equal(PipelineJobStatus.Completed, (await jobGrain.GetAsync()).Status);
        // A finished run sets DateLastExecuted in the store's index.
        Assert.NotNull((await store.GetAllAsync()).Value.Items.Single(x => x.Id == topology.Id).DateLastExecuted);

        // Finished jobs leave the active list and are removed with the history.
        await cluster.Grains.GetGrain<IPipelineSupervisorGrain>(Guid.Empty).HideInactiveJobsAsync();
        Assert.DoesNotContain(await cluster.Grains.GetGrain<IPipelineSupervisorGrain>(Guid.Empty).GetActiveJobsAsync(default), x => x.Id == job.Id);
    }

    [Fact]
    public async Task GrainStorage_WritesAStateBackToAnEarlierValue_AndAfterAClear()
    {
        // The storage is taken from the host's services, so no grain call is involved and no
        // sign-in is needed.
        var storage = cluster.Services.GetRequiredService<Orleans.Storage.IGrainStorage>();
        var grain = Orleans.Runtime.GrainId.Create("tests", Guid.NewGuid().ToString("N"));
        // Each read uses a new GrainState so the value comes from storage, not from the object
        // reused for the writes.
        async Task<string?> ReadAsync()
        {
            var fresh = new Orleans.GrainState<string>();
            await storage.ReadStateAsync("state", grain, fresh);
            return fresh.State;
        }

        var state = new Orleans.GrainState<string> { State = "A" };
        await storage.WriteStateAsync("state", grain, state);
        // The read refreshes the state object's ETag from storage before the same object is
        // written twice more.
        await storage.ReadStateAsync("state", grain, state);
        state.State = "B";
        await storage.WriteStateAsync("state", grain, state);
        state.State = "A";
        await storage.WriteStateAsync("state", grain, state);
        // Writing A, then B, then A again must leave A stored, so a value equal to an earlier one
        // is still written.
        Assert.Equal("A", await ReadAsync());

        // The test expects the write that follows the clear to store A again using the same state
        // object.
        await storage.ClearStateAsync("state", grain, state);
        await storage.WriteStateAsync("state", grain, state);
        Assert.Equal("A", await ReadAsync());
    }
}
