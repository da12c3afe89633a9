/*
 * Converts link data between JSON and a string-keyed dictionary of plain values for the SQLite
 * link store. Reading requires a top-level object, or JSON null, which gives an empty dictionary.
 * Its property names must be non-blank and its values must be JSON strings; any other shape raises
 * a JsonException with a generic message. ReadJsonValueAsObject maps a single token to a CLR value
 * and recurses into arrays. Writing hands the dictionary to the serializer.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pritador.Fusion.Service.Persistence.Sqlite;

internal class LinkDataJsonConverter : JsonConverter<IDictionary<string, object>> {

    /// <summary>
    /// Shared stateless instance, added to the serializer options by the link repository.
    /// </summary>
    public static readonly LinkDataJsonConverter Default = new();

    public override IDictionary<string, object> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
        var payload = new Dictionary<string, object>();
        // A JSON null yields an empty dictionary rather than null.
        if (reader.TokenType == JsonTokenType.Null) {
            return payload;
        }

        if (reader.TokenType != JsonTokenType.StartObject) {
            throw InvalidDataException();
        }

        while (reader.Read()) {
            if (reader.TokenType == JsonTokenType.EndObject) {
                return payload;
            }

            if (reader.TokenType != JsonTokenType.PropertyName) {
                throw InvalidDataException();
            }

            var propertyName = reader.GetString();
            // Advances from the property name to its value so the checks below inspect the value
            // token, not the name.
            reader.Read();

            if (string.IsNullOrWhiteSpace(propertyName)) {
                throw InvalidDataException();
            }

            if (reader.TokenType != JsonTokenType.String) {
                throw InvalidDataException();
            }

            var value = ReadJsonValueAsObject(ref reader, reader.TokenType);
            if (value is not null) {
                payload.Add(propertyName, value);
            }
        }

        // Reached only if the reader runs out of tokens before EndObject; the properties collected
        // so far are returned.
        return payload;
    }

    internal static object? ReadJsonValueAsObject(ref Utf8JsonReader valueReader, JsonTokenType ty) {
        switch (ty) {
            case JsonTokenType.String:
                return valueReader.GetString();
            case JsonTokenType.True:
                return true;
            case JsonTokenType.False:
                return false;
            case JsonTokenType.Number:
                // Tries the narrowest type first. 42 gives an int. 3000000000 overflows int and
                // gives a long. 1.5 fails both integer reads and gives a float.
                if (valueReader.TryGetInt32(out var intValue)) {
                    return intValue;
                }

                if (valueReader.TryGetInt64(out var longValue)) {
                    return longValue;
                }

                if (valueReader.TryGetSingle(out var floatValue)) {
                    return floatValue;
                }

                if (valueReader.TryGetDouble(out var doubleValue)) {
                    return doubleValue;
                }

                throw new JsonException("Invalid link data: Unrecognized number");
            case JsonTokenType.StartObject:
                throw new JsonException("Invalid link data: Objects are not supported");
            case JsonTokenType.StartArray: {
                var list = new List<object?>();
                // Reads elements until the matching EndArray, sending each one through this method
                // again. Nested arrays become nested object arrays, and JSON null elements fall to
                // the default case and become null entries.
                while (valueReader.Read() && valueReader.TokenType != JsonTokenType.EndArray) {
                    list.Add(ReadJsonValueAsObject(ref valueReader, valueReader.TokenType));
                }

                return list.ToArray();
            }
            default:
                return null;
        }
    }

    public override void Write(Utf8JsonWriter writer, IDictionary<string, object> value, JsonSerializerOptions options) {
        new JsonSerializerOptions(options) { WriteIndented = false }
            .Converters
            .Clear();
        // No options are passed, so default serializer settings apply and this converter is not
        // invoked again for the dictionary.
        JsonSerializer.Serialize(writer, value);
    }

    private static JsonException InvalidDataException() => new JsonException("Invalid link data");
}
