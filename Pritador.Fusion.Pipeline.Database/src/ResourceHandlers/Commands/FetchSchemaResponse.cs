/*
 * Holds the table list from a schema fetch; only Orleans attributes are set, so no JSON key names
 * are fixed.
 */
using System.Collections.Generic;
using Orleans;

namespace Pritador.Fusion.Pipeline.Database.ResourceHandlers.Commands
{
    [GenerateSerializer]
    public class FetchSchemaResponse
    {
        [Id(0)]
        public required ICollection<Models.TableInfo> Tables { get; set; }
    }
}
