/*
 * Defines the team inbox vocabulary and settings. The three static classes map free-form status,
 * priority and presence strings onto canonical lowercase constants through TryNormalize.
 * TeamInboxPolicyDto carries org-wide defaults and clamps them into range through Normalized,
 * while TeamInboxMailboxConfig holds per-mailbox settings whose optional fields are nullable.
 */
namespace Evribex.Server.Services;

/// <summary>
/// Only Url and Domain are required; the title, description, site name and image may be absent.
/// </summary>
public sealed record ChatLinkPreviewDto(
    string Url,
    string Domain,
    string? Title,
    string? Description,
    string? SiteName,
    string? ImageUrl);

public static class TeamInboxStatuses
{
    public const string Open = "open";
    public const string InProgress = "in_progress";
    public const string Waiting = "waiting";
    public const string Done = "done";

    /// <summary>
    /// Null is treated as empty, and input is trimmed and lower-cased before matching.
    /// "in-progress" and "inprogress" collapse onto InProgress, and "closed" and "resolved"
    /// collapse onto Done. Unknown or blank input returns false with normalized set to empty.
    /// </summary>
    public static bool TryNormalize(string? raw, out string normalized)
    {
        switch ((raw ?? string.Empty).Trim().ToLowerInvariant())
        {
            case Open: normalized = Open; return true;
            case InProgress:
            case "in-progress":
            case "inprogress": normalized = InProgress; return true;
            case Waiting: normalized = Waiting; return true;
            case Done:
            case "closed":
            case "resolved": normalized = Done; return true;
            default: normalized = string.Empty; return false;
        }
    }
}

public static class TeamInboxPriorities
{
    public const string Low = "low";
    public const string Normal = "normal";
    public const string High = "high";
    public const string Urgent = "urgent";

    /// <summary>
    /// Matches the same way as statuses, with "medium" accepted as Normal. Null or blank input
    /// fails.
    /// </summary>
    public static bool TryNormalize(string? raw, out string normalized)
    {
        switch ((raw ?? string.Empty).Trim().ToLowerInvariant())
        {
            case Low: normalized = Low; return true;
            case Normal:
            case "medium": normalized = Normal; return true;
            case High: normalized = High; return true;
            case Urgent: normalized = Urgent; return true;
            default: normalized = string.Empty; return false;
        }
    }
}

public static class TeamInboxPresenceModes
{
    public const string Viewing = "viewing";
    public const string Replying = "replying";
    public const string Idle = "idle";

    /// <summary>
    /// Unlike statuses and priorities, null or whitespace-only input succeeds as Idle, because it
    /// trims to the "" case.
    /// </summary>
    public static bool TryNormalize(string? raw, out string normalized)
    {
        switch ((raw ?? string.Empty).Trim().ToLowerInvariant())
        {
            case Viewing: normalized = Viewing; return true;
            case Replying: normalized = Replying; return true;
            case Idle:
            case "": normalized = Idle; return true;
            default: normalized = string.Empty; return false;
        }
    }
}

public sealed class TeamInboxPolicyDto
{
    public bool Enabled { get; set; } = true;
    public bool EnableForAllSharedMailboxesByDefault { get; set; } = true;
    public int DefaultSlaResponseMinutes { get; set; } = 240;
    public bool DefaultAutoAssignOnReply { get; set; } = true;
    public bool DefaultCollisionLockBannerEnabled { get; set; } = true;
    public bool DefaultAllowInternalNotes { get; set; } = true;
    public int PresenceTtlSeconds { get; set; } = 45;

    /// <summary>
    /// Returns a new copy and leaves this instance unchanged. Non-positive values fall back to the
    /// defaults before clamping. For example, SLA 0 becomes 240, SLA 50000 becomes 43200, TTL 10
    /// becomes 15, and TTL -3 becomes 45.
    /// </summary>
    public TeamInboxPolicyDto Normalized()
        => new()
        {
            Enabled = Enabled,
            EnableForAllSharedMailboxesByDefault = EnableForAllSharedMailboxesByDefault,
            DefaultSlaResponseMinutes = Math.Clamp(DefaultSlaResponseMinutes <= 0 ? 240 : DefaultSlaResponseMinutes, 5, 43200),
            DefaultAutoAssignOnReply = DefaultAutoAssignOnReply,
            DefaultCollisionLockBannerEnabled = DefaultCollisionLockBannerEnabled,
            DefaultAllowInternalNotes = DefaultAllowInternalNotes,
            PresenceTtlSeconds = Math.Clamp(PresenceTtlSeconds <= 0 ? 45 : PresenceTtlSeconds, 15, 300)
        };
}

public sealed class TeamInboxMailboxConfig
{
    public Guid PrincipalId { get; set; }
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Unlike the policy's non-nullable defaults, null here means the mailbox carries no value of
    /// its own.
    /// </summary>
    public int? SlaResponseMinutes { get; set; }
    public bool? AutoAssignOnReply { get; set; }
    public bool? CollisionLockBannerEnabled { get; set; }
    public bool? AllowInternalNotes { get; set; }
    /// <summary>
    /// Defaults to the UTC time at construction unless assigned.
    /// </summary>
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// Mirrors the config's editable fields, leaving out PrincipalId and UpdatedAtUtc. Omitted optional
/// arguments stay null.
/// </summary>
public sealed record TeamInboxMailboxConfigUpdateDto(
    bool Enabled,
    int? SlaResponseMinutes = null,
    bool? AutoAssignOnReply = null,
    bool? CollisionLockBannerEnabled = null,
    bool? AllowInternalNotes = null);
