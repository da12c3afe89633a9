using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain.PipelineTopology;

/// <summary>A node in a pipeline. Carries both operational knobs (<see cref="Configuration"/>)
/// and source-of-origin metadata (<see cref="Metadata"/>), each as a flat string-to-string map.</summary>
[GenerateSerializer]
public sealed class Operator
{
    public Operator(
        Guid id,
        string kind,
        IDictionary<string, string> configuration,
        IDictionary<string, string> metadata)
    {
        Id = id;
        Kind = kind;
        // The maps are kept as passed in, so the caller's later changes show up here.
        Configuration = configuration;
        Metadata = metadata;
    }

    /// <summary>
    /// Orleans matches serialized fields by these Id numbers, so keep each number stable and never
    /// reuse one, or services exchanging Operators will misread each other.
    /// </summary>
    [Id(0)]
    public Guid Id { get; set; }

    [Id(1)]
    public string Kind { get; }

    [Id(2)]
    public IDictionary<string, string> Configuration { get; }

    [Id(3)]
    public IDictionary<string, string> Metadata { get; }
}
