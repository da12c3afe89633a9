/*
 * Orleans- and JSON-serializable record that the listener publishes on the broadcast stream, one
 * per received PLC message or per receive error. Values is untyped; DataType names its element
 * type for tag writes, and for Generic messages it holds the raw byte payload.
 */
using System;
using System.Text.Json.Serialization;
using Apache.Arrow.Types;
using Orleans;

namespace Pritador.Fusion.Pipeline.IndustrialAutomation.PlcUnsolicitedMessages;

[GenerateSerializer]
public class UnsolicitedMessage
{
    [Id(0), JsonPropertyName("kind")]
    public UnsolicitedMessageKind Kind { get; set; }

    [Id(1), JsonPropertyName("senderIp")]
    public string SenderIp { get; set; } = default!;

    [Id(2), JsonPropertyName("senderPort")]
    public int SenderPort { get; set; }

    [Id(3), JsonPropertyName("tagName")]
    public string TagName { get; set; } = default!;

    [Id(4), JsonPropertyName("elements")]
    public int Elements { get; set; }

    [Id(5), JsonPropertyName("timestamp")]
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// Expected to be an array matching DataType, for example an int[] for Int32, since the
    /// operator casts it directly.
    /// </summary>
    [Id(6), JsonPropertyName("values")]
    public object Values { get; set; } = default!;

    [Id(7), JsonPropertyName("dataType")]
    public ArrowTypeId DataType { get; set; }

    /// <summary>
    /// Any non-null value marks the whole message as an error.
    /// </summary>
    [Id(8), JsonPropertyName("errorMessage")]
    public string? ErrorMessage { get; set; }

    [Id(9), JsonPropertyName("service")]
    public int Service { get; set; }

    [Id(10), JsonPropertyName("classId")]
    public int ClassId { get; set; }

    [Id(11), JsonPropertyName("instanceId")]
    public int InstanceId { get; set; }

    [Id(12), JsonPropertyName("attributeId")]
    public int AttributeId { get; set; }

    /// <summary>
    /// Derived from ErrorMessage and left out of JSON, so the error state travels only through
    /// ErrorMessage.
    /// </summary>
    [JsonIgnore]
    public bool IsError => ErrorMessage is not null;
}
