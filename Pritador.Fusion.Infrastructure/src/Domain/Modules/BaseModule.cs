/*
 * Abstract base for modules: subclasses supply RegisterAsync to register with the given context,
 * and Dispose does nothing here.
 */
using System;
using System.Threading.Tasks;

namespace Pritador.Fusion.Infrastructure.Domain.Modules;

public abstract class BaseModule : IModule, IDisposable
{
    #region IModule Members
    public abstract Task RegisterAsync(IModuleRegistrationContext context);
    #endregion

    #region IDisposable Members
    public void Dispose()
    {
    }
    #endregion
}
