/*
 * Lets a string-list JSON property accept either one string or an array of strings. A lone "a"
 * becomes a one-element list. Write always emits an array, and null is kept as null in both
 * directions.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evribex.Server.Services;

/// <summary>
/// Reads an address list given either as one string or as an array of strings (null stays null);
/// writes it as an array.
/// </summary>
public sealed class SingleOrArrayStringJsonConverter : JsonConverter<IReadOnlyList<string>?>
{
    public override IReadOnlyList<string>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Null:
                return null;
            case JsonTokenType.String:
                return [reader.GetString() ?? string.Empty];
            case JsonTokenType.StartArray:
                var list = new List<string>();
                // The loop ends with the reader on EndArray, the last token of the value, which
                // the serializer expects when a converter returns.
                while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                {
                    // Any non-string element fails the whole value rather than being skipped:
                    // ["a", 1] and ["a", null] both throw.
                    if (reader.TokenType != JsonTokenType.String)
                        throw new JsonException("Expected a string in the array.");
                    list.Add(reader.GetString() ?? string.Empty);
                }
                return list;
            default:
                throw new JsonException("Expected a string or an array of strings.");
        }
    }

    public override void Write(Utf8JsonWriter writer, IReadOnlyList<string>? value, JsonSerializerOptions options)
    {
        // Writing JSON null keeps null distinct from an empty list, which is written as [].
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartArray();
        foreach (var item in value) writer.WriteStringValue(item);
        writer.WriteEndArray();
    }
}
