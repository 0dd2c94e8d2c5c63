/*
 * Runs a hosted POP3 server that accepts plain connections, which can upgrade with STLS, and
 * implicit-TLS connections, and serves each user's maildrop from the mail store. ExecuteAsync
 * binds listeners through ReconcileListenersAsync and rebinds them whenever runtime settings
 * change. Each accept loop hands clients to HandleClientSafeAsync, which enforces connection
 * limits and runs RunSessionAsync: an authorization phase of STLS, USER/PASS and SASL AUTH, then a
 * transaction phase over an in-memory message list. Deletions and retrieval marks change the store
 * only on QUIT, in EnterUpdateStateAsync. A per-user lock, local and optionally cluster-wide,
 * keeps two sessions from holding one maildrop at once.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Pipelines;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Diagnostics;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Auth;
using Evribex.Protocols.Imap;
using Evribex.Protocols.Smtp;
using Evribex.Protocols.Transport;
using Evribex.Security.Tls;
using Evribex.Storage.Caching;

// evribex POP3 listen-accept-pipe: POP3 (STLS) and POP3S (995, implicit TLS), RFC 1939/2449/2595/8314 subset,
// SASL AUTH, USER/PASS gated by RequireTlsForAuth, reads INBOX or INBOX+Junk maildrop, UIDL from
// <UIDVALIDITY>.<UID> (Junk entries prefixed with "j").

namespace Evribex.Protocols.Pop3;

public sealed class Pop3ServerService : BackgroundService
{
    /// <summary>
    /// Value-equality snapshot of the settings that decide which sockets exist;
    /// ReconcileListenersAsync rebuilds listeners only when a freshly computed key differs from the
    /// active one.
    /// </summary>
    private sealed record ListenerKey(
        bool Enabled,
        string Bind,
        int Pop3Port,
        int Pop3sPort);

    /// <summary>
    /// One generation of bound listeners plus the token source that stops their accept loops;
    /// StopActiveListeners cancels, stops and disposes a whole generation together.
    /// </summary>
    private sealed class ActiveListeners
    {
        public required ListenerKey Key { get; init; }
        public List<TcpListener> Listeners { get; } = [];
        public required CancellationTokenSource Cts { get; init; }
    }

    /// <summary>
    /// A maildrop entry for one session: store metadata plus the session-local Deleted and
    /// Retrieved marks, which are applied to the store only on QUIT.
    /// </summary>
    private sealed class Pop3Message
    {
        public required MailMessageMeta Meta { get; init; }
        public required Mailbox Mailbox { get; init; }
        public required string Uidl { get; init; }
        /// <summary>
        /// Clamped so a negative stored size is reported as 0 octets in STAT, LIST and greetings.
        /// </summary>
        public long Size { get => Math.Max(0, Meta.SizeBytes); }
        public bool Deleted { get; set; }
        public bool Retrieved { get; set; }
    }

    public const string Protocol = "POP3";
    private const string ClusterLockNamespace = "pop3-maildrop-lock";
    /// <summary>
    /// Number of non-transport command failures a session may have, counted over its whole life and
    /// not only in a row, before the server closes it.
    /// </summary>
    private const int MaxLocalFailuresPerSession = 3;

    private readonly Pop3Options _opts;
    private readonly IExceptionRecorder _exceptions;
    /// <summary>
    /// Handed to the reject logging so repeated connection-limit rejections are throttled rather
    /// than recorded one by one.
    /// </summary>
    private readonly ConnectionRejectThrottle _connRejectThrottle = new();
    private readonly TcpConnectionGuard _connGuard;

    private DynamicSniCertificateSelector _sniSelector = null!;
    private HotPathCache _hotCache = null!;
    private ProtocolAuthenticator _authenticator = null!;
    private IMailStore _mailStore = null!;
    private IBlobStore _blobStore = null!;
    private IMailEventBus _eventBus = null!;
    private ILogger<Pop3ServerService> _logger = null!;
    private IOptions<ClusterOptions> _clusterOptions = null!;
    private IPop3SettingsProvider? _settingsProvider;
    private IClusterCoordinator _cluster = null!;

    private readonly TaskCompletionSource _boundTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly SemaphoreSlim _reconcileLock = new(1, 1);
    private readonly SemaphoreSlim _changeSignal = new(0, int.MaxValue);
    /// <summary>
    /// Local maildrop locks, principal id to the owning session id; one entry per principal
    /// enforces one session per maildrop on this node.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, string> _maildropLocks = new();
    /// <summary>
    /// Time of each principal's last successful, fully accepted login, used for the LOGIN-DELAY
    /// check.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, DateTimeOffset> _lastLogin = new();

    private ActiveListeners? _active;
    private CancellationToken _serviceToken = CancellationToken.None;
    /// <summary>
    /// Session token source, kept apart from the listener tokens so rebinding listeners does not
    /// cut off sessions in progress; only StopAsync and Dispose cancel it.
    /// </summary>
    private readonly CancellationTokenSource _sessionForceShutdownCts = new();
    private int _activeSessions;

    public Pop3ServerService(
        IOptions<Pop3Options> options,
        DynamicSniCertificateSelector sniSelector,
        HotPathCache hotCache,
        ProtocolAuthenticator authenticator,
        IMailStore mailStore,
        IBlobStore blobStore,
        IMailEventBus eventBus,
        ILogger<Pop3ServerService> logger,
        IExceptionRecorder? exceptionRecorder = null,
        IOptions<ClusterOptions>? clusterOptions = null,
        IPop3SettingsProvider? settingsProvider = null,
        IClusterCoordinator? cluster = null)
    {
        _sniSelector = sniSelector;
        _hotCache = hotCache;
        _authenticator = authenticator;
        _mailStore = mailStore;
        _blobStore = blobStore;
        _eventBus = eventBus;
        _logger = logger;
        _clusterOptions = clusterOptions!;
        _settingsProvider = settingsProvider;
        _cluster = cluster!;

        _opts = options.Value;
        _exceptions = exceptionRecorder ?? NullExceptionRecorder.Instance;
        // Limits have floors: MaxConcurrentConnections 8 becomes 16 in total, and
        // MaxConnectionsPerIp 2 becomes 4 per address.
        _connGuard = new TcpConnectionGuard(
            Math.Max(16, options.Value.MaxConcurrentConnections),
            Math.Max(4, options.Value.MaxConnectionsPerIp));
        BoundAddressDisplay = string.Empty;
    }

    public int BoundPop3Port { get; private set; }
    public int BoundPop3sPort { get; private set; }
    public bool IsDualStackBound { get; private set; }
    public string BoundAddressDisplay { get; private set; }
    public string? LastListenerError { get; private set; }
    public int ActiveSessions => Volatile.Read(ref _activeSessions);

    /// <summary>
    /// Runtime settings from the provider override the static options field by field; a null field,
    /// or no provider at all, falls back to the options.
    /// </summary>
    private Pop3RuntimeSettings Runtime => _settingsProvider?.Current ?? new Pop3RuntimeSettings();

    public bool EffectiveEnabled => Runtime.Enabled ?? _opts.Enabled;
    public int EffectivePop3Port => Runtime.Pop3Port ?? _opts.Pop3Port;
    public int EffectivePop3sPort => Runtime.Pop3sPort ?? _opts.Pop3sPort;
    /// <summary>
    /// Double negation keeps the runtime flag's meaning: AllowPlaintextAuth true gives false, false
    /// gives true, and null falls back to the option's RequireTlsForAuth.
    /// </summary>
    public bool EffectiveRequireTlsForAuth => !(Runtime.AllowPlaintextAuth ?? !_opts.RequireTlsForAuth);
    public string ServerHostName => _opts.ServerHostName;

    /// <summary>Completes after the initial listener reconciliation, so alternate listeners are actually accepting.</summary>
    public Task WaitUntilBoundAsync(CancellationToken ct = default) => _boundTcs.Task.WaitAsync(ct);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Stored so each listener generation can link its token source to service shutdown.
        _serviceToken = stoppingToken;
        if (_settingsProvider != null)
        {
            _settingsProvider.Changed += OnSettingsChanged;
        }

        try
        {
            // The initial bind runs before the bound signal is set, so WaitUntilBoundAsync callers
            // see the ports already accepting or a failed bind recorded in LastListenerError.
            await ReconcileListenersAsync(stoppingToken).ConfigureAwait(false);
            _boundTcs.TrySetResult();
            while (!stoppingToken.IsCancellationRequested)
            {
                // Each settings change releases the semaphore once, so several quick changes queue
                // several reconciles; the later ones find an equal key and return at once.
                await _changeSignal.WaitAsync(stoppingToken).ConfigureAwait(false);
                await ReconcileListenersAsync(stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // shutdown
        }
        finally
        {
            if (_settingsProvider != null)
            {
                _settingsProvider.Changed -= OnSettingsChanged;
            }

            StopActiveListeners();
            // Also set on exit so waiters never hang when startup was cancelled before the first
            // bind completed.
            _boundTcs.TrySetResult();
        }
    }

    private void OnSettingsChanged()
    {
        _changeSignal.Release();
    }

    public async Task ReconcileListenersAsync(CancellationToken ct = default)
    {
        // Serialized because this method is public and also runs from the settings loop; two runs
        // at once could each stop and rebind the same ports.
        await _reconcileLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var key = new ListenerKey(
                EffectiveEnabled,
                _opts.BindAddress ?? "0.0.0.0",
                EffectivePop3Port,
                EffectivePop3sPort);
            if (_active != null && _active.Key == key)
            {
                return;
            }

            // Any difference in the key, such as one changed port, tears down both listeners and
            // binds afresh.
            StopActiveListeners();
            LastListenerError = null;
            if (!key.Enabled)
            {
                return;
            }

            var active = new ActiveListeners
            {
                Key = key,
                Cts = CancellationTokenSource.CreateLinkedTokenSource(_serviceToken),
            };
            try
            {
                // A negative port disables that listener, so POP3 alone or POP3S alone can be
                // served.
                if (key.Pop3Port >= 0)
                {
                    var (listener, port, dual, display) = DualStackTcpListenerHelper.StartListener(key.Bind, key.Pop3Port);
                    active.Listeners.Add(listener);
                    // The bound port comes from the helper, so a configured port of 0 reports
                    // whatever port the system picked.
                    BoundPop3Port = port;
                    IsDualStackBound = dual;
                    BoundAddressDisplay = display;
                    // The accept loop runs without being awaited; it ends when this generation's
                    // token is cancelled or its listener is stopped.
                    _ = AcceptLoopAsync(listener, false, active.Cts.Token);
                }

                if (key.Pop3sPort >= 0)
                {
                    var (listener, port, dual, display) = DualStackTcpListenerHelper.StartListener(key.Bind, key.Pop3sPort);
                    active.Listeners.Add(listener);
                    BoundPop3sPort = port;
                    IsDualStackBound = dual;
                    // Dual-stack state and display text are shared by both listeners, so when both
                    // bind the POP3S values overwrite the POP3 ones.
                    BoundAddressDisplay = display;
                    _ = AcceptLoopAsync(listener, true, active.Cts.Token);
                }

                _active = active;
                _logger.LogInformation(
                    "evribex POP3 listening on {BindDisplay} (POP3:{Pop3Port}, POP3S:{Pop3sPort})",
                    BoundAddressDisplay,
                    BoundPop3Port,
                    BoundPop3sPort);
            }
            catch (Exception ex)
            {
                LastListenerError = ex.Message;
                _exceptions.Record(ex, Protocol, "ListenerStartup", ExceptionSeverity.Fatal);
                // The partial generation is published so StopActiveListeners stops any listener
                // already started and disposes the token source.
                _active = active;
                StopActiveListeners();
                // Set again after the stop call, because StopActiveListeners leaves the error
                // alone and the value must survive for status readers.
                LastListenerError = ex.Message;
            }
        }
        finally
        {
            _reconcileLock.Release();
        }
    }

    private void StopActiveListeners()
    {
        var active = _active;
        // Cleared before stopping so a concurrent reader never sees a generation that is being
        // torn down.
        _active = null;
        BoundPop3Port = 0;
        BoundPop3sPort = 0;
        if (active == null)
        {
            return;
        }

        try
        {
            // Cancels the accept loops first; the Stop calls below then unblock any
            // AcceptTcpClientAsync still waiting.
            active.Cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        foreach (var listener in active.Listeners)
        {
            try
            {
                listener.Stop();
            }
            catch (Exception ex)
            {
                _exceptions.Record(ex, Protocol, "ListenerStop", ExceptionSeverity.Warning);
            }
        }

        active.Cts.Dispose();
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // New connections stop first, then base.StopAsync cancels ExecuteAsync, and only then are
        // live sessions drained.
        StopActiveListeners();
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
        if (Volatile.Read(ref _activeSessions) > 0)
        {
            using var drainCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Sessions get up to 10 seconds, checked every 50 ms, to finish on their own before
            // the forced cancel below.
            drainCts.CancelAfter(TimeSpan.FromSeconds(10));
            while (Volatile.Read(ref _activeSessions) > 0 && !drainCts.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(50, drainCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        try
        {
            // Cancels every remaining session token, which the session's blocked reads and writes
            // observe.
            _sessionForceShutdownCts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public override void Dispose()
    {
        try
        {
            _sessionForceShutdownCts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        _sessionForceShutdownCts.Dispose();
        base.Dispose();
    }

    private async Task AcceptLoopAsync(TcpListener listener, bool implicitTls, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient? client = null;
            try
            {
                // NoDelay sends each short POP3 reply at once instead of letting Nagle batching
                // hold it back.
                client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
                client.NoDelay = true;
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception ex)
            {
                _exceptions.Record(ex, Protocol, "Accept");
                try
                {
                    // A short pause after an unexpected accept error keeps a repeating failure
                    // from spinning the loop.
                    await Task.Delay(50, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                continue;
            }
#pragma warning disable CA2000
            // Ownership of the client passes to the handler, which disposes it on every path;
            // nulling the local keeps this loop from touching it again.
            _ = HandleClientSafeAsync(client, implicitTls, _sessionForceShutdownCts.Token);
            client = null;
#pragma warning restore CA2000
        }
    }

    private async Task HandleClientSafeAsync(TcpClient client, bool implicitTls, CancellationToken serverCt)
    {
        // Short session id: the first 8 hex digits of a new GUID, used only to tag traces and
        // logs.
        var sessionId = Guid.NewGuid().ToString("N")[..8];
        IPAddress remoteIp;
        try
        {
            // Reading the remote endpoint can fail once the peer has already gone, and such a
            // client is dropped silently.
            remoteIp = DualStackTcpListenerHelper.NormalizeRemoteAddress(client.Client.RemoteEndPoint);
        }
        catch
        {
            client.Dispose();
            return;
        }

        if (!_connGuard.TryAcquire(remoteIp, out var connectionLease))
        {
            ConnectionRejectLogging.RecordConnectionLimitRejected(
                _exceptions, _connRejectThrottle, Protocol, Protocol, "ConnGuard", remoteIp);
            try
            {
                // An error line is written only on plain connections; on the implicit-TLS port the
                // client expects a handshake, not text.
                if (!implicitTls)
                {
                    using var guardCts = CancellationTokenSource.CreateLinkedTokenSource(serverCt);
                    // The rejection write gets at most 2 seconds so a slow peer cannot hold the
                    // rejected socket open.
                    guardCts.CancelAfter(TimeSpan.FromSeconds(2));
                    await client.GetStream()
                        .WriteAsync("-ERR [SYS/TEMP] Too many concurrent POP3 connections\r\n"u8.ToArray(), guardCts.Token)
                        .ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                _exceptions.Record(ex, Protocol, "ConnGuardWrite", ExceptionSeverity.Warning, remoteIp.ToString());
            }
            finally
            {
                client.Dispose();
            }

            return;
        }

        using (client)
        using (connectionLease)
        {
            // Counted inside the lease scope so StopAsync's drain loop sees every session that got
            // past the connection guard.
            Interlocked.Increment(ref _activeSessions);
            using var protocolSessionLease = ProtocolConnectionCounter.Track("pop3");
            try
            {
                using var sessionCts = CancellationTokenSource.CreateLinkedTokenSource(serverCt);
                // Hard cap on session length, never under 10 minutes: MaxSessionMinutes 5 becomes
                // 10, while 60 stays 60.
                sessionCts.CancelAfter(
                    TimeSpan.FromMinutes(Math.Max(10, _opts.MaxSessionMinutes)));
                await RunSessionAsync(client, remoteIp, sessionId, implicitTls, sessionCts.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (serverCt.IsCancellationRequested)
            {
                // shutdown
            }
            catch (Exception ex) when (
                ex is OperationCanceledException or IOException or AuthenticationException
                    or InvalidDataException or SocketException or TimeoutException)
            {
                // Expected network-level failures are recorded as warnings, except when the peer
                // simply disconnected.
                if (!ImapServerService.IsBenignPeerDisconnect(ex))
                {
                    _exceptions.Record(
                        ex,
                        Protocol,
                        "Session",
                        ExceptionSeverity.Warning,
                        remoteIp.ToString());
                }
            }
            catch (Exception ex)
            {
                // Any other exception is an error that ended the session; it is recorded and
                // logged with the session id.
                _exceptions.Record(
                    ex,
                    Protocol,
                    "Session",
                    ExceptionSeverity.Error,
                    remoteIp.ToString());
                _logger.LogWarning(ex, "Unhandled POP3 session error [{SessionId}]", sessionId);
            }
            finally
            {
                Interlocked.Decrement(ref _activeSessions);
            }
        }
    }

    private async Task RunSessionAsync(TcpClient client, IPAddress remoteIp, string sessionId, bool implicitTls, CancellationToken ct)
    {
        // A trusted proxy header, if any, is consumed here, and the stream and client address it
        // yields replace the raw socket's.
        Stream activeStream = client.GetStream();
        (activeStream, var effectiveIp, _) = await ProxyProtocolReader
            .UnwrapIfTrustedAsync(activeStream, remoteIp, _clusterOptions?.Value, ct, protocolName: Protocol)
            .ConfigureAwait(false);
        remoteIp = effectiveIp;
        var ipText = remoteIp.ToString();

        // The address rule is checked on the real client address, before TLS and before any
        // greeting, so denied clients get nothing else.
        var secRule = _hotCache.EvaluateIp(remoteIp);
        if (secRule is not null && (secRule.Action == SecurityAction.Deny ||
            !secRule.Permissions.HasFlag(SecurityPermissionFlags.Connect)))
        {
            if (!implicitTls)
            {
                // The refusal text is written only on plain connections, for the same reason as in
                // the connection-guard rejection.
                await activeStream.WriteAsync("-ERR [SYS/PERM] Connection refused by security policy\r\n"u8.ToArray(), ct).ConfigureAwait(false);
            }
            return;
        }

        bool isTls = false;
        if (implicitTls)
        {
            var sslTemp = await UpgradeToTlsAsync(activeStream, ct).ConfigureAwait(false);
            if (sslTemp == null)
            {
                return;
            }
            activeStream = sslTemp;
            isTls = true;
        }

        // leaveOpen keeps the pipes from closing the stream when they complete, so STLS can
        // replace them over the same connection.
        PipeReader reader = PipeReader.Create(activeStream, new StreamPipeReaderOptions(leaveOpen: true));
        PipeWriter writer = PipeWriter.Create(activeStream, new StreamPipeWriterOptions(leaveOpen: true));

        Principal? user = null;
        string? pendingUser = null;
        int authFailures = 0;
        List<Pop3Message> maildrop = [];
        string? heldLockSession = null;
        DateTimeOffset lastLockRefresh = DateTimeOffset.MinValue;
        bool closeAfterReply = false;
        var sasl = new SaslServer(_authenticator);
        int localFailures = 0;

        // The greeting carries no timestamp challenge, which fits APOP being refused later.
        var bannerLine = "+OK " + _opts.ServerHostName + " evribex POP3 server ready";
        // Writes one reply line with CRLF; trace false keeps a line, such as a SASL challenge, out
        // of the live protocol trace.
        Func<string, bool, Task> send = async delegate (string line, bool trace) {
            if (trace)
            {
                _eventBus.Publish(new LiveProtocolTraceEvent(Protocol, ipText, sessionId, "S:", line));
            }

            await writer.WriteAsync(Encoding.UTF8.GetBytes(line + "\r\n"), ct).ConfigureAwait(false);
        };
        // Multi-line reply: lines starting with '.' get one more dot so the client cannot read
        // them as the end, every 2000 lines are written out to bound the buffer, and a lone '.'
        // line ends the reply.
        Func<string, IEnumerable<string>, Task> sendMulti = async delegate (string first, IEnumerable<string> lines) 
        {
            _eventBus.Publish(new LiveProtocolTraceEvent(Protocol, ipText, sessionId, "S:", first));
            var sb = new StringBuilder(first).Append("\r\n");
            int n = 0;
            foreach (var line in lines)
            {
                if (line.StartsWith('.'))
                {
                    sb.Append('.');
                }

                sb.Append(line).Append("\r\n");
                if ((++n % 2000) == 0)
                {
                    await writer.WriteAsync(Encoding.UTF8.GetBytes(sb.ToString()), ct).ConfigureAwait(false);
                    sb.Clear();
                }
            }
            sb.Append(".\r\n");
            await writer.WriteAsync(Encoding.UTF8.GetBytes(sb.ToString()), ct).ConfigureAwait(false);
        };
        // Idle limit: 30 seconds before login and IdleTimeoutMinutes, at least 1, after it; an
        // idle timeout turns into TimeoutException while session cancellation passes through
        // unchanged.
        Func<int, Task<string?>> readLine = async delegate (int maxLength) {
            using var idleCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            idleCts.CancelAfter(
                user == null
                ? TimeSpan.FromSeconds(30)
                : TimeSpan.FromMinutes(Math.Max(1, _opts.IdleTimeoutMinutes)));
            try
            {
                return await EsmtpServerService.ReadCrLfLineAsync(reader, maxLength, idleCts.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new TimeoutException("POP3 autologout timer expired.");
            }
        };
        // True only on a plain connection while plaintext auth is disallowed; once STLS succeeds
        // isTls makes it false.
        Func<bool> requireTlsForAuth = delegate { return !isTls && EffectiveRequireTlsForAuth; };
        // Built fresh on each CAPA, so the list shows the current state: STLS, USER and SASL
        // appear only before login, and STLS only before TLS.
        Func<IEnumerable<string>> buildCapabilities = delegate {
            var caps = new List<string>
            {
                "TOP",
                "UIDL",
                "RESP-CODES",
                "AUTH-RESP-CODE",
                "PIPELINING",
                "EXPIRE " + (_opts.ExpireDays >= 0 ? _opts.ExpireDays.ToString(CultureInfo.InvariantCulture) : "NEVER"),
            };
            if (_opts.LoginDelaySeconds > 0)
            {
                caps.Add("LOGIN-DELAY " + _opts.LoginDelaySeconds.ToString(CultureInfo.InvariantCulture));
            }

            caps.Add("UTF8");
            if (user == null)
            {
                if (!isTls)
                {
                    caps.Add("STLS");
                }

                if (isTls || !EffectiveRequireTlsForAuth)
                {
                    caps.Add("USER");
                }

                // Mechanisms that need encryption are withheld on a plain connection when TLS is
                // required for auth.
                var mechs = sasl.Mechanisms("pop", isTls || !EffectiveRequireTlsForAuth, true);
                if (mechs.Count > 0)
                {
                    caps.Add("SASL " + string.Join(' ', mechs));
                }
            }

            caps.Add("IMPLEMENTATION evribex");
            return caps;
        };
        // Shared end of USER/PASS and AUTH: it turns an auth result into either a logged-in,
        // locked and loaded session or an -ERR reply, and it sets closeAfterReply when the session
        // must end.
        async Task<bool> completeLoginAsync(ProtocolAuthResult authRes)
        {
            if (!authRes.Succeeded || authRes.Principal == null)
            {
                authFailures++;
                _eventBus.Publish(new ServerAuthFailureEvent(Protocol, ipText, authRes.Principal?.Name, authRes.ClientMessage));
                var msg = authRes.ClientMessage is { Length: > 0 }
                    ? "-ERR [AUTH] " + authRes.ClientMessage
                    : "-ERR Authentication failed";
                await send(msg, true).ConfigureAwait(false);
                // After the third failed attempt the main loop stops once this reply is sent.
                if (authFailures >= 3)
                {
                    closeAfterReply = true;
                }

                return false;
            }

            user = authRes.Principal;
            _eventBus.Publish(new ServerAuthSuccessEvent(Protocol, ipText, user.Id, user.Name));

            // LOGIN-DELAY: a login within LoginDelaySeconds of this user's last accepted login is
            // refused and the connection closed; with 60 s, a login 20 s after the last one fails.
            if (_opts.LoginDelaySeconds > 0
                && _lastLogin.TryGetValue(user.Id, out var last)
                && DateTimeOffset.UtcNow - last < TimeSpan.FromSeconds(_opts.LoginDelaySeconds))
            {
                await send("-ERR [LOGIN-DELAY] Logins too frequent, try again later", true).ConfigureAwait(false);
                user = null;
                closeAfterReply = true;
                return false;
            }

            // The lock is taken before the maildrop is read, so two sessions never hold
            // independent copies of the same maildrop's deletion marks.
            if (!await TryLockMaildropAsync(user.Id, sessionId, ct).ConfigureAwait(false))
            {
                await send("-ERR [IN-USE] Maildrop already locked by another session", true).ConfigureAwait(false);
                user = null;
                closeAfterReply = true;
                return false;
            }
            heldLockSession = sessionId;
            lastLockRefresh = DateTimeOffset.UtcNow;
            // Updated only after the delay and lock checks pass, so refused attempts do not push
            // the next allowed login further out.
            _lastLogin[user.Id] = DateTimeOffset.UtcNow;

            // The maildrop is a snapshot taken at login; mail arriving later is not seen until the
            // next session.
            maildrop = await LoadMaildropAsync(user, _opts.MaildropMode, ct).ConfigureAwait(false);
            await send(
                    $"+OK {user.Name}'s maildrop has {maildrop.Count(m => !m.Deleted)} messages ({maildrop.Sum(m => m.Size)} octets)",
                    true)
                .ConfigureAwait(false);
            return true;
        }
        Func<string, string?, Task<bool>> authenticateUserPass = async delegate (string username, string? password) {
            var authRes = await _authenticator.AuthenticateCredentialsAsync(
                username,
                password,
                "pop3",
                remoteIp,
                ct).ConfigureAwait(false);
            return await completeLoginAsync(authRes).ConfigureAwait(false);
        };
        // SASL continuation: sends "+ " and the challenge untraced, then reads the client's
        // response with a larger line limit than commands.
        Func<string, Task<string?>> challenge = async delegate (string ch) {
            await send("+ " + ch, false).ConfigureAwait(false);
            return await readLine(65536).ConfigureAwait(false);
        };
        // Parses a 1-based message number with no sign or whitespace allowed; numbers out of range
        // or marked deleted fail, so the caller answers "No such message".
        bool inRange(string? arg, out Pop3Message? msg)
        {
            msg = null;
            if (!int.TryParse(arg, NumberStyles.None, CultureInfo.InvariantCulture, out var n) || n < 1 || n > maildrop.Count)
            {
                return false;
            }

            msg = maildrop[n - 1];
            return !msg.Deleted;
        }

        await send(bannerLine, true).ConfigureAwait(false);

        try
        {
            // closeAfterReply lets a handler send its reply first and then end the session through
            // the loop condition.
            while (!ct.IsCancellationRequested && !closeAfterReply)
            {
                String? line;
                try
                {
                    line = await readLine(8192).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    // An idle timeout ends the session with no update state, so DELE marks are
                    // dropped and the maildrop stays as it was.
                    await send("-ERR [SYS/TEMP] Autologout: idle timeout, no changes applied", true).ConfigureAwait(false);
                    return;
                }

                if (line == null)
                {
                    break;
                }
                if (line.Length == 0)
                {
                    continue;
                }

                var sp = line.IndexOf(' ');
                // Commands are case-insensitive; everything after the first space is kept as the
                // raw argument string.
                var cmd = (sp < 0 ? line : line[..sp]).ToUpperInvariant();
                var args = sp < 0 ? string.Empty : line[(sp + 1)..];

                // Passwords and SASL initial responses are masked in the trace; an AUTH line with
                // only a mechanism name is traced as sent.
                var traceLine = cmd switch
                {
                    "PASS" => "PASS [REDACTED]",
                    "AUTH" when args.Contains(' ') => "AUTH " + args[..args.IndexOf(' ')] + " [REDACTED]",
                    _ => line,
                };
                _eventBus.Publish(new LiveProtocolTraceEvent(Protocol, ipText, sessionId, "C:", traceLine));

                // Exception filter: transport failures return false and escape to
                // HandleClientSafeAsync, while server-side failures are logged here and answered
                // with a temporary error, keeping the session alive.
                bool LocalFailure(Exception ex)
                {
                    if (SessionFailureClassifier.IsTransportFailure(ex, ct))
                    {
                        return false;
                    }

                    _exceptions.Record(
                        ex,
                        Protocol,
                        "LocalFailure:" + cmd,
                        ExceptionSeverity.Error,
                        ipText,
                        user?.Name);
                    _logger.LogWarning(
                        ex,
                        "POP3 [{SessionId}] {Command} failed locally, answered -ERR [SYS/TEMP]",
                        sessionId,
                        cmd);
                    return true;
                }
                string finish;

                try
                {
                    // The cluster lock is refreshed only as commands arrive, at most once every 2
                    // minutes, well inside its TTL.
                    if (user != null && heldLockSession != null && DateTimeOffset.UtcNow - lastLockRefresh > TimeSpan.FromMinutes(2))
                    {
                        lastLockRefresh = DateTimeOffset.UtcNow;
                        await RefreshClusterLockAsync(user.Id, sessionId, ct).ConfigureAwait(false);
                    }

                    switch (cmd)
                    {
                        case "CAPA":
                            await sendMulti("+OK Capability list follows", buildCapabilities()).ConfigureAwait(false);
                            break;
                        case "QUIT":
                            // QUIT before login ends the session without an update phase.
                            if (user == null)
                            {
                                await send("+OK " + ServerHostName + " POP3 server signing off", true).ConfigureAwait(false);
                                return;
                            }

                            // Only an authenticated QUIT applies DELE and retrieval marks; a
                            // dropped connection leaves them unapplied.
                            finish = await EnterUpdateStateAsync(user, maildrop, ipText, ct).ConfigureAwait(false);
                            await send(finish, true).ConfigureAwait(false);
                            return;
                        case "NOOP":
                            if (user == null)
                            {
                                await send("-ERR Authenticate first", true).ConfigureAwait(false);
                                break;
                            }

                            await send("+OK", true).ConfigureAwait(false);
                            break;
                        case "STLS":
                            if (user != null || isTls)
                            {
                                await send(isTls ? "-ERR TLS already active" : "-ERR Command not valid in this state", true).ConfigureAwait(false);
                                break;
                            }

                            await send("+OK Begin TLS negotiation", true).ConfigureAwait(false);
                            // Both pipes are completed before the handshake so no buffered
                            // plaintext is read or written over the encrypted stream; bytes
                            // already buffered by the old reader are dropped with it.
                            await reader.CompleteAsync().ConfigureAwait(false);
                            await writer.CompleteAsync().ConfigureAwait(false);
                            var sslStls = await UpgradeToTlsAsync(activeStream, ct).ConfigureAwait(false);
                            if (sslStls == null)
                            {
                                return;
                            }
                            activeStream = sslStls;
                            isTls = true;
                            // A USER given before TLS cannot be paired with a PASS sent after it.
                            pendingUser = null;
                            // Fresh pipes wrap the TLS stream for the rest of the session.
                            reader = PipeReader.Create(activeStream, new StreamPipeReaderOptions(leaveOpen: true));
                            writer = PipeWriter.Create(activeStream, new StreamPipeWriterOptions(leaveOpen: true));
                            break;

                        case "UTF8":
                            await send(user == null ? "+OK UTF8 enabled" : "-ERR Command not valid in this state", true).ConfigureAwait(false);
                            break;
                        case "USER":
                            if (user != null)
                            {
                                await send("-ERR Already authenticated", true).ConfigureAwait(false);
                                break;
                            }

                            if (requireTlsForAuth())
                            {
                                await send("-ERR [AUTH] Plaintext authentication disallowed on unencrypted connections, use STLS or port 995", true).ConfigureAwait(false);
                                break;
                            }

                            if (string.IsNullOrWhiteSpace(args))
                            {
                                await send("-ERR Syntax: USER <name>", true).ConfigureAwait(false);
                                break;
                            }

                            // The name is only remembered; nothing is checked until PASS arrives.
                            pendingUser = args.Trim();
                            await send("+OK Send password", true).ConfigureAwait(false);
                            break;
                        case "PASS":
                            if (user != null)
                            {
                                await send("-ERR Already authenticated", true).ConfigureAwait(false);
                                break;
                            }

                            if (requireTlsForAuth())
                            {
                                await send("-ERR [AUTH] Plaintext authentication disallowed on unencrypted connections, use STLS or port 995", true).ConfigureAwait(false);
                                break;
                            }

                            if (pendingUser == null)
                            {
                                await send("-ERR USER first", true).ConfigureAwait(false);
                                break;
                            }

                            var name = pendingUser;
                            // Cleared before authenticating, so a failed PASS needs a new USER.
                            pendingUser = null;
                            await authenticateUserPass(name, args).ConfigureAwait(false);
                            break;

                        case "APOP":
                            await send("-ERR [AUTH] APOP is not supported, use SASL PLAIN over TLS", true).ConfigureAwait(false);
                            break;
                        case "AUTH":
                            if (user != null)
                            {
                                await send("-ERR Already authenticated", true).ConfigureAwait(false);
                                break;
                            }

                            if (string.IsNullOrWhiteSpace(args))
                            {
                                // AUTH without arguments lists the mechanisms usable on this
                                // connection, in the multi-line format.
                                await sendMulti("+OK SASL mechanisms follow", sasl.Mechanisms("pop", !requireTlsForAuth(), true)).ConfigureAwait(false);
                                break;
                            }

                            var parts = args.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                            var mechName = parts[0].ToUpperInvariant();
                            if (!sasl.IsOffered(mechName, "pop", !requireTlsForAuth(), true))
                            {
                                // A mechanism that would be offered over TLS gets a TLS-required
                                // reply, so the client knows to upgrade rather than switch
                                // mechanism.
                                await send(
                                        requireTlsForAuth() && sasl.IsOffered(mechName, "pop", true, true)
                                            ? "-ERR [AUTH] Authentication requires TLS, use STLS or port 995"
                                            : "-ERR Unsupported SASL mechanism",
                                        true)
                                    .ConfigureAwait(false);
                                break;
                            }

                            var outcome = await sasl.AuthenticateAsync(
                                mechName,
                                parts.Length > 1 ? parts[1].Trim() : null,
                                challenge,
                                "pop3",
                                "pop",
                                remoteIp,
                                clientInfo: null,
                                ct: ct).ConfigureAwait(false);
                            // A client that vanished mid-exchange ends the session with no reply,
                            // since there is no one to answer.
                            if (outcome.Failure == SaslFailure.Disconnected)
                            {
                                return;
                            }

                            if (outcome.Failure == SaslFailure.Cancelled)
                            {
                                await send("-ERR Authentication cancelled", true).ConfigureAwait(false);
                                break;
                            }

                            if (outcome.Failure == SaslFailure.Malformed)
                            {
                                await send("-ERR [AUTH] Invalid SASL response", true).ConfigureAwait(false);
                                break;
                            }

                            // With no failure code the SASL outcome carries an auth result, which
                            // goes through the same login path as PASS.
                            await completeLoginAsync(outcome.Result!).ConfigureAwait(false);
                            break;
                        case "STAT":
                            if (user == null)
                            {
                                await send("-ERR Authenticate first", true).ConfigureAwait(false);
                                break;
                            }

                            // STAT counts only messages not marked deleted in this session.
                            var live = maildrop.Where(m => !m.Deleted).ToList();
                            await send($"+OK {live.Count} {live.Sum(m => m.Size)}", true).ConfigureAwait(false);
                            break;
                        case "LIST":
                        case "UIDL":
                            if (user == null)
                            {
                                await send("-ERR Authenticate first", true).ConfigureAwait(false);
                                break;
                            }

                            var listing = cmd == "LIST";
                            if (!string.IsNullOrWhiteSpace(args))
                            {
                                if (!inRange(args.Trim(), out var single))
                                {
                                    await send("-ERR No such message", true).ConfigureAwait(false);
                                    break;
                                }

                                // Message numbers stay tied to original positions, so after DELE 2
                                // the list shows 1, 3, 4 and never renumbers.
                                var single1 = maildrop.IndexOf(single!) + 1;
                                await send(listing ? $"+OK {single1} {single!.Size}" : $"+OK {single1} {single!.Uidl}", true).ConfigureAwait(false);
                                break;
                            }

                            var lines = new List<string>(maildrop.Count);
                            for (int i = 0; i < maildrop.Count; i++)
                            {
                                if (maildrop[i].Deleted)
                                {
                                    continue;
                                }

                                lines.Add(listing ? $"{i + 1} {maildrop[i].Size}" : $"{i + 1} {maildrop[i].Uidl}");
                            }

                            var first = listing
                                ? $"+OK {lines.Count} messages ({maildrop.Where(m => !m.Deleted).Sum(m => m.Size)} octets)"
                                : "+OK Unique-ID listing follows";
                            await sendMulti(first, lines).ConfigureAwait(false);
                            break;
                        case "RETR":
                            if (user == null)
                            {
                                await send("-ERR Authenticate first", true).ConfigureAwait(false);
                                break;
                            }

                            if (!inRange(args.Trim(), out var retr))
                            {
                                await send("-ERR No such message", true).ConfigureAwait(false);
                                break;
                            }

                            // A message counts as retrieved only when its content was sent; a blob
                            // that cannot be opened leaves the mark unset.
                            if (!await StreamMessageAsync(writer, retr!, null, ipText, sessionId, ct).ConfigureAwait(false))
                            {
                                break;
                            }

                            retr!.Retrieved = true;
                            break;
                        case "TOP":
                            if (user == null)
                            {
                                await send("-ERR Authenticate first", true).ConfigureAwait(false);
                                break;
                            }

                            // TOP needs exactly two arguments, the message number and a count of
                            // body lines, both unsigned.
                            var topArgs = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                            if (topArgs.Length != 2 || !int.TryParse(topArgs[1], NumberStyles.None, CultureInfo.InvariantCulture, out var topLines))
                            {
                                await send("-ERR Syntax: TOP <msg> <lines>", true).ConfigureAwait(false);
                                break;
                            }

                            if (!inRange(topArgs[0], out var top))
                            {
                                await send("-ERR No such message", true).ConfigureAwait(false);
                                break;
                            }

                            // TOP does not set Retrieved, so it never triggers expire-on-retrieve
                            // or Seen updates.
                            await StreamMessageAsync(writer, top!, topLines, ipText, sessionId, ct).ConfigureAwait(false);
                            break;
                        case "DELE":
                            if (user == null)
                            {
                                await send("-ERR Authenticate first", true).ConfigureAwait(false);
                                break;
                            }

                            // Parsed here rather than through inRange so an already-deleted
                            // message gets its own reply.
                            if (!int.TryParse(args.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var n) || n < 1 || n > maildrop.Count)
                            {
                                await send("-ERR No such message", true).ConfigureAwait(false);
                                break;
                            }

                            var victim = maildrop[n - 1];
                            if (victim.Deleted)
                            {
                                await send($"-ERR Message {n} already deleted", true).ConfigureAwait(false);
                                break;
                            }

                            // A legal hold stops even the session-local mark, so the client learns
                            // of it at once rather than at QUIT.
                            if (await IsUnderLegalHoldAsync(victim.Meta, ct).ConfigureAwait(false))
                            {
                                await send($"-ERR [SYS/PERM] Message {n} is under legal hold and cannot be deleted", true).ConfigureAwait(false);
                                break;
                            }

                            victim.Deleted = true;
                            await send($"+OK Message {n} deleted", true).ConfigureAwait(false);
                            break;
                        case "RSET":
                            if (user == null)
                            {
                                await send("-ERR Authenticate first", true).ConfigureAwait(false);
                                break;
                            }

                            // RSET clears deletion marks only; retrieval marks stay and still add
                            // Seen or expiry at QUIT.
                            foreach (var m in maildrop)
                            {
                                m.Deleted = false;
                            }

                            await send($"+OK Maildrop has {maildrop.Count} messages ({maildrop.Sum(m => m.Size)} octets)", true).ConfigureAwait(false);
                            break;
                        default:
                            await send("-ERR Unknown command", true).ConfigureAwait(false);
                            break;
                    }
                }
                catch (Exception ex) when (LocalFailure(ex))
                {
                    // Counts local failures over the whole session; on the third the session
                    // closes after the reply.
                    localFailures++;
                    if (localFailures >= MaxLocalFailuresPerSession)
                    {
                        await send("-ERR [SYS/TEMP] Service temporarily unavailable, closing connection", true).ConfigureAwait(false);
                        return;
                    }

                    await send("-ERR [SYS/TEMP] Temporary server failure, try again later", true).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            // Runs on every exit, including errors and timeouts, so the maildrop lock never
            // outlives the session.
            if (user != null && heldLockSession != null)
            {
                await ReleaseMaildropLockAsync(user.Id, heldLockSession).ConfigureAwait(false);
            }

            // Completing a pipe may throw InvalidOperationException when it is already completed
            // or in use, and that is ignored.
            try { await reader.CompleteAsync().ConfigureAwait(false); } catch (InvalidOperationException) { }
            try { await writer.CompleteAsync().ConfigureAwait(false); } catch (InvalidOperationException) { }
            // Only a TLS wrapper is disposed here; the network stream underneath belongs to the
            // TcpClient, which the caller disposes.
            if (activeStream is SslStream ssl) await ssl.DisposeAsync().ConfigureAwait(false);
        }
    }

    private async Task<SslStream?> UpgradeToTlsAsync(Stream inner, CancellationToken ct)
    {
        // leaveInnerStreamOpen keeps the socket stream alive when the TLS stream is disposed, so
        // the TcpClient still owns it.
        var ssl = new SslStream(inner, leaveInnerStreamOpen: true);
        try
        {
            using var tlsCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Handshake limit of at least 5 seconds: TlsHandshakeTimeoutSeconds 2 becomes 5.
            tlsCts.CancelAfter(TimeSpan.FromSeconds(Math.Max(5, _opts.TlsHandshakeTimeoutSeconds)));
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                ClientCertificateRequired = false,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                ServerCertificateSelectionCallback = (_, host) => _sniSelector.SelectCertificate(host)
            }, tlsCts.Token).ConfigureAwait(false);
            return ssl;
        }
        catch (Exception ex) when (ImapServerService.IsBenignPeerDisconnect(ex))
        {
            // A peer that drops during the handshake gives null, and the session just ends without
            // recording an error.
            await ssl.DisposeAsync().ConfigureAwait(false);
            return null;
        }
        catch
        {
            await ssl.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private async Task<List<Pop3Message>> LoadMaildropAsync(Principal user, Pop3MaildropMode mode, CancellationToken ct)
    {
        // The mailbox list is fetched once and used both for the INBOX fallback lookups and the
        // Junk search.
        IReadOnlyList<Mailbox> boxes = await _mailStore.ListMailboxesAsync(user.Id, ct).ConfigureAwait(false);
        // INBOX is found by exact name first, then by special-use flag, then by case-insensitive
        // name; if none matches the maildrop has no inbox messages.
        var inbox = await _mailStore.GetMailboxByNameAsync(user.Id, "INBOX", ct).ConfigureAwait(false)
                    ?? boxes.FirstOrDefault(b => b.SpecialUse == SpecialUseFolder.Inbox)
                    ?? boxes.FirstOrDefault(b => b.Name.Equals("INBOX", StringComparison.OrdinalIgnoreCase));

        var result = new List<Pop3Message>();
        if (inbox != null)
        {
            await AddMailboxAsync(result, inbox, string.Empty, ct).ConfigureAwait(false);
        }

        if (mode == Pop3MaildropMode.InboxAndJunk)
        {
            // Junk is added only if it is a different mailbox from the one picked as inbox, so no
            // message appears twice.
            var junk = boxes.FirstOrDefault(b => b.SpecialUse == SpecialUseFolder.Junk && b.Id != inbox?.Id);
            if (junk != null)
            {
                await AddMailboxAsync(result, junk, "j", ct).ConfigureAwait(false);
            }
        }

        // Inbox messages come first and junk after them, so with 3 inbox and 2 junk messages, junk
        // is numbered 4 and 5.
        return result;
    }

    private async Task AddMailboxAsync(List<Pop3Message> target, Mailbox box, string prefix, CancellationToken ct)
    {
        IReadOnlyList<MailMessageMeta> metas = await _mailStore.ListMessagesInMailboxAsync(box.Id, false, ct).ConfigureAwait(false);
        var uidValidity = box.UidValidity.ToString(CultureInfo.InvariantCulture);
        // Soft-deleted messages are left out, and UID order gives stable numbering within each
        // mailbox.
        foreach (var m in metas.Where(m => !m.DeletedAtUtc.HasValue).OrderBy(m => m.Uid))
        {
            target.Add(new Pop3Message
            {
                Meta = m,
                Mailbox = box,
                Uidl = prefix + uidValidity + "." + m.Uid.ToString(CultureInfo.InvariantCulture),
            });
        }
    }

    private async Task<bool> IsUnderLegalHoldAsync(MailMessageMeta meta, CancellationToken ct)
    {
        try
        {
            // Hold status lives on the blob descriptor, so it applies per stored content rather
            // than per message record.
            var blobMeta = await _mailStore.GetBlobDescriptorAsync(meta.BlobSha256Hex, ct).ConfigureAwait(false);
            return blobMeta?.LegalHold == true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _exceptions.Record(ex, Protocol, "LegalHoldCheck");
            // A failed lookup counts as held, so a message whose hold status cannot be read is
            // kept instead of deleted.
            return true;
        }
    }

    private async Task<string> EnterUpdateStateAsync(Principal user, List<Pop3Message> maildrop, string ipText, CancellationToken ct)
    {
        int removed = 0, kept = 0, failed = 0;
        // ExpireDays 0 means retrieved messages are removed at QUIT even without DELE.
        var expireOnRetrieve = _opts.ExpireDays == 0;

        foreach (var msg in maildrop)
        {
            var delete = msg.Deleted || (expireOnRetrieve && msg.Retrieved);
            // Messages neither deleted nor retrieved need no store change.
            if (!delete && !msg.Retrieved)
            {
                continue;
            }

            try
            {
                // Re-read from the store so a message expunged or moved by another client since
                // login is skipped rather than changed.
                var current = await _mailStore.GetMessageByIdAsync(msg.Meta.Id, ct).ConfigureAwait(false);
                if (current == null || current.DeletedAtUtc != null || current.MailboxId != msg.Meta.MailboxId)
                {
                    continue;
                }

                if (delete)
                {
                    if (await IsUnderLegalHoldAsync(current, ct).ConfigureAwait(false))
                    {
                        kept++;
                        continue;
                    }

                    // A deleted message also gets Seen if it was retrieved, then is soft-deleted
                    // rather than purged.
                    var flags = current.Flags | MessageFlags.Deleted | (msg.Retrieved ? MessageFlags.Seen : 0);
                    await _mailStore.UpdateMessageFlagsAsync(current.Id, flags, current.Keywords, ct).ConfigureAwait(false);
                    await _mailStore.SoftDeleteOrExpungeAsync(current.Id, hardDelete: false, ct).ConfigureAwait(false);
                    // The event's mod-sequence is the value read before the update plus one.
                    _eventBus.Publish(new MessageExpungedEvent(msg.Mailbox.PrincipalId, msg.Mailbox.Id, current.Uid, current.ModSeq + 1));
                    removed++;
                }
                else if (!current.Flags.HasFlag(MessageFlags.Seen))
                {
                    var flags = current.Flags | MessageFlags.Seen;
                    await _mailStore.UpdateMessageFlagsAsync(current.Id, flags, current.Keywords, ct).ConfigureAwait(false);
                    _eventBus.Publish(new MessageFlagsChangedEvent(
                        msg.Mailbox.PrincipalId, msg.Mailbox.Id, current.Id, current.Uid, current.ModSeq + 1, flags));
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                failed++;
                _exceptions.Record(ex, Protocol, "Update", remoteIp: ipText, user: user.Name);
            }
        }

        // Counts every loaded message not removed now, including skipped or held ones: 5 loaded
        // and 2 removed gives "3 messages left".
        var remaining = maildrop.Count - removed;
        // A legal-hold result takes precedence over store failures in the final reply.
        if (kept > 0)
        {
            return $"-ERR [SYS/PERM] {kept} message(s) under legal hold not removed, {removed} removed";
        }
        if (failed > 0)
        {
            return $"-ERR [SYS/TEMP] Some deleted messages not removed ({failed}), {removed} removed";
        }
        return $"+OK {_opts.ServerHostName} POP3 server signing off ({remaining} messages left)";
    }

    // Normalizes line endings to CRLF and dot-stuffs lines per RFC 1939.
    private async Task<bool> StreamMessageAsync(PipeWriter writer, Pop3Message msg, int? topLines, string ipText, string sessionId, CancellationToken ct)
    {
        Stream? blob;
        try
        {
            // Open failures are recorded and treated like a missing blob.
            blob = await _blobStore.OpenReadAsync(msg.Meta.BlobSha256Hex, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _exceptions.Record(ex, Protocol, "BlobOpen", remoteIp: ipText);
            blob = null;
        }

        if (blob == null)
        {
            _eventBus.Publish(new LiveProtocolTraceEvent(
                Protocol,
                ipText,
                sessionId,
                "S:",
                "-ERR [SYS/TEMP] Message content is temporarily unavailable"));
            // Written as a single-line error with no terminator, and the caller then leaves the
            // message unmarked.
            await writer.WriteAsync(Encoding.ASCII.GetBytes("-ERR [SYS/TEMP] Message content is temporarily unavailable\r\n"), ct).ConfigureAwait(false);
            return false;
        }

        await using (blob)
        {
            // RETR states the stored size in octets, even though line-ending and dot changes can
            // make the bytes actually sent differ.
            var first = topLines is null
                ? "+OK " + msg.Size.ToString(CultureInfo.InvariantCulture) + " octets"
                : "+OK Top of message follows";
            _eventBus.Publish(new LiveProtocolTraceEvent(Protocol, ipText, sessionId, "S:", first));
            var inBuf = ArrayPool<byte>.Shared.Rent(64 * 1024);
            var outBuf = ArrayPool<byte>.Shared.Rent(256 * 1024);

            try
            {
                int o = Encoding.ASCII.GetBytes((first + "\r\n").AsSpan(), outBuf);
                bool lineStart = true, pendingCr = false, inBody = false, done = false;
                // limit -1 means RETR with no cut-off; 0 ends at the blank line after the headers;
                // n ends after n body lines.
                int lineLen = 0, bodyLines = 0, limit = topLines ?? -1;
                if (limit < -1) limit = 0;
                // Writes CRLF for the line just ended; the first empty line switches from headers
                // to body, and the return value says whether TOP's limit has now been reached.
                bool LineEnd()
                {
                    outBuf[o++] = 13;
                    outBuf[o++] = 10;
                    bool end = false;
                    if (!inBody)
                    {
                        if (lineLen == 0)
                        {
                            inBody = true;
                            end = limit == 0;
                        }
                    }
                    else if (limit > 0 && ++bodyLines >= limit)
                    {
                        end = true;
                    }

                    lineStart = true;
                    lineLen = 0;
                    return end;
                }

                int read;
                // Reads in 64 KiB chunks until the blob ends or the TOP limit is met.
                while (!done && (read = await blob.ReadAsync(inBuf.AsMemory(0, inBuf.Length), ct).ConfigureAwait(false)) > 0)
                {
                    for (int i = 0; i < read && !done; i++)
                    {
                        var b = inBuf[i];
                        // A CR was seen: this byte ends the line, and a following LF is swallowed
                        // so CRLF counts as one line end.
                        if (pendingCr)
                        {
                            pendingCr = false;
                            if (LineEnd())
                            {
                                done = true;
                                break;
                            }
                            if (b == 10) continue;
                        }

                        // A bare CR is held until the next byte shows whether it is part of CRLF
                        // or a line end by itself.
                        if (b == 13)
                        {
                            pendingCr = true;
                        }
                        else if (b == 10)
                        {
                            if (LineEnd())
                            {
                                done = true;
                                break;
                            }
                        }
                        else
                        {
                            // Dot-stuffing: a line starting with '.' is sent with one extra dot so
                            // it cannot be read as the terminator.
                            if (lineStart && b == (byte)'.')
                            {
                                outBuf[o++] = (byte)'.';
                            }
                            outBuf[o++] = b;
                            lineStart = false;
                            lineLen++;
                            // Flushes before the buffer can fill, leaving room for the few bytes
                            // one input byte can produce.
                            if (o > outBuf.Length - 8)
                            {
                                await writer.WriteAsync(outBuf.AsMemory(0, o), ct).ConfigureAwait(false);
                                o = 0;
                            }
                        }
                    }

                    // Each input byte gives at most about two output bytes, so a 64 KiB chunk adds
                    // at most about 128 KiB, and flushing past 64 KiB keeps the 256 KiB buffer
                    // from filling.
                    if (o > 64 * 1024)
                    {
                        await writer.WriteAsync(outBuf.AsMemory(0, o), ct).ConfigureAwait(false);
                        o = 0;
                    }
                }

                // A last line without a line ending still gets CRLF, so the terminator always
                // starts on its own line.
                if (!done)
                {
                    if (pendingCr)
                    {
                        LineEnd();
                    }
                    else if (!lineStart)
                    {
                        LineEnd();
                    }
                }

                // Terminator .CRLF
                outBuf[o++] = (byte)'.';
                // After the terminator the multi-line reply is complete; the whole remaining
                // buffer goes out in one write.
                outBuf[o++] = 13;
                outBuf[o++] = 10;
                await writer.WriteAsync(outBuf.AsMemory(0, o), ct).ConfigureAwait(false);
                
                return true;
            }
            finally
            {
                // Buffers are rented and returned on every path, including cancellation and write
                // errors.
                ArrayPool<byte>.Shared.Return(inBuf);
                ArrayPool<byte>.Shared.Return(outBuf);
            }
        }
    }

    #region Maildrop locking (local lock, cluster-wide via IClusterCoordinator)

    /// <summary>
    /// The cluster lock outlives the idle limit by 5 minutes: IdleTimeoutMinutes 10 gives a
    /// 15-minute TTL, so a live session's lock does not lapse between refreshes.
    /// </summary>
    private TimeSpan ClusterLockTtl => TimeSpan.FromMinutes(Math.Max(1, _opts.IdleTimeoutMinutes) + 5);
    /// <summary>
    /// The owner value names the node and the session, so another node can tell whether a stored
    /// lock is its own.
    /// </summary>
    private string LockOwner(string sessionId) => _cluster?.NodeId + ":" + sessionId;

    /// <summary>Acquires the local maildrop lock (always, for single-node correctness), then, if clustered,
    /// also tries to record a cluster-wide ephemeral lock. Returns false if the maildrop is already locked
    /// locally or by another owner in the cluster.</summary>
    private async Task<bool> TryLockMaildropAsync(Guid principalId, string sessionId, CancellationToken ct)
    {
        // TryAdd fails if any session on this node holds the principal, including a still-closing
        // earlier session.
        if (!_maildropLocks.TryAdd(principalId, sessionId))
        {
            return false;
        }

        if (_cluster is not { IsClusterActive: true })
        {
            return true;
        }

        try
        {
            var key = principalId.ToString("N");
            var current = await _cluster.GetEphemeralAsync(ClusterLockNamespace, key, false, ct).ConfigureAwait(false);
            // Held by some other owner: the local entry is removed, only if it still holds this
            // session's id, and the login is refused.
            if (!string.IsNullOrEmpty(current) && current != LockOwner(sessionId))
            {
                _maildropLocks.TryRemove(new KeyValuePair<Guid, string>(principalId, sessionId));
                return false;
            }

            // This check then set is not atomic, so two nodes deciding at once could both proceed.
            await _cluster.SetEphemeralAsync(ClusterLockNamespace, key, LockOwner(sessionId), ClusterLockTtl, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cluster errors are recorded but still grant the lock, so an unreachable coordinator
            // does not block logins; only the local lock then applies.
            _exceptions.Record(ex, Protocol, "ClusterLock");
        }

        return true;
    }

    private async Task RefreshClusterLockAsync(Guid principalId, string sessionId, CancellationToken ct)
    {
        if (_cluster is not { IsClusterActive: true })
        {
            return;
        }

        try
        {
            // Rewrites owner and TTL without checking the current owner, extending this session's
            // hold.
            await _cluster.SetEphemeralAsync(ClusterLockNamespace, principalId.ToString("N"), LockOwner(sessionId), ClusterLockTtl, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _exceptions.Record(ex, Protocol, "ClusterLockRefresh", ExceptionSeverity.Warning);
        }
    }

    private async Task ReleaseMaildropLockAsync(Guid principalId, string sessionId)
    {
        // The value-matching remove deletes only this session's entry, never a newer session's
        // lock.
        _maildropLocks.TryRemove(new KeyValuePair<Guid, string>(principalId, sessionId));
        if (_cluster is not { IsClusterActive: true })
        {
            return;
        }

        try
        {
            // Own 5-second timeout, since this runs during session cleanup when the session token
            // may already be cancelled.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var current = await _cluster.GetEphemeralAsync(ClusterLockNamespace, principalId.ToString("N"), false, cts.Token).ConfigureAwait(false);
            // Deleted only while still owned by this session, so a lock another node took after
            // expiry is left alone.
            if (current == LockOwner(sessionId))
            {
                await _cluster.DeleteEphemeralAsync(ClusterLockNamespace, principalId.ToString("N"), cts.Token).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _exceptions.Record(ex, Protocol, "ClusterLockRelease", ExceptionSeverity.Warning);
        }
    }

    #endregion
}
