-- System flags (SystemFlagsRepository): one value per key.
create table if not exists flags (
    key text primary key not null,
    value text null,
    timestamp text not null
);
