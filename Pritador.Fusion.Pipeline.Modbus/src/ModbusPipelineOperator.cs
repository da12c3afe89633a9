/*
 * Base for Modbus operators that resolve selected ids, each naming a tag or a group, against a
 * resource's Modbus configuration. GetConfigurationAsync loads that configuration, expands the ids
 * through FindItems and GetDistinctItems, and rejects missing ids or string tags without a length.
 * GetTags expands ids for derived operators, using lookup dictionaries built once per call and
 * reporting unknown ids through context.FatalError.
 */
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Pritador.Fusion.Infrastructure.Pipeline;

namespace Pritador.Fusion.Pipeline.Modbus
{
    public abstract class ModbusPipelineOperator : BasePipelineOperator
    {

        public class Options
        {
            public Guid Resource { get; set; }

            public Guid[] Ids { get; set; } = null!;

            public MapMode? MappingMode { get; set; }
        }

        /// <summary>
        /// Lazily yields the tag with this id, or else every tag of the group with this id. Tags
        /// are checked first, so an id in both resolves as a tag. SingleOrDefault throws if two
        /// tags or two groups share the id, and an id matching neither throws KeyNotFoundException
        /// once enumeration reaches it.
        /// </summary>
        private static IEnumerable<ModbusItem> FindItems(Guid id, ModbusResourceConfiguration config)
        {
            var tag = config.Tags.SingleOrDefault(x => x.Id == id);
            if (tag != null)
            {
                yield return tag;
            }
            else
            {
                var groupItem = config.Groups.SingleOrDefault(x => x.Id == id);
                if (groupItem != null)
                {
                    // Group entries with no matching tag are skipped, so a group of [A, X] with X
                    // unknown yields only A.
                    foreach (var tagItem in groupItem.TagIds.Where(tagId => config.Tags.Any(tag => tag.Id == tagId))
                        .Select(tagId => config.Tags.Single(tag => tag.Id == tagId)))
                    {
                        yield return tagItem;
                    }
                }
                else
                {
                    throw new KeyNotFoundException($"Id {id} was not found in modbus tags or groups.");
                }
            }
        }

        /// <summary>
        /// Keeps the first item seen for each Id and preserves order, so A, A, B yields A, B. It is
        /// lazy like its input.
        /// </summary>
        private static IEnumerable<ModbusItem> GetDistinctItems(IEnumerable<ModbusItem> items)
        {
            var exists = new HashSet<Guid>();
            foreach (var x in items)
            {
                if (!exists.Contains(x.Id))
                {
                    exists.Add(x.Id);
                    yield return x;
                }
            }
        }

        /// <summary>
        /// ToDictionary throws if two groups or two tags share an Id. Ids are not deduplicated
        /// here, so a tag selected directly and through a group is yielded twice.
        /// </summary>
        protected static IEnumerable<ModbusItem> GetTags(IPipelineOperatorContext context, ModbusResourceConfiguration resourceOptions, Guid[] itemIds)
        {
            var groupIds = resourceOptions.Groups?.ToDictionary(group => group.Id, group => group) ?? new Dictionary<Guid, ModbusItemGroup>();
            var tagIds = resourceOptions.Tags.ToDictionary(tag => tag.Id, tag => tag);

            foreach (var id in itemIds)
            {
                if (groupIds.ContainsKey(id))
                {
                    var group = groupIds[id];
                    foreach (var item in group.TagIds)
                    {
                        // Throws KeyNotFoundException when the group lists an id absent from Tags.
                        yield return tagIds[item];
                    }
                }
                else if (tagIds.ContainsKey(id))
                {
                    yield return tagIds[id];
                }
                else
                {

                    context.FatalError("Referencing tag/tagGroup missing from plc resource");
                }
            }
        }

        protected async Task<ModbusResourceConfiguration?> GetConfigurationAsync(IPipelineOperatorContext context, Options options)
        {
            var resource = await context.GetResourceAsync(options.Resource);
            var resourceCfg = resource.Configuration.GetConfiguration<ModbusResourceConfiguration>();
            if (options.Ids == null)
            {
                context.FatalError("Selected tag ids not found in configuration.");
                return default;
            }

            // ToArray forces the lazy lookups, so an unknown id throws here. A selected String tag
            // whose Length is null makes Any true, and the method returns null after the fatal
            // error.
            var hasMissingLength = GetDistinctItems(options.Ids.SelectMany(id => FindItems(id, resourceCfg))).ToArray()
                .Any(x => x.DataType == Apache.Arrow.Types.ArrowTypeId.String && !x.Length.HasValue);
            if (hasMissingLength)
            {
                context.FatalError("One or more string type tags in the resource don't have a string length set");
                return default;
            }

            return resourceCfg;
        }
    }
}
