using MimeKit;
using Evribex.Security.EmailAuth;
using System.Net;

namespace Evribex.Security.Inbound;

/// <summary>The parsed and verified inbound context passed to a mail inspector.</summary>
/// <param name="RemoteIp">Remote SMTP client IP address.</param>
/// <param name="HeloHost">HELO/EHLO hostname claimed by the client.</param>
/// <param name="EnvelopeFrom">SMTP envelope MAIL FROM reverse-path.</param>
/// <param name="EnvelopeRecipients">SMTP envelope RCPT TO forward-path(s).</param>
/// <param name="IsAuthenticatedSubmission">True when the client has completed SMTP authentication.</param>
/// <param name="ServerHostName">Local server hostname used by the mail server.</param>
/// <param name="Message">The parsed MIME message, never null.</param>
/// <param name="RawMessageBytes">The raw message bytes, never null.</param>
public sealed record InboundInspectionContext(IPAddress? RemoteIp,
                                                string? HeloHost,
                                                string? EnvelopeFrom,
                                                IReadOnlyList<string> EnvelopeRecipients,
                                                bool IsAuthenticatedSubmission,
                                                string ServerHostName,
                                                MimeMessage Message,
                                                byte[] RawMessageBytes)
{
    /// <summary>RFC 7208/6376/7489 sender authentication summary.</summary>
    public EmailAuthSummary? EmailAuth { get; init; }
}

/// <summary>The inspector's decision and annotations.</summary>
/// <param name="Disposition">The selected inspector disposition.</param>
/// <param name="SmtpStatusCode">SMTP reply code to send when rejecting.</param>
/// <param name="SmtpEnhancedCode">SMTP enhanced status code to send when rejecting.</param>
/// <param name="SmtpMessage">SMTP reply text to send when rejecting.</param>
/// <param name="SpamScore">Composite spam score for logging and routing decisions.</param>
/// <param name="AuthenticationResultsHeaderValue">Optional raw Authentication-Results header value to prepend.</param>
/// <param name="PrependHeaders">Optional headers (without colon) to prepend to the message.</param>
public sealed record InboundInspectionResult(InboundDisposition Disposition,
                                              int SmtpStatusCode = 250,
                                              string? SmtpEnhancedCode = "2.0.0",
                                              string? SmtpMessage = "OK",
                                              double SpamScore = 0,
                                              string? AuthenticationResultsHeaderValue = null,
                                              IReadOnlyList<(string Name, string Value)>? PrependHeaders = null);

/// <summary>
/// Pluggable inbound mail inspector (SPF/DKIM/DMARC, ClamAV, rspamd, Bayesian, etc.).
/// Implementations should be thread-safe.
/// </summary>
public interface IInboundMailInspector
{
    /// <summary>
    /// Message and RawMessageBytes in the context are non-null, while EmailAuth may be null. A
    /// result built from the disposition alone carries the 250, 2.0.0 and OK defaults. A Reject
    /// therefore needs its own status code, enhanced code and text to send anything other than a
    /// success reply. Names in PrependHeaders go without the colon.
    /// </summary>
    Task<InboundInspectionResult> InspectAsync(InboundInspectionContext context, CancellationToken cancellationToken = default);
}

/// <summary>Default inspector that accepts every message.</summary>
public sealed class DefaultInboundMailInspector : IInboundMailInspector
{
    /// <summary>
    /// Ignores both the context and the cancellation token and returns an already completed task.
    /// No message is ever rejected, quarantined or marked as spam. The result has the 250 2.0.0 OK
    /// reply, a spam score of 0, no Authentication-Results value and no headers to prepend.
    /// </summary>
    public Task<InboundInspectionResult> InspectAsync(InboundInspectionContext context, CancellationToken cancellationToken = default)
        => Task.FromResult(new InboundInspectionResult(InboundDisposition.Accept));
}
