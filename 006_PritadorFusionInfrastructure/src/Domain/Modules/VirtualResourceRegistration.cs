namespace Pritador.Fusion.Infrastructure.Domain.Modules;

/// <summary>
/// One singleton is added for each virtual handler, naming the kind of the resource handler
/// registered with it.
/// </summary>
public class VirtualResourceRegistration
{
    public string Kind { get; set; }
}
