/*
 * Database object name of up to four parts (server, catalog, schema, name) that both Orleans and
 * JSON can serialize. ToString renders it through a SqlDialect. Equality and hashing both ignore
 * case under the invariant culture, so equal identifiers hash alike and behave in dictionaries and
 * sets.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;

using Orleans;

namespace Pritador.Fusion.Pipeline.Database.Infrastructure;

[GenerateSerializer]
public class DbIdentifier : IEquatable<DbIdentifier>
{
	[Id(0)]
	[JsonPropertyName("name")]
	public string Name { get; set; } = null!;

	[Id(1)]
	[JsonPropertyName("catalog")]
	public string? Catalog { get; set; }

	[Id(2)]
	[JsonPropertyName("schema")]
	public string? Schema { get; set; }

	[Id(3)]
	[JsonPropertyName("server")]
	public string? Server { get; set; }

	public DbIdentifier()
	{

	}

	public DbIdentifier(string name, string? schema = default, string? catalog = default, string? server = default)
	{
		Name = name;
		Schema = schema;
		Catalog = catalog;
		Server = server;
	}

	/// <summary>
	/// Escapes each non-blank part in server, catalog, schema, name order and puts a dot after
	/// each, so blank parts leave no empty segment; with MySqlDialect, name "orders" in schema
	/// "sales" yields `sales`.`orders`.
	/// </summary>
	public string ToString(SqlDialect dialect)
	{
		StringBuilder builder = new StringBuilder();

		static void AppendIdentifier(string value, SqlDialect dialect, StringBuilder builder)
		{
			if (string.IsNullOrWhiteSpace(value))
			{
				return;
			}

			dialect.EscapeIdentifier(builder, value);
			builder.Append('.');
		}

		AppendIdentifier(Server!, dialect, builder);
		AppendIdentifier(Catalog!, dialect, builder);
		AppendIdentifier(Schema!, dialect, builder);
		AppendIdentifier(Name, dialect, builder);

		// Remove the last dot (.) from the string
		if (builder.Length > 0)
		{
			// Skipped when every part was blank, so such an identifier renders as an empty string.
			builder.Length -= 1;
		}

		// Final
		return builder.ToString();
	}

	public bool Equals(DbIdentifier? other)
	{
		bool AreSame(string? lhs, string? rhs)
		{
			if (lhs == null && rhs == null)
			{
				return true;
			}
			// Null matches only null; otherwise the comparison is invariant and case-insensitive,
			// so "Orders" equals "ORDERS".
			return lhs?.Equals(rhs, StringComparison.InvariantCultureIgnoreCase) ?? false;
		}

		if (other == null)
		{
			return false;
		}

		if (ReferenceEquals(this, other))
		{
			return true;
		}

		return AreSame(Name, other.Name)
			&& AreSame(Schema, other.Schema)
			&& AreSame(Catalog, other.Catalog)
			&& AreSame(Server, other.Server)
			;
	}

	public override bool Equals(object? obj)
	{
		if (obj == null)
		{
			return false;
		}
		if (ReferenceEquals(this, obj))
		{
			return true;
		}
		var other = obj as DbIdentifier;
		return other != null && Equals(other);
	}

	/// <summary>
	/// Uses the same ignore-case comparer as Equals, so identifiers that compare equal get equal
	/// hashes; a null part contributes 0.
	/// </summary>
	public override int GetHashCode()
	{
		var comparer = StringComparer.InvariantCultureIgnoreCase;
		return HashCode.Combine(
			Name == null ? 0 : comparer.GetHashCode(Name),
			Catalog == null ? 0 : comparer.GetHashCode(Catalog),
			Schema == null ? 0 : comparer.GetHashCode(Schema),
			Server == null ? 0 : comparer.GetHashCode(Server));
	}
}
