/*
 * JSON-mapped description of a PLC tag, whose equality is defined by a hash over its fields.
 */
using System.Text.Json.Serialization;

namespace Pritador.Fusion.Pipeline.IndustrialAutomation;

public class PlcTagDescriptor : IEquatable<PlcTagDescriptor>
{
    [JsonPropertyName("scope")]
    public string Scope { get; set; }

    [JsonPropertyName("address")]
    public string Address { get; set; }

    [JsonPropertyName("providerTagType")]
    public string ProviderTagType { get; set; }

    [JsonPropertyName("tagType")]
    public PlcTagType TagType { get; set; }

    [JsonPropertyName("dimensions")]
    public int[] Dimensions { get; set; }

    public PlcTagDescriptor() { }

    public PlcTagDescriptor(string address, int[] dimensions, string scope, PlcTagType tagType, string providerTagType)
    {
        Address = address;
        Scope = scope;
        Dimensions = dimensions;
        TagType = tagType;
        ProviderTagType = providerTagType;
    }

    /// <summary>
    /// Combines the dimensions in order, then scope, address and provider type trimmed and
    /// lowercased, then the tag type. So " Main " and "main" hash alike, while a null Dimensions
    /// adds nothing. Scope, Address and ProviderTagType must be non-null, since each is trimmed.
    /// </summary>
    public override int GetHashCode()
    {
        var hashCode = new HashCode();

        if (Dimensions != null)
        {
            foreach (var d in Dimensions)
            {
                hashCode.Add(d);
            }
        }

        hashCode.Add(Scope.Trim().ToLowerInvariant());
        hashCode.Add(Address.Trim().ToLowerInvariant());
        hashCode.Add(ProviderTagType.Trim().ToLowerInvariant());
        hashCode.Add(TagType);

        return hashCode.ToHashCode();
    }

    public override bool Equals(object obj)
    {
        return obj is PlcTagDescriptor pd && Equals(pd);
    }

    public bool Equals(PlcTagDescriptor other)
    {
        if (other is null) return false;
        // Two descriptors are equal exactly when their hash codes match.
        return GetHashCode() == other.GetHashCode();
    }
}
