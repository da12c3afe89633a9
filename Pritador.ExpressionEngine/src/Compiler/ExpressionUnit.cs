using System.Collections.Immutable;
using Pritador.ExpressionEngine.Runtime;

namespace Pritador.ExpressionEngine.Compiler;

/// <summary>
/// Represents an expression unit containing a program.
/// </summary>
public class ExpressionUnit
{
    private readonly List<string> _strings;

    /// <summary>
    /// The string constants.
    /// </summary>
    public IList<string> StringConstants => _strings;
    
    /// <summary>
    /// The instructions.
    /// </summary>
    public IList<BytecodeInstruction> Instructions { get; }
    
    /// <summary>
    /// Lookup a string constant.
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    public int LookupStringConstant(string value)
    {
        // Uses ordinal string equality and returns -1 when the value is absent.
        return _strings.FindIndex(x => x == value);
    }
    
    /// <summary>
    /// Instantiates the <see cref="ExpressionUnit"/>.
    /// </summary>
    /// <param name="constants"></param>
    /// <param name="instructions"></param>
    public ExpressionUnit(IList<string> constants, IList<BytecodeInstruction> instructions)
    {
        // The constants are copied, so later changes to the caller's list are not seen; the
        // instruction list is kept as given.
        _strings = new(constants);
        Instructions = instructions;
    }
}
