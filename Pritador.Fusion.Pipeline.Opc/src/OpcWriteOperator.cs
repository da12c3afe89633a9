/*
 * Writes incoming Arrow record batches to OPC tags through the OPC client resource and emits a
 * per-tag result batch. InitializeAsync resolves the configured tag ids against the resource's tag
 * list once, filling Schema, TagIds and TagNames. ExecuteAsync reads those three on every batch:
 * TagNames for input validation, TagIds and Schema for building the write request. In Alias mode
 * GetTagName is the bridge from a generated key back to the column name. Validation failures and
 * write exceptions both emit a null batch on the Error selector instead of throwing.
 */
using Apache.Arrow;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Pipeline.Opc.ResourceHandlers;
using Pritador.Fusion.Pipeline.Opc.Traits;

namespace Pritador.Fusion.Pipeline.Opc;

public class OpcWriteOperator : OpcOperator
{
    /// <summary>
    /// Keyed by the entries of TagIds; in Alias mode the keys are generated GUID strings, not real
    /// tag ids.
    /// </summary>
    private IDictionary<string, OpcResourceOptions.Tag> Schema { get; } = new Dictionary<string, OpcResourceOptions.Tag>();
    /// <summary>
    /// Same order as the configured Ids, which is the order values are read from the input and sent
    /// to the resource.
    /// </summary>
    private string[] TagIds { get; set; } = System.Array.Empty<string>();
    private string[] TagNames { get; set; } = System.Array.Empty<string>();

    public override async Task InitializeAsync(IPipelineOperatorContext context)
    {
        await base.InitializeAsync(context);

        var options = context.Configuration<OperatorOptions>();
        var resource = await GetResourceOptionsAsync(context);
        
        // Single throws if a configured id matches no resource tag or more than one, so a bad id
        // fails initialization.
        if (options.MappingMode == MapMode.Name)
        {
            TagIds = options.Ids.ToArray();

            foreach (var id in TagIds)
            {
                var tag = resource.Tags.Single(x => x.Id == id);
                Schema[id] = tag;
            }
        }
        else
        {
            var ids = new List<string>();
            foreach (var id in options.Ids)
            {
                var tag = resource.Tags.Single(x => x.Id == id);
                // A fresh GUID per entry keeps keys distinct, so the same id listed twice yields
                // two Schema entries.
                var alias = Guid.NewGuid().ToString();

                ids.Add(alias);
                // Only Alias, Path and DeviceType are copied, so the write can address the tag
                // directly without its original id.
                Schema[alias] = new OpcResourceOptions.Tag
                {
                    Alias = tag.GetAlias(),
                    Path = tag.Path,
                    DeviceType = tag.DeviceType,
                };
            }
            TagIds = ids.ToArray();
        }

        // Name mode validates against the ids themselves; Alias mode validates against the aliases
        // stored in Schema.
        TagNames = options.MappingMode == MapMode.Name
            ? TagIds
            : Schema.Select(x => x.Value.Alias).ToArray();

    }
    
    public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        var options = context.Configuration<OperatorOptions>();
        // A missing mapping mode is treated as Name here.
        var mapMode = options.MappingMode ?? MapMode.Name;

        if (!TagMapping.ValidateInput(context, mapMode, data, TagNames))
        {
            await context.EmitAsync(null!, Selector.Error);
            return;
        }

        // The write runs as scheduled work, so its errors surface through the catch below rather
        // than to the caller.
        await context.ScheduleAsync(async _ =>
        {
            var resource = context.GetResourceTrait<IOpcClientResource>(Resource);

            try
            {
                // Alias mode locates input columns by name via GetTagName; otherwise values are
                // taken by column position.
                var values = mapMode == MapMode.Alias
                    ? TagMapping.GetValuesByAlias<string, object>(data, TagIds, GetTagName)
                    : TagMapping.GetValuesByIndex<string, object>(data, TagIds);
                
                var request = new OpcWriteRequest
                {
                   ResolutionStrategy = options.MappingMode == MapMode.Name
                       ? ResolutionStrategy.LookupById
                       : ResolutionStrategy.Direct,
                   Schema = Schema,
                   TagIds = TagIds,
                   Values = values.ToArray()
                };
                
                var result = await resource.WriteAsync(request, cancellationToken);

                // Builds one row per result: tag name, success flag and result code, all three
                // columns non-nullable.
                var recordBatch = new RecordBatch.Builder()
                    .Append(
                        "Tag",
                        nullable: false,
                        builder => builder.String(x =>
                            x.AppendRange(result.Results.Select(x => x.Name))))
                    .Append(
                        "Result",
                        nullable: false,
                        builder => builder.Boolean(x =>
                            x.AppendRange(result.Results.Select(x => x.Success))))
                    .Append(
                        "ResultCode",
                        nullable: false,
                        builder => builder.UInt32(x =>
                            x.AppendRange(result.Results.Select(x => x.ResultCode))))
                    .Build();

                //Return the output of the write operation
                await context.EmitAsync(recordBatch, Selector.Success);
            }
            catch (Exception e)
            {
                // The exception is logged before the Error emit so the failure is recorded even
                // though nothing is rethrown.
                context.Error(e, "Failed to write values to OPC-UA session: {0}", e.Message);
                await context.EmitAsync(null!, Selector.Error);
            }
        });
    }
    
    /// <summary>
    /// Prefers the alias and falls back to the path when the alias is null or empty; throws if
    /// tagId is not a Schema key.
    /// </summary>
    private string GetTagName(string tagId)
    {
        var tag = Schema[tagId];
        return string.IsNullOrEmpty(tag.Alias)
            ? tag.Path
            : tag.Alias;
    }
}
