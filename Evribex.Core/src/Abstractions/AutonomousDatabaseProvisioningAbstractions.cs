using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Evribex.Core.Abstractions;

/// <summary>
/// Result of <see cref="IBackupMxRecipientValidator.ValidateRecipientAsync"/>: the
/// stable SMTP decision plus, when the recipient's domain is one this node serves as a
/// backup MX, that domain's identity so ingest can record it on
/// <see cref="BackupMxIngestRequest.DomainId"/> without a second lookup.
/// <para>
/// <paramref name="ReplyLine"/> is the canonical RFC 3463 reply line for
/// <paramref name="Decision"/> — e.g. <c>550 5.1.1 Recipient address rejected: User
/// unknown</c> — exposed only so a caller (the acceptor) can echo it on the diagnostic
/// channel. It is not a <see cref="BackupMxReply"/>: a complete reply with a log
/// diagnostic attached, so the two stay unconfusable at the call site.
/// </para>
/// <para>
/// <paramref name="TriggerTarpit"/> is the acceptor's instruction to delay the reply it
/// sends for that same verdict — the RCPT response a rejected recipient earns — so a
/// client hammering the mailbox with guesses is slowed rather than fought. It is
/// deliberately a flag and not a duration: this type must stay free of the Core config
/// type that carries the tarpit's magnitude, which lives with
/// <see cref="BackupMxSessionConfig.RejectedRecipientTarpitDelay"/>. The decision and its
/// reply line are unconditional; only this delay is policy.
/// </para>
/// </summary>
public readonly record struct BackupMxRecipientCheck(
    BackupMxRecipientDecision Decision,
    Guid DomainId = default,
    string? ReplyLine = null,
    bool TriggerTarpit = false)
{
    /// <summary>
    /// The recipient's domain is not one this node receives for — a genuine miss, and
    /// no reason to log. Carries no reply line: the acceptor's own fallback (the 550
    /// returned for rejection decisions that arrive with no line) applies. Like
    /// <see cref="BackupMxReply.PermFail"/>, the very same instance on both the
    /// accepting and rejecting paths.
    /// </summary>
    public static readonly BackupMxRecipientCheck NotBackupDomain = new(
        BackupMxRecipientDecision.NotBackupDomain);
}
/// <summary>
/// Everything a received message carries into storage. DomainId is the value returned by the
/// recipient check, so ingest does not look the domain up again. EnvelopeFrom may be null, which
/// leaves the sender absent rather than set to an empty string. RawMessageStream holds the message
/// bytes as received.
/// </summary>
public sealed record BackupMxIngestRequest(
    Guid DomainId,
    IPAddress RemoteIp,
    string HeloHost,
    string LocalServerHostName,
    bool IsTls,
    string? EnvelopeFrom,
    IReadOnlyList<string> Recipients,
    Stream RawMessageStream);

/// <summary>
/// Reply produced by <see cref="IBackupMxPayloadIngestor"/> once a whole message has
/// been handled. The SMTP code is bound to the final acknowledged state — never an
/// intermediate storage event — so a <c>250</c> here means the message has already
/// cleared the disk path that runs immediately after a buffer completes.
/// </summary>
public sealed record BackupMxIngestResult(
    int SmtpCode,
    string EnhancedCode,
    string Message)
{
    /// <summary>
    /// Joins the three parts with single spaces, so a result of 250, "2.0.0" and "Ok" becomes "250
    /// 2.0.0 Ok". The parts are not checked or trimmed, so an empty EnhancedCode leaves two spaces
    /// in a row, and a line break inside Message carries straight into the reply.
    /// </summary>
    public string ReplyLine => $"{SmtpCode} {EnhancedCode} {Message}";
}
