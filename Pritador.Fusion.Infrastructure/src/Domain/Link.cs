/*
 * Serializable link holding an id, a reference, an optional access token and a bag of untyped
 * values. Reads go through TryGetValue, which checks both presence and runtime type, so a caller
 * never casts a stored object by hand.
 */
using Pritador.Fusion.Infrastructure.Domain.Auth;
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain
{
    [GenerateSerializer]
    public class Link
    {
        [Id(0)] public required string Id { get; init; }

        [Id(1)] public required IDictionary<string, object> Data { get; init; }

        [Id(2)] public required string Ref { get; set; }

        [Id(3)] public AccessToken? AccessToken { get; set; }

        /// <summary>
        /// Returns false with value left at default when the key is missing or the stored object is
        /// not a T; for example a stored int read as string fails.
        /// </summary>
        public bool TryGetValue<T>(string key, out T? value)
        {
            value = default;
            if (!Data.TryGetValue(key, out var val))
                return false;
            
            if (val is not T tVal)
                return false;
            
            value = tVal;
            return true;
        }

        /// <summary>
        /// Per the IDictionary contract this throws if the key already exists rather than
        /// overwriting it.
        /// </summary>
        public void Add(string key, object value)
        {
            Data.Add(key, value);
        }
    }
}
