using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain.Schema;

/// <summary>A typed reference to a schema previously registered in the <b>Schema</b> registry.</summary>
/// <param name="Id">The schema identifier (e.g.
/// <c>11111111-1111-1111-1111-111111111111</c>).</param>
/// <param name="Kind">What shape the schema describes, e.g. <c>"event"</c> or <c>"dataset"</c>.</param>
[GenerateSerializer]
public sealed record SchemaReference(Guid Id, string Kind);
