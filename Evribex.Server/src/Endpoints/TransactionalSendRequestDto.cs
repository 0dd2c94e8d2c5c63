/*
 * Holds a transactional send request as an immutable positional record, where only From and To are
 * required and the other members are optional. The record keeps values as given and checks
 * nothing, so overlapping pairs such as Html and HtmlBody, or ScheduledAtUtc and SendAt, can both
 * be set at once.
 */
using Evribex.Core;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Subject defaults to an empty string rather than null, unlike the other optional members. The
/// property-targeted attribute routes JSON handling of ReplyTo alone through its custom converter.
/// </summary>
public sealed record TransactionalSendRequestDto(
    string From,
    IReadOnlyList<string> To,
    IReadOnlyList<string>? Cc = null,
    IReadOnlyList<string>? Bcc = null,
    string? Subject = "",
    string? Html = null,
    string? Text = null,
    IReadOnlyList<SendAttachmentDto>? Attachments = null,
    string? IdempotencyKey = null,
    int? UtcOffsetMinutes = null,
    string? Language = null,
    string? HtmlBody = null,
    string? TextBody = null,
    string? Category = null,
    string? OverflowMode = null,
    IReadOnlyDictionary<string, string>? Headers = null,
    string? BatchId = null,
    IReadOnlyList<string>? Tags = null,
    IReadOnlyDictionary<string, string>? Metadata = null,
    string? FromName = null,
    [property: System.Text.Json.Serialization.JsonConverter(typeof(Evribex.Server.Services.SingleOrArrayStringJsonConverter))]
    IReadOnlyList<string>? ReplyTo = null,
    bool? RequestDeliveryReceipt = null,
    bool? RequestReadReceipt = null,
    bool? DeliveryReceipt = null,
    bool? ReadReceipt = null,
    DateTimeOffset? ScheduledAtUtc = null,
    long? SendAt = null,
    Guid? TemplateId = null,
    string? TemplateSlug = null,
    IReadOnlyDictionary<string, object>? Variables = null,
    bool? StrictVariables = null,
    string? Stream = null,
    bool? TrackOpens = null,
    string? TrackClicks = null,
    string? TopicId = null,
    IReadOnlyList<TransactionalPersonalizationDto>? Personalizations = null);
