/*
 * Immutable records that carry team inbox data for administration: each mailbox's settings and
 * thread counts, principals offered as candidates, and overall KPI totals.
 */
namespace Evribex.Server.Services;

/// <summary>
/// OverrideConfig is nullable but EffectiveConfig is not, so an item can have no override yet still
/// carry an effective configuration.
/// </summary>
public sealed record TeamInboxAdminMailboxItemDto(
    Guid PrincipalId,
    string Email,
    string DisplayName,
    string PrincipalType,
    int MemberCount,
    bool HasShareGrants,
    bool Enabled,
    TeamInboxMailboxConfig? OverrideConfig,
    TeamInboxEffectiveMailboxConfig EffectiveConfig,
    int OpenThreads,
    int UnassignedThreads,
    int SlaBreachedThreads,
    int DoneThreads,
    double? AvgResolutionMinutes);

public sealed record TeamInboxCandidatePrincipalDto(
    Guid PrincipalId,
    string Email,
    string DisplayName,
    string PrincipalType);

/// <summary>
/// The averages are nullable, so a missing value stays distinct from zero.
/// </summary>
public sealed record TeamInboxAdminKpisDto(
    int ActiveTeamMailboxes,
    int TotalSharedMailboxes,
    int OpenThreads,
    int StatusOpen,
    int StatusInProgress,
    int StatusWaiting,
    int StatusDone,
    int UnassignedThreads,
    int SlaBreachedThreads,
    double? AvgResolutionMinutes,
    double? AvgFirstResponseMinutes,
    int TotalInternalNotes,
    int ActiveViewersCount);
