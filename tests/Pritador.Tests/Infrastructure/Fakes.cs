using System.Reflection;
using Microsoft.Extensions.Logging;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Pipeline;

namespace Pritador.Tests.Infrastructure;

/// <summary>
/// An operator context that only has a log (what operator messages are written to); any other
/// member throws. Messages are kept as (level, text).
/// </summary>
public class LogOnlyContext : DispatchProxy, ILogger
{
    public List<(LogLevel Level, string Text)> Messages { get; } = [];

    public static (IPipelineOperatorContext Context, LogOnlyContext Log) Create()
    {
        var context = DispatchProxy.Create<IPipelineOperatorContext, LogOnlyContext>();
        return (context, (LogOnlyContext)(object)context);
    }

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        => targetMethod!.Name == "get_Log" ? this : throw new NotSupportedException(targetMethod.Name);

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
        Func<TState, Exception?, string> formatter) => Messages.Add((logLevel, formatter(state, exception)));

    public bool IsEnabled(LogLevel logLevel) => true;

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
}

/// <summary>
/// A resource command context that only carries its command.
/// </summary>
public class CommandOnlyContext : DispatchProxy
{
    private ResourceCommand _command = null!;

    public static IResourceCommandContext Create(ResourceCommand command)
    {
        var context = DispatchProxy.Create<IResourceCommandContext, CommandOnlyContext>();
        ((CommandOnlyContext)(object)context)._command = command;
        return context;
    }

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        => targetMethod!.Name == "get_Command" ? _command : throw new NotSupportedException(targetMethod.Name);
}
