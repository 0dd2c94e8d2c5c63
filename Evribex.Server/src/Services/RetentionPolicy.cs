using System.Collections.Concurrent;
using Npgsql;

namespace Evribex.Server.Services;

/// <summary>Retention policy row (tenant + optional scope).</summary>
public sealed class RetentionPolicyRule
{
    /// <summary>
    /// Version 7 GUIDs are time-ordered, so new rows sort roughly by creation time and index
    /// inserts stay near the end.
    /// </summary>
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public Guid TenantId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public RetentionScopeKind Scope { get; set; } = RetentionScopeKind.Tenant;
    /// <summary>
    /// ScopeId, PrincipalId, ScopeTarget and FolderFilter narrow the rule beyond the tenant; which
    /// of them applies depends on Scope.
    /// </summary>
    public Guid? ScopeId { get; set; }
    public Guid? PrincipalId { get; set; }
    public string? ScopeTarget { get; set; }
    /// <summary>Principal type the rule is limited to; null, empty or "*" covers every type.</summary>
    public string? ScopePrincipalType { get; set; }
    public string? FolderFilter { get; set; }
    public RetentionAction Action { get; set; } = RetentionAction.MoveToOnlineArchive;
    /// <summary>
    /// Age threshold in days; with the default of 365, a message dated 1 Jan 2024 becomes eligible
    /// on 31 Dec 2024.
    /// </summary>
    public int RetentionDays { get; set; } = 365;
    /// <summary>EXO-style retention tag id (see TagCatalog.RetentionTags).</summary>
    public string? RetentionTagId { get; set; }
    /// <summary>
    /// When true, matches are collected into a RetentionDispositionBatch instead of being acted on
    /// directly.
    /// </summary>
    public bool RequireDispositionApproval { get; set; }
    /// <summary>WORM preservation (litigation archive) — excluded from GoBD NDJSON/Parquet export.</summary>
    public bool ExcludeFromGoBdArchive { get; set; }
    /// <summary>When true, hard purge applies only to tenant functional mailbox principals.</summary>
    public bool PurgeOnlyFunctionalMailbox { get; set; }
    /// <summary>When true, the sweep also covers messages already in a mail folder's soft-deleted recycle bin
    /// (EXO "Recoverable Items" parity). Off by default.</summary>
    public bool IncludeSoftDeleted { get; set; }
    /// <summary>
    /// Defaults to 100 when not set explicitly.
    /// </summary>
    public int Priority { get; set; } = 100;
    public string CreatedBy { get; set; } = string.Empty;
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>Per-folder EXO tag assignment used by the sweep.</summary>
public sealed class RetentionFolderTagAssignment
{
    public Guid MailboxId { get; set; }
    public Guid PrincipalId { get; set; }
    public Guid TenantId { get; set; }
    public string TagKey { get; set; } = string.Empty;
    public RetentionAction Action { get; set; }
    /// <summary>
    /// Null means no per-folder day count is stored on the assignment itself.
    /// </summary>
    public int? RetentionDays { get; set; }
    public Guid? PolicyId { get; set; }
    public Guid MrmTagGuid { get; set; }
    public string AssignedBy { get; set; } = string.Empty;
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>Legal hold flag — applies when <see cref="Enabled"/> is true.</summary>
public sealed class RetentionLegalHoldRecord
{
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public Guid TenantId { get; set; }
    public RetentionLegalHoldScope Scope { get; set; } = RetentionLegalHoldScope.Account;
    /// <summary>
    /// Interpreted according to Scope; TargetLabel is a display copy of the target.
    /// </summary>
    public Guid TargetId { get; set; }
    public string TargetLabel { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public string CreatedBy { get; set; } = string.Empty;
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>Retention sweep schedule (UTC window gate for <see cref="RetentionScheduleHostedService"/>).</summary>
public sealed class RetentionScheduleSettings
{
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Minimum spacing between scheduled runs, measured from LastScheduledRunUtc.
    /// </summary>
    public int RunIntervalHours { get; set; } = 24;
    /// <summary>Optional UTC hour (0–23) when the sweep may start; null = allowed any time.</summary>
    public int? WindowStartHourUtc { get; set; }
    /// <summary>Optional UTC hour (0–23) when the sweep must stop (exclusive); null = no upper bound.</summary>
    public int? WindowEndHourUtc { get; set; }
    public DateTimeOffset? LastScheduledRunUtc { get; set; }
    /// <summary>
    /// Caps the work of a single run; with the default, a backlog of 120,000 eligible messages
    /// needs at least three runs.
    /// </summary>
    public int MaxMessagesPerRun { get; set; } = 50_000;
}

/// <summary>Message pending manual approval (Purview disposition review).</summary>
public sealed class RetentionDispositionItem
{
    public Guid MessageId { get; set; }
    public Guid PrincipalId { get; set; }
    public string PrincipalName { get; set; } = string.Empty;
    public Guid MailboxId { get; set; }
    public string FolderPath { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string FromAddress { get; set; } = string.Empty;
    public DateTimeOffset InternalDateUtc { get; set; }
    public long SizeBytes { get; set; }
    public string BlobSha256Hex { get; set; } = string.Empty;
    public RetentionAction Action { get; set; }
    /// <summary>
    /// Null until the batch has been executed; then it records what happened to this item.
    /// </summary>
    public string? ExecutionOutcome { get; set; }
}

/// <summary>Batch of pending dispositions from one policy match.</summary>
public sealed class RetentionDispositionBatch
{
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public Guid TenantId { get; set; }
    public Guid PolicyId { get; set; }
    public string PolicyName { get; set; } = string.Empty;
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public string CreatedBy { get; set; } = string.Empty;
    public RetentionAction Action { get; set; }
    /// <summary>
    /// These values are copied from the policy when the batch is built, so the batch keeps the
    /// settings it was created under even if the policy later changes.
    /// </summary>
    public int RetentionDays { get; set; }
    public bool ExcludeFromGoBdArchive { get; set; }
    public bool PurgeOnlyFunctionalMailbox { get; set; }
    public RetentionDispositionStatus Status { get; set; }
    /// <summary>
    /// ItemCount and TotalBytes summarise Items when the batch is built; keep them in step if Items
    /// is changed.
    /// </summary>
    public int ItemCount { get; set; }
    public long TotalBytes { get; set; }
    public List<RetentionDispositionItem> Items { get; set; } = [];
    /// <summary>
    /// ReviewedBy, ReviewedAtUtc and ReviewNote stay null until someone reviews the batch.
    /// </summary>
    public string? ReviewedBy { get; set; }
    public DateTimeOffset? ReviewedAtUtc { get; set; }
    public string? ReviewNote { get; set; }
    /// <summary>
    /// ExecutedCount and the Blocked counters are filled when the batch is executed; ReclaimedBytes
    /// counts only storage actually freed.
    /// </summary>
    public int ExecutedCount { get; set; }
    public int BlockedByLegalHold { get; set; }
    public int BlockedByWormRetention { get; set; }
    public int BlobsPhysicallyDeleted { get; set; }
    public long ReclaimedBytes { get; set; }
}

/// <summary>
/// Immutable dry-run row: the planned action plus why it was chosen, so a preview can be inspected
/// without touching the message. MatchedPolicyId, MatchedPolicyName and MatchedScope are null when
/// no policy matched.
/// </summary>
public sealed record RetentionSampleItem(
    Guid MessageId,
    Guid PrincipalId,
    string PrincipalName,
    Guid MailboxId,
    string FolderPath,
    string Subject,
    string FromAddress,
    DateTimeOffset InternalDateUtc,
    long SizeBytes,
    string BlobSha256Hex,
    RetentionAction PlannedAction,
    Guid? MatchedPolicyId,
    string? MatchedPolicyName,
    string? MatchedScope,
    string Outcome,
    string Reason,
    DateTimeOffset? RetainUntilUtc);

/// <summary>Persisted retention run log row.</summary>
/// <summary>Proof of one approved hard-purge disposition: hash over the purged entries and what was freed.</summary>
public sealed class GdprHardPurgeProof
{
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public Guid RunId { get; set; }
    public Guid TenantId { get; set; }
    public Guid PolicyId { get; set; }
    public string ProofHashSha256 { get; set; } = string.Empty;
    public int PhysicalDeletionCount { get; set; }
    public long ReclaimedBytes { get; set; }
    public int BlobsPhysicallyDeleted { get; set; }
    public DateTimeOffset ExecutedAtUtc { get; set; }
}

public sealed class RetentionRunRecord
{
    public Guid RunId { get; set; } = Guid.CreateVersion7();
    /// <summary>
    /// Null TenantId or PolicyId marks a run that was not limited to a single tenant or policy.
    /// </summary>
    public Guid? TenantId { get; set; }
    public Guid? PolicyId { get; set; }
    public string TriggeredBy { get; set; } = string.Empty;
    public DateTimeOffset StartedAtUtc { get; set; }
    public DateTimeOffset CompletedAtUtc { get; set; }
    /// <summary>
    /// Cutoff used for age checks, which can differ from StartedAtUtc.
    /// </summary>
    public DateTimeOffset EvaluatedAsOfUtc { get; set; }
    public int MailboxesEvaluated { get; set; }
    public int MessagesEvaluated { get; set; }
    public int MoveToArchiveCount { get; set; }
    public int SoftDeleteCount { get; set; }
    public int HardPurgeCount { get; set; }
    public int PendingDispositionCount { get; set; }
    public int BlockedByLegalHold { get; set; }
    public int BlockedByWormRetention { get; set; }
    public int SkippedArchiveMailbox { get; set; }
    public int SkippedProtectedOrError { get; set; }
    public int BlobsPhysicallyDeleted { get; set; }
    /// <summary>
    /// Blobs still referenced by other messages stay in storage, so ReclaimedBytes can be lower
    /// than the total size of the purged messages.
    /// </summary>
    public int BlobsKeptByReference { get; set; }
    public long ReclaimedBytes { get; set; }
    public string? GdprProofHashSha256 { get; set; }
    /// <summary>
    /// Holds the batches this run created when matching policies require approval.
    /// </summary>
    public List<Guid> CreatedDispositionBatchIds { get; set; } = [];
}
