-- Store-and-forward cache, schema version 1: one row per queued request, read back in sequence order.
create table if not exists schema (version int not null);
delete from schema;
insert into schema (version) values (1);

create table if not exists cache (
    id blob not null primary key,
    timestamp text not null,
    sequence integer not null,
    count integer not null,
    len integer not null,
    batch blob null,
    command blob not null
);

create index if not exists ix_cache_sequence on cache (sequence);
