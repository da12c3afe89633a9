/*
 * Orleans-serializable outcome of one publish; on failure the publish operator copies ReasonCode,
 * ReasonString and PacketIdentifier into its error batch.
 */
using Orleans;

namespace Pritador.Fusion.Pipeline.Mqtt.Models
{
    [GenerateSerializer]
    public class MqttPublishMessageResult
    {
        [Id(0)]
        public bool Success { get; set; }
        [Id(1)]
        public int ReasonCode { get; set; }
        [Id(2)]
        public string ReasonString { get; set; }
        [Id(3)]
        public ushort? PacketIdentifier { get; set; }
    }
}
