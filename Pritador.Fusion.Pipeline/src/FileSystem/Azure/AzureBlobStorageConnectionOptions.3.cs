/*
 * Holds the connection settings for the blob storage resource. Orleans serializes them by the Id
 * numbers and JSON by the property names.
 */
using System.Text.Json.Serialization;
using Orleans;

namespace Pritador.Fusion.Pipeline.FileSystem.Azure;

[GenerateSerializer]
public class AzureBlobStorageConnectionOptions
{
    public const int DefaultReadTimeout = 5000;
    public const int DefaultWriteTimeout = 5000;

    [Id(0), JsonPropertyName("azureAccountName")]
    public string? AzureAccountName { get; set; }

    [Id(1), JsonPropertyName("accessKey")]
    public string? AccessKey { get; set; }

    [Id(2), JsonPropertyName("connectionString")]
    public string? ConnectionString { get; set; }

    [Id(3), JsonPropertyName("containerName")]
    public string? ContainerName { get; set; }

    /// <summary>
    /// An unset value stays zero, and ConfigureAsync rejects zero or less. The value caps each
    /// request's execution time in the resource's reads and writes.
    /// </summary>
    [Id(4), JsonPropertyName("timeoutMilliseconds")]
    public int TimeoutMilliseconds { get; set; }
}
