using System;
using System.Collections.Generic;

namespace Evribex.Storage.Delivery;

/// <summary>
/// One accepted-and-enqueued send, as the summary and drill-down
/// reporting reads it back.
/// </summary>
public sealed class DeliverySendRecord
{
    public Guid SendId { get; init; }
    public Guid TenantId { get; init; }
    public Guid? OwnerPrincipalId { get; init; }
    public Guid? ApiKeyId { get; init; }
    public string BatchId { get; init; } = string.Empty;
    /// <summary>
    /// Stays null unless an initializer sets it, unlike the other string members here, which
    /// default to empty.
    /// </summary>
    public string MetadataJson { get; init; }

    /// <summary>
    /// The message id shared by this send's per-recipient deliveries;
    /// null where none is known.
    /// </summary>
    public string? MessageId { get; set; }

    /// <summary>
    /// Defaults to an empty list, so a send with no tags reads back as empty, not null.
    /// </summary>
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The From line shown to recipients — display metadata only, not the
    /// SMTP envelope.
    /// </summary>
    public string Sender { get; init; } = string.Empty;

    /// <summary>
    /// The accepted recipient count, kept for the summary figures.
    /// </summary>
    public int RecipientCount { get; set; }

    /// <summary>
    /// The send's reporting class; null when none was resolved.
    /// </summary>
    public string? Category { get; init; }

    /// <summary>
    /// Defaults to the clock at construction, so a record built ahead of its write carries that
    /// earlier instant unless set.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// One addressee on one accepted send, joined to its queue row by
/// <see cref="QueueItemId"/>. Reporting reads <see cref="State"/> and the
/// per-attempt details here.
/// </summary>
public sealed class DeliveryRecipientRecord
{
    public Guid RecipientId { get; init; }
    public Guid SendId { get; init; }
    /// <summary>
    /// Settable because the queue row can be linked after the recipient record is built.
    /// </summary>
    public Guid? QueueItemId { get; set; }
    public Guid TenantId { get; init; }
    public Guid? OwnerPrincipalId { get; init; }
    public Guid? ApiKeyId { get; init; }
    public string BatchId { get; init; } = string.Empty;
    public string Address { get; init; } = string.Empty;
    public string Provider { get; init; } = string.Empty;
    /// <summary>
    /// Every recipient row starts in "queued" until a change batch moves it on.
    /// </summary>
    public string State { get; set; } = "queued";
    /// <summary>
    /// Counts tries made so far; it stays zero while the recipient is only queued.
    /// </summary>
    public int Attempts { get; set; }
    public DateTimeOffset? LastAttemptAtUtc { get; set; }
    public DateTimeOffset? NextAttemptAtUtc { get; set; }
    /// <summary>
    /// Null until an attempt has produced an SMTP reply.
    /// </summary>
    public int? SmtpCode { get; set; }
    public string? LastResponse { get; set; }
    public string? TargetMx { get; set; }
    public bool? Tls { get; set; }
    public string? ThrottleReason { get; set; }
    public string? BounceClass { get; set; }

    /// <summary>
    /// The recipient this one was redirected FROM. Immutable once set;
    /// <see cref="RedirectedToId"/> is the half that grows after the fact.
    /// </summary>
    public Guid? RedirectOfId { get; init; }

    /// <summary>
    /// The recipient this one was redirected to; null otherwise.
    /// </summary>
    public Guid? RedirectedToId { get; set; }

    /// <summary>
    /// The content-addressed sha256 of the body's blob.
    /// </summary>
    public string? BlobSha256 { get; set; }

    /// <summary>
    /// The body's size in bytes.
    /// </summary>
    public long BlobSize { get; set; }

    /// <summary>
    /// The envelope-From the backfill's snapshot blob was built with.
    /// Null for every other row.
    /// </summary>
    public string? EnvelopeSender { get; set; }

    /// <summary>
    /// The queued row's priority.
    /// </summary>
    public int Priority { get; set; }

    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Starts equal to CreatedAtUtc in practice but is only a default; whoever changes the row must
    /// bump it.
    /// </summary>
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// One entry in a suppression list: an address that sends skip within
/// its scope. <see cref="SendId"/>/<see cref="RecipientId"/> mark where a
/// reactive entry came from, null for a manual one;
/// <see cref="BounceClass"/> and <see cref="Diagnostic"/> carry the cause,
/// and <see cref="ExpiresAtUtc"/> the entry's expiry.
/// </summary>
public sealed class DeliverySuppressionRecord
{
    /// <summary>
    /// TenantId with ScopeId and Address together place the entry; the same address can appear
    /// under another scope.
    /// </summary>
    public Guid TenantId { get; init; }
    public Guid ScopeId { get; init; }
    public string Address { get; init; } = string.Empty;
    /// <summary>
    /// A record built without a reason counts as a manual entry, matching null SendId and
    /// RecipientId.
    /// </summary>
    public string Reason { get; init; } = "manual";
    public Guid? SendId { get; init; }
    public Guid? RecipientId { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public string? BounceClass { get; init; }
    public string? Diagnostic { get; init; }
    /// <summary>
    /// Null here means the entry has no expiry set.
    /// </summary>
    public DateTimeOffset? ExpiresAtUtc { get; init; }
}

/// <summary>
/// One row of a recipient's immutable state history. <see cref="Seq"/> is
/// the commit order the change stream cursors on.
/// </summary>
public sealed class DeliveryEventRecord
{
    /// <summary>
    /// Seq orders events by commit, so readers cursor on it rather than on CreatedAtUtc, which can
    /// tie or drift.
    /// </summary>
    public long Seq { get; init; }
    public string EventId { get; init; } = string.Empty;
    public Guid TenantId { get; init; }
    public Guid? OwnerPrincipalId { get; init; }
    public Guid? ApiKeyId { get; init; }
    public Guid SendId { get; init; }
    /// <summary>
    /// Nullable so an event can log a send-level change that names no recipient.
    /// </summary>
    public Guid? RecipientId { get; init; }
    public string BatchId { get; init; } = string.Empty;
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();
    public string Type { get; init; } = string.Empty;
    public string State { get; init; } = string.Empty;
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// The send's metadata document, verbatim, for the events that carry it.
    /// </summary>
    public string MetadataJson { get; init; }

    /// <summary>
    /// Defaults to an empty JSON object rather than null, so readers can parse it without a null
    /// check.
    /// </summary>
    public string DataJson { get; init; } = "{}";
}

/// <summary>
/// One transaction's worth of reporting rows: a new send and its
/// recipients, plus the recipients whose state changed and the events
/// that log those changes.
/// </summary>
public sealed record DeliveryWriteBatch(
    DeliverySendRecord NewSend,
    IReadOnlyList<DeliveryRecipientRecord> NewRecipients,
    IReadOnlyList<DeliveryRecipientRecord> ChangedRecipients,
    IReadOnlyList<DeliveryEventRecord> Events);

/// <summary>
/// One batch's recipient count for one (<c>State</c>,
/// <c>ThrottleReason</c>, <c>Provider</c>) group, with the group's
/// soonest next attempt and latest update.
/// </summary>
public sealed record DeliveryBatchGroup(
    string State,
    string? ThrottleReason,
    string? Provider,
    int Count,
    DateTimeOffset? NextAttemptAtUtc,
    DateTimeOffset? LastUpdatedAtUtc);
