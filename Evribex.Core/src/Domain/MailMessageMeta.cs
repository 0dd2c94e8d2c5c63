namespace Evribex.Core.Domain;

using System;

/// <summary>
/// Per-message metadata.  The body lives in a separate content-addressed blob
/// (keyed by SHA-256 of the message bytes); that lets the same blob appear in
/// many mailboxes with no copies.  Per-mailbox UID + flags + indexed bytes are
/// here.
/// </summary>
public sealed partial record MailMessageMeta
{
    /// <summary>
    /// Version 7 GUIDs begin with a timestamp, so message ids sort roughly by creation time; this
    /// is separate from Uid, which orders only within one mailbox.
    /// </summary>
    public Guid Id { get; init; } = Guid.CreateVersion7();
    public required Guid PrincipalId { get; init; }
    public required Guid MailboxId { get; init; }

    /// <summary>Per-mailbox monotonic identifier; assigned at INSERT.</summary>
    public long Uid { get; init; }

    /// <summary>Per-mailbox monotonic last-modified counter (CONDSTORE).</summary>
    public long ModSeq { get; init; }

    /// <summary>SHA-256 hex of the message bytes; key into the content-addressed blob store.</summary>
    public required string BlobSha256Hex { get; init; }
    public long SizeBytes { get; init; }

    /// <summary>The arrival-at-server timestamp.  We do not use the message's
    /// own Date header here; downstream clients may fall back to header parsing
    /// when display order matters.</summary>
    public DateTimeOffset InternalDateUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// A record built without Flags carries only Recent.
    /// </summary>
    public MessageFlags Flags { get; init; } = MessageFlags.Recent;

    /// <summary>Keyword flags (free-form labels).</summary>
    public string[] Keywords { get; init; } = Array.Empty<string>();

    /// <summary>Pre-parsed addresses used by SEARCH / SORT without re-decoding the MIME tree.</summary>
    public string FromAddress { get; init; } = string.Empty;
    /// <summary>
    /// Each of these defaults to an empty string rather than null, so an unset header reads as
    /// empty.
    /// </summary>
    public string ToAddresses { get; init; } = string.Empty;
    public string CcAddresses { get; init; } = string.Empty;
    public string Subject { get; init; } = string.Empty;
    public string MessageIdHeader { get; init; } = string.Empty;

    public bool HasAttachments { get; init; }

    /// <summary>OCR index status.</summary>
    public OcrIndexStatus OcrStatus { get; init; } = OcrIndexStatus.IndexedStage1;

    /// <summary>Spam score.  Higher = spammier.
    /// 0 means "not yet scored" rather than "definitely ham".</summary>
    public double SpamScore { get; init; }

    /// <summary>If set, this message is on legal hold and cannot be garbage
    /// collected.</summary>
    public DateTimeOffset? RetainUntilUtc { get; init; }

    /// <summary>SHA-256 hex of the chain over (prev hash + this blob hash + uid + modseq).
    /// Used to prove the per-mailbox event log has not been edited.</summary>
    public string IntegrityChainHashHex { get; init; } = string.Empty;

    /// <summary>Soft-delete tombstone (deletion timestamp).</summary>
    public DateTimeOffset? DeletedAtUtc { get; init; }

    /// <summary>
    /// CreatedAtUtc and InternalDateUtc both default to the clock at construction and can differ by
    /// a few ticks; a `with` copy keeps both original values.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
