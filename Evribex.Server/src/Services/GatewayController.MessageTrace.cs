/*
 * Declares data records for message-trace queries and mail-traffic statistics: a filter defaulting
 * to 168 hours and 200 items, a summary pairing status counts with recorded trace events, and
 * traffic totals over 24-hour, 7-day and 30-day windows plus a daily series.
 */
using Evribex.Core.Events;
using System.Security.Claims;

namespace Evribex.Server.Services;

/// <summary>Filters for a message-trace summary query.</summary>
/// <param name="TenantId">Filter to one tenant.</param>
public sealed record MessageTraceQueryDto(
    Guid? TenantId = null,
    string? Direction = null,
    string? Status = null,
    string? Query = null,
    int Hours = 168,
    int Limit = 200);

/// <summary>
/// Holds per-status counts next to TotalMatched, and Items carries the recorded trace events.
/// </summary>
public sealed record MessageTraceSummaryResponseDto(
    int TotalMatched,
    int DeliveredCount,
    int QuarantinedCount,
    int DeferredCount,
    int BouncedCount,
    int RejectedCount,
    IReadOnlyList<MessageTraceRecordedEvent> Items);

/// <summary>Mail-traffic counts for one day.</summary>
public sealed record MailTrafficDayDto(string Day, int Sent, int Received, int Spam);

/// <summary>
/// Byte totals use long, AvgSpamScore may be null, and SenderServices defaults to null when
/// omitted.
/// </summary>
public sealed record MailTrafficStatsDto(
    int Sent24h,
    int Sent7d,
    int Sent30d,
    int Received24h,
    int Received7d,
    int Received30d,
    int Spam30d,
    int Bounced30d,
    long SentBytes30d,
    long ReceivedBytes30d,
    double? AvgSpamScore,
    IReadOnlyList<MailTrafficDayDto> Daily,
    IReadOnlyList<KeyValuePair<string, int>>? SenderServices = null);
