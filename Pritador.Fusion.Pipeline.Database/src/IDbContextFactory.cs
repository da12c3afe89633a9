/*
 * Produces database contexts for a resource; the test variant also takes a string configuration
 * dictionary.
 */
using Pritador.Fusion.Infrastructure.Domain.Resources;

namespace Pritador.Fusion.Pipeline.Database;

public interface IDbContextFactory
{
    Task<IDbContext> ConnectAsync(Resource resource, CancellationToken cancellationToken);

    Task<IDbContext> TestConnectAsync(Resource resource, IDictionary<string, string> configuration, CancellationToken cancellationToken);
}
