/*
 * Immutable records for sending one email on behalf of a tenant and reporting what happened. The
 * request carries addressing, content, tracking and scheduling options, and the outcome gives a
 * success flag plus identifiers or an error code and message.
 */
using Evribex.Core.Abstractions;
namespace Evribex.Server.Services;

public sealed record InternalEspSendItem(
    Guid TenantId,
    string? FromAddress,
    string? FromName,
    string ToEmail,
    string? ToName,
    string? Subject,
    string? HtmlBody,
    string? TextBody,
    string Category = "marketing",
    string? StreamSlug = null,
    string? BatchId = null,
    IReadOnlyList<string>? Tags = null,
    IReadOnlyDictionary<string, string>? Metadata = null,
    string? TopicId = null,
    bool? TrackOpens = null,
    string? TrackClicks = null,
    DateTimeOffset? ScheduledAtUtc = null,
    IReadOnlyList<string>? ReplyTo = null,
    IReadOnlyDictionary<string, string>? Headers = null);

/// <summary>
/// Parameters after MessageId default to null, so a successful outcome can be built from the first
/// four values alone.
/// </summary>
public sealed record InternalEspSendOutcome(
    bool Succeeded,
    Guid? SendId,
    Guid? RecipientId,
    string? MessageId,
    string? ErrorCode = null,
    string? ErrorMessage = null);
