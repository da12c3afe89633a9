/*
 * Holds the component registrations of a single module, and each one is stamped with the module id
 * given at construction. The set's comparer treats two registrations as equal when their Id and
 * Type match. Registering a second component with the same type and id therefore throws, even when
 * it names a different class. Lookups scan the set linearly.
 */
using System.Linq.Expressions;
using Pritador.Fusion.Infrastructure.Domain.Modules;

namespace Pritador.Fusion.Service.Services.Module;

public class ModuleComponentRegistry : IModuleComponentRegistry
{
    private string ModuleId { get; }
    private HashSet<ModuleComponentRegistration> Registrations { get; }

    public ModuleComponentRegistry(string moduleId)
    {
        ModuleId = moduleId;
        Registrations = new HashSet<ModuleComponentRegistration>(RegistrationComparer.Default);
    }

    /// <summary>
    /// Returns a snapshot copy, so later registrations never show up in a query that a caller
    /// already holds.
    /// </summary>
    public IQueryable<ModuleComponentRegistration> Components => Registrations.ToArray().AsQueryable();

    public ModuleComponentRegistration? FindComponent(string type, string id, string? moduleId = null)
    {
        // The moduleId argument is not used here, since this registry only holds its own module's
        // components.
        return Registrations.FirstOrDefault(x => x.Type == type && x.Id == id);
    }

    public IEnumerable<ModuleComponentRegistration> FindComponentsByType(string type)
    {
        return Registrations.Where(x => x.Type == type).ToArray();
    }
    public Task RegisterComponentAsync<T>(string type, string id) where T : class
    {
        var registration = new ModuleComponentRegistration(ModuleId, type, id, typeof(T));
        if(!Registrations.Add(registration))
            throw new InvalidOperationException("A module component with the specified properties is already registered");
        
        return Task.CompletedTask;
    }

    private class RegistrationComparer : IEqualityComparer<ModuleComponentRegistration>
    {
        /// <summary>
        /// ModuleId and ComponentType take no part in equality. For example, ("source", "x")
        /// registered with two different classes counts as a duplicate.
        /// </summary>
        public bool Equals(ModuleComponentRegistration x, ModuleComponentRegistration y) =>
            (x.Id, x.Type) == (y.Id, y.Type);


        public int GetHashCode(ModuleComponentRegistration obj)
        {
            return (obj.Id, obj.Type).GetHashCode();
        }

        public static readonly RegistrationComparer Default = new();
    }
}
