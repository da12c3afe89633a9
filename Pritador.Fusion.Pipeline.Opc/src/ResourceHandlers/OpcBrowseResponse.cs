/*
 * Browse command output: discovered tags plus an overall success flag and message, serializable by
 * Orleans and JSON.
 */
using System.Text.Json.Serialization;
using Apache.Arrow.Types;
using Orleans;

namespace Pritador.Fusion.Pipeline.Opc.ResourceHandlers;

[GenerateSerializer]
public class OpcBrowseResponse
{
    /// <summary>
    /// One browsed node; IsLeaf separates value-bearing tags from nodes that can be browsed
    /// further.
    /// </summary>
    [GenerateSerializer]
    public class Tag
    {
        [GenerateSerializer]
        public class TagType
        {
            /// <summary>
            /// Nullable, so a tag whose OPC type has no Arrow equivalent can still carry its raw
            /// type name.
            /// </summary>
            [Id(0)][JsonPropertyName("arrowType")] public ArrowTypeId? ArrowTypeId { get; set; }
            [Id(1)][JsonPropertyName("type")] public string Type { get; set; }
        }
        
        [Id(0)][JsonPropertyName("id")] public string Id { get; set; }
        [Id(1)][JsonPropertyName("path")] public string Path { get; set; }
        [Id(2)][JsonPropertyName("type")] public TagType Type { get; set; }
        [Id(3)][JsonPropertyName("displayName")] public string DisplayName { get; set; }
        [Id(4)][JsonPropertyName("isLeaf")] public bool IsLeaf { get; set; }
    }
    
    /// <summary>
    /// Both Orleans ids and JSON names are fixed per property, so renaming a property changes
    /// neither wire format.
    /// </summary>
    [Id(0)][JsonPropertyName("tags")] public Tag[] Tags { get; set; }
    [Id(1)][JsonPropertyName("success")] public bool Success { get; set; }
    [Id(2)][JsonPropertyName("message")] public string Message { get; set; }
}
