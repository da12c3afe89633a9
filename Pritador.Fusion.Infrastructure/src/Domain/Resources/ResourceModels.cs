namespace Pritador.Fusion.Infrastructure.Domain.Resources;

/// <summary>
/// Metadata describing an external resource that the Fusion backend can manage. This type mirrors the
/// relational record so callers can work with a typed DTO instead of raw JSON.
/// </summary>
[Serializable]
public sealed class ResourceItem {
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public string? Kind { get; set; }
    public int Version { get; set; }
    public DateTime? DateCreated { get; set; }
    public DateTime? DateLastModified { get; set; }

    /// <summary>
    /// Converts the item into the raw JSON dictionary that the relational resource endpoints expect.
    /// </summary>
    public Dictionary<string, object?> ToJsonPayload() {
        // Id is never written to the payload, so it must travel outside the body. Null Name or
        // Kind is still emitted as a null value, and Version is always present, even when zero.
        var payload = new Dictionary<string, object?> {
            ["name"] = Name,
            ["resourceKind"] = Kind,
            ["version"] = Version
        };
        // Dates are added only when set, so an unset date leaves the key out entirely rather than
        // sending null.
        if (DateCreated.HasValue) {
            payload["dateCreated"] = DateCreated.Value;
        }
        if (DateLastModified.HasValue) {
            payload["dateLastModified"] = DateLastModified.Value;
        }
        return payload;
    }
}

/// <summary>
/// Response wrapper for a filtered list of resources.
/// </summary>
[Serializable]
public sealed class ResourceIndex {
    /// <summary>
    /// Defaults to an empty array, so Items is never null. That array is fixed-size, and adding to
    /// the default throws.
    /// </summary>
    public ICollection<ResourceItem> Items { get; init; } = Array.Empty<ResourceItem>();
}

/// <summary>
/// Request wrapper for running a script against the Fusion computation layer.
/// </summary>
[Serializable]
public sealed class ResourceCommand {
    /// <summary>
    /// Script or resource name executed by the backend.
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Optional dictionary of arguments forwarded to the script when executing. Each key should be the
    /// placeholder name that the script expects, while the value is the literal string that will replace
    /// the placeholder.
    /// </summary>
    public IDictionary<string, string?>? Parameters { get; set; }

    /// <summary>
    /// Maximum amount of time in milliseconds that the backend should wait for the command to execute.
    /// </summary>
    public int? Timeout { get; set; }
}
