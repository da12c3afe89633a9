/*
 * An enumeration with an underlying type id, its own attributes and a list of named members.
 */
using System.Collections.Immutable;

namespace Pritador.Schema;

public class SchemaEnum : SchemaNode
{
    // PROPERTIES: Node --------------------
    
    public override SchemaKind                    Kind     => SchemaKind.Enum;

    /// <summary>
    /// Yields the enum's fields, then each field's attributes. The enum's own attributes add only
    /// their children, and SchemaAttribute has none, so those attributes do not appear here.
    /// </summary>
    public override IEnumerable<SchemaNode> Children =>
               Attributes.SelectMany(x => x.Children)
          .Concat(Fields)
          .Concat(Fields.SelectMany(x => x.Children));

    // PROPERTIES: Enum --------------------

    public SchemaTypeId                         TypeId     { get; }
    public ImmutableList<SchemaAttribute>       Attributes { get; }
    public ImmutableList<SchemaEnumField>       Fields     { get; }

    // CONSTRUCTOR: Enum -------------------

    public SchemaEnum(string name, SchemaTypeId typeId, IEnumerable<SchemaEnumField> fields, IEnumerable<SchemaAttribute> attributes)
    : base(name)
    {
        TypeId     = typeId;
        Attributes = attributes.ToImmutableList();
        Fields     = fields.ToImmutableList();
    }

    // METHODS: Node -----------------------

    public override void Accept(SchemaNodeVisitor visitor) => visitor.Visit(this);
}
