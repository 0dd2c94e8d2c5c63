/*
 * Holds one immutable picture of update state: versions, portal reachability, deployment details,
 * release notes, the platform asset, update progress, auto-update settings and signature result.
 */
using Evribex.Protocols;
using Evribex.Security;

namespace Evribex.Server.Services;

/// <summary>
/// Trailing parameters have defaults, so callers may omit them: auto-update off, mode
/// MaintenanceWindow, hour 3, signature Unsigned. Record equality compares the list fields by
/// reference, not by their contents.
/// </summary>
public sealed record SystemUpdateStatusSnapshot(
    string CurrentVersion,
    string LatestVersion,
    bool UpdateAvailable,
    bool PortalReachable,
    DateTimeOffset? CheckedAtUtc,
    DateTimeOffset? PublishedAtUtc,
    string RuntimeRid,
    string DeploymentKind,
    string DeploymentLabelDe,
    bool CanSelfUpdateInPlace,
    string ManualUpdateCommand,
    string ChangelogUrl,
    string SummaryDe,
    IReadOnlyList<string> HighlightsDe,
    ReleaseAssetDto? PlatformAsset,
    string Phase,
    int ProgressPercent,
    string StatusMessage,
    string? TargetVersion,
    string? LastError,
    bool AutoUpdateEnabled = false,
    string AutoUpdateScheduleMode = "MaintenanceWindow",
    int AutoUpdateMaintenanceHour = 3,
    DateTimeOffset? LastAutoUpdateAttemptUtc = null,
    string? SummaryEn = null,
    IReadOnlyList<string>? HighlightsEn = null,
    string SignatureStatus = "Unsigned",
    string? SignatureKeyId = null,
    string? SignatureError = null);
