/*
 * Exposes a "validate" command that compiles a submitted script with its named engine and returns
 * the success flag and the diagnostics.
 */
using Pritador.Fusion.Infrastructure.Domain.Resources;

namespace Pritador.Fusion.Pipeline.Script.ResourceHandlers;

public class ScriptResourceHandler : BaseResourceHandler
{
    private ScriptEngineFactory EngineFactory { get; }

    public ScriptResourceHandler(ScriptEngineFactory engineFactory)
    {
        EngineFactory = engineFactory;

        RegisterCommand<ScriptValidateRequest, ScriptValidateResponse>(
            "validate", Validate);
    }

    public Task<ScriptValidateResponse> Validate(IResourceCommandContext context, ScriptValidateRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request.Script);

        // An unknown engine kind makes Create throw. Compile runs with whatever Validate flag the
        // request's definition carries, so with a false flag the C# engine also loads the compiled
        // assembly.
        var result = EngineFactory.Create(request.Script.Engine).Compile(request.Script);

        return Task.FromResult(new ScriptValidateResponse
        {
            IsSuccess = result.IsSuccess,
            Diagnostics = result.Diagnostics.ToList()
        });
    }
}

public class ScriptValidateRequest
{
    public ScriptDefinition Script { get; set; }
}
