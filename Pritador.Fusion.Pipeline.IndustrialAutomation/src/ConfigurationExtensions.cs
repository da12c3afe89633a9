/*
 * Checks and normalises configured PLC tags. A tag's display name is its Name, or its Address when
 * Name is empty. Duplicate checks compare indexes, display names and addresses.
 */
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Pipeline.IndustrialAutomation.Models;

namespace Pritador.Fusion.Pipeline.IndustrialAutomation;

internal static class ConfigurationExtensions
{
    public static bool IsRoutePathSet(this PlcConnectionOptions connectionOptionsCfg)
    {
        return !string.IsNullOrWhiteSpace(connectionOptionsCfg.RoutePath);
    }

    public static IReadOnlyCollection<PlcTag> PatchAddresses(this IReadOnlyCollection<PlcTag> tags)
    {
        foreach (var tag in tags)
        {
            // Tags are changed in place and the same collection is returned, so calls can be
            // chained.
            if (string.IsNullOrWhiteSpace(tag.Address))
                tag.Address = tag.Name;
        }

        return tags;
    }

    public static bool HasDuplicateTags(this IReadOnlyCollection<PlcTag> tags)
    {
        // Index and name are checked separately, so two tags that share only an index still count
        // as duplicates.
        return tags.Select(x => x.Index).HasDuplicates() || tags.Select(x => x.GetTagName()).HasDuplicates();
    }
    
    public static bool HasDuplicateTagsAddresses(this IReadOnlyCollection<PlcTag> tags)
    {
        return tags.Select(x => x.Address).HasDuplicates();
    }
    
    public static string GetTagName(this PlcTag tag) => string.IsNullOrEmpty(tag.Name) ? tag.Address : tag.Name;
}
