/*
 * Writes rows of an incoming Arrow record batch to Modbus tags and emits a per-tag result batch.
 * InitializeAsync must run first: it resolves the configured tags and fixes the item ids and the
 * expected column names for the chosen mapping mode. ExecuteAsync then validates each batch
 * against those names and schedules the write through the resource's IModbusClient. It emits on a
 * Selector branch: the result batch on Success, the original batch on InvalidSourceData or
 * UnsupportedDataType, or null on WriteError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Apache.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Fusion.Pipeline.Modbus.Traits;

namespace Pritador.Fusion.Pipeline.Modbus
{
    /// <summary>
    /// The ModbusWrite operator writes data back to modbus registers.
    /// </summary>
    public class ModbusWriteOperator : ModbusPipelineOperator
    {
        /// <summary>
        /// Column names the input batch must match, in the same order as ItemIds.
        /// </summary>
        private string[] TagNames { get; set; } = System.Array.Empty<string>();
        /// <summary>
        /// Filled only in non-ByIndex modes: each fresh Guid maps to a copy of a tag holding just
        /// its Id and Name.
        /// </summary>
        private IDictionary<Guid, ModbusItem> AliasLookup { get; } = new Dictionary<Guid, ModbusItem>();
        /// <summary>
        /// In ByIndex mode these are the tag ids themselves; otherwise they are the alias keys of
        /// AliasLookup.
        /// </summary>
        private Guid[] ItemIds { get; set; } = System.Array.Empty<Guid>();

        /// <summary>
        /// Output branch each emitted batch is routed to.
        /// </summary>
        public enum Selector
        {
            /// <summary>
            /// Writing went as expected.
            /// </summary>
            Success,

            /// <summary>
            /// An error was thrown while connecting or executing modbus operations.
            /// </summary>
            WriteError,

            /// <summary>
            /// An attempt was made to write an unsupported data type.
            /// </summary>
            UnsupportedDataType,
            
            /// <summary>
            /// Data had a mismatch with the schema at runtime.
            /// </summary>
            InvalidSourceData
        }

        public ModbusWriteOperator()
        {
        }

        /// <summary>
        /// Set from the options in InitializeAsync and used later to fetch the IModbusClient trait.
        /// </summary>
        Guid ResourceId { get; set; }

        /// <summary>
        /// Asynchronously initializes the ModbusWrite operator for data processing.
        /// </summary>
        public override async Task InitializeAsync(IPipelineOperatorContext context)
        {
            var options = context.Configuration<Options>();

            var configuration = await GetConfigurationAsync(context, options);

            ResourceId = options.Resource;

            var items = ModbusPipelineOperator.GetTags(
                context,
                configuration,
                options.Ids ?? [])
                .ToArray();

            // A missing mapping mode means ByIndex, as in ExecuteAsync.
            var mapMode = options.MappingMode ?? MapMode.ByIndex;
            // Any mode other than ByIndex takes the alias path below.
            if (mapMode is MapMode.ByIndex)
            {
                ItemIds = items.Select(x => x.Id).ToArray();
            }
            else
            {
                foreach (var item in items)
                {
                    // A fresh id per tag, so two tags with the same Id get separate aliases. With
                    // tags A and B, ItemIds becomes [g1, g2], and AliasLookup[g1] holds A's Id and
                    // Name.
                    var id = Guid.NewGuid();
                    AliasLookup[id] = new ModbusItem
                    {
                        Id = item.Id,
                        Name = item.Name
                    };
                }

                // Keys and Values of this dictionary, which is only ever added to, enumerate in
                // the same order, so ItemIds and TagNames stay aligned.
                ItemIds = AliasLookup.Keys.ToArray();
            }

            TagNames = (mapMode is MapMode.ByIndex
                ? ItemIds.Select(x => x.ToString())
                : AliasLookup.Values.Select(x => x.GetTagName())).ToArray();
        }

        /// <inheritdoc/>
        public override async Task ExecuteAsync(
            IPipelineOperatorContext context,
            RecordBatch data,
            CancellationToken cancellationToken)
        {
            var options = context.Configuration<Options>();
            // The mode is read again per call; the alias data built at initialization must match
            // it.
            var mapMode = options.MappingMode ?? MapMode.ByIndex;

            // On a failed check the batch goes unchanged to InvalidSourceData and no write is
            // scheduled.
            if (!TagMapping.ValidateInput(context, mapMode, data, TagNames))
            {
                await context.EmitAsync(data, Selector.InvalidSourceData);
                return;
            }
            
            await context.ScheduleAsync(async (_) =>
            {
                try
                {
                    // Fetched inside the try, so a failure to obtain the client is reported as
                    // WriteError.
                    var client = context.GetResourceTrait<IModbusClient>(ResourceId);

                    // Each value lines up with the ItemIds entry at the same position.
                    var values = mapMode is not MapMode.ByName
                        ? TagMapping.GetValuesByIndex<Guid, object>(data, ItemIds)
                        : TagMapping.GetValuesByAlias<Guid, object>(data, ItemIds, x => AliasLookup[x].GetTagName());

                    // This path logs an error and emits nothing on any branch.
                    if (values.Any(x => x is null))
                    {
                        context.Error("Input data had 1 or more null values.");
                        return;
                    }

                    // In ByIndex mode Schema is an empty dictionary, because AliasLookup is filled
                    // only for aliases.
                    var request = new ModbusWriteRequest
                    {
                        Ids = ItemIds,
                        ResolutionStrategy = mapMode is MapMode.ByIndex
                            ? ResolutionStrategy.LookupById
                            : ResolutionStrategy.LookupByAlias,
                        Schema = AliasLookup,
                        Values = values.ToArray()
                    };

                    var response = await client.WriteAsync(request, cancellationToken);

                    var tagBuilder = new StringArray.Builder();
                    var resultBuilder = new BooleanArray.Builder();

                    // One output row per result the client returns, in the client's order, which
                    // may differ from ItemIds.
                    for (var i = 0; i < response.Results.Length; i ++)
                    {
                        var result = response.Results[i];

                        tagBuilder.Append(result.ItemName, encoding: null);
                        resultBuilder.Append(result.IsOK);
                    }

                    // Both columns are declared non-nullable.
                    var responseBatch = new RecordBatch.Builder()
                        .Append("Tag", false, tagBuilder)
                        .Append("Result", false, resultBuilder)
                        .Build();

                    await context.EmitAsync(responseBatch, Selector.Success);
                }
                catch (NotImplementedException)
                {
                    // A NotImplementedException is treated as an unsupported data type, and the
                    // input batch is forwarded so it can be handled downstream.
                    context.Error("Attempted to write an unsupported data type");
                    await context.EmitAsync(data, Selector.UnsupportedDataType);
                }
                catch (Exception ex)
                {
                    context.Error(ex, $"Got unhandled error while writing modbus tags.");
                    await context.EmitAsync(null, Selector.WriteError);
                }
            });
        }
    }
}
