namespace Evribex.Storage.BackupMx;

/// <summary>
/// Store for backup-MX domains, recipients, the forwarding queue, hourly stats, shadow dedup and
/// the continuity outbox. Status arguments take the string constants from the BackupMx state
/// classes.
/// </summary>
public interface IBackupMxStore
{
    /// <summary>
    /// Must complete before any other call, since the remaining methods assume the schema exists.
    /// </summary>
    Task InitializeAsync(CancellationToken ct = default);

    // --- domains ----------------------------------------------------------
    Task<IReadOnlyList<BackupMxDomain>> ListDomainsAsync(Guid? tenantId = null, CancellationToken ct = default);
    Task<BackupMxDomain?> GetDomainByIdAsync(Guid domainId, CancellationToken ct = default);
    Task<BackupMxDomain?> GetDomainByNameAsync(string domainName, CancellationToken ct = default);
    /// <summary>
    /// Upsert matches by domain identity, so calling it twice with the same domain updates rather
    /// than duplicates.
    /// </summary>
    Task UpsertDomainAsync(BackupMxDomain domain, CancellationToken ct = default);
    Task DeleteDomainAsync(Guid domainId, CancellationToken ct = default);

    // --- circuit breaker --------------------------------------------------
    Task UpdateCircuitStateAsync(
        Guid domainId,
        string circuitState,
        int consecutiveFailures,
        string? lastEopError,
        DateTimeOffset? lastCanaryAtUtc,
        CancellationToken ct = default);

    /// <summary>
    /// Stamps the most recent startup self-test outcome onto the domain row so the
    /// admin UI can show the last result across visits and service restarts without
    /// re-running the probe.
    /// </summary>
    Task RecordSelfTestResultAsync(
        Guid domainId,
        bool ok,
        string? summary,
        DateTimeOffset testedAtUtc,
        CancellationToken ct = default);

    // --- tenant mail-flow recipients ----------------------------------------
    Task<IReadOnlyList<BackupMxRecipient>> ListRecipientsAsync(Guid domainId, bool includeExpiredSoftDeleted = false, CancellationToken ct = default);
    /// <summary>
    /// Only for manual allow or block rows; Graph-sourced rows are replaced by the snapshot merge.
    /// </summary>
    Task UpsertManualRecipientAsync(BackupMxRecipient recipient, CancellationToken ct = default);
    Task DeleteRecipientAsync(Guid domainId, string address, CancellationToken ct = default);

    /// <summary>
    /// Merges a fresh Graph enumeration into the recipient table and advances the
    /// per-domain delta tokens.
    /// </summary>
    /// <param name="isFullSnapshot">
    /// <see langword="true"/> on a full enumeration; <see langword="false"/> on a
    /// delta pass, where removals come from <paramref name="explicitRemovedObjectIds"/>.
    /// </param>
    Task<(int Upserted, bool SoftDeletedAny)> ApplyGraphRecipientsSnapshotAsync(
        Guid domainId,
        IReadOnlyList<BackupMxRecipient> graphRecipients,
        IReadOnlyCollection<string> explicitRemovedObjectIds,
        bool isFullSnapshot,
        string? usersDeltaLink,
        string? groupsDeltaLink,
        DateTimeOffset syncedAtUtc,
        bool forceShrink = false,
        CancellationToken ct = default);

    /// <summary>
    /// Stamps the last sync attempt as failed without touching the recipient table or
    /// either delta token.
    /// </summary>
    Task RecordSyncFailureAsync(
        Guid domainId,
        string errorMessage,
        DateTimeOffset failedAtUtc,
        CancellationToken ct = default);

    // --- queue ------------------------------------------------------------
    Task EnqueueItemAsync(BackupMxQueueItem item, CancellationToken ct = default);

    /// <summary>
    /// Claims up to <paramref name="maxItems"/> rows that are due and leases them for
    /// <paramref name="leaseDuration"/>.
    /// </summary>
    Task<IReadOnlyList<BackupMxQueueItem>> ClaimDueItemsAsync(
        Guid domainId,
        int maxItems,
        DateTimeOffset nowUtc,
        TimeSpan leaseDuration,
        CancellationToken ct = default);

    /// <summary>
    /// Ends a leased claim. For a deferred status, nextAttemptAtUtc sets the retry time; for
    /// terminal states it can be null. tlsVerified records whether the forward hop verified TLS.
    /// </summary>
    Task CompleteOrDeferItemAsync(
        Guid queueId,
        string newStatus,
        DateTimeOffset? nextAttemptAtUtc,
        int? smtpCode,
        string? smtpResponse,
        string? targetHostUsed,
        bool tlsVerified,
        DateTimeOffset nowUtc,
        CancellationToken ct = default);

