/*
 * Compiles a syntax tree into instructions by walking it with a visitor that writes into the
 * context's shared ExpressionCodeGenerator. Each node emits its operands first and then the load,
 * call or operator that uses them, so code comes out in post-order. Execute returns nothing; the
 * instructions stay in the generator until ExpressionCompilerContext.Build or BuildUnit calls
 * Generate. If a folding pass runs on the same context beforehand, this pass emits the folded
 * literals.
 */
using Pritador.ExpressionEngine.Syntax;
using Pritador.ExpressionEngine.Visitors;

namespace Pritador.ExpressionEngine.Compiler.Passes;

public class CodeGenerationPass : ExpressionCompilerPass
{
    /// <inheritdoc />
    public override void Execute(ExpressionCompilerContext context)
    {
        // The visitor writes into context.CodeGen, so every instruction accumulates in the
        // generator owned by the context.
        var visitor = new CodeGeneratorVisitor(context);
        context.Syntax.Accept(visitor);
    }

    internal class CodeGeneratorVisitor : ExpressionSyntaxVisitor
    {
        private ExpressionCompilerContext Compiler { get; }
        private ExpressionCodeGenerator CodeGen => Compiler.CodeGen;

        public CodeGeneratorVisitor(ExpressionCompilerContext compiler)
        {
            Compiler = compiler;
        }

        public ExpressionUnit BuildUnit()
        {
            return CodeGen.Generate();
        }
        
        public override void Visit(SyntaxTree syntax)
        {
            syntax.Expression.Accept(this);
        }

        public override void Visit(PathExpressionSyntax syntax)
        {
            syntax.Expression.Accept(this);
            // The target expression is emitted first, then a call whose name is "$_path_" plus the
            // identifier; for identifier "name" the call is "$_path_name".
            CodeGen.Call("$_path_" + syntax.Identifier.Value);
        }

        /// <inheritdoc />
        public override void Visit(IdentifierExpressionSyntax syntax)
        {
            // An identifier becomes a named data load, not a string constant.
            CodeGen.LoadData(syntax.Value);
        }

        /// <inheritdoc />
        public override void Visit(NumberLiteralExpressionSyntax syntax)
        {
            CodeGen.Load(syntax.Value);
        }

        public override void Visit(IndexExpressionSyntax syntax)
        {
            // The index is emitted before the indexed expression, and "$_index" comes last, so the
            // consumer depends on this order.
            syntax.IndexExpression.Accept(this);
            syntax.Expression.Accept(this);
            CodeGen.Call("$_index");
        }

        /// <inheritdoc />
        public override void Visit(StringLiteralExpressionSyntax syntax)
        {
            CodeGen.LoadString(syntax.Value);
        }

        /// <inheritdoc />
        public override void Visit(CallExpressionSyntax syntax)
        {
            var fn = syntax.FunctionName.Value;
            
            // Arguments are emitted in their declared order, then the target expression, and the
            // call by function name comes last.
            foreach (var parameter in syntax.Parameters)
                parameter.Accept(this);
            
            syntax.Expression.Accept(this);
            CodeGen.Call(fn);
        }

        /// <inheritdoc />
        public override void Visit(ArithmeticExpressionSyntax syntax)
        {
            // Left is emitted before right so that order-sensitive operators keep source order; 7
            // - 2 emits 7, then 2, then Sub.
            syntax.Left.Accept(this);
            syntax.Right.Accept(this);

            // This switch covers all six ArithmeticOperator values; any other value would emit no
            // operator instruction.
            switch (syntax.Operator)
            {
                case ArithmeticOperator.Add:
                    CodeGen.Add();
                    break;
                case ArithmeticOperator.Subtract:
                    CodeGen.Sub();
                    break;
                case ArithmeticOperator.Multiply:
                    CodeGen.Mul();
                    break;
                case ArithmeticOperator.Divide:
                    CodeGen.Div();
                    break;
                case ArithmeticOperator.Modulus:
                    CodeGen.Mod();
                    break;
                case ArithmeticOperator.Power:
                    CodeGen.Pow();
                    break;
            }
        }

        /// <inheritdoc />
        public override void Visit(UnaryExpressionSyntax syntax)
        {
            syntax.Expression.Accept(this);

            switch (syntax.Operator)
            {
                case UnaryOperator.Negative:
                    CodeGen.Negate();
                    break;
                // Unary plus emits nothing, so the operand's value is left as the result.
                case UnaryOperator.Positive:
                    break;
            }
        }
    }
}
