/*
 * Operator configuration: target resource, tag ids to write, and how input columns map to them.
 */
using Pritador.Fusion.Infrastructure.Domain;

namespace Pritador.Fusion.Pipeline.Opc;

public class OperatorOptions
{
    public Guid Resource { get; set; }
    public string[] Ids { get; set; }
    public MapMode? MappingMode { get; set; }
    
    public OperatorOptions()
    {
        // Ids starts empty, so it is never null unless assigned null.
        Ids = Array.Empty<string>();
    }
}
