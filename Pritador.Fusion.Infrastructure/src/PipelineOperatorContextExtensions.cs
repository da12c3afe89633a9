using Microsoft.Extensions.Logging;
using Pritador.Fusion.Infrastructure.Pipeline;

namespace Pritador.Fusion.Infrastructure;

/// <summary>
/// Operator messages go to the context's log, which raises them as alerts of the pipeline job
/// (Info, Warning, Error, and Critical for a fatal error, after which the runtime runs the operator no
/// more in that job). Arguments fill {0}-style placeholders.
/// </summary>
public static class PipelineOperatorContextExtensions
{
    public static void Info(this IPipelineOperatorContext context, string message, params object?[] args)
        => context.Log.LogInformation(Format(message, args));

    public static void Warning(this IPipelineOperatorContext context, string message, params object?[] args)
        => context.Log.LogWarning(Format(message, args));

    public static void Error(this IPipelineOperatorContext context, string message, params object?[] args)
        => context.Log.LogError(Format(message, args));

    public static void Error(this IPipelineOperatorContext context, Exception exception, string message, params object?[] args)
        => context.Log.LogError(exception, Format(message, args));

    public static void FatalError(this IPipelineOperatorContext context, string message, params object?[] args)
        => context.Log.LogCritical(Format(message, args));

    private static string Format(string message, object?[] args)
        => args.Length == 0 ? message : string.Format(message, args);
}
