namespace Evribex.Core.Domain;

using System;

/// <summary>
/// Transport, authentication, classification and item details the webmail's message view reports
/// alongside the stored metadata. Each is optional: a store leaves it unset unless it keeps a
/// column for it, and the view then reports null (or false for the yes/no markers).
/// </summary>
public sealed partial record MailMessageMeta
{
    // ---- SMTP transport ----
    public string? SmtpSessionId { get; init; }
    public DateTimeOffset? SmtpReceivedUtc { get; init; }
    public string? SmtpProtocol { get; init; }
    public DateTimeOffset? SmtpTransactionStartedUtc { get; init; }
    public DateTimeOffset? SmtpTransactionCompletedUtc { get; init; }
    public string? SmtpMessageAuthenticationId { get; init; }
    public string? SmtpMessageContextSnapshot { get; init; }
    public string? SmtpHeloOrEhloName { get; init; }
    public string? SmtpEnvelopeSender { get; init; }
    public string? SmtpPeerAddress { get; init; }
    public string? TransportLossState { get; init; }

    // ---- Sharing, delegation and transfer ----
    public Guid[]? SharedMailboxIds { get; init; }
    public Guid? DelegateCopyMailboxId { get; init; }
    public Guid? PreTransferMailboxId { get; init; }
    public Guid? DelegateCopyCreatedByPrincipalId { get; init; }
    public DateTimeOffset? TransferredAtUtc { get; init; }

    // ---- Sender authentication (SPF / DKIM / DMARC / ARC) ----
    public string? AuthenticationResultsSummary { get; init; }
    public bool? DkimPass { get; init; }
    public bool? SpfPass { get; init; }
    public bool? DmarcPass { get; init; }
    public DateTimeOffset? DmarcAuthDate { get; init; }
    public string? DkimDomain { get; init; }
    public string? DkimSelector { get; init; }
    public string? SpfDomain { get; init; }
    public string? DmarcFrom { get; init; }
    public string? ArcChainState { get; init; }

    // ---- Content digests and crypto classification ----
    public string? DecodedBodySha256Hex { get; init; }
    public string? AuthenticationBodySha256Hex { get; init; }
    public string? AttachmentMetadata { get; init; }
    public string? EmbeddedReferences { get; init; }
    public string? SmimeOpaqueClassification { get; init; }
    public string? PgpModeClassification { get; init; }
    public string? PasswordEnvelopeClassification { get; init; }

    // ---- Classification ----
    public string? SeverityBand { get; init; }
    public string? CategoryBand { get; init; }
    public string? ImportedCategory { get; init; }
    public string[]? CommunicationGraphSupportedDomains { get; init; }
    public double? CommunicationGraphScore { get; init; }
    public string[]? CommunicationGraphReasonKeys { get; init; }
    public string[]? CommunicationGraphConsensusFlags { get; init; }

    // ---- Receipts ----
    public bool ReadingReceiptRequested { get; init; }
    public bool DeliveryReceiptRequested { get; init; }

    // ---- Calendar invitation ----
    public MailCalendarAccess? CalendarAccess { get; init; }
    public bool IsCalendarInvitation { get; init; }
    public string? CalendarMethod { get; init; }
    public string? CalendarUid { get; init; }
    public int? CalendarSequence { get; init; }
    public string? CalendarSummary { get; init; }
    public DateTimeOffset? CalendarStart { get; init; }
    public DateTimeOffset? CalendarEnd { get; init; }
    public string? CalendarLocation { get; init; }
    public string? CalendarOrganizer { get; init; }
    public string[]? CalendarAttendees { get; init; }

    // ---- Task ----
    public bool IsTask { get; init; }
    /// <summary>A task the CalDAV/Apple calendar client keeps as a message.</summary>
    public bool AppleCalendarManaged { get; init; }
    /// <summary>A task a JMAP client keeps as a message.</summary>
    public bool JmapTask { get; init; }
    public DateTimeOffset? DueDate { get; init; }
    public string? TaskStatus { get; init; }
    public int? TaskPriority { get; init; }

    // ---- Contact ----
    public bool IsContact { get; init; }
    public string? ContactName { get; init; }
    public string? ContactEmail { get; init; }
    public string? ContactPhone { get; init; }
    public string? ContactCompany { get; init; }
    public string? ContactGroup { get; init; }
    public string? AppleContactHex { get; init; }

    // ---- Note ----
    public bool IsNote { get; init; }
    public string? NoteFolder { get; init; }
    public string? NoteColor { get; init; }
    public string? NoteTitle { get; init; }
    public bool NotePinned { get; init; }
    public string[]? NoteTags { get; init; }
    public string? NoteChecklistHex { get; init; }
    public DateTimeOffset? NoteCreatedUtc { get; init; }
    public DateTimeOffset? NoteModifiedUtc { get; init; }
}
