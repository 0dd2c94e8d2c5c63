/*
 * Defines the data records for composing mail: an immutable request carrying sender, To, Cc and
 * Bcc lists, subject and bodies, and many optional settings, plus a record for the result of
 * saving a draft. Every setting after the bodies defaults to null, so callers can give only
 * addresses, subject and bodies. ReplyTo is read through a custom JSON converter instead of the
 * default list handling.
 */
using Microsoft.AspNetCore.Http;
using Evribex.Server.Services.Crypto;

namespace Evribex.Server.Services;

/// <summary>
/// Server-side representation of a compose request.
/// </summary>
public sealed record ComposeMailRequestDto(
    string FromAddress,
    IReadOnlyList<string> To,
    IReadOnlyList<string> Cc,
    IReadOnlyList<string> Bcc,
    string? Subject,
    string? HtmlBody,
    string? TextBody,
    string? InReplyToMessageId = null,
    IReadOnlyList<ComposeAttachmentDto>? Attachments = null,
    int? UtcOffsetMinutes = null,
    string? Language = null,
    IReadOnlyDictionary<string, string>? CustomHeaders = null,
    string? FromDisplayName = null,
    string? Priority = null,
    IReadOnlyList<string>? Keywords = null,
    DateTimeOffset? ScheduledSendUtc = null,
    Guid? DraftMessageIdToReplace = null,
    string? CalendarMethod = null,
    string? CalendarIcs = null,
    MailCryptoRequestDto? Crypto = null,
    bool? RequestReadReceipt = null,
    bool? RequestDeliveryReceipt = null,
    IReadOnlyList<string>? VotingOptions = null,
    // Alternate reply-to addresses (`Reply-To:` header, RFC 5322 §3.6.2).
    [property: System.Text.Json.Serialization.JsonConverter(typeof(SingleOrArrayStringJsonConverter))]
    IReadOnlyList<string>? ReplyTo = null);

/// <summary>
/// Result of a draft save; SavedAtUtc is non-nullable, so it holds a value even when Succeeded is
/// false, while the error code and message default to null.
/// </summary>
public sealed record SaveDraftResultDto(
    bool Succeeded,
    Guid? DraftMessageId,
    string? MessageIdHeader,
    DateTimeOffset SavedAtUtc,
    string? ErrorCode = null,
    string? ErrorMessage = null);
