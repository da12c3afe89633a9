-- Accounts that sign in through IAuthGrain (SqliteDbUserRepository).
create table if not exists users (
    id text primary key not null,
    username text not null unique,
    password_hash text not null,
    flags integer not null,
    date_created text not null,
    date_last_modified text not null
);
