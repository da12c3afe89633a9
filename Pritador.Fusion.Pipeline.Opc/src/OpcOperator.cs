/*
 * Base for OPC pipeline operators that checks the operator setup when it starts. It loads the OPC
 * options of the referenced resource and picks the configured tags whose ids the operator
 * selected. It reports fatal errors when the options are missing, when no tag matches, or when a
 * selected tag has an unsupported type.
 */
using Pritador.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Infrastructure.Domain.Resources;

namespace Pritador.Fusion.Pipeline.Opc;

public abstract class OpcOperator : BasePipelineOperator
{
    /// <summary>
    /// Output selectors passed to EmitAsync to route a batch to the success or the error branch.
    /// </summary>
    public enum Selector
    {
        Success = 0,
        Error = 1
    }

    protected Guid Resource { get; set; }

    public override async Task InitializeAsync(IPipelineOperatorContext context)
    {
        var configuration = await GetResourceOptionsAsync(context);
        if (configuration == null)
        {
            context.FatalError("Resource configuration is invalid or missing");
            return;
        }

        var operatorOptions = context.Configuration<OperatorOptions>();
        Resource = operatorOptions.Resource;

        var tagIdsSet = operatorOptions.Ids.ToHashSet();
        // Selected ids not found in the configuration are dropped without notice, and the check
        // fails only when none match. The query is lazy and is evaluated again by each Any and
        // foreach below.
        var selectedTagIds = configuration.Tags.Where(x => tagIdsSet.Contains(x.Id));
        var selectedTagsUnsupported = selectedTagIds.Where(x => !x.Type.IsSupportedType());

        if (!selectedTagIds.Any())
        {
            context.FatalError("No tags have been selected.");
            return;
        }

        if (selectedTagsUnsupported.Any())
        {
            foreach (var tag in selectedTagsUnsupported)
                context.Error($"The data type <{tag.Type}> for tag <{tag.Alias}> is not currently supported");
            context.FatalError("Opc operator has tags with unsupported data types");
        }
    }

    /// <summary>
    /// Reads only the resource id from the operator configuration. The result can be null, which
    /// InitializeAsync treats as a fatal error.
    /// </summary>
    protected async Task<OpcResourceOptions> GetResourceOptionsAsync(IPipelineOperatorContext context)
    {
        var options = context.Configuration<OptionsBase>();
        var resource = await context.GetResourceAsync(options.Resource);

        return resource.Configuration.GetConfiguration<OpcResourceOptions>();
    }

    private class OptionsBase
    {
        public Guid Resource { get; set; }
    }
}
