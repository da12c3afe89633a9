/*
 * Carries the name of a table to check for existence, and can be serialized both by Orleans and as
 * JSON.
 */
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Pipeline.Database.Infrastructure;
using Orleans;
using System.Text.Json.Serialization;

namespace Pritador.Fusion.Pipeline.Database.ResourceHandlers
{
    [GenerateSerializer]
    public class CheckTableExistsRequest
    {
        /// <summary>
        /// Orleans field id 0 and the JSON key "name" set the serialized form, so changing either
        /// changes what is sent.
        /// </summary>
        [Id(0)]
        [JsonPropertyName("name")]
        public required DbIdentifier Name { get; set; }
    }
}
