/*
 * Orleans-serializable write request carrying the values to write, the tag ids they target, a
 * ResolutionStrategy and a schema mapping tag ids to tag options.
 */
using System.Collections.Generic;
using Apache.Arrow.Ipc;
using Apache.Arrow.Memory;
using Apache.Arrow.Types;
using Pritador.Fusion.Pipeline.Opc.Models;
using Orleans;
using NormeTra.UaBase;
using Variant = NormeTra.UaBase.Variant;

namespace Pritador.Fusion.Pipeline.Opc;

[GenerateSerializer]
public class OpcWriteRequest
{
    [Id(0)]
    public object[] Values { get; set; }

    [Id(1)]
    public ResolutionStrategy ResolutionStrategy { get; set; }

    [Id(2)]
    public string[] TagIds { get; set; }

    [Id(3)]
    public IDictionary<string, OpcResourceOptions.Tag> Schema { get; set; }
}
