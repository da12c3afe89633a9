using Pritador.Fusion.Infrastructure;

namespace Pritador.Fusion.Pipeline.Compiler.Ir
{
    /// <summary>
    /// Each node type has its own overload, and a node's Accept picks which one runs.
    /// </summary>
    public abstract class NodeVisitor
    {

        /// <summary>
        /// Handles a module and transfers control to the contents of a module
        /// </summary>
        /// <param name="node"></param>
        public abstract void Visit(Module node);


        /// <summary>
        /// Handles the call to an operator
        /// </summary>
        /// <param name="node"></param>
        public abstract void Visit(Call node);

        /// <summary>
        /// Handles the fanout to multiple operators
        /// </summary>
        /// <param name="node"></param>
        public abstract void Visit(Fanout node);


        /// <summary>
        /// Handles the call to initialize an operator before any inputs are processed
        /// </summary>
        /// <param name="node"></param>
        public abstract void Visit(Init node);



        /// <summary>
        /// Falls back to doing nothing for node types that have no dedicated overload.
        /// </summary>
        public virtual void Visit(Node node)
        {

        }
    }
}
