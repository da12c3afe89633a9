/*
 * Holds SMTP connection settings; JsonPropertyName sets the camelCase JSON keys and each Id
 * attribute fixes the field's serializer slot.
 */
using System.Text.Json.Serialization;

namespace Pritador.Fusion.Pipeline.Standard.Smtp;

[GenerateSerializer]
public class SmtpResourceConfiguration
{
    [Id(0)]
    [JsonPropertyName("host")]
    public string? Host { get; set; }

    /// <summary>
    /// Port is 0 when absent from the JSON.
    /// </summary>
    [Id(1)]
    [JsonPropertyName("port")]
    public int Port { get; set; }

    [Id(2)]
    [JsonPropertyName("userName")]
    public string? UserName { get; set; }
    
    [Id(3)]
    [JsonPropertyName("userPassword")]
    public string? UserPassword { get; set; }
    
    [Id(4)]
    [JsonPropertyName("authenticationMode")]
    public EmailOperator.AuthenticationMode AuthenticationMode { get; set; }
}
