/*
 * Registry of module components, looked up by a type string and an id and optionally narrowed to
 * one module id. Its async method registers a component class under a given type and id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Pritador.Fusion.Infrastructure.Domain.Modules;

public interface IModuleComponentRegistry
{
    IQueryable<ModuleComponentRegistration> Components { get; }

    IEnumerable<ModuleComponentRegistration> FindComponentsByType(string type);

    ModuleComponentRegistration FindComponent(string type, string id, string? moduleId = null);

    Task RegisterComponentAsync<T>(string type, string id) where T : class;
}
