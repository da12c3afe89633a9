using Microsoft.Extensions.DependencyInjection;

namespace Pritador.Fusion.Infrastructure.Domain.Modules;

/// <summary>
/// Services added here must be registered before the service provider is built.
/// </summary>
public interface IModuleRegistrationContext
{
    /// <summary>
    /// Service collection for IoC registration.
    /// </summary>
    IServiceCollection Services { get; }
    IModuleComponentRegistry ComponentRegistry { get; }
}
