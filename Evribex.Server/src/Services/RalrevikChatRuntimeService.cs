/*
 * Declares the data shapes passed around by the chat runtime: immutable records for scheduled
 * messages, read receipts, threads and activity feed entries, a mutable state class for an
 * incoming webhook, and a request for creating one. None of these types holds logic; they only
 * carry values between callers.
 */
namespace Evribex.Server.Services;

public sealed record ChatScheduledMessageViewDto(
    Guid Id,
    Guid ChannelId,
    string ChannelName,
    string Body,
    int AttachmentCount,
    string Importance,
    Guid? ThreadRootMessageId,
    DateTimeOffset ScheduledSendAtUtc,
    DateTimeOffset CreatedAtUtc);

public sealed record ChatReadReceiptDto(
    Guid PrincipalId,
    string DisplayName,
    string? Email,
    Guid? LastReadMessageId,
    DateTimeOffset LastReadAtUtc);

public sealed record ChatThreadViewDto(
    ChatMessageViewDto RootMessage,
    IReadOnlyList<ChatMessageViewDto> Replies);

public sealed record ChatActivityItemDto(
    string Id,
    string Kind,
    Guid ChannelId,
    string ChannelName,
    string ChannelKind,
    Guid MessageId,
    Guid ActorPrincipalId,
    string ActorName,
    string Preview,
    string? ReactionKey,
    string Importance,
    DateTimeOffset CreatedAtUtc,
    bool IsUnread);

public sealed class ChatIncomingWebhookState
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; } = Guid.Empty;
    public Guid ChannelId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string TokenPrefix { get; set; } = string.Empty;
    public string TokenSha256Hex { get; set; } = string.Empty;
    public Guid CreatedByPrincipalId { get; set; } = Guid.Empty;
    public string CreatedByName { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the clock at construction, so an instance whose value is never assigned carries
    /// the moment it was created in memory rather than any later time.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? LastUsedAtUtc { get; set; }
    public long MessageCount { get; set; }
    public bool IsRevoked { get; set; }
}

public sealed class CreateChatWebhookRequest
{
    /// <summary>
    /// Nullable, so a request may leave the name out; choosing a default is left to whoever reads
    /// it.
    /// </summary>
    public string? Name { get; set; }
}
