/*
 * Immutable records carry the outcome of a transactional quota reservation: counts of immediate
 * and deferred recipients, the queue batches to enqueue, per-provider allocations, and an optional
 * rejection describing the quota window that was hit.
 */
using Evribex.Core.Domain;

namespace Evribex.Server.Services;

/// <summary>
/// Recipients in one batch share a single priority, queue status and next attempt time.
/// </summary>
public sealed record TransactionalEnqueueBatch(
    IReadOnlyList<string> Recipients,
    int Priority,
    QueueItemStatus Status,
    DateTimeOffset NextAttemptAtUtc,
    string QueueNote);

public sealed record TransactionalQuotaRejection(
    string Category,
    string ProviderId,
    string ProviderName,
    string RecipientDomain,
    string Window,
    int Used,
    int EffectiveLimit,
    int TargetLimit,
    bool WarmingEnabled,
    int WarmingDay,
    int WarmingPercent,
    int RetryAfterSeconds,
    string Message);

/// <summary>
/// Rejection defaults to null, so a result can be built without passing a rejection.
/// </summary>
public sealed record TransactionalQuotaReservationResult(
    bool Allowed,
    string EffectiveCategory,
    int Priority,
    int ImmediateCount,
    int DeferredCount,
    DateTimeOffset? EarliestDeferredUntilUtc,
    IReadOnlyList<TransactionalEnqueueBatch> Batches,
    IReadOnlyList<TransactionalProviderAllocationDto> Allocations,
    TransactionalQuotaRejection? Rejection = null);
