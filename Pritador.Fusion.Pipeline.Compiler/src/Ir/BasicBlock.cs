/*
 * Holds an ordered list of IR nodes; Accept hands each node to the visitor in list order, so the
 * visit order is the order the nodes were added.
 */
using System.Collections.Generic;

namespace Pritador.Fusion.Pipeline.Compiler.Ir
{
    public class BasicBlock : List<Node>
    {
        public BasicBlock() : base()
        {
        }

        public BasicBlock(IEnumerable<Node> nodes) : base(nodes)
        {
        }

        public void Accept(NodeVisitor visitor)
        {
            foreach (var node in this)
            {
                node.Accept(visitor);
            }
        }
    }
}
