/*
 * Immutable request bodies for v1 free/busy lookup, invitation responses, booking cancellation and
 * webhook creation, where optional members default to null.
 */
namespace Evribex.Server.Endpoints;

/// <summary>
/// Strongly-typed request records for API v1 endpoints.
/// </summary>
public sealed record ApiV1FreeBusyRequest(
    List<string> Emails,
    DateTimeOffset StartUtc,
    DateTimeOffset EndUtc);

/// <summary>
/// Only PartStat is required, and SendReply defaults to true, so a reply is sent unless the caller
/// turns it off.
/// </summary>
public sealed record ApiV1RespondRequest(
    string PartStat,
    string? Comment = null,
    DateTimeOffset? RecurrenceId = null,
    bool SendReply = true,
    string? Language = null,
    string? TimeZone = null);

public sealed record ApiV1CancelBookingRequest(
    string? Reason = null,
    string? Language = null);

public sealed record ApiV1WebhookCreateRequest(
    string Url,
    List<string> Events,
    string? Description = null,
    int? BatchSeconds = null);
