/*
 * One named member of an enumeration, holding its value and attributes. Its children are exactly
 * its attributes.
 */
using System.Collections.Immutable;

namespace Pritador.Schema;

public class SchemaEnumField : SchemaNode
{
    // PROPERTIES: Node -------------------------------
    
    public override  SchemaKind Kind     => SchemaKind.EnumField;
    /// <summary>
    /// The value is stored as given, with no check against the enum's TypeId, so its runtime type
    /// is whatever the caller supplied.
    /// </summary>
    public object Value { get; }
    
    public override  IEnumerable<SchemaNode> Children => Attributes;
    
    public ImmutableList<SchemaAttribute> Attributes { get; }
    
    // CONSTRUCTOR ------------------------------------
    
    public SchemaEnumField(string name, object value, IEnumerable<SchemaAttribute> attributes)
    : base(name)
    {
        Value      = value;
        Attributes = attributes.ToImmutableList();
    }

    // METHODS: Node -----------------------------------
    
    public override void Accept(SchemaNodeVisitor visitor) => visitor.Visit(this);
}
