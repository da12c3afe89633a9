/*
 * Orleans-serializable result of a read, holding one Result per tag with its value, raw status
 * code, Arrow type and a success flag or error text.
 */
using Apache.Arrow.Ipc;
using Apache.Arrow.Memory;
using Apache.Arrow.Types;
using Orleans;
using Apache.Arrow;

namespace Pritador.Fusion.Pipeline.Opc;

[GenerateSerializer]
public class OpcReadResult
{
    [Id(0)]
    public IReadOnlyList<Result> Results { get; set; }

    [GenerateSerializer]
    public class Result
    {
        [Id(0)]
        public string TagId { get; set; }

        [Id(1)]
        public string Alias { get; set; }

        /// <summary>
        /// Boxed value, whose Arrow type is carried in ArrowTypeId.
        /// </summary>
        [Id(2)]
        public object Value { get; set; }

        [Id(3)]
        public uint StatusValue { get; set; }

        [Id(4)]
        public ArrowTypeId ArrowTypeId { get; set; }

        [Id(5)]
        public bool Success { get; set; }

        [Id(6)]
        public string ErrorMessage { get; set; }
    }
}
