/*
 * Runs one SMTP server connection from greeting to close. A single loop reads command lines from a
 * PipeReader over the client stream, dispatches on the verb, and answers each command with a
 * CRLF-terminated reply that is written and flushed at once. Session state (HELO name,
 * authenticated principal) and per-transaction state (sender, recipients, gateway maps, DSN
 * settings, BDAT spool) live in locals shared by the loop and two local functions:
 * ResetTransaction clears the transaction part, and DeliverMessageAsync hands a finished message
 * to the journal gateway, the backup-MX gateway and the delivery pipeline. An optional filter
 * pipeline is consulted at connect, EHLO, MAIL, RCPT, DATA and RSET, and a terminal verdict's
 * reply replaces the normal one. STARTTLS swaps both the stream and the reader, so the outer
 * finally releases whichever pair is current; IdleDeadlineStream sits beneath them and reports
 * every read that brings bytes.
 */
using System.IO.Pipelines;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Evribex.Core.Abstractions;
using Evribex.Core.Diagnostics;
using Evribex.Core.Domain;
using Evribex.Protocols.Auth;
using Evribex.Protocols.Delivery;
using Evribex.Protocols.Smtp.Filters;
using Microsoft.Extensions.Logging;

namespace Evribex.Protocols.Smtp;

public sealed partial class EsmtpServerService
{
    /// <summary>Longest accepted command line (RFC 5321 4.5.3.1.4 allows 512; extensions add parameters).</summary>
    private const int MaxCommandLineLength = 4096;

    /// <summary>
    /// One ESMTP session: greeting, EHLO/HELO, STARTTLS, AUTH, MAIL/RCPT/DATA (and BDAT) transactions,
    /// RSET, NOOP, VRFY and QUIT. A completed message is handed to the delivery pipeline, whose
    /// outcome is the reply to the end of data. Submission ports accept mail only after AUTH; on
    /// the MX port an unauthenticated client may only address local domains, journal addresses and
    /// backup-MX domains; those two gateways take the mail of their recipients.
    /// </summary>
    private async Task RunEsmtpSessionAsync(TcpClient client, IPAddress remoteIp, string sessionId,
        SmtpEndpointMode mode, CancellationToken ct, Action onClientBytes)
    {
        // The idle wrapper is the bottom layer, so any TLS stream is later built on top of it and
        // encrypted bytes from the client still pass through it and call onClientBytes.
        Stream stream = new IdleDeadlineStream(client.GetStream(), onClientBytes);
        var isTls = false;
        // On the implicit-TLS port the handshake comes before any greeting; a null result from
        // UpgradeToServerTlsAsync ends the session without sending anything.
        if (mode == SmtpEndpointMode.ImplicitTls465)
        {
            var implicitTls = await UpgradeToServerTlsAsync(stream, ct).ConfigureAwait(false);
            if (implicitTls is null) return;
            stream = implicitTls;
            isTls = true;
        }

        // leaveOpen: true lets the reader be completed without closing the stream beneath it,
        // which STARTTLS needs because the TLS layer is built on that same stream.
        var reader = PipeReader.Create(stream, new StreamPipeReaderOptions(leaveOpen: true));
        // Reply captures the variable stream rather than its value, so after STARTTLS every reply
        // goes out through the TLS stream. It adds one CRLF, so a multi-line reply such as EHLO's
        // passes its inner CRLFs in the line itself.
        async Task Reply(string line)
        {
            var bytes = Encoding.UTF8.GetBytes(line + "\r\n");
            await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);
        }

