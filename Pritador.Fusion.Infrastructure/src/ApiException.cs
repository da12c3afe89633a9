/*
 * Serializable exception that carries an error code, a list of ApiError entries and a metadata
 * dictionary alongside the base message and inner exception. ApiExceptionBuilder assembles it.
 */
using System.Text;

namespace Pritador.Fusion.Infrastructure;

[GenerateSerializer]
public class ApiException : Exception
{
    [Id(0)]
    public string Code { get; set; }

    [Id(1)]
    public IReadOnlyList<ApiError> Errors { get; }

    [Id(2)]
    public IReadOnlyDictionary<string, object?> Metadata { get; }

    public ApiException(string code, string message, IReadOnlyList<ApiError> errors,
        IReadOnlyDictionary<string, object?> metadata, Exception? innerException)
        : base(message, innerException)
    {
        Code = code;
        Errors = errors;
        Metadata = metadata;
    }

    /// <summary>
    /// Produces "[code]: message". When the list is non-empty it appends " Errors: " and each
    /// error's ToString joined by commas, e.g. "[00007]: Missing Errors: [00003]: bad id".
    /// </summary>
    public string ToDisplayString()
    {
        var sb = new StringBuilder();

        sb.Append($"[{Code}]: {Message}");

        if (Errors.Count > 0)
        {
            sb.Append(" Errors: ");
            sb.Append(string.Join(", ", Errors));
        }

        return sb.ToString();
    }
}
