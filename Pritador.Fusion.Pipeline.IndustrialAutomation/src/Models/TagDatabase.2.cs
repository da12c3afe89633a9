/*
 * Holds the output of TagDatabaseBuilder: a list of structure definitions and a list of scopes,
 * each holding tags. It serializes through System.Text.Json under the short property names and
 * through Orleans by Id. A structure tag points at its definition by position in Structures, so
 * that list's order must be kept.
 */
using System.Text.Json.Serialization;

namespace Pritador.Fusion.Pipeline.IndustrialAutomation.Models;

[GenerateSerializer]
public class TagDatabase
{
    public TagDatabase()
    {
        Structures = [];
        Scopes = [];
    }

    [JsonPropertyName("structs")]
    [Id(0)]
    public List<Structure> Structures { get; set; }

    [Id(1)]
    [JsonPropertyName("scopes")]
    public List<Scope> Scopes { get; set; }

    [GenerateSerializer]
    public class Structure
    {
        public Structure()
        {
            Tags = [];
        }

        [JsonPropertyName("name")]
        [Id(0)]
        public string Name { get; set; } = null!;

        [JsonPropertyName("tags")]
        [Id(1)]
        public List<Tag> Tags { get; set; } = null!;
    }

    [GenerateSerializer]
    public class Tag
    {
        [JsonPropertyName("name")]
        [Id(0)]
        public string Name { get; set; } = null!;

        [JsonPropertyName("type")]
        [Id(1)]
        public PlcTagType TagType { get; set; }

        [JsonPropertyName("providerType")]
        [Id(2)]
        public string ProviderTagType { get; set; } = null!;

        /// <summary>
        /// Null for tags that are not structures. For a structure tag, this is the index into
        /// Structures assigned when its definition was first created.
        /// </summary>
        [JsonPropertyName("superType")]
        [Id(3)]
        public int? SuperTypeIndex { get; set; }

        [JsonPropertyName("dimensions")]
        [Id(4)]
        public int[] Dimensions { get; set; } = null!;
    }

    [GenerateSerializer]
    public class Scope
    {
        public Scope()
        {
            Tags = [];
        }

        public Scope(string name)
            : this()
        {
            Name = name ?? string.Empty;
        }

        [JsonPropertyName("name")]
        [Id(0)]
        public string Name { get; set; } = null!;

        [JsonPropertyName("tags")]
        [Id(1)]
        public List<Tag> Tags { get; set; } = null!;
    }
}
