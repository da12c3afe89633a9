namespace Pritador.Fusion.Infrastructure;

public static class ExceptionExtensions
{
    /// <summary>
    /// The message to show a user: the exception's own, followed by its inner exception's when that
    /// one says something else.
    /// </summary>
    public static string GetDisplayableMessage(this Exception exception)
    {
        var inner = exception.InnerException?.Message;

        return string.IsNullOrEmpty(inner) || inner == exception.Message
            ? exception.Message
            : $"{exception.Message}: {inner}";
    }
}
