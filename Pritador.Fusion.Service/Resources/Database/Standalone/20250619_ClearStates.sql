-- Grain state written before this migration is dropped once. PRAGMA user_version records that it
-- ran, so later starts keep the states table.
delete from states where (select user_version from pragma_user_version) < 20250619;
pragma user_version = 20250619;
