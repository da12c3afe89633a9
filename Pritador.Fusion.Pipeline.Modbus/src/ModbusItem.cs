/*
 * Describes one Modbus tag: a name, a Guid key used by groups and requests, a register address,
 * the Arrow type its value is read as, and a length that string tags need. Orleans serializes it
 * by field id, JSON by the lower-camel names.
 */
using Apache.Arrow.Types;
using Orleans;
using System.Text.Json.Serialization;

namespace Pritador.Fusion.Pipeline.Modbus
{
    [GenerateSerializer]
    public class ModbusItem
    {
        [JsonPropertyName("name")]
        [Id(0)]
        public string? Name { get; set; }

        [JsonPropertyName("id")]
        [Id(1)]
        public Guid Id { get; set; }

        [JsonPropertyName("address")]
        [Id(2)]
        public string Address { get; set; } = null!;

        [JsonPropertyName("dataType")]
        [Id(3)]
        public ArrowTypeId DataType { get; set; }

        [JsonPropertyName("length")]
        [Id(4)]
        public int? Length { get; set; }

        public ModbusItem()
        {
        }

        /// <summary>
        /// Copies each property. All of them are strings, value types or nullables, so the copy
        /// shares no mutable state with the source.
        /// </summary>
        public ModbusItem(ModbusItem modbusItem)
        {
            Name = modbusItem.Name;
            Id = modbusItem.Id;
            Address = modbusItem.Address;
            DataType = modbusItem.DataType;
            Length = modbusItem.Length;
        }
    }
}
