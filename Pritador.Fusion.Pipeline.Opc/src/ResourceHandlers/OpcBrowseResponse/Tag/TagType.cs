/*
 * Pairs an Arrow type id with a type name as an Orleans-serializable value.
 */
using Orleans;
using Apache.Arrow.Types;

namespace Pritador.Fusion.Pipeline.Opc.ResourceHandlers.OpcBrowseResponse.Tag
{
    [GenerateSerializer]
    public class TagType
    {
        [Id(0)]
        public ArrowTypeId ArrowTypeId;
        [Id(1)]
        public string Type;
    }
}
