using System.Net;
using Evribex.Core.Protocol.Smtp;

namespace Evribex.Core.Abstractions;

/// <summary>
/// Per-message metadata the receive pipeline forwards to the
/// transactional relay gateway when the inbound recipient list is
/// covered by registered transactional-relay rules. The host
/// translates these into its own webhook payload shape.
/// </summary>
/// <param name="EnvelopeSender">SMTP MAIL FROM mailbox.</param>
/// <param name="Recipients">SMTP RCPT recipient list.</param>
/// <param name="MessageBytes">Raw DATA bytes; the host stores or forwards them intact.</param>
/// <param name="RemoteEndpoint">Inbound SMTP client endpoint.</param>
/// <param name="Metadata">Flat (string, string) metadata.</param>
/// <param name="ReceivedAtUtc">UTC timestamp captured at end-of-DATA.</param>
public sealed record SmtpTransactionalRelayInbound(
    string EnvelopeSender,
    IReadOnlyList<MailRecipient> Recipients,
    ReadOnlyMemory<byte> MessageBytes,
    IPEndPoint? RemoteEndpoint,
    IReadOnlyDictionary<string, string> Metadata,
    DateTimeOffset ReceivedAtUtc);

/// <summary>
/// Outcome the host returns from the transactional relay gateway.
/// The receive pipeline uses <see cref="Handled"/> to decide whether
/// the host has taken responsibility for the message.
/// </summary>
/// <param name="Handled">
/// <see langword="true"/> when the host has accepted responsibility
/// for fan-out and the supplied SMTP reply should be returned.
/// </param>
/// <param name="SmtpCode">SMTP status code returned to the client when <see cref="Handled"/>.</param>
/// <param name="SmtpEnhancedCode">Enhanced-status code (2.x.x, 4.x.x, 5.x.x).</param>
/// <param name="SmtpMessage">Human-readable detail line.</param>
/// <param name="SendId">Host-owned correlation identifier.</param>
public sealed record SmtpTransactionalRelayOutcome(
    bool Handled,
    int SmtpCode = 250,
    string? SmtpEnhancedCode = "2.0.0",
    string? SmtpMessage = "OK",
    Guid? SendId = null);
