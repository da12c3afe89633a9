/*
 * Carries one advisory: a code, impact, category, creation and change times, and optional subject
 * and message, with Orleans serializing each member by its Id.
 */
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain.System;

[GenerateSerializer]
public class Advisory
{

    [Id(0)]
    public int Code { get; set; }

    [Id(1)]
    public AdvisoryImpact Impact { get; set; }

    [Id(2)]
    public AdvisoryCategory Category { get; set; }

    [Id(3)]
    public DateTime DateCreated { get; set; }

    [Id(4)]
    public DateTime DateLastModified { get; set; }

    [Id(5)]
    public string? Subject { get; set; }

    [Id(6)]
    public string? Message { get; set; }

}
