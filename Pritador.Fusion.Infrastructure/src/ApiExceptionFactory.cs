/*
 * Static entry points that create a builder, let the caller's callback fill it, and then build.
 * NotFound sets its code and message after the callback runs, so those two always override
 * whatever the callback set.
 */
namespace Pritador.Fusion.Infrastructure;

public static class ApiExceptionFactory
{
    public static ApiException CreateNew(Action<ApiExceptionBuilder> builderFn)
        => CreateBuilder(builderFn).Build();

    public static ApiException NotFound(Action<ApiExceptionBuilder>? builderFn = null)
        => CreateBuilder(builderFn)
            .Code(ApiErrorCodes.NotFound)
            .Message("The specified resource could not be located")
            .Build();

    private static ApiExceptionBuilder CreateBuilder(Action<ApiExceptionBuilder>? builderFn)
    {
        var builder = new ApiExceptionBuilder();

        builderFn?.Invoke(builder);
        return builder;
    }
}
