/*
 * FluentMigrator migration that creates the table named by the options, sets its description and,
 * when given, its schema. It can add an auto-increment int64 "id" primary key, then adds one
 * column per Arrow schema field. Each column's nullability follows a fixed priority: the enabled
 * timestamp column is NOT NULL, then ForceNulls makes it nullable, otherwise the field's
 * IsNullable decides. Down is empty.
 */
using Apache.Arrow;

using FluentMigrator;

namespace Pritador.Fusion.Pipeline.Database.Infrastructure;

internal class DbMigration : Migration
{
	Schema SchemaDefinition { get; }

	DbSchemaSynchronizationOptions SchemaSynchronizationOptions { get; }

	public DbMigration(Schema schema, DbSchemaSynchronizationOptions options)
	{
		SchemaDefinition = schema;
		SchemaSynchronizationOptions = options;
	}

	public override void Down()
	{

	}

	public override void Up()
	{
		var table = Create.Table(SchemaSynchronizationOptions.Table.Name).WithDescription(SchemaSynchronizationOptions.TableDescription);

		if (!string.IsNullOrWhiteSpace(SchemaSynchronizationOptions.Table.Schema))
		{
			table.InSchema(SchemaSynchronizationOptions.Table.Schema);
		}

		if (SchemaSynchronizationOptions.CreateIdentityKey)
		{
			table.WithColumn("id").AsInt64().Identity().PrimaryKey().Unique();
		}

		// Columns

		foreach (var arrowField in SchemaDefinition.Fields)
		{
			// Force timestamp to NOT be nullable if it is to exist
			var statement = CreateColumn(table, arrowField.Value);

			// The name comparison is ordinal and case-sensitive; with timestamp column "ts"
			// enabled and ForceNulls set, field "ts" is NOT NULL and every other field is
			// nullable.
			if (SchemaSynchronizationOptions.CreateTimestampColumn && arrowField.Value.Name == SchemaSynchronizationOptions.TimestampColumnName)
			{
				statement.NotNullable();
			}
			else if (SchemaSynchronizationOptions.ForceNulls)
			{
				statement.Nullable();
			}
			else if (arrowField.Value.IsNullable)
			{
				statement.Nullable();
			}
			else
			{
				statement.NotNullable();
			}
		}
	}

	private FluentMigrator.Builders.Create.Table.ICreateTableColumnOptionOrWithColumnSyntax CreateColumn(FluentMigrator.Builders.Create.Table.ICreateTableWithColumnOrSchemaSyntax table, Field field)
	{
		return table.WithColumn(field.Name).AsArrowType(field.DataType);
	}
}
