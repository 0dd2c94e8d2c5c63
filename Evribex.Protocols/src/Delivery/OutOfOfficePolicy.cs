using MimeKit;
using Evribex.Core.Domain;

namespace Evribex.Protocols.Delivery;

public sealed record AutoReplyContent(string Subject, string TextBody, string? HtmlBody = null);

public interface IAutoReplyPolicy {
    /// <summary>Shape a Sieve vacation auto-reply.</summary>
    Task<AutoReplyContent> ShapeAsync(Principal responder, string senderAddress, AutoReplyContent sieveReply,
        int daysBetweenReplies, CancellationToken ct = default);

    /// <summary>Called after a message is stored for local delivery.</summary>
    Task AfterDeliveryAsync(Principal recipient, MimeMessage mime, CancellationToken ct = default);

    /// <summary>
    /// Default does nothing, so implementers need not track reply history.
    /// </summary>
    public Task ResetRepliesAsync(Guid principalId, CancellationToken ct = default) => Task.CompletedTask;
}
