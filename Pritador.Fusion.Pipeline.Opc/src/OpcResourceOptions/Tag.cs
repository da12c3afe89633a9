/*
 * Describes one configured tag (id, alias, path, Arrow value type and device type) as an
 * Orleans-serializable class nested in OpcResourceOptions.
 */
using System.ComponentModel.DataAnnotations;
using System.Transactions;
using Apache.Arrow.Types;

namespace Pritador.Fusion.Pipeline.Opc
{
    public partial class OpcResourceOptions
    {
    [Orleans.GenerateSerializer]
    public class Tag
    {
        public Tag() {}
        /// <summary>
        /// Copies all five properties one by one, so a property added to Tag must also be copied
        /// here or copies will lose it.
        /// </summary>
        public Tag(Tag tag)
        {
            Id = tag.Id;
            Alias = tag.Alias;
            Path = tag.Path;
            Type = tag.Type;
            DeviceType = tag.DeviceType;
        }

        [Orleans.Id(0)]
        public string Id { get; set; }
        [Orleans.Id(1)]
        public string Alias { get; set; }
        [Orleans.Id(2)]
        public string Path { get; set; }
        [Orleans.Id(3)]
        public ArrowTypeId Type { get; set; }
        [Orleans.Id(4)]
        public string DeviceType { get; set; }
    }
    }
}
