/*
 * Holds one chat message queued to be sent later: its tenant, channel and author, optional reply
 * and thread targets, the send time, the body, the attachment IDs and the importance.
 */
using System.Runtime.CompilerServices;

namespace Evribex.Server.Services;

public sealed class ChatScheduledMessageState
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid ChannelId { get; set; }
    public Guid AuthorPrincipalId { get; set; }
    public Guid? ReplyToMessageId { get; set; }
    public Guid? ThreadRootMessageId { get; set; }
    public DateTimeOffset ScheduledSendAtUtc { get; set; }
    public string Body { get; set; } = string.Empty;
    public List<Guid> AttachmentFileNodeIds { get; set; } = new();
    public string Importance { get; set; } = "normal";
    /// <summary>
    /// This is set to the current UTC time when the object is built, unless it is assigned
    /// afterwards.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}
