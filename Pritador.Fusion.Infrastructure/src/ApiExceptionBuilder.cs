/*
 * Fluent builder that gathers code, message, errors, metadata and an inner exception over several
 * calls and turns them into an ApiException in Build. Errors and metadata accumulate across calls,
 * while code, message and inner exception keep the last value set. ApiExceptionFactory runs caller
 * callbacks against it before building.
 */
namespace Pritador.Fusion.Infrastructure;

public class ApiExceptionBuilder
{
    private readonly Dictionary<string, object?> _metadata;
    private readonly List<ApiError> _errors;

    private string? _code;
    private string? _message;
    private Exception? _innerException;

    public ApiExceptionBuilder()
    {
        _metadata = [];
        _errors = [];
    }

    /// <summary>
    /// A null dictionary adds nothing and still returns the builder.
    /// </summary>
    public ApiExceptionBuilder Metadata(IDictionary<string, object?>? dict)
    {
        if (dict != null)
            _metadata.AddOrReplaceAll(dict);

        return this;
    }

    /// <summary>
    /// Reads back a metadata entry that was already added and casts it directly to T, so a stored
    /// value of another type throws InvalidCastException. A missing key gives false and default.
    /// </summary>
    public bool TryGetMetadata<T>(string key, out T? result)
    {
        if (_metadata.TryGetValue(key, out var value))
        {
            result = (T?)value;
            return true;
        }

        result = default;
        return false;
    }

    /// <summary>
    /// Uses Dictionary.Add, so adding a key that is already present through this overload throws
    /// ArgumentException. This includes keys copied in earlier by WithException.
    /// </summary>
    public ApiExceptionBuilder Metadata(string key, object? value)
    {
        _metadata.Add(key, value);
        return this;
    }

    /// <summary>
    /// Names the resource the error concerns (metadata "ResourceId").
    /// </summary>
    public ApiExceptionBuilder Resource(Domain.Resources.Resource resource)
        => Metadata("ResourceId", resource.Id);

    public ApiExceptionBuilder Code(string value)
    {
        _code = value ?? throw new ArgumentNullException(nameof(value));
        return this;
    }

    public ApiExceptionBuilder Message(string? value)
    {
        _message = value;
        return this;
    }

    public ApiExceptionBuilder Errors(IEnumerable<ApiError>? errors)
    {
        if (errors != null)
            _errors.AddRange(errors);

        return this;
    }

    public ApiExceptionBuilder Error(ApiError? error)
    {
        if (error != null)
            _errors.Add(error);

        return this;
    }

    /// <summary>
    /// Records only the inner exception and leaves code, message and errors as they were.
    /// </summary>
    public ApiExceptionBuilder WithException(Exception ex)
    {
        _innerException = ex;
        return this;
    }

    /// <summary>
    /// The compiler picks this overload when the argument's static type is ApiException. It copies
    /// code, message, errors and metadata but does not set the exception as the inner exception,
    /// and its errors are appended after any already added.
    /// </summary>
    public ApiExceptionBuilder WithException(ApiException ex)
    {
        this.Code(ex.Code);
        this.Message(ex.Message);
        this.Errors(ex.Errors);
        this.Metadata(new Dictionary<string, object?>(ex.Metadata));
        return this;
    }

    /// <summary>
    /// Runs builderFn on a fresh ApiErrorBuilder and adds the result. Build never returns null, so
    /// the error is always added.
    /// </summary>
    public ApiExceptionBuilder Error(Action<ApiErrorBuilder> builderFn)
    {
        var builder = new ApiErrorBuilder();

        builderFn(builder);

        var error = builder.Build();
        return Error(error);
    }

    /// <summary>
    /// Passes the builder's own error list and a read-only view over its metadata dictionary. Later
    /// calls on the same builder would therefore show through in an exception that was already
    /// built.
    /// </summary>
    public ApiException Build()
        => new(_code!, _message!, _errors, _metadata.AsReadOnly(), _innerException);
}
