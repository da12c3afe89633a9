-- One row per maintenance run (SqliteDbMaintenanceHistoryRepository).
create table if not exists maintenance_history (
    scheduleId text not null,
    configuration text not null,
    version integer not null,
    date_executed text not null,
    date_completed text not null,
    results text not null,
    success integer not null
);
create index if not exists ix_maintenance_history_schedule on maintenance_history (scheduleId, date_executed);
