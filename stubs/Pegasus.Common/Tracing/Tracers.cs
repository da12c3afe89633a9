// Stand-in for the Pegasus parser runtime's tracing hooks (see Pegasus.Common.cs).
namespace Pegasus.Common.Tracing;

public interface ITracer
{
    void TraceCacheHit<T>(string ruleName, Cursor cursor, CacheKey cacheKey, IParseResult<T> parseResult);

    void TraceCacheMiss(string ruleName, Cursor cursor, CacheKey cacheKey);

    void TraceInfo(string ruleName, Cursor cursor, string info);

    void TraceRuleEnter(string ruleName, Cursor cursor);

    void TraceRuleExit<T>(string ruleName, Cursor cursor, IParseResult<T> parseResult);
}

/// <summary>
/// A tracer that records nothing.
/// </summary>
public sealed class NullTracer : ITracer
{
    public static NullTracer Instance { get; } = new();

    private NullTracer()
    {
    }

    public void TraceCacheHit<T>(string ruleName, Cursor cursor, CacheKey cacheKey, IParseResult<T> parseResult) { }

    public void TraceCacheMiss(string ruleName, Cursor cursor, CacheKey cacheKey) { }

    public void TraceInfo(string ruleName, Cursor cursor, string info) { }

    public void TraceRuleEnter(string ruleName, Cursor cursor) { }

    public void TraceRuleExit<T>(string ruleName, Cursor cursor, IParseResult<T> parseResult) { }
}
