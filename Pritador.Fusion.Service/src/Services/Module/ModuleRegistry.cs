/*
 * Creates each built-in pipeline module and gives it a fresh service collection seeded with shared
 * host services. It then lets the module register its services and components, builds a service
 * provider for that module, and stores the result under the manifest id. Lookups walk the modules
 * in reverse key order, so when two modules register the same type and id, the one whose id sorts
 * last wins. ResolveComponent goes from the registration to the owning module's provider.
 * RegisterInstalledModulesAsync has to run before lookups return anything.
 */
using System.Reflection;
using System.Runtime.Loader;
using Pritador.ExpressionEngine;
using Pritador.Fusion.Infrastructure.Domain.Modules;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Infrastructure.Streaming;
using Pritador.Fusion.Pipeline.Cryptography;
using Pritador.Fusion.Pipeline.Database;
using Pritador.Fusion.Pipeline.FileSystem;
using Pritador.Fusion.Pipeline.IndustrialAutomation;
using Pritador.Fusion.Pipeline.Modbus;
using Pritador.Fusion.Pipeline.Mqtt;
using Pritador.Fusion.Pipeline.Network;
using Pritador.Fusion.Pipeline.Opc;
using Pritador.Fusion.Pipeline.Script;
using Pritador.Fusion.Pipeline.Standard;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pritador.Fusion.Service.Services.Module;

public class ModuleRegistry : IModuleRegistry
{
    private readonly ILogger _logger;
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// Kept sorted by manifest id, and that ordering decides lookup precedence. A duplicate
    /// manifest id makes Add throw.
    /// </summary>
    private readonly SortedDictionary<string, ModuleRegistration> _modules;

