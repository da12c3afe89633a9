/*
 * Serializable container of scopes and structures that also lists the tag definitions held across
 * all scopes.
 */
using System.Collections.Generic;
using System.Linq;
using Pritador.Fusion.Pipeline.IndustrialAutomation.Interfaces;
using Microsoft.Extensions.Logging;
using Orleans;

namespace Pritador.Fusion.Pipeline.IndustrialAutomation.Models;

[GenerateSerializer]
public partial class TagDatabase
{
    [Id(1)]
    public List<Scope> Scopes { get; set; } = new();

    [Id(0)]
    public List<Structure> Structures { get; set; } = new();

    /// <summary>
    /// OfType skips scope tags that are not TagDefinition, and the query runs again on each read.
    /// </summary>
    public IEnumerable<TagDefinition> AllTagDefinitions =>
        Scopes.SelectMany(scope => scope.Tags).OfType<TagDefinition>();
}
