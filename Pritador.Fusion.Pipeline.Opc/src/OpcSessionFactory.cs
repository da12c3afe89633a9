using Microsoft.Extensions.Logging;

namespace Pritador.Fusion.Pipeline.Opc;

/// <summary>
/// Opens sessions and keeps the open one of each resource, so that requests arriving together
/// share one session instead of opening several.
/// </summary>
public class OpcSessionFactory
{
    private readonly Dictionary<Guid, OpcSession> _sessions = new();
    private readonly SemaphoreSlim _lock = new(1, 1);

    public OpcSessionFactory(ILogger<OpcSessionFactory> logger)
    {
        Logger = logger;
    }

    private ILogger Logger { get; }

    /// <summary>
    /// The resource's open session when it was opened with these options; otherwise a newly
    /// connected one. A failed connect throws the server's StatusException.
    /// </summary>
    public async Task<OpcSession> GetOrCreateSessionAsync(Guid resourceId, OpcResourceOptions options,
        CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            if (_sessions.TryGetValue(resourceId, out var session) && session.IsOpen && session.Options == options)
                return session;

            session = new OpcSession(options, Logger);
            try
            {
                await session.ConnectAsync(cancellationToken);
            }
            catch
            {
                session.Dispose();
                throw;
            }

            _sessions[resourceId] = session;
            return session;
        }
        finally
        {
            _lock.Release();
        }
    }
}
