namespace Pritador.Fusion.Infrastructure.Domain.Resources;

/// <summary>
/// A resource handler whose commands are registered by name; CommandAsync runs the one named by
/// Command.Name, binding its request from the command parameters (flat "a:b" keys); a command
/// without parameters gets an empty request.
/// </summary>
public abstract class BaseResourceHandler : IResourceHandler
{
    private readonly Dictionary<string, Func<IResourceCommandContext, CancellationToken, Task<object>>> _commands = new();

    protected void RegisterCommand<TRequest, TResponse>(string name,
        Func<IResourceCommandContext, TRequest, CancellationToken, Task<TResponse>> command)
    {
        _commands[name] = async (context, cancellationToken) =>
            (await command(context, context.Command.Parameters.GetConfiguration<TRequest>() ?? Activator.CreateInstance<TRequest>(), cancellationToken))!;
    }

    protected void RegisterCommand<TResponse>(string name,
        Func<IResourceCommandContext, CancellationToken, Task<TResponse>> command)
    {
        _commands[name] = async (context, cancellationToken) => (await command(context, cancellationToken))!;
    }

    public virtual Task<object> CommandAsync(IResourceCommandContext context, CancellationToken cancellationToken)
    {
        if (!_commands.TryGetValue(context.Command.Name, out var command))
        {
            throw new NotSupportedException($"Resource command <{context.Command.Name}> is not supported");
        }

        return command(context, cancellationToken);
    }

    /// <summary>
    /// No streams unless a handler overrides this.
    /// </summary>
    public virtual async IAsyncEnumerable<object> StreamAsync(IResourceStreamContext context, string streamName)
    {
        await Task.CompletedTask;
        yield break;
    }
}
