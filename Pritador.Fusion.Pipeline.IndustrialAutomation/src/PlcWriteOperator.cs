using Apache.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Pipeline.IndustrialAutomation.Models;
using Pritador.Fusion.Pipeline.IndustrialAutomation.Traits;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using static Pritador.Fusion.Infrastructure.PipelineOperatorContextExtensions;

namespace Pritador.Fusion.Pipeline.IndustrialAutomation {
    /// <summary>
    /// Writes PLC tag values to a PLC device resource.
    /// </summary>
    /// <remarks>
    /// <para>This uses a combination of mapping mode, tag definition columns, and operator configuration to determine
    /// which PLC tags to write and what values to write to them.</para>
    /// <para>In "Id" mapping mode, the configured tags and tag IDs are passed to the PLC client as they are.
    /// In the other modes, each configured tag is given a generated identifier.</para>
    /// <para>In "Auto" mapping mode, values are matched to the configured tags by tag name. In the other modes,
    /// values are matched to the configured tags by their order.</para>
    /// </remarks>
    public class PlcWriteOperator : PlcPipelineOperator
    {
        /// <summary>
        /// Specifies the emit channels for the <see cref="PlcWriteOperator"/>.
        /// </summary>
        public enum Selector
        {
            /// <summary>
            /// Emitted when one or more tags have been successfully written.
            /// </summary>
            Success,
            /// <summary>
            /// Emitted when there was an error writing to one or more tags.
            /// </summary>
            WriteError,
            /// <summary>
            /// Emitted when attempting to write to tags with an unsupported
            /// data type.
            /// </summary>
            UnsupportedDataType
        }

        private MapMode MapMode { get; set; }
        private Guid Resource { get; set; }
        private string[] TagNames { get; set; }
        private Dictionary<Guid, PlcTag> TagDefinitions { get; set; }
        private PlcTag[] Tags { get; set; }
        private Guid[] TagIds { get; set; }

        /// <inheritdoc />
        public override async Task InitializeAsync(IPipelineOperatorContext context)
        {
            var options = context.Configuration<Options>();
            var resource = await GetResourceOptionsAsync(context, options.Resource);
            var tags = GetTags(context, resource, options);

            // Tag names are taken from the configured tags before any remapping, so the response
            // column keeps the configured names in configured order.
            TagNames = tags.Select(GetTagName).ToArray();

            // A missing mapping mode falls back to Id mode, which passes the configured tags and
            // IDs through as they are.
            MapMode = options.MappingMode ?? MapMode.Id;

            if (MapMode == MapMode.Id)
            {
                // Uses the list of tags and tag IDs provided in the configuration
                TagDefinitions = null;
                Tags = tags;
                TagIds = options.Ids;
            }
            else
            {
                // Gives each configured tag a generated identifier
                TagDefinitions = new();
                foreach (var tag in tags)
                {
                    // Each tag gets a fresh identifier on every initialization, so the identifiers
                    // in TagDefinitions are not stable across restarts.
                    var tagId = Guid.NewGuid();
                    TagDefinitions[tagId] = new PlcTag
                    {
                        Id = tagId,
                        Name = tag.Name,
                        Address = tag.Address
                    };

                    // Tags is rebuilt from the whole dictionary on each pass, so after the loop it
                    // holds one entry per configured tag.
                    Tags = TagDefinitions
                        .Select(x => x.Value)
                        .ToArray();
                }

                // TagIds is read from the same dictionary as Tags, which keeps the IDs paired with
                // the tags at each position.
                TagIds = TagDefinitions
                    .Select(x => x.Key)
                    .ToArray();
            }

            Resource = options.Resource;
        }

        /// <inheritdoc />
        public override async Task ExecuteAsync(
            IPipelineOperatorContext context,
            RecordBatch data,
            CancellationToken cancellationToken)
        {
            // When validation fails, no write is attempted and the Error selector is emitted with
            // a null batch.
            if (!Pritador.Fusion.Infrastructure.TagMapping.ValidateInput(context, MapMode, data, TagNames))
            {
                await context.EmitAsync(null, Selector.WriteError);
                return;
            }

            await context.ScheduleAsync(async _ =>
            {
                IPlcClient client = context.GetResourceTrait<IPlcClient>(Resource);

                try
                {
                    // Auto mode matches input columns to tags by name, falling back to the address
                    // when the name is empty; the other modes match by column position.
                    var inputValues = MapMode == MapMode.Auto ?
                        data.GetValuesByAlias(Tags, GetTagName, GenerateWriteItem) :
                        data.GetValuesByIndex(Tags, GenerateWriteItem);

                    var writeRequest = new WriteRequest()
                        {
                            Values = inputValues.ToArray(),
                            ResolutionStrategy = MapMode == MapMode.Id ?
                                ResolutionStrategy.LookupById :
                                ResolutionStrategy.LookupByAlias,
                            Schema = TagDefinitions,
                            TagIds = TagIds,
                        };

                    var results = await client.WriteTagsAsync(writeRequest, cancellationToken);

                    // The Result column takes one row per returned result, while the Tag column
                    // takes one row per configured tag, so both columns line up only when the
                    // client returns one result per tag in order.
                    var response = new RecordBatch.Builder()
                        .Append("Tag", false, builder => builder.String(x => x.AppendRange(TagNames)))
                        .Append("Result", false, builder => builder.Boolean(x => x.AppendRange(results.Select(result => result.Success))))
                        .Build();

                    await context.EmitAsync(response, Selector.Success);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so that it is not reported as a write error.
                    throw;
                }
                catch (ApiException e)
                {
                    context.Error($"{e.Code}: {e.Message}");

                    await context.EmitAsync(null, Selector.WriteError);
                }
                catch (PlcException e)
                {
                    HandleException(context, e);

                    await context.EmitAsync(null, Selector.WriteError);
                }
                catch (NotImplementedException)
                {
                    context.Error("Attempted to write an unsupported data type");

                    // Unlike the other error paths, the original batch is forwarded here so that
                    // it can be routed elsewhere.
                    await context.EmitAsync(data, Selector.UnsupportedDataType);
                }
            });
        }

        /// <summary>Function to create a value to write to the PLC.</summary>
        /// <remarks>
        /// This function is called for each tag provided in the configuration.
        /// </remarks>
        /// <param name="tag">
        /// Configuration item describing the tag that will be written or replaced.
        /// </param>
        /// <param name="value">The value to write to the PLC.</param>
        /// <returns>The value that will be written to the PLC.</returns>
        private static object GenerateWriteItem(PlcTag tag, object value)
        {
            return value;
        }

        private static string GetTagName(PlcTag tag)
        {
            // An empty or null name falls back to the tag address, so a tag with only an address
            // can still be matched and reported.
            return string.IsNullOrEmpty(tag.Name) ? tag.Address : tag.Name;
        }
    }
}
