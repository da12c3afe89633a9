/*
 * Sets the Parent of schema nodes by walking each tree with a stack of ancestors. Every visit that
 * descends pushes the current node, visits its children, then pops. This makes Parent the nearest
 * enclosing node. Apply walks a sequence of roots with one shared visitor. Schema roots and
 * imports never get a Parent assigned.
 */
using System.Collections.Generic;

namespace Pritador.Schema.Visitors;

public class ParentVisitor : SchemaNodeVisitor
{
    private Stack<SchemaNode> Parents { get; }

    /// <summary>
    /// Null when the stack is empty, as while visiting a root.
    /// </summary>
    public SchemaNode? Parent => Parents.Count > 0 ? Parents.Peek() : null;

    public ParentVisitor()
    {
        Parents = new Stack<SchemaNode>();
    }

    public static void Apply(IEnumerable<SchemaNode> nodes)
    {
        var visitor = new ParentVisitor();
        foreach (var node in nodes) node.Accept(visitor);
    }

    public override void Visit(Schema node)
    {
        VisitChildren(node, node.Attributes);
        VisitChildren(node, node.Fields);
    }

    public override void Visit(SchemaField node)
    {
        node.Parent = Parent;
        // Visited before this field is pushed, so the type id takes the field's parent, not the
        // field.
        node.TypeId.Accept(this);
        VisitChildren(node, node.Attributes);
    }

    public override void Visit(SchemaEnum node)
    {
        node.Parent = Parent;
        VisitChildren(node, node.Attributes);
        VisitChildren(node, node.Fields);
    }

    public override void Visit(SchemaEnumField node)
    {
        node.Parent = Parent;
        VisitChildren(node, node.Attributes);
    }

    public override void Visit(SchemaAttribute node)
    {
        node.Parent = Parent;
    }

    public override void Visit(SchemaComment node)
    {
        node.Parent = Parent;
    }

    public override void Visit(SchemaImport node)
    {
    }

    public override void Visit(SchemaTypeId node)
    {
        // A type that refers back to a schema being walked is not walked again.
        if (Parents.Contains(node)) return;
        node.Parent = Parent;
        VisitChildren(node, node.Children);
    }

    /// <summary>
    /// The push and pop bracket the loop, so every sibling sees the same parent and the stack
    /// returns to its earlier depth.
    /// </summary>
    private void VisitChildren(SchemaNode parent, IEnumerable<SchemaNode> nodes)
    {
        Parents.Push(parent);
        foreach (var node in nodes) node.Accept(this);
        Parents.Pop();
    }
}