    public ModuleRegistry(ILogger<IModuleRegistry> logger, IServiceProvider serviceProvider)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
        _modules = new SortedDictionary<string, ModuleRegistration>();
    }

    public IQueryable<ModuleRegistration> Modules => _modules.Values.ToArray().AsQueryable();

    /// <summary>
    /// Listed in descending id order, the same order FindComponent searches.
    /// </summary>
    public IQueryable<ModuleComponentRegistration> Components => _modules.Values.Reverse()
        .SelectMany(x => x.ComponentRegistry.Components).ToArray().AsQueryable();

    public async Task RegisterInstalledModulesAsync()
    {
        var moduleTypes = GetAllLoadableTypes().ToArray();
        
        _logger.LogTrace("Registering {0} installed module(s)", moduleTypes.Length);
        // All registrations are started before any is awaited. WhenAll rethrows a failure only
        // after every task has finished.
        var tasks = moduleTypes.Select(RegisterModuleAsync).ToArray();
        await Task.WhenAll(tasks);
    }

    public IEnumerable<ModuleComponentRegistration> FindComponentsByType(string type)
    {
        return _modules.Values.Reverse().SelectMany(module => module.ComponentRegistry.FindComponentsByType(type))
            .ToArray();
    }

    public ModuleComponentRegistration? FindComponent(string type, string id, string? moduleId = null)
    {
        // Returns the first hit in descending id order. If modules "a" and "b" both register
        // ("node", "x"), the one from "b" is returned.
        return _modules.Values.Reverse().Select(module => module.ComponentRegistry.FindComponent(type, id, moduleId))
            .FirstOrDefault(c => c is not null);
    }

    /// <summary>
    /// Does nothing at this level, because components enter through each module's own
    /// ModuleComponentRegistry during RegisterAsync.
    /// </summary>
    public Task RegisterComponentAsync<T>(string type, string id) where T : class
    {
        return Task.CompletedTask;
    }

    public T? ResolveComponent<T>(string type, string id, string? moduleId = null) where T : class
    {
        _logger.LogTrace("Resolving module component <{0}:{1}>...", type, id);
        var component = FindComponent(type, id, moduleId);
        // component.ModuleId comes from the manifest id passed to ModuleComponentRegistry, so it
        // matches the dictionary key.
        if (component != null && _modules.TryGetValue(component.ModuleId, out var module))
        {
            // Tries a keyed service named by the component id first, then an unkeyed one of the
            // component type. GetRequiredService throws if neither exists, and `as T` yields null
            // when the instance is not a T.
            var result = module.ServiceProvider.GetKeyedService(component.ComponentType, component.Id)
                         ?? module.ServiceProvider.GetRequiredService(component.ComponentType);
            _logger.LogTrace("Resolved module component <{0}:{1}> from module <{2}>", type, id, module.Id);
            return result as T;
        }

        _logger.LogTrace("Failed to locate component <{0}:{1}>", type, id);
        return null;
    }

    public Task RegisterModuleAsync<T>()
    {
        return RegisterModuleAsync(typeof(T));
    }

    public async Task RegisterModuleAsync(Type moduleType)
    {
        _logger.LogTrace("Registering module <{0}>...", moduleType.Name);
        
        // The module type needs a public parameterless constructor. A type that is not an IModule
        // is logged and skipped without throwing.
        var obj = Activator.CreateInstance(moduleType);
        if (obj is not IModule module)
        {
            _logger.LogError("Failed to register module of type <{0}>", moduleType.Name);
            return;
        }

        var manifest = module.GetManifest();
        var componentRegistry = new ModuleComponentRegistry(manifest.Id);
        var registrationContext = new ModuleRegistrationContext(componentRegistry);

        try
        {
            // Host services are added first, so a module's own registration of the same service
            // type comes later and takes precedence for single resolution.
            RegisterModuleServices(registrationContext.Services);

            await module.RegisterAsync(registrationContext);

            var moduleServiceProvider = registrationContext.Services.BuildServiceProvider();
            var moduleRegistration = new ModuleRegistration(manifest.Id, _logger, moduleServiceProvider, componentRegistry, module);

            // The module is stored only after it registers and builds successfully, so a failure
            // leaves no entry behind.
            _modules.Add(manifest.Id, moduleRegistration);
            _logger.LogTrace("Registered module <{0}>", moduleType.Name);
        }
        catch (Exception)
        {
            _logger.LogError("Failed to register module <{0}>", moduleType.Name);
            throw;
        }
    }

    private void RegisterModuleServices(IServiceCollection services)
    {
        // Instances resolved from the host are reused as singletons, so modules share them with
        // the host.
        services.AddSingleton(_serviceProvider.GetRequiredService<IJobLifecycleService>());
        services.AddSingleton(_serviceProvider.GetRequiredService<IExpressionEvaluatorFactory>());
        services.AddSingleton(_serviceProvider.GetRequiredService<ILoggerFactory>());
        // The broadcast stream factory is optional. GetRequiredService throws
        // InvalidOperationException when it is not registered, and then the module simply goes
        // without it.
        try
        {
            services.AddSingleton(_serviceProvider.GetRequiredService<IBroadcastStreamFactory>());
        }
        catch (InvalidOperationException)
        {
        }
        // Adds ILogger<T> resolution. Because the host ILoggerFactory was registered above, that
        // factory stays the one used.
        services.AddLogging();
    }

    /// <summary>
    /// A fixed list of built-in modules, and registration starts in this order.
    /// </summary>
    private IEnumerable<Type> GetAllLoadableTypes()
    {
        yield return typeof(StandardModule);
        yield return typeof(DatabaseModule);
        yield return typeof(IndustrialAutomationModule);
        yield return typeof(OpcModule);
        yield return typeof(NetworkModule);
        yield return typeof(CryptographyModule);
        yield return typeof(ModbusModule);
        yield return typeof(MqttModule);
        yield return typeof(ScriptModule);
        yield return typeof(FileSystemModule);
    }

    /// <summary>
    /// Passed to a module's RegisterAsync: it carries the module's component registry and a new,
    /// empty service collection for that module.
    /// </summary>
    private sealed class ModuleRegistrationContext : IModuleRegistrationContext
    {
        public IModuleComponentRegistry ComponentRegistry { get; }
        public IServiceCollection Services { get; }

        public ModuleRegistrationContext(IModuleComponentRegistry componentRegistry)
        {
            ComponentRegistry = componentRegistry;
            Services = new ServiceCollection();
        }
    }
}
