/*
 * Declares four immutable positional records for reputation counts and rates, ISP cooldowns,
 * webhook delivery attempts and suppression entries, all comparing by value.
 */
using System;

namespace Evribex.Server.Services
{
    /// <summary>
    /// The rate fields are stored beside the counts rather than computed, so nothing here keeps
    /// them consistent with SampleSize.
    /// </summary>
    public sealed record ReputationRollingStatsDto(
        long Delivered,
        long HardBounced,
        long SoftBounced,
        long Complained,
        long Unsubscribed,
        long SuppressedPreSend,
        long SampleSize,
        double HardBounceRatePercent,
        double ComplaintRatePercent);

    /// <summary>
    /// RemainingSeconds is a stored value, not derived from UntilUtc, so it does not change after
    /// construction.
    /// </summary>
    public sealed record ActiveIspCooldownDto(
        string Domain,
        DateTimeOffset TriggeredAtUtc,
        DateTimeOffset UntilUtc,
        int RemainingSeconds,
        int SmtpCode,
        string Reason);

    /// <summary>
    /// HttpStatusCode is nullable, so an attempt can be recorded without a status.
    /// </summary>
    public sealed record WebhookDeliveryAttemptDto(
        DateTimeOffset TimestampUtc,
        string EventType,
        string Recipient,
        string TargetUrl,
        bool Succeeded,
        int? HttpStatusCode,
        int DurationMs,
        string Error);

    /// <summary>
    /// ExpiresAtUtc may be null, unlike CreatedAtUtc.
    /// </summary>
    public sealed record SuppressionEntryDto(
        string Email,
        string Reason,
        string Diagnostic,
        string SenderDomain,
        DateTimeOffset CreatedAtUtc,
        DateTimeOffset? ExpiresAtUtc,
        int HitCount);
}
