using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Diagnostics;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Auth;
using Evribex.Protocols.Delivery;
using Evribex.Protocols.Smtp.Filters;
using Evribex.Protocols.Transport;
using Evribex.Security.EmailAuth;
using Evribex.Security.Spam;
using Evribex.Security.Tls;
using Evribex.Storage.Caching;
using System.Buffers;
using System.IO.Pipelines;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Evribex.Protocols.Smtp;

/// <summary>
/// Inbound ESMTP server: MX, implicit-TLS and submission listeners with per-IP connection
/// admission, TLS upgrade and SASL authentication.
/// </summary>
public sealed partial class EsmtpServerService : BackgroundService
{
    // Hot-path dependencies captured at construction
    private readonly DynamicSniCertificateSelector _sniSelector;
    private readonly HotPathCache _hotCache;
    private readonly ProtocolAuthenticator _authenticator;
    private readonly MailDeliveryPipeline _deliveryPipeline;
    private readonly IMailEventBus _eventBus;
    private readonly ILogger<EsmtpServerService> _logger;
    private readonly SmtpOptions _opts;
    private readonly IOptions<ClusterOptions>? _clusterOptions;
    private readonly SubmissionSenderPolicy _senderPolicy;
    private readonly IExceptionRecorder _exceptions;
    private readonly TcpConnectionGuard _connGuard;
    private readonly ConnectionRejectThrottle _connRejectThrottle;
    private readonly TcpConnectionGuard _submissionConnGuard;
    private readonly SmtpFilterPipeline? _filterPipeline;
    private readonly IActiveSpamDefenseRuntime? _activeDefense;
    private readonly IOptions<AntiSpamAndAvOptions>? _spamOptions;
    private readonly IJournalIngestGateway? _journalGateway;
    private readonly IBackupMxGateway? _backupMxGateway;
    private readonly ISmtpTransactionalRelayBridge? _txRelayBridge;

    private readonly List<TcpListener> _listeners = [];
    private readonly TaskCompletionSource _boundTcs =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Cancelled once the host stop deadline expires, severing lingering sessions.</summary>
    private readonly CancellationTokenSource _sessionForceShutdownCts = new();

    /// <summary>Live SMTP session count, awaited by the shutdown drain.</summary>
    private int _activeSessions;
    /// <summary>Reply for message data containing bare LF line endings (RFC 5321 section 2.3.8).</summary>
    public const string BareLfDataRejectReply =
        "550 5.5.2 Bare LF line endings are not allowed in message data " +
        "(RFC 5321 section 2.3.8), closing transmission channel";

    /// <summary>Transient local-failure reply: the association stays in its last good state so the
    /// remote sender can retry rather than unexpectedly bouncing the message.</summary>
    public const string TempLocalFailureReply = "451 4.3.0 Temporary local problem, try again later";

    /// <summary>Service-degraded reply used once a session exceeds its local-failure budget.</summary>
    public const string ServiceDegradedReply =
        "421 4.3.2 Service temporarily unavailable, closing transmission channel";

    /// <summary>Transient authentication failure distinguishing a server-side authentication
    /// subsystem outage from a genuinely bad credential.</summary>
    public const string TempAuthFailureReply =
        "454 4.7.0 Temporary authentication failure, try again later";

    /// <summary>How many locally failed commands a single session is granted before it is
    /// degraded, bounding the work a misbehaving or hostile peer can commission against it.</summary>
    private const int MaxLocalFailuresPerSession = 3;

    public EsmtpServerService(
        IOptions<SmtpOptions> options,
        DynamicSniCertificateSelector sniSelector,
        HotPathCache hotCache,
        ProtocolAuthenticator authenticator,
        MailDeliveryPipeline deliveryPipeline,
        IMailEventBus eventBus,
        ILogger<EsmtpServerService> logger,
        IExceptionRecorder? exceptionRecorder = null,
        IOptions<ClusterOptions>? clusterOptions = null,
        IShareAccessResolver? shareAccess = null,
        IMailStore? mailStore = null,
        SmtpFilterPipeline? filterPipeline = null,
        IActiveSpamDefenseRuntime? activeDefense = null,
        IOptions<AntiSpamAndAvOptions>? spamOptions = null,
        IJournalIngestGateway? journalGateway = null,
        IBackupMxGateway? backupMxGateway = null,
        ISmtpTransactionalRelayBridge? txRelayBridge = null)
    {
        _sniSelector = sniSelector;
        _hotCache = hotCache;
        _authenticator = authenticator;
        _deliveryPipeline = deliveryPipeline;
        _eventBus = eventBus;
        _logger = logger;
        _clusterOptions = clusterOptions;
        _filterPipeline = filterPipeline;
        _activeDefense = activeDefense;
        _spamOptions = spamOptions;
        _journalGateway = journalGateway;
        _backupMxGateway = backupMxGateway;
        _txRelayBridge = txRelayBridge;
        _opts = options.Value;
        _senderPolicy = new SubmissionSenderPolicy(shareAccess, mailStore, hotCache);
        _exceptions = exceptionRecorder ?? NullExceptionRecorder.Instance;

        // Connection admission guards for the two untrusted ingress classes. Port 25 is exposed
        // to the open Internet, so concurrency is bounded per-IP and globally before any task,
        // buffer, TLS handshake or session DTO is spent on the connection; a submission port is
        // authenticator-gated, hence smaller but still per-IP-bounded. Sessions beyond a bound are
        // refused with a 421 rather than queued.
        _connGuard = CreateMxConnectionGuard(options.Value);
        // Each guard is built once from the options at construction, so later option values do not
        // change the admission limits.
        _submissionConnGuard = CreateSubmissionConnectionGuard(options.Value);
        _connRejectThrottle = new ConnectionRejectThrottle();
    }

    /// <summary>
    /// Authorizes an envelope MAIL FROM for the principal. Delegates to the transport-independent
    /// <see cref="SubmissionSenderPolicy"/> shared by every protocol channel.
    /// </summary>
    private Task<bool> IsAllowedSenderAsync(
        Principal p, string address, string channel, CancellationToken ct)
        => _senderPolicy.IsAllowedSenderAsync(p, address, channel, ct);

