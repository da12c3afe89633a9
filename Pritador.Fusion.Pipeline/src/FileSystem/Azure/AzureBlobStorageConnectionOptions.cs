using Orleans;

namespace Pritador.Fusion.Pipeline.FileSystem.Azure;

/// <summary>
/// A azure blob storage connection options
/// </summary>
[GenerateSerializer, Immutable]
public partial class AzureBlobStorageConnectionOptions
{

    /// <summary>
    /// Azure account name
    /// </summary>
    [Id(0)]
    public string AzureAccountName { get; set; }

    /// <summary>
    /// Cloud storage access key
    /// </summary>
    [Id(1)]
    public string AccessKey { get; set; }

    /// <summary>
    /// Azure blob storage connection stirng
    /// </summary>
    [Id(2)]
    public string ConnectionString { get; set; }

    /// <summary>
    /// Cloud Container Name
    /// </summary>
    [Id(3)]
    public string ContainerName { get; set; }

    /// <summary>
    /// The timeout milliseconds to read/write data
    /// </summary>
    [Id(4)]
    public int TimeoutMilliseconds { get; set; }
}
