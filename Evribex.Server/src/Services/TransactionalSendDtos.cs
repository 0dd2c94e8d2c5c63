
namespace Evribex.Server.Services;

/// <summary>
/// Every member defaults to null, so a request may carry only the settings it names.
/// </summary>
public sealed record UpdateTransactionalSendPolicyDto(
    bool? Enabled = null,
    bool? WarmingEnabled = null,
    DateTimeOffset? WarmingStartedAtUtc = null,
    int? StartAtWarmingDay = null,
    int[]? WarmingDailyRampPercents = null,
    int? MaxDeferHours = null,
    string? DefaultCategory = null,
    IReadOnlyList<TransactionalCategoryPolicyDto>? Categories = null,
    IReadOnlyList<TransactionalProviderQuotaDto>? Providers = null);

/// <summary>
/// A request that omits Preset gets "warming_28d".
/// </summary>
public sealed record ApplyTransactionalPresetRequestDto(string Preset = "warming_28d");

/// <summary>
/// ClearRollingWindows resets the send counters (all, or those of ProviderOrBucketKey);
/// ClearApprovalAudits clears the transactional approval records. At least one must be set.
/// </summary>
public sealed record ResetTransactionalCountersRequestDto(string? ProviderOrBucketKey = null, bool ClearRollingWindows = false, bool ClearApprovalAudits = false);

/// <summary>
/// One row per provider, bucket and category, pairing queued counts with hourly and daily usage.
/// </summary>
public sealed record TransactionalProviderAllocationDto(
    string ProviderId,
    string ProviderName,
    string BucketKey,
    string Category,
    int ImmediateCount,
    int DeferredCount,
    DateTimeOffset? EarliestDeferredUntilUtc,
    int HourlyUsed,
    int HourlyEffectiveLimit,
    int DailyUsed,
    int DailyEffectiveLimit);
