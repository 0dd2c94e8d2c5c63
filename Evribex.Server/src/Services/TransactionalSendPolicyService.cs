/*
 * Declares two immutable records that report transactional send-policy state: a per-provider usage
 * row, and a whole-policy snapshot that embeds those rows beside warming, category and quota
 * settings.
 */
using System;
using System.Collections.Generic;

namespace Evribex.Server.Services
{
    /// <summary>
    /// Each row pairs used counts with effective and target limits for an hourly and a daily
    /// window, plus a per-category usage breakdown.
    /// </summary>
    public sealed record TransactionalProviderLiveStatusDto(
        string BucketKey,
        string ProviderId,
        string DisplayName,
        string[] Domains,
        bool Enabled,
        int HourlyUsed,
        int HourlyEffectiveLimit,
        int HourlyTargetLimit,
        int DailyUsed,
        int DailyEffectiveLimit,
        int DailyTargetLimit,
        IReadOnlyList<TransactionalProviderCategoryUsageDto> ByCategory);

    /// <summary>
    /// Record equality compares the array, list and dictionary members by reference, not by their
    /// contents.
    /// </summary>
    public sealed record TransactionalSendPolicySnapshotDto(
        bool Enabled,
        bool WarmingEnabled,
        DateTimeOffset? WarmingStartedAtUtc,
        int CurrentWarmingDay,
        int CurrentWarmingPercent,
        int NextDayWarmingPercent,
        int[] WarmingDailyRampPercents,
        int MaxDeferHours,
        string DefaultCategory,
        IReadOnlyList<TransactionalCategoryPolicyDto> Categories,
        IReadOnlyList<TransactionalProviderQuotaDto> Providers,
        IReadOnlyList<TransactionalProviderLiveStatusDto> LiveStatus,
        IReadOnlyDictionary<string, string> ApiKeyDefaultCategories);
}
