using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain.PipelineTopology;

/// <summary>
/// Connects from a source module to a sink module with a selector to specify which module to connect to.
/// </summary>
[Serializable]
[GenerateSerializer]
public class Pipe
{
	/// <summary>
	/// Orleans serializer matches members by these Id numbers, so keep each number fixed once data
	/// is stored or exchanged.
	/// </summary>
	[Id(0)] public Guid Id { get; set; }
	[Id(1)] public Guid SourceId { get; set; }
	[Id(2)] public Guid SinkId { get; set; }
	/// <summary>
	/// Selector chooses which sink connection is used.
	/// </summary>
	[Id(3)] public int Selector { get; set; }
}
