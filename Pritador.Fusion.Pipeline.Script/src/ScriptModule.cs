/*
 * Registers the module's pieces with the host: the execute pipeline operator, the script resource
 * handler, a singleton engine factory, and the C# engine.
 */
using Pritador.Fusion.Infrastructure.Domain.Modules;
using Pritador.Fusion.Pipeline.Script.Engines;
using Pritador.Fusion.Pipeline.Script.Operators;
using Pritador.Fusion.Pipeline.Script.ResourceHandlers;

using Microsoft.Extensions.DependencyInjection;

namespace Pritador.Fusion.Pipeline.Script;

[Module("script", "Script", "Provides scripting capabilities for various languages and environments", "Pritador", "Pritador")]
public class ScriptModule : BaseModule
{
    public override Task RegisterAsync(IModuleRegistrationContext context)
    {
        context.RegisterPipelineOperator<ScriptExecuteOperator>("script/execute");
        context.RegisterVirtualResourceHandler<ScriptResourceHandler>("0d624bc0-1c9c-4a55-977d-7ef63b6fc500", "script");

        context.Services.AddSingleton<ScriptEngineFactory>();
        RegisterScriptEngine<CSharpScriptEngine>(context);

        return Task.CompletedTask;
    }

    private static void RegisterScriptEngine<T>(IModuleRegistrationContext context)
        where T : class, IScriptEngine
    {
        // Each engine is added as another IScriptEngine singleton, and the factory receives all of
        // them through its IEnumerable<IScriptEngine> constructor parameter.
        context.Services.AddSingleton<IScriptEngine, T>();
    }
}
