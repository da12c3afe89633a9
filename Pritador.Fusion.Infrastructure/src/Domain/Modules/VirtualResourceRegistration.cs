namespace Pritador.Fusion.Infrastructure.Domain.Modules;

/// <summary>
/// One singleton is added for each virtual handler, keyed by the handler's id, naming the kind of
/// the resource handler registered with it.
/// </summary>
public class VirtualResourceRegistration
{
    public string Kind { get; set; }
}
