namespace Evribex.Sieve.Models;

/// <summary>
/// Service-level vacation/out-of-office auto-reply policy (SIEVE_SPEC §8.8.1).
/// </summary>
/// <param name="Subject">Reply subject.</param>
/// <param name="Body">Plain-text out-of-office body.</param>
/// <param name="StartsAtUtc">Do not reply before this instant. Null → no start bound.</param>
/// <param name="ExpiresAtUtc">Do not reply after this instant. Null → no expiry.</param>
/// <param name="DaysBetweenReplies">Skip sending if this exact sender already received a reply within the last N days.</param>
public sealed record VacationSchedule(
    bool Enabled,
    string Subject,
    string Body,
    DateTimeOffset? StartsAtUtc = null,
    DateTimeOffset? ExpiresAtUtc = null,
    int DaysBetweenReplies = 1);
