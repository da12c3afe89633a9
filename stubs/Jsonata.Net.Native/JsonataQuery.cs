// Stand-in for the JSONata library Jsonata.Net.Native (v2 API), which is not served here.
// It evaluates nothing itself: each query goes to the reference JSONata engine, the npm package
// jsonata (MIT licence; version in the csproj), run inside the Jint JavaScript interpreter. The build
// fetches that package's bundle with npm into obj/ and embeds it with its licence. Only the members that
// Pritador.Fusion.Pipeline.Standard calls are written, from those callers.
using Jint;
using Jint.Native;
using Jint.Runtime;

namespace Jsonata.Net.Native;

public sealed class JsonataQuery
{
    // jsonata's errors are plain objects ({ code, message, ... }); turn them into Error so that the
    // thrown exception carries the code and message. An undefined result (nothing matched) is given
    // as the text "undefined", as the library does; anything else as indented JSON.
    private const string Glue = """
        function __error(e) {
            if (e instanceof Error && !e.code) return e;
            return new Error((e && e.code ? e.code + ': ' : '') + (e && e.message !== undefined ? e.message : String(e)));
        }
        function __compile(query) {
            try { return jsonata(query); } catch (e) { throw __error(e); }
        }
        async function __eval(expression, json) {
            let result;
            try { result = await expression.evaluate(JSON.parse(json)); } catch (e) { throw __error(e); }
            return result === undefined ? 'undefined' : JSON.stringify(result, null, 2);
        }
        """;

    // One engine holds the bundle, loaded once; queries compile and evaluate in it one at a time.
    private static readonly Lazy<Engine> SharedEngine = new(() =>
    {
        using var stream = typeof(JsonataQuery).Assembly.GetManifestResourceStream("jsonata.min.js")!;
        using var reader = new StreamReader(stream);
        var engine = new Engine();
        engine.Execute(reader.ReadToEnd() + "\n" + Glue);
        return engine;
    });

    private readonly JsValue _expression;

    /// <summary>Compiles the query; throws when it is not valid JSONata.</summary>
    public JsonataQuery(string queryText)
    {
        _expression = Call("__compile", queryText);
    }

    /// <summary>Evaluates the query over the JSON text; throws on invalid JSON or an evaluation error.</summary>
    public string Eval(string dataJson) => Call("__eval", _expression, dataJson).AsString();

    private static JsValue Call(string function, params JsValue[] arguments)
    {
        var engine = SharedEngine.Value;
        try
        {
            lock (engine)
            {
                return engine.Invoke(function, arguments).UnwrapIfPromise();
            }
        }
        catch (PromiseRejectedException e)
        {
            throw new JavaScriptException(e.RejectedValue);
        }
    }
}