    /// <summary>
    /// Whether a directory security rule grants relay/submission on SMTP. Only an unexpired
    /// Allow rule no broader than /16 (IPv4) or /48 (IPv6) can grant: the Relay permission
    /// always grants, the Submission permission only when the sender is in a local domain.
    /// </summary>
    public static bool IpRuleGrantsRelay(SecurityRule? rule, bool senderIsLocalDomain)
    {
        if (rule is null || rule.Action != SecurityAction.Allow) return false;
        // A rule whose expiry equals the current instant already counts as expired.
        if (rule.ExpiresAtUtc is { } exp && exp <= DateTimeOffset.UtcNow) return false;
        // A bare address is treated as a single host: /128 if it contains a colon, otherwise /32.
        var cidr = rule.CidrNetwork.Contains('/')
            ? rule.CidrNetwork.Trim()
            : rule.CidrNetwork.Trim() + (rule.CidrNetwork.Contains(':') ? "/128" : "/32");
        if (!System.Net.IPNetwork.TryParse(cidr, out var net)) return false;
        // Rules broader than /16 (IPv4) or /48 (IPv6) never grant.
        var exactNetwork = net.BaseAddress.AddressFamily == AddressFamily.InterNetworkV6 ? 48 : 16;
        if (net.PrefixLength < exactNetwork) return false;
        // The Relay flag grants no matter which domain the sender is in. Submission alone needs a
        // local-domain sender.
        if (rule.Permissions.HasFlag(SecurityPermissionFlags.Relay)) return true;
        return senderIsLocalDomain && rule.Permissions.HasFlag(SecurityPermissionFlags.Submission);
    }

    /// <summary>
    /// Checks the From:/Sender: headers of a submitted payload against the submitter's identities.
    /// Returns a rejection reply line, or <see langword="null"/> when the payload may proceed.
    /// </summary>
    internal async Task<string?> CheckSubmittedHeaderSendersAsync(
        Principal p, byte[] data, CancellationToken ct)
    {
        // The stream over the payload is read-only, so the header check cannot change the
        // submitted bytes.
        using var ms = new MemoryStream(data, writable: false);
        return await CheckSubmittedHeaderSendersStreamAsync(p, ms, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Streamed form of the header sender check: returns the sender policy's rejection reply,
    /// or <see langword="null"/> when the message author is acceptable.
    /// </summary>
    internal async Task<string?> CheckSubmittedHeaderSendersStreamAsync(
        Principal p, Stream dataStream, CancellationToken ct)
    {
        var scan = await _senderPolicy.CheckHeaderSendersAsync(
            p, dataStream, "SMTP submission", ct).ConfigureAwait(false);
        return scan.Rejection;
    }

    /// <summary>Guard for the Internet-facing MX port (25): wide global concurrency, per-IP bounded.</summary>
    internal static TcpConnectionGuard CreateMxConnectionGuard(SmtpOptions o)
        => new(Math.Max(16, o.MaxConcurrentConnections), Math.Max(4, o.MaxConnectionsPerIp));

    /// <summary>Guard for authenticator-gated submission ports (465/587): smaller, per-IP bounded.</summary>
    internal static TcpConnectionGuard CreateSubmissionConnectionGuard(SmtpOptions o)
        => new(Math.Max(16, o.MaxConcurrentConnections / 2), Math.Max(4, o.MaxConnectionsPerIp));

    /// <summary>
    /// Ports 465 and 587 share one guard, so a single IP's connections on both ports count against
    /// the same per-IP limit.
    /// </summary>
    private TcpConnectionGuard ConnectionGuardFor(SmtpEndpointMode mode)
        => mode == SmtpEndpointMode.MxPort25 ? _connGuard : _submissionConnGuard;

    /// <summary>
    /// Actual bound port on the MX listener (port 25), or -1 if this endpoint is disabled.
    /// When MxPort is 0 (ephemeral), this reports the OS-assigned port.
    /// </summary>
    public int BoundMxPort { get; private set; }

    /// <summary>
    /// Actual bound port on the implicit-TLS listener (465), or -1 if disabled.
    /// When SmtpsPort is 0 (ephemeral), this reports the OS-assigned port.
    /// </summary>
    public int BoundSmtpsPort { get; private set; }

    /// <summary>
    /// Actual bound port on the submission listener (587), or -1 if disabled.
    /// When SubmissionPort is 0 (ephemeral), this reports the OS-assigned port.
    /// </summary>
    public int BoundSubmissionPort { get; private set; }

    /// <summary>
    /// True if the listener successfully bound to a dual-stack (IPv6 Any) socket serving both
    /// native IPv6 and IPv4-mapped connections.
    /// </summary>
    public bool IsDualStackBound { get; private set; }

    /// <summary>
    /// Human-readable description of the actual TCP endpoint bound by this service.
    /// </summary>
    public string BoundAddressDisplay { get; private set; } = string.Empty;

    /// <summary>
    /// Completes once the SMTP listeners are bound and accepting connections.
    /// Faults if the listeners could not bind.
    /// </summary>
    public Task WaitUntilBoundAsync(CancellationToken ct = default) =>
        _boundTcs.Task.WaitAsync(ct);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_opts.Enabled)
        {
            // When the service is disabled, bound still completes, so WaitUntilBoundAsync never
            // hangs.
            _boundTcs.TrySetResult();
            return;
        }

        var acceptTasks = new List<Task>();
        try
        {
            // Each endpoint with a non-negative port gets its own listener.
            if (_opts.MxPort >= 0)
            {
                var (l, port) = StartListener(_opts.BindAddress, _opts.MxPort);
                BoundMxPort = port;
                acceptTasks.Add(AcceptConnectionsLoopAsync(l, SmtpEndpointMode.MxPort25, stoppingToken));
            }
            if (_opts.SmtpsPort >= 0)
            {
                var (l, port) = StartListener(_opts.BindAddress, _opts.SmtpsPort);
                BoundSmtpsPort = port;
                acceptTasks.Add(AcceptConnectionsLoopAsync(l, SmtpEndpointMode.ImplicitTls465, stoppingToken));
            }
            if (_opts.SubmissionPort >= 0)
            {
                var (l, port) = StartListener(_opts.BindAddress, _opts.SubmissionPort);
                BoundSubmissionPort = port;
                acceptTasks.Add(AcceptConnectionsLoopAsync(l, SmtpEndpointMode.Submission587, stoppingToken));
            }

            // Bound is signalled only after every enabled listener has started. A bind failure is
            // caught below and faults the waiters instead.
            _boundTcs.TrySetResult();
            _logger.LogInformation(
                "evribex ESMTP listening on {BindDisplay} (MX:{MxPort}, SMTPS:{SmtpsPort}, Submission:{SubPort})",
                BoundAddressDisplay, BoundMxPort, BoundSmtpsPort, BoundSubmissionPort);

            await Task.WhenAll(acceptTasks).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _exceptions.Record(ex, "ESMTP", "ListenerStartup", ExceptionSeverity.Critical);
            _boundTcs.TrySetException(ex);
            throw;
        }
        finally
        {
            // Listeners are stopped after the accept loops end, and also after a startup failure
            // part-way through. A stop failure is recorded and never hides the original exception.
            foreach (var l in _listeners)
            {
                try { l.Stop(); }
                catch (Exception ex) { _exceptions.Record(ex, "ESMTP", "ListenerStop", ExceptionSeverity.Ignored); }
            }
        }
    }

