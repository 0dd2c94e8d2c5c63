using System.Text.Json;

namespace Evribex.Server.Services.ArchiveSources.Google;

/// <summary>The parts of a Google Cloud service account JSON key that the token grant needs.</summary>
public sealed record GoogleServiceAccountKey(
    string ClientEmail,
    string? ClientId,
    string? ProjectId,
    string? PrivateKeyId,
    string PrivateKeyPem)
{
    /// <summary>
    /// Reads the JSON key file as downloaded from Google Cloud. A file that is not JSON, not of
    /// type "service_account", or lacks client_email or private_key is a configuration error.
    /// </summary>
    public static GoogleServiceAccountKey Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            string? Str(string name) => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var v)
                && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            var type = Str("type");
            if (type is not null && !string.Equals(type, "service_account", StringComparison.Ordinal))
                throw new GoogleArchiveException($"The key is of type '{type}', not a service account key.", GoogleErrorKind.Configuration);
            var email = Str("client_email");
            var pem = Str("private_key");
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(pem))
                throw new GoogleArchiveException("The service account key lacks client_email or private_key.", GoogleErrorKind.Configuration);
            return new GoogleServiceAccountKey(email.Trim(), Str("client_id"), Str("project_id"), Str("private_key_id"), pem);
        }
        catch (JsonException)
        {
            throw new GoogleArchiveException("The service account key is not valid JSON.", GoogleErrorKind.Configuration);
        }
    }
}
