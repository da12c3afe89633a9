/*
 * Returned by Modbus reads and writes. It holds a device-level status and message plus one Result
 * per tag, and each Result carries the tag's value, status, identity, address, type and length.
 */
using Apache.Arrow.Types;
using Orleans;

namespace Pritador.Fusion.Pipeline.Modbus
{
    [GenerateSerializer]
    public class ModbusReadWriteResult
    {
        [Id(0)]
        public bool DeviceIsOk { get; set; }

        [Id(1)]
        public string? ErrorMessage { get; set; }

        [Id(2)]
        public Result[] Results { get; set; } = Array.Empty<Result>();

        [GenerateSerializer]
        public class Result
        {
            [Id(0)]
            public object? ObjectValue { get; set; }

            [Id(1)]
            public bool IsOK { get; set; }

            [Id(2)]
            public string? ErrorMessage { get; set; }

            [Id(3)]
            public string ItemName { get; set; }

            [Id(4)]
            public ArrowTypeId ArrowType { get; set; }

            [Id(5)]
            public string Address { get; set; } = null!;

            [Id(6)]
            public Guid ItemId { get; set; }

            [Id(7)]
            public int? Length { get; set; }

            /// <summary>
            /// Copies the tag metadata from the definition, so consumers such as the read operator
            /// need no schema. ItemName comes from GetTagName rather than straight from Name.
            /// </summary>
            public Result(object value, ModbusItem itemDef, bool isOk, string? errorMessage = null)
            {
                ObjectValue = value;
                IsOK = isOk;
                ErrorMessage = errorMessage;
                ItemName = itemDef.GetTagName();
                ArrowType = itemDef.DataType;
                Address = itemDef.Address;
                ItemId = itemDef.Id;
                Length = itemDef.Length;
            }
        }
    }
}
