using MimeKit;
using Evribex.Core.Domain;
using Evribex.Security.Inbound;

namespace Evribex.Protocols.Delivery
{
    // Holds an inbound message for its local recipients so the held copies are merged
    // into the Gatekeeper recheck/release flow.
    public interface IGatekeeperHoldHandler
    {
        /// <summary>
        /// All local recipients are held in one call, so their held copies share a single
        /// recheck/release decision. The prepared bytes are passed with the parsed message, so the
        /// held copy can be stored without serialising the message again.
        /// </summary>
        Task<GatekeeperHoldOutcome> HoldIncomingMessageAsync(
            System.Net.IPAddress remoteIp,
            string heloHost,
            string serverHostName,
            string envelopeFrom,
            IReadOnlyList<(Principal Recipient, string Address)> localRecipients,
            MimeMessage mime,
            byte[] preparedMimeBytes,
            InboundInspectionResult inspection,
            CancellationToken ct = default);
    }
}
