/*
 * Loads and saves dashboards in SQLite across the dashboards, dashboard_configurations,
 * dashboard_widgets, dashboard_widget_layouts and dashboard_widget_configurations tables. Each
 * public method passes a delegate to the inherited ExecuteAsync, together with Serializable
 * isolation and the caller's token, and the delegate builds and runs commands on the context it
 * receives. GetAsync sends five select statements as one command and reads their result sets in
 * order, attaching layouts and widget configuration to widgets it has already read. AddAsync
 * writes only the parent row, while UpdateAsync rewrites child rows and then updates the parent
 * row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Database;
using Pritador.Fusion.Infrastructure.Domain.Dashboards;
using Pritador.Fusion.Service.Persistence.Database;

namespace Pritador.Fusion.Service.Persistence.Sqlite
{
    /// <summary>
    /// Stores dashboards and their configuration, widgets, widget layouts and widget configuration
    /// across five tables, each operation running in its own serializable transaction.
    /// </summary>
    public class SqliteDbDashboardRepository : DbRepositoryBase, IDashboardRepository
    {
        /// <summary>
        /// Only the factory's Connection is handed to the base class; the factory itself is not
        /// kept by the repository.
        /// </summary>
        public SqliteDbDashboardRepository(SqliteDbConnectionFactory connectionFactory) : base(connectionFactory.Connection)
        {
        }

        /// <summary>
        /// Returns one summary item per row in dashboards with no filtering; a NULL tag_id becomes
        /// default(Guid) rather than failing in GetGuid.
        /// </summary>
        public async Task<DashboardIndex> GetAllAsync(CancellationToken cancellationToken = new())
        {
            // Column ordinals follow the select list: 0 id, 1 name, 2 description, 3
            // date_last_modified, 4 tag_id. The rows from Query are awaited first and then wrapped
            // in a DashboardIndex.
            return new DashboardIndex(await ExecuteAsync(
                ctx => ctx
                    .Command("select id, name, description, date_last_modified, tag_id\nfrom dashboards")
                    .Query(reader => new DashboardItem
                    {
                        Id = reader.GetGuid(0),
                        Name = reader.GetString(1),
                        Description = reader.GetString(2),
                        DateLastModified = reader.GetDateTime(3),
                        TagId = !reader.IsDBNull(4) ? reader.GetGuid(4) : default(Guid)
                    }),
                IsolationLevel.Serializable,
                cancellationToken));
        }

        public Task<Dashboard> GetAsync(Guid dashboardId, CancellationToken cancellationToken = new()) => ExecuteAsync(
            ctx => ctx.Command(
                    "select id, date_created, date_last_modified, description, name, pipeline_id\nfrom dashboards\nwhere id = @id;\n\nselect dashboard_id, key, value\nfrom dashboard_configurations\nwhere dashboard_id = @id;\n\nselect id, dashboard_id, kind, title\nfrom dashboard_widgets\nwhere dashboard_id = @id;\n\nselect dwl.id, dashboard_widget_id, breakpoint, x, y, width, height\nfrom dashboard_widget_layouts dwl\nleft join dashboard_widgets dw on dw.id == dwl.dashboard_widget_id\nwhere dw.dashboard_id = @id;\n\nselect dashboard_id, dashboard_widget_id, key, value\nfrom dashboard_widget_configurations dwc\nleft join dashboard_widgets dw on dw.id == dwc.dashboard_widget_id\nwhere dw.dashboard_id = @id;")
                .Parameter("@id", dashboardId, DbType.String)
                .ExecuteReader(reader =>
                {
                    // The return value of Read is not checked, so an unknown id fails on the first
                    // GetGuid rather than returning null.
                    reader.Read();

                    // Ordinals match the first select: 0 id, 1 date_created, 2 date_last_modified,
                    // 3 description, 4 name, 5 pipeline_id. A NULL pipeline_id becomes Guid.Empty.
                    // Configuration and Widgets start empty so the loops below can add to them
                    // directly.
                    var dashboard = new Dashboard
                    {
                        Id = reader.GetGuid(0),
                        DateCreated = reader.GetDateTime(1),
                        DateLastModified = reader.GetDateTime(2),
                        Description = reader.GetString(3),
                        Name = reader.GetString(4),
                        PipelineId = !reader.IsDBNull(5) ? reader.GetGuid(5) : Guid.Empty,
                        Configuration = new Dictionary<string, string>(),
                        Widgets = new List<Widget>()
                    };

                    // Moves to the dashboard_configurations rows. Column 0 (dashboard_id) is not
                    // read; the key is column 1 and the value is column 2. With no order by, the
                    // kept value for a repeated key is whichever row the reader returns first.
                    reader.NextResult();

                    // TryAdd keeps the first value when a key repeats instead of throwing.
                    while (reader.Read())
                        dashboard.Configuration.TryAdd(reader.GetString(1), reader.GetString(2));

                    // Moves to the widget rows. Column 1 (dashboard_id) is skipped, kind must be
                    // non-null for GetString, and a NULL title comes back through GetStringOrNull.
                    reader.NextResult();

                    // Each widget gets a fresh configuration dictionary here, but its Layouts are
                    // set only when the first matching layout row arrives below.
                    while (reader.Read())
                        dashboard.Widgets.Add(new Widget
                        {
                            Id = reader.GetGuid(0),
                            Kind = reader.GetString(2),
                            Title = reader.GetStringOrNull(3),
                            Configuration = new Dictionary<string, string>()
                        });

                    // The where clause on dw.dashboard_id drops layout rows without a matching
                    // widget, so this left join returns only rows joined to a widget of this
                    // dashboard.
                    reader.NextResult();

                    while (reader.Read())
                    {
                        // Ordinal 0 is the layout id (dwl.id) and ordinal 1 its
                        // dashboard_widget_id; both are read before Find, because Find's predicate
                        // captures widgetId.
                        var layoutId = reader.GetGuid(0);
                        var widgetId = reader.GetGuid(1);
                        // Layout rows are matched to widgets already read from the third result
                        // set; a row whose widget is not in the list is skipped.
                        var widget = dashboard.Widgets.Find(x => x.Id == widgetId);

                        // Find scans the widget list linearly for every layout row, so a dashboard
                        // with 10 widgets and 30 layouts makes up to 300 comparisons.
                        if (widget is not null)
                        {
                            // If no layouts exist, initialize the layout collection.
                            var layouts = widget.Layouts ??= new List<Layout>();

                            // Add the layout to the added widget.
                            layouts.Add(new Layout
                            {
                                Id = layoutId,
                                Breakpoint = reader.GetString(2),
                                X = reader.GetInt32(3),
                                Y = reader.GetInt32(4),
                                Width = reader.GetInt32(5),
                                Height = reader.GetInt32(6)
                            });
                        }
                    }

                    // Moves to the widget configuration rows, which are filtered to this dashboard
                    // through the same join on dashboard_widgets as the layouts.
                    reader.NextResult();

                    while (reader.Read())
                    {
                        // Column 1 is dashboard_widget_id, because the first column of this result
                        // set is dashboard_id.
                        var widgetId = reader.GetGuid(1);
                        // The same linear lookup as for layouts, keyed by the widget id read from
                        // column 1.
                        var widget = dashboard.Widgets.Find(x => x.Id == widgetId);

                        // Key and value are read as columns 2 and 3; for a key that repeats on one
                        // widget, the first row the reader returns wins.
                        if (widget is not null)
                        {
                            // If no configuration exists, initialize the collection.
                            var configuration = widget.Configuration ??= new Dictionary<string, string>();

                            // Add the configuration if the key is not present yet.
                            configuration.TryAdd(reader.GetString(2), reader.GetString(3));
                        }
                    }

                    // The dashboard is returned only after all five result sets have been read,
                    // and it becomes the result of the task that ExecuteAsync returns.
                    return dashboard;
                }),
            IsolationLevel.Serializable,
            cancellationToken);

        /// <summary>
        /// Deletes by the dashboards primary key only, binding the Guid as a string parameter as
        /// every id in this class is bound.
        /// </summary>
        public Task DeleteAsync(Guid id, CancellationToken cancellationToken = new()) => ExecuteAsync(
            ctx => ctx
                .Command("delete from dashboards where id = @id")
                .Parameter("@id", id, DbType.String)
                .ExecuteNonQuery(),
            IsolationLevel.Serializable,
            cancellationToken);

        /// <summary>
        /// Rewrites the dashboard's children by deleting and reinserting them, then updates the
        /// parent row, all inside one transaction so a failure leaves the previous state.
        /// </summary>
        public Task UpdateAsync(Dashboard dashboard, CancellationToken cancellationToken = new()) => ExecuteAsync(
            ctx =>
            {
                // Delete existing widgets and configuration.
                ctx
                    .Command("delete from dashboard_widgets where dashboard_id = @dashboardId")
                    .Parameter("@dashboardId", dashboard.Id, DbType.String)
                    .ExecuteNonQuery();

                // The widgets are deleted before the configuration; the layouts and widget
                // configuration rows are not deleted by this method.
                ctx
                    .Command("delete from dashboard_configurations where dashboard_id = @dashboardId")
                    .Parameter("@dashboardId", dashboard.Id, DbType.String)
                    .ExecuteNonQuery();

                // Each command object is prepared once and reused per row, with the parameters set
                // again before every execution.
                var insertConfigurationCommand = ctx.Command("insert into dashboard_configurations (dashboard_id, key, value)\nvalues (@id, @key, @value)");

                // Insert dashboard configuration.
                foreach (var configurationField in dashboard.Configuration)
                {
                    // For a configuration of {a: 1, b: 2}, this runs twice on the same command,
                    // with @id equal to the dashboard id both times and @key/@value set to a/1 and
                    // then b/2.
                    insertConfigurationCommand
                        .Parameter("@id", dashboard.Id, DbType.String)
                        .Parameter("@key", configurationField.Key, DbType.String)
                        .Parameter("@value", configurationField.Value, DbType.String)
                        .ExecuteNonQuery();
                }

                // The three insert commands are built before the widget loop. Inside the loop,
                // each widget's row is inserted before the layout and configuration rows that
                // carry its id as @widgetId.
                var insertWidgetCommand = ctx.Command(
                    "insert into dashboard_widgets (id, dashboard_id, kind, title)\nvalues (@id, @dashboardId, @kind, @title)");

                // Layout rows store dashboard_widget_id but no dashboard id; GetAsync finds them
                // again only by joining through dashboard_widgets.
                var insertLayoutCommand = ctx.Command(
                    "insert into dashboard_widget_layouts (id, dashboard_widget_id, breakpoint, x, y, width, height)\nvalues (@id, @widgetId, @breakpoint, @x, @y, @width, @height)");

                // Widget configuration rows also hold only the widget id, so they can be read back
                // only while their widget row exists with this dashboard_id.
                var insertWidgetConfigurationCommand =
                    ctx.Command(
                        "insert into dashboard_widget_configurations (dashboard_widget_id, key, value)\nvalues (@widgetId, @key, @value)");

                // Widgets, and each widget's Layouts and Configuration, are enumerated without
                // null checks, so every one of them must be non-null before UpdateAsync is called.
                foreach (var widget in dashboard.Widgets)
                {
                    // Insert widget.
                    insertWidgetCommand
                        .Parameter("@id", widget.Id, DbType.String)
                        .Parameter("@dashboardId", dashboard.Id, DbType.String)
                        .Parameter("@kind", widget.Kind, DbType.String)
                        .Parameter("@title", widget.Title, DbType.String)
                        .ExecuteNonQuery();

                    // Insert layouts.
                    foreach (var layout in widget.Layouts)
                    {
                        // @widgetId is taken from the enclosing widget, not from the layout, so
                        // each layout is stored under the widget that holds it in memory.
                        insertLayoutCommand
                            .Parameter("@id", layout.Id, DbType.String)
                            .Parameter("@widgetId", widget.Id, DbType.String)
                            .Parameter("@breakpoint", layout.Breakpoint, DbType.String)
                            .Parameter("@x", layout.X, DbType.String)
                            .Parameter("@y", layout.Y, DbType.String)
                            .Parameter("@width", layout.Width, DbType.String)
                            .Parameter("@height", layout.Height, DbType.String)
                            .ExecuteNonQuery();
                    }

                    // Insert configuration.
                    foreach (var configurationField in widget.Configuration)
                    {
                        // Every widget configuration entry becomes one row; the dictionary keys
                        // keep the keys unique within a widget on the way in.
                        insertWidgetConfigurationCommand
                            .Parameter("@widgetId", widget.Id, DbType.String)
                            .Parameter("@key", configurationField.Key, DbType.String)
                            .Parameter("@value", configurationField.Value, DbType.String)
                            .ExecuteNonQuery();
                    }
                }

                // The parent row is updated last, so date_last_modified changes only after every
                // child insert has succeeded.
                ctx
                    .Command(
                        "update dashboards\nset date_last_modified = @dateLastModified, name = @name, description = @description, pipeline_id = @pipelineId\nwhere id = @dashboardId")
                    .Parameter("@dashboardId", dashboard.Id, DbType.String)
                    .Parameter("@dateLastModified", dashboard.DateLastModified, DbType.String)
                    .Parameter("@name", dashboard.Name, DbType.String)
                    .Parameter("@description", dashboard.Description, DbType.String)
                    .Parameter("@pipelineId", dashboard.PipelineId, DbType.String)
                    .ExecuteNonQuery();

                // The delegate returns true only so that it has a result; UpdateAsync exposes a
                // plain Task, so callers never see this value.
                return true;
            },
            IsolationLevel.Serializable,
            cancellationToken);

        /// <summary>
        /// Inserts only the dashboards row; configuration and widgets are written through
        /// UpdateAsync.
        /// </summary>
        public Task AddAsync(Dashboard dashboard, CancellationToken cancellationToken = new()) => ExecuteAsync(
            ctx => ctx
                .Command(
                    "insert into dashboards (id, date_created, date_last_modified, description, name, pipeline_id)\nvalues (@id, @dateCreated, @dateLastModified, @description, @name, @pipelineId);")
                .Parameter("@id", dashboard.Id, DbType.String)
                .Parameter("@dateCreated", dashboard.DateCreated, DbType.String)
                .Parameter("@dateLastModified", dashboard.DateLastModified, DbType.String)
                .Parameter("@description", dashboard.Description, DbType.String)
                .Parameter("@name", dashboard.Name, DbType.String)
                .Parameter("@pipelineId", dashboard.PipelineId, DbType.String)
                .ExecuteNonQuery(),
            IsolationLevel.Serializable,
            cancellationToken);
    }
}
