/*
 * Immutable records with value equality that carry team chat search hits, directory members,
 * meeting-start results and admin counts.
 */
using Evribex.Core.Abstractions;

namespace Evribex.Server.Services;

public sealed record ChatSearchHitDto(
    Guid MessageId,
    Guid ChannelId,
    string ChannelName,
    string ChannelKind,
    Guid AuthorPrincipalId,
    string AuthorName,
    string AuthorEmail,
    string Snippet,
    DateTimeOffset CreatedAtUtc);

/// <summary>
/// Presence defaults to null, so a member can be built without any presence view.
/// </summary>
public sealed record ChatDirectoryMemberDto(
    Guid PrincipalId,
    string Email,
    string DisplayName,
    string PrincipalType,
    ChatPresenceViewDto? Presence = null);

public sealed record ChatStartMeetingResultDto(
    ChatChannelSummaryDto Channel,
    ChatMessageViewDto Message,
    MeetingRoomResult Room);

/// <summary>
/// The report, revision and legal-hold members default to zero and false, so a caller may pass only
/// the first five counts.
/// </summary>
public sealed record TeamChatAdminStatsDto(
    int PublicChannels,
    int PrivateChannels,
    int DirectMessages,
    int TotalMessages,
    int ActiveMembers,
    int OpenReports = 0,
    int TotalReports = 0,
    int PreservedRevisions = 0,
    bool LegalHoldActive = false);
