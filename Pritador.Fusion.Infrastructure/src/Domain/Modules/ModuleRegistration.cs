/*
 * Holds what is kept for each loaded module: its id, logger, service provider, component registry
 * and the module instance. Dispose passes disposal on to that module.
 */
using Microsoft.Extensions.Logging;

namespace Pritador.Fusion.Infrastructure.Domain.Modules;

public sealed class ModuleRegistration
{
    public string Id { get; }

    public IServiceProvider ServiceProvider { get; }

    public IModuleComponentRegistry ComponentRegistry { get; }

    public IModule Module { get; }

    private ILogger Logger { get; }

    public ModuleRegistration(string id, ILogger logger, IServiceProvider serviceProvider,
        IModuleComponentRegistry componentRegistry, IModule module)
    {
        Id = id;
        Logger = logger;
        ServiceProvider = serviceProvider;
        ComponentRegistry = componentRegistry;
        Module = module;
    }

    /// <summary>
    /// Only the module is disposed; the service provider and the registry are left as they are.
    /// </summary>
    public void Dispose()
    {
        Module.Dispose();
    }
}
