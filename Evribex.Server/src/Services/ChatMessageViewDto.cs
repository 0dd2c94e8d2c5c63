namespace Evribex.Server.Services;

/// <summary>
/// Wire shape for a chat message.
/// Carries mentions, attachments, meeting call info, and reactions.
/// </summary>
public sealed record ChatMessageViewDto(
    Guid Id,
    Guid ChannelId,
    Guid AuthorPrincipalId,
    string? AuthorEmail,
    string AuthorName,
    string Body,
    IReadOnlyList<ChatMentionEntry> Mentions,
    IReadOnlyList<ChatMessageAttachment> Attachments,
    IReadOnlyList<ChatReactionSummaryDto> Reactions,
    ChatMeetingCallInfo? Meeting,
    bool IsPinned,
    DateTimeOffset? PinnedAtUtc,
    bool IsDeleted,
    DateTimeOffset? DeletedAtUtc,
    DateTimeOffset? EditedAtUtc,
    DateTimeOffset CreatedAtUtc,
    ChatQuotedMessageRef? ReplyTo = null,
    string Importance = "normal",
    Guid? ThreadRootMessageId = null,
    int ThreadReplyCount = 0,
    DateTimeOffset? ThreadLastReplyAtUtc = null,
    IReadOnlyList<string>? ThreadParticipantNames = null,
    ChatPollViewDto? Poll = null,
    bool IsWebhookMessage = false,
    string? WebhookName = null);
