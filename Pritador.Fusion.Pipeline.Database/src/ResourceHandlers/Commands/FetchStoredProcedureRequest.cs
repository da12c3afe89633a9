/*
 * Request naming, by qualified identifier, the stored procedure whose definition and parameters
 * should be fetched; serialized by Orleans.
 */
using System.Text.Json.Serialization;
using Pritador.Fusion.Pipeline.Database.Infrastructure;
using Orleans;

namespace Pritador.Fusion.Pipeline.Database.ResourceHandlers.Commands;

[GenerateSerializer]
public class FetchStoredProcedureRequest
{
    /// <summary>
    /// Qualified name for the object.
    /// </summary>
    [Id(0)]
    public DbIdentifier Name { get; set; } = default!;
}
