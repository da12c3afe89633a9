/*
 * Flattens a schema into configuration-key regex patterns, one per field, by walking fields
 * depth-first while a stack holds the key segments of the current path. Array fields add a
 * digit-capturing index segment, anonymous types are walked inline, and named object types are
 * looked up in the assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pritador.Schema.Configuration
{
    public static class SchemaExtensions
    {
        public static IEnumerable<(SchemaField field, string pattern)> ToRegexPatterns(this Schema schema, SchemaAssembly assembly = default)
        {
            var stack = new Stack<string>();
            // Named schemas being expanded on the current path; a schema that refers back to one of
            // them is not expanded again.
            var path = new HashSet<Schema> { schema };
            return Walk(schema.Fields);

            IEnumerable<(SchemaField, string)> Walk(IEnumerable<SchemaField> fields)
            {
                foreach (var field in fields)
                {
                    stack.Push(field.Name);
                    if (field.TypeId.IsArray) stack.Push(@"(\d+)");

                    if (field.TypeId.IsAnonymous)
                    {
                        var nested = (Schema) field.TypeId.NodeRef;
                        foreach (var next in Walk(nested.Fields))
                            yield return next;
                    }
                    else if (field.TypeId.IsObject)
                    {
                        // With no assembly, or no schema of that name and kind, the field yields
                        // no pattern and its pushed segments are popped before moving on.
                        var nested = assembly?.Schemas.FirstOrDefault(x => x.Name.Equals(field.TypeId.Name) && x.Kind == SchemaKind.Schema);
                        if (nested is null)
                        {
                            if (field.TypeId.IsArray) stack.Pop();
                            stack.Pop();
                            continue;
                        }

                        // A schema already on the current path is not walked again, but the field
                        // itself still gets its pattern below.
                        if (path.Add(nested))
                        {
                            foreach (var next in Walk(nested.Fields))
                                yield return next;
                            path.Remove(nested);
                        }
                    }

                    // Nested fields come out before their parent, and Reverse turns the top-first
                    // stack into root-to-leaf order: array Servers holding Host yields
                    // "Servers:(\d+):Host", then "Servers:(\d+)".
                    yield return (field, string.Join(":", stack.Reverse()));

                    if (field.TypeId.IsArray) stack.Pop();
                    stack.Pop();
                }
            }
        }
    }
}
