/*
 * Separates heartbeat results from payload results, with the fixed values 0 and 1.
 */
namespace Pritador.Fusion.Infrastructure.Streaming;

public enum BroadcastMessageResult
{
    Heartbeat = 0,
    Payload = 1,
}
