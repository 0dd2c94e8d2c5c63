/*
 * Runs one IMAP connection from accept to close. It unwraps a trusted proxy header, optionally
 * starts TLS, then reads tagged commands in a loop through a pipe reader and writer that are
 * replaced after STARTTLS. Local functions share the session state: the authenticated principal,
 * the selected mailbox and its writable flag, and map, the UID/flags snapshot whose positions give
 * the sequence numbers, re-read after changes. Commands allowed before login are handled in the
 * main switch, and all others go to RunAuthenticatedCommandAsync. Every output line goes through
 * SendAsync, whose semaphore keeps the IDLE watcher's and the streamed FETCH writes from
 * interleaving.
 */
using System.Buffers;
using System.Globalization;
using System.IO.Pipelines;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using Evribex.Core.Diagnostics;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Auth;
using Evribex.Protocols.Smtp;
using Evribex.Protocols.Transport;

namespace Evribex.Protocols.Imap;

public sealed partial class ImapServerService
{
    /// <summary>
    /// Used for protocol trace events and as the protocol name given to the proxy reader.
    /// </summary>
    private const string Protocol = "IMAP";

    /// <summary>
    /// One IMAP4rev1 session (RFC 3501/9051): greeting, STARTTLS, LOGIN/AUTHENTICATE, then the
    /// mailbox commands (LIST/LSUB, STATUS, SELECT/EXAMINE, FETCH, SEARCH, STORE, EXPUNGE, CLOSE,
    /// IDLE) and their UID forms, answered through the helpers of this class.
    /// </summary>
    private async Task RunImapSessionAsync(TcpClient client, IPAddress remoteIp, string sessionId, bool implicitTls, CancellationToken ct)
    {
        // activeStream is replaced twice at most: by the proxy-unwrapped stream, then by the TLS
        // stream. All later pipes are built on it.
        Stream activeStream = client.GetStream();
        (activeStream, var effectiveIp, _) = await ProxyProtocolReader
            .UnwrapIfTrustedAsync(activeStream, remoteIp, _clusterOptions?.Value, ct, protocolName: Protocol)
            .ConfigureAwait(false);
        // From here on remoteIp is the client address taken from a trusted proxy header, so
        // authentication and traces see the real client.
        remoteIp = effectiveIp;
        var ipText = remoteIp.ToString();
        var isTls = false;
        if (implicitTls)
        {
            var ssl = await UpgradeToTlsAsync(activeStream, ct).ConfigureAwait(false);
            // A failed implicit-TLS handshake ends the session without any greeting.
            if (ssl is null) return;
            activeStream = ssl;
            isTls = true;
        }

        // leaveOpen lets STARTTLS complete these pipes and still hand the same stream to the TLS
        // upgrade.
        var reader = PipeReader.Create(activeStream, new StreamPipeReaderOptions(leaveOpen: true));
        var writer = PipeWriter.Create(activeStream, new StreamPipeWriterOptions(leaveOpen: true));
        // Serialises writes from the command loop, the IDLE watcher and the streamed FETCH
        // responses, so lines never interleave on the wire.
        using var writeLock = new SemaphoreSlim(1, 1);

        async Task SendAsync(string line)
        {
            await writeLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Every response line gets its CRLF here and is flushed at once, so callers pass
                // bare lines.
                await writer.WriteAsync(Encoding.UTF8.GetBytes(line + "\r\n"), ct).ConfigureAwait(false);
                await writer.FlushAsync(ct).ConfigureAwait(false);
            }
            finally { writeLock.Release(); }
            // The trace is published after the lock is released, so a slow subscriber does not
            // hold up other writers.
            _eventBus.Publish(new LiveProtocolTraceEvent(Protocol, ipText, sessionId, "S:", line));
        }

        async Task<string?> ChallengeAsync(string challenge)
        {
            // The continuation is sent as "+ " plus the challenge, and the client's answer is read
            // as one CRLF line of at most 32768 bytes.
            await SendAsync("+ " + challenge).ConfigureAwait(false);
            var answer = await EsmtpServerService.ReadCrLfLineAsync(reader, 32768, ct).ConfigureAwait(false);
            return answer;
        }

        // Computed on every call because isTls changes. For example, a plaintext connection with
        // RequireTlsForAuth advertises STARTTLS and LOGINDISABLED instead of any AUTH= mechanism.
        string Capabilities() =>
            "CAPABILITY IMAP4rev1 IMAP4rev2 LITERAL+ SASL-IR IDLE NAMESPACE ID ENABLE UIDPLUS MOVE ACL CONDSTORE QRESYNC SPECIAL-USE LIST-EXTENDED LIST-STATUS"
            + (isTls ? string.Empty : " STARTTLS")
            + (isTls || !_opts.RequireTlsForAuth
                ? " " + string.Join(' ', new SaslServer(_authenticator).Mechanisms("imap", true).Select(m => "AUTH=" + m))
                : " LOGINDISABLED");

        // The greeting carries the capability list in its OK code, which saves the client a
        // CAPABILITY round trip.
        await SendAsync($"* OK [{Capabilities()}] {_opts.ServerHostName} evribex IMAP ready").ConfigureAwait(false);

        Principal? user = null;
        Mailbox? selected = null;
        var selectedWritable = false;
        // Position i of map is message sequence number i + 1; SELECT, NOOP/CHECK, STORE, EXPUNGE,
        // MOVE, APPEND and IDLE events re-read it.
        IReadOnlyList<MessageUidFlags> map = Array.Empty<MessageUidFlags>();
        // Counts failed logins and unknown commands; the loop compares it with
        // MaxLocalFailuresPerSession before each read.
        var localFailures = 0;
        string? clientInfo = null;

        async Task RefreshMapAsync()
        {
            // Does nothing when no mailbox is selected, so commands can call it unconditionally.
            if (selected is not null)
                map = await _mailStore.ListMessageUidFlagsAsync(selected.Id, ct).ConfigureAwait(false);
        }

