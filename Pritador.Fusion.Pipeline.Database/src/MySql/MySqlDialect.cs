/*
 * MySQL quoting rules for SqlDialect, used for example when DbIdentifier renders names; one shared
 * Instance is exposed.
 */
using System;
using System.Linq;
using System.Text;

using Pritador.Fusion.Pipeline.Database.Infrastructure;

using MySqlConnector;

namespace Pritador.Fusion.Pipeline.Database.MySql;

public class MySqlDialect : SqlDialect
{
	/// <summary>
	/// Wraps the value in backticks and doubles inner backticks, reading at most the first 64
	/// chars; it drops leading whitespace, NUL, '.', '/', '\\' and surrogate chars, and trims
	/// trailing spaces, so " a.b`c " becomes `ab``c`.
	/// </summary>
	public override void EscapeIdentifier(StringBuilder builder, string value)
	{
		char next;
		var chars = new [] { '\0', '.', '/', '\\' };
		int index = 0;
		bool first = true;

		builder.Append('`');

		int max = Math.Min(value.Length, 64);
		while (index < max)
		{
			next = value[index++];

			if (char.IsWhiteSpace(next) && first) continue;
			if (chars.Contains(next)) continue;
			if (char.IsHighSurrogate(next)) continue; // Skip surrogates
			if (char.IsLowSurrogate(next)) continue;  // Skip surrogates

			if (next == '`') builder.Append("``");
			else builder.Append(next);

			first = false;
		}

		while (builder.Length > 0 && builder[^1] == ' ') builder.Length--; // Trim space

		builder.Append('`');
	}
	
	public override void EscapeString(StringBuilder builder, string value)
	{
		// Escapes the content only; no surrounding quotes are added here.
		value = MySqlHelper.EscapeString(value);
		builder.Append(value);
	}

	public static readonly MySqlDialect Instance = new();
}
