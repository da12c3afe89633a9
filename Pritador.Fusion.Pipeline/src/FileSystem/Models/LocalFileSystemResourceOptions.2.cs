using Orleans;
using System.Text.Json.Serialization;

namespace Pritador.Fusion.Pipeline.FileSystem.Models;

/// <summary>
/// Local File System Options
/// Note: Since there are multiple ways to access a file system (and other serializable requirements)
/// this class is in the abstraction project.
/// </summary>
[GenerateSerializer]
public class LocalFileSystemResourceOptions
{
    /// <summary>
    /// Also used as the timeout fallback when the configured value is zero or negative.
    /// </summary>
    public static readonly int DefaultReadTimeout = 5000; // 5 seconds
    /// <summary>
    /// Not applied by the resource shown; writes use the same TimeoutMilliseconds as reads.
    /// </summary>
    public static readonly int DefaultWriteTimeout = 5000; // 5 seconds
    
    /// <summary>
    /// The Connection string is the base path of the directory or mounted filesystem.
    /// I.E.  Windows: ("C:/Data/" or "//\\Path to Root\\" )
    ///       MacOS: ("users/ or /mnt/)
    ///       Linux: ("root/path or /mnt/...
    ///        - Ensure that you do not use spaces directly in the path, whether quoted or not.
    ///        - Only filenames may contain spaces and should be quoted to prevent errors.)
    /// </summary>
    [Id(0)]
    [JsonPropertyName("connectionString")] 
    public string ConnectionString { get; set; }
    
    /// <summary>
    /// How long to wait in milliseconds for file operations to succeed
    /// </summary>
    [Id(1)]
    [JsonPropertyName("timeoutMilliseconds")] 
    public int TimeoutMilliseconds { get; set; }
}
