// Stand-in for the Pegasus parser runtime (Pegasus.Common), which is not served here.
// Only the runtime types that the generated parsers of Pritador.ExpressionEngine and Pritador.Schema
// call are written, from those callers.
namespace Pegasus.Common;

/// <summary>
/// An immutable position in the parsed text.
/// </summary>
public sealed class Cursor
{
    public Cursor(string subject, int location, string? fileName = null)
        : this(subject, location, fileName, 0, true)
    {
    }

    private Cursor(string subject, int location, string? fileName, int stateKey, bool mutable)
    {
        Subject = subject;
        Location = location;
        FileName = fileName;
        StateKey = stateKey;
        Mutable = mutable;
    }

    public string Subject { get; }

    public int Location { get; }

    public string? FileName { get; }

    /// <summary>
    /// Identifies the parser state; it stays the same as the cursor advances, so memoized results
    /// are found again at the same location.
    /// </summary>
    public int StateKey { get; }

    public bool Mutable { get; }

    public Cursor Advance(int count) => new(Subject, Location + count, FileName, StateKey, Mutable);

    public Cursor WithMutability(bool mutable) => new(Subject, Location, FileName, StateKey, mutable);

    public override string ToString() => $"{FileName}@{Location}";
}

/// <summary>
/// The result of a successful rule match.
/// </summary>
public interface IParseResult<out T>
{
    Cursor StartCursor { get; }

    Cursor EndCursor { get; }

    T Value { get; }
}

public class ParseResult<T> : IParseResult<T>
{
    public ParseResult(Cursor startCursor, Cursor endCursor, T value)
    {
        StartCursor = startCursor;
        EndCursor = endCursor;
        Value = value;
    }

    public Cursor StartCursor { get; }

    public Cursor EndCursor { get; }

    public T Value { get; }
}

public delegate IParseResult<T> ParseDelegate<T>(ref Cursor cursor);

/// <summary>
/// A value that records the span of text it was parsed from.
/// </summary>
public interface ILexical
{
    Cursor StartCursor { get; set; }

    Cursor EndCursor { get; set; }
}

/// <summary>
/// The memoization key of a rule at a position; compared by value.
/// </summary>
public readonly record struct CacheKey(string RuleName, int StateKey, int Location);
