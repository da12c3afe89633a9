namespace Pritador.Fusion.Infrastructure;

public static class DictionaryExtensions
{
    /// <summary>
    /// Stores the value's text under key, replacing any earlier entry.
    /// </summary>
    public static void AddOrReplace<T>(this IDictionary<string, string> dictionary, string key, T value)
    {
        dictionary[key] = value?.ToString()!;
    }

    /// <summary>
    /// Copies every entry, replacing entries with the same key; null adds nothing.
    /// </summary>
    public static void AddOrReplaceAll<TKey, TValue>(this IDictionary<TKey, TValue> dictionary,
        IEnumerable<KeyValuePair<TKey, TValue>>? values)
    {
        if (values == null)
        {
            return;
        }

        foreach (var (key, value) in values)
        {
            dictionary[key] = value;
        }
    }
}
