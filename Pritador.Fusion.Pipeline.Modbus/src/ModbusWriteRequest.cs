/*
 * Extends the read request with a list of values to write and a ResolutionStrategy, both
 * serialized by Orleans.
 */
using Orleans;
using System.Collections.Generic;

namespace Pritador.Fusion.Pipeline.Modbus
{
    [GenerateSerializer]
    public class ModbusWriteRequest : ModbusReadRequest
    {
        [Id(0)]
        public IReadOnlyList<object?> Values { get; set; } = Array.Empty<object>();

        [Id(1)]
        public ResolutionStrategy ResolutionStrategy { get; set; }
    }
}
