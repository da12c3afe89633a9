/*
 * Shared base for PLC pipeline operators. An operator first calls GetResourceOptionsAsync to load
 * and validate the PLC resource's options, then calls GetTags to turn its configured ids into a
 * tag list. During execution, HandleException turns a PlcException into a logged error and a
 * user-facing message, and GetAffectedTags names the tags whose results failed.
 */
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Pipeline.IndustrialAutomation.Models;
using Microsoft.Extensions.Logging;

namespace Pritador.Fusion.Pipeline.IndustrialAutomation;

public abstract partial class PlcPipelineOperator : BasePipelineOperator
{
    protected void HandleException(IPipelineOperatorContext context, PlcException ex)
    {
        context.Log.LogError(ex, ex.Message);
        // InvalidConfiguration, InvalidRoute, Unknown and any other code not listed here fall
        // through to the generic message.
        switch (ex.ErrorCode)
        {
            case PlcErrorCode.Timeout:
                context.Error("Timeout exceeded waiting for response from PLC");
                break;
            case PlcErrorCode.WriteError:
                // A null AffectedTags is treated as empty, so exceptions built without
                // tags give an empty list.
                context.Error("One or more tags failed to write: {0}", string.Join(", ", ex.AffectedTags ?? Enumerable.Empty<string>()));
                break;
            case PlcErrorCode.ReadError:
                context.Error("One or more tags failed to read: {0}", string.Join(", ", ex.AffectedTags ?? Enumerable.Empty<string>()));
                break;
            case PlcErrorCode.NetworkUnreachable:
                context.Error("Network is unreachable");
                break;
            case PlcErrorCode.UnsupportedData:
                context.Error("One or more tags have a value type that is invalid or unsupported at this time.");
                break;
            case PlcErrorCode.ChannelError:
                context.Error("There is a problem with the device channel.");
                break;
            default:
                context.Error("Unknown or unhandled error has occurred.");
                break;
        }
    }

    /// <summary>
    /// Yields lazily, so the names are only produced when the caller enumerates them, for example
    /// inside string.Join.
    /// </summary>
    protected IEnumerable<string> GetAffectedTags(PlcResult[] results)
    {
        for (var i = 0; i < results.Length; i++)
        {
            var result = results[i];
            if (!result.Success)
            {
                yield return result.TagName;
            }
        }
    }

    protected static PlcTag[] GetTags(IPipelineOperatorContext context, PlcResourceOptions resourceOptions, Options options)
    {
        var returnTags = new List<PlcTag>();
        // Missing groups give an empty lookup; ToDictionary throws if two groups or two tags share
        // an id.
        var tagGroups = resourceOptions.TagGroups?.ToDictionary(group => group.Id, group => group) ?? new();
        var tagIds = resourceOptions.Tags.ToDictionary(tag => tag.Id, tag => tag);

        // Each id is tried first as a group, then as a tag, keeping the order of options.Ids. A
        // group adds all its tags in the group's own order, so an id listed both directly and
        // through a group appears twice. A group that refers to an id not in Tags makes the
        // indexer throw KeyNotFoundException.
        foreach (var tagOrGroupId in options.Ids)
        {
            if (tagGroups.ContainsKey(tagOrGroupId))
            {
                var group = tagGroups[tagOrGroupId];
                returnTags.AddRange(group.TagIds.Select(x => tagIds[x]));
            }
            else if (tagIds.ContainsKey(tagOrGroupId))
            {
                var tag = tagIds[tagOrGroupId];
                returnTags.Add(tag);
            }
            else
            {
                context.FatalError("Tag / Tag Group missing from PLC schema");
            }
        }

        return returnTags.PatchAddresses().ToArray();
    }

    protected async Task<PlcResourceOptions> GetResourceOptionsAsync(IPipelineOperatorContext context, Guid id)
    {
        Resource resource = await context.GetResourceAsync(id);

        try
        {
            return PlcResourceOptions.FromResource(resource);
        }
        catch (PlcException ex)
        {
            context.FatalError(ex.Message);
            throw;
        }
    }
}

public abstract partial class PlcPipelineOperator
{
    public class Options
    {
        public Guid Resource { get; set; }
        public Guid[] Ids { get; set; }
        public MapMode? MappingMode { get; set; }
    }
}
