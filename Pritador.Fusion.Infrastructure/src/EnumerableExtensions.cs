namespace Pritador.Fusion.Infrastructure;

public static class EnumerableExtensions
{
    /// <summary>
    /// True when any two items are equal (by the default comparer).
    /// </summary>
    public static bool HasDuplicates<T>(this IEnumerable<T> items)
    {
        var seen = new HashSet<T>();
        return items.Any(item => !seen.Add(item));
    }
}
