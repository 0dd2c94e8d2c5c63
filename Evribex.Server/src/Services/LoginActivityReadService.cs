/*
 * Immutable records for login activity results: single entries with first and last seen times and
 * a count, and a summary holding counters plus lists of those entries.
 */
namespace Evribex.Server.Services;

public sealed record LoginActivityItemDto(
    DateTimeOffset FirstSeenUtc,
    DateTimeOffset LastSeenUtc,
    int Count,
    Guid? PrincipalId,
    string? Account,
    string? Protocol,
    string? Method,
    bool Success,
    string? RemoteIp,
    string? ClientInfo,
    string? FailureReason);

/// <summary>
/// Recent and Devices reuse the LoginActivityItemDto shape, while TopFailedIps pairs an address
/// string with a count.
/// </summary>
public sealed record LoginActivitySummaryDto(
    int SuccessLogins30d,
    int FailedLogins24h,
    int FailedLogins30d,
    int DistinctIps30d,
    IReadOnlyList<LoginActivityItemDto> Recent,
    IReadOnlyList<LoginActivityItemDto> Devices,
    IReadOnlyList<(string Ip, int Count)> TopFailedIps);
