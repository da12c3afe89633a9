/*
 * Orleans-serializable write outcome holding an array of per-tag OpcWriteResultItem entries.
 */
using Apache.Arrow.Ipc;
using Apache.Arrow.Memory;
using Apache.Arrow.Types;
using Pritador.Fusion.Pipeline.Opc.Models;
using Orleans;
using Apache.Arrow;

namespace Pritador.Fusion.Pipeline.Opc;

[GenerateSerializer]
public class OpcWriteResult
{
    [Id(0)]
    public OpcWriteResultItem[] Results { get; set; }
}