        // The indices (0-based) of the selected messages a sequence set or UID set names.
        List<int> ResolveIndices(string set, bool byUid)
        {
            // For example, with map UIDs [3, 7, 9], "UID 5:9" gives indices 1 and 2, and the
            // sequence set "2:3" gives the same. Numbers in the ranges that match no message are
            // simply skipped.
            var result = new List<int>();
            // An empty mailbox yields no indices, so FETCH, STORE, COPY and MOVE on it touch
            // nothing.
            if (map.Count == 0) return result;
            // ParseSequenceSet receives the last map entry's UID, or the message count, as its
            // upper value.
            var ranges = ParseSequenceSet(set, byUid ? map[^1].Uid : map.Count);
            for (var i = 0; i < map.Count; i++)
            {
                var key = byUid ? map[i].Uid : i + 1;
                if (ranges.Any(r => key >= r.lo && key <= r.hi)) result.Add(i);
            }
            return result;
        }

        async Task CompleteLoginAsync(string tag, ProtocolAuthResult auth)
        {
            if (!auth.Succeeded || auth.Principal is null)
            {
                // Every failed login attempt counts toward the per-session failure limit; the
                // authenticator's own message is preferred in the reply.
                localFailures++;
                await SendAsync($"{tag} NO [AUTHENTICATIONFAILED] {auth.ClientMessage ?? "Authentication failed"}").ConfigureAwait(false);
                return;
            }
            user = auth.Principal;
            await SendAsync($"{tag} OK [{Capabilities()}] Logged in").ConfigureAwait(false);
        }

