/*
 * A leaf node carrying comment text under an empty name, with null content stored as an empty
 * string. SchemaModule's parse drops comment nodes.
 */
namespace Pritador.Schema;

public class SchemaComment : SchemaNode
{
    public override  SchemaKind Kind     => SchemaKind.Comment;
    
    public string Content { get; }
    
    public override  IEnumerable<SchemaNode> Children => Enumerable.Empty<SchemaNode>();
    
    public SchemaComment(string content)
    : base(string.Empty)
    {
        Content = content ?? string.Empty;
    }

    public override void Accept(SchemaNodeVisitor visitor) => visitor.Visit(this);
}
