/*
 * A named object schema holding attributes and fields. Flatten walks its fields down into the
 * fields of nested object types. It looks up named types in the SchemaAssembly and reaches
 * anonymous types through each field's NodeRef.
 */
using System.Collections.Immutable;

namespace Pritador.Schema;

public class Schema : SchemaNode
{
    // PROPERTIES: Node -------------
    
    public override  SchemaKind                    Kind     => SchemaKind.Schema;
    
    /// <summary>
    /// Attributes come before fields, so a walk over Children meets every attribute of the schema
    /// before its first field.
    /// </summary>
    public override  IEnumerable<SchemaNode> Children => Attributes.Concat(Fields.Cast<SchemaNode>());
    
    // PROPERTIES: Schema -------------
    
    public ImmutableList<SchemaAttribute>       Attributes { get; }
    public ImmutableList<SchemaField>           Fields     { get; }

    // CONSTRUCTOR:
    
    public Schema(string name, IEnumerable<SchemaField> fields, IEnumerable<SchemaAttribute> attributes)
    : base(name)
    {
        Fields     = fields.ToImmutableList();
        Attributes = attributes.ToImmutableList();
    }
    
    // METHODS
    
    public IEnumerable<SchemaField> Flatten(SchemaAssembly assembly)
    {
        // Depth-first: each field is yielded before the fields of its object type. Evaluation is
        // lazy; a named schema already being expanded on the current path is not expanded again.
        IEnumerable<SchemaField> Flatten(IEnumerable<SchemaField> fields, ImmutableHashSet<Schema> path)
        {
            foreach (var field in fields)
            {
                yield return field;
                
                if (field.TypeId.IsObject)
                {
                    if (field.TypeId.IsAnonymous)
                    {
                        // Anonymous inline types are reached through NodeRef, which must already
                        // point at a Schema. The path is not extended here, so only named types
                        // are guarded against repeats.
                        var  anonymousType = (Schema) field.TypeId.NodeRef!;
                        foreach (var itemField in Flatten(anonymousType.Fields, path))
                        {
                            yield return itemField;
                        }
                    }
                    else
                    {
                        // Named types are matched by name ignoring case, and the first schema in
                        // assembly order wins. A name with no match yields only the field and
                        // nothing below it.
                        var importedType = assembly.Schemas.FirstOrDefault(x => x.Name.Equals(field.TypeId.Name, StringComparison.InvariantCultureIgnoreCase));
                        if (importedType is not null && !path.Contains(importedType))
                        {
                            foreach (var itemField in Flatten(importedType.Fields, path.Add(importedType)))
                            {
                                yield return itemField;
                            }
                        }
                    }
                }
            }
        }

        // The starting schema is on the path from the outset. If A has field b of type B and B has
        // field a of type A, the result is A.b then B.a, and A is not expanded again.
        return Flatten(Fields, ImmutableHashSet.Create(this));
    }
    
    public override void Accept(SchemaNodeVisitor visitor) => visitor.Visit(this);
}
