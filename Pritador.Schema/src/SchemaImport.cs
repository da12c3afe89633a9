/*
 * An import statement whose Name holds the path. SchemaModule resolves it to Name plus .schema,
 * placed beside the importing file.
 */
namespace Pritador.Schema;

public class SchemaImport : SchemaNode
{
    public override  SchemaKind Kind     => SchemaKind.Import;
    
    public override 	  IEnumerable<SchemaNode> Children => Enumerable.Empty<SchemaNode>();
    
    public SchemaImport(string path)
    : base(path)
    {
    }

    public override void Accept(SchemaNodeVisitor visitor) => visitor.Visit(this);
}
