using NormeTra.UaBase;

namespace NormeTra.UaClient;

/// <summary>
/// Stores the server namespace table and namespace remappings.
/// </summary>
public class PersistentStore
{
    /// <summary>
    /// Instantiates an empty persistent store.
    /// </summary>
    public PersistentStore()
    {
        // Both tables start empty; a store holds no mappings until the caller fills them.
        ServerNamespaceUris = new NamespaceTable();
        StorageNamespaceUris = new NamespaceTable();
    }

    /// <summary>
    /// The source namespace, that is, the one used when serializing the NodeIds.
    /// </summary>
    public NamespaceTable ServerNamespaceUris { get; set; }

    /// <summary>
    /// The destination namespaces, that is, the ones to which the NodeIds get mapped when deserializing.
    /// </summary>
    public NamespaceTable StorageNamespaceUris { get; set; }
}
