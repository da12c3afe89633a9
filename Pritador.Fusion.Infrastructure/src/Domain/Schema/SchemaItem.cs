/*
 * Describes one schema entity, with its references and any backup conflicts, in a form Orleans can
 * serialize.
 */
using Orleans;
using System;
using System.Collections.Generic;
namespace Pritador.Fusion.Infrastructure.Domain.Schema;

[GenerateSerializer]
public class SchemaItem
{
    /// <summary>
    /// Orleans matches members by these Id numbers, so existing numbers must stay unchanged for
    /// serialized copies to read back.
    /// </summary>
    [Id(0)]
    public string EntityType { get; set; } = default!;

    [Id(1)]
    public Guid Id { get; set; }

    [Id(2)]
    public string Name { get; set; } = default!;

    [Id(3)]
    public string Description { get; set; } = default!;

    [Id(4)]
    public string Kind { get; set; } = default!;

    [Id(5)]
    public DateTime DateCreated { get; set; }

    [Id(6)]
    public DateTime DateLastModified { get; set; }

    [Id(7)]
    public IList<SchemaReference> References { get; set; } = default!;

    /// <summary>
    /// Starts as an empty list, unlike References, which stays null until assigned.
    /// </summary>
    [Id(8)]
    public IList<global::Pritador.Fusion.Infrastructure.Domain.Backup.EntityConflict> Conflicts { get; set; } = new List<global::Pritador.Fusion.Infrastructure.Domain.Backup.EntityConflict>();
}
