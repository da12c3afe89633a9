/*
 * Serializable read and write requests: a write carries the read's tag ids and schema, plus values
 * and a resolution strategy.
 */
using System;
using System.Collections.Generic;
using Orleans;

namespace Pritador.Fusion.Pipeline.IndustrialAutomation.Models
{
    [GenerateSerializer]
    public class ReadRequest
    {
        [Id(0)]
        public Guid[] TagIds { get; set; } = [];

        [Id(1)]
        public IDictionary<Guid, PlcTag> Schema { get; set; } = new Dictionary<Guid, PlcTag>();
    }

    [GenerateSerializer]
    public class WriteRequest : ReadRequest
    {
        /// <summary>
        /// Orleans numbers field ids per class in a hierarchy, so these ids do not clash with the
        /// base class's Id(0) and Id(1).
        /// </summary>
        [Id(0)]
        public object?[] Values { get; set; } = [];

        [Id(1)]
        public ResolutionStrategy ResolutionStrategy { get; set; } = ResolutionStrategy.DirectOverwrite;
    }
}
