using MimeKit;
using Evribex.Core.Domain;

namespace Evribex.Protocols.Delivery
{
    // Optional per-recipient opt-in at-rest encryption seam. Lives in Evribex.Protocols
    // rather than Evribex.Security so MailboxService can own the seam without a cyclic
    // Security->Protocols project ref.
    public interface IMailboxAtRestEncryption
    {
        /// <summary>
        /// Checked per recipient. When it returns false, EncryptForStorageAsync is not needed for
        /// that recipient.
        /// </summary>
        Task<bool> IsActiveForAsync(Principal recipient, CancellationToken ct = default);

        /// <summary>
        /// Returns the stored form of the message for this recipient only. Other recipients of the
        /// same message are encrypted separately.
        /// </summary>
        Task<AtRestStoredMessage> EncryptForStorageAsync(Principal recipient, MimeMessage mime,
            CancellationToken ct = default);
    }
}
