-- Base schema. Every statement is safe to repeat: the scripts run on each start.
-- Ids are text (Guids bound as upper-case text), dates are text (yyyy-MM-dd HH:mm:ss.fffffff).

create table if not exists alerts (
    id text primary key not null,
    status integer not null,
    severity integer not null,
    date_created text not null,
    date_acknowledged text null,
    title text not null,
    message text not null
);
create index if not exists ix_alerts_date_created on alerts (date_created);

create table if not exists tags (
    id text primary key not null,
    name text not null
);

create table if not exists dashboards (
    id text primary key not null,
    name text not null,
    description text not null default '',
    date_created text not null,
    date_last_modified text not null,
    tag_id text null,
    pipeline_id text null
);

create table if not exists dashboard_configurations (
    dashboard_id text not null references dashboards (id) on delete cascade,
    key text not null,
    value text null
);
create index if not exists ix_dashboard_configurations on dashboard_configurations (dashboard_id);

create table if not exists dashboard_widgets (
    id text primary key not null,
    dashboard_id text not null references dashboards (id) on delete cascade,
    kind text not null,
    title text null
);
create index if not exists ix_dashboard_widgets on dashboard_widgets (dashboard_id);

create table if not exists dashboard_widget_layouts (
    id text not null,
    dashboard_widget_id text not null references dashboard_widgets (id) on delete cascade,
    breakpoint text not null,
    x integer not null,
    y integer not null,
    width integer not null,
    height integer not null
);
create index if not exists ix_dashboard_widget_layouts on dashboard_widget_layouts (dashboard_widget_id);

create table if not exists dashboard_widget_configurations (
    dashboard_widget_id text not null references dashboard_widgets (id) on delete cascade,
    key text not null,
    value text null
);
create index if not exists ix_dashboard_widget_configurations on dashboard_widget_configurations (dashboard_widget_id);

create table if not exists resources (
    id text primary key not null,
    kind text not null,
    name text not null,
    version integer not null,
    date_created text not null,
    date_last_modified text not null
);

create table if not exists resource_configurations (
    resource_id text not null references resources (id) on delete cascade,
    key text not null,
    value text null
);
create index if not exists ix_resource_configurations on resource_configurations (resource_id);

create table if not exists pipelines (
    id text primary key not null,
    tag_id text null,
    entry_point_id text not null,
    date_created text not null,
    date_last_modified text not null,
    date_last_executed text null
);

create table if not exists pipeline_metadata (
    pipeline_id text not null references pipelines (id) on delete cascade,
    key text not null,
    value text null,
    primary key (pipeline_id, key)
);

create table if not exists pipeline_operators (
    pipeline_id text not null references pipelines (id) on delete cascade,
    id text not null,
    kind text not null,
    position integer not null,
    primary key (pipeline_id, id)
);

-- scope is 'configuration' or 'metadata'.
create table if not exists pipeline_operator_settings (
    pipeline_id text not null references pipelines (id) on delete cascade,
    operator_id text not null,
    scope text not null,
    key text not null,
    value text null,
    primary key (pipeline_id, operator_id, scope, key)
);

create table if not exists pipeline_pipes (
    pipeline_id text not null references pipelines (id) on delete cascade,
    id text not null,
    source_id text not null,
    sink_id text not null,
    selector integer not null,
    position integer not null,
    primary key (pipeline_id, id)
);

create table if not exists pipeline_jobs (
    id text primary key not null,
    pipeline_id text not null,
    status integer not null,
    date_created text not null,
    date_last_modified text not null,
    date_started text null,
    date_completed text null,
    date_cancelled text null
);
create index if not exists ix_pipeline_jobs_pipeline_id on pipeline_jobs (pipeline_id);

create table if not exists pipeline_alerts (
    timestamp text not null,
    severity integer not null,
    job_id text not null,
    pipeline_id text not null,
    operator_id text null,
    message text not null
);
create index if not exists ix_pipeline_alerts_job_id on pipeline_alerts (job_id);

create table if not exists preferences (
    id integer primary key not null check (id = 1),
    data text not null,
    date_last_modified text not null
);

-- Grain state of Grain<T> (SqliteGrainStorage).
create table if not exists states (
    "key" text not null,
    "type" text not null,
    version text not null,
    etag text not null,
    "data" blob null,
    unique ("key", "type")
);
