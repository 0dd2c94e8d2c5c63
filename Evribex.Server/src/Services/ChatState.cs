namespace Evribex.Server.Services;

// =====================================================================
//  Chat state
// =====================================================================

public sealed class ChatMessageState
{
    /// <summary>
    /// Defaults to a version 7 GUID, whose leading bits carry a timestamp, so ids minted in
    /// sequence sort roughly by creation time.
    /// </summary>
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public Guid ChannelId { get; set; }
    public Guid TenantId { get; set; }
    // Sender identity.
    public Guid AuthorPrincipalId { get; set; }
    public string AuthorEmail { get; set; } = string.Empty;
    public string AuthorName { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    // The body as originally submitted, kept when it differs from Body; usually null.
    public string OriginalBody { get; set; }
    public string OriginalSha256Hex { get; set; }
    /// <summary>
    /// Starts empty rather than null, so a new message can have revisions appended without a null
    /// check.
    /// </summary>
    public List<ChatMessageRevision> Revisions { get; set; } = new();
    // Parsed mentions of the message.
    public List<ChatMentionEntry> Mentions { get; set; } = new();
    // Attachment references of the message.
    public List<ChatMessageAttachment> Attachments { get; set; } = new();
    // Meeting card carried as message metadata. Serialized as a nested object.
    public ChatMeetingCallInfo Meeting { get; set; }
    // Reactions: emoji short-name → list of principal ids that toggled it.
    public Dictionary<string, List<Guid>> Reactions { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    // Reply / quote. When the message is a direct reply to another, ReplyTo carries a compact
    // SNAPSHOT of the referenced message — never a live pointer — so the quote stays
    // self-contained. Null = not a reply.
    public ChatQuotedMessageRef ReplyTo { get; set; }
    // Threaded conversation: the id of the thread's root top-level message when this message
    // is a reply inside a thread. Null = a top-level channel-timeline message.
    public Guid? ThreadRootMessageId { get; set; }
    // Polls. When non-null the message IS a poll: Body carries the question line(s) and the
    // poll carries the options and votes.
    public ChatPollState Poll { get; set; }
    // Webhook / service-principal messages. When IsWebhookMessage is true the message was
    // posted by an integration rather than a human, shown under the WebhookName identity.
    public bool IsWebhookMessage { get; set; }
    public string WebhookName { get; set; }
    /// <summary>
    /// Stored as a free string defaulting to "normal"; nothing in this type restricts it to the
    /// three listed values.
    /// </summary>
    public string Importance { get; set; } = "normal"; // normal | high | urgent
    // Pinned messages.
    public bool IsPinned { get; set; }
    // Audit trail for the pin. Null on an unpinned message.
    public DateTimeOffset? PinnedAtUtc { get; set; }
    public Guid? PinnedByPrincipalId { get; set; }
    // Soft-delete: the message is flagged as deleted rather than removed.
    public bool IsDeleted { get; set; }
    public DateTimeOffset? DeletedAtUtc { get; set; }
    public Guid? DeletedByPrincipalId { get; set; }
    // Time of the latest edit, so "(edited)" can be shown without scanning the revisions list.
    public DateTimeOffset? EditedAtUtc { get; set; }
    /// <summary>
    /// Set at construction time, so a message built without an explicit value carries the moment it
    /// was instantiated, not the moment it was persisted.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

// Lightweight reply-quote snapshot captured from the referenced message: the author's
// identity plus a bounded body preview — never the full referenced body.
public sealed class ChatQuotedMessageRef
{
    public Guid MessageId { get; set; }
    public Guid AuthorPrincipalId { get; set; }
    public string AuthorName { get; set; } = string.Empty;
    public string AuthorEmail { get; set; } = string.Empty;
    public string BodyPreview { get; set; } = string.Empty;
    public int AttachmentCount { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
}

// Per-viewer read cursor. LastReadMessageId is the message the viewer has read up to
// (null = never opened the channel); UnreadFromMessageId marks the first unread message.
public sealed class ChatReadCursorState
{
    public Guid ChannelId { get; set; }
    public Guid PrincipalId { get; set; }
    public Guid? LastReadMessageId { get; set; }
    public Guid? UnreadFromMessageId { get; set; }
    /// <summary>
    /// Defaults to the construction time, like CreatedAtUtc on messages.
    /// </summary>
    public DateTimeOffset LastReadAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// Incoming request body for creating a channel; every member may be null when the client omits it.
/// </summary>
public sealed class CreateChannelRequest
{
    public string Name { get; set; }
    public string Description { get; set; }
    public bool IsPrivate { get; set; }
    public List<Guid> MemberPrincipalIds { get; set; }
    // Optional mail context when the channel is created from an email conversation.
    public ChatLinkedEmailContext LinkedEmail { get; set; }
}

public sealed class UpdateChannelRequest
{
    public string Name { get; set; }
    public string Description { get; set; }
    /// <summary>
    /// Nullable so an update can leave the archive flag untouched when the client omits it.
    /// </summary>
    public bool? IsArchived { get; set; }
}

public sealed class CreateDirectMessageRequest
{
    // Single-target DM: one of these two identifiers selects the partner.
    public Guid? TargetPrincipalId { get; set; }
    public string TargetEmail { get; set; }
    // Multi-target DM: the people the conversation begins with, excluding the caller.
    public List<Guid> TargetPrincipalIds { get; set; }
    // Optional display title (a group DM's name).
    public string Title { get; set; }
}

// Start a channel linked to a mail conversation. LinkedConversationId identifies the mail
// thread; the other Linked* values are display and provenance context from the composer.
// ReuseExisting returns an already linked channel instead of creating a new one.
public sealed class StartChatFromEmailRequest
{
    public string LinkedConversationId { get; set; }
    public string LinkedMessageId { get; set; }
    public Guid? LinkedMailboxId { get; set; }
    public string LinkedSubject { get; set; }
    public string LinkedFromAddress { get; set; }
    public string ChannelName { get; set; }
    public List<Guid> MemberPrincipalIds { get; set; }
    /// <summary>
    /// Defaults to true, so a channel started from email is private unless the request says
    /// otherwise.
    /// </summary>
    public bool IsPrivate { get; set; } = true;
    public string InitialMessage { get; set; }
    // Set to false to create a NEW channel even though a linked one exists.
    public bool ReuseExisting { get; set; } = true;
}

/// <summary>
/// Incoming request body for a send; reference-type members may be null when omitted.
/// </summary>
public sealed class SendChatMessageRequest
{
    // Message body as sent by the client.
    public string Body { get; set; }
    // Attachment refs: ids of file nodes to attach.
    public List<Guid> AttachmentFileNodeIds { get; set; }
    // Optional quote/reply reference — the id of the message this reply points at.
    // Null = a normal top-level send.
    public Guid? ReplyToMessageId { get; set; }
    // Importance: "normal" | "high" | "urgent".
    public string Importance { get; set; }
    // Threaded conversation: the id of the thread's root top-level message this reply
    // belongs to. Null = a plain channel message.
    public Guid? ThreadRootMessageId { get; set; }
    // Polls: when non-null this send creates a POLL message — Body is the question line(s),
    // Poll.Options the answer options. Null for every ordinary send.
    public CreateChatPollRequest Poll { get; set; }
    // Schedule-send: queue the message for later release instead of delivering it now.
    // Null = send immediately.
    public DateTimeOffset? ScheduledSendAtUtc { get; set; }
}

// Start a channel-bound call. Every part of the body is optional caller-supplied context:
// provider, subject, lobby/recording flags and language.
public sealed class StartChannelMeetingRequest
{
    public string Provider { get; set; }
    public string Subject { get; set; }
    public bool? EnableLobby { get; set; }
    public bool? AllowRecording { get; set; }
    public string Language { get; set; }
}
