/*
 * Runs outbound DLP on a MIME message for its external recipients and returns the check outcome.
 */
using Evribex.Core.Domain;
using MimeKit;

namespace Evribex.Security.Outbound;

public interface IOutboundDlpEnforcer
{
    Task<OutboundDlpCheckOutcome> EnforceOutboundAsync(
        MimeMessage mime,
        Principal sender,
        IReadOnlyList<string> externalRecipients,
        bool alreadyEncrypted,
        string channel,
        CancellationToken ct = default);
}
