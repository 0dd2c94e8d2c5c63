/*
 * Two immutable positional records carry data: settings for one mailbox principal, with a flag
 * marking an override, and a per-thread view combining assignee, status, SLA timing, tags and
 * notes.
 */
using Microsoft.Extensions.Options;
using Evribex.Protocols;
using Evribex.Security;

namespace Evribex.Server.Services;

/// <summary>
/// Instances compare by value across all eight fields.
/// </summary>
public sealed record TeamInboxEffectiveMailboxConfig(
    Guid PrincipalId,
    bool Enabled,
    int SlaResponseMinutes,
    bool AutoAssignOnReply,
    bool CollisionLockBannerEnabled,
    bool AllowInternalNotes,
    int PresenceTtlSeconds,
    bool HasOverride);

/// <summary>
/// Record equality compares Tags and InternalNotes by list reference, not contents, so two views
/// holding equal but separate lists are unequal.
/// </summary>
public sealed record TeamInboxThreadView(
    Guid MailboxPrincipalId,
    string ThreadKey,
    bool Tracked,
    string? Subject,
    string? FromAddress,
    Guid? AssigneePrincipalId,
    string? AssigneeEmail,
    string? AssigneeName,
    string Status,
    string Priority,
    DateTimeOffset? SlaDeadlineUtc,
    bool SlaBreached,
    long? SlaRemainingSeconds,
    DateTimeOffset? FirstResponseUtc,
    DateTimeOffset? ResolvedUtc,
    IReadOnlyList<string> Tags,
    IReadOnlyList<TeamInboxInternalNote> InternalNotes,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc,
    string? LastUpdatedByEmail);
