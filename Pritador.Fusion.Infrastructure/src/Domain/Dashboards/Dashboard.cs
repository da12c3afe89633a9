/*
 * Defines a dashboard entity with its widgets and a flat string key/value configuration, plus a
 * lightweight summary item, an index of summaries, grid layout records and a validated tag. All
 * types are marked for Orleans serialization with fixed member ids. Copy builds a deep clone with
 * a new id. Widgets are copied with a shared dictionary, and afterwards any configuration value
 * whose key has the layouts:N:widgets:N:refId shape is rewritten from the old widget id to the
 * matching new one, so references in the clone point at the cloned widgets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain.Dashboards
{
    [GenerateSerializer]
    public partial class Dashboard : Entity
    {
        /// <summary>
        /// Collections start empty, not null, so Copy can run its Select and ToDictionary on a
        /// newly built instance.
        /// </summary>
        public Dashboard()
        {
            Widgets = [];
            Configuration = new Dictionary<string, string>();
        }

        /// <summary>
        /// Matches keys such as layouts:0:widgets:2:refId exactly; the anchors reject
        /// layouts:0:widgets:2:refIdX, and keys with non-digit indexes also fail.
        /// </summary>
        private static readonly Regex RefIdPattern = RefIdRegex();

        [GeneratedRegex(@"^layouts:\d+:widgets:\d+:refId$", RegexOptions.Compiled)]
        private static partial Regex RefIdRegex();

        [Id(0)]
        public Guid PipelineId { get; set; }

        [Id(1)]
        public string Name { get; set; }

        [Id(2)]
        public string Description { get; set; }

        [Id(3)]
        public IDictionary<string, string> Configuration { get; set; }

        [Id(4)]
        public List<Widget> Widgets { get; set; }

        [Id(5)]
        public Guid? TagId { get; set; }

        public Dashboard Copy()
        {
            // Passed to every widget Copy and read afterwards as an old-id to new-id map; only ids
            // that have an entry here can be remapped.
            var oldToNewWidgetIds = new Dictionary<Guid, Guid>();

            // Timestamps are kept from the source while Id is fresh; Configuration becomes a new
            // Dictionary so edits to the clone do not reach the source.
            var clone = new Dashboard
            {
                Id = Guid.NewGuid(),
                DateCreated = this.DateCreated,
                DateLastModified = this.DateLastModified,
                Name = this.Name,
                Description = this.Description,
                TagId = this.TagId,
                PipelineId = this.PipelineId,
                Widgets = this.Widgets.Select(w => w.Copy(oldToNewWidgetIds)).ToList(),
                Configuration = this.Configuration.ToDictionary(kv => kv.Key, kv => kv.Value)
            };

            // Remap refId configuration values
            foreach (var kv in clone.Configuration.Where(x => RefIdPattern.IsMatch(x.Key)))
            {
                // Example: the value holds old widget id A and the map has A to B, so the key gets
                // B as a string. If A has no entry, the value is emptied rather than left pointing
                // at a widget outside the clone.
                if (Guid.TryParse(kv.Value, out var oldRef))
                {
                    clone.Configuration[kv.Key] =
                        oldToNewWidgetIds.TryGetValue(oldRef, out var newRef)
                            ? newRef.ToString()
                            : string.Empty;
                }
                else
                {
                    // Not a valid Guid: clear it.
                    clone.Configuration[kv.Key] = string.Empty;
                }
            }

            return clone;
        }
    }

    [GenerateSerializer]
    public class DashboardIndex
    {
        public DashboardIndex(IEnumerable<DashboardItem> items)
        {
            // Items is an array snapshot taken here, so later changes to the source sequence do
            // not show, and as an ICollection it is fixed-size.
            this.Items = items.ToArray();
        }

        [Id(0)]
        public ICollection<DashboardItem> Items { get; }
    }
    
    [GenerateSerializer]
    public class DashboardItem
    {
        [Id(0)]
        public Guid Id { get; set; }

        [Id(1)]
        public string Name { get; set; }

        [Id(2)]
        public string Description { get; set; }

        [Id(3)]
        public DateTime DateLastModified { get; set; }

        [Id(4)]
        public Guid? TagId { get; set; }

        public DashboardItem() { }
        
        /// <summary>
        /// Carries only the summary fields; Widgets, Configuration and PipelineId are left out.
        /// </summary>
        public DashboardItem(Dashboard dashboard)
        {
            Id = dashboard.Id;
            Name = dashboard.Name;
            Description = dashboard.Description;
            DateLastModified = dashboard.DateLastModified;
            TagId = dashboard.TagId;
        }
    }

    [GenerateSerializer]
    public class Layout
    {
        [Id(0)]
        public Guid Id { get; set; }

        [Id(1)]
        public string Breakpoint { get; set; }

        [Id(2)]
        public int X { get; set; }

        [Id(3)]
        public int Y { get; set; }

        [Id(4)]
        public int Width { get; set; }

        [Id(5)]
        public int Height { get; set; }

        [Id(6)]
        public int? MinWidth { get; set; }

        [Id(7)]
        public int? MinHeight { get; set; }

        [Id(8)]
        public int? MaxWidth { get; set; }

        [Id(9)]
        public int? MaxHeight { get; set; }

        public Layout Copy()
        {
            // A shallow copy is enough since every member is a value type or string; only Id is
            // replaced.
            var clone = (Layout)this.MemberwiseClone();
            clone.Id = Guid.NewGuid();
            return clone;
        }

    }
    [GenerateSerializer]
    public class Tag
    {
        /// <summary>
        /// Both assignments go through the validating setters, so an empty Guid throws
        /// ArgumentException and a null name throws ArgumentNullException here.
        /// </summary>
        public Tag(Guid id, string name)
        {
            Id    = id;
            Name  = name;
        }

        [Id(0)]
        private Guid _id;

        [Id(1)]
        private string _name;

        public Guid Id
        {
            get => _id;
            set
            {
                if (value == Guid.Empty)
                {
                    throw new ArgumentException("Id cannot be empty", nameof(Id));
                }
                _id = value;
            }
        }

        public string Name
        {
            get => _name;
            set => _name = value ?? throw new ArgumentNullException(nameof(Name), "Name cannot be null");
        }
    }
}
