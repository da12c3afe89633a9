/*
 * Writes a syntax tree as indented text to the given writer, one line per node. Each composite
 * node writes its label, raises the indentation one level, visits its children and lowers it
 * again, so children sit two spaces deeper than their parent. For example, an Add node over a
 * number 1 and an identifier x prints ADD, then '  NUMBER 1' and '  IDENT x'. Unary nodes fall to
 * the base visitor's empty overload, so they and everything below them print nothing.
 */
namespace Pritador.ExpressionEngine.Syntax;

public class SyntaxTreePrinterVisitor : ExpressionSyntaxVisitor
{
    private TextWriter Writer { get; }
    /// <summary>
    /// Current depth; each visit method that calls Indent also calls Dedent, which keeps the level
    /// balanced.
    /// </summary>
    private int Indentation { get; set; }

    public SyntaxTreePrinterVisitor(TextWriter writer)
    {
        Writer = writer;
    }

    public override void Visit(PathExpressionSyntax syntax)
    {
        Write("PATH");
        Indent();
        syntax.Expression.Accept(this);
        syntax.Identifier.Accept(this);
        Dedent();
    }

    public override void Visit(IdentifierExpressionSyntax syntax)
    {
        Write("IDENT " + syntax.Value);
    }

    public override void Visit(NumberLiteralExpressionSyntax syntax)
    {
        // The double is formatted with the current culture, so 1.5 may print as 1,5.
        Write($"NUMBER {syntax.Value}");
    }

    public override void Visit(IndexExpressionSyntax syntax)
    {
        Write("INDEX");
        Indent();
        // The index is printed before the indexed expression, the reverse of the field order.
        syntax.IndexExpression.Accept(this);
        syntax.Expression.Accept(this);
        Dedent();
    }

    public override void Visit(CallExpressionSyntax syntax)
    {
        Write($"CALL {syntax.FunctionName}");
        Indent();

        // Arguments come first, then the expression the call applies to, all one level deeper.
        foreach (var par in syntax.Parameters)
            par.Accept(this);

        syntax.Expression.Accept(this);
        Dedent();
    }

    public override void Visit(SyntaxTree syntax)
    {
        syntax.Expression.Accept(this);
    }

    public override void Visit(ArithmeticExpressionSyntax syntax)
    {
        // An operator not listed writes no label line, yet its operands are still printed one
        // level deeper.
        switch (syntax.Operator)
        {
            case ArithmeticOperator.Add:
                Write("ADD");
                break;
            case ArithmeticOperator.Subtract:
                Write("SUB");
                break;
            case ArithmeticOperator.Multiply:
                Write("MUL");
                break;
            case ArithmeticOperator.Power:
                Write("POW");
                break;
            case ArithmeticOperator.Modulus:
                Write("MOD");
                break;
            case ArithmeticOperator.Divide:
                Write("DIV");
                break;
        }
        
        Indent();
        syntax.Left.Accept(this);
        syntax.Right.Accept(this);
        Dedent();
    }

    public override void Visit(StringLiteralExpressionSyntax syntax)
    {
        Write("STRING " + syntax.Value);
    }

    private void Indent()
    {
        Indentation++;
    }

    private void Dedent()
    {
        Indentation--;
    }

    private void Write(string line)
    {
        // Two spaces per indentation level, written before the line itself.
        for (var i = 0; i < Indentation; i++)
            Writer.Write("  ");

        Writer.WriteLine(line);
    }
}
