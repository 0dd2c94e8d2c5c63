/*
 * Hosts IMAP listeners as a background service: ExecuteAsync binds a plaintext and an implicit-TLS
 * listener when they are enabled, signals the bound task and awaits accept loops that pass each
 * socket to HandleClientSafeAsync, which applies admission limits, counts the session and calls
 * RunImapSessionAsync. StopAsync closes the listeners, waits up to ten seconds for the shared
 * active-session count to reach zero, then cancels the token every session shares. The other
 * members render FETCH responses from blob-stored messages, parsing them with MimeKit when part
 * structure is needed, evaluate SEARCH criteria, and parse or format sequence sets, flags,
 * envelope addresses, quoted strings and search token counts.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Diagnostics;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Core.IO;
using Evribex.Protocols.Auth;
using Evribex.Protocols.Delivery;
using Evribex.Protocols.Transport;
using Evribex.Storage.Caching;
using Evribex.Security.Tls;
using System;
using System.Globalization;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipelines;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.IO.Compression;
using MimeKit;
using MimeKit.Utils;
using MimeKit.Text;
using MimeKit.Encodings;
using Evribex.Protocols.Smtp;

namespace Evribex.Protocols.Imap;

/// <summary>
/// IMAP4rev2 (RFC 9051) Background Service Host listener.
/// Implements a dual-port custom non-blocking socket server for configured TCP ports
/// handling the entire IMAP4rev2 state machine directly, implicit TLS (IMAPS:993),
/// ENABLE (RFC 5161), STARTTLS (RFC 3501), SASL-IR (RFC 4959), SPECIAL-USE (RFC 6154),
/// LIST-EXTENDED (RFC 5258), LIST-STATUS (RFC 5819), LITERAL+ synchronizing+non-sync literals (RFC 7888),
/// CONDSTORE (RFC 7162 basic), QRESYNC (RFC 7162), and NAMESPACE.
/// </summary>
public sealed partial class ImapServerService : BackgroundService
{
    /// <summary>
    /// Snapshot of the IMAP options, read once in the constructor; Enabled, the two ports, the bind
    /// address and the TLS handshake timeout all come from it.
    /// </summary>
    private readonly ImapOptions _opts;
    /// <summary>
    /// Chooses the server certificate for each TLS handshake from the SNI host name the client
    /// sends; UpgradeToTlsAsync is its user here.
    /// </summary>
    private readonly DynamicSniCertificateSelector _sniSelector;
    private readonly HotPathCache _hotCache;
    private readonly ProtocolAuthenticator _authenticator;
    private readonly IMailStore _mailStore;
    private readonly IBlobStore _blobStore;
    private readonly ISearchEngine _searchEngine;
    private readonly MailDeliveryPipeline _deliveryPipeline;
    private readonly IMailEventBus _eventBus;
    private readonly ILogger<ImapServerService> _logger;
    /// <summary>
    /// When the share resolver is null, ResolveMailboxForAclAsync never tries shared-namespace
    /// names, and only the caller's own folders resolve.
    /// </summary>
    private readonly IOptions<ClusterOptions>? _clusterOptions; private readonly IShareAccessResolver? _shareAccess;
    /// <summary>
    /// Never null: the constructor substitutes NullExceptionRecorder.Instance when no recorder is
    /// injected, so call sites record without null checks.
    /// </summary>
    private readonly IExceptionRecorder _exceptions;
    /// <summary>
    /// Handed to ConnectionRejectLogging each time the connection guard refuses a socket.
    /// </summary>
    private readonly ConnectionRejectThrottle _connRejectThrottle;
    /// <summary>
    /// Enforces a global and a per-IP connection cap. The constructor raises configured values
    /// below 16 (total) and 4 (per IP) to those floors, so a configured 0 becomes 16 and 4. Each
    /// admitted session holds a lease until it ends.
    /// </summary>
    private readonly TcpConnectionGuard _connGuard;
    /// <summary>
    /// Filled by StartListener. Both the finally block of ExecuteAsync and StopAsync stop every
    /// entry, so Stop can run twice on one listener, and each call is wrapped in a try.
    /// </summary>
    private readonly List<TcpListener> _listeners;
    /// <summary>
    /// Completed when all configured listeners are bound or when the service is disabled, and
    /// faulted if startup throws. RunContinuationsAsynchronously keeps waiters from running inline
    /// on the thread of ExecuteAsync.
    /// </summary>
    private readonly TaskCompletionSource _boundTcs;
    /// <summary>
    /// One token shared by all sessions, kept apart from the host's stopping token. Stopping
    /// therefore ends the accept loops at once, while sessions keep running until the drain
    /// deadline in StopAsync cancels this source.
    /// </summary>
    private readonly CancellationTokenSource _sessionForceShutdownCts;
    /// <summary>
    /// Count of admitted sessions, changed with Interlocked in HandleClientSafeAsync and polled
    /// with Volatile.Read by the drain loop in StopAsync.
    /// </summary>
    private int _activeSessions;

    /// <summary>Max consecutive server-local failures per session before enforced disconnect (gateway integrity).</summary>
    private const int MaxLocalFailuresPerSession = 3;

    /// <summary>Maximum messages COPY may materialize per command (bounds memory; RFC 9051 allows implementation limits).</summary>
    public const int MaxCopyMessagesPerCommand = 50_000;

    /// <summary>Upper bound on IMAP SEARCH tokens to prevent CPU amplification.</summary>
    public const int MaxSearchTokens = 256;

    /// <summary>
    /// Only stores dependencies and builds the guard and token sources; no socket is opened until
    /// ExecuteAsync runs.
    /// </summary>
    public ImapServerService(
        IOptions<ImapOptions> options,
        DynamicSniCertificateSelector sniSelector,
        HotPathCache hotCache,
        ProtocolAuthenticator authenticator,
        IMailStore mailStore,
        IBlobStore blobStore,
        ISearchEngine searchEngine,
        MailDeliveryPipeline deliveryPipeline,
        IMailEventBus eventBus,
        ILogger<ImapServerService> logger,
        IExceptionRecorder? exceptionRecorder = null,
        IOptions<ClusterOptions>? clusterOptions = null,
        IShareAccessResolver? shareAccess = null)
    {
        _opts = options.Value;
        _sniSelector = sniSelector;
        _hotCache = hotCache;
        _authenticator = authenticator;
        _mailStore = mailStore;
        _blobStore = blobStore;
        _searchEngine = searchEngine;
        _deliveryPipeline = deliveryPipeline;
        _eventBus = eventBus;
        _logger = logger;
        _clusterOptions = clusterOptions;
        _shareAccess = shareAccess;
        _exceptions = exceptionRecorder ?? NullExceptionRecorder.Instance;
        _connRejectThrottle = new ConnectionRejectThrottle();
        // IMAP defaults above SMTP so mail clients can keep IDLE + command sockets concurrently.
        _connGuard = new TcpConnectionGuard(
            Math.Max(16, options.Value.MaxConcurrentConnections),
            Math.Max(4, options.Value.MaxConnectionsPerIp));
        _listeners = new List<TcpListener>();
        _boundTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _sessionForceShutdownCts = new CancellationTokenSource();
        // Stays empty until StartListener stores the display string the dual-stack helper returns.
        BoundAddressDisplay = string.Empty;
    }

    /// <summary>Ephemeral IMAP plaintext (STARTTLS) port actually bound after listeners start; <c>0</c> if disabled.</summary>
    public int BoundImapPort { get; private set; }

    /// <summary>Ephemeral IMAPS (993) port actually bound after listeners start; <c>0</c> if disabled.</summary>
    public int BoundImapsPort { get; private set; }

    /// <summary>Whether the host opened the IPv6 dual-stack sockets (Windows fallback reports <c>false</c>).</summary>
    public bool IsDualStackBound { get; private set; }

    /// <summary>Configured bind host (<c>::</c> requests IPv6 dual-stack).</summary>
    public string BoundAddressDisplay { get; private set; }

    /// <summary>Completes once every configured listener is bound (or immediately if nothing enabled).</summary>
    public Task WaitUntilBoundAsync(CancellationToken ct = default) => _boundTcs.Task.WaitAsync(ct);

    /// <summary>
    /// A negative port disables that listener. Any other value, 0 included, goes to the dual-stack
    /// helper, and the port it reports is published in BoundImapPort or BoundImapsPort. With both
    /// ports negative the accept-task list stays empty, the bound task still completes, and the
    /// method returns.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Disabled: binds nothing and completes the bound task, so WaitUntilBoundAsync callers do
        // not wait forever.
        if (!_opts.Enabled)
        {
            _boundTcs.TrySetResult();
            return;
        }

        var acceptTasks = new List<Task>();
        try
        {
            if (_opts.ImapPort >= 0)
            {
                // Plaintext listener; its accept loop passes implicitTls false to every session.
                var (listener, chosenPort) = StartListener(_opts.BindAddress, _opts.ImapPort);
                BoundImapPort = chosenPort;
                acceptTasks.Add(AcceptLoopAsync(listener, false, stoppingToken));
            }

            if (_opts.ImapsPort >= 0)
            {
                // Implicit-TLS listener; its accept loop passes implicitTls true to every session.
                var (listener, chosenPort) = StartListener(_opts.BindAddress, _opts.ImapsPort);
                BoundImapsPort = chosenPort;
                acceptTasks.Add(AcceptLoopAsync(listener, true, stoppingToken));
            }

            // Reached only after every enabled listener has bound. If the second bind throws, the
            // first listener is already in _listeners: the finally block stops it and the catch
            // faults the bound task.
            _boundTcs.TrySetResult();

            _logger.LogInformation(
                "evribex IMAP4rev2 listening on {BindDisplay} (IMAP:{ImapPort}, IMAPS:{ImapsPort})",
                BoundAddressDisplay,
                BoundImapPort,
                BoundImapsPort);

            // The accept loops end on host cancellation or listener disposal, so this await lasts
            // for the life of the service.
            await Task.WhenAll(acceptTasks).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _exceptions.Record(ex, source: "IMAP", operation: "ListenerStartup", severity: ExceptionSeverity.Critical);
            // TrySetException does nothing when the bound task has already completed, which is the
            // case for failures after both binds.
            _boundTcs.TrySetException(ex);
            throw;
        }
        finally
        {
            // Runs on every exit path, cancellation included, so no listener keeps its port after
            // ExecuteAsync ends.
            foreach (var listener in _listeners)
            {
                try { listener.Stop(); }
                catch (Exception ex) { _exceptions.Record(ex, source: "IMAP", operation: "ListenerStop", severity: ExceptionSeverity.Debug); }
            }
        }
    }

    /// <summary>
    /// Each call overwrites IsDualStackBound and BoundAddressDisplay. With both listeners enabled
    /// they describe the IMAPS listener, the last one started.
    /// </summary>
    private (TcpListener listener, int chosenPort) StartListener(string bindAddress, int port)
    {
        var (listener, chosenPort, dualStack, displayAddress) = DualStackTcpListenerHelper.StartListener(bindAddress, port);
        IsDualStackBound = dualStack;
        BoundAddressDisplay = displayAddress;
        _listeners.Add(listener);
        return (listener, chosenPort);
    }

    /// <summary>
    /// The order matters. Listeners stop first so no new sockets arrive. base.StopAsync then
    /// cancels the stopping token and waits for ExecuteAsync. Only after that are live sessions
    /// drained and finally cancelled through the shared session token.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        foreach (var l in _listeners)
        {
            try { l.Stop(); } catch { }
        }

        await base.StopAsync(cancellationToken).ConfigureAwait(false);

        // Grace period for in-flight sessions to drain naturally. After the deadline we
        // hard-cancel the session token so read/write poll loops stop blocking.
        if (Volatile.Read(ref _activeSessions) > 0)
        {
            // The drain ends after ten seconds or when the host's own shutdown token fires,
            // whichever comes first, and checks the session count every 50 ms.
            using var drainCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            drainCts.CancelAfter(TimeSpan.FromSeconds(10));
            while (Volatile.Read(ref _activeSessions) > 0 && !drainCts.IsCancellationRequested)
            {
                try { await Task.Delay(50, drainCts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }

        // Cancels sessions still running after the drain; ObjectDisposedException is caught in
        // case Dispose has already released the source.
        try { _sessionForceShutdownCts.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Cancels before disposing, so sessions still holding the token see cancellation rather than a
    /// disposed source.
    /// </summary>
    public override void Dispose()
    {
        try { _sessionForceShutdownCts.Cancel(); } catch (ObjectDisposedException) { }
        _sessionForceShutdownCts.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// One loop runs per listener; implicitTls is fixed per listener and passed to every session it
    /// accepts.
    /// </summary>
    private async Task AcceptLoopAsync(TcpListener listener, bool implicitTls, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient? client = null;
            try
            {
                client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
                // Disables Nagle batching so short tagged responses go out without delay.
                client.NoDelay = true;
            }
            catch (Exception) when (ct.IsCancellationRequested) { break; }
            catch (ObjectDisposedException) { break; }
            catch (Exception ex)
            {
                // Other accept failures are recorded and retried after a 50 ms pause, so a
                // repeating error cannot spin the loop at full speed.
                _exceptions.Record(ex, source: "IMAP", operation: "Accept", severity: ExceptionSeverity.Warning);
                try { await Task.Delay(50, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                continue;
            }

            // Not awaited, so one slow session never blocks accepting the next. Sessions get the
            // force-shutdown token rather than ct, and HandleClientSafeAsync catches their
            // exceptions itself.
            _ = HandleClientSafeAsync(client, implicitTls, _sessionForceShutdownCts.Token);
        }
    }

    // ── Session Runner ──

    private async Task HandleClientSafeAsync(TcpClient client, bool implicitTls, CancellationToken serverCt)
    {
        // Guarantees the underlying TCP handle is disposed no matter which
        // exit path runs further below.
        using var clientGuard = client;

        // First eight hex characters of a new GUID, used only to tag this connection's log lines.
        var sessionId = Guid.NewGuid().ToString("N")[..8];
        IPAddress remoteIp;
        // If the remote endpoint can no longer be read, the connection is dropped without logging;
        // the using above still disposes the client.
        try { remoteIp = DualStackTcpListenerHelper.NormalizeRemoteAddress(client.Client.RemoteEndPoint); }
        catch { return; /* RemoteEndPoint inaccessible; drop quietly */ }

        // Admission check before reserving a concurrency permit.
        if (!_connGuard.TryAcquire(remoteIp, out var lease))
        {
            // The refusal is logged through the throttle before any bytes are written.
            ConnectionRejectLogging.RecordConnectionLimitRejected(
                _exceptions, _connRejectThrottle, "IMAP", "IMAP", "ConnGuard", remoteIp);
            try
            {
                // A plaintext BYE cannot be sent on an implicit-TLS socket before the handshake.
                if (!implicitTls)
                {
                    // The BYE write is capped at two seconds, so a peer that does not read cannot
                    // hold this task open.
                    using var writeCts = CancellationTokenSource.CreateLinkedTokenSource(serverCt);
                    writeCts.CancelAfter(TimeSpan.FromSeconds(2));
                    await client.GetStream().WriteAsync("* BYE Too many concurrent IMAP connections\r\n"u8.ToArray(), writeCts.Token)
                        .ConfigureAwait(false);
                }
            }
            catch (Exception ex) { _exceptions.Record(ex, source: "IMAP", operation: "ConnGuardWrite", severity: ExceptionSeverity.Debug, remoteIp: remoteIp.ToString()); }
            // Returning here disposes the client through clientGuard; no lease was taken and the
            // session count was not touched.
            return;
        }

        // Declared after clientGuard, so at scope exit the lease is released before the socket is
        // disposed.
        using var connLease = lease;
        // Counted only after admission, so the drain in StopAsync waits only for admitted
        // sessions; the finally block pairs this with the decrement.
        Interlocked.Increment(ref _activeSessions);
        using var connectionTrack = ProtocolConnectionCounter.Track("imap");
        try
        {
            // Cancels on force shutdown or after the 12-hour watchdog, whichever comes first.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(serverCt);
            // IMAP sessions legitimately idle for hours (IDLE, long fetches). Set
            // the watchdog generously so the cancel token only fires for genuine
            // hangs and so that IDLE clients do not get killed.
            linkedCts.CancelAfter(TimeSpan.FromHours(12));
            await RunImapSessionAsync(client, remoteIp, sessionId, implicitTls, linkedCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (serverCt.IsCancellationRequested)
        {
            // Listener stopped, let the socket close via clientGuard at scope exit.
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or AuthenticationException or InvalidDataException)
        {
            // Reached for the watchdog's cancellation and for I/O, TLS and data errors. Peer
            // resets and aborts are dropped; the rest are recorded at Debug severity.
            if (!IsBenignPeerDisconnect(ex))
                _exceptions.Record(ex, source: "IMAP", operation: "Session", severity: ExceptionSeverity.Debug, remoteIp: remoteIp.ToString());
        }
        catch (Exception ex)
        {
            // Anything else is recorded as an error and logged with the session tag.
            _exceptions.Record(ex, source: "IMAP", operation: "Session", severity: ExceptionSeverity.Error, remoteIp: remoteIp.ToString());
            _logger.LogWarning(ex, "Unhandled IMAP session error [{SessionId}]", sessionId);
        }
        finally
        {
            // Runs for every admitted session whatever the exit path, which keeps the drain count
            // accurate.
            Interlocked.Decrement(ref _activeSessions);
        }
    }

    /// <summary>Windows/.NET socket races on disconnect during greeting must not log as exceptions.</summary>
    internal static bool IsBenignPeerDisconnect(Exception ex)
    {
        // Checks the exception itself, then one level of InnerException (such as an IOException
        // thrown by a network stream around a SocketException), then two IOException message
        // texts. Anything else counts as a real failure.
        if (ex is SocketException se)
        {
            var code = se.SocketErrorCode;
            if (code == SocketError.OperationAborted ||
                code == SocketError.ConnectionAborted ||
                code == SocketError.ConnectionReset ||
                code == SocketError.Shutdown)
                return true;
        }

        if (ex.InnerException is SocketException inner)
        {
            var code = inner.SocketErrorCode;
            if (code == SocketError.OperationAborted ||
                code == SocketError.ConnectionAborted ||
                code == SocketError.ConnectionReset ||
                code == SocketError.Shutdown)
                return true;
        }

        if (ex is IOException io)
        {
            // Matched as substrings of the message, ignoring case.
            if (io.Message.Contains("unexpected EOF or 0 bytes", StringComparison.OrdinalIgnoreCase) ||
                io.Message.Contains("forcibly closed by the remote host", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    // ── Dynamic TLS Context Negotiation (SniHost Lookup) ──

    private async Task<SslStream?> UpgradeToTlsAsync(Stream inner, CancellationToken ct)
    {
        // leaveInnerStreamOpen keeps the network stream alive when this SslStream is disposed
        // after a failed handshake, leaving the socket to its owner.
        var ssl = new SslStream(inner, leaveInnerStreamOpen: true);
        try
        {
            using var tlsCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The handshake timeout is at least five seconds: a configured 0 gives 5, a configured
            // 30 gives 30.
            tlsCts.CancelAfter(TimeSpan.FromSeconds(Math.Max(5, _opts.TlsHandshakeTimeoutSeconds)));

            // Only TLS 1.2 and 1.3 are offered, no client certificate is requested, and the
            // certificate is chosen per connection from the SNI host name.
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                ClientCertificateRequired = false,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                ServerCertificateSelectionCallback = (_, host) => _sniSelector.SelectCertificate(host)
            }, tlsCts.Token).ConfigureAwait(false);

            // On success the caller owns the returned stream.
            return ssl;
        }
        catch (Exception ex) when (IsBenignPeerDisconnect(ex))
        {
            // A peer that hangs up mid-handshake yields null instead of an exception, so the
            // caller can end the session quietly.
            await ssl.DisposeAsync().ConfigureAwait(false);
            return null;
        }
        catch
        {
            // Other failures dispose the SslStream and rethrow to the session's own handlers.
            await ssl.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    // ── Mailbox resolutions ──

    private async Task<Mailbox?> ResolveMailboxAsync(Guid principalId, string requestedName, CancellationToken ct)
    {
        // INBOX is matched ignoring case and mapped to its canonical spelling. Other names lose
        // leading and trailing slashes, so "/Archive/" is looked up as "Archive".
        string normalized = requestedName.Equals("INBOX", StringComparison.OrdinalIgnoreCase) ? "INBOX" : requestedName.Trim('/');
        var byName = await _mailStore.GetMailboxByNameAsync(principalId, normalized, ct).ConfigureAwait(false);
        if (byName != null) return byName;

        // When the exact-name lookup misses, all of the principal's folders are listed and
        // compared ignoring case, so "sent" finds a folder stored as "Sent".
        var folders = await _mailStore.ListMailboxesAsync(principalId, ct).ConfigureAwait(false);
        return folders.FirstOrDefault(m => m.Name.Equals(normalized, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Resolves the mailbox to SELECT/EXAMINE and the access the caller is allowed on it
    /// (RFC 4314/RFC 5738). The caller's own folders get full rights. Otherwise a shared
    /// namespace (<c>Shared/&lt;principalId&gt;/&lt;mailbox&gt;</c>, <c>Other Users/
    /// &lt;principalId&gt;/&lt;mailbox&gt;</c>) resolves through the share ACL — owner names
    /// cannot be used here because IMAP clients collapse every opaque id to the same segment.
    /// Shared views are returned read-only together with the granted permissions.
    /// </summary>
    private async Task<(Mailbox? mailbox, string selectedAs, bool writable, SharePermissions permissions)>
        ResolveMailboxForAclAsync(Principal user, string requestedName, CancellationToken ct)
    {
        // Owned folders are tried first, so a folder of the caller's own whose name looks like a
        // shared path resolves as owned, with full rights.
        var owned = await ResolveMailboxAsync(user.Id, requestedName, ct).ConfigureAwait(false);
        if (owned != null)
            return (owned, owned.Name, true, SharePermissionEvaluator.All);

        // Shared names are tried only when a share resolver is configured; the resolved view keeps
        // the requested name as its selected name.
        if (_shareAccess != null && ImapSharedMailboxes.IsSharedName(requestedName))
        {
            var (mailbox, permissions) = await ImapSharedMailboxes.ResolveAsync(_shareAccess, _mailStore, user, requestedName, ct)
                .ConfigureAwait(false);
            if (mailbox != null)
                return (mailbox, requestedName, false, permissions);
        }

        // Not found: the requested name is echoed back with no rights.
        return (null, requestedName, false, SharePermissions.None);
    }

    /// <summary>
    /// Builds one FETCH response from a spec string using case-insensitive substring tests, so the
    /// macros ALL, FAST and FULL pull in their member items (FAST adds FLAGS, INTERNALDATE and
    /// RFC822.SIZE). Three paths follow: header-only sections read just the header prefix of the
    /// blob; structure or body requests spool the whole blob and may parse it with MimeKit;
    /// anything else writes metadata only. Each path holds writeLock from its first write to its
    /// flush, so other writers on the same semaphore cannot interleave inside a response or its
    /// literals.
    /// </summary>
    private async Task SendFetchResponseStreamedAsync(PipeWriter writer, SemaphoreSlim writeLock, int seqNum, MailMessageMeta meta, string spec, CancellationToken ct,
        bool forceModSeq = false)
    {
        var upper = spec.ToUpperInvariant();
        // UID leads the item list of every response this method writes.
        var items = new List<string> { $"UID {meta.Uid}" };

        if (upper.Contains("FLAGS") || upper.Contains("ALL") || upper.Contains("FAST") || upper.Contains("FULL"))
            items.Add("FLAGS (" + FormatImapFlags(meta.Flags, meta.Keywords) + ")");

        if (upper.Contains("INTERNALDATE") || upper.Contains("ALL") || upper.Contains("FAST") || upper.Contains("FULL"))
        {
            // Rendered from the stored internal date converted to UTC, with a fixed +0000 zone and
            // invariant culture, so the output does not depend on the server's locale.
            var dateStr = meta.InternalDateUtc.ToUniversalTime().ToString("dd-MMM-yyyy HH:mm:ss +0000", CultureInfo.InvariantCulture);
            items.Add("INTERNALDATE \"" + dateStr + "\"");
        }

        if (upper.Contains("RFC822.SIZE") || upper.Contains("ALL") || upper.Contains("FAST") || upper.Contains("FULL"))
            items.Add($"RFC822.SIZE {meta.SizeBytes}");

        // forceModSeq lets the caller add MODSEQ even when the spec does not name it.
        if (forceModSeq || upper.Contains("MODSEQ")) items.Add($"MODSEQ ({meta.ModSeq})");

        if (upper.Contains("ENVELOPE") || upper.Contains("ALL") || upper.Contains("FULL"))
        {
            // The envelope date is the RFC 1123 ("R") form of the internal date, and the From list
            // fills the from, sender and reply-to slots.
            var dateStr = EscapeQuoted(meta.InternalDateUtc.ToString("R", CultureInfo.InvariantCulture));
            var subjectQuoted = EscapeQuoted(meta.Subject);
            var messageIdQuoted = EscapeQuoted(meta.MessageIdHeader);
            var fromList = FormatAddressListEnvelope(meta.FromAddress);
            var toList = FormatAddressListEnvelope(meta.ToAddresses);
            // Simplistic ENVELOPE format: "date subject from sender reply-to to cc bcc in-reply-to message-id"
            items.Add($"ENVELOPE (\"{dateStr}\" \"{subjectQuoted}\" {fromList} {fromList} {fromList} {toList} NIL NIL NIL \"{messageIdQuoted}\")");
        }

        bool wantsBodyStructure = upper.Contains("BODYSTRUCTURE", StringComparison.Ordinal);
        // A bare BODY asks for the short structure, while BODY[ and BODY.PEEK[ are section
        // fetches; HasStandaloneBodyToken tells them apart.
        bool wantsShortBodyStructure = upper.Contains("FULL", StringComparison.Ordinal)
                                       || HasStandaloneBodyToken(upper);

        // Parsed from the original spec, not the upper-cased copy, so section text such as header
        // field names keeps the client's case in the echoed labels.
        var bodyRequests = ParseImapBodyFetchRequests(spec);

        // Fast path: when every request is a top-level HEADER or HEADER.FIELDS section and no
        // structure is requested, only the header prefix of the blob (at most 256 KiB) is read
        // instead of the whole message.
        if (!wantsBodyStructure && !wantsShortBodyStructure && bodyRequests.Count > 0
            && bodyRequests.All(r => IsTopLevelHeaderOnlySection(r.Section)))
        {
            var headerRawBytes = await ReadHeaderPrefixBytesAsync(_blobStore, meta.BlobSha256Hex, ct).ConfigureAwait(false);

            await writeLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // The trailing space separates the plain items from the first literal.
                var fetchStart = items.Count > 0
                    ? $"* {seqNum} FETCH ({string.Join(' ', items)} "
                    : $"* {seqNum} FETCH (";
                await writer.WriteAsync(Encoding.UTF8.GetBytes(fetchStart), ct).ConfigureAwait(false);

                for (var idx = 0; idx < bodyRequests.Count; idx++)
                {
                    var request = bodyRequests[idx];
                    var separator = idx > 0 ? " " : string.Empty;
                    // No MIME tree is passed, because only HEADER-type sections reach this loop.
                    var sectionBytes = ResolveImapBodySectionBytes(headerRawBytes, null, request.Section);
                    // Partial ranges are clamped to the section. For a 100-byte section, <90.50>
                    // gives start 90 and count 10; an offset past the end gives count 0 and an
                    // empty literal.
                    var start = request.PartialOffset.HasValue ? Math.Clamp(request.PartialOffset.Value, 0, sectionBytes.Length) : 0;
                    var count = request.PartialCount.HasValue
                        ? Math.Clamp(request.PartialCount.Value, 0, sectionBytes.Length - start)
                        : sectionBytes.Length - start;

                    // Each section goes out as an IMAP literal: {count} and CRLF, then exactly
                    // count bytes, so the announced size must equal the bytes written.
                    await writer.WriteAsync(Encoding.UTF8.GetBytes($"{separator}{request.ResponseLabel} {{{count}}}\r\n"), ct).ConfigureAwait(false);
                    if (count > 0)
                        await writer.WriteAsync(sectionBytes.AsMemory(start, count), ct).ConfigureAwait(false);
                }

                await writer.WriteAsync(")\r\n"u8.ToArray(), ct).ConfigureAwait(false);
                await writer.FlushAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                writeLock.Release();
            }
            return;
        }

        // Spooled only when structure or section bytes are needed; metadata-only fetches never
        // read the blob.
        await using var spooledBlob = (wantsBodyStructure || wantsShortBodyStructure || bodyRequests.Count > 0)
            ? new SpooledMemoryStream(65536)
            : null;

        if (spooledBlob != null)
        {
            await using var blobStream = await _blobStore.OpenReadAsync(meta.BlobSha256Hex, ct).ConfigureAwait(false);
            // A missing blob leaves the spool empty, which skips MIME parsing and yields
            // placeholder structures and empty literals.
            if (blobStream != null)
            {
                await blobStream.CopyToAsync(spooledBlob, 65536, ct).ConfigureAwait(false);
                spooledBlob.Position = 0;
            }

            MimeMessage? parsedMime = null;
            // MimeKit parses the message only for BODY, BODYSTRUCTURE or numeric part sections. A
            // parse failure leaves parsedMime null, so numeric sections come back empty.
            if ((wantsBodyStructure || wantsShortBodyStructure || bodyRequests.Any(r => r.NeedsMimeTree)) && spooledBlob.Length > 0)
            {
                try
                {
                    spooledBlob.Position = 0;
                    parsedMime = await MimeMessage.LoadAsync(spooledBlob, ct).ConfigureAwait(false);
                    // Rewound because later reads and the whole-message copy start from the
                    // current position.
                    spooledBlob.Position = 0;
                }
                catch { parsedMime = null; }
            }

            // Without a parsed body, the structure falls back to an empty 7-bit text/plain part
            // with zero octets and zero lines; the BODYSTRUCTURE form adds four NIL extension
            // fields.
            if (wantsShortBodyStructure)
            {
                var structure = parsedMime?.Body != null
                    ? FormatImapBodyStructure(parsedMime.Body, false)
                    : "(\"TEXT\" \"PLAIN\" (\"CHARSET\" \"utf-8\") NIL NIL \"7BIT\" 0 0)";
                items.Add("BODY " + structure);
            }

            if (wantsBodyStructure)
            {
                var structure = parsedMime?.Body != null
                    ? FormatImapBodyStructure(parsedMime.Body, true)
                    : "(\"TEXT\" \"PLAIN\" (\"CHARSET\" \"utf-8\") NIL NIL \"7BIT\" 0 0 NIL NIL NIL NIL)";
                items.Add("BODYSTRUCTURE " + structure);
            }

            // Only structures were requested, so the response is a single line with no literals.
            if (bodyRequests.Count == 0)
            {
                await writeLock.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    await writer.WriteAsync(Encoding.UTF8.GetBytes(
                        $"* {seqNum} FETCH ({string.Join(' ', items)})\r\n"), ct).ConfigureAwait(false);
                    await writer.FlushAsync(ct).ConfigureAwait(false);
                }
                finally { writeLock.Release(); }
                return;
            }

            byte[]? headerRawBytes = null;
            // Copies the whole spooled message into an array when any request names a section,
            // because section resolution slices that array; empty-section requests stream from the
            // spool instead.
            if (bodyRequests.Any(r => r.Section.Trim().Length > 0))
                headerRawBytes = await spooledBlob.ToByteArrayAsync(ct).ConfigureAwait(false);

            await writeLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var fetchStart = items.Count > 0
                    ? $"* {seqNum} FETCH ({string.Join(' ', items)} "
                    : $"* {seqNum} FETCH (";
                await writer.WriteAsync(Encoding.UTF8.GetBytes(fetchStart), ct).ConfigureAwait(false);

                // One 64 KiB buffer is rented per response and returned in the finally block.
                var scratch = ArrayPool<byte>.Shared.Rent(65536);
                try
                {
                    for (var idx = 0; idx < bodyRequests.Count; idx++)
                    {
                        var request = bodyRequests[idx];
                        var separator = idx > 0 ? " " : string.Empty;
                        // An empty section (BODY[] or RFC822) is the whole message. It is streamed
                        // from the spool in chunks using long arithmetic rather than copied into
                        // an array.
                        if (request.Section.Trim().Length == 0)
                        {
                            var total = spooledBlob.Length;
                            // Clamped like sections: a 10,000-byte message with <9000.5000> gives
                            // start 9000 and count 1000.
                            var logicalStart = request.PartialOffset.HasValue
                                ? Math.Clamp((long)request.PartialOffset.Value, 0L, total)
                                : 0L;
                            var logicalCount = request.PartialCount.HasValue
                                ? Math.Clamp((long)request.PartialCount.Value, 0L, total - logicalStart)
                                : total - logicalStart;

                            await writer.WriteAsync(Encoding.UTF8.GetBytes(
                                $"{separator}{request.ResponseLabel} {{{logicalCount}}}\r\n"), ct).ConfigureAwait(false);

                            // Moves to the partial offset before copying.
                            spooledBlob.Position = logicalStart;
                            var remainingCount = logicalCount;
                            while (remainingCount > 0)
                            {
                                // Each chunk is the smaller of what remains and the scratch buffer
                                // size.
                                var wanted = (int)Math.Min(remainingCount, scratch.Length);
                                var read = await spooledBlob.ReadAsync(scratch.AsMemory(0, wanted), ct).ConfigureAwait(false);
                                if (read <= 0) break;
                                await writer.WriteAsync(scratch.AsMemory(0, read), ct).ConfigureAwait(false);
                                remainingCount -= read;
                            }
                        }
                        else
                        {
                            // Section slices come from the full message bytes plus the parsed
                            // tree, which numeric part paths need.
                            var sectionBytes = ResolveImapBodySectionBytes(headerRawBytes ?? Array.Empty<byte>(), parsedMime, request.Section);
                            var start = request.PartialOffset.HasValue ? Math.Clamp(request.PartialOffset.Value, 0, sectionBytes.Length) : 0;
                            var count = request.PartialCount.HasValue
                                ? Math.Clamp(request.PartialCount.Value, 0, sectionBytes.Length - start)
                                : sectionBytes.Length - start;

                            await writer.WriteAsync(Encoding.UTF8.GetBytes(
                                $"{separator}{request.ResponseLabel} {{{count}}}\r\n"), ct).ConfigureAwait(false);

                            if (count > 0)
                                await writer.WriteAsync(sectionBytes.AsMemory(start, count), ct).ConfigureAwait(false);
                        }
                    }
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(scratch);
                }

                await writer.WriteAsync(")\r\n"u8.ToArray(), ct).ConfigureAwait(false);
                await writer.FlushAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                writeLock.Release();
            }
            return;
        }

        // Metadata-only path: no body data was requested, so the blob is never opened.
        await writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await writer.WriteAsync(Encoding.UTF8.GetBytes(
                $"* {seqNum} FETCH ({string.Join(' ', items)})\r\n"), ct).ConfigureAwait(false);
            await writer.FlushAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            writeLock.Release();
        }
    }

    /// <summary>
    /// Finds BODY as a whole token bounded by the string start, whitespace or a parenthesis.
    /// "(FLAGS BODY)" matches, while "BODY[TEXT]", "BODY.PEEK[]" and "BODYSTRUCTURE" do not,
    /// because the next character is '[', '.' or 'S'.
    /// </summary>
    private static bool HasStandaloneBodyToken(string upperSpec)
    {
        for (var i = 0; i <= upperSpec.Length - 4; i++)
        {
            if (!upperSpec.AsSpan(i, 4).SequenceEqual("BODY".AsSpan())) continue;
            var leftOk = i == 0 || char.IsWhiteSpace(upperSpec[i - 1]) || upperSpec[i - 1] == '(';
            var endIdx = i + 4;
            var rightOk = endIdx == upperSpec.Length || char.IsWhiteSpace(upperSpec[endIdx]) || upperSpec[endIdx] == ')';
            if (leftOk && rightOk) return true;
        }
        return false;
    }

    /// <summary>
    /// Section is the bracket text, ResponseLabel the name echoed in the reply, the partial values
    /// come from &lt;offset.count&gt;, and NeedsMimeTree marks numeric part paths.
    /// </summary>
    private sealed record ImapBodyFetchRequest(string Section, string ResponseLabel, int? PartialOffset, int? PartialCount, bool NeedsMimeTree);

    /// <summary>
    /// Walks the spec and looks only at token starts (the string start, or after whitespace or
    /// '('). BODY[...] and BODY.PEEK[...] become section requests whose label drops PEEK.
    /// RFC822.HEADER, RFC822.TEXT and RFC822 map to sections HEADER, TEXT and the whole message.
    /// RFC822.SIZE is not read as RFC822, because the '.' after it is not a token end.
    /// </summary>
    private static List<ImapBodyFetchRequest> ParseImapBodyFetchRequests(string spec)
    {
        var results = new List<ImapBodyFetchRequest>();
        var index = 0;

        while (index < spec.Length)
        {
            var atToken = index == 0 || char.IsWhiteSpace(spec[index - 1]) || spec[index - 1] == '(';
            if (!atToken)
            {
                index++;
                continue;
            }

            var remaining = spec.AsSpan(index);
            if (remaining.StartsWith("BODY.PEEK[", StringComparison.OrdinalIgnoreCase)
                || remaining.StartsWith("BODY[", StringComparison.OrdinalIgnoreCase))
            {
                // The bracket search starts at this token. A missing ']' stops parsing but keeps
                // the requests found so far.
                var bracketOpen = spec.IndexOf('[', index);
                var bracketClose = spec.IndexOf(']', bracketOpen + 1);
                if (bracketClose < 0) break;

                var sectionSpec = spec[(bracketOpen + 1)..bracketClose].Trim();
                var cursor = bracketClose + 1;
                int? partialOffset = null;
                int? partialCount = null;
                // Partial spec: "<0.1024>" sets offset 0 and count 1024, and "<512>" sets the
                // offset only. A part that does not parse as an int stays null, and without a '>'
                // no partial is read.
                if (cursor < spec.Length && spec[cursor] == '<')
                {
                    var angleClose = spec.IndexOf('>', cursor + 1);
                    if (angleClose > cursor)
                    {
                        var numeric = spec[(cursor + 1)..angleClose];
                        var dot = numeric.IndexOf('.');
                        if (dot >= 0)
                        {
                            if (int.TryParse(numeric[..dot], NumberStyles.Integer, CultureInfo.InvariantCulture, out var offset))
                                partialOffset = offset;
                            if (int.TryParse(numeric[(dot + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var length))
                                partialCount = length;
                        }
                        else if (int.TryParse(numeric, NumberStyles.Integer, CultureInfo.InvariantCulture, out var offset))
                        {
                            partialOffset = offset;
                        }
                        cursor = angleClose + 1;
                    }
                }

                // The response label carries only the offset, so BODY.PEEK[]<0.1024> is answered
                // as BODY[]<0>.
                var label = partialOffset.HasValue
                    ? $"BODY[{sectionSpec}]<{partialOffset.Value}>"
                    : "BODY[" + sectionSpec + "]";

                // A section starting with a digit, such as "1.2" or "2.MIME", needs the parsed
                // MIME tree.
                var needsMime = sectionSpec.Length > 0 && char.IsAsciiDigit(sectionSpec[0]);
                results.Add(new ImapBodyFetchRequest(sectionSpec, label, partialOffset, partialCount, needsMime));
                // Resumes after the closing bracket or partial. The next character there is not a
                // token start, so scanning moves on one character at a time.
                index = cursor;
                continue;
            }

            if (remaining.StartsWith("RFC822.HEADER", StringComparison.OrdinalIgnoreCase) && IsImapTokenEnd(spec, index + "RFC822.HEADER".Length))
            {
                results.Add(new ImapBodyFetchRequest("HEADER", "RFC822.HEADER", null, null, false));
                index += "RFC822.HEADER".Length;
                continue;
            }

            if (remaining.StartsWith("RFC822.TEXT", StringComparison.OrdinalIgnoreCase) && IsImapTokenEnd(spec, index + "RFC822.TEXT".Length))
            {
                results.Add(new ImapBodyFetchRequest("TEXT", "RFC822.TEXT", null, null, false));
                index += "RFC822.TEXT".Length;
                continue;
            }

            if (remaining.StartsWith("RFC822", StringComparison.OrdinalIgnoreCase) && IsImapTokenEnd(spec, index + "RFC822".Length))
            {
                results.Add(new ImapBodyFetchRequest(string.Empty, "RFC822", null, null, false));
                index += "RFC822".Length;
                continue;
            }

            index++;
        }

        return results;
    }

    /// <summary>
    /// A token ends at the end of the string, at whitespace or at ')'.
    /// </summary>
    private static bool IsImapTokenEnd(string s, int idx) =>
        idx >= s.Length || char.IsWhiteSpace(s[idx]) || s[idx] == ')';

    /// <summary>
    /// True for HEADER, HEADER.FIELDS and HEADER.FIELDS.NOT, the sections that need only the header
    /// block.
    /// </summary>
    private static bool IsTopLevelHeaderOnlySection(string sectionRaw)
    {
        var normalized = sectionRaw.AsSpan().Trim();
        return normalized.Equals("HEADER".AsSpan(), StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("HEADER.FIELDS", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the blob into memory in 8 KiB chunks until the first blank line and returns the header
    /// including its delimiter. At most 256 KiB is read. A message with no blank line within that
    /// limit comes back as everything read, and so does a shorter message with none at all. A
    /// missing blob gives an empty array.
    /// </summary>
    private static async Task<byte[]> ReadHeaderPrefixBytesAsync(IBlobStore blobStore, string sha256Hex, CancellationToken ct)
    {
        await using var blobStream = await blobStore.OpenReadAsync(sha256Hex, ct).ConfigureAwait(false);
        if (blobStream == null) return Array.Empty<byte>();

        var readBuf = ArrayPool<byte>.Shared.Rent(8192);
        try
        {
            using var ms = new MemoryStream(capacity: 4096);
            const int maxHeaderBytes = 256 * 1024;

            while (ms.Length < maxHeaderBytes)
            {
                var prevLen = (int)ms.Length;
                var toRead = Math.Min(8192, maxHeaderBytes - prevLen);
                var read = await blobStream.ReadAsync(readBuf.AsMemory(0, toRead), ct).ConfigureAwait(false);
                if (read <= 0) break;

                ms.Write(readBuf, 0, read);

                // The search restarts three bytes before the new chunk, so a CRLFCRLF split across
                // chunks is still found. With 8,192 bytes already held, searching from 8,189
                // catches a delimiter that starts at 8,190.
                var searchFrom = Math.Max(0, prevLen - 3);
#pragma warning disable CA1416
                var delimiterPos = FindHeaderDelimiter(ms.GetBuffer().AsSpan(searchFrom, (int)ms.Length - searchFrom), out var delimiterLength);
#pragma warning restore CA1416
                if (delimiterPos >= 0)
                {
                    // The window start, plus the offset within the window, plus the delimiter
                    // length gives the header length including the blank line.
                    var total = searchFrom + delimiterPos + delimiterLength;
                    return ms.GetBuffer().AsSpan(0, total).ToArray();
                }
            }

            return ms.ToArray();
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(readBuf);
        }
    }

    /// <summary>
    /// Returns the index of the first blank-line delimiter, either CRLFCRLF (length 4) or LFLF
    /// (length 2), whichever starts first. For "A: b\n\nbody" it returns 4 with length 2. It
    /// returns -1 and length 0 when there is none.
    /// </summary>
    private static int FindHeaderDelimiter(ReadOnlySpan<byte> span, out int delimiterLength)
    {
        for (var i = 0; i < span.Length - 1; i++)
        {
            if (span[i] == '\r' && i + 3 < span.Length && span[i + 1] == '\n' && span[i + 2] == '\r' && span[i + 3] == '\n')
            {
                delimiterLength = 4;
                return i;
            }
            if (span[i] == '\n' && span[i + 1] == '\n')
            {
                delimiterLength = 2;
                return i;
            }
        }

        delimiterLength = 0;
        return -1;
    }

    /// <summary>
    /// Resolves IMAP BODY[] section keys, including nested parts, to the raw bytes of that section.
    /// Clients such as Apple Mail or Thunderbird slice specific parts via section strings
    /// such as 1.2, 1.HEADER, or 1.2.MIME.
    /// </summary>
    private static byte[] ResolveImapBodySectionBytes(byte[] rawBytes, MimeKit.MimeMessage? mime, string sectionRaw)
    {
        // Slices the message by section. Empty gives the whole message. HEADER gives the header
        // with its blank line (the whole input if there is no delimiter), and TEXT what follows it
        // (empty if there is no delimiter). HEADER.FIELDS gives a filtered header. Numeric paths
        // split into part numbers and a modifier: "1.2.MIME" gives [1, 2] and MIME. Unknown forms
        // give an empty array.
        string trimmed = sectionRaw.Trim();
        if (trimmed.Length == 0) return rawBytes;
        string up = trimmed.ToUpperInvariant();

        // 1. Root modifiers parsing: HEADER TEXT HEADER.FIELDS HEADER.FIELDS.NOT
        if (up == "HEADER")
        {
            int hEnd = FindHeaderDelimiter(rawBytes, out int delLen);
            if (hEnd < 0) return rawBytes;
            return rawBytes[..(hEnd + delLen)];
        }
        if (up == "TEXT")
        {
            int hEnd = FindHeaderDelimiter(rawBytes, out int delLen);
            if (hEnd < 0) return Array.Empty<byte>();
            return rawBytes[(hEnd + delLen)..];
        }
        if (up.StartsWith("HEADER.FIELDS", StringComparison.Ordinal))
            return ExtractImapHeaderFields(rawBytes, trimmed, up.StartsWith("HEADER.FIELDS.NOT", StringComparison.Ordinal));

        // 2. Numeric MIME part paths e.g. 1.2
        if (mime?.Body == null) return Array.Empty<byte>();
        // Any remaining section that does not start with a digit is unknown.
        if (!char.IsAsciiDigit(trimmed[0])) return Array.Empty<byte>();

        var parts = new List<int>();
        string? modifier = string.Empty;
        string remainder = trimmed;

        while (remainder.Length > 0)
        {
            var dotIdx = remainder.IndexOf('.');
            var numStr = dotIdx < 0 ? remainder : remainder[..dotIdx];
            // The path ends at the first segment that is not a positive number; that segment and
            // everything after it become the modifier.
            if (!int.TryParse(numStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) || p < 1)
            {
                modifier = remainder;
                break;
            }
            parts.Add(p);
            remainder = dotIdx < 0 ? string.Empty : remainder[(dotIdx + 1)..];
        }

        var target = ResolveMimeEntityByPath(mime.Body, parts);
        if (target == null) return Array.Empty<byte>();

        var modUp = modifier!.ToUpperInvariant();

        // No modifier: the part's own content, without its headers.
        if (modUp.Length == 0)
        {
            return WriteMimeEntityBodyBytes(target);
        }

        // MIME: the part's own header block followed by a blank line.
        if (modUp == "MIME")
        {
            using var ms = new MemoryStream();
            target.Headers.WriteTo(ms);
            ms.Write("\r\n"u8);
            return ms.ToArray();
        }

        // Other modifiers apply only to an embedded message/rfc822 part. The message is serialized
        // and the modifier resolved against it, so "2.TEXT" on an attached message returns that
        // message's body text.
        if (target is MessagePart mp && mp.Message != null)
        {
            using var ms = new MemoryStream();
            mp.Message.WriteTo(ms);
            return ResolveImapBodySectionBytes(ms.ToArray(), mp.Message, modifier);
        }

        // A modifier on a part that is not an embedded message yields nothing.
        return Array.Empty<byte>();
    }

    /// <summary>
    /// Walks 1-based part numbers down the tree. After the first step, a message/rfc822 part is
    /// entered through its message body. A non-multipart entity answers only to 1 as the last step,
    /// so a single-part message resolves "1" to its body. Example: for a root multipart of [text,
    /// message whose body is multipart [a, b]], path [2, 2] takes the message part, enters its body
    /// and returns b.
    /// </summary>
    private static MimeEntity? ResolveMimeEntityByPath(MimeEntity root, List<int> partPath)
    {
        if (partPath.Count == 0) return root;
        var current = root;
        for (var i = 0; i < partPath.Count; i++)
        {
            var num = partPath[i];
            if (i > 0 && current is MessagePart mp && mp.Message?.Body != null)
            {
                current = mp.Message.Body;
            }

            if (current is Multipart mps)
            {
                // Out-of-range numbers yield null, which the caller turns into an empty section.
                if (num < 1 || num > mps.Count) return null;
                current = mps[num - 1];
            }
            else
            {
                if (num == 1 && i == partPath.Count - 1) return current;
                return null;
            }
        }
        return current;
    }

    /// <summary>
    /// Writes an entity without its own headers. A leaf part writes its content as stored, an
    /// embedded message is written in full, and any other entity goes through WriteTo with
    /// contentOnly set.
    /// </summary>
    private static byte[] WriteMimeEntityBodyBytes(MimeEntity entity)
    {
        using var ms = new MemoryStream();
        if (entity is MimePart mp)
        {
            mp.Content?.WriteTo(ms);
        }
        else if (entity is MessagePart mpm && mpm.Message != null)
        {
            mpm.Message.WriteTo(ms);
        }
        else
        {
            entity.WriteTo(FormatOptions.Default, ms, true);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Field names come from the parenthesised list after the section keyword; they are tokenized
    /// like SEARCH arguments and matched ignoring case. Folded continuation lines follow the field
    /// they belong to. For HEADER.FIELDS (Subject) on "Subject: a\r\n b\r\nFrom: x" the result is
    /// "Subject: a\r\n b\r\n\r\n". NOT inverts the match. The output ends with a blank line even
    /// when nothing matched.
    /// </summary>
    private static byte[] ExtractImapHeaderFields(byte[] rawBytes, string sectionTrimmed, bool notFields)
    {
        var openParen = sectionTrimmed.IndexOf('(');
        var closeParen = sectionTrimmed.LastIndexOf(')');
        var headerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (openParen >= 0 && closeParen > openParen)
        {
            var namesStr = sectionTrimmed[(openParen + 1)..closeParen];
            foreach (var n in TokenizeImapArgs(namesStr))
            {
                if (!string.IsNullOrWhiteSpace(n))
                    headerNames.Add(n.Trim());
            }
        }

        int hEnd = FindHeaderDelimiter(rawBytes, out int delLen);
        var headerBlobBytes = hEnd >= 0 ? rawBytes[..hEnd] : rawBytes;
        string headerBlob = System.Text.Encoding.UTF8.GetString(headerBlobBytes);
        string[] headerLines = headerBlob.Replace("\r\n", "\n").Split('\n');

        var sb = new System.Text.StringBuilder();
        bool currentMatched = false;
        foreach (var line in headerLines)
        {
            if (string.IsNullOrEmpty(line)) continue;
            if (line[0] == '\t' || line[0] == ' ')
            {
                if (currentMatched) sb.Append(line).Append("\r\n");
                continue;
            }

            int colonIdx = line.IndexOf(':');
            // A line with no colon, or one that starts with a colon, ends the current field, so
            // continuation lines after it are dropped.
            if (colonIdx <= 0) { currentMatched = false; continue; }

            string key = line[..colonIdx].Trim();
            bool inList = headerNames.Contains(key);
            currentMatched = notFields ? !inList : inList;

            if (currentMatched) sb.Append(line).Append("\r\n");
        }

        sb.Append("\r\n");
        return System.Text.Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Renders IMAP body structure recursively. Multipart children are concatenated without
    /// separators and followed by the subtype; with extension data, the content-type parameters and
    /// three NILs follow. Embedded messages become a MESSAGE RFC822 entry with an envelope holding
    /// only the subject and message id, plus the nested structure and a line count. Leaf parts list
    /// type, subtype, parameters, id, description, encoding and size, plus a line count for TEXT
    /// only; extension data adds four NILs.
    /// </summary>
    private static string FormatImapBodyStructure(MimeKit.MimeEntity entity, bool includeExtensionData)
    {
        if (entity is Multipart multipart)
        {
            var sb = new System.Text.StringBuilder("(");
            // An empty multipart gets one placeholder text part, so the child list is never empty.
            if (multipart.Count == 0)
                sb.Append("(\"TEXT\" \"PLAIN\" (\"CHARSET\" \"utf-8\") NIL NIL \"7BIT\" 0 0)");
            else
            {
                foreach (var child in multipart)
                    sb.Append(FormatImapBodyStructure(child, includeExtensionData));
            }
            var subtype = EscapeQuoted((multipart.ContentType.MediaSubtype ?? "mixed").ToUpperInvariant());
            sb.Append(" \"").Append(subtype).Append('"');
            if (includeExtensionData)
                sb.Append(' ').Append(FormatImapContentTypeParams(multipart.ContentType)).Append(" NIL NIL NIL");
            sb.Append(')');
            return sb.ToString();
        }

        var mediaType = EscapeQuoted((entity.ContentType.MediaType ?? "application").ToUpperInvariant());
        var mediaSubtype = EscapeQuoted((entity.ContentType.MediaSubtype ?? "octet-stream").ToUpperInvariant());
        var paramList = FormatImapContentTypeParams(entity.ContentType);

        if (entity is MessagePart messagePart)
        {
            var (sizeOctets, messageLines) = MeasureMimeEntityBody(messagePart, countLines: true);
            var bodyStructure = messagePart.Message?.Body != null
                ? FormatImapBodyStructure(messagePart.Message.Body, includeExtensionData)
                : "(\"TEXT\" \"PLAIN\" (\"CHARSET\" \"utf-8\") NIL NIL \"7BIT\" 0 0)";
            var subjectQuoted = EscapeQuoted(messagePart.Message?.Subject ?? string.Empty);
            var messageIdQuoted = EscapeQuoted(messagePart.Message?.MessageId ?? string.Empty);
            var noEnvelope = $"(NIL \"{subjectQuoted}\" NIL NIL NIL NIL NIL NIL NIL \"{messageIdQuoted}\")";
            var extensionSuffix = includeExtensionData ? " NIL NIL NIL NIL" : string.Empty;
            return
                $"(\"MESSAGE\" \"RFC822\" {paramList} NIL NIL \"7BIT\" {sizeOctets} {noEnvelope} {bodyStructure} {messageLines}{extensionSuffix})";
        }

        var mimePart = entity as MimePart;
        // The Content-Id is stripped of angle brackets and rewrapped, so "abc" and "<abc>" both
        // render as "<abc>".
        var bodyId = string.IsNullOrEmpty(mimePart?.ContentId)
            ? "NIL"
            : $"\"<{EscapeQuoted(mimePart!.ContentId!.Trim('<', '>'))}>\"";
        var description = string.IsNullOrEmpty(mimePart?.ContentDescription)
            ? "NIL"
            : "\"" + EscapeQuoted(mimePart!.ContentDescription!) + "\"";
        var transferEncoding = FormatImapContentEncoding(mimePart?.ContentTransferEncoding ?? ContentEncoding.Default);

        var isText = mediaType.Equals("TEXT", StringComparison.OrdinalIgnoreCase);
        // Lines are counted only for TEXT parts, the only leaf type whose entry lists them.
        var (bodyOctets, bodyLines) = MeasureMimeEntityBody(entity, countLines: isText);
        var lineCountSuffix = isText ? $" {bodyLines}" : string.Empty;
        var partExtensionSuffix = includeExtensionData ? " NIL NIL NIL NIL" : string.Empty;

        return $"(\"{mediaType}\" \"{mediaSubtype}\" {paramList} {bodyId} {description} \"{transferEncoding}\" {bodyOctets}{lineCountSuffix}{partExtensionSuffix})";
    }

    /// <summary>
    /// Sizes a body by writing it into a counting sink instead of buffering it. Bytes are counted
    /// in the stored encoding, and the line count is meaningful only when countLines is true.
    /// </summary>
    private static (long ByteCount, int LineCount) MeasureMimeEntityBody(MimeEntity entity, bool countLines)
    {
        using var sink = new ImapBodyMeasureStream(countLines);
        if (entity is MimePart mimePart)
        {
            if (mimePart.Content != null)
            {
                if (!countLines && mimePart.Content.Stream is { CanSeek: true })
                {
                    // RFC 3501 §7.4.2 BODY octets: length of this part's body as transferred (encoded),
                    // counted through the measuring sink without materializing the part.
                    mimePart.Content.WriteTo(sink);
                    return (sink.ByteCount, 0);
                }
                mimePart.Content.WriteTo(sink);
            }
        }
        else if (entity is MessagePart messagePart && messagePart.Message != null)
        {
            messagePart.Message.WriteTo(sink);
        }
        else
        {
            entity.WriteTo(FormatOptions.Default, sink, true);
        }
        return (sink.ByteCount, sink.LineCount);
    }

    /// <summary>
    /// Write-only stream that counts bytes and, when asked, counts LF bytes and remembers the last
    /// byte written; reads, seeks and length changes throw.
    /// </summary>
    private sealed class ImapBodyMeasureStream : Stream
    {
        private readonly bool _countLines;
        private long _byteCount;
        private int _lfCount;
        private byte _lastByte;

        public ImapBodyMeasureStream(bool countLines) => _countLines = countLines;

        public long ByteCount => _byteCount;
        /// <summary>
        /// Lines are the LF count plus one for an unterminated last line: "a\nb" gives 2, "a\n"
        /// gives 1, and no bytes gives 0.
        /// </summary>
        public int LineCount => _byteCount == 0 ? 0 : _lfCount + (_lastByte == (byte)'\n' ? 0 : 1);

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => _byteCount;
        public override long Position
        {
            get => _byteCount;
            set => throw new NotSupportedException();
        }

        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Forwards to the span overload, so both write paths update the counts.
            Write(buffer.AsSpan(offset, count));
        }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            if (buffer.IsEmpty) return;
            _byteCount += buffer.Length;
            if (_countLines)
            {
                _lfCount += buffer.Count((byte)'\n');
                _lastByte = buffer[^1];
            }
        }
    }

    /// <summary>
    /// Parameter names are upper-cased, and values are escaped but otherwise kept as written, so
    /// charset=utf-8 renders as ("CHARSET" "utf-8"). A type with no parameters renders as NIL.
    /// </summary>
    private static string FormatImapContentTypeParams(MimeKit.ContentType ct)
    {
        if (ct.Parameters.Count == 0) return "NIL";
        var parts = new List<string>(ct.Parameters.Count * 2);
        foreach (var p in ct.Parameters)
        {
            parts.Add("\"" + EscapeQuoted(p.Name.ToUpperInvariant()) + "\"");
            parts.Add("\"" + EscapeQuoted(p.Value ?? string.Empty) + "\"");
        }
        return "(" + string.Join(' ', parts) + ")";
    }

    /// <summary>
    /// Default, and any encoding not listed, render as 7BIT.
    /// </summary>
    private static string FormatImapContentEncoding(MimeKit.ContentEncoding encoding) => encoding switch
    {
        MimeKit.ContentEncoding.SevenBit => "7BIT",
        MimeKit.ContentEncoding.EightBit => "8BIT",
        MimeKit.ContentEncoding.Binary => "BINARY",
        MimeKit.ContentEncoding.Base64 => "BASE64",
        MimeKit.ContentEncoding.QuotedPrintable => "QUOTED-PRINTABLE",
        MimeKit.ContentEncoding.UUEncode => "X-UUENCODE",
        _ => "7BIT"
    };

    /// <summary>
    /// Counts lines by LF with the same rule as the measuring stream: "a\r\nb" gives 2, "a\r\n"
    /// gives 1, and empty gives 0.
    /// </summary>
    private static int CountCrlfLines(byte[] bytes)
    {
        if (bytes.Length == 0) return 0;
        var lf = 0;
        for (var i = 0; i < bytes.Length; i++)
        {
            if (bytes[i] == (byte)'\n') lf++;
        }
        return bytes[^1] == (byte)'\n' ? lf : lf + 1;
    }

    // ── SEARCH token-by-token walker and restrictor ──

    private async Task<List<long>> ExecuteImapSearchAsync(Guid principalId, Guid mailboxId, IReadOnlyList<MessageUidFlags> map, string criteriaRaw, bool returnUids, CancellationToken ct)
    {
        // Turns the criteria into AND-combined filters. Flag keys test the in-memory flag map,
        // SUBJECT, FROM, TO, LARGER and SMALLER test stored message rows, and TEXT and BODY
        // restrict results to full-text hits. Keys not in the switch, and keys whose argument is
        // missing, add no filter. The result holds sequence numbers or UIDs, depending on
        // returnUids.
        var tokens = TokenizeImapArgs(criteriaRaw);
        var flagFilters = new List<Func<MessageFlags, bool>>();
        var rowFilters = new List<Func<MailMessageMeta, bool>>();
        HashSet<Guid>? ftsRestrictIds = null;

        for (int i = 0; i < tokens.Count; i++)
        {
            var t = tokens[i].ToUpperInvariant();
            switch (t)
            {
                // Skips the charset name so it is not read as a key.
                case "CHARSET": i++; break;
                case "SEEN": flagFilters.Add(f => f.HasFlag(MessageFlags.Seen)); break;
                case "UNSEEN": flagFilters.Add(f => !f.HasFlag(MessageFlags.Seen)); break;
                case "FLAGGED": flagFilters.Add(f => f.HasFlag(MessageFlags.Flagged)); break;
                case "UNFLAGGED": flagFilters.Add(f => !f.HasFlag(MessageFlags.Flagged)); break;
                case "DELETED": flagFilters.Add(f => f.HasFlag(MessageFlags.Deleted)); break;
                case "UNDELETED": flagFilters.Add(f => !f.HasFlag(MessageFlags.Deleted)); break;
                case "SUBJECT":
                    if (i + 1 < tokens.Count) { var v = tokens[++i]; rowFilters.Add(m => m.Subject.Contains(v, StringComparison.OrdinalIgnoreCase)); }
                    break;
                case "FROM":
                    if (i + 1 < tokens.Count) { var v = tokens[++i]; rowFilters.Add(m => m.FromAddress.Contains(v, StringComparison.OrdinalIgnoreCase)); }
                    break;
                case "TO":
                    if (i + 1 < tokens.Count) { var v = tokens[++i]; rowFilters.Add(m => m.ToAddresses.Contains(v, StringComparison.OrdinalIgnoreCase)); }
                    break;
                case "TEXT":
                case "BODY":
                    if (i + 1 < tokens.Count)
                    {
                        var query = tokens[++i];
                        // Each TEXT or BODY key runs its own full-text query, scoped to this
                        // principal and mailbox.
                        var hits = await _searchEngine.SearchAsync(new SearchQuery(principalId, mailboxId, query, null, null, null, null, null, null, null, null, 500, 0), ct).ConfigureAwait(false);
                        var hitIds = hits.Select(h => h.MessageId).ToHashSet();
                        // Repeated TEXT or BODY keys intersect their hit sets, so TEXT a TEXT b
                        // keeps only messages found by both.
                        ftsRestrictIds = ftsRestrictIds == null ? hitIds : ftsRestrictIds.Intersect(hitIds).ToHashSet();
                    }
                    break;
                case "LARGER":
                    // A non-numeric argument is still consumed but adds no filter.
                    if (i + 1 < tokens.Count && long.TryParse(tokens[++i], out var larger))
                        rowFilters.Add(m => m.SizeBytes > larger);
                    break;
                case "SMALLER":
                    if (i + 1 < tokens.Count && long.TryParse(tokens[++i], out var smaller))
                        rowFilters.Add(m => m.SizeBytes < smaller);
                    break;
                case "ALL": break;
            }
        }

        // Boolean flag filtering first
        var idxMatches = new List<int>();
        // With no flag filters, TrueForAll is true, so every message index passes this stage.
        for (int j = 0; j < map.Count; j++)
        {
            var fInfo = map[j];
            if (flagFilters.TrueForAll(f => f(fInfo.Flags)))
            {
                idxMatches.Add(j);
            }
        }

        if (rowFilters.Count == 0 && ftsRestrictIds == null)
        {
            // With no row or full-text filters, the answer comes from the flag map alone: index j
            // maps to sequence number j + 1 or to its UID, and no message rows are read.
            return idxMatches.Select(idx => returnUids ? (long)map[idx].Uid : idx + 1).ToList();
        }

        // An empty full-text hit set means nothing can match, so the empty list is returned before
        // any rows are read.
        var results = new List<long>();
        // Stream only the rows the flag filter already accepted, so the search cost scales
        // with the matched set rather than every row in the folder.
        if (ftsRestrictIds != null && ftsRestrictIds.Count == 0) return results;

        // Rows are read only for the indices the flag stage kept, converted to spans by
        // SpansFromIndices.
        await foreach (var (i, meta) in ImapSelectedMailboxIndex.StreamAsync(_mailStore, mailboxId, map,
            ImapSelectedMailboxIndex.SpansFromIndices(idxMatches), 500, ct).ConfigureAwait(false))
        {
            if (rowFilters.TrueForAll(f => f(meta)))
            {
                if (ftsRestrictIds == null || ftsRestrictIds.Contains(meta.Id))
                {
                    results.Add(returnUids ? (long)meta.Uid : i);
                }
            }
        }
        return results;
    }


    // ── Static Message & parsing helpers ──

    internal static List<(long lo, long hi)> MergeRanges(List<(long lo, long hi)> ranges)
    {
        // Sorts the list in place by lower bound and folds together ranges that overlap or touch.
        // (1,5) and (6,10) merge into (1,10) because 6 − 1 ≤ 5, while (1,5) and (7,9) stay apart.
        // A list of zero or one range is returned as is.
        if (ranges.Count <= 1) return ranges;
        ranges.Sort((a, b) => a.lo.CompareTo(b.lo));

        var merged = new List<(long lo, long hi)>(ranges.Count) { ranges[0] };
        for (int i = 1; i < ranges.Count; i++)
        {
            var curr = ranges[i];
            var last = merged[^1];
            if (curr.lo - 1 <= last.hi)
            {
                merged[^1] = (last.lo, Math.Max(last.hi, curr.hi));
            }
            else
            {
                merged.Add(curr);
            }
        }
        return merged;
    }

    /// <summary>
    /// Splits on commas and maps each part to an inclusive range, with "*" becoming maxStar. An
    /// unparsable or negative single value is dropped. An unparsable range end becomes 1 on the
    /// left or maxStar on the right, and reversed ranges are reordered, so "5:2" gives (2,5).
    /// Ranges are neither merged nor bounded to the mailbox here.
    /// </summary>
    internal static List<(long lo, long hi)> ParseSequenceSet(string set, long maxStar)
    {
        var list = new List<(long lo, long hi)>();
        var parts = set.Split(',', StringSplitOptions.RemoveEmptyEntries);
        foreach (var p in parts)
        {
            var colonIdx = p.IndexOf(':');
            if (colonIdx < 0)
            {
                long val = p == "*" ? maxStar : (long.TryParse(p, out var v) ? v : -1);
                if (val >= 0) list.Add((val, val));
            }
            else
            {
                var left = p[..colonIdx];
                var right = p[(colonIdx + 1)..];
                long lo = left == "*" ? maxStar : (long.TryParse(left, out var lv) ? lv : 1);
                long hi = right == "*" ? maxStar : (long.TryParse(right, out var rv) ? rv : maxStar);
                list.Add((Math.Min(lo, hi), Math.Max(lo, hi)));
            }
        }
        return list;
    }

    /// <summary>
    /// System flags match ignoring case. $Junk sets the Junk flag and is also kept as a keyword,
    /// other backslash flags such as \Recent are dropped, and anything else becomes a keyword.
    /// Keywords are de-duplicated ignoring case, keeping the first spelling: "(\Seen $Junk Work
    /// work)" gives Seen|Junk and ["$Junk", "Work"].
    /// </summary>
    private static (MessageFlags flags, string[] keywords) ParseImapFlagList(string raw)
    {
        MessageFlags flags = MessageFlags.None;
        var keywords = new List<string>();
        foreach (var f in raw.Trim('(', ')', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            switch (f.ToUpperInvariant())
            {
                case @"\SEEN": flags |= MessageFlags.Seen; break;
                case @"\ANSWERED": flags |= MessageFlags.Answered; break;
                case @"\FLAGGED": flags |= MessageFlags.Flagged; break;
                case @"\DELETED": flags |= MessageFlags.Deleted; break;
                case @"\DRAFT": flags |= MessageFlags.Draft; break;
                case @"$JUNK": flags |= MessageFlags.Junk; keywords.Add("$Junk"); break;
                default: if (!f.StartsWith('\\')) keywords.Add(f); break;
            }
        }
        return (flags, keywords.Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
    }

    /// <summary>
    /// System flags come out in a fixed order, followed by keywords not already present (ignoring
    /// case). The Junk flag has no system form here and appears only through its $Junk keyword.
    /// </summary>
    private static string FormatImapFlags(MessageFlags flags, string[] keywords)
    {
        var list = new List<string>();
        if (flags.HasFlag(MessageFlags.Seen)) list.Add(@"\Seen");
        if (flags.HasFlag(MessageFlags.Answered)) list.Add(@"\Answered");
        if (flags.HasFlag(MessageFlags.Flagged)) list.Add(@"\Flagged");
        if (flags.HasFlag(MessageFlags.Deleted)) list.Add(@"\Deleted");
        if (flags.HasFlag(MessageFlags.Draft)) list.Add(@"\Draft");

        foreach (var kw in keywords)
        {
            if (!list.Contains(kw, StringComparer.OrdinalIgnoreCase))
                list.Add(kw);
        }
        return string.Join(' ', list);
    }

    /// <summary>
    /// Folders without a special-use role give an empty string.
    /// </summary>
    private static string GetSpecialUseImapFlag(SpecialUseFolder special) => special switch
    {
        SpecialUseFolder.SentMail => @"\Sent",
        SpecialUseFolder.Drafts => @"\Drafts",
        SpecialUseFolder.Trash => @"\Trash",
        SpecialUseFolder.Junk => @"\Junk",
        SpecialUseFolder.Archive => @"\Archive",
        _ => string.Empty
    };

    /// <summary>
    /// A bare * or % matches every name. Other patterns containing wildcards go to
    /// ImapSharedMailboxes.Matches, and plain names are compared ignoring case.
    /// </summary>
    private static bool MatchesImapMailboxPattern(string mailboxName, string pattern)
    {
        if (pattern == "*" || pattern == "%") return true;
        if (pattern.Contains('*') || pattern.Contains('%'))
            return ImapSharedMailboxes.Matches(mailboxName, pattern);
        return mailboxName.Equals(pattern, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>ENVELOPE addresses need a domain, so a bare word is not read as a mailbox.</summary>
    private static readonly MimeKit.ParserOptions EnvelopeAddressOptions = new() { AllowAddressesWithoutDomain = false };

    private static string FormatAddressListEnvelope(string? rawAddr)
    {
        // Unparsable or blank input, or an address without a domain, gives NIL rather than an
        // empty list.
        if (string.IsNullOrWhiteSpace(rawAddr) || !MimeKit.InternetAddressList.TryParse(EnvelopeAddressOptions, rawAddr, out var list))
            return "NIL";

        var mailboxes = list.Mailboxes.ToArray();
        if (mailboxes.Length == 0) return "NIL";

        var sb = new StringBuilder("(");
        foreach (var mb in mailboxes)
        {
            // An address starting with '@' goes whole into the mailbox field with an empty host.
            var atIdx = mb.Address.IndexOf('@');
            var localPart = atIdx > 0 ? mb.Address[..atIdx] : mb.Address;
            var domain = atIdx > 0 ? mb.Address[(atIdx + 1)..] : "";
            var nameQuoted = string.IsNullOrEmpty(mb.Name) ? "NIL" : "\"" + EscapeQuoted(mb.Name) + "\"";
            sb.Append($"({nameQuoted} NIL \"{EscapeQuoted(localPart)}\" \"{EscapeQuoted(domain)}\")");
        }
        sb.Append(')');
        return sb.ToString();
    }

    /// <summary>
    /// Returns the index of the first CRLFCRLF, or -1. Unlike FindHeaderDelimiter, it does not
    /// accept a bare LFLF.
    /// </summary>
    private static int FindCrLfCrLf(byte[] data)
    {
        for (int i = 0; i <= data.Length - 4; i++)
            if (data[i] == '\r' && data[i + 1] == '\n' && data[i + 2] == '\r' && data[i + 3] == '\n')
                return i;
        return -1;
    }
    /// <summary>
    /// Fits text inside an IMAP quoted string. Backslash and double quote get a backslash, and
    /// control characters other than tab become spaces so a CR or LF cannot break the line. Null or
    /// empty input gives an empty string.
    /// </summary>
    internal static string EscapeQuoted(string? s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        var sb = new StringBuilder(s.Length + 8);
        foreach (var c in s)
        {
            if (c == '\\') sb.Append("\\\\");
            else if (c == '"') sb.Append("\\\"");
            else if (char.IsControl(c) && c != '\t') sb.Append(' ');
            else sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Trims the input, then splits off the first space-delimited word: "SELECT  INBOX " gives
    /// ("SELECT", "INBOX"). Input without a space gives the whole string and an empty remainder.
    /// </summary>
    private static (string Token, string Remainder) SplitFirstToken(string input)
    {
        var s = input.Trim();
        int spaceIdx = s.IndexOf(' ');
        if (spaceIdx >= 0)
            return (s[..spaceIdx], s[(spaceIdx + 1)..].Trim());
        return (s, string.Empty);
    }
    /// <summary>
    /// Counts the tokens of a SEARCH program for the <see cref="MaxSearchTokens"/> bound: each atom
    /// and each opening parenthesis is one token, while a quoted string is an argument and adds
    /// none. An OR and its two operands count one token each, however much an operand holds,
    /// so "OR (FROM a) (TO b)" is 3. A null program is refused.
    /// </summary>
    internal static int CountImapSearchTokens(string input)
    {
        if (input is null)
            throw new InvalidOperationException("A SEARCH program is required.");
        var count = 0;
        var pos = 0;
        while (SkipSearchToken(input, ref pos, out var atom))
        {
            // Closing parentheses and quoted strings consume input without being counted.
            if (atom is null) continue;
            count++;
            // If fewer than two operands remain, operand counting stops at the end of the input.
            if (atom.Equals("OR", StringComparison.OrdinalIgnoreCase))
            {
                // Each operand is skipped whole: a parenthesised list with its contents, or one
                // atom.
                for (var operand = 0; operand < 2 && SkipSearchOperand(input, ref pos); operand++)
                    count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Reads the next search token at <paramref name="pos"/>: an atom or "(" is returned in
    /// <paramref name="atom"/>, while whitespace, ")" and quoted strings give null. False at the end.
    /// </summary>
    private static bool SkipSearchToken(string input, ref int pos, out string? atom)
    {
        // Whitespace is skipped first. An atom ends at whitespace, a parenthesis or a quote, so
        // "FROM(" yields FROM and leaves "(" for the next call.
        atom = null;
        while (pos < input.Length && char.IsWhiteSpace(input[pos])) pos++;
        if (pos >= input.Length) return false;
        var c = input[pos];
        if (c == ')') { pos++; return true; }
        if (c == '(') { pos++; atom = "("; return true; }
        if (c == '"')
        {
            // Skip the quoted argument, honouring backslash escapes.
            pos++;
            while (pos < input.Length && input[pos] != '"')
                pos += input[pos] == '\\' && pos + 1 < input.Length ? 2 : 1;
            // Steps past the closing quote. For an unterminated string this puts pos one past the
            // end, which the next call treats as the end of input.
            pos++;
            return true;
        }
        var start = pos;
        while (pos < input.Length && !char.IsWhiteSpace(input[pos]) && input[pos] is not ('(' or ')' or '"')) pos++;
        atom = input[start..pos];
        return true;
    }

    /// <summary>Skips one OR operand (a parenthesised list or a single token); false at the end.</summary>
    private static bool SkipSearchOperand(string input, ref int pos)
    {
        // A parenthesised operand is skipped up to its matching close. Quoted strings are jumped
        // over whole, so a ')' inside quotes does not change the depth. An unbalanced list
        // consumes the rest of the input.
        if (!SkipSearchToken(input, ref pos, out var atom)) return false;
        if (atom != "(") return true;
        var depth = 1;
        while (depth > 0 && pos < input.Length)
        {
            var c = input[pos];
            if (c == '"')
            {
                SkipSearchToken(input, ref pos, out _);
                continue;
            }
            if (c == '(') depth++;
            else if (c == ')') depth--;
            pos++;
        }
        return true;
    }

    /// <summary>
    /// Splits input on whitespace into atoms and quoted strings. Quotes are removed, and a
    /// backslash makes the next character literal. Parentheses are not separate tokens: "(FROM a)"
    /// gives "(FROM" and "a)". An unterminated quote takes the rest of the input, and "" yields an
    /// empty token.
    /// </summary>
    public static List<string> TokenizeImapArgs(string input)
    {
        var tokens = new List<string>();
        int pos = 0;
        while (pos < input.Length)
        {
            while (pos < input.Length && char.IsWhiteSpace(input[pos])) pos++;
            if (pos >= input.Length) break;
            if (input[pos] == '"')
            {
                pos++;
                var sb = new StringBuilder();
                while (pos < input.Length && input[pos] != '"')
                {
                    if (input[pos] == '\\' && pos + 1 < input.Length) pos++;
                    sb.Append(input[pos++]);
                }
                if (pos < input.Length && input[pos] == '"') pos++;
                tokens.Add(sb.ToString());
            }
            else
            {
                int start = pos;
                while (pos < input.Length && !char.IsWhiteSpace(input[pos])) pos++;
                tokens.Add(input[start..pos]);
            }
        }
        return tokens;
    }
}
