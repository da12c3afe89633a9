namespace Pritador.Fusion.Pipeline.Database.ResourceHandlers;

/// <summary>
/// Test Connection Operation
/// </summary>
internal class TestConnectionRequest<T>
{
    /// <summary>
    /// Connection settings whose type is chosen by the caller through T.
    /// </summary>
    public T Config { get; set; }

    public int Timeout { get; set; }
}