    /// <summary>
    /// Marks one or all queued/deferred items immediately due for a new forward attempt.
    /// </summary>
    Task ReleaseNowAsync(Guid domainId, Guid? queueId, DateTimeOffset nowUtc, CancellationToken ct = default);

    /// <summary>
    /// Returns at most limit rows, 200 by default; a null statusFilter means no status filter is
    /// applied.
    /// </summary>
    Task<IReadOnlyList<BackupMxQueueItem>> ListQueueItemsAsync(Guid domainId, string? statusFilter = null, int limit = 200, CancellationToken ct = default);
    Task<BackupMxQueueSummary> GetQueueSummaryAsync(Guid domainId, DateTimeOffset nowUtc, CancellationToken ct = default);
    /// <summary>
    /// Cross-domain purge of finished rows older than the cutoff, at most maxBatchSize rows per
    /// call. Repeat the call until it returns fewer than the batch size to drain a backlog.
    /// </summary>
    Task<int> PurgeCompletedQueueItemsAsync(DateTimeOffset olderThanUtc, int maxBatchSize = 1000, CancellationToken ct = default);

    // --- hourly stats -----------------------------------------------------
    Task RecordHourlyStatAsync(
        Guid domainId,
        DateTimeOffset nowUtc,
        long acceptedDelta = 0,
        long rejectedUnknownDelta = 0,
        long rejectedSpamAvDelta = 0,
        long deliveredDelta = 0,
        long deferredDelta = 0,
        int queueAgeSecondsSample = 0,
        CancellationToken ct = default);

    /// <summary>
    /// Default window is the last 72 hourly buckets, about three days.
    /// </summary>
    Task<IReadOnlyList<BackupMxHourlyStat>> ListHourlyStatsAsync(Guid domainId, int hours = 72, CancellationToken ct = default);

    /// <summary>
    /// Toggles the continuity emergency mode for a domain.
    /// </summary>
    Task SetContinuityEmergencyModeAsync(
        Guid domainId,
        bool active,
        DateTimeOffset nowUtc,
        CancellationToken ct = default);

    /// <summary>
    /// Records <paramref name="normalizedMessageId"/> as seen for the given
    /// (domain, principal) and reports whether this call was the one that
    /// claimed the slot. Returns <see langword="false"/> when the same
    /// Message-ID was already registered.
    /// </summary>
    Task<bool> TryRegisterShadowMessageAsync(
        Guid domainId,
        Guid principalId,
        string normalizedMessageId,
        string blobSha256Hex,
        DateTimeOffset nowUtc,
        CancellationToken ct = default);

    /// <summary>
    /// Deletes shadow-dedup rows for <paramref name="domainId"/> older than
    /// <paramref name="cutoffUtc"/> and returns how many rows were removed.
    /// </summary>
    Task<int> PurgeExpiredShadowDedupAsync(
        Guid domainId,
        DateTimeOffset cutoffUtc,
        CancellationToken ct = default);

    // --- continuity outbox (Microsoft Graph writeback) ---------------------
    Task EnqueueContinuityOutboxAsync(
        BackupMxContinuityOutboxItem item,
        CancellationToken ct = default);

    /// <summary>
    /// Claims up to <paramref name="maxItems"/> continuity-outbox rows that are due
    /// and leases them for <paramref name="leaseDuration"/>.
    /// </summary>
    Task<IReadOnlyList<BackupMxContinuityOutboxItem>> ClaimDueContinuityOutboxAsync(
        Guid domainId,
        int maxItems,
        DateTimeOffset nowUtc,
        TimeSpan leaseDuration,
        CancellationToken ct = default);

    /// <summary>
    /// Mirrors CompleteOrDeferItemAsync for outbox rows: externalGraphId is recorded on success,
    /// lastError and nextAttemptAtUtc on a retry.
    /// </summary>
    Task CompleteOrRetryContinuityOutboxAsync(
        Guid outboxId,
        string newStatus,
        DateTimeOffset? nextAttemptAtUtc,
        string? lastError,
        string? externalGraphId,
        DateTimeOffset nowUtc,
        CancellationToken ct = default);

    /// <summary>
    /// Marks one domain's still-retriable continuity-outbox rows immediately due
    /// so the next worker tick can claim them.
    /// </summary>
    Task ReleaseContinuityOutboxNowAsync(
        Guid domainId,
        DateTimeOffset nowUtc,
        CancellationToken ct = default);

    /// <summary>
    /// Default limit of 100 keeps admin listings small; a null statusFilter means no status filter
    /// is applied.
    /// </summary>
    Task<IReadOnlyList<BackupMxContinuityOutboxItem>> ListContinuityOutboxAsync(
        Guid domainId, string? statusFilter = null, int limit = 100, CancellationToken ct = default);

    Task<BackupMxContinuityOutboxSummary> GetContinuityOutboxSummaryAsync(
        Guid domainId, CancellationToken ct = default);
}
