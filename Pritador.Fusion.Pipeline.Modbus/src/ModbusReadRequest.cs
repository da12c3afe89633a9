/*
 * Lists the tag Guids to read, with a Schema giving the definition for each Guid.
 */
using Orleans;
using System.Collections.Generic;

namespace Pritador.Fusion.Pipeline.Modbus
{
    [GenerateSerializer]
    public class ModbusReadRequest
    {
        [Id(0)]
        public Guid[] Ids { get; set; } = null!;

        [Id(1)]
        public IDictionary<Guid, ModbusItem> Schema { get; set; } = null!;
    }
}
