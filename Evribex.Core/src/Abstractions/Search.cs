/*
 * Immutable records carry the text pulled from a mail and its attachments, plus a search request
 * with optional filters and paging.
 */
namespace Evribex.Core.Abstractions;

public sealed record ExtractedMailContent(
    string From, string To, string? Cc, string Subject, string? MessageId,
    DateTimeOffset? DateUtc, string BodyText,
    IReadOnlyList<ExtractedAttachmentText> Attachments,
    bool HasPendingOcrAttachments, string? ZugferdInvoiceXml);

/// <summary>
/// ZugferdInvoiceXml is the only optional parameter here; it defaults to null, so callers can leave
/// it out.
/// </summary>
public sealed record ExtractedAttachmentText(
    string FileName, string ContentType, string Sha256Hex,
    string ExtractedText, bool RequiresAsyncOcr,
    string? ZugferdInvoiceXml = null);

/// <summary>
/// Only PrincipalId is required. Every other filter defaults to null, Limit defaults to 100 and
/// Offset defaults to 0.
/// </summary>
public sealed record SearchQuery(
    Guid PrincipalId,
    Guid? MailboxId = null,
    string? Text = null, string? From = null, string? To = null,
    string? Subject = null, string? AttachmentText = null,
    DateTimeOffset? SinceUtc = null, DateTimeOffset? BeforeUtc = null,
    long? MinSizeBytes = null, long? MaxSizeBytes = null,
    int Limit = 100, int Offset = 0);
