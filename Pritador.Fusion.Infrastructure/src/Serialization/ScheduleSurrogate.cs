/*
 * Orleans-serializable struct that holds a schedule as raw bytes under field id 0.
 */
using System;
using Orleans;

namespace Pritador.Fusion.Infrastructure.Serialization
{
    [GenerateSerializer]
    public struct ScheduleSurrogate
    {
        [Id(0)]
        public Byte[] Content;
    }
}
