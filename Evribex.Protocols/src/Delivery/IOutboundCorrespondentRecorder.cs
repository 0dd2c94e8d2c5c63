/*
 * Contract that builds a signed Message-ID for a domain and records outbound recipients; the
 * sender principal id and the message id may be null.
 */
using Evribex.Core.Domain;
using MimeKit;
using Evribex.Storage;

namespace Evribex.Protocols.Delivery
{
    public interface IOutboundCorrespondentRecorder
    {
        string GenerateSignedMessageId(string domainName);
        Task RecordOutboundRecipientsAsync(Guid? senderPrincipalId, string senderAddress,
            IEnumerable<string> recipientAddresses, string? messageId, CancellationToken ct = default);
    }
}
