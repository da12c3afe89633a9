/*
 * Holds the top-level nodes from one parser run, which SchemaModule then filters and resolves.
 */
using System.Collections.Immutable;

namespace Pritador.Schema;

public class SchemaFile
{
    public ImmutableList<SchemaNode> Nodes { get; }
    
    public SchemaFile(IEnumerable<SchemaNode> nodes)
    {
        Nodes = nodes.ToImmutableList();
    }
}
