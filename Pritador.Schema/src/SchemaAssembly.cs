/*
 * Gathers parsed modules and exposes their top-level nodes as one sequence, filtered by type again
 * on every enumeration.
 */
using System.Collections.Immutable;

namespace Pritador.Schema;

public sealed class SchemaAssembly
{
    public ImmutableList<SchemaModule> Modules { get; }
    
    public SchemaAssembly(IEnumerable<SchemaModule> modules)
    {
        Modules = modules.ToImmutableList();
    }
    
    public IEnumerable<SchemaNode> Nodes   => Modules.SelectMany(x => x.Nodes);
    public IEnumerable<Schema>     Schemas => Nodes.OfType<Schema>();
    public IEnumerable<SchemaEnum> Enumerations => Nodes.OfType<SchemaEnum>();

    // METHODS: Static
    
    public static SchemaAssembly FromFiles(params string[] filenames)
    {
        // Select is lazy, but the constructor's ToImmutableList reads and parses every file at
        // once. Each file tracks its own imports, so a file imported by two inputs adds its nodes
        // to both modules.
        var modules = filenames.Select(filename => SchemaModule.FromFile(filename));
        return new SchemaAssembly(modules);
    }
}
