/*
 * Extends the component registry with module registration, by generic type, by Type or for all
 * installed modules, and resolves component instances of a requested class.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Pritador.Fusion.Infrastructure.Domain.Modules;

public interface IModuleRegistry : IModuleComponentRegistry
{
    Task RegisterInstalledModulesAsync();

    Task RegisterModuleAsync<T>();

    Task RegisterModuleAsync(Type moduleType);

    IQueryable<ModuleRegistration> Modules { get; }

    T ResolveComponent<T>(string type, string id, string? moduleId = null) where T : class;
}
