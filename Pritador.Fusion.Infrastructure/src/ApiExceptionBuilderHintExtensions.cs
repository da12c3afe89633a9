namespace Pritador.Fusion.Infrastructure;

public static class ApiExceptionBuilderHintExtensions
{
    /// <summary>
    /// Adds a suggestion for the user to the error (metadata "hint", a list of hints in the order
    /// they were added).
    /// </summary>
    public static ApiExceptionBuilder Hint(this ApiExceptionBuilder builder, string hint)
    {
        builder.TryGetMetadata<string[]>(ApiKnownMetadata.Hint, out var hints);

        return builder.Metadata(new Dictionary<string, object?> { [ApiKnownMetadata.Hint] = (string[])[.. hints ?? [], hint] });
    }
}
