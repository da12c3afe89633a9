/*
 * Connection settings from the test command. The handler converts each field to a string option
 * keyed by a camelCase name, so Port and the two flags reach the resource as text. Credential
 * fields are passed through unchanged.
 */
using System.Text.Json.Serialization;

namespace Pritador.Fusion.Pipeline.Opc.ResourceHandlers;

public class TestConnectionRequest
{
    [JsonPropertyName("applicationName")] public string ApplicationName { get; set; }
    [JsonPropertyName("server")] public string Server { get; set; }
    [JsonPropertyName("port")] public int Port { get; set; }
    [JsonPropertyName("path")] public string Path { get; set; }
    [JsonPropertyName("acceptAllCertificates")] public bool AcceptAllCertificates { get; set; }
    [JsonPropertyName("authType")] public string AuthType { get; set; }
    [JsonPropertyName("credentialId")] public string CredentialId { get; set; }
    [JsonPropertyName("credential")] public string Credential { get; set; }
    [JsonPropertyName("secureConnection")] public bool SecureConnection { get; set; }
}
