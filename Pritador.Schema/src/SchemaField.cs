/*
 * A field of a schema, holding its type id, optional flag, default values and attributes, with
 * helpers that test for an attribute by name.
 */
using System.Collections.Immutable;

namespace Pritador.Schema;

public class SchemaField : SchemaNode
{
    // PROPERTIES: Node ------------------
    
    public override  SchemaKind                    Kind     => SchemaKind.Field;
    
    /// <summary>
    /// The TypeId node itself is not listed, only its Children. A field whose type has a NodeRef
    /// therefore exposes that referenced node's children after its own attributes.
    /// </summary>
    public override IEnumerable<SchemaNode>        Children => Attributes.Concat(TypeId.Children);

    // PROPERTIES: Field -----------------
    
    public SchemaTypeId                         TypeId       { get; }
    
    public ImmutableList<SchemaAttribute>       Attributes   { get; }
    
    public ImmutableList<object>                DefaultValue { get; }
    
    public bool                                 IsOptional   { get; }

    // CONSTRUCTOR: Field -----------------
    
    public SchemaField(string name, SchemaTypeId typeId, bool opt, IEnumerable<object> defaultValues, IEnumerable<SchemaAttribute> attributes)
    : base(name)
    {
        TypeId       = typeId;
        IsOptional   = opt;
        DefaultValue = defaultValues.ToImmutableList();
        Attributes   = attributes.ToImmutableList();
    }

    // METHODS

    public bool HasAttribute(string name, Predicate<SchemaAttribute> predicate)
    {
        // Only the first attribute whose name matches, ignoring case, is passed to the predicate.
        // With two range attributes, the second is never tested.
        var attribute = Attributes.FirstOrDefault(x => x.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
        return attribute is not null && predicate(attribute);
    }
    
    /// <summary>
    /// True if any attribute matches. Unlike the overload above, the caller can choose the
    /// comparison.
    /// </summary>
    public bool HasAttribute(string name, StringComparison stringComparison = StringComparison.InvariantCultureIgnoreCase)
        => Attributes.Any(attr => attr.Name.Equals(name, stringComparison));

    // METHODS: Node ---------------------

    public override void Accept(SchemaNodeVisitor visitor) => visitor.Visit(this);
}
