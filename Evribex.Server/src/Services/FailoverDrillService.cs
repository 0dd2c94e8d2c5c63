/*
 * Declares two immutable data records: one holds the outcome of a failover drill with its timings,
 * pass flags, checks and node snapshots, and one holds a checklist item with paired De and En
 * title and detail strings.
 */
namespace Evribex.Server.Services;

/// <summary>
/// Record equality compares the three list members by reference, so two drills with equal check
/// contents in distinct list instances are unequal.
/// </summary>
public sealed record FailoverDrillRecordDto(
    string Id,
    DateTimeOffset ExecutedAtUtc,
    string TriggeredBy,
    string OriginNodeId,
    string TargetNodeId,
    string ClusterBackplaneMode,
    string StorageProvider,
    string BlobBackend,
    string PeerBlobSyncMode,
    int ActiveNodeCount,
    bool Passed,
    long RtoMs,
    long RpoBytes,
    bool RpoZeroVerified,
    long LeaderHandoffMs,
    long BlobRoundTripMs,
    long StoreReadMs,
    long EventBusRoundTripMs,
    bool AuditChainValid,
    string AuditChainHeadHash,
    string? Notes,
    IReadOnlyList<FailoverDrillCheckItemDto> PreFlightChecks,
    IReadOnlyList<FailoverDrillCheckItemDto> VerificationSteps,
    IReadOnlyList<FailoverDrillNodeSnapshotDto> NodeSnapshot);

/// <summary>
/// ConfigSnippet defaults to null and may be omitted; Status is a free-form string with no enforced
/// value set.
/// </summary>
public sealed record KmuDagChecklistItemDto(
    string Id,
    string TitleDe,
    string TitleEn,
    string Status,
    string DetailDe,
    string DetailEn,
    string? ConfigSnippet = null);
