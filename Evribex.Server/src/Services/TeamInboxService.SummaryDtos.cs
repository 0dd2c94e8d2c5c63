/*
 * Immutable positional records carry team inbox data: presence entries, members and per-mailbox
 * summaries, where a summary bundles effective config, status counts and its member list.
 */
using System;
using System.Collections.Generic;

namespace Evribex.Server.Services;

public sealed record TeamInboxPresenceEntry(Guid PrincipalId, string Email, string DisplayName, string Mode, DateTimeOffset UpdatedUtc);

public sealed record TeamInboxMemberDto(Guid PrincipalId, string Email, string DisplayName, bool IsOwner, bool CanWrite);

/// <summary>
/// The counts are independent ints, and nothing here makes the status counts add up to Total.
/// </summary>
public sealed record TeamInboxMailboxStats(
    int Total, int Open, int InProgress, int Waiting, int Done,
    int Unassigned, int SlaBreached, int AssignedToMe);

/// <summary>
/// Record equality compares Members by reference, so two summaries holding equal but separate lists
/// are not equal.
/// </summary>
public sealed record TeamInboxMailboxSummaryDto(
    Guid MailboxId,
    string Email,
    string DisplayName,
    bool IsOwner,
    bool CanWrite,
    TeamInboxEffectiveMailboxConfig Config,
    TeamInboxMailboxStats Counts,
    IReadOnlyList<TeamInboxMemberDto> Members);
