/*
 * Reads a recipient field that may arrive as a plain string, an object with an email and optional
 * name, or an array of either, and reduces it to one string. Writing emits that string unchanged.
 * The record attaches this converter to its To property only, so its other fields use default
 * serialization.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Text.Json;
using System.Text.Json.Serialization;
using MimeKit;

namespace Evribex.Server.Endpoints;

public sealed class FlexiblePersonalizationToJsonConverter : JsonConverter<string>
{
    public override string Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.StartArray:
            {
                // The empty string also means nothing has been found yet, so an entry that yields
                // an empty value does not end the search and a later entry can still be used.
                string firstValid = string.Empty;

                while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                {
                    // Once a value is found, the remaining elements are skipped rather than read,
                    // so the reader still finishes on EndArray as the converter must consume the
                    // whole array.
                    if (firstValid.Length != 0)
                    {
                        reader.Skip();
                        continue;
                    }

                    if (reader.TokenType == JsonTokenType.String)
                    {
                        firstValid = reader.GetString() ?? string.Empty;
                    }
                    else if (reader.TokenType == JsonTokenType.StartObject)
                    {
                        using JsonDocument document = JsonDocument.ParseValue(ref reader);

                        // Inside an array, only the email is taken and any name is ignored, unlike
                        // a top-level object.
                        if (document.RootElement.TryGetProperty("email", out JsonElement emailElement) &&
                            emailElement.ValueKind == JsonValueKind.String)
                        {
                            firstValid = emailElement.GetString() ?? string.Empty;
                        }
                    }
                    else
                    {
                        reader.Skip();
                    }
                }

                return firstValid;
            }

            case JsonTokenType.StartObject:
            {
                using JsonDocument document = JsonDocument.ParseValue(ref reader);

                if (document.RootElement.TryGetProperty("email", out JsonElement emailElement) &&
                    emailElement.ValueKind == JsonValueKind.String)
                {
                    string email = emailElement.GetString() ?? string.Empty;

                    if (document.RootElement.TryGetProperty("name", out JsonElement nameElement) &&
                        nameElement.ValueKind == JsonValueKind.String &&
                        !string.IsNullOrWhiteSpace(nameElement.GetString()))
                    {
                        return new MailboxAddress(nameElement.GetString()!.Trim(), email).ToString();
                    }

                    return email;
                }

                // An object without a string email yields an empty string.
                return string.Empty;
            }

            case JsonTokenType.String:
                return reader.GetString() ?? string.Empty;

            default:
                // Numbers, booleans and other tokens are skipped and become an empty string.
                reader.Skip();
                return string.Empty;
        }
    }

    public override void Write(
        Utf8JsonWriter writer,
        string value,
        JsonSerializerOptions options)
    {
        // The object or array form is not rebuilt, so a round trip keeps only the reduced string.
        writer.WriteStringValue(value);
    }
}


    public sealed record TransactionalPersonalizationDto(
      [property: JsonConverter(typeof(FlexiblePersonalizationToJsonConverter))]
      string To,
      string? Name = null,
      string? Subject = null,
      IReadOnlyDictionary<string, object>? Variables = null,
      IReadOnlyDictionary<string, string>? Metadata = null,
      IReadOnlyDictionary<string, string>? Headers = null,
      IReadOnlyDictionary<string, string>? Substitutions = null);
