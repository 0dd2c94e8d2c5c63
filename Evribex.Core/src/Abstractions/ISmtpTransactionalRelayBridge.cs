using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Evribex.Core.Domain;

namespace Evribex.Core.Abstractions;

/// <summary>Server-owned recipient splits layered over envelope recipients.</summary>
public interface ISplitDomainRouter
{
    /// <summary>
    /// Resolves a split route for the envelope recipient.
    /// Returns <c>null</c> if nothing applies.
    /// </summary>
    SplitDomainRouteDecision? TryResolveSplitRoute(
        string recipientEmail,
        IReadOnlyDictionary<string, string>? incomingHeaders = null);
}

/// <summary>
/// Optional seam for SMTP Submission (587/465) of authenticated senders.
/// </summary>
public interface ISmtpTransactionalRelayBridge
{
    /// <param name="remoteIp">
    /// The transport peer of the inbound SMTP submission. Null when unknown.
    /// </param>
    /// <param name="serverHostName">
    /// Local greeting hostname of the SMTP server.
    /// </param>
    Task<SmtpTransactionalRelayOutcome> TryHandleAuthenticatedSubmissionAsync(
        Principal? authenticatedSender,
        string envelopeFrom,
        IReadOnlyList<string> rawEnvelopeRecipients,
        byte[] rawMessageBytes,
        IPAddress? remoteIp,
        string serverHostName,
        CancellationToken ct = default);
}
