/*
 * Immutable record of one component a module registers: the owning module's id, a component
 * category string, the component's id, and its runtime Type.
 */
using System;

namespace Pritador.Fusion.Infrastructure.Domain.Modules;

public class ModuleComponentRegistration
{
    public string ModuleId { get; }
    public string Id { get; }
    public string Type { get; }
    public Type ComponentType { get; }

    /// <summary>
    /// The parameter order is type before id, which differs from the order the properties are
    /// declared in.
    /// </summary>
    public ModuleComponentRegistration( string moduleId, string type, string id, Type componentType )
    {
        ModuleId = moduleId;
        Type = type;
        Id = id;
        ComponentType = componentType;
    }
}
