using Evribex.Core;
using Evribex.Security;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>
/// Channel and reaction shapes returned from the chat service. Each one
/// carries a couple of computed context-aware fields
/// (<see cref="ChatChannelSummaryDto.IsMember"/>,
/// <see cref="ChatReactionSummaryDto.ReactedByMe"/>) so a client can
/// render correctly without making a second round trip per item.
/// </summary>
public sealed record ChatChannelSummaryDto(
    Guid Id,
    Guid TenantId,
    string Kind,
    string? Name,
    string DisplayTitle,
    string? Description,
    bool IsArchived,
    bool IsMember,
    string MyRole,
    int MemberCount,
    int UnreadCount,
    string? LastMessagePreview,
    DateTimeOffset? LastMessageAtUtc,
    ChatLinkedEmailContext? LinkedEmail,
    ChatMeetingCallInfo? ActiveCall,
    IReadOnlyList<ChatChannelMember> Members,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    bool CanManage = false,
    IReadOnlyList<ChatReadReceiptDto>? ReadCursors = null,
    string NotificationMode = "all");
/// <summary>
/// One entry per reaction key. Count and PrincipalIds describe the same reactors, and ReactedByMe
/// is computed for the requesting principal, so a cached summary cannot be reused unchanged for
/// another user even when the counts match.
/// </summary>
public sealed record ChatReactionSummaryDto(
    string Key,
    int Count,
    bool ReactedByMe,
    IReadOnlyList<Guid> PrincipalIds);
