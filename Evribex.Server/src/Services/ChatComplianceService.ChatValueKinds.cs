/*
 * Turns free-form importance and channel notification-mode text into fixed lowercase values. Input
 * is trimmed and lowercased first, and null, empty or unknown input falls back to "normal" or
 * "all". Also defines a mutable per-principal presence record with status, message, expiry and
 * last-seen times.
 */
using System;

namespace Evribex.Server.Services;

public static class ChatMessageImportance
{
    public const string Normal = "normal";
    public const string Important = "important";
    public const string Urgent = "urgent";

    /// <summary>
    /// Example: " URGENT " becomes "urgent", while "critical" or null becomes "normal".
    /// </summary>
    public static string Normalize(string? raw) => (raw ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        Important => Important,
        Urgent => Urgent,
        _ => Normal
    };
}

public static class ChatChannelNotificationModes
{
    public const string All = "all";
    public const string Mentions = "mentions";
    public const string Muted = "muted";

    public static string Normalize(string? raw) => (raw ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        Mentions => Mentions,
        Muted => Muted,
        _ => All
    };
}

public sealed class ChatUserPresenceState
{
    public Guid PrincipalId { get; set; }
    public string ManualStatus { get; set; }
    public string StatusMessage { get; set; } = string.Empty;
    public DateTimeOffset? StatusExpiresAtUtc { get; set; }
    public DateTimeOffset? LastSeenAtUtc { get; set; }
    /// <summary>
    /// Defaults to the instance's creation time unless a caller sets it.
    /// </summary>
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}
