using Evribex.Core.Domain;

namespace Evribex.Protocols.Delivery
{
    // A narrow seam letting SMTP delivery ask "does this RCPT TO name a folder?".
    public interface IPublicFolderDeliveryRouter
    {
        // Returns the target folder when envelopeTo names an existing public-folder
        // mailbox on `store`; returns null when the local part isn't a known folder.
        Task<Evribex.Core.Domain.Mailbox?> ResolveDeliveryFolderAsync(
            Evribex.Core.Domain.Principal store, string envelopeTo, CancellationToken ct = default);
    }
}
