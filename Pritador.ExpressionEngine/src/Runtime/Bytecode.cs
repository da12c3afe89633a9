namespace Pritador.ExpressionEngine.Runtime;

/// <summary>
/// An enumeration containing the bytecodes for the Expression Engine VM.
/// </summary>
public enum Bytecode
{
    /// <summary>
    /// Instructs the VM to do nothing
    /// </summary>
    Nop,

    /// <summary>
    /// LoadDouble keeps the double bits in Operand1, as Dump reads it.
    /// </summary>
    LoadInt64,
    LoadDouble,
    LoadData,
    LoadMetadata,
    LoadString,
    Pop,
    Call,
    Add,
    Sub,
    Mul,
    Div,
    Mod,
    Pow,
    Negate,
}
