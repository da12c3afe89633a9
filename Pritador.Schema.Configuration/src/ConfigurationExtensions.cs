/*
 * Finds configuration entries whose keys fit a schema: each schema field becomes a key regex, the
 * caller's predicate filters the fields, and every configuration key is tested against each regex,
 * yielding the field, key and value of each match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;

namespace Pritador.Schema.Configuration
{
    public static class ConfigurationExtensions
    {
        public static IEnumerable<(SchemaField field, string key, string value)> MatchSchema(this IConfigurationRoot config, Schema schema, Predicate<SchemaField> predicate, SchemaAssembly assembly)
        {
            const RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant;

            var patterns = schema
                .ToRegexPatterns(assembly)
                .Where(x => predicate(x.field))
                .Select(x => (x.field, regex: new Regex(x.pattern, options)))
                .ToArray();

            // Results are grouped by field in pattern order, so a key matching several fields'
            // patterns is yielded once per field.
            foreach (var (field, regex) in patterns)
            {
                foreach (var kv in config.AsEnumerable())
                {
                    if (!regex.IsMatch(kv.Key)) continue;
                    yield return (field, kv.Key, kv.Value);
                }
            }
        }
    }
}
