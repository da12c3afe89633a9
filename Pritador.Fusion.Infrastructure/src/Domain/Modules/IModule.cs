/*
 * Contract for a disposable module that registers its services and components asynchronously
 * through a registration context.
 */
using System;
using System.Threading.Tasks;
using Pritador.Scheduling;
using Microsoft.Extensions.DependencyInjection;

namespace Pritador.Fusion.Infrastructure.Domain.Modules;

public interface IModule : IDisposable
{
    Task RegisterAsync(IModuleRegistrationContext context);
}
