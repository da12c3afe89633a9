/*
 * Registers the OPC module with the host. It loads the process license embedded in this assembly,
 * adds the read and write pipeline operators under their names, and registers the resource
 * handler, session factory and client resource under the shared resource key.
 */
using Pritador.Fusion.Infrastructure.Domain.Modules;
using Pritador.Fusion.Pipeline.Opc.ResourceHandlers;
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;
using NormeTra.UaBase;

namespace Pritador.Fusion.Pipeline.Opc;

[ModuleAttribute("opc",
                 "OPC",
                 "Provides functionality to control, log data, and otherwise interact with OPC-UA servers.",
                 "Pritador",
                 "Pritador")]
public class OpcModule : BaseModule
{
    public override Task RegisterAsync(IModuleRegistrationContext context)
    {
        // The license is loaded before any registration, from the embedded resource name given
        // here.
        ApplicationLicenseManager.AddProcessLicenses(Assembly.GetExecutingAssembly(), "Pritador.Fusion.Pipeline.Opc.Resources.license.lic");

        context.RegisterPipelineOperator<OpcReadOperator>("opc/read");
        context.RegisterPipelineOperator<OpcWriteOperator>("opc/write");

        context.RegisterResourceHandler<OpcResourceHandler>(OpcConstants.ResourceId);

        context.Services.AddSingleton<OpcSessionFactory>();
        context.RegisterResource<OpcClientResource>(OpcConstants.ResourceId);

        return Task.CompletedTask;
    }
}
