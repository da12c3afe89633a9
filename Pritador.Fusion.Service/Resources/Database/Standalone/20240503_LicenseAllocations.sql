-- Ids of the dashboards and resources that hold a licence seat.
create table if not exists license_allocations (
    entity_id text primary key not null
);
