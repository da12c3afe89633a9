using Orleans;

namespace Pritador.Fusion.Pipeline.FileSystem.Models;

/// <summary>
/// A local file system Resource options
/// </summary>
[GenerateSerializer]
public partial class LocalFileSystemResourceOptions
{
    /// <summary>
    /// The connection string
    /// </summary>
    [Id(0)]
    public string ConnectionString { get; set; }

    /// <summary>
    /// The timeout milliseconds
    /// </summary>
    [Id(1)]
    public int TimeoutMilliseconds { get; set; }
}
