using System.Net;
using Pritador.Fusion.Infrastructure.Domain.Resources;
using Orleans;

namespace Pritador.Fusion.Pipeline.FileSystem.Azure;

/// <summary>
/// Orleans serializes members by their Id values, so existing Ids must stay fixed once data has
/// been stored or sent.
/// </summary>
[GenerateSerializer]
public class AzureBlobStorageConnectionOptions
{
    /// <summary>
    /// The azure account name to use in the fully qualified blob endpoint.
    /// </summary>
    [Id(0)]
    public string AzureAccountName { get; set; } = default!;
    /// <summary>
    /// The access key for the given account.
    /// </summary>
    [Id(1)]
    public string AccessKey { get; set; } = default!;
    /// <summary>
    /// An Azure storage account connection string.
    /// </summary>
    [Id(2)]
    public string ConnectionString { get; set; } = default!;
    /// <summary>
    /// The name of the blob container from which to work with blobs.
    /// </summary>
    [Id(3)]
    public string ContainerName { get; set; } = default!;
    /// <summary>
    /// An optional value for setting azure operation timeout in milliseconds (<see cref="HttpStatusCode.RequestTimeout"/>).
    /// </summary>
    [Id(4)]
    public int? TimeoutMilliseconds { get; set; }
}
