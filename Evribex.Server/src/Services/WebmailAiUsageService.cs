/*
 * Immutable record shapes for daily webmail AI usage: a per-user row and an aggregate snapshot
 * that nests those rows.
 */
namespace Evribex.Server.Services;

public sealed record WebmailAiUserUsageDto(string Email, int RequestsToday, int DailyQuota);

/// <summary>
/// Request counts split by kind and by local or cloud source sit beside provider settings and the
/// top per-user rows.
/// </summary>
public sealed record WebmailAiStatsDto(
    string DayUtc,
    int RequestsToday,
    int SummarizeCount,
    int DraftCount,
    int SearchCount,
    int LocalRequestsToday,
    int CloudRequestsToday,
    int ErrorsToday,
    double AvgLatencyMs,
    int ActiveUsersToday,
    string ProviderMode,
    string ProviderLabel,
    bool IsLocal,
    bool LocalOnlyStrict,
    IReadOnlyList<WebmailAiUserUsageDto> TopUsersToday);
