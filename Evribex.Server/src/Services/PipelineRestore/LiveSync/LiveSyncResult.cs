namespace Evribex.Server.Services.PipelineRestore.LiveSync;

/// <summary>
/// Upserts and Deletes count rows applied to one table; Detail explains a paged or skipped status.
/// </summary>
public sealed record LiveSyncTableResult(string Name, string Status, int Upserts, int Deletes, string? Detail = null);
// Status: "unchanged" (whole-table hash matched -- table skipped) | "synced" | "paged" (tables whose full
// row hashes exceed a page -- see details) | "skipped" (blocked, or its schema changed).

/// <summary>The output of catching up to the live source: per-step detail, per-table detail, and the
/// safety-first instructions.</summary>
public sealed class LiveSyncResult
{
    public bool Ok { get; set; }
    public bool DryRun { get; set; }
    public string? ErrorCode { get; set; }
    public string? Error { get; set; }

    /// <summary>
    /// The version the run started from; with VersionId it brackets what this run applied.
    /// </summary>
    public string? BaseVersionId { get; set; }
    public string? VersionId { get; set; }
    public string? SigningKeyId { get; set; }
    public bool Unsigned { get; set; }
    /// <summary>
    /// True when the source had nothing newer than what was already applied.
    /// </summary>
    public bool UpToDate { get; set; }
    public bool Resumed { get; set; }

    /// <summary>
    /// New, copied and already-present counts split blob handling so a rerun can show work that was
    /// skipped.
    /// </summary>
    public int BlobsNew { get; set; }
    public int BlobsCopied { get; set; }
    public int BlobsPresent { get; set; }
    public int TablesUnchanged { get; set; }
    public int RowsUpserted { get; set; }
    public int RowsDeleted { get; set; }
    public int FilesChanged { get; set; }
    /// <summary>True when a kept table carries a column LOCAL lacks: rows still apply harmlessly
    /// under the intersection, and the operator is pointed at <c>upgrade</c> rather than failing on it.</summary>
    public bool RestartRecommended { get; set; }

    public string SyncId { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string Scope { get; set; } = "all";
    /// <summary>
    /// Starts as "syncing" and is advanced as the run progresses.
    /// </summary>
    public string Phase { get; set; } = "syncing";

    public List<LiveSyncTableResult> Tables { get; } = [];
    public List<PipelineRestoreStep> Steps { get; } = [];
    public List<string> Warnings { get; } = [];
    public List<string> Instructions { get; } = [];
    /// <summary>Honest lag report: versions applied and how far the source has moved since.</summary>
    public LiveSyncRemaining Remaining { get; set; } = new();
}

public sealed class LiveSyncRemaining
{
    /// <summary>
    /// Count of source versions newer than the applied one; zero means caught up.
    /// </summary>
    public int VersionsBehind { get; set; }
    public string? AppliedVersionId { get; set; }
    public DateTimeOffset? AppliedSnapshotUtc { get; set; }
    public string? NewestVersionId { get; set; }
    public DateTimeOffset? NewestSnapshotUtc { get; set; }
    /// <summary>
    /// Seconds between the applied and newest snapshots; null when either snapshot time is unknown.
    /// </summary>
    public long? LagSeconds { get; set; }
}
