/*
 * Wraps a list of schema items as one payload that Orleans can serialize.
 */
using Orleans;
using System.Collections.Generic;
namespace Pritador.Fusion.Infrastructure.Domain.Schema;

[GenerateSerializer]
public class SchemaAssemblyContainer
{
    [Id(0)]
    public IList<SchemaItem> Items { get; set; } = default!;
}
