/*
 * Base of every schema node. It gives a Kind for switching without type tests, a Name, Children
 * for walking the tree, and Accept for dispatch to the matching visitor overload.
 */
using Pritador.Schema.Visitors;

namespace Pritador.Schema;

public abstract class SchemaNode
{
    public abstract SchemaKind                    Kind     { get; }
    public          SchemaNode                    Parent   { get; set; }
    public          string                        Name     { get; }
    public abstract IEnumerable<SchemaNode>       Children { get; }

    public abstract void Accept(SchemaNodeVisitor visitor);
    
    protected SchemaNode(string name) => Name = name;
}