        // The port is 0 when the remote endpoint is not an IPEndPoint.
        var remotePort = (client.Client.RemoteEndPoint as IPEndPoint)?.Port ?? 0;
        // IsSubmission is true for every mode except MxPort25, including the implicit-TLS port;
        // IsTls starts from the implicit-TLS state and STARTTLS updates it later.
        var filterContext = new SmtpFilterContext
        {
            SessionId = sessionId,
            RemoteIp = remoteIp,
            RemotePort = remotePort,
            ServerHostName = _opts.ServerHostName,
            IsSubmission = mode != SmtpEndpointMode.MxPort25,
            IsTls = isTls,
        };
        // filters stays null when no filter pipeline is configured, and every filter call below is
        // guarded by that check.
        var filters = _filterPipeline?.BeginSession(filterContext);
        try
        {
            if (filters is not null)
            {
                var connectVerdict = await filters.ConnectAsync(ct).ConfigureAwait(false);
                // A terminal connect verdict sends its own reply in place of the 220 greeting and
                // ends the session.
                if (connectVerdict.IsTerminal)
                {
                    await Reply(connectVerdict.ReplyLine(SmtpFilterStage.Connect)).ConfigureAwait(false);
                    return;
                }
            }

            await Reply($"220 {_opts.ServerHostName} ESMTP ready").ConfigureAwait(false);

            // helo and authenticated belong to the whole session and are cleared only by STARTTLS;
            // the variables from mailFrom down to bdatSpool belong to one mail transaction.
            string? helo = null;
            Principal? authenticated = null;
            string? mailFrom = null;
            var recipients = new List<string>();
            var recipientDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Recipients taken by the journal gateway (by source) and the backup-MX gateway (by domain).
            var journalRecipients = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            // Maps a recipient address to the domain id of the backup-MX domain that accepted it,
            // so delivery can group those recipients per domain.
            var backupRecipients = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            // Stays null unless MAIL or RCPT carried a DSN parameter; it is then passed to the
            // delivery pipeline.
            OutboundDsnPolicy? dsnPolicy = null;
            var dsnReturn = DsnReturnMode.Unspecified;
            string? dsnEnvId = null;
            var requireTls = false;
            // Both counters span the whole session; neither RSET nor ResetTransaction touches
            // them.
            var invalidCommands = 0;
            var transactions = 0;
            // Collects BDAT chunks until one marked LAST arrives; a non-null value means a BDAT
            // transaction is under way, which makes DATA refuse.
            SmtpSpoolStream? bdatSpool = null;

            // Called on EHLO/HELO, STARTTLS, RSET, after each delivery and after a size overrun;
            // it leaves helo, authenticated and the counters alone, and disposes any partly filled
            // BDAT spool.
            void ResetTransaction()
            {
                mailFrom = null;
                recipients.Clear();
                recipientDomains.Clear();
                journalRecipients.Clear();
                backupRecipients.Clear();
                dsnPolicy = null;
                dsnReturn = DsnReturnMode.Unspecified;
                dsnEnvId = null;
                requireTls = false;
                bdatSpool?.Dispose();
                bdatSpool = null;
            }

            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // A null line means the client's input has ended, and the session closes
                    // without a reply.
                    var (line, _) = await ReadLineWithCrLfStateAsync(reader, MaxCommandLineLength, ct).ConfigureAwait(false);
                    if (line is null) return;
                    var (verb, arg) = SplitVerbAndArg(line);
                    // Verbs match case-insensitively, while arg keeps the client's original case.
                    switch (verb.ToUpperInvariant())
                    {
                        case "EHLO":
                        case "HELO":
                        {
                            // An empty hostname is answered with 501 and changes no state.
                            if (arg.Length == 0)
                            {
                                await Reply("501 5.5.4 Syntax: " + verb.ToUpperInvariant() + " hostname").ConfigureAwait(false);
                                break;
                            }
                            // A new EHLO or HELO abandons any open transaction, as RSET would.
                            ResetTransaction();
                            helo = arg;
                            if (filters is not null)
                            {
                                var v = await filters.EhloAsync(arg, ct).ConfigureAwait(false);
                                if (v.IsTerminal)
                                {
                                    await Reply(v.ReplyLine(SmtpFilterStage.Ehlo)).ConfigureAwait(false);
                                    if (v.Disconnect) return;
                                    break;
                                }
                            }
                            // HELO gets a one-line reply with no extensions advertised.
                            if (verb.Equals("HELO", StringComparison.OrdinalIgnoreCase))
                            {
                                await Reply($"250 {_opts.ServerHostName}").ConfigureAwait(false);
                                break;
                            }
                            // Every line but the last uses the "250-" continuation form; "250
                            // HELP" closes the multi-line reply.
                            var lines = new List<string>
                            {
                                $"250-{_opts.ServerHostName} Hello {arg} [{remoteIp}]",
                                "250-PIPELINING",
                                $"250-SIZE {_opts.MaxMessageSizeBytes}",
                                "250-8BITMIME",
                                "250-ENHANCEDSTATUSCODES",
                                "250-DSN",
                                "250-SMTPUTF8",
                                "250-CHUNKING",
                            };
                            // STARTTLS is offered only before TLS and REQUIRETLS only after it,
                            // matching MAIL, which refuses REQUIRETLS on a plaintext session.
                            if (!isTls) lines.Add("250-STARTTLS");
                            else lines.Add("250-REQUIRETLS");
                            // secretsAllowed is false only on a plaintext session when
                            // RequireTlsForAuth is set; the same expression is passed to
                            // HandleAuthCommandAsync, so EHLO and AUTH use one condition.
                            var secretsAllowed = isTls || !_opts.RequireTlsForAuth;
                            var mechanisms = new SaslServer(_authenticator).Mechanisms("smtp", secretsAllowed);
                            if (mechanisms.Count > 0) lines.Add("250-AUTH " + string.Join(' ', mechanisms));
                            // FormatEhloLimitsLine may return null, and then no limits line is
                            // added.
                            var limits = OutboundSmtpExtensions.FormatEhloLimitsLine(_opts.MaxRecipientsPerTransaction,
                                OutboundSmtpExtensions.MaxMailTransactionsPerSession, _opts.MaxRecipientDomainsPerMessage);
                            if (limits is not null) lines.Add(limits);
                            lines.Add("250 HELP");
                            await Reply(string.Join("\r\n", lines)).ConfigureAwait(false);
                            break;
                        }

                        case "STARTTLS":
                        {
                            // A second STARTTLS on an encrypted session is refused and the session
                            // continues unchanged.
                            if (isTls)
                            {
                                await Reply("503 5.5.1 TLS already active").ConfigureAwait(false);
                                break;
                            }
                            await Reply("220 2.0.0 Ready to start TLS").ConfigureAwait(false);
                            // Nothing the client pipelined before the handshake may be carried into
                            // the TLS session (RFC 3207 section 4.2).
                            await reader.CompleteAsync().ConfigureAwait(false);
                            // The handshake runs on the current stream, the idle wrapper; a null
                            // result ends the session.
                            var tls = await UpgradeToServerTlsAsync(stream, ct).ConfigureAwait(false);
                            if (tls is null) return;
                            stream = tls;
                            isTls = true;
                            // Later filter stages see the session as TLS from here on.
                            filterContext.IsTls = true;
                            // The old reader was completed before the handshake, so a fresh one is
                            // created over the TLS stream, again leaving the stream open.
                            reader = PipeReader.Create(stream, new StreamPipeReaderOptions(leaveOpen: true));
                            // The session restarts after TLS: the client must say EHLO again.
                            helo = null;
                            // Clearing authenticated means an AUTH done over plaintext does not
                            // carry into the TLS session.
                            authenticated = null;
                            ResetTransaction();
                            break;
                        }

                        case "AUTH":
                        {
                            // Only one successful AUTH is accepted per session, until STARTTLS
                            // clears it.
                            if (authenticated is not null)
                            {
                                await Reply("503 5.5.1 Already authenticated").ConfigureAwait(false);
                                break;
                            }
                            // AUTH is refused while a transaction is open, that is while mailFrom
                            // is set.
                            if (mailFrom is not null)
                            {
                                await Reply("503 5.5.1 AUTH not permitted during a mail transaction").ConfigureAwait(false);
                                break;
                            }
                            // The reader and Reply are handed over so the SASL exchange can
                            // continue over further lines; a null result leaves the session
                            // unauthenticated, and this branch sends no reply of its own.
                            var principal = await HandleAuthCommandAsync(arg, remoteIp, isTls || !_opts.RequireTlsForAuth,
                                reader, Reply, ct).ConfigureAwait(false);
                            if (principal is not null)
                            {
                                authenticated = principal;
                                filterContext.AuthLogin = principal.Name;
                                // The method is the first word of the AUTH argument in upper case;
                                // for example "plain dGVzdA==" gives "PLAIN".
                                filterContext.AuthMethod = arg.Split(' ', 2)[0].ToUpperInvariant();
                            }
                            break;
                        }

                        case "MAIL":
                        {
                            // MAIL checks run in a fixed order: HELO, nesting, syntax,
                            // authentication, transaction count, address, null sender, size,
                            // REQUIRETLS, sender ownership, then filters; a failure at any step
                            // leaves mailFrom null.
                            if (helo is null)
                            {
                                await Reply("503 5.5.1 Send EHLO/HELO first").ConfigureAwait(false);
                                break;
                            }
                            if (mailFrom is not null)
                            {
                                await Reply("503 5.5.1 Nested MAIL command").ConfigureAwait(false);
                                break;
                            }
                            if (!arg.StartsWith("FROM:", StringComparison.OrdinalIgnoreCase))
                            {
                                await Reply("501 5.5.4 Syntax: MAIL FROM:<address>").ConfigureAwait(false);
                                break;
                            }
                            // Every mode other than MxPort25 needs AUTH before MAIL, so on those
                            // ports authenticated is always set once a transaction is open.
                            if (mode != SmtpEndpointMode.MxPort25 && authenticated is null)
                            {
                                await Reply("530 5.7.0 Authentication required").ConfigureAwait(false);
                                break;
                            }
                            // The counter rises before the later checks, so a MAIL rejected
                            // afterwards still counts; with a limit of N, the (N+1)th MAIL gets
                            // 421 and the session closes.
                            if (++transactions > OutboundSmtpExtensions.MaxMailTransactionsPerSession)
                            {
                                await Reply("421 4.7.0 Too many transactions in this session, closing transmission channel").ConfigureAwait(false);
                                return;
                            }
                            // arg[5..] skips "FROM:"; size is compared below with the same
                            // MaxMessageSizeBytes advertised in EHLO, and rest holds the remaining
                            // parameters.
                            var (from, size, rest) = ParseMailFromArguments(arg[5..]);
                            // The null reverse path "<>" skips envelope address validation but
                            // must still pass IsAcceptableReversePath, and then the
                            // AllowEmptySender check below.
                            if (!IsAcceptableReversePath(from) || (from != "<>" && !MailDeliveryPipeline.IsValidEnvelopeAddress(from)))
                            {
                                await Reply("553 5.1.7 Invalid sender address syntax").ConfigureAwait(false);
                                break;
                            }
                            if (from == "<>" && !_opts.AllowEmptySender)
                            {
                                await Reply("553 5.1.7 Null sender not accepted").ConfigureAwait(false);
                                break;
                            }
                            // The declared size is refused before any data is sent; the data
                            // itself is measured again while it is read.
                            if (size > _opts.MaxMessageSizeBytes)
                            {
                                await Reply("552 5.3.4 Message size exceeds fixed maximum message size").ConfigureAwait(false);
                                break;
                            }
                            // When the parser supplies its own error line it is sent; otherwise a
                            // generic 555 is sent.
                            if (!OutboundSmtpExtensions.TryParseRequireTlsParam(rest, out var wantsRequireTls, out var requireTlsError))
                            {
                                await Reply(requireTlsError ?? "555 5.5.4 Invalid REQUIRETLS parameter").ConfigureAwait(false);
                                break;
                            }
                            if (wantsRequireTls && !isTls)
                            {
                                await Reply("530 5.7.10 REQUIRETLS needs an encrypted session").ConfigureAwait(false);
                                break;
                            }
                            // An authenticated client must own the sender address; the null sender
                            // and unauthenticated MX clients are not checked here.
                            if (authenticated is not null && from != "<>" &&
                                !await IsAllowedSenderAsync(authenticated, from, "SMTP submission", ct).ConfigureAwait(false))
                            {
                                await Reply("553 5.7.1 Sender address not owned by the authenticated user").ConfigureAwait(false);
                                break;
                            }
                            // RET=FULL gives Full and any other RET value gives Hdrs, so
                            // "RET=hdrs" and "RET=xyz" both give Hdrs; ENVID is xtext-decoded.
                            foreach (var parameter in rest.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                            {
                                if (parameter.StartsWith("RET=", StringComparison.OrdinalIgnoreCase))
                                    dsnReturn = parameter[4..].Equals("FULL", StringComparison.OrdinalIgnoreCase)
                                        ? DsnReturnMode.Full : DsnReturnMode.Hdrs;
                                else if (parameter.StartsWith("ENVID=", StringComparison.OrdinalIgnoreCase))
                                    dsnEnvId = OutboundDsnRequest.DecodeXtext(parameter[6..]);
                            }
                            if (filters is not null)
                            {
                                // The filter receives the parameter string again, parsed by
                                // SmtpFilterParams rather than by the parsing above.
                                var v = await filters.MailFromAsync(from, SmtpFilterParams.Parse(arg[5..]), ct).ConfigureAwait(false);
                                if (v.IsTerminal)
                                {
                                    await Reply(v.ReplyLine(SmtpFilterStage.MailFrom)).ConfigureAwait(false);
                                    if (v.Disconnect) return;
                                    break;
                                }
                            }
                            // mailFrom is set only after every check has passed; RCPT, DATA, BDAT
                            // and AUTH all test it to decide whether a transaction is open.
                            mailFrom = from;
                            requireTls = wantsRequireTls;
                            await Reply("250 2.1.0 Sender OK").ConfigureAwait(false);
                            break;
                        }

                        case "RCPT":
                        {
                            if (mailFrom is null)
                            {
                                await Reply("503 5.5.1 Need MAIL before RCPT").ConfigureAwait(false);
                                break;
                            }
                            if (!arg.StartsWith("TO:", StringComparison.OrdinalIgnoreCase))
                            {
                                await Reply("501 5.5.4 Syntax: RCPT TO:<address>").ConfigureAwait(false);
                                break;
                            }
                            // The limit counts recipients already accepted; with a limit of 100,
                            // the 101st RCPT gets the temporary 452 and the 100 already accepted
                            // stay.
                            if (recipients.Count >= _opts.MaxRecipientsPerTransaction)
                            {
                                await Reply("452 4.5.3 Too many recipients").ConfigureAwait(false);
                                break;
                            }
                            // arg[3..] skips "TO:"; from here on only the bare address to is used.
                            var (toRaw, rest) = ParseRcptToArguments(arg[3..]);
                            var to = MailDeliveryPipeline.ExtractBareEmail(toRaw);
                            if (!MailDeliveryPipeline.IsValidEnvelopeAddress(to))
                            {
                                await Reply("501 5.1.3 Bad recipient address syntax").ConfigureAwait(false);
                                break;
                            }
                            var domain = GetDomainOf(to);
                            // An address in a domain already present always passes; a new domain
                            // is refused once the count reaches the limit, and a limit of 0 turns
                            // the check off. With a limit of 2: a@x and b@y are accepted, c@z gets
                            // 452, d@x is accepted.
                            if (!recipientDomains.Contains(domain) && _opts.MaxRecipientDomainsPerMessage > 0
                                && recipientDomains.Count >= _opts.MaxRecipientDomainsPerMessage)
                            {
                                await Reply("452 4.5.3 Too many recipient domains").ConfigureAwait(false);
                                break;
                            }
                            // Only local domains are resolved; rejection then holds the reply line
                            // for an undeliverable local address, or null, and for other domains
                            // it is always null.
                            var isLocal = await _deliveryPipeline.IsLocalDomainAsync(domain, ct).ConfigureAwait(false);
                            var rejection = isLocal
                                ? (await _deliveryPipeline.ResolveRecipientAddressAsync(to, mailFrom, 0, ct).ConfigureAwait(false)).RejectionSmtpLine
                                : null;
                            // A recipient that is no local mailbox may be a journal address or in a backup-MX domain.
                            var journal = JournalRecipientCheck.NotJournal;
                            var backup = BackupMxRecipientCheck.NotBackupDomain;
                            // Gateways are asked only about non-local or rejected local addresses;
                            // the journal gateway goes first, and the backup-MX gateway only when
                            // the journal says NotJournal. A missing gateway leaves the default
                            // result.
                            if (!isLocal || rejection is not null)
                            {
                                journal = _journalGateway?.CheckRecipient(to, remoteIp, isTls, mailFrom) ?? journal;
                                if (journal.Decision == JournalRecipientDecision.NotJournal)
                                    backup = _backupMxGateway?.CheckRecipient(to, remoteIp, isTls, mailFrom) ?? backup;
                            }
                            // A gateway refusal wins over everything else; its own reply line is
                            // preferred, falling back to 550 5.1.1.
                            if (journal.Decision == JournalRecipientDecision.Reject || backup.Decision == BackupMxRecipientDecision.Refuse)
                            {
                                await Reply(journal.ReplyLine ?? backup.ReplyLine ?? "550 5.1.1 User unknown").ConfigureAwait(false);
                                break;
                            }
                            var viaGateway = journal.Decision == JournalRecipientDecision.Accept || backup.Decision == BackupMxRecipientDecision.Accept;
                            // An unauthenticated client, which can only happen on MxPort25, may
                            // address only local domains or gateway-accepted recipients; an
                            // authenticated client may address any domain.
                            if (!viaGateway && !isLocal && authenticated is null)
                            {
                                await Reply("554 5.7.1 Relay access denied").ConfigureAwait(false);
                                break;
                            }
                            // A gateway acceptance overrides a local rejection, for example a
                            // journal address in a local domain that has no mailbox.
                            if (!viaGateway && rejection is not null)
                            {
                                await Reply(rejection).ConfigureAwait(false);
                                break;
                            }
                            if (filters is not null)
                            {
                                var v = await filters.RcptToAsync(to, ct).ConfigureAwait(false);
                                if (v.IsTerminal)
                                {
                                    await Reply(v.ReplyLine(SmtpFilterStage.RcptTo)).ConfigureAwait(false);
                                    if (v.Disconnect) return;
                                    break;
                                }
                            }
                            // NOTIFY keywords are OR-ed together, so "NOTIFY=SUCCESS,FAILURE"
                            // gives Success | Failure; an unknown keyword maps to Unspecified.
                            DsnNotifyFlags notify = DsnNotifyFlags.Unspecified;
                            string? orcpt = null;
                            foreach (var parameter in rest.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                            {
                                if (parameter.StartsWith("NOTIFY=", StringComparison.OrdinalIgnoreCase))
                                {
                                    foreach (var keyword in parameter[7..].Split(',', StringSplitOptions.RemoveEmptyEntries))
                                        notify |= keyword.ToUpperInvariant() switch
                                        {
                                            "NEVER" => DsnNotifyFlags.Never,
                                            "SUCCESS" => DsnNotifyFlags.Success,
                                            "FAILURE" => DsnNotifyFlags.Failure,
                                            "DELAY" => DsnNotifyFlags.Delay,
                                            _ => DsnNotifyFlags.Unspecified,
                                        };
                                }
                                else if (parameter.StartsWith("ORCPT=", StringComparison.OrdinalIgnoreCase))
                                {
                                    orcpt = OutboundDsnRequest.DecodeXtext(parameter[6..]);
                                }
                            }
                            // The policy is created on the first recipient when this RCPT or the
                            // MAIL carried any DSN parameter, taking RET and ENVID at that moment;
                            // a per-recipient entry is added only with NOTIFY or ORCPT, keyed by
                            // the normalised address, so repeating an address replaces its entry.
                            if (notify != DsnNotifyFlags.Unspecified || orcpt is not null || dsnReturn != DsnReturnMode.Unspecified
                                || dsnEnvId is not null)
                            {
                                dsnPolicy ??= new OutboundDsnPolicy { ReturnMode = dsnReturn, EnvId = dsnEnvId };
                                if (notify != DsnNotifyFlags.Unspecified || orcpt is not null)
                                    dsnPolicy.Recipients[OutboundDsnPolicy.NormalizeBare(to)] = new DsnRecipientSpec(notify, orcpt);
                            }
                            recipients.Add(to);
                            recipientDomains.Add(domain);
                            // These maps decide later which recipients skip the delivery pipeline:
                            // journal ones keyed to their source id, backup-MX ones to their
                            // domain id.
                            if (journal.Decision == JournalRecipientDecision.Accept) journalRecipients[to] = journal.SourceId;
                            else if (backup.Decision == BackupMxRecipientDecision.Accept) backupRecipients[to] = backup.DomainId;
                            await Reply("250 2.1.5 Recipient OK").ConfigureAwait(false);
                            break;
                        }

                        case "DATA":
                        {
                            // DATA needs an open transaction with at least one accepted recipient;
                            // the reply says which part is missing.
                            if (mailFrom is null || recipients.Count == 0)
                            {
                                await Reply(mailFrom is null ? "503 5.5.1 Need MAIL command" : "554 5.5.1 No valid recipients").ConfigureAwait(false);
                                break;
                            }
                            // A transaction started with BDAT cannot switch to DATA.
                            if (bdatSpool is not null)
                            {
                                await Reply("503 5.5.1 DATA not allowed after BDAT").ConfigureAwait(false);
                                break;
                            }
                            await Reply("354 Start mail input; end with <CRLF>.<CRLF>").ConfigureAwait(false);
                            await using (var spool = new SmtpSpoolStream())
                            {
                                // The data is read up to the end marker into a spool capped at
                                // MaxMessageSizeBytes, with bare-LF handling set by
                                // AllowBareLfLineEndings.
                                var (sizeExceeded, lfViolation, truncated) = await ReadDotStuffedDataToSpoolAsync(
                                    reader, spool, _opts.MaxMessageSizeBytes, _opts.AllowBareLfLineEndings, ct).ConfigureAwait(false);
                                // A truncated read ends the session without any reply.
                                if (truncated) return;
                                // A bare-LF violation gets its reply and then the connection
                                // closes, unlike a size overrun.
                                if (lfViolation)
                                {
                                    await Reply(BareLfDataRejectReply).ConfigureAwait(false);
                                    return;
                                }
                                // A size overrun gets 552 and resets the transaction, but the
                                // session continues.
                                if (sizeExceeded)
                                {
                                    await Reply("552 5.3.4 Message size exceeds fixed maximum message size").ConfigureAwait(false);
                                    ResetTransaction();
                                    break;
                                }
                                // The whole message is loaded into memory before delivery.
                                var message = await spool.ToByteArrayAsync(ct).ConfigureAwait(false);
                                await Reply(await DeliverMessageAsync(message).ConfigureAwait(false)).ConfigureAwait(false);
                            }
                            // The transaction is reset after delivery whatever the reply was, so
                            // each DATA ends its transaction.
                            ResetTransaction();
                            break;
                        }

                        case "BDAT":
                        {
                            var bdatParts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                            // The size must be a non-negative int, optionally followed by LAST and
                            // nothing else; on a syntax error the session closes, because without
                            // a size the following chunk bytes cannot be told apart from commands.
                            if (bdatParts.Length == 0 || !int.TryParse(bdatParts[0], out var chunkSize) || chunkSize < 0
                                || (bdatParts.Length > 1 && !bdatParts[1].Equals("LAST", StringComparison.OrdinalIgnoreCase)))
                            {
                                await Reply("501 5.5.4 Syntax: BDAT <size> [LAST]").ConfigureAwait(false);
                                return;
                            }
                            // Without a transaction the chunk is still read, so the bytes after it
                            // are again parsed as commands.
                            if (mailFrom is null || recipients.Count == 0)
                            {
                                // The chunk is read and dropped so the command stream stays in step.
                                await CopyExactBytesToStreamAsync(reader, Stream.Null, chunkSize, ct).ConfigureAwait(false);
                                await Reply(mailFrom is null ? "503 5.5.1 Need MAIL command" : "554 5.5.1 No valid recipients").ConfigureAwait(false);
                                break;
                            }
                            bdatSpool ??= new SmtpSpoolStream();
                            // Example: limit 1000, spool 800, chunk 300 gives 1100 > 1000, so the
                            // chunk is drained, 552 is sent, and the whole transaction, earlier
                            // chunks included, is reset.
                            if (bdatSpool.Length + chunkSize > _opts.MaxMessageSizeBytes)
                            {
                                await CopyExactBytesToStreamAsync(reader, Stream.Null, chunkSize, ct).ConfigureAwait(false);
                                await Reply("552 5.3.4 Message size exceeds fixed maximum message size").ConfigureAwait(false);
                                ResetTransaction();
                                break;
                            }
                            // Chunk bytes are copied exactly as sent, with no dot-unstuffing.
                            await CopyExactBytesToStreamAsync(reader, bdatSpool, chunkSize, ct).ConfigureAwait(false);
                            // A chunk without LAST is acknowledged with its byte count; "BDAT 512"
                            // gets "250 2.0.0 512 octets received".
                            if (bdatParts.Length == 1)
                            {
                                await Reply($"250 2.0.0 {chunkSize} octets received").ConfigureAwait(false);
                                break;
                            }
                            // On LAST the spool holds every chunk; "BDAT 0 LAST" ends the message
                            // without adding bytes.
                            var message = await bdatSpool.ToByteArrayAsync(ct).ConfigureAwait(false);
                            await Reply(await DeliverMessageAsync(message).ConfigureAwait(false)).ConfigureAwait(false);
                            ResetTransaction();
                            break;
                        }

                        case "RSET":
                            // RSET resets the transaction and the filters' state but keeps helo
                            // and authentication.
                            ResetTransaction();
                            if (filters is not null) await filters.ResetAsync(ct).ConfigureAwait(false);
                            await Reply("250 2.0.0 OK").ConfigureAwait(false);
                            break;

                        case "NOOP":
                            await Reply("250 2.0.0 OK").ConfigureAwait(false);
                            break;

                        case "VRFY":
                            // VRFY never looks up the address.
                            await Reply("252 2.5.2 Cannot VRFY user, but will accept message and attempt delivery").ConfigureAwait(false);
                            break;

                        case "HELP":
                            await Reply("214 2.0.0 See RFC 5321").ConfigureAwait(false);
                            break;

                        case "QUIT":
                            await Reply($"221 2.0.0 {_opts.ServerHostName} closing connection").ConfigureAwait(false);
                            return;

                        default:
                            await Reply("500 5.5.2 Command not recognized").ConfigureAwait(false);
                            // Only unrecognised verbs count, and only when
                            // DisconnectOnTooManyInvalidCommands is set; with MaxInvalidCommands
                            // 3, the third unknown command gets 500 and then 421 before the
                            // session closes.
                            if (_opts.DisconnectOnTooManyInvalidCommands && ++invalidCommands >= _opts.MaxInvalidCommands)
                            {
                                await Reply("421 4.7.0 Too many invalid commands, closing transmission channel").ConfigureAwait(false);
                                return;
                            }
                            break;
                    }
                }
            }
            finally
            {
                // Disposes any BDAT spool still open when the loop exits, including exits by
                // return or exception.
                bdatSpool?.Dispose();
            }

            // Runs the submitted-header check, the DATA filters and the delivery pipeline for one
            // complete message, and gives the reply line for the end of data.
            async Task<string> DeliverMessageAsync(byte[] message)
            {
                // A copy of the recipient list is taken, because the filters may replace the
                // recipients and the list must not change under the loops below.
                var deliverRecipients = (IReadOnlyList<string>)recipients.ToList();
                // Both callers reach this only with an open transaction, so mailFrom is non-null
                // here.
                var envelopeFrom = mailFrom!;
                try
                {
                    // The header check applies only to authenticated sessions; a non-null result
                    // is sent as the reply and nothing is delivered.
                    if (authenticated is not null)
                    {
                        var rejection = await CheckSubmittedHeaderSendersAsync(authenticated, message, ct).ConfigureAwait(false);
                        if (rejection is not null) return rejection;
                    }
                    var quarantine = false;
                    if (filters is not null)
                    {
                        var filtered = await filters.DataAsync(message, deliverRecipients, ct).ConfigureAwait(false);
                        // A Discard verdict is acknowledged with 250 although nothing is
                        // delivered.
                        if (filtered.Verdict.Action == SmtpFilterAction.Discard)
                            return "250 2.0.0 OK";
                        if (filtered.Verdict.IsTerminal)
                            return filtered.Verdict.ReplyLine(SmtpFilterStage.Data);
                        // Filters may rewrite the message, the recipients and the sender; an empty
                        // filtered sender becomes "<>".
                        message = filtered.Message;
                        deliverRecipients = filtered.Recipients;
                        envelopeFrom = filtered.MailFrom.Length == 0 ? "<>" : filtered.MailFrom;
                        quarantine = filtered.Quarantine;
                    }

                    // Journal recipients go to the journal gateway, backup-MX recipients to theirs (one
                    // ingest per domain), the rest through the delivery pipeline. The first failure is the reply.
                    string? reply = null;
                    // Merge keeps the first reply that does not start with '2', and any 2xx reply
                    // is replaced by the next line; for 250, 451, 250 the result is 451, and for
                    // 250, 250 it is the last 250.
                    string Merge(string line) => reply = reply is null || reply[0] == '2' ? line : reply;
                    // One journal ingest per recipient, each with its own source id; only
                    // recipients still present after filtering are included.
                    foreach (var rcpt in deliverRecipients.Where(journalRecipients.ContainsKey))
                        Merge((await _journalGateway!.IngestAsync(new JournalIngestRequest(journalRecipients[rcpt], remoteIp, helo, isTls,
                            envelopeFrom, rcpt, message), ct).ConfigureAwait(false)).ReplyLine);
                    // Backup-MX recipients are grouped by domain id, with one ingest per group;
                    // each ingest gets its own read-only MemoryStream over the same bytes.
                    foreach (var group in deliverRecipients.Where(backupRecipients.ContainsKey).GroupBy(r => backupRecipients[r]))
                    {
                        using var raw = new MemoryStream(message, writable: false);
                        Merge((await _backupMxGateway!.IngestAsync(new BackupMxIngestRequest(group.Key, remoteIp, helo ?? string.Empty,
                            _opts.ServerHostName, isTls, envelopeFrom, group.ToList(), raw), ct).ConfigureAwait(false)).ReplyLine);
                    }
                    var pipelineRecipients = deliverRecipients
                        .Where(r => !journalRecipients.ContainsKey(r) && !backupRecipients.ContainsKey(r)).ToList();
                    // When every recipient went to a gateway, their merged reply is returned and
                    // the delivery pipeline is not called.
                    if (reply is not null && pipelineRecipients.Count == 0) return reply;

                    // The pipeline receives the filters' quarantine flag, the DSN policy and the
                    // REQUIRETLS flag from MAIL.
                    var outcome = await _deliveryPipeline.ProcessSmtpTransactionAsync(
                        remoteIp, helo, _opts.ServerHostName, authenticated, envelopeFrom, pipelineRecipients, message, ct,
                        forceQuarantine: quarantine, dsnPolicy: dsnPolicy, requireTls: requireTls).ConfigureAwait(false);
                    // The pipeline's reply is merged, so an earlier gateway failure still wins
                    // over a pipeline success.
                    return Merge($"{outcome.SmtpCode} {outcome.SmtpEnhancedCode} {outcome.SmtpMessage}");
                }
                catch (Exception ex) when (IsLocalFailure(ex, ct) && !IsTransportOrProtocolFailure(ex))
                {
                    // Exceptions that pass both checks are recorded and answered with the
                    // temporary failure reply; all others propagate and end the session.
                    RecordLocalFailure(ex, "DATA", remoteIp, authenticated?.Name, sessionId);
                    return TempLocalFailureReply;
                }
            }
        }
        finally
        {
            // Releases whatever is current: the filters, the reader (the TLS one after STARTTLS)
            // and the SslStream when TLS is active; a plaintext network stream is not disposed
            // here.
            if (filters is not null) await filters.DisposeAsync().ConfigureAwait(false);
            await reader.CompleteAsync().ConfigureAwait(false);
            if (stream is System.Net.Security.SslStream ssl) await ssl.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The client's network stream. Every read that brings bytes starts the session's idle
    /// deadline again, so only a silent client runs into it.
    /// </summary>
    private sealed class IdleDeadlineStream(Stream inner, Action onBytesRead) : Stream
    {
        public override bool CanRead => inner.CanRead;
        /// <summary>
        /// The wrapper never seeks; Length, Position, Seek and SetLength all throw.
        /// </summary>
        public override bool CanSeek => false;
        public override bool CanWrite => inner.CanWrite;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() => inner.Flush();
        public override Task FlushAsync(CancellationToken cancellationToken) => inner.FlushAsync(cancellationToken);
        public override int Read(byte[] buffer, int offset, int count) => Seen(inner.Read(buffer, offset, count));
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
            => Seen(await inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false));
        /// <summary>
        /// Writes pass straight through without calling onBytesRead, so the server's own output
        /// never extends the idle deadline.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => inner.WriteAsync(buffer, offset, count, cancellationToken);
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
            => inner.WriteAsync(buffer, cancellationToken);
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        /// <summary>
        /// Only reads that return bytes restart the deadline; a zero-byte read, the end of the
        /// stream, does not.
        /// </summary>
        private int Seen(int read)
        {
            if (read > 0) onBytesRead();
            return read;
        }
    }
}
