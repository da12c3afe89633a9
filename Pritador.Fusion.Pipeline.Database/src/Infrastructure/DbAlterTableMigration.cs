/*
 * FluentMigrator migration that adds one column per Arrow schema field to an existing table named
 * by the options, inside its schema when one is set. Every added column is nullable, whatever the
 * field's own nullability says. Down is empty, so rolling back runs no steps.
 */
using Apache.Arrow;

using FluentMigrator;

using MySqlConnector;


namespace Pritador.Fusion.Pipeline.Database.Infrastructure;

internal class DbAlterTableMigration : Migration
{
	Schema SchemaDefinition { get; }

	DbSchemaSynchronizationOptions SchemaSynchronizationOptions { get; }

	public DbAlterTableMigration(Schema schema, DbSchemaSynchronizationOptions options)
	{
		SchemaDefinition = schema;
		SchemaSynchronizationOptions = options;
	}

	public override void Down()
	{

	}

	public override void Up()
	{
		var identifier = SchemaSynchronizationOptions.Table;

		var query = identifier.Schema switch {
			not null => Alter.Table(identifier.Name).InSchema(identifier.Schema),
			_ => Alter.Table(identifier.Name)
		};

		foreach (var arrowField in SchemaDefinition.Fields)
		{
			CreateColumn(query, arrowField.Value).Nullable();
		}
	}

	private FluentMigrator.Builders.Alter.Table.IAlterTableColumnOptionOrAddColumnOrAlterColumnSyntax CreateColumn(FluentMigrator.Builders.Alter.Table.IAlterTableAddColumnOrAlterColumnSyntax table, Field field)
	{
		// The returned builder is what lets Up mark the column nullable afterwards.
		return table.AddColumn(field.Name).AsArrowType(field.DataType);
	}
}
