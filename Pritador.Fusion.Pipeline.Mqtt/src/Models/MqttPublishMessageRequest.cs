/*
 * Orleans-serializable publish request that the publish operator fills from its options plus a
 * payload and hands to the MQTT client trait; the nullable members may stay unset.
 */
using Orleans;
using System;
using System.Collections.Generic;

namespace Pritador.Fusion.Pipeline.Mqtt.Models
{
    [GenerateSerializer]
    public class MqttPublishMessageRequest
    {
        [Id(0)]
        public string ContentType { get; set; }
        [Id(1)]
        public ArraySegment<byte> Content { get; set; }
        [Id(2)]
        public string Topic { get; set; }
        [Id(3)]
        public bool Retain { get; set; }
        /// <summary>
        /// QualityOfService stays a string here; the operator copies it from configuration without
        /// parsing it.
        /// </summary>
        [Id(4)]
        public string? QualityOfService { get; set; }
        [Id(5)]
        public uint? SubscriptionIdentifier { get; set; }
        [Id(6)]
        public IDictionary<string, string>? UserProperties { get; set; }
    }
}
