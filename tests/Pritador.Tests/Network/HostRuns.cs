using System.Text.Json.Nodes;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Tests.Host;

namespace Pritador.Tests.Network;

/// <summary>
/// Resources and pipelines through the host's grains, as a client creates and runs them (the
/// caller has signed in).
/// </summary>
internal static class HostRuns
{
    public static async Task<Guid> CreateResourceAsync(ClusterFixture cluster, string kind, Dictionary<string, string> configuration)
    {
        var id = Guid.NewGuid();
        await cluster.Grains.GetGrain<IResourceStoreGrain>(Guid.Empty)
            .CreateAsync(new Resource(id, kind + " test", kind, 1, DateTime.UtcNow, DateTime.UtcNow, configuration));
        return id;
    }

    /// <summary>Runs a command of the resource's handler through the resource grain; its answer as JSON.</summary>
    public static async Task<JsonNode> CommandAsync(ClusterFixture cluster, Guid resource, string name, params (string Key, string Value)[] parameters)
        => JsonNode.Parse(await cluster.Grains.GetGrain<IResourceGrain>(resource).CommandAsync(
            new ResourceCommand { Name = name, Parameters = parameters.ToDictionary(x => x.Key, x => x.Value) }))!;

    /// <summary>Polls until <paramref name="condition"/> holds, for at most 20 seconds.</summary>
    public static async Task<bool> UntilAsync(Func<Task<bool>> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                return false;
            }

            await Task.Delay(100);
        }

        return true;
    }

    public static Task<bool> UntilAsync(Func<bool> condition) => UntilAsync(() => Task.FromResult(condition()));

    public static async Task<PipelineJobStatus> FinishedAsync(IPipelineJobGrain job)
        => (await job.WaitForAsync(PipelineRun.IsFinished, 20)).Status;
}
