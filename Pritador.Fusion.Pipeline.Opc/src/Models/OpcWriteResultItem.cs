/*
 * Holds the outcome of one write: id, name, success flag, numeric result code and message,
 * serialized by Orleans.
 */
using Pritador.Fusion.Infrastructure.Models;
using Apache.Arrow;
using Apache.Arrow.Ipc;
using Apache.Arrow.Memory;
using Apache.Arrow.Types;

namespace Pritador.Fusion.Pipeline.Opc.Models
{
    [Orleans.GenerateSerializer]
    public class OpcWriteResultItem
    {
        /// <summary>
        /// Orleans matches fields by these Id numbers, not by declaration order, so changing a
        /// number breaks already-serialized data.
        /// </summary>
        [Orleans.Id(0)]
        public string Id;
        [Orleans.Id(4)]
        public string Message;
        [Orleans.Id(1)]
        public string Name;
        [Orleans.Id(3)]
        public uint ResultCode;
        [Orleans.Id(2)]
        public bool Success;
    }
}
