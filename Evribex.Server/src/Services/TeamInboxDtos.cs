/*
 * Shapes team-inbox API data as immutable response records (thread detail with presence, members,
 * config and the caller's write/admin flags; presence attach results; a mailbox's thread list)
 * plus one mutable update request. Every field of that request is nullable, so a request can carry
 * any subset of changes.
 */
using System.ComponentModel.DataAnnotations;
using System.Net.Mail;
using MimeKit;

namespace Evribex.Server.Services;

/// <summary>Response from GET thread detail.</summary>
public sealed record TeamInboxThreadDetailDto(
    TeamInboxThreadView Thread,
    IReadOnlyList<TeamInboxPresenceEntry> ActivePresence,
    IReadOnlyList<TeamInboxMemberDto> Members,
    TeamInboxEffectiveMailboxConfig Config,
    bool CanWrite,
    bool IsAdmin);

/// <summary>Presence attach response.</summary>
public sealed record TeamInboxPresenceResultDto(
    string Mode,
    int TtlSeconds,
    bool CollisionBannerEnabled,
    IReadOnlyList<TeamInboxPresenceEntry> ActiveUsers);

/// <summary>Paged team-inbox thread list response.</summary>
public sealed record TeamInboxThreadListDto(
    Guid MailboxId,
    TeamInboxEffectiveMailboxConfig? Config,
    TeamInboxMailboxStats? Stats,
    IReadOnlyList<TeamInboxMemberDto> Members,
    IReadOnlyList<TeamInboxThreadView> Threads);

public sealed class TeamInboxThreadUpdateRequest
{
    public Guid? MailboxId { get; set; }
    public string? Subject { get; set; }
    public string? FromAddress { get; set; }
    /// <summary>
    /// The assignee can be given by principal id or by email. ClearAssignee is a separate flag
    /// because a null id reads the same as an omitted one.
    /// </summary>
    public Guid? AssigneePrincipalId { get; set; }
    public string? AssigneeEmail { get; set; }
    public bool? ClearAssignee { get; set; }
    public string? Status { get; set; }
    public string? Priority { get; set; }
    /// <summary>
    /// The SLA can be set as an absolute UTC deadline or as minutes from now, and ClearSla again
    /// stands in for null.
    /// </summary>
    public DateTimeOffset? SlaDeadlineUtc { get; set; }
    public int? SlaMinutesFromNow { get; set; }
    public bool? ClearSla { get; set; }
    /// <summary>
    /// A null Tags list differs from an empty list, which names no tags.
    /// </summary>
    public List<string>? Tags { get; set; }
    public bool? MarkFirstResponse { get; set; }
    public bool? AutoAssignIfUnassigned { get; set; }
}
