-- Versioned configuration documents (SqliteDbConfigurationRepository).
create table if not exists configurations (
    id text primary key not null,
    version text not null,
    date_created text not null,
    date_modified text not null,
    configuration blob not null
);
