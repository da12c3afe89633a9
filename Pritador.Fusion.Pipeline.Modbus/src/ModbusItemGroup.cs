/*
 * Names a set of tags by their Guids, so one selected id stands for every tag listed, in TagIds
 * order.
 */
using System.Text.Json.Serialization;

namespace Pritador.Fusion.Pipeline.Modbus
{
    public class  ModbusItemGroup
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = null!;

        [JsonPropertyName("id")]
        public Guid Id { get; set; }

        [JsonPropertyName("tagIds")]
        public Guid[] TagIds { get; set; } = Array.Empty<Guid>();
    }
}
