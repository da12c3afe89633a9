/*
 * Serializable settings read by DbMigration and DbAlterTableMigration: the target table, its
 * description, the identity key, null forcing and the timestamp column.
 */
using Orleans;

namespace Pritador.Fusion.Pipeline.Database.Infrastructure;

[GenerateSerializer]
public class DbSchemaSynchronizationOptions
{
	[Id(0)]
	public string? Action { get; set; }

	[Id(1)]
	public DbIdentifier Table { get; set; } = null!;

	[Id(2)]
	public string TableDescription { get; set; } = null!;
	[Id(3)]
	public bool CreateIdentityKey { get; set; }
	[Id(4)]
	public bool ForceNulls { get; set; }

	[Id(5)]
	public bool CreateTimestampColumn { get; set; }

	[Id(6)]
	public string TimestampColumnName { get; set; } = null!;

	public DbSchemaSynchronizationOptions()
	{
		CreateIdentityKey = true;
		ForceNulls = true;
		TableDescription = "auto-generated";
	}
}