    private (TcpListener Listener, int BoundPort) StartListener(string bindAddress, int configuredPort)
    {
        var (listener, port, isDualStack, displayAddress) =
            DualStackTcpListenerHelper.StartListener(bindAddress, configuredPort);
        // Every listener start overwrites these two values, so they describe the last listener
        // started.
        IsDualStackBound = isDualStack;
        BoundAddressDisplay = displayAddress;
        _listeners.Add(listener);
        return (listener, port);
    }

    /// <summary>
    /// Graceful shutdown for the acceptor: listeners stop first (no new sessions), then live
    /// sessions get a bounded drain window of up to 10 seconds. Sessions still running afterwards
    /// observe the forced-shutdown token and are severed.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Listeners are stopped before base.StopAsync, so no new session can be admitted while the
        // drain below is counting down.
        foreach (var l in _listeners) { try { l.Stop(); } catch { } }
        await base.StopAsync(cancellationToken).ConfigureAwait(false);

        // The drain polls every 50 ms until no sessions are left, 10 seconds pass, or the host's
        // own deadline cancels first. The forced token is then cancelled in every case.
        if (Volatile.Read(ref _activeSessions) > 0)
        {
            using var drainCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            drainCts.CancelAfter(TimeSpan.FromSeconds(10));
            while (Volatile.Read(ref _activeSessions) > 0 && !drainCts.IsCancellationRequested)
            {
                try { await Task.Delay(50, drainCts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }

        try { _sessionForceShutdownCts.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <inheritdoc />
    public override void Dispose()
    {
        // Sessions still running at disposal are severed before the source is disposed. A source
        // that is already disposed is tolerated.
        try { _sessionForceShutdownCts.Cancel(); } catch (ObjectDisposedException) { }
        _sessionForceShutdownCts.Dispose();
        base.Dispose();
    }

    private async Task AcceptConnectionsLoopAsync(
        TcpListener listener, SmtpEndpointMode mode, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
                client.NoDelay = true; // Minimize interactive response latency/TCP Nagle overhead
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (SocketException) when (ct.IsCancellationRequested) { break; }
            catch (ObjectDisposedException) { break; }
            catch (Exception ex)
            {
                // Transient accept failures must never tear down the whole SMTP service: back off
                // briefly and keep accepting.
                _exceptions.Record(ex, "ESMTP", $"Accept:{mode}", ExceptionSeverity.Warning);
                // The 50 ms back-off keeps a persistent accept error from spinning the loop.
                try { await Task.Delay(50, ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
                continue;
            }

            // Fire-and-forget per-connection safety envelope.
            _ = HandleClientSafeAsync(client, mode, _sessionForceShutdownCts.Token);
        }
    }

    private async Task HandleClientSafeAsync(
        TcpClient client, SmtpEndpointMode mode, CancellationToken serverCt)
    {
        // This disposes the client on every path, including the early returns for an unreadable
        // endpoint and for refused admission.
        using var _ = client;
        var sessionId = Guid.NewGuid().ToString("N")[..8];
        IPAddress remoteIp;
        // If the remote endpoint can no longer be read, the peer has already gone, and the
        // connection is dropped without recording anything.
        try { remoteIp = DualStackTcpListenerHelper.NormalizeRemoteAddress(client.Client.RemoteEndPoint!); }
        catch { return; }

        // Connection admission control: per-IP + global concurrency bound, enforced before any
        // session state or TLS is spent on the connection. Over-limit peers get an RFC
        // 5321-conformant 421 (not on the implicit-TLS port) and are dropped.
        if (!ConnectionGuardFor(mode).TryAcquire(remoteIp, out var connLease))
        {
            ConnectionRejectLogging.RecordConnectionLimitRejected(
                _exceptions, _connRejectThrottle, "ESMTP", "ESMTP", $"ConnGuard:{mode}", remoteIp);
            try
            {
                // No plaintext 421 is written on the implicit-TLS port, because that peer is
                // waiting to start a TLS handshake.
                if (mode != SmtpEndpointMode.ImplicitTls465)
                {
                    using var rejectCt = CancellationTokenSource.CreateLinkedTokenSource(serverCt);
                    // The refusal write is limited to 2 seconds, so a peer that does not read
                    // cannot keep this task and socket alive.
                    rejectCt.CancelAfter(TimeSpan.FromSeconds(2));
                    await client.GetStream().WriteAsync(
                        "421 4.7.0 Too many concurrent SMTP connections, try again later\r\n"u8.ToArray(),
                        rejectCt.Token).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                _exceptions.Record(ex, "ESMTP", "ConnGuardWrite", ExceptionSeverity.Ignored, remoteIp.ToString());
            }
            return;
        }

        // The session count goes up only after a lease is acquired, so refused connections never
        // hold up the shutdown drain. The finally block below pairs the decrement with the lease
        // release.
        Interlocked.Increment(ref _activeSessions);
        using var _smtpTrack = ProtocolConnectionCounter.Track("smtp");
        try
        {
            // The session is bounded by the idle timeout as well as by server shutdown.
            using var langRouteCts = CancellationTokenSource.CreateLinkedTokenSource(serverCt);
            // The idle deadline is never shorter than 15 seconds. Example: a configured 5
            // becomes 15. It starts again whenever the client sends bytes, and it is linked to the
            // forced-shutdown token, so either one ends the session.
            var idleTimeout = TimeSpan.FromSeconds(Math.Max(15, _opts.SessionIdleTimeoutSeconds));
            langRouteCts.CancelAfter(idleTimeout);
            await RunEsmtpSessionAsync(client, remoteIp, sessionId, mode, langRouteCts.Token,
                () => langRouteCts.CancelAfter(idleTimeout)).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (serverCt.IsCancellationRequested) { }
        catch (Exception ex) when (ex is OperationCanceledException or IOException
            or AuthenticationException or InvalidDataException)
        {
            if (!Imap.ImapServerService.IsBenignPeerDisconnect(ex))
                _exceptions.Record(ex, "ESMTP", $"Session:{mode}", ExceptionSeverity.Ignored, remoteIp.ToString());
        }
        catch (Exception ex)
        {
            _exceptions.Record(ex, "ESMTP", $"Session:{mode}", ExceptionSeverity.Error, remoteIp.ToString());
            _logger.LogWarning(ex, "Unhandled ESMTP session error [{SessionId}] from {RemoteIp}", sessionId, remoteIp);
        }
        finally
        {
            Interlocked.Decrement(ref _activeSessions);
            connLease.Dispose();
        }
    }

    /// <summary>Whether a fault is local rather than a cancellation the caller requested.</summary>
    private static bool IsLocalFailure(Exception ex, CancellationToken ct)
        => ex is not OperationCanceledException || !ct.IsCancellationRequested;

    /// <summary>Cancellation, transport, TLS and framing faults.</summary>
    private static bool IsTransportOrProtocolFailure(Exception ex)
        => ex is OperationCanceledException or IOException or SocketException
            or AuthenticationException or InvalidDataException or ObjectDisposedException;

    /// <summary>Records and logs a session-scoped local failure answered with a temporary failure.</summary>
    private void RecordLocalFailure(Exception ex, string stage, IPAddress remoteIp, string? principal, string sessionId)
    {
        _exceptions.Record(ex, "ESMTP", "LocalFailure:" + stage, ExceptionSeverity.Error,
            remoteIp.ToString(), principal);
        _logger.LogWarning(ex, "ESMTP [{SessionId}] {Stage} from {RemoteIp} failed locally, answered with a temporary failure",
            sessionId, stage, remoteIp);
    }

    /// <summary>
    /// Sybil defense admission check: an IP that is not provably a reachable third-party
    /// origin -- loopback, unspecified, RFC 1918 / link-local / ULA space, or an allowlist
    /// rule no broader than /16 (IPv4) or /48 (IPv6) -- is not a greetpause candidate.
    /// </summary>
    internal static bool IsPublicGreetpauseCandidate(IPAddress remoteIp, SecurityRule? matchedRule)
    {
        var ip = remoteIp.IsIPv4MappedToIPv6 ? remoteIp.MapToIPv4() : remoteIp;
        if (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any))
            return false;
        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            // RFC 1918 / 3927 and loopback: cluster-internal peers are never Sybil origins.
            if (b[0] == 10 || b[0] == 127 ||
                (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
                (b[0] == 192 && b[1] == 168) ||
                (b[0] == 169 && b[1] == 254))
                return false;
        }
        else if (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6UniqueLocal)
            return false;
        // An explicit admin allowlist rule is the operator's own attestation of a
        // mail-infrastructure peer -- never tarpit what the operator trusts.
        if (matchedRule is not null && matchedRule.Action == SecurityAction.Allow &&
            !string.IsNullOrWhiteSpace(matchedRule.CidrNetwork))
        {
            var cidr = matchedRule.CidrNetwork.Trim();
            // This uses the same bare-address and /16 or /48 breadth rule as IpRuleGrantsRelay, so
            // an over-broad allow rule does not exempt a peer.
            if (System.Net.IPNetwork.TryParse(
                    cidr.Contains('/') ? cidr : cidr + (cidr.Contains(':') ? "/128" : "/32"), out var net) &&
                net.PrefixLength >= (net.BaseAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? 48 : 16))
                return false;
        }
        return true;
    }

    /// <summary>
    /// This gate is static, so all instances in the process share it. Its size is half the
    /// processor count, clamped to 2..6. Example: 8 cores give 4, 2 cores give 2 after clamping,
    /// and 32 cores give 6.
    /// </summary>
    private static readonly SemaphoreSlim s_largeMessageDeliveryGate =
        new(Math.Clamp(Environment.ProcessorCount / 2, 2, 6),
            Math.Clamp(Environment.ProcessorCount / 2, 2, 6));

    private async Task<SslStream?> UpgradeToServerTlsAsync(Stream innerStream, CancellationToken ct)
    {
        var sslStream = new SslStream(innerStream, leaveInnerStreamOpen: true);
        try
        {
            using var tlsCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            tlsCts.CancelAfter(TimeSpan.FromSeconds(Math.Max(5, _opts.TlsHandshakeTimeoutSeconds)));

            var sslOptions = new SslServerAuthenticationOptions
            {
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                ClientCertificateRequired = false,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                // Per-SNI certificate selection.
                ServerCertificateSelectionCallback = (sender, hostName) => _sniSelector.SelectCertificate(hostName)
            };

            await sslStream.AuthenticateAsServerAsync(sslOptions, tlsCts.Token).ConfigureAwait(false);
            return sslStream;
        }
        catch (Exception ex) when (Imap.ImapServerService.IsBenignPeerDisconnect(ex))
        {
            // Malformed/partial TLS attempt from a hostile or broken client: no peer
            // remains to observe a fault -- discard the half-negotiated stream as a
            // normal connection close rather than recording a session fault.
            await sslStream.DisposeAsync().ConfigureAwait(false);
            return null;
        }
        catch
        {
            await sslStream.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Runs an AUTH exchange through the SASL server.</summary>
    private async Task<Principal?> HandleAuthCommandAsync(
        string arg, IPAddress remoteIp, bool secretsAllowed, PipeReader reader, Func<string, Task> sendReply, CancellationToken ct)
    {
        var parts = arg.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            await sendReply("501 5.5.4 Syntax: AUTH <mechanism>").ConfigureAwait(false);
            return null;
        }

        // The mechanism name is matched case-insensitively by uppercasing it.
        var mech = parts[0].ToUpperInvariant();

        // Single authentication entry point: SaslServer drives every offered mechanism.
        var sasl = new SaslServer(_authenticator);
        // SASL credentials travel only over TLS. Without TLS, a mechanism that would be offered
        // under TLS gets a 538 instead of a 504, so the client knows to start TLS first.
        if (!sasl.IsOffered(mech, "smtp", secretsAllowed, includeLogin: true))
        {
            await sendReply(!secretsAllowed && sasl.IsOffered(mech, "smtp", secretsAllowed: true, includeLogin: true)
                ? "538 5.7.11 Encryption required for requested authentication mechanism"
                : "504 5.5.4 Unrecognized authentication mechanism").ConfigureAwait(false);
            return null;
        }

        SaslOutcome outcome;
        try
        {
            outcome = await sasl.AuthenticateAsync(
                mech, parts.Length > 1 ? parts[1].Trim() : null,
                async challenge =>
                {
                    await sendReply("334 " + challenge).ConfigureAwait(false);
                    // Each challenge response is one line of at most 64 KiB.
                    return await ReadCrLfLineAsync(reader, 65536, ct).ConfigureAwait(false);
                }, "smtp", "smtp", remoteIp, clientInfo: null, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsLocalFailure(ex, ct) && !IsTransportOrProtocolFailure(ex))
        {
            // A genuine local fault (authenticator I/O, directory read) mid challenge-response:
            // answer a transient failure rather than a misleading malformed-credential
            // diagnostic the remote party cannot act on. Transport and protocol faults propagate.
            _exceptions.Record(ex, "ESMTP", "LocalFailure:AUTH", ExceptionSeverity.Error,
                remoteIp.ToString());
            _logger.LogWarning(ex, "ESMTP AUTH from {RemoteIp} failed locally, answered with a temporary failure",
                remoteIp);
            await sendReply(TempAuthFailureReply).ConfigureAwait(false);
            return null;
        }
        if (outcome.Succeeded)
        {
            await sendReply("235 2.7.0 Authentication successful").ConfigureAwait(false);
            return outcome.Result.Principal;
        }
        switch (outcome.Failure)
        {
            case SaslFailure.Disconnected:
                // The stream is gone; there is nobody left to reply to.
                return null;
            case SaslFailure.Cancelled:
                await sendReply("501 5.7.0 Authentication aborted").ConfigureAwait(false);
                break;
            case SaslFailure.Malformed:
                await sendReply("535 5.7.8 Malformed SASL payload").ConfigureAwait(false);
                break;
            default:
                // A transient server-side authentication failure is 4xx, never the
                // "535 Authentication credentials invalid" that would make the remote
                // party treat a temporary local problem as a permanent rejection.
                await sendReply(outcome.Result.IsTransientOverload
                    ? TempAuthFailureReply
                    : outcome.Result.ClientMessage is { } m
                        ? $"535 5.7.1 {m}"
                        : "535 5.7.8 Authentication credentials invalid").ConfigureAwait(false);
                break;
        }

        return null;
    }

    /// <summary>Reads one LF-terminated line without its terminator; null at end of stream.</summary>
    public static async ValueTask<string?> ReadCrLfLineAsync(PipeReader reader, int maxLineLength, CancellationToken ct)
    {
        var (line, _) = await ReadLineWithCrLfStateAsync(reader, maxLineLength, ct).ConfigureAwait(false);
        return line;
    }

    public static async ValueTask<(string? Line, bool HadCrLf)> ReadLineWithCrLfStateAsync(
        PipeReader reader, int maxLineLength, CancellationToken ct)
    {
        while (true)
        {
            var result = await reader.ReadAsync(ct).ConfigureAwait(false);
            var buffer = result.Buffer;
            var position = buffer.PositionOf((byte)'\n');

            if (position is not null)
            {
                var lineSlice = buffer.Slice(0, position.Value);
                // The length includes a trailing CR. Example: with a limit of 65536, 65535
                // characters plus CRLF fit, but 65536 characters plus CRLF do not.
                if (lineSlice.Length > maxLineLength)
                {
                    // The oversized line is consumed through its LF before the throw, so the
                    // reader is not left in the middle of a line.
                    reader.AdvanceTo(buffer.GetPosition(1, position.Value));
                    throw new IOException($"Protocol command line exceeded {maxLineLength} bytes.");
                }

                if (lineSlice.PositionOf((byte)0) is not null)
                {
                    reader.AdvanceTo(buffer.GetPosition(1, position.Value));
                    throw new InvalidDataException("NUL byte is prohibited in protocol text lines.");
                }

                var text = lineSlice.IsEmpty ? string.Empty : Encoding.UTF8.GetString(lineSlice);
                // HadCrLf lets callers tell a CRLF line from a bare-LF line after the CR has been
                // trimmed.
                var hadCrLf = text.EndsWith('\r');
                var trimmed = hadCrLf ? text[..^1] : text; // Trim trailing \r gracefully

                reader.AdvanceTo(buffer.GetPosition(1, position.Value)); // Consume through \n
                return (trimmed, hadCrLf);
            }

            // With no LF found, the unterminated buffer is capped at the same limit, so a peer
            // that never sends LF cannot make the pipe grow without bound.
            if (buffer.Length > maxLineLength)
            {
                reader.AdvanceTo(buffer.End);
                throw new IOException($"Protocol command line exceeded {maxLineLength} bytes.");
            }

            if (result.IsCompleted)
            {
                // A clean end of stream gives null. A final unterminated fragment is returned with
                // HadCrLf false.
                if (buffer.IsEmpty) return (null, false);
                if (buffer.PositionOf((byte)0) is not null)
                {
                    reader.AdvanceTo(buffer.End);
                    throw new InvalidDataException("NUL byte is prohibited in protocol text lines.");
                }
                var leftover = Encoding.UTF8.GetString(buffer);
                var trimmed = leftover.EndsWith('\r') ? leftover[..^1] : leftover;
                reader.AdvanceTo(buffer.End);
                return (trimmed, false);
            }

            // Consuming nothing and marking everything examined makes the next ReadAsync wait for
            // new bytes.
            reader.AdvanceTo(buffer.Start, buffer.End); // Examined but not consumed
        }
    }

    /// <summary>Reads RFC 5321 dot-stuffed DATA into the spool.</summary>
    private static async Task<(bool SizeExceeded, bool LfViolation, bool Truncated)> ReadDotStuffedDataToSpoolAsync(
        PipeReader reader, SmtpSpoolStream spool, long maxSizeBytes, bool allowBareLf, CancellationToken ct)
    {
        bool sizeExceeded = false;
        bool lfViolation = false;
        bool terminatedAbruptly = false;
        long totalBytes = 0;
        bool first = true;

        // Lines are framed by scanning for LF; each line is at most 64 KiB and is batched
        // through a pooled buffer before being written to the spool.
        const int MaxLineLength = 65536;
        var lineBuf = System.Buffers.ArrayPool<byte>.Shared.Rent(MaxLineLength);
        int lineBufPos = 0;

        try
        {
            var finished = false;
            while (!finished)
            {
                var result = await reader.ReadAsync(ct).ConfigureAwait(false);
                var buffer = result.Buffer;

                var start = buffer.Start;
                while (true)
                {
                    var currentSlice = buffer.Slice(start);
                    var position = currentSlice.PositionOf((byte)'\n');

                    if (position is null)
                    {
                        if (currentSlice.Length > MaxLineLength)
                        {
                            reader.AdvanceTo(buffer.End);
                            throw new IOException($"Protocol command line exceeded {MaxLineLength} bytes.");
                        }

                        if (result.IsCompleted)
                        {
                            if (currentSlice.Length > 0)
                            {
                                // Trailing octets at EOF are still checked for NUL and bare CR.
                                if (currentSlice.PositionOf((byte)0) is not null)
                                {
                                    reader.AdvanceTo(buffer.End);
                                    // Trailing bytes at end of stream are checked for NUL and bare
                                    // CR before the EOF error, so those faults are reported as
                                    // such.
                                    throw new InvalidDataException($"NUL byte is prohibited in protocol text lines.");
                                }
                                var leftoverStripped = (currentSlice.Length > 0 && GetLastByte(currentSlice) == (byte)'\r')
                                    ? currentSlice.Slice(0, currentSlice.Length - 1) : currentSlice;

                                if (leftoverStripped.PositionOf((byte)'\r') is not null)
                                {
                                    reader.AdvanceTo(buffer.End);
                                    throw new InvalidDataException("Bare CR detected inside SMTP DATA line (rejected per anti-SMTP-smuggling policy).");
                                }
                            }

                            reader.AdvanceTo(buffer.End);
                            throw new IOException("Unexpected EOF inside SMTP DATA stream.");
                        }

                        // This consumes only the whole lines parsed so far and marks the partial
                        // tail as examined. The next ReadAsync then waits for more bytes instead
                        // of returning the same incomplete data at once.
                        reader.AdvanceTo(start, buffer.End);
                        break;
                    }

                    var lineSlice = currentSlice.Slice(0, position.Value);
                    var nextPos = currentSlice.GetPosition(1, position.Value);

                    if (lineSlice.Length > MaxLineLength)
                    {
                        reader.AdvanceTo(nextPos);
                        throw new IOException($"Protocol command line exceeded {MaxLineLength} bytes.");
                    }

                    // Hard-fail on incoming NUL bytes.
                    if (lineSlice.PositionOf((byte)0) is not null)
                    {
                        reader.AdvanceTo(nextPos);
                        throw new InvalidDataException("NUL byte is prohibited in protocol text lines.");
                    }

                    bool hasCr = lineSlice.Length > 0 && GetLastByte(lineSlice) == (byte)'\r';
                    var strippedLine = hasCr ? lineSlice.Slice(0, lineSlice.Length - 1) : lineSlice;

                    // A bare LF only sets a flag here. The read continues, so the whole DATA can
                    // be drained before it is rejected.
                    if (!hasCr && !allowBareLf) lfViolation = true;
                    // A CR left after stripping the final one is a bare CR inside the line. It is
                    // rejected outright, so the data can never hold a line break that a downstream
                    // hop might read differently.
                    if (strippedLine.PositionOf((byte)'\r') is not null)
                    {
                        reader.AdvanceTo(nextPos);
                        throw new InvalidDataException("Bare CR detected inside SMTP DATA line (rejected per anti-SMTP-smuggling policy).");
                    }

                    // The end-of-data dot counts only when it ends in CRLF and the line before it
                    // also ended in CRLF. So a "." reached through a bare LF, as in "\n.\r\n",
                    // stays message content and cannot end DATA early and start a second
                    // transaction.
                    bool isTerminator = strippedLine.Length == 1 && strippedLine.FirstSpan[0] == (byte)'.' && hasCr && first;

                    if (isTerminator)
                    {
                        reader.AdvanceTo(nextPos);
                        finished = true;
                        break;
                    }

                    first = hasCr;

                    // This undoes dot-stuffing by dropping one leading dot. Example: "..abc" is
                    // stored as ".abc", and segmentLen is then 4 + 2 = 6. The length check
                    // guarantees that StartsWithDoubleDot can read a second byte.
                    if (strippedLine.Length >= 2 && StartsWithDoubleDot(strippedLine))
                    {
                        strippedLine = strippedLine.Slice(1);
                    }

                    var unstuffedLen = (int)strippedLine.Length;
                    var segmentLen = unstuffedLen + 2;

                    // Once the size limit or the bare-LF rule is broken, nothing more goes to the
                    // spool. Lines are still read and counted, so the peer's remaining data is
                    // drained up to its terminator instead of being parsed as commands.
                    if (sizeExceeded || lfViolation)
                    {
                        totalBytes += segmentLen;
                    }
                    else if (spool.Length + lineBufPos + segmentLen > maxSizeBytes)
                    {
                        if (lineBufPos > 0)
                        {
                            await spool.WriteAsync(lineBuf.AsMemory(0, lineBufPos), ct).ConfigureAwait(false);
                            lineBufPos = 0;
                        }
                        sizeExceeded = true;
                        totalBytes += segmentLen;
                    }
                    else if (lineBufPos + segmentLen > MaxLineLength)
                    {
                        if (lineBufPos > 0)
                        {
                            await spool.WriteAsync(lineBuf.AsMemory(0, lineBufPos), ct).ConfigureAwait(false);
                            lineBufPos = 0;
                        }

                        // A stripped line can be up to 65536 bytes, so with CRLF it can reach
                        // 65538, which is larger than the buffer size this code assumes. Such a
                        // line is written straight to the spool, followed by its CRLF.
                        if (segmentLen > MaxLineLength)
                        {
                            // Segment exceeds line buffer capacity -- copy in chunks directly to spool
                            foreach (var piece in strippedLine)
                            {
                                await spool.WriteAsync(piece, ct).ConfigureAwait(false);
                            }
                            lineBuf[0] = (byte)'\r';
                            lineBuf[1] = (byte)'\n';
                            await spool.WriteAsync(lineBuf.AsMemory(0, 2), ct).ConfigureAwait(false);
                        }
                        else
                        {
                            strippedLine.CopyTo(lineBuf.AsSpan(lineBufPos));
                            lineBufPos += unstuffedLen;
                            lineBuf[lineBufPos++] = (byte)'\r';
                            lineBuf[lineBufPos++] = (byte)'\n';
                        }
                    }
                    else
                    {
                        strippedLine.CopyTo(lineBuf.AsSpan(lineBufPos));
                        lineBufPos += unstuffedLen;
                        lineBuf[lineBufPos++] = (byte)'\r';
                        lineBuf[lineBufPos++] = (byte)'\n';
                    }

                    // Moving start to just past this LF lets the inner loop parse the next line
                    // from the same read. Advancing to buffer.End here would drop any line already
                    // read but not yet parsed.
                    start = nextPos; // Skip exactly the parsed line bytes! Never skip to End.

                    // Only bytes discarded after a violation are counted here, including the line
                    // that crossed the size limit. After more than 64 KiB is discarded, the rest
                    // of the stream is left unread and the result is reported as truncated.
                    if (totalBytes > 65536)
                    {
                        // More than 64 KiB discarded: stop draining and report the transfer as truncated.
                        reader.AdvanceTo(start);
                        terminatedAbruptly = true;
                        finished = true;
                        break;
                    }
                }
            }

            if (!sizeExceeded && !lfViolation)
            {
                if (lineBufPos > 0)
                {
                    await spool.WriteAsync(lineBuf.AsMemory(0, lineBufPos), ct).ConfigureAwait(false);
                }
                // The spool is rewound only when its contents are complete and valid. After a
                // violation its position is left as written.
                spool.Position = 0;
            }

            return (sizeExceeded, lfViolation, terminatedAbruptly);
        }
        finally
        {
            // The pooled buffer is returned on every exit, including the exceptions thrown for
            // NUL, bare CR, over-long lines and EOF.
            System.Buffers.ArrayPool<byte>.Shared.Return(lineBuf);
        }
    }

    /// <summary>Returns last byte of sequence without ToArray() (zero-allocation tail byte extraction).</summary>
    private static byte GetLastByte(in ReadOnlySequence<byte> seq)
    {
        if (seq.IsSingleSegment)
        {
            var span = seq.FirstSpan;
            // The caller must pass a non-empty sequence. An empty one would index before the first
            // byte.
            return span[span.Length - 1];
        }
        return seq.Slice(seq.Length - 1, 1).FirstSpan[0];
    }

    /// <summary>True if sequence starts with two consecutive dots across segment boundaries.</summary>
    private static bool StartsWithDoubleDot(in ReadOnlySequence<byte> seq)
    {
        var span = seq.FirstSpan;
        if (span.Length >= 2)
        {
            return span[0] == (byte)'.' && span[1] == (byte)'.';
        }
        else if (span.Length >= 1 && span[0] == (byte)'.')
        {
            // The second dot may sit at the start of the next segment, so it is read through the
            // sequence instead of the first span.
            var secondSeq = seq.Slice(1, 1);
            return secondSeq.FirstSpan[0] == (byte)'.';
        }
        return false;
    }

    /// <summary>
    /// A length of 0 returns before any checks. A negative length, or one above maxAllowedBytes
    /// (128 MiB by default), is rejected before anything is read.
    /// </summary>
    public static async Task CopyExactBytesToStreamAsync(PipeReader reader, Stream destination, int length, CancellationToken ct, int maxAllowedBytes = 128 * 1024 * 1024)
    {
        if (length == 0)
        {
            return;
        }

        if (length < 0 || length > maxAllowedBytes)
        {
            throw new InvalidDataException($"Chunk length ({length}) exceeds protocol limit ({maxAllowedBytes}).");
        }

        int remaining = length;

        while (remaining > 0)
        {
            var result = await reader.ReadAsync(ct).ConfigureAwait(false);
            var buffer = result.Buffer;
            if (buffer.IsEmpty && result.IsCompleted)
            {
                throw new IOException("Unexpected EOF while reading fixed-size chunk.");
            }

            long toTake = Math.Min(remaining, buffer.Length);
            var slice = buffer.Slice(0, toTake);

            foreach (var segment in slice)
            {
                await destination.WriteAsync(segment, ct).ConfigureAwait(false);
            }

            remaining -= (int)toTake;
            // Only the bytes copied are consumed. Anything after the chunk stays in the pipe for
            // the next command.
            reader.AdvanceTo(slice.End);
        }
    }

    public static async Task<byte[]> ReadExactBytesAsync(PipeReader reader, int length, CancellationToken ct, int maxAllowedBytes = 64 * 1024 * 1024)
    {
        if (length == 0)
        {
            return [];
        }
        if (length < 0 || length > maxAllowedBytes)
        {
            throw new InvalidDataException($"Octet literal length {length} exceeds maximum allowed {maxAllowedBytes} bytes.");
        }

        // The initial capacity is capped at 16 KiB, so a large declared length reserves no memory
        // until the bytes actually arrive.
        using var ms = new MemoryStream(Math.Min(length, 16384));
        int remaining = length;

        while (remaining > 0)
        {
            var result = await reader.ReadAsync(ct).ConfigureAwait(false);
            var buffer = result.Buffer;

            int toTake = (int)Math.Min(remaining, buffer.Length);
            if (toTake > 0)
            {
                foreach (var segment in buffer.Slice(0, toTake))
                {
                    ms.Write(segment.Span);
                }
                remaining -= toTake;
                // Advancing by the count taken leaves any bytes beyond the literal for the next
                // reader.
                reader.AdvanceTo(buffer.GetPosition(toTake));
            }
            else
            {
                if (result.IsCompleted)
                {
                    reader.AdvanceTo(buffer.End);
                    throw new IOException("Unexpected EOF while reading exact octet literal.");
                }
                reader.AdvanceTo(buffer.Start);
            }
        }

        return ms.ToArray();
    }

    private static string DecodeTrimmedCr(ReadOnlySequence<byte> slice)
    {
        if (slice.IsEmpty) return string.Empty;
        var text = Encoding.UTF8.GetString(slice);
        return text.EndsWith('\r') ? text[..^1] : text;
    }

    /// <summary>Splits a raw command line into its verb and argument tail.</summary>
    private static (string Verb, string Arg) SplitVerbAndArg(string line)
    {
        // Only the first space separates the verb. A line with no space is all verb, with an empty
        // argument.
        var idx = line.IndexOf(' ');
        return idx >= 0
            ? (line[..idx].Trim(), line[(idx + 1)..].Trim())
            : (line.Trim(), string.Empty);
    }

    /// <summary>Parses a MAIL FROM argument into the bare sender, the declared SIZE and the
    /// remaining parameters.</summary>
    private static (string From, long Size, string RemainingArgs) ParseMailFromArguments(string rest)
    {
        long size = 0;
        var cleanRest = rest.Trim();

        var closeBracketIdx = cleanRest.IndexOf('>');
        string path;
        string args = string.Empty;

        // A bracketed path is cut at the first '>', so everything after it is treated as
        // parameters. An unbracketed path ends at the first space.
        if (cleanRest.StartsWith('<') && closeBracketIdx >= 1)
        {
            path = cleanRest.Substring(0, closeBracketIdx + 1);
            args = cleanRest.Substring(closeBracketIdx + 1).Trim();
        }
        else
        {
            var trimmed = cleanRest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            path = trimmed.Length > 0 ? trimmed[0] : string.Empty;
            args = trimmed.Length > 1 ? trimmed[1] : string.Empty;
        }

        foreach (var arg in args.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // When SIZE appears more than once, the last parsable value wins. If no SIZE parses,
            // Size stays 0.
            if (arg.StartsWith("SIZE=", StringComparison.OrdinalIgnoreCase) &&
                long.TryParse(arg.AsSpan(5), out var parsedSize))
            {
                size = parsedSize;
            }
            // Other parameters are returned untouched in the argument tail.
        }

        return (path == "<>" ? "<>" : MailDeliveryPipeline.ExtractBareEmail(path), size, args);
    }

    /// <summary>RFC 5321 4.1.2 legal reverse-path: empty or the null reverse-path, or a path
    /// without control characters whose local part carries no unquoted whitespace and whose
    /// domain sanitizes to a valid token.</summary>
    internal static bool IsAcceptableReversePath(string path)
    {
        if (string.IsNullOrEmpty(path) || path == "<>") return true;
        // No control characters anywhere on the path: they could otherwise ride into
        // reply lines, logs and relays built from it.
        if (path.Any(char.IsControl)) return false;
        // The split is at the last '@', so an '@' inside a quoted local part stays in the local
        // part.
        var at = path.LastIndexOf('@');
        // A path without '@' passes as long as it contains no whitespace.
        if (at < 0) return !path.Any(char.IsWhiteSpace);
        var local = path[..at];
        var domain = path[(at + 1)..];
        if (local.Length == 0 || domain.Length == 0) return false;
        // A quoted local part (RFC 5321 4.1.2) may contain whitespace.
        var quoted = local.Length >= 2 && local[0] == '"' && local[^1] == '"';
        if (!quoted && local.Any(char.IsWhiteSpace)) return false;
        var stripped = AuthenticationResultsReader.SanitizeDomainToken(domain);
        // The sanitizer's "invalid" and "unknown" results are the values that fail the domain
        // check.
        return stripped is not ("invalid" or "unknown");
    }

    /// <summary>Parses a RCPT TO argument and returns the recipient plus the untouched
    /// parameter tail for RFC 3461 NOTIFY/ORCPT extraction.</summary>
    private static (string To, string RemainingArgs) ParseRcptToArguments(string rest)
    {
        var cleanRest = rest.Trim();
        var closeBracketIdx = cleanRest.IndexOf('>');
        if (cleanRest.StartsWith('<') && closeBracketIdx >= 1)
        {
            // The recipient keeps its angle brackets. Only the parameter tail is separated out.
            return (cleanRest.Substring(0, closeBracketIdx + 1), cleanRest.Substring(closeBracketIdx + 1).Trim());
        }
        var parts = cleanRest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        return (parts.Length > 0 ? parts[0] : string.Empty, parts.Length > 1 ? parts[1].Trim() : string.Empty);
    }

    private static string GetDomainOf(string raw)
    {
        var email = MailDeliveryPipeline.ExtractBareEmail(raw);
        var at = email.LastIndexOf('@');
        // An address with nothing before or after its last '@' gives an empty domain.
        return at > 0 && at < email.Length - 1 ? email.Substring(at + 1) : string.Empty;
    }

    /// <summary>
    /// Whether the header section -- the first 64 KiB, up to the first blank line -- carries a
    /// transactional relay header (category, tags, metadata, batch id, stream, open/click
    /// tracking, topic or X-SMTPAPI). Headers placed in the body are never considered.
    /// </summary>
    internal static bool HasTransactionalRelayHeaders(ReadOnlySpan<byte> rawBytes)
    {
        // Only the first 64 KiB is scanned, so a huge header block cannot turn this check into an
        // unbounded scan.
        var span = rawBytes[..Math.Min(rawBytes.Length, 65536)];
        var offset = 0;
        while (offset < span.Length)
        {
            var lf = span[offset..].IndexOf((byte)'\n');
            var line = lf >= 0 ? span.Slice(offset, lf) : span[offset..];
            if (!line.IsEmpty && line[^1] == (byte)'\r') line = line[..^1];
            if (line.IsEmpty) break; // blank line: end of header block (RFC 5322)
            // Folded continuation lines carry no header name.
            if (line[0] is not ((byte)' ' or (byte)'\t'))
            {
                var colon = line.IndexOf((byte)':');
                // A colon after position 40 is not treated as a name separator. Longer names, and
                // text containing a colon, are skipped.
                if (colon > 0 && colon <= 40)
                {
                    // The name is trimmed, so "X-SMTPAPI :" matches just as "X-SMTPAPI:" does.
                    var name = Encoding.ASCII.GetString(line[..colon]).Trim();
                    if (name.Equals("X-Evribex-Category", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("X-Email-Category", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("X-Evribex-Tags", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("X-Evribex-Metadata", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("X-Evribex-Batch-Id", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("X-Evribex-Stream", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("X-Evribex-Track-Opens", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("X-Evribex-Track-Clicks", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("X-Evribex-Topic", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("X-SMTPAPI", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            // A last line without LF, including one cut off at 64 KiB, ends the scan after it has
            // been checked.
            if (lf < 0) break;
            offset += lf + 1;
        }
        return false;
    }
}
