namespace Evribex.Server.Services.Crypto.AtRest;

/// <summary>
/// Snapshot of one at-rest job's progress. Returned by /api/v1/crypto/at-rest/jobs/{id}.
/// </summary>
public sealed class AtRestJobStatus
{
    /// <summary>queued | running | completed | failed | cancelled</summary>
    public string State { get; set; } = "queued";
    /// <summary>
    /// Defaults to the moment this object is constructed, so creating the status is what stamps the
    /// queue time.
    /// </summary>
    public DateTimeOffset QueuedUtc { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Null until assigned, as is FinishedUtc; neither has a default.
    /// </summary>
    public DateTimeOffset? StartedUtc { get; set; }
    public DateTimeOffset? FinishedUtc { get; set; }
    /// <summary>
    /// The counters are plain ints starting at zero; only CancelRequested is declared volatile.
    /// </summary>
    public int Total { get; set; }
    public int Processed { get; set; }
    public int Encrypted { get; set; }
    public int AlreadyEncrypted { get; set; }
    public int SkippedRetention { get; set; }
    public int Failed { get; set; }
    public string? Error { get; set; }

    /// <summary>
    /// Non-zero when this run was started via /encrypt-pending and
    /// resumed N rows that an earlier mid-flight instance had
    /// checkpointed but didn't finish. Total counts ALL rows
    /// selected (including the resumed ones); the operator can
    /// tell apart "fresh work" from "resumed work" by looking
    /// at this field.
    /// </summary>
    public int Resumed { get; set; }
    public DateTimeOffset? ResumedUtc { get; set; }

    /// <summary>Cancellation flag — set by the cancel endpoint, polled by the worker.</summary>
    internal volatile bool CancelRequested;
}
