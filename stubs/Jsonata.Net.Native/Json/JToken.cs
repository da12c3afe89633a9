// Stand-in for the JSON tokens of Jsonata.Net.Native (namespace Jsonata.Net.Native.Json), which is
// not served here: a parsed JSON value over System.Text.Json. Only the members that
// Pritador.Fusion.Pipeline.Standard calls are written, from those callers.
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Jsonata.Net.Native.Json;

public enum JTokenType
{
    Object,
    Array,
    Integer,
    Float,
    String,
    Boolean,
    Null,
}

/// <summary>Options of <see cref="JToken.Parse"/>; the defaults are the only ones.</summary>
public sealed class ParseSettings
{
}

public abstract class JToken
{
    private static readonly JsonWriterOptions FlatWriter = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private protected readonly JsonElement Element;

    private protected JToken(JsonElement element, JTokenType type)
    {
        Element = element;
        Type = type;
    }

    public JTokenType Type { get; }

    /// <summary>Parses JSON text; throws on invalid JSON.</summary>
    public static JToken Parse(string source, ParseSettings? settings = null)
    {
        using var document = JsonDocument.Parse(source);
        return From(document.RootElement.Clone());
    }

    internal static JToken From(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Array => new JArray(element),
        JsonValueKind.Object => new JValue(element, JTokenType.Object),
        JsonValueKind.String => new JValue(element, JTokenType.String),
        JsonValueKind.Number => new JValue(element, element.TryGetInt64(out _) ? JTokenType.Integer : JTokenType.Float),
        JsonValueKind.True or JsonValueKind.False => new JValue(element, JTokenType.Boolean),
        _ => new JValue(element, JTokenType.Null),
    };

    /// <summary>Compact JSON text of the token; a string keeps its quotes.</summary>
    public string ToFlatString()
    {
        var buffer = new System.Buffers.ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer, FlatWriter))
        {
            Element.WriteTo(writer);
        }
        return System.Text.Encoding.UTF8.GetString(buffer.WrittenSpan);
    }
}

public sealed class JArray : JToken
{
    internal JArray(JsonElement element)
        : base(element, JTokenType.Array)
    {
        ChildrenTokens = element.EnumerateArray().Select(From).ToList();
    }

    public int Count => ChildrenTokens.Count;

    public IReadOnlyList<JToken> ChildrenTokens { get; }
}

internal sealed class JValue : JToken
{
    internal JValue(JsonElement element, JTokenType type)
        : base(element, type)
    {
    }
}
