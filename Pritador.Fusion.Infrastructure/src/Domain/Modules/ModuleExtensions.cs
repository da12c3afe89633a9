/*
 * Extension methods that modules use while registering their components. Each Register method adds
 * the type as a transient service, records it in the component registry under a component type and
 * a kind, and returns the same context so calls can be chained. Registering a resource also adds
 * its kind to a process-wide set when the type has any method marked Licensable.
 * IsResourceKindLicensable reads that set, so it answers only for kinds registered before the
 * query.
 */
using System.Collections.Immutable;
using System.Reflection;
using Pritador.Fusion.Infrastructure.Attributes;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Pipeline;
using Microsoft.Extensions.DependencyInjection;

namespace Pritador.Fusion.Infrastructure.Domain.Modules;


public static class ModuleExtensions
{
    /// <summary>
    /// Shared by every registration context and replaced with a new set on each add, so adding the
    /// same kind twice leaves it unchanged.
    /// </summary>
    private static ImmutableHashSet<string> LicensableResourceKinds { get; set; } =
        ImmutableHashSet<string>.Empty;

    public static bool IsResourceKindLicensable(this string kind)
    {
        return LicensableResourceKinds.Contains(kind);
    }

    public static ModuleManifest GetManifest(this IModule module)
    {
        // Single throws when the module type carries no ModuleAttribute or more than one.
        var moduleAttribute = module.GetType().GetCustomAttributes(typeof(ModuleAttribute)).Cast<ModuleAttribute>().Single();

        return moduleAttribute.ToModuleManifest();
    }

    public static IModuleRegistrationContext RegisterPipelineOperator<T>(this IModuleRegistrationContext context,
        string kind)
        where T : class, IPipelineOperator
    {
        context.Services.AddTransient<T>();

        context.ComponentRegistry.RegisterComponentAsync<T>(ModuleComponentType.PipelineOperator, kind);

        return context;
    }

    public static IModuleRegistrationContext RegisterResourceHandler<T>(this IModuleRegistrationContext context,
        string kind)
        where T : class, IResourceHandler
    {
        context.Services.AddTransient<T>();

        context.ComponentRegistry.RegisterComponentAsync<T>(ModuleComponentType.ResourceHandler, kind);

        return context;
    }

    public static IModuleRegistrationContext RegisterResource<T>(this IModuleRegistrationContext context, string kind)
        where T : class
    {
        context.Services.AddTransient<T>();

        // GetMethods sees only public methods, so a Licensable attribute on a non-public method
        // does not make the kind licensable.
        if (typeof(T).GetMethods().Any(m => m.GetCustomAttribute<LicensableAttribute>() != null))
        {
            LicensableResourceKinds = LicensableResourceKinds.Add(kind);
        }

        context.ComponentRegistry.RegisterComponentAsync<T>(ModuleComponentType.Resource, kind);

        return context;
    }

    public static IModuleRegistrationContext RegisterVirtualResourceHandler<T>(this IModuleRegistrationContext context,
        string id, string kind) where T : class, IResourceHandler
    {
        // The handler is first registered under its kind, then a keyed singleton maps the id to
        // that kind.
        context.RegisterResourceHandler<T>(kind);

        context.Services.AddKeyedSingleton(id, new VirtualResourceRegistration
        {
            Kind = kind
        });

        context.ComponentRegistry.RegisterComponentAsync<VirtualResourceRegistration>(
            ModuleComponentType.VirtualResourceHandler, id);

        return context;
    }
}
