/*
 * Immutable error entry with a code, a message and an optional field name, marked for generated
 * serialization with fixed member ids.
 */
namespace Pritador.Fusion.Infrastructure;

[GenerateSerializer]
public class ApiError(string code, string message, string? field = null)
{
    [Id(0)]
    public string Code { get; } = code;

    [Id(1)]
    public string Message { get; } = message;

    [Id(2)]
    public string? Field { get; } = field;

    public ApiError(string code, string message)
        : this(code, message, null)
    {
    }

    public override string ToString()
    {
        // Field is left out of the text, so two errors that differ only in field print the same.
        return $"[{Code}]: {Message}";
    }
}