        // At least one minute; a configured value of 0 still gives one minute.
        var idleTimeout = TimeSpan.FromMinutes(Math.Max(1, _opts.SessionIdleTimeoutMinutes));
        while (!ct.IsCancellationRequested)
        {
            // The check runs before each read, so the BYE follows the tagged reply to the command
            // that reached the limit.
            if (localFailures >= MaxLocalFailuresPerSession)
            {
                await SendAsync("* BYE Too many failed commands").ConfigureAwait(false);
                return;
            }

            ImapCommandReadResult read;
            using (var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The linked token lets client inactivity cancel only this read. The catch filter
                // below tells an idle timeout apart from cancellation of the whole service.
                readCts.CancelAfter(idleTimeout);
                try
                {
                    // Whether the session is authenticated is passed to the reader along with
                    // SendAsync, which it uses to write literal continuations.
                    read = await ImapRfcExtensions.ReadCommandWithLiteralsAsync(reader, SendAsync, user is not null, readCts.Token)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    await SendAsync("* BYE Idle timeout").ConfigureAwait(false);
                    return;
                }
            }
            // End of stream closes the session without a BYE.
            if (read.Status == ImapLiteralReadStatus.Eof) return;
            if (read.Status != ImapLiteralReadStatus.Ok)
            {
                // Other literal errors get BAD with the command's tag when it was read, otherwise
                // untagged.
                await SendAsync($"{read.Tag ?? "*"} BAD {read.ErrorMessage ?? "Invalid literal"}").ConfigureAwait(false);
                // A refused non-synchronizing literal's bytes are already on the wire and cannot be
                // told apart from commands, so the session ends.
                if (read.Status is ImapLiteralReadStatus.BadSyntaxMinus or ImapLiteralReadStatus.TooBigNonSync)
                {
                    await SendAsync("* BYE Literal refused").ConfigureAwait(false);
                    return;
                }
                continue;
            }

            var line = read.CommandLine;
            var (tag, rest) = SplitFirstToken(line);
            var (command, args) = SplitFirstToken(rest);
            // Upper-casing makes command matching case-insensitive; arguments keep their case.
            command = command.ToUpperInvariant();
            // Credentials (LOGIN arguments, a SASL initial response) never reach the trace.
            _eventBus.Publish(new LiveProtocolTraceEvent(Protocol, ipText, sessionId, "C:",
                command is "LOGIN" or "AUTHENTICATE" ? $"{tag} {command} ***" : line));
            // A line without a tag is traced but gets no response.
            if (tag.Length == 0) continue;
            var byUid = false;
            // For example, "a1 UID FETCH 1:4 FLAGS" sets byUid, and command becomes FETCH with
            // args "1:4 FLAGS".
            if (command == "UID")
            {
                byUid = true;
                (command, args) = SplitFirstToken(args);
                command = command.ToUpperInvariant();
            }

            switch (command)
            {
                case "CAPABILITY":
                    await SendAsync("* " + Capabilities()).ConfigureAwait(false);
                    await SendAsync($"{tag} OK CAPABILITY completed").ConfigureAwait(false);
                    break;

                case "NOOP":
                case "CHECK":
                    await RefreshMapAsync().ConfigureAwait(false);
                    // EXISTS is reported from the re-read map only when a mailbox is selected.
                    if (selected is not null) await SendAsync($"* {map.Count} EXISTS").ConfigureAwait(false);
                    await SendAsync($"{tag} OK {command} completed").ConfigureAwait(false);
                    break;

                case "LOGOUT":
                    await SendAsync("* BYE Logging out").ConfigureAwait(false);
                    await SendAsync($"{tag} OK LOGOUT completed").ConfigureAwait(false);
                    return;

                case "ID":
                    // The raw ID argument text is kept and passed to the authenticator on later
                    // logins; an empty argument or NIL clears it.
                    clientInfo = args.Length > 0 && args != "NIL" ? args : null;
                    await SendAsync("* ID (\"name\" \"evribex\")").ConfigureAwait(false);
                    await SendAsync($"{tag} OK ID completed").ConfigureAwait(false);
                    break;

                case "ENABLE":
                    // Of the requested extensions, those this server implements are reported enabled.
                    await SendAsync("* ENABLED" + string.Concat(TokenizeImapArgs(args)
                        .Where(e => e.Equals("CONDSTORE", StringComparison.OrdinalIgnoreCase) || e.Equals("QRESYNC", StringComparison.OrdinalIgnoreCase))
                        .Select(e => " " + e.ToUpperInvariant()))).ConfigureAwait(false);
                    await SendAsync($"{tag} OK ENABLE completed").ConfigureAwait(false);
                    break;

                case "NAMESPACE":
                    await SendAsync("* NAMESPACE ((\"\" \"/\")) ((\"Other Users/\" \"/\")) ((\"Shared/\" \"/\"))").ConfigureAwait(false);
                    await SendAsync($"{tag} OK NAMESPACE completed").ConfigureAwait(false);
                    break;

                case "STARTTLS":
                    if (isTls)
                    {
                        await SendAsync($"{tag} BAD TLS already active").ConfigureAwait(false);
                        break;
                    }
                    await SendAsync($"{tag} OK Begin TLS negotiation now").ConfigureAwait(false);
                    // Completing the old pipes drops any plaintext they still buffer, so nothing
                    // read before the handshake is treated as a command afterwards.
                    await reader.CompleteAsync().ConfigureAwait(false);
                    await writer.CompleteAsync().ConfigureAwait(false);
                    var upgraded = await UpgradeToTlsAsync(activeStream, ct).ConfigureAwait(false);
                    // A failed handshake ends the session, since the stream's state is unknown.
                    if (upgraded is null) return;
                    activeStream = upgraded;
                    isTls = true;
                    // The local functions capture reader and writer as variables, so SendAsync and
                    // the literal reads use the new TLS pipes after this reassignment.
                    reader = PipeReader.Create(activeStream, new StreamPipeReaderOptions(leaveOpen: true));
                    writer = PipeWriter.Create(activeStream, new StreamPipeWriterOptions(leaveOpen: true));
                    break;

                case "LOGIN":
                {
                    if (user is not null) { await SendAsync($"{tag} BAD Already authenticated").ConfigureAwait(false); break; }
                    // Refusing LOGIN without TLS does not count as a failure.
                    if (!isTls && _opts.RequireTlsForAuth)
                    {
                        await SendAsync($"{tag} NO [PRIVACYREQUIRED] LOGIN requires TLS, use STARTTLS or port 993").ConfigureAwait(false);
                        break;
                    }
                    // Exactly two tokens (user and password) are required, quoted or atoms.
                    var parts = TokenizeImapArgs(args);
                    if (parts.Count != 2) { await SendAsync($"{tag} BAD LOGIN needs user and password").ConfigureAwait(false); break; }
                    var auth = await _authenticator.AuthenticateCredentialsWithClientAsync(parts[0], parts[1], "imap", remoteIp, clientInfo, ct)
                        .ConfigureAwait(false);
                    await CompleteLoginAsync(tag, auth).ConfigureAwait(false);
                    break;
                }

                case "AUTHENTICATE":
                {
                    if (user is not null) { await SendAsync($"{tag} BAD Already authenticated").ConfigureAwait(false); break; }
                    // The second part, when present, is the SASL initial response sent with the
                    // command.
                    var parts = args.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 0) { await SendAsync($"{tag} BAD AUTHENTICATE needs a mechanism").ConfigureAwait(false); break; }
                    var sasl = new SaslServer(_authenticator);
                    var secretsAllowed = isTls || !_opts.RequireTlsForAuth;
                    // A mechanism offered only over TLS gets PRIVACYREQUIRED rather than
                    // "unsupported", so the client knows to start TLS.
                    if (!sasl.IsOffered(parts[0], "imap", secretsAllowed))
                    {
                        await SendAsync(!secretsAllowed && sasl.IsOffered(parts[0], "imap", secretsAllowed: true)
                            ? $"{tag} NO [PRIVACYREQUIRED] Authentication requires TLS"
                            : $"{tag} NO Unsupported SASL mechanism").ConfigureAwait(false);
                        break;
                    }
                    var outcome = await sasl.AuthenticateAsync(parts[0], parts.Length > 1 ? parts[1].Trim() : null,
                        ChallengeAsync, "imap", "imap", remoteIp, clientInfo, ct).ConfigureAwait(false);
                    // Disconnect ends the session; cancellation and malformed responses answer BAD
                    // without counting a failure, while a real authentication failure is counted
                    // in CompleteLoginAsync.
                    if (outcome.Failure == SaslFailure.Disconnected) return;
                    if (outcome.Failure == SaslFailure.Cancelled) { await SendAsync($"{tag} BAD Authentication cancelled").ConfigureAwait(false); break; }
                    if (outcome.Failure == SaslFailure.Malformed) { await SendAsync($"{tag} BAD Invalid SASL response").ConfigureAwait(false); break; }
                    await CompleteLoginAsync(tag, outcome.Result!).ConfigureAwait(false);
                    break;
                }

                default:
                    if (user is null)
                    {
                        // Any command not handled above is refused before login and counts toward
                        // the failure limit.
                        localFailures++;
                        await SendAsync($"{tag} BAD Command {command} unknown or not allowed before authentication").ConfigureAwait(false);
                        break;
                    }
                    await RunAuthenticatedCommandAsync(tag, command, args, byUid).ConfigureAwait(false);
                    break;
            }
        }

        async Task RunAuthenticatedCommandAsync(string tag, string command, string args, bool byUid)
        {
            // Only reached with user set, which is why its uses below carry the null-forgiving
            // operator.
            switch (command)
            {
                case "LIST":
                case "LSUB":
                {
                    // RETURN options are removed first, so the reference and patterns are parsed
                    // from what is left.
                    var returnOptions = ImapRfcExtensions.ExtractListReturnOptions(args, out var remaining);
                    var (reference, patterns) = ImapRfcExtensions.ParseListReferenceAndPatterns(remaining);
                    var folders = await _mailStore.ListMailboxesAsync(user!.Id, ct).ConfigureAwait(false);
                    foreach (var pattern in patterns)
                    {
                        if (pattern.Length == 0)
                        {
                            // An empty pattern only asks for the hierarchy delimiter, which is
                            // always "/".
                            await SendAsync($"* {command} (\\Noselect) \"/\" \"\"").ConfigureAwait(false);
                            continue;
                        }
                        // The reference is prefixed to each pattern before matching against the
                        // user's own folder names.
                        var full = (reference ?? string.Empty) + pattern;
                        foreach (var box in folders.Where(b => MatchesImapMailboxPattern(b.Name, full)))
                        {
                            if (command == "LSUB" && !box.IsSubscribed) continue;
                            var attrs = new List<string>();
                            // \Subscribed is reported only when the client asked for RETURN
                            // (SUBSCRIBED).
                            if (box.IsSubscribed && returnOptions.ReturnSubscribed) attrs.Add("\\Subscribed");
                            // Children are found by scanning all of the user's folders for this
                            // one's id as ParentId.
                            attrs.Add(folders.Any(b => b.ParentId == box.Id) ? "\\HasChildren" : "\\HasNoChildren");
                            var special = GetSpecialUseImapFlag(box.SpecialUse);
                            if (!string.IsNullOrEmpty(special)) attrs.Add(special);
                            await SendAsync($"* {command} ({string.Join(' ', attrs)}) \"/\" \"{EscapeQuoted(box.Name)}\"").ConfigureAwait(false);
                            // With LIST-STATUS, a STATUS line follows each folder's LIST line.
                            if (returnOptions.StatusItems.Count > 0)
                                await SendAsync(ImapRfcExtensions.FormatStatusLine(box.Name, box, returnOptions.StatusItems))
                                    .ConfigureAwait(false);
                        }
                        // Shared folders from other owners are appended per pattern only when
                        // share access is configured.
                        if (_shareAccess != null)
                            foreach (var sharedLine in await ImapSharedMailboxes.BuildListLinesAsync(_shareAccess, _mailStore, user, command, reference, pattern, ct).ConfigureAwait(false))
                                await SendAsync(sharedLine).ConfigureAwait(false);
                    }
                    await SendAsync($"{tag} OK {command} completed").ConfigureAwait(false);
                    break;
                }

                case "STATUS":
                {
                    var (nameToken, itemsRaw) = SplitMailboxArgument(args);
                    // The ACL-aware lookup lets STATUS reach shared folders and echo the name as
                    // the client wrote it.
                    var (box, shownAs, _, _) = await ResolveMailboxForAclAsync(user!, nameToken, ct).ConfigureAwait(false);
                    if (box is null) { await SendAsync($"{tag} NO [NONEXISTENT] No such mailbox").ConfigureAwait(false); break; }
                    var items = ImapRfcExtensions.ParseStatusItems(itemsRaw);
                    await SendAsync(ImapRfcExtensions.FormatStatusLine(shownAs, box, items)).ConfigureAwait(false);
                    await SendAsync($"{tag} OK STATUS completed").ConfigureAwait(false);
                    break;
                }

                case "SELECT":
                case "EXAMINE":
                {
                    var selectArgs = ImapRfcExtensions.ParseSelectArgs(args);
                    if (!string.IsNullOrEmpty(selectArgs.SyntaxError)) { await SendAsync($"{tag} BAD {selectArgs.SyntaxError}").ConfigureAwait(false); break; }
                    // Selection is cleared before the lookup, so a failed SELECT leaves no mailbox
                    // selected.
                    selected = null;
                    var (box, _, writable, permissions) = await ResolveMailboxForAclAsync(user!, selectArgs.MailboxName, ct).ConfigureAwait(false);
                    if (box is null) { await SendAsync($"{tag} NO [NONEXISTENT] No such mailbox").ConfigureAwait(false); break; }
                    selected = box;
                    // EXAMINE is always read-only; SELECT is writable when the folder is owned and
                    // writable, or shared with Write permission.
                    selectedWritable = command == "SELECT" && (writable || permissions.HasFlag(SharePermissions.Write));
                    await RefreshMapAsync().ConfigureAwait(false);
                    await SendAsync("* FLAGS (\\Answered \\Flagged \\Deleted \\Seen \\Draft)").ConfigureAwait(false);
                    await SendAsync($"* {map.Count} EXISTS").ConfigureAwait(false);
                    // RECENT is always reported as 0.
                    await SendAsync("* 0 RECENT").ConfigureAwait(false);
                    var firstUnseen = map.Select((m, i) => (m, i)).FirstOrDefault(x => !x.m.Flags.HasFlag(MessageFlags.Seen));
                    // FirstOrDefault gives index 0 when every message is seen, so the second test
                    // re-checks that message. For example, with all messages seen no UNSEEN line
                    // is sent.
                    if (map.Count > 0 && !map[firstUnseen.i].Flags.HasFlag(MessageFlags.Seen))
                        await SendAsync($"* OK [UNSEEN {firstUnseen.i + 1}] First unseen").ConfigureAwait(false);
                    await SendAsync($"* OK [UIDVALIDITY {box.UidValidity}] UIDs valid").ConfigureAwait(false);
                    await SendAsync($"* OK [UIDNEXT {box.UidNext}] Predicted next UID").ConfigureAwait(false);
                    await SendAsync($"* OK [HIGHESTMODSEQ {box.HighestModSeq}] Highest").ConfigureAwait(false);
                    // RFC 7162 QRESYNC: with a matching UIDVALIDITY the client learns which of its
                    // known UIDs are gone and which messages changed since its mod-sequence.
                    if (selectArgs.Qresync is { } qresync && qresync.UidValidity == box.UidValidity)
                    {
                        var present = map.Select(m => m.Uid).ToHashSet();
                        // QRESYNC applies only when the client's UIDVALIDITY matches; without a
                        // known-UID set, no VANISHED line is possible.
                        var known = string.IsNullOrEmpty(qresync.KnownUidSet)
                            ? []
                            : ParseSequenceSet(qresync.KnownUidSet, box.UidNext - 1);
                        // Ranges are capped at UidNext - 1. For example, known "1:10" with UidNext
                        // 8 and present UIDs {2, 5} gives vanished 1, 3, 4, 6, 7.
                        var vanished = known.SelectMany(r => LongRange(r.lo, Math.Min(r.hi, box.UidNext - 1))).Where(u => !present.Contains(u)).ToList();
                        if (vanished.Count > 0)
                            await SendAsync("* VANISHED (EARLIER) " + ImapRfcExtensions.FormatCompressedUidSet(vanished)).ConfigureAwait(false);
                        await foreach (var (index, meta) in ImapSelectedMailboxIndex.StreamAsync(_mailStore, box.Id, map,
                            ImapSelectedMailboxIndex.SpansFromIndices(Enumerable.Range(0, map.Count).ToList()), 500, ct).ConfigureAwait(false))
                        {
                            // Every message is scanned, and those changed after the client's
                            // mod-sequence are sent with FLAGS and MODSEQ.
                            if (meta.ModSeq > qresync.LastKnownModSeq)
                                await SendFetchResponseStreamedAsync(writer, writeLock, index, meta, "FLAGS", ct, forceModSeq: true).ConfigureAwait(false);
                        }
                    }
                    await SendAsync(selectedWritable
                        ? "* OK [PERMANENTFLAGS (\\Answered \\Flagged \\Deleted \\Seen \\Draft \\*)] Limited"
                        : "* OK [PERMANENTFLAGS ()] Read-only").ConfigureAwait(false);
                    await SendAsync($"{tag} OK [{(selectedWritable ? "READ-WRITE" : "READ-ONLY")}] {command} completed").ConfigureAwait(false);
                    break;
                }

                case "CLOSE":
                case "UNSELECT":
                    // CLOSE expunges silently and only on a writable selection; UNSELECT never
                    // expunges. Both clear the selection and the map.
                    if (selected is null) { await SendAsync($"{tag} BAD No mailbox selected").ConfigureAwait(false); break; }
                    if (command == "CLOSE" && selectedWritable) await ExpungeAsync(silent: true).ConfigureAwait(false);
                    selected = null;
                    map = Array.Empty<MessageUidFlags>();
                    await SendAsync($"{tag} OK {command} completed").ConfigureAwait(false);
                    break;

                case "EXPUNGE":
                    if (selected is null) { await SendAsync($"{tag} BAD No mailbox selected").ConfigureAwait(false); break; }
                    if (!selectedWritable) { await SendAsync($"{tag} NO [READ-ONLY] Mailbox is read-only").ConfigureAwait(false); break; }
                    await ExpungeAsync(silent: false).ConfigureAwait(false);
                    await SendAsync($"{tag} OK EXPUNGE completed").ConfigureAwait(false);
                    break;

                case "FETCH":
                {
                    if (selected is null) { await SendAsync($"{tag} BAD No mailbox selected").ConfigureAwait(false); break; }
                    // The first token is the set, and the rest is the item spec with any modifiers
                    // such as CHANGEDSINCE.
                    var (set, specRaw) = SplitFirstToken(args);
                    var fetchArgs = ImapRfcExtensions.ParseFetchSpecAndModifiers(specRaw);
                    if (!string.IsNullOrEmpty(fetchArgs.SyntaxError)) { await SendAsync($"{tag} BAD {fetchArgs.SyntaxError}").ConfigureAwait(false); break; }
                    var indices = ResolveIndices(set, byUid);
                    await foreach (var (index, meta) in ImapSelectedMailboxIndex.StreamAsync(_mailStore, selected.Id, map,
                        ImapSelectedMailboxIndex.SpansFromIndices(indices), 500, ct).ConfigureAwait(false))
                    {
                        // With CHANGEDSINCE, messages at or below the given mod-sequence are
                        // skipped and the rest always include MODSEQ.
                        if (fetchArgs.ChangedSince is { } since && meta.ModSeq <= since) continue;
                        await SendFetchResponseStreamedAsync(writer, writeLock, index, meta, fetchArgs.ItemsSpec, ct,
                            forceModSeq: fetchArgs.ChangedSince is not null).ConfigureAwait(false);
                    }
                    await SendAsync($"{tag} OK {(byUid ? "UID " : string.Empty)}FETCH completed").ConfigureAwait(false);
                    break;
                }

                case "SEARCH":
                {
                    if (selected is null) { await SendAsync($"{tag} BAD No mailbox selected").ConfigureAwait(false); break; }
                    // The token limit is checked before any search work starts.
                    if (CountImapSearchTokens(args) > MaxSearchTokens)
                    {
                        await SendAsync($"{tag} NO [LIMIT] SEARCH program has more than {MaxSearchTokens} tokens").ConfigureAwait(false);
                        break;
                    }
                    var hits = await ExecuteImapSearchAsync(user!.Id, selected.Id, map, args, byUid, ct).ConfigureAwait(false);
                    // An empty result is still sent as a bare "* SEARCH" line.
                    await SendAsync("* SEARCH" + string.Concat(hits.Select(h => " " + h.ToString(CultureInfo.InvariantCulture)))).ConfigureAwait(false);
                    await SendAsync($"{tag} OK {(byUid ? "UID " : string.Empty)}SEARCH completed").ConfigureAwait(false);
                    break;
                }

                case "STORE":
                {
                    if (selected is null) { await SendAsync($"{tag} BAD No mailbox selected").ConfigureAwait(false); break; }
                    if (!selectedWritable) { await SendAsync($"{tag} NO [READ-ONLY] Mailbox is read-only").ConfigureAwait(false); break; }
                    var (set, storeRest) = SplitFirstToken(args);
                    var (item, flagsRaw) = SplitFirstToken(storeRest);
                    item = item.ToUpperInvariant();
                    // For example, "+FLAGS.SILENT" sets mode '+' and suppresses the FETCH replies,
                    // while "FLAGS" replaces the flags.
                    var silent = item.EndsWith(".SILENT", StringComparison.Ordinal);
                    var mode = item.StartsWith('+') ? '+' : item.StartsWith('-') ? '-' : '=';
                    // Any item whose name after the sign starts with FLAGS is accepted.
                    if (!item.TrimStart('+', '-').StartsWith("FLAGS", StringComparison.Ordinal))
                    {
                        await SendAsync($"{tag} BAD Unknown STORE item").ConfigureAwait(false);
                        break;
                    }
                    var (flags, keywords) = ParseImapFlagList(flagsRaw);
                    var indices = ResolveIndices(set, byUid);
                    var updates = new List<(int Index, MailMessageMeta Meta)>();
                    // All metadata is gathered before any update, so every write runs after the
                    // stream has been read to its end.
                    await foreach (var entry in ImapSelectedMailboxIndex.StreamAsync(_mailStore, selected.Id, map,
                        ImapSelectedMailboxIndex.SpansFromIndices(indices), 500, ct).ConfigureAwait(false))
                        updates.Add(entry);
                    foreach (var (index, meta) in updates)
                    {
                        // For example, a message with \Seen under "-FLAGS (\Seen)" ends with no
                        // flags. In '=' mode the keyword list is replaced as well.
                        var newFlags = mode switch
                        {
                            '+' => meta.Flags | flags,
                            '-' => meta.Flags & ~flags,
                            _ => flags,
                        };
                        var newKeywords = mode switch
                        {
                            '+' => meta.Keywords.Union(keywords, StringComparer.OrdinalIgnoreCase).ToArray(),
                            '-' => meta.Keywords.Except(keywords, StringComparer.OrdinalIgnoreCase).ToArray(),
                            _ => keywords,
                        };
                        await _mailStore.UpdateMessageFlagsAsync(meta.Id, newFlags, newKeywords, ct).ConfigureAwait(false);
                        if (!silent)
                            await SendAsync($"* {index} FETCH (UID {meta.Uid} FLAGS ({FormatImapFlags(newFlags, newKeywords)}))").ConfigureAwait(false);
                    }
                    // The map is re-read so later sequence numbers and NOOP counts reflect the new
                    // flags.
                    await RefreshMapAsync().ConfigureAwait(false);
                    await SendAsync($"{tag} OK {(byUid ? "UID " : string.Empty)}STORE completed").ConfigureAwait(false);
                    break;
                }

                case "IDLE":
                {
                    if (selected is null) { await SendAsync($"{tag} BAD No mailbox selected").ConfigureAwait(false); break; }
                    await SendAsync("+ idling").ConfigureAwait(false);
                    // The watcher reports arrivals and flag changes in the selected mailbox by
                    // refreshing the map and sending EXISTS through the locked SendAsync.
                    var watchedId = selected.Id;
                    using var idleCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    var watcher = Task.Run(async () =>
                    {
                        try
                        {
                            await foreach (var _ in _eventBus.SubscribeAsync(e =>
                                e is MessageArrivedEvent arrived && arrived.MailboxId == watchedId
                                || e is MessageFlagsChangedEvent changed && changed.MailboxId == watchedId, idleCts.Token).ConfigureAwait(false))
                            {
                                await RefreshMapAsync().ConfigureAwait(false);
                                await SendAsync($"* {map.Count} EXISTS").ConfigureAwait(false);
                            }
                        }
                        catch (OperationCanceledException) { }
                    }, idleCts.Token);
                    // The client's next line must be DONE. This read uses only the session token,
                    // so the idle timeout does not apply while idling.
                    var done = await EsmtpServerService.ReadCrLfLineAsync(reader, 32768, ct).ConfigureAwait(false);
                    // The watcher is cancelled and awaited before the tagged reply, so no EXISTS
                    // line can follow it.
                    await idleCts.CancelAsync().ConfigureAwait(false);
                    try { await watcher.ConfigureAwait(false); } catch (OperationCanceledException) { }
                    // A disconnect during IDLE ends the session.
                    if (done is null) return;
                    await SendAsync(done.Trim().Equals("DONE", StringComparison.OrdinalIgnoreCase)
                        ? $"{tag} OK IDLE terminated"
                        : $"{tag} BAD Expected DONE").ConfigureAwait(false);
                    break;
                }

                case "CREATE":
                {
                    // A trailing '/' is dropped, and an empty name, INBOX or an existing folder of
                    // the user is refused.
                    var name = TokenizeImapArgs(args).FirstOrDefault()?.TrimEnd('/') ?? string.Empty;
                    if (name.Length == 0 || name.Equals("INBOX", StringComparison.OrdinalIgnoreCase)
                        || await ResolveMailboxAsync(user!.Id, name, ct).ConfigureAwait(false) is not null)
                    {
                        await SendAsync($"{tag} NO [ALREADYEXISTS] Mailbox exists or name is invalid").ConfigureAwait(false);
                        break;
                    }
                    // The parent is the folder named by the part before the last '/'. For example,
                    // "Work/Projects/A" gets "Work/Projects" as parent if it exists; otherwise it
                    // is created without a parent under its full name.
                    var slash = name.LastIndexOf('/');
                    var parent = slash > 0 ? await ResolveMailboxAsync(user.Id, name[..slash], ct).ConfigureAwait(false) : null;
                    await _mailStore.UpsertMailboxAsync(new Mailbox { PrincipalId = user.Id, Name = name, ParentId = parent?.Id }, ct).ConfigureAwait(false);
                    await SendAsync($"{tag} OK CREATE completed").ConfigureAwait(false);
                    break;
                }

                case "SUBSCRIBE":
                case "UNSUBSCRIBE":
                {
                    // Subscription works only on the user's own folders, found by
                    // ResolveMailboxAsync.
                    var box = await ResolveMailboxAsync(user!.Id, TokenizeImapArgs(args).FirstOrDefault() ?? string.Empty, ct).ConfigureAwait(false);
                    if (box is null) { await SendAsync($"{tag} NO [NONEXISTENT] No such mailbox").ConfigureAwait(false); break; }
                    await _mailStore.UpsertMailboxAsync(box with { IsSubscribed = command == "SUBSCRIBE" }, ct).ConfigureAwait(false);
                    await SendAsync($"{tag} OK {command} completed").ConfigureAwait(false);
                    break;
                }

                case "APPEND":
                {
                    // The message literal is left unread by the command reader (IsAppendBodyLiteralPosition),
                    // so it is read here within the connection's literal budget.
                    if (!ImapRfcExtensions.TryParseTrailingLiteral(args, out var braceIndex, out var size, out var nonSync))
                    {
                        await SendAsync($"{tag} BAD APPEND needs a message literal").ConfigureAwait(false);
                        break;
                    }
                    // A literal that is too big is refused. A non-synchronizing one ends the
                    // session, for the same reason as a refused non-synchronizing literal in the
                    // command loop.
                    if (size > _opts.MaxAppendBytes)
                    {
                        await SendAsync($"{tag} NO [TOOBIG] Message exceeds {_opts.MaxAppendBytes} bytes").ConfigureAwait(false);
                        if (nonSync) return;
                        break;
                    }
                    var appendArgs = TokenizeImapArgs(args[..braceIndex]);
                    var (target, _, targetWritable, _) = await ResolveMailboxForAclAsync(user!, appendArgs.FirstOrDefault() ?? string.Empty, ct).ConfigureAwait(false);
                    // For a synchronizing literal the target is checked before the continuation,
                    // so the client is never asked to send data that would be refused.
                    if (!nonSync)
                    {
                        if (target is null || !targetWritable)
                        {
                            await SendAsync($"{tag} NO [TRYCREATE] No such mailbox").ConfigureAwait(false);
                            break;
                        }
                        await SendAsync("+ Ready for literal data").ConfigureAwait(false);
                    }
                    // A non-synchronizing literal is already on its way, so its bytes are read
                    // before the target check; the rest of the line after it is then consumed.
                    var raw = await EsmtpServerService.ReadExactBytesAsync(reader, (int)size, ct, _opts.MaxAppendBytes).ConfigureAwait(false);
                    await EsmtpServerService.ReadCrLfLineAsync(reader, 64, ct).ConfigureAwait(false);
                    if (target is null || !targetWritable)
                    {
                        await SendAsync($"{tag} NO [TRYCREATE] No such mailbox").ConfigureAwait(false);
                        break;
                    }
                    var flagText = args[..braceIndex];
                    var open = flagText.IndexOf('(');
                    var close = open >= 0 ? flagText.IndexOf(')', open) : -1;
                    // Flags come from the first parenthesised group before the literal. For
                    // example, "Drafts (\Seen \Draft) {310}" gives Seen and Draft.
                    var (appendFlags, appendKeywords) = open >= 0 && close > open
                        ? ParseImapFlagList(flagText[(open + 1)..close])
                        : (MessageFlags.None, Array.Empty<string>());
                    MimeKit.MimeMessage mime;
                    try
                    {
                        // Invalid MIME is refused before anything is stored.
                        mime = await MimeKit.MimeMessage.LoadAsync(new MemoryStream(raw, writable: false), ct).ConfigureAwait(false);
                    }
                    catch (FormatException)
                    {
                        await SendAsync($"{tag} NO Message is not valid MIME").ConfigureAwait(false);
                        break;
                    }
                    var blob = await _blobStore.PutAsync(new MemoryStream(raw, writable: false), null, ct).ConfigureAwait(false);
                    var stored = await _deliveryPipeline.StoreAndIndexIntoMailboxAsync(user!, target, mime, raw, blob,
                        appendFlags, appendKeywords, null, ct).ConfigureAwait(false);
                    // The map is re-read only when the message went into the selected mailbox, so
                    // sequence numbers there stay current.
                    if (selected?.Id == target.Id) await RefreshMapAsync().ConfigureAwait(false);
                    await SendAsync($"{tag} OK [APPENDUID {target.UidValidity} {stored.Uid}] APPEND completed").ConfigureAwait(false);
                    break;
                }

                case "COPY":
                case "MOVE":
                {
                    if (selected is null) { await SendAsync($"{tag} BAD No mailbox selected").ConfigureAwait(false); break; }
                    var (set, targetName) = SplitFirstToken(args);
                    // The target is looked up among the user's own folders only. MOVE also needs a
                    // writable source, since it removes messages from it.
                    var target = await ResolveMailboxAsync(user!.Id, TokenizeImapArgs(targetName).FirstOrDefault() ?? string.Empty, ct).ConfigureAwait(false);
                    if (target is null) { await SendAsync($"{tag} NO [TRYCREATE] No such mailbox").ConfigureAwait(false); break; }
                    if (command == "MOVE" && !selectedWritable) { await SendAsync($"{tag} NO [READ-ONLY] Mailbox is read-only").ConfigureAwait(false); break; }
                    var indices = ResolveIndices(set, byUid);
                    // The per-command limit is applied to the resolved set before any message is
                    // touched.
                    if (indices.Count > MaxCopyMessagesPerCommand)
                    {
                        await SendAsync($"{tag} NO [LIMIT] At most {MaxCopyMessagesPerCommand} messages per {command}").ConfigureAwait(false);
                        break;
                    }
                    var sourceUids = new List<long>();
                    var targetUids = new List<long>();
                    var moved = new List<int>();
                    await foreach (var (index, meta) in ImapSelectedMailboxIndex.StreamAsync(_mailStore, selected.Id, map,
                        ImapSelectedMailboxIndex.SpansFromIndices(indices), 500, ct).ConfigureAwait(false))
                    {
                        MailMessageMeta placed;
                        if (command == "MOVE")
                        {
                            // MOVE is done by the store in one call, and the source index is kept
                            // for the EXPUNGE lines.
                            placed = await _mailStore.MoveMessageAsync(meta.Id, target.Id, ct).ConfigureAwait(false);
                            moved.Add(index);
                        }
                        else
                        {
                            await using var body = await _blobStore.OpenReadAsync(meta.BlobSha256Hex, ct).ConfigureAwait(false);
                            using var copy = new MemoryStream();
                            await body.CopyToAsync(copy, ct).ConfigureAwait(false);
                            var raw = copy.ToArray();
                            var mime = await MimeKit.MimeMessage.LoadAsync(new MemoryStream(raw, writable: false), ct).ConfigureAwait(false);
                            // COPY reuses the existing blob descriptor when there is one,
                            // otherwise it stores the body again. Flags, keywords, retention,
                            // internal date and spam score carry over.
                            var descriptor = await _mailStore.GetBlobDescriptorAsync(meta.BlobSha256Hex, ct).ConfigureAwait(false)
                                ?? await _blobStore.PutAsync(new MemoryStream(raw, writable: false), null, ct).ConfigureAwait(false);
                            placed = await _deliveryPipeline.StoreAndIndexIntoMailboxAsync(user, target, mime, raw, descriptor,
                                meta.Flags, meta.Keywords, meta.RetainUntilUtc, ct, meta.InternalDateUtc, meta.SpamScore).ConfigureAwait(false);
                        }
                        sourceUids.Add(meta.Uid);
                        targetUids.Add(placed.Uid);
                    }
                    // COPYUID is sent only when at least one message was copied or moved, with
                    // source and target UIDs in matching order.
                    var copyUid = sourceUids.Count > 0
                        ? $"[COPYUID {target.UidValidity} {ImapRfcExtensions.FormatCompressedUidSet(sourceUids)} {ImapRfcExtensions.FormatCompressedUidSet(targetUids)}] "
                        : string.Empty;
                    if (command == "MOVE")
                    {
                        // For MOVE, the UID mapping goes out as an untagged OK before the
                        // expunges, because the tagged reply follows them.
                        if (copyUid.Length > 0) await SendAsync("* OK " + copyUid.TrimEnd()).ConfigureAwait(false);
                        // Expunge responses go highest first, so each sequence number is still valid when sent.
                        foreach (var seq in moved.OrderByDescending(s => s))
                            await SendAsync($"* {seq} EXPUNGE").ConfigureAwait(false);
                        await RefreshMapAsync().ConfigureAwait(false);
                        await SendAsync($"{tag} OK {(byUid ? "UID " : string.Empty)}MOVE completed").ConfigureAwait(false);
                    }
                    else
                    {
                        await SendAsync($"{tag} OK {copyUid}{(byUid ? "UID " : string.Empty)}COPY completed").ConfigureAwait(false);
                    }
                    break;
                }

                case "MYRIGHTS":
                {
                    var name = TokenizeImapArgs(args).FirstOrDefault() ?? string.Empty;
                    var (box, shownAs, _, permissions) = await ResolveMailboxForAclAsync(user!, name, ct).ConfigureAwait(false);
                    if (box is null) { await SendAsync($"{tag} NO [NONEXISTENT] No such mailbox").ConfigureAwait(false); break; }
                    // The rights reported come from the permissions found by the ACL-aware lookup,
                    // so a shared folder shows the caller's share rights.
                    await SendAsync($"* MYRIGHTS \"{EscapeQuoted(shownAs)}\" {ImapRfcExtensions.MapSharePermissionsToAclRights(permissions)}").ConfigureAwait(false);
                    await SendAsync($"{tag} OK MYRIGHTS completed").ConfigureAwait(false);
                    break;
                }

                case "GETACL":
                case "SETACL":
                case "DELETEACL":
                {
                    var aclArgs = TokenizeImapArgs(args);
                    // ACLs are kept on the caller's own folders.
                    var box = await ResolveMailboxAsync(user!.Id, aclArgs.FirstOrDefault() ?? string.Empty, ct).ConfigureAwait(false);
                    if (box is null) { await SendAsync($"{tag} NO [NONEXISTENT] No such mailbox").ConfigureAwait(false); break; }
                    var acl = ImapRfcExtensions.ParseAclJson(box.AclJson);
                    if (command == "GETACL")
                    {
                        // The owner is listed first with all rights, then every stored identifier
                        // with its rights string.
                        var entries = new StringBuilder($"* ACL \"{EscapeQuoted(box.Name)}\" \"{EscapeQuoted(user.Name)}\" {ImapRfcExtensions.MapSharePermissionsToAclRights(SharePermissionEvaluator.All)}");
                        foreach (var (identifier, rights) in acl)
                            entries.Append($" \"{EscapeQuoted(identifier)}\" {rights}");
                        await SendAsync(entries.ToString()).ConfigureAwait(false);
                        await SendAsync($"{tag} OK GETACL completed").ConfigureAwait(false);
                        break;
                    }
                    // SETACL needs mailbox, identifier and rights; DELETEACL needs mailbox and
                    // identifier.
                    if (aclArgs.Count < (command == "SETACL" ? 3 : 2)) { await SendAsync($"{tag} BAD Missing arguments").ConfigureAwait(false); break; }
                    var who = aclArgs[1];
                    if (command == "DELETEACL")
                    {
                        acl.Remove(who);
                    }
                    else
                    {
                        // The modification is applied to the identifier's current rights, which
                        // are empty when it has none; an empty result removes the entry.
                        if (!ImapRfcExtensions.TryApplyAclModification(acl.GetValueOrDefault(who, string.Empty), aclArgs[2], out var newRights))
                        {
                            await SendAsync($"{tag} BAD Invalid rights").ConfigureAwait(false);
                            break;
                        }
                        if (newRights.Length == 0) acl.Remove(who); else acl[who] = newRights;
                    }
                    // The edited ACL is written back as JSON on the folder record.
                    await _mailStore.UpsertMailboxAsync(box with { AclJson = ImapRfcExtensions.SerializeAclJson(acl) }, ct).ConfigureAwait(false);
                    await SendAsync($"{tag} OK {command} completed").ConfigureAwait(false);
                    break;
                }

                default:
                    // Unknown commands after login also count toward the failure limit.
                    localFailures++;
                    await SendAsync($"{tag} BAD Command {command} unknown").ConfigureAwait(false);
                    break;
            }
        }

        async Task ExpungeAsync(bool silent)
        {
            // Messages to remove are those flagged \Deleted in the current map.
            var deleted = map.Select((m, i) => (m, i)).Where(x => x.m.Flags.HasFlag(MessageFlags.Deleted)).Select(x => x.i).ToList();
            var removed = new List<int>();
            await foreach (var (index, meta) in ImapSelectedMailboxIndex.StreamAsync(_mailStore, selected!.Id, map,
                ImapSelectedMailboxIndex.SpansFromIndices(deleted), 500, ct).ConfigureAwait(false))
            {
                // Each removal calls SoftDeleteOrExpungeAsync with hardDelete false.
                await _mailStore.SoftDeleteOrExpungeAsync(meta.Id, hardDelete: false, ct).ConfigureAwait(false);
                removed.Add(index);
            }
            // Expunge responses go highest first, so each sequence number is still valid when sent.
            if (!silent)
                foreach (var seq in removed.OrderByDescending(s => s))
                    await SendAsync($"* {seq} EXPUNGE").ConfigureAwait(false);
            // The map is re-read so sequence numbers close up after the removals.
            await RefreshMapAsync().ConfigureAwait(false);
        }
    }

    /// <summary>The UIDs lo..hi.</summary>
    private static IEnumerable<long> LongRange(long lo, long hi)
    {
        // Both ends are inclusive; when lo is greater than hi, nothing is produced.
        for (var uid = lo; uid <= hi; uid++)
            yield return uid;
    }

    /// <summary>Splits a mailbox argument (quoted or atom) from what follows it.</summary>
    private static (string Mailbox, string Remainder) SplitMailboxArgument(string args)
    {
        // For a quoted name, the scan skips each backslash and the character after it until the
        // closing quote. For example, "My \"X\"" (MESSAGES) gives the name token and the remainder
        // "(MESSAGES)"; an unterminated quote takes the whole string and leaves no remainder.
        var s = args.Trim();
        if (s.StartsWith('"'))
        {
            var end = 1;
            while (end < s.Length && s[end] != '"') end += s[end] == '\\' ? 2 : 1;
            var name = TokenizeImapArgs(s[..Math.Min(s.Length, end + 1)]).FirstOrDefault() ?? string.Empty;
            return (name, end + 1 < s.Length ? s[(end + 1)..].Trim() : string.Empty);
        }
        // An unquoted name is taken as the first space-separated token.
        return SplitFirstToken(s);
    }
}
