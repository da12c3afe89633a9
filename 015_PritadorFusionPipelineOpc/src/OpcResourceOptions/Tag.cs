using System.ComponentModel.DataAnnotations;
using System.Transactions;
using Apache.Arrow.Types;

namespace Pritador.Fusion.Pipeline.Opc.OpcResourceOptions
{
    /// <summary>
    /// Orleans serializes fields by their Id attribute, so changing or reusing an Id breaks
    /// exchange between services built from different code.
    /// </summary>
    [Orleans.GenerateSerializer]
    public class Tag
    {
        [Orleans.Id(0)]
        public string Id;
        [Orleans.Id(1)]
        public string Alias;
        [Orleans.Id(2)]
        public string Path;
        [Orleans.Id(3)]
        public ArrowTypeId Type;
        [Orleans.Id(4)]
        public string DeviceType;
    }
}
