/*
 * Orleans-serializable record of one received MQTT message, read from a broadcast stream and
 * turned into a one-row record batch by the subscribe operator.
 */
using Orleans;
using Orleans.Runtime;
using System;

namespace Pritador.Fusion.Pipeline.Mqtt.Models
{
    [GenerateSerializer]
    public class MqttMessage
    {
        [Id(0)]
        public string ClientId { get; set; }
        [Id(1)]
        public string Topic { get; set; }
        [Id(2)]
        public string ContentType { get; set; }
        [Id(3)]
        public ArraySegment<byte> Content { get; set; }
    }
}
