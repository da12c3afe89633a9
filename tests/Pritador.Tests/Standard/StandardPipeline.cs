using Microsoft.Extensions.Logging;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Tests.Host;

namespace Pritador.Tests.Standard;

/// <summary>
/// A pipeline of std operators stored and run through the grains as a client does. What a test
/// wants to see is captured as CSV text: std/csv/encode, then std/log, whose message becomes an
/// Information alert of the job, read back from the job's stored alerts.
/// </summary>
public sealed class StandardPipeline
{
    private readonly PipelineTopology.Builder _builder = new PipelineTopology.Builder().Id(Guid.NewGuid());
    private readonly Dictionary<string, Guid> _ids = new();

    public Guid Id { get; } = Guid.NewGuid();

    /// <summary>Adds operator <paramref name="name"/>; the first one added is the entry point. Settings are "Key=Value".</summary>
    public StandardPipeline Op(string name, string kind, params string[] settings)
    {
        var id = _ids[name] = Guid.NewGuid();
        if (_ids.Count == 1) _builder.EntryPoint(id);
        _builder.WithOperator(o =>
        {
            o.Id(id).Kind(kind);
            foreach (var setting in settings)
            {
                var at = setting.IndexOf('=');
                o.Configure(setting[..at], setting[(at + 1)..]);
            }
        });
        return this;
    }

    /// <summary>A std/dataset operator; each column is "Name:ArrowTypeId:v1,v2,...".</summary>
    public StandardPipeline Dataset(string name, params string[] columns) => Op(name, "std/dataset", columns.SelectMany((column, i) =>
    {
        var parts = column.Split(':', 3);
        return new[] { $"Columns:{i}:Name={parts[0]}", $"Columns:{i}:ArrowTypeId={parts[1]}" }
            .Concat(parts[2].Split(',').Select((v, n) => $"Columns:{i}:Values:{n}={v}"));
    }).ToArray());

    public StandardPipeline Pipe(string source, string sink, int selector = -1)
    {
        _builder.WithPipe(p => p.Source(_ids[source]).Sink(_ids[sink]).Selector(selector));
        return this;
    }

    /// <summary>
    /// Captures what <paramref name="source"/> emits on <paramref name="selector"/> under
    /// <paramref name="key"/>. The trailing timer holds the job open a moment, so the job's alert
    /// loop stores the capture before the job completes.
    /// </summary>
    public StandardPipeline Capture(string source, string key, int selector = -1) =>
        Op("csv:" + key, "std/csv/encode", "IncludeHeaders=true", "RowDelimiter=\n", "DateFormat=O")
            .Op("log:" + key, "std/log", "Level=info", "Template=" + key + ":\n{{ input[\"Data\"][0] }}")
            .Op("hold:" + key, "std/timer", "IntervalMilliseconds=300", "Count=2")
            .Pipe(source, "csv:" + key, selector)
            .Pipe("csv:" + key, "log:" + key, 0)
            .Pipe("log:" + key, "hold:" + key);

    /// <summary>Notes under <paramref name="key"/> that <paramref name="source"/> emitted on <paramref name="selector"/>, whatever the batch.</summary>
    public StandardPipeline Mark(string source, string key, int selector) =>
        Op("mark:" + key, "std/log", "Level=info", "Template=" + key + ":\n")
            .Op("hold:" + key, "std/timer", "IntervalMilliseconds=300", "Count=2")
            .Pipe(source, "mark:" + key, selector)
            .Pipe("mark:" + key, "hold:" + key);

    public Guid this[string name] => _ids[name];

    /// <summary>Stores a resource of <paramref name="kind"/> with "Key=Value" settings, as a client creates one.</summary>
    public static async Task<Guid> CreateResourceAsync(ClusterFixture cluster, string kind, params string[] settings)
    {
        cluster.SignIn();
        var id = Guid.NewGuid();
        var configuration = settings.ToDictionary(x => x[..x.IndexOf('=')], x => x[(x.IndexOf('=') + 1)..]);
        await cluster.Grains.GetGrain<IResourceStoreGrain>(Guid.Empty)
            .CreateAsync(new Fusion.Infrastructure.Domain.Resources.Resource(id, kind, kind, 1, DateTime.UtcNow, DateTime.UtcNow, configuration));
        return id;
    }

    public async Task<Job> StartAsync(ClusterFixture cluster)
    {
        cluster.SignIn();
        var topology = _builder.Id(Id).Build();
        var job = await cluster.StartAsync(topology);
        return new Job(cluster, job.GetPrimaryKey());
    }

    public async Task<Job> RunAsync(ClusterFixture cluster)
    {
        var job = await StartAsync(cluster);
        await job.WaitAsync();
        return job;
    }

    public sealed class Job(ClusterFixture cluster, Guid id)
    {
        // The token of the sign-in that started the job, attached again to each of its calls.
        private readonly object? _token = Orleans.Runtime.RequestContext.Get("AccessToken");

        private IPipelineJobGrain Grain
        {
            get
            {
                Orleans.Runtime.RequestContext.Set("AccessToken", _token!);
                return cluster.Grains.GetGrain<IPipelineJobGrain>(id);
            }
        }

        public PipelineJobStatus Status { get; private set; }

        public (PipelineAlertSeverity Severity, string Message)[] Alerts { get; private set; } = [];

        public async Task WaitAsync(TimeSpan? timeout = null)
        {
            var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(30));
            do
            {
                await Task.Delay(100);
                Status = (await Grain.GetAsync()).Status;
            } while (Status is PipelineJobStatus.Initializing or PipelineJobStatus.Running && DateTime.UtcNow < deadline);
            await RefreshAsync();
        }

        public async Task CancelAsync()
        {
            await Grain.CancelAsync();
            await WaitAsync();
        }

        public async Task RefreshAsync() =>
            Alerts = (await Grain.GetAlertsAsync()).OrderBy(a => a.Timestamp).Select(a => (a.Severity, a.Message)).ToArray();

        /// <summary>Waits until <paramref name="count"/> batches are captured under key (for jobs that keep running).</summary>
        public async Task<string[][]> WaitForRowsAsync(string key, int count = 1)
        {
            for (var i = 0; i < 300 && AllRows(key).Length < count; i++)
            {
                await Task.Delay(100);
                await RefreshAsync();
            }

            return AllRows(key).Length >= count ? AllRows(key) : [Rows(key)];
        }

        private bool Has(string key) => Alerts.Any(a => a.Message.StartsWith(key + ":\n"));

        /// <summary>The first batch captured under key, as CSV lines, header first.</summary>
        public string[] Rows(string key) => Has(key)
            ? Alerts.First(a => a.Message.StartsWith(key + ":\n")).Message.Split('\n', StringSplitOptions.RemoveEmptyEntries)[1..]
            : throw new Xunit.Sdk.XunitException($"Nothing captured under '{key}' (job {Status}). Alerts: {string.Join(" | ", Alerts)}\n" +
                string.Join("\n", cluster.Logs.Entries.Where(x => x.Level >= LogLevel.Warning).Select(x => x.Message).TakeLast(10)));

        /// <summary>Every batch captured under key, each as its CSV lines.</summary>
        public string[][] AllRows(string key) => Alerts.Where(a => a.Message.StartsWith(key + ":\n"))
            .Select(a => a.Message.Split('\n', StringSplitOptions.RemoveEmptyEntries)[1..]).ToArray();

        public bool Alerted(PipelineAlertSeverity severity, string text) => Alerts.Any(a => a.Severity == severity && a.Message.Contains(text));
    }
}
