using System.Text.Json.Serialization;

namespace Evribex.Server.Services.Support;

/// <summary>
/// The JSON body sent when a support ticket is forwarded to the support
/// service: the ticket itself, the reporter, the client environment and the
/// installation's licence details.
/// </summary>
public sealed record SupportTicketForwardDto(
    [property: JsonPropertyName("serverId")] string ServerId,
    [property: JsonPropertyName("ticketNumber")] string TicketNumber,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("app")] string App,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("subject")] string Subject,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("browser")] string Browser,
    [property: JsonPropertyName("view")] string View,
    [property: JsonPropertyName("language")] string Language,
    [property: JsonPropertyName("reporterEmail")] string ReporterEmail,
    [property: JsonPropertyName("reporterName")] string ReporterName,
    [property: JsonPropertyName("hostname")] string Hostname,
    [property: JsonPropertyName("licenseId")] string LicenseId,
    [property: JsonPropertyName("tier")] string Tier,
    [property: JsonPropertyName("mailboxes")] int Mailboxes);
