/*
 * Applies a centrally managed signature to an outgoing MIME message, and the bool result reports
 * the outcome.
 */
using MimeKit;

namespace Evribex.Security.Outbound;

public interface ICentralSignatureApplier
{
    Task<bool> ApplyOutboundSignatureAsync(
        MimeMessage mime,
        string senderEmail,
        bool hasExternalRecipients,
        CancellationToken ct = default);
}
