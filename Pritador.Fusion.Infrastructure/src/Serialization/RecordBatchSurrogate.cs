/*
 * Orleans-serializable struct that carries a byte array as serialized field 0.
 */
using Orleans;

namespace Pritador.Fusion.Infrastructure.Serialization;

[GenerateSerializer]
public struct RecordBatchSurrogate
{
    [Id(0)] public byte[] Content;
}
