/*
 * Carries a table's column list, and can be serialized both by Orleans and as JSON.
 */
using System.Collections.Generic;
using Pritador.Fusion.Pipeline.Database.Infrastructure;
using Orleans;
using System.Text.Json.Serialization;

namespace Pritador.Fusion.Pipeline.Database.ResourceHandlers
{
    [GenerateSerializer]
    public class FetchTableColumnsResponse
    {
        /// <summary>
        /// Orleans id 0 and the JSON key "columns" set the serialized form; being required, Columns
        /// must be set when the object is initialized.
        /// </summary>
        [Id(0)]
        [JsonPropertyName("columns")]
        public required ICollection<Models.TableColumn> Columns { get; set; }
    }
}
