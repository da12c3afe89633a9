/*
 * Orleans-serializable read request naming the tags to read, with a schema that maps tag ids to
 * their tag options.
 */
using Apache.Arrow.Types;
using Pritador.Arrow;
using Pritador.Fusion.Pipeline.Opc.Models;
using Orleans;
using NormeTra.UaBase;
using Variant = NormeTra.UaBase.Variant;

namespace Pritador.Fusion.Pipeline.Opc;

[GenerateSerializer]
public class OpcReadRequest
{
    [Id(0)]
    public string[] TagIds { get; set; }

    [Id(1)]
    public IDictionary<string, OpcResourceOptions.Tag> Schema { get; set; }
}
