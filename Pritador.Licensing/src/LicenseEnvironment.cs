namespace Pritador.Licensing;

public static class LicenseEnvironment
{
    /// <summary>
    ///     Gets a value indicating whether the current application is running inside a container environment.
    /// </summary>
    /// <value>
    ///     true if the application is running inside a container; otherwise, false.
    /// </value>
    /// <remarks>
    ///     This property checks the value of the "DOTNET_RUNNING_IN_CONTAINER" environment variable
    ///     and converts it to a boolean. A missing value yields false.
    /// </remarks>
    public static bool IsRunningInContainer()
    {
        var runningInContainer = Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER");
        // Convert.ToBoolean accepts only "true" or "false" in any case, and null yields false. Any
        // other text, such as "1", throws FormatException.
        return Convert.ToBoolean(runningInContainer);
    }
}
