/*
 * Fluent builder for ApiError. Each setter stores its value and returns the same builder, and
 * Build creates the error from whatever has been set.
 */
namespace Pritador.Fusion.Infrastructure;

public class ApiErrorBuilder
{
    private string? _code;
    private string? _message;
    private string? _field;

    public ApiErrorBuilder Code(string value)
    {
        // Code is the only setter here that rejects null.
        _code = value ?? throw new ArgumentNullException(nameof(value));
        return this;
    }

    public ApiErrorBuilder Message(string? value)
    {
        _message = value;
        return this;
    }

    public ApiErrorBuilder Field(string? value)
    {
        _field = value;
        return this;
    }

    public ApiError Build()
        => new(_code!, _message!, _field);
}
