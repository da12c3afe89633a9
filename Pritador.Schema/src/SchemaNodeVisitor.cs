/*
 * One abstract overload per concrete node type. Each node's Accept calls the overload for its own
 * type, so a subclass must handle all eight.
 */
namespace Pritador.Schema;

public abstract class SchemaNodeVisitor
{
    public abstract void Visit(Schema           node);
    public abstract void Visit(SchemaField      node);
    public abstract void Visit(SchemaEnum       node);
    public abstract void Visit(SchemaEnumField  node);
    public abstract void Visit(SchemaAttribute  node);
    public abstract void Visit(SchemaComment    node);
    public abstract void Visit(SchemaImport     node);
    public abstract void Visit(SchemaTypeId     node);
}
