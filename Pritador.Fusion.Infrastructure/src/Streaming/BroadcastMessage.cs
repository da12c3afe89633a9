/*
 * A serializable message that is either a heartbeat with an empty data segment or a payload
 * wrapping the caller's byte segment without copying; the [Immutable] marking lets Orleans skip
 * copies, so those bytes should not change after sending.
 */
using Orleans;

namespace Pritador.Fusion.Infrastructure.Streaming;

[Immutable]
[GenerateSerializer]
public readonly struct BroadcastMessage
{
    [Id(0)]
    public readonly BroadcastMessageResult Result;
    [Id(1)]
    public readonly ArraySegment<byte> Data;

    public static BroadcastMessage Heartbeat()
    {
        return new BroadcastMessage(BroadcastMessageResult.Heartbeat, new ArraySegment<byte>());
    }

    public static BroadcastMessage Payload(ArraySegment<byte> payload)
    {
        return new BroadcastMessage(BroadcastMessageResult.Payload, payload);
    }

    private BroadcastMessage(BroadcastMessageResult result, ArraySegment<byte> payload)
    {
        Result = result;
        Data = payload;
    }
}
