using Evribex.Core.Domain;
using MimeKit;
using Evribex.Storage;

namespace Evribex.Protocols.Delivery
{
    /// <summary>
    /// Per-recipient delivery outcome. None is the zero value and is distinct from Safe, so "no
    /// decision" can be told apart from "deliver to Inbox".
    /// </summary>
    public enum MailboxDeliveryVerdict
    {
        None,
        Safe,
        Junk,
        Trash,
    }

    // Delivery integration seam: called for every authorized local RCPT. Owns
    // per-principal delivery policy.
    public interface IMailboxDeliveryPolicy
    {
        /// <summary>
        /// classifiedJunk carries the earlier content classification. The returned verdict is the
        /// per-principal decision, which can differ from that classification.
        /// </summary>
        Task<MailboxDeliveryVerdict> EvaluateAsync(
            Principal recipient, string envelopeFrom, MimeMessage mime,
            bool classifiedJunk, CancellationToken ct = default);

        // Runs after a message has actually been stored in the recipient's Inbox (the
        // recipient was not diverted to Junk/Trash/a user folder).
        Task AfterInboxDeliveryAsync(Principal recipient, Mailbox inbox, MailMessageMeta stored,
            CancellationToken ct = default);
    }
}
