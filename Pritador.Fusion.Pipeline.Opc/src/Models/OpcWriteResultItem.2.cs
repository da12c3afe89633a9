/*
 * Orleans-serializable record of one tag's write outcome, carrying its id, name, success flag,
 * numeric result code and message.
 */
using Orleans;

namespace Pritador.Fusion.Pipeline.Opc.Models;

[GenerateSerializer]
public class OpcWriteResultItem
{
    [Id(0)]public string Id { get; set; }
    [Id(1)]public string Name { get; set; }
    [Id(2)]public bool Success { get; set; }
    [Id(3)]public uint ResultCode { get; set; }
    [Id(4)]public string Message { get; set; }
}
