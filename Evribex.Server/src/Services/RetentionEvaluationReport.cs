/*
 * Describes the inputs and results of a retention run. RetentionRunRequest gives optional scope
 * filters, a preview rule, an as-of time and size limits. RetentionEvaluationReport is mutable and
 * collects identity, timing, per-outcome counters, byte totals, samples and batch ids.
 */
using System.Text.Json;

namespace Evribex.Server.Services;

/// <summary>
/// Every parameter has a default, so a request can be built with no arguments; the limits then
/// default to 50 samples and 50000 messages.
/// </summary>
public sealed record RetentionRunRequest(
    Guid? TenantId = null,
    Guid? DomainId = null,
    Guid? PrincipalId = null,
    Guid? PolicyId = null,
    RetentionPolicyRule? PreviewRule = null,
    DateTimeOffset? AsOfUtc = null,
    int MaxSampleItems = 50,
    int MaxMessagesPerRun = 50000,
    string? TriggeredBy = null);

public sealed class RetentionEvaluationReport
{
    /// <summary>
    /// Version 7 GUIDs embed a millisecond timestamp, so run ids created later sort after earlier
    /// ones.
    /// </summary>
    public Guid RunId { get; set; } = Guid.CreateVersion7();
    public bool IsDryRun { get; set; }
    public Guid? TenantId { get; set; }
    public string TriggeredBy { get; set; } = string.Empty;
    public DateTimeOffset StartedAtUtc { get; set; }
    public DateTimeOffset CompletedAtUtc { get; set; }
    public DateTimeOffset EvaluatedAsOfUtc { get; set; }
    public int MailboxesEvaluated { get; set; }
    public int MessagesEvaluated { get; set; }
    public int AffectedCount { get; set; }
    public int MoveToArchiveCount { get; set; }
    public int SoftDeleteCount { get; set; }
    public int HardPurgeCount { get; set; }
    public int PendingDispositionCount { get; set; }
    public int BlockedByLegalHold { get; set; }
    public int BlockedByWormRetention { get; set; }
    public int SkippedArchiveMailbox { get; set; }
    public int SkippedProtectedOrError { get; set; }
    public int BlobsPhysicallyDeleted { get; set; }
    public int BlobsKeptByReference { get; set; }
    public long ReclaimableBytes { get; set; }
    public long ReclaimedBytes { get; set; }
    public string? GdprProofHashSha256 { get; set; }
    /// <summary>
    /// Keys compare ignoring case, so "Archive" and "archive" share one counter.
    /// </summary>
    public Dictionary<string, int> CountsByPolicy { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Both lists start empty rather than null, so items can be added without a null check.
    /// </summary>
    public List<RetentionSampleItem> Samples { get; set; } = [];
    public List<Guid> CreatedDispositionBatchIds { get; set; } = [];
}
