/*
 * Binary arithmetic operators; code generation and constant folding handle all six.
 */
namespace Pritador.ExpressionEngine.Syntax;

public enum ArithmeticOperator { Add, Subtract, Multiply, Divide, Power, Modulus }
