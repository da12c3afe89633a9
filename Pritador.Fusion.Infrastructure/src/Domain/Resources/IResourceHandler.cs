/*
 * Resource handler contract: it runs a command that returns an object and produces named
 * asynchronous streams of objects.
 */
using System.Runtime.CompilerServices;

namespace Pritador.Fusion.Infrastructure.Domain.Resources;

public interface IResourceHandler
{
    Task<object> CommandAsync(IResourceCommandContext context, CancellationToken cancellationToken);

    IAsyncEnumerable<object> StreamAsync(IResourceStreamContext context, string streamName);
}
