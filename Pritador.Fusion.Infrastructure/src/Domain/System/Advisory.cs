/*
 * Holds an Orleans-serializable advisory: a numeric code, impact, category, subject, message and
 * UTC creation and modification timestamps.
 */
using Pritador.Fusion.Infrastructure.System;
using Orleans;
using System;

namespace Pritador.Fusion.Infrastructure.Domain.System;

[GenerateSerializer]
public class Advisory : Record
{
    [Id(0)]
    public int Code { get; set; }

    [Id(1)]
    public AdvisoryImpact Impact { get; set; } = AdvisoryImpact.Information;

    [Id(2)]
    public AdvisoryCategory Category { get; set; } = AdvisoryCategory.Information;

    /// <summary>
    /// Both timestamps default to UTC at construction; being nullable, either can later be cleared.
    /// </summary>
    [Id(3)]
    public DateTime? DateCreated { get; set; } = DateTime.UtcNow;

    [Id(4)]
    public DateTime? DateLastModified { get; set; } = DateTime.UtcNow;

    [Id(5)]
    public string? Subject { get; set; }

    [Id(6)]
    public string? Message { get; set; }

}
