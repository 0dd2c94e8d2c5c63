/*
 * Immutable records describing transactional category policies, per-provider hourly and daily
 * quotas with optional per-category overrides, and per-category usage against those limits.
 */
using System.Collections.Generic;

namespace Evribex.Server.Services;

public sealed record CategoryLimitPairDto(int? HourlyLimit = null, int? DailyLimit = null);

/// <summary>
/// A policy built from only a slug and display name gets priority 0, warming floors of 1, a 50
/// percent quota share and the "DeferQueue" overflow action.
/// </summary>
public sealed record TransactionalCategoryPolicyDto(
    string Slug,
    string DisplayName,
    int Priority = 0,
    bool BypassWarming = false,
    int MinWarmingHourlyFloor = 1,
    int MinWarmingDailyFloor = 1,
    int ShareOfProviderQuotaPercent = 50,
    string OverflowAction = "DeferQueue");

public sealed record TransactionalProviderQuotaDto(
    string Id,
    string DisplayName,
    string[] Domains,
    int HourlyLimit,
    int DailyLimit,
    Dictionary<string, CategoryLimitPairDto>? CategoryOverrides = null,
    bool Enabled = true);

public sealed record TransactionalProviderCategoryUsageDto(
    string Category,
    int HourlyUsed,
    int HourlyEffectiveLimit,
    int HourlyTargetLimit,
    int DailyUsed,
    int DailyEffectiveLimit,
    int DailyTargetLimit);
