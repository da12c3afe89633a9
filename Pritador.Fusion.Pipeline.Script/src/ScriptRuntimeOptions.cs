namespace Pritador.Fusion.Pipeline.Script;

/// <summary>
/// A MaxExecutionTime of zero or below runs scripts without a timeout.
/// </summary>
public class ScriptRuntimeOptions
{
    public bool Debug { get; set; }

    public bool Background { get; set; }

    /// <summary>
    /// Specifies the timeout for the script execution in seconds
    /// </summary>
    public int MaxExecutionTime { get; set; }
}
