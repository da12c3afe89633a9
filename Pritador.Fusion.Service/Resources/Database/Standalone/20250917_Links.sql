-- Shared links (SqliteDbLinkRepository); ref names the linked entity.
create table if not exists links (
    id text primary key not null,
    data text not null,
    ref text null
);
create index if not exists ix_links_ref on links (ref);
