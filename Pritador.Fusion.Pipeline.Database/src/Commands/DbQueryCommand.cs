/*
 * Describes a database query as an Orleans-serializable message: command text, an integer timeout
 * and optional named parameter values.
 */
using System.Collections.Immutable;
using Orleans;

namespace Pritador.Fusion.Pipeline.Database.Commands;

[GenerateSerializer]
public class DbQueryCommand
{
    [Id(0)] public string Command { get; set; } = null!;
    [Id(1)] public int Timeout { get; set; }
    [Id(2)] public ImmutableDictionary<string, object?>? Parameters { get; set; }
}
