/*
 * Browse command input; Path names the node to browse.
 */
using System.Text.Json.Serialization;
using Orleans;

namespace Pritador.Fusion.Pipeline.Opc.ResourceHandlers;

[GenerateSerializer]
public class OpcBrowseRequest
{
    [Id(0)][JsonPropertyName("path")] public string Path { get; set; }
}
