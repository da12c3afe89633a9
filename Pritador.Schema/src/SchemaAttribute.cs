/*
 * A named attribute with a list of raw values, kept by schemas, fields, enums and enum fields. It
 * is a leaf with no children.
 */
using System.Collections.Immutable;

namespace Pritador.Schema;

public class SchemaAttribute : SchemaNode
{
    // PROPERTIES: Node ---------------------
    
    public override  SchemaKind                    Kind     => SchemaKind.Attribute;
    
    public override  IEnumerable<SchemaNode> Children => Enumerable.Empty<SchemaNode>();
    
    // PROPERTIES: Attribute ----------------
    
    public ImmutableList<object> Values { get; }
    
    // CONSTRUCTOR ---------------------------
    
    public SchemaAttribute(string name, IEnumerable<object>? values)
    : base(name)
    {
        // A null values sequence becomes an empty list, so Values is never null for callers.
        Values   = values is not null ? values.ToImmutableList() : ImmutableList<object>.Empty;
    }

    // METHODS: Node ------------------------
    
    public override void Accept(SchemaNodeVisitor visitor) => visitor.Visit(this);
}
