/*
 * Runs a ManageSieve listener as a hosted background service. ExecuteAsync binds a dual-stack TCP
 * listener, releases anyone waiting on the bound signal, then accepts clients and starts
 * HandleClientAsync for each one without awaiting it. HandleClientAsync enforces the connection
 * caps, counts live sessions and turns session exceptions into recorded severities.
 * RunSessionAsync reads CRLF command lines through a pipe reader and writer and runs each verb
 * against the mail store's script list for the signed-in principal; STARTTLS swaps the stream and
 * both pipes mid-session and clears the login. StopAsync stops accepting, waits up to ten seconds
 * for sessions to drain, then cancels the token every session was started with.
 */
using System.Buffers;
using System.Globalization;
using System.IO.Pipelines;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Evribex.Core.Abstractions;
using Evribex.Core.Diagnostics;
using Evribex.Core.Domain;
using Evribex.Protocols.Auth;
using Evribex.Protocols.Delivery;
using Evribex.Protocols.Imap;
using Evribex.Protocols.Smtp;
using Evribex.Protocols.Transport;
using Evribex.Sieve;
using Evribex.Security.Tls;
using Evribex.Storage.Caching;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TransportMailStore = Evribex.Core.Abstractions.IMailStore;
using TransportOptions = Evribex.Core.Abstractions.ClusterOptions;

namespace Evribex.Protocols.ManageSieve;

/// <summary>ManageSieve (RFC 5804) server for uploading and managing a
/// user's Sieve filter scripts, including active-script marking.</summary>
public sealed class ManageSieveServerService : BackgroundService
{
    /// <summary>Hard upper bound on stored scripts per account (remote
    /// script-exhaustion defense); replacing an existing name is always
    /// allowed.</summary>
    public const int MaxScriptsPerAccount = 32;
    /// <summary>RFC 5804 recommends scripts be named like identifiers;
    /// anything longer than this is rejected outright.</summary>
    public const int MaxScriptNameLength = 128;
    /// <summary>
    /// Read once from options.Value in the constructor; every session uses this same object.
    /// </summary>
    private readonly ManageSieveOptions _opts;
    private readonly DynamicSniCertificateSelector _sniSelector;
    private readonly ProtocolAuthenticator _authenticator;
    private readonly TransportMailStore _mailStore;
    private readonly ILogger<ManageSieveServerService> _logger;
    private readonly IExceptionRecorder _exceptions;
    /// <summary>
    /// Shared by all connections so that refusals at the connection cap are logged through one
    /// throttle rather than once per socket.
    /// </summary>
    private readonly ConnectionRejectThrottle _connRejectThrottle = new();
    /// <summary>
    /// Enforces both the total and the per-IP connection caps; HandleClientAsync takes a lease per
    /// client and releases it by disposing the lease when the session ends.
    /// </summary>
    private readonly TcpConnectionGuard _connGuard;
    private readonly HotPathCache? _hotCache;
    private readonly IOptions<TransportOptions>? _clusterOptions;
    /// <summary>
    /// One engine shared by all sessions. It is used only to syntax-check uploaded scripts by
    /// evaluating them against an empty message context.
    /// </summary>
    private readonly SieveEngine _sieveValidator;
    private readonly ISieveAiResolver? _sieveAi;
    private TcpListener? _listener;
    /// <summary>
    /// RunContinuationsAsynchronously keeps WaitUntilBoundAsync continuations off the thread that
    /// sets the result in ExecuteAsync. Every startup path sets it: disabled, bound, or failed to
    /// bind.
    /// </summary>
    private readonly TaskCompletionSource _boundTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Every session receives this token instead of stoppingToken, so stopping the host does not
    /// cut sessions at once. It is cancelled only at the end of StopAsync or in Dispose.
    /// </summary>
    private readonly CancellationTokenSource _sessionForceShutdownCts = new();
    /// <summary>
    /// Changed with Interlocked in HandleClientAsync and read with Volatile in StopAsync to decide
    /// whether the drain wait is needed.
    /// </summary>
    private int _activeSessions;

    public ManageSieveServerService(
        IOptions<ManageSieveOptions> options,
        DynamicSniCertificateSelector sniSelector,
        ProtocolAuthenticator authenticator,
        TransportMailStore mailStore,
        ILogger<ManageSieveServerService> logger,
        HotPathCache? hotCache = null,
        IExceptionRecorder? exceptionRecorder = null,
        IOptions<TransportOptions>? clusterOptions = null,
        ISieveAiResolver? sieveAi = null)
    {
        _sniSelector = sniSelector;
        _authenticator = authenticator;
        _mailStore = mailStore;
        _logger = logger;
        _exceptions = exceptionRecorder ?? NullExceptionRecorder.Instance;
        _opts = options.Value;
        _hotCache = hotCache;
        _clusterOptions = clusterOptions;
        _sieveAi = sieveAi;
        // Configured limits are raised to floors but never lowered. For example,
        // MaxConcurrentConnections 5 becomes 16 and MaxConnectionsPerIp 1 becomes 4, while 200 and
        // 10 pass through unchanged.
        _connGuard = new TcpConnectionGuard(Math.Max(16, options.Value.MaxConcurrentConnections), Math.Max(4, options.Value.MaxConnectionsPerIp));
        _sieveValidator = new SieveEngine();
        // Keeps the property non-null until ExecuteAsync replaces it with the listener helper's
        // display text.
        BoundAddressDisplay = string.Empty;
    }

    /// <summary>
    /// Taken from the listener helper's return value rather than copied from the options.
    /// </summary>
    public int BoundPort { get; private set; }
    public bool IsDualStackBound { get; private set; }
    public string BoundAddressDisplay { get; private set; }
    public string? LastListenerError { get; private set; }

    /// <summary>Completes once the listener has bound (or startup finished without listening).</summary>
    public Task WaitUntilBoundAsync(CancellationToken ct = default) => _boundTcs.Task.WaitAsync(ct);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A disabled service or a negative port skips listening. The bound signal is still
        // completed so callers of WaitUntilBoundAsync do not wait forever.
        if (!_opts.Enabled || _opts.Port < 0)
        {
            _boundTcs.TrySetResult();
            return;
        }

        try
        {
            (_listener, BoundPort, IsDualStackBound, BoundAddressDisplay) =
                DualStackTcpListenerHelper.StartListener(_opts.BindAddress, _opts.Port);
            LastListenerError = null;
            _boundTcs.TrySetResult();
            _logger.LogInformation(
                "evribex ManageSieve listening on {BindDisplay} port {Port}",
                BoundAddressDisplay,
                BoundPort);
        }
        catch (Exception listenerError)
        {
            // Kept on the instance so callers can read why no listener exists after
            // WaitUntilBoundAsync returns.
            LastListenerError = listenerError.Message;
            // Bind failure (port in use / permission / bad address) must not
            // crash the whole host — record it and exit cleanly so other
            // transports keep serving.
            _exceptions.Record(listenerError, "ManageSieve", "ListenerStartup", ExceptionSeverity.Critical);
            _logger.LogError(listenerError,
                "evribex ManageSieve failed to bind {BindAddress}:{Port}; continuing without ManageSieve.", _opts.BindAddress, _opts.Port);
            _boundTcs.TrySetResult();
            return;
        }

        try
        {
            // Accept loop; it exits when stoppingToken is cancelled or the listener is disposed by
            // StopAsync.
            while (!stoppingToken.IsCancellationRequested)
            {
                TcpClient client;
                // NoDelay turns off Nagle batching so the short response lines of this protocol
                // are sent at once.
                try { client = await _listener.AcceptTcpClientAsync(stoppingToken).ConfigureAwait(false); client.NoDelay = true; }
                catch (Exception) when (stoppingToken.IsCancellationRequested) { return; }
                catch (ObjectDisposedException) { return; }
                catch (Exception acceptError)
                {
                    // Any other accept failure is recorded and followed by a 50 ms pause, so a
                    // repeating error does not spin the loop. Cancellation during the pause ends
                    // the loop.
                    _exceptions.Record(acceptError, "ManageSieve", "Accept", ExceptionSeverity.Notice);
                    try { await Task.Delay(50, stoppingToken).ConfigureAwait(false); }
                    catch (OperationCanceledException) { return; }
                    continue;
                }

                // Fire-and-forget: HandleClientAsync catches its own exceptions, so the discarded
                // task never faults unobserved. Passing the force-shutdown token lets sessions
                // keep running through StopAsync's drain window.
                _ = HandleClientAsync(client, _sessionForceShutdownCts.Token);
            }
        }
        finally
        {
            // Runs on every exit from the loop. StopAsync may already have stopped the listener,
            // so a failure here is recorded only as expected.
            try { _listener.Stop(); } catch (Exception stopError) { _exceptions.Record(stopError, "ManageSieve", "ListenerStop", ExceptionSeverity.Expected); }
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // The listener is stopped first so no new clients arrive during the drain. Errors are
        // ignored because the listener may be null or already stopped.
        try { _listener?.Stop(); } catch { }
        // base.StopAsync cancels stoppingToken and waits for ExecuteAsync, so the accept loop is
        // finished before the drain starts.
        await base.StopAsync(cancellationToken).ConfigureAwait(false);

        if (Volatile.Read(ref _activeSessions) > 0)
        {
            try
            {
                // The drain ends at whichever comes first: the caller's token or 10 seconds. The
                // count is polled every 50 ms, and the cancellation thrown by Task.Delay is
                // swallowed below.
                using var drainCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                drainCts.CancelAfter(TimeSpan.FromSeconds(10));
                while (Volatile.Read(ref _activeSessions) > 0 && !drainCts.IsCancellationRequested)
                {
                    await Task.Delay(50, drainCts.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
        }

        // Sessions still running after the drain are cancelled through their linked tokens.
        // ObjectDisposedException covers a Dispose that already ran.
        try { _sessionForceShutdownCts.Cancel(); } catch (ObjectDisposedException) { }
    }

    public override void Dispose()
    {
        // Cancel comes before Dispose so that sessions linked to this source observe cancellation
        // rather than losing their source.
        try { _sessionForceShutdownCts.Cancel(); } catch (ObjectDisposedException) { }
        _sessionForceShutdownCts.Dispose();
        base.Dispose();
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken serverCt)
    {
        using (client)
        {
            IPAddress remoteIp;
            // If the remote endpoint cannot be read or normalised, the connection is closed with
            // no reply and no lease is taken.
            try { remoteIp = Transport.DualStackTcpListenerHelper.NormalizeRemoteAddress(client.Client.RemoteEndPoint); }
            catch { return; }

            // Concurrent-connection and per-IP cap: refuse immediately so
            // one source or a flood of idle TLS sockets can never pin this
            // server's memory or thread pool.
            if (!_connGuard.TryAcquire(remoteIp, out var connLease))
            {
                // Throttled so a flood of rejected connections doesn't flood
                // the exception log.
                ConnectionRejectLogging.RecordConnectionLimitRejected(
                    _exceptions, _connRejectThrottle, "ManageSieve", "ManageSieve", "ConnGuard", remoteIp);
                try
                {
                    using var denyCts = CancellationTokenSource.CreateLinkedTokenSource(serverCt);
                    // The refusal write gets at most 2 seconds, so a peer that never reads cannot
                    // hold the rejected socket open.
                    denyCts.CancelAfter(TimeSpan.FromSeconds(2));
                    await client.GetStream()
                        .WriteAsync("BYE \"Too many concurrent ManageSieve connections\"\r\n"u8.ToArray(), denyCts.Token)
                        .ConfigureAwait(false);
                }
                catch (Exception denyIoException)
                {
                    // A failed refusal write only means the peer is already gone, so it is
                    // recorded as expected.
                    _exceptions.Record(denyIoException, "ManageSieve", "ConnGuardWrite", ExceptionSeverity.Expected, remoteIp.ToString());
                }
                return;
            }

            using (connLease)
            {
                // Counted only after a lease is granted, so refused connections never delay
                // StopAsync. The finally block below pairs every increment with one decrement.
                Interlocked.Increment(ref _activeSessions);
                // The tracker is disposed when this block ends, so the protocol connection count
                // covers exactly the session's lifetime.
                using var _ = ProtocolConnectionCounter.Track("managesieve");
                try
                {
                    using var sessionLinkedCts = CancellationTokenSource.CreateLinkedTokenSource(serverCt);
                    // A ManageSieve session is long-lived (a client holds
                    // one open to check on and replace filters long after
                    // connecting) — cap its total lifetime so a silent peer
                    // can't park a worker indefinitely.
                    sessionLinkedCts.CancelAfter(TimeSpan.FromMinutes(10));
                    // The linked token fires on server force-shutdown or on the 10-minute
                    // lifetime, whichever comes first.
                    await RunSessionAsync(client, remoteIp, sessionLinkedCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (serverCt.IsCancellationRequested)
                {
                    // Server shutdown — expected, stay quiet.
                }
                catch (Exception sessionCancellation) when (sessionCancellation is OperationCanceledException or IOException or AuthenticationException or InvalidDataException)
                {
                    // The session deadline, the client hanging up, or a TLS
                    // failure — recorded as expected unless it's a benign
                    // peer disconnect.
                    if (!Evribex.Protocols.Imap.ImapServerService.IsBenignPeerDisconnect(sessionCancellation))
                    {
                        // The filters are checked in order. The shutdown filter above has already
                        // taken cancellations caused by serverCt, so only session-deadline,
                        // idle-timeout, I/O, TLS and framing errors arrive here.
                        _exceptions.Record(sessionCancellation, "ManageSieve", "Session", ExceptionSeverity.Expected,
                            remoteIp.ToString());
                    }
                }
                catch (Exception sessionFault)
                {
                    // Anything unexpected is recorded as a warning and also logged, so it appears
                    // in both places.
                    _exceptions.Record(sessionFault, "ManageSieve", "Session", ExceptionSeverity.Warning, remoteIp.ToString());
                    _logger.LogWarning(sessionFault, "Unhandled ManageSieve session error from {RemoteIp}", remoteIp);
                }
                finally
                {
                    Interlocked.Decrement(ref _activeSessions);
                }
            }
        }
    }

    private async Task RunSessionAsync(TcpClient client, IPAddress remoteIp, CancellationToken ct)
    {
        // This network stream belongs to the TcpClient and is released when HandleClientAsync's
        // using block ends, never here.
        Stream transportStream = client.GetStream();
        (transportStream, remoteIp, _) = await ProxyProtocolReader.UnwrapIfTrustedAsync(
            transportStream, remoteIp, _clusterOptions?.Value, ct, 300, "ManageSieve").ConfigureAwait(false);
        // Both transportStream and remoteIp come from the proxy helper's result, so the policy
        // check, SASL and exception records below use the returned address.
        Stream activeStream = transportStream;
        // With no hot cache configured, the rule is null and the connection is allowed.
        var policyRule = _hotCache?.EvaluateIp(remoteIp);
        // Refused when the rule denies, or when it lacks the Connect permission; an Allow rule
        // without Connect is therefore still refused.
        if (policyRule is not null && (policyRule.Action == SecurityAction.Deny || !policyRule.Permissions.HasFlag(SecurityPermissionFlags.Connect)))
        {
            await using var denyStream = client.GetStream();
            await denyStream.WriteAsync("BYE \"Connection refused by security policy\"\r\n"u8.ToArray(), ct).ConfigureAwait(false);
            return;
        }

        bool isTls = false;
        Principal? user = null;

        // leaveOpen lets STARTTLS complete these pipes without closing the stream that the
        // SslStream then wraps.
        PipeReader reader = PipeReader.Create(activeStream, new StreamPipeReaderOptions(leaveOpen: true));
        PipeWriter writer = PipeWriter.Create(activeStream, new StreamPipeWriterOptions(leaveOpen: true));

        // The local function reads the current writer variable on each call. After STARTTLS
        // replaces writer, all later output goes through TLS.
        Task WriteTextAsync(string text)
        {
            static async Task RunAsync(PipeWriter writer, string text, CancellationToken ct)
            {
                // Each response is flushed straight away because the client waits for it before
                // sending the next command.
                await writer.WriteAsync(Encoding.UTF8.GetBytes(text), ct).ConfigureAwait(false);
                await writer.FlushAsync(ct).ConfigureAwait(false);
            }
            return RunAsync(writer, text, ct);
        }

        Task WriteCapabilityAsync()
        {
            // RFC 5804 §2.2: the capability response is server identification,
            // the body's services, and an OK terminator — one block read by the
            // client through to its OK.
            var builder = new StringBuilder();
            builder.Append("\"IMPLEMENTATION\" \"evribex ManageSieve\"\r\n");
            // The vendor AI extension is listed only when a resolver is registered and reports
            // that it offers the extension.
            builder.Append("\"SIEVE\" \"fileinto copy reject vacation imap4flags currentdate relational"
                + (_sieveAi is { ExtensionOffered: true } ? " vnd.evribex.ai" : string.Empty) + "\"\r\n");
            var caps = new SaslServer(_authenticator);
            // Mechanisms that carry secrets are listed only under TLS or when RequireTlsForAuth is
            // off, and LOGIN is always excluded. The same rule is applied again in AUTHENTICATE.
            builder.Append("\"SASL\" \"").Append(string.Join(' ',
                caps.Mechanisms("sieve", isTls || !_opts.RequireTlsForAuth, includeLogin: false))).Append("\"\r\n");
            // Listed only before the upgrade, so the capability block re-sent after STARTTLS omits
            // it.
            if (!isTls) builder.Append("\"STARTTLS\"\r\n");
            builder.Append("\"VERSION\" \"1.0\"\r\n");
            builder.Append($"OK \"{_opts.ServerHostName} evribex ManageSieve ready\"\r\n");
            return WriteTextAsync(builder.ToString());
        }

        // Handed to SaslServer as its continuation callback. It sends the challenge as a quoted
        // string, reads one client line of up to 64 KiB, and strips whitespace and surrounding
        // quotes. It returns null when the peer closes.
        async Task<string?> ExchangeSaslAsync(string response)
        {
            await WriteTextAsync($"\"{response}\"\r\n").ConfigureAwait(false);
            var line = await EsmtpServerService.ReadCrLfLineAsync(reader, 64 * 1024, ct).ConfigureAwait(false);
            return line?.Trim().Trim('"');
        }

        // The greeting is the capability block itself, ending with its OK line.
        await WriteCapabilityAsync().ConfigureAwait(false);
        // Commands are capped until authentication succeeds (a session that
        // never logs in is probing, not managing filters), and every wait is
        // bounded: 30 s of silence pre-auth, 10 min afterwards (commands are
        // short, but a live client editing filters is not cut off).
        int preAuthCommands = 0;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // A fresh idle timer is made for every command. An unauthenticated client gets 30
                // s per line, and after login (and again after STARTTLS clears it) the limit is 10
                // minutes.
                using var cmdIdleCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cmdIdleCts.CancelAfter(user == null ? TimeSpan.FromSeconds(30) : TimeSpan.FromMinutes(10));
                var line = await EsmtpServerService.ReadCrLfLineAsync(reader, 16 * 1024, cmdIdleCts.Token).ConfigureAwait(false);
                // Null means the peer closed the stream; the loop ends and the finally block
                // releases the pipes.
                if (line is null) break;
                // Blank lines are skipped before the counter below, so they do not use up the
                // pre-auth allowance.
                if (string.IsNullOrWhiteSpace(line)) continue;

                // The counter grows only while user is null and is never reset. For example, 5
                // commands before login and then STARTTLS (which clears user) leave 15 more before
                // the 21st line gets BYE.
                if (user == null && ++preAuthCommands > 20)
                {
                    await WriteTextAsync("BYE \"Too many pre-authentication commands\"\r\n").ConfigureAwait(false);
                    break;
                }

                // The verb is the text before the first space, upper-cased; the rest is the
                // trimmed argument line. For example, `putscript "a" {12+}` gives verb PUTSCRIPT
                // and argsLine `"a" {12+}`.
                int spaceIdx = line.IndexOf(' ');
                string verb = (spaceIdx < 0 ? line : line[..spaceIdx]).Trim().ToUpperInvariant();
                string argsLine = spaceIdx < 0 ? string.Empty : line[(spaceIdx + 1)..].Trim();

                switch (verb)
                {
                    case "CAPABILITY":
                        await WriteCapabilityAsync().ConfigureAwait(false);
                        break;

                    case "NOOP":
                        await WriteTextAsync("OK \"NOOP completed\"\r\n").ConfigureAwait(false);
                        break;

                    case "LOGOUT":
                        await WriteTextAsync("OK \"Logout completed\"\r\n").ConfigureAwait(false);
                        // Returning ends the session; the finally block completes the pipes and
                        // disposes any TLS stream.
                        return;

                    case "STARTTLS":
                    {
                        if (isTls)
                        {
                            await WriteTextAsync("NO \"TLS already active\"\r\n").ConfigureAwait(false);
                        }
                        else
                        {
                            // The OK goes out in plaintext. The plaintext pipes are then completed
                            // so that nothing else touches the raw stream while SslStream
                            // negotiates on it.
                            await WriteTextAsync("OK \"Begin TLS negotiation now\"\r\n").ConfigureAwait(false);
                            await reader.CompleteAsync();
                            await writer.CompleteAsync();
                            // leaveInnerStreamOpen means disposing the SslStream leaves the
                            // network stream to the TcpClient.
                            var ssl = new SslStream(activeStream, leaveInnerStreamOpen: true);
                            try
                            {
                                using var tlsHandshakeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                                // The handshake limit has a floor of 5 seconds; a configured value
                                // of 2 becomes 5.
                                tlsHandshakeCts.CancelAfter(TimeSpan.FromSeconds(Math.Max(5, _opts.TlsHandshakeTimeoutSeconds)));
                                // Only TLS 1.2 and 1.3 are enabled, and the certificate is chosen
                                // from the SNI name the client sends.
                                await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                                {
                                    EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                                    ClientCertificateRequired = false,
                                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                                    ServerCertificateSelectionCallback = (_, sniName) => _sniSelector.SelectCertificate(sniName)
                                }, tlsHandshakeCts.Token).ConfigureAwait(false);
                            }
                            catch
                            {
                                // A failed handshake disposes the SslStream and rethrows;
                                // HandleClientAsync records the resulting AuthenticationException
                                // as an expected session error.
                                await ssl.DisposeAsync().ConfigureAwait(false);
                                throw;
                            }
                            activeStream = ssl;
                            isTls = true;
                            user = null; // Log in again under TLS
                            // New pipes over the TLS stream replace the completed ones, and
                            // capabilities are sent again as the protocol requires after the
                            // upgrade.
                            reader = PipeReader.Create(activeStream, new StreamPipeReaderOptions(leaveOpen: true));
                            writer = PipeWriter.Create(activeStream, new StreamPipeWriterOptions(leaveOpen: true));
                            await WriteCapabilityAsync().ConfigureAwait(false);
                        }
                        break;
                    }

                    case "AUTHENTICATE":
                    {
                        // Arguments are split with the IMAP tokenizer; the first token is the
                        // mechanism name and the optional second is the initial response.
                        var authArgs = ImapServerService.TokenizeImapArgs(argsLine);
                        string mech = authArgs.Count > 0 ? authArgs[0].ToUpperInvariant() : string.Empty;
                        bool allowPlain = isTls || !_opts.RequireTlsForAuth;
                        var server = new SaslServer(_authenticator);
                        if (mech.Length == 0 || !server.IsOffered(mech, "sieve", allowPlain))
                        {
                            // If the mechanism would be offered when secrets are allowed but is
                            // refused now only for lack of TLS, the client gets ENCRYPT-NEEDED. An
                            // empty or unknown name gets the generic refusal.
                            await WriteTextAsync(!allowPlain && server.IsOffered(mech, "sieve", secretsAllowed: true)
                                ? "NO (ENCRYPT-NEEDED) \"STARTTLS required\"\r\n"
                                : "NO \"Unsupported SASL mechanism\"\r\n").ConfigureAwait(false);
                            break;
                        }
                        // RFC 5804 §3.4 inline initial response: "AUTHENTICATE
                        // "PLAIN" "<base64>"" completes the handshake in one
                        // command; otherwise ask for a continuation.
                        string? initialResponse = authArgs.Count > 1 ? authArgs[1].Trim('"') : null;
                        // SaslServer runs the whole exchange, calling ExchangeSaslAsync for each
                        // continuation and checking credentials through the shared authenticator.
                        var outcome = await server.AuthenticateAsync(mech, initialResponse, ExchangeSaslAsync,
                            "sieve", "sieve", remoteIp, null, ct).ConfigureAwait(false);
                        if (!outcome.Succeeded)
                        {
                            // Disconnected ends the session with no reply, since the peer is gone;
                            // every other failure gets a NO and the loop continues.
                            if (outcome.Failure == SaslFailure.Disconnected) return;
                            string failText = outcome.Failure switch
                            {
                                SaslFailure.Malformed => "NO \"Invalid SASL payload\"\r\n",
                                SaslFailure.Cancelled => "NO \"Authentication cancelled\"\r\n",
                                _ => "NO \"Authentication failed\"\r\n",
                            };
                            await WriteTextAsync(failText).ConfigureAwait(false);
                            break;
                        }
                        // Every script command below is scoped to this principal's Id.
                        user = outcome.Result!.Principal;
                        await WriteTextAsync("OK \"Authenticated\"\r\n").ConfigureAwait(false);
                        break;
                    }

                    case "LISTSCRIPTS":
                        if (user == null) { await WriteTextAsync("NO \"Authenticate first\"\r\n"); break; }
                        // Scripts are listed in the order the store returns them, each on its own
                        // line, with ACTIVE added to the active one.
                        var scripts = await _mailStore.ListSieveScriptsAsync(user.Id, ct).ConfigureAwait(false);
                        var outBuilder = new StringBuilder();
                        foreach (var s in scripts)
                        {
                            outBuilder.Append(s.IsActive ? $"\"{s.Name}\" ACTIVE\r\n" : $"\"{s.Name}\"\r\n");
                        }
                        outBuilder.Append("OK \"LISTSCRIPTS completed\"\r\n");
                        await WriteTextAsync(outBuilder.ToString()).ConfigureAwait(false);
                        break;

                    case "GETSCRIPT":
                        if (user == null) { await WriteTextAsync("NO \"Authenticate first\"\r\n"); break; }
                        var getArgs = ImapServerService.TokenizeImapArgs(argsLine);
                        var getName = getArgs.Count > 0 ? getArgs[0] : string.Empty;
                        // Names match case-insensitively. If two stored names differ only in case,
                        // the first one listed wins.
                        var script = (await _mailStore.ListSieveScriptsAsync(user.Id, ct).ConfigureAwait(false)).FirstOrDefault(s => s.Name.Equals(getName, StringComparison.OrdinalIgnoreCase));
                        if (script is null) { await WriteTextAsync("NO (NONEXISTENT) \"Script not found\"\r\n"); break; }
                        // The literal count is in UTF-8 bytes, not characters; a source containing
                        // "é" counts 2 for it.
                        var byteCount = Encoding.UTF8.GetByteCount(script.SieveSource);
                        await WriteTextAsync($"{{{byteCount}}}\r\n{script.SieveSource}\r\nOK \"GETSCRIPT completed\"\r\n").ConfigureAwait(false);
                        break;

                    case "CHECKSCRIPT":
                    case "PUTSCRIPT":
                        if (user == null) { await WriteTextAsync("NO \"Authenticate first\"\r\n"); break; }
                        string scriptName = string.Empty;
                        // The literal is found from the last braces in the line. In `"a" {12+}`
                        // the count text is `12+`, and the text before the brace holds the name.
                        var litStart = argsLine.LastIndexOf('{');
                        var litEnd = argsLine.LastIndexOf('}');
                        if (litStart < 0 || litEnd <= litStart) { await WriteTextAsync("NO \"Literal {bytes+} required\"\r\n"); break; }

                        if (verb == "PUTSCRIPT")
                        {
                            // The name is parsed only from the text before the literal, and a
                            // missing name becomes "default". CHECKSCRIPT leaves scriptName empty
                            // because it never stores anything.
                            var parsedArgs = ImapServerService.TokenizeImapArgs(argsLine[..litStart]);
                            scriptName = parsedArgs.Count > 0 ? parsedArgs[0] : "default";
                        }

                        // A trailing + (non-synchronizing literal) is removed before parsing;
                        // non-numeric or negative counts are refused before any bytes are read.
                        if (!long.TryParse(argsLine[(litStart + 1)..litEnd].TrimEnd('+'), out long scriptByteCount) || scriptByteCount < 0)
                        {
                            await WriteTextAsync("NO \"Invalid literal byte count\"\r\n"); break;
                        }

                        // Bound the literal before allocating: a hostile client
                        // announcing a gigantic {n+} literal would otherwise force
                        // a (n+2)-byte heap allocation before a single byte is read
                        // (remote memory-exhaustion). Refuse with the tagged TOOBIG
                        // response the protocol defines for oversized scripts and
                        // stop reading this connection — we must not consume the
                        // payload we refused, and no further framing is trustworthy.
                        var maxScriptBytes = Math.Clamp(_opts.MaxScriptBytes, 4 * 1024, 2 * 1024 * 1024);
                        // The configured size is clamped to the range 4 KiB to 2 MiB, so
                        // MaxScriptBytes 1000 becomes 4096 and 10 MiB becomes 2 MiB.
                        if (scriptByteCount > maxScriptBytes)
                        {
                            _exceptions.Record(new InvalidDataException($"Rejected oversize ManageSieve {verb} literal ({scriptByteCount} bytes > max {maxScriptBytes})."), "ManageSieve", verb + "_MaxSize", ExceptionSeverity.Notice, remoteIp.ToString(), user.Name);
                            await WriteTextAsync($"NO (TOOBIG) \"Script exceeds maximum allowed size of {maxScriptBytes} bytes\"\r\n").ConfigureAwait(false);
                            // The send side is half-closed after the NO so the reply is delivered,
                            // and the session then ends without reading the refused payload.
                            try { client.Client.Shutdown(System.Net.Sockets.SocketShutdown.Send); } catch { return; }
                            return;
                        }

                        // The int cast cannot overflow, because the count has already been checked
                        // against a maximum of 2 MiB.
                        byte[] rawScript = await EsmtpServerService.ReadExactBytesAsync(reader, (int)scriptByteCount, ct, maxScriptBytes).ConfigureAwait(false);
                        // Consumes the CRLF that follows the literal so the next read starts at a
                        // command line.
                        await EsmtpServerService.ReadCrLfLineAsync(reader, 64, ct).ConfigureAwait(false); // Terminator

                        string sourceText = Encoding.UTF8.GetString(rawScript);
                        // Syntax-check only — full runtime evaluation needs an
                        // inbound message's headers, which ManageSieve doesn't have
                        // (actual filtering happens at SMTP delivery time instead).
                        try
                        {
                            // Any exception from Evaluate counts as a script error; its result is
                            // thrown away.
                            _sieveValidator.Evaluate(sourceText, new SieveMessageContext
                            {
                                EnvelopeFrom = "probe@mail.example",
                                EnvelopeTo = user.Name,
                                Headers = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase),
                            });
                        }
                        catch (Exception sieveParseError)
                        {
                            _exceptions.Record(sieveParseError, "ManageSieve", verb + "_Validate", ExceptionSeverity.Expected, remoteIp.ToString(), user.Name);
                            // Double quotes in the message become single quotes so the reason
                            // stays one quoted protocol string.
                            await WriteTextAsync($"NO \"{sieveParseError.Message.Replace('"', '\'')}\"\r\n").ConfigureAwait(false);
                            break;
                        }

                        // AI-rule policy gate: refuse scripts whose AI rules the
                        // resolver doesn't allow this account to upload.
                        {
                            // This gate runs for CHECKSCRIPT as well, so checking a script reports
                            // the same AI-policy refusal an upload would get.
                            var aiDenyReason = await SieveAiExtension.UploadDenyReasonAsync(_sieveAi, sourceText,
                                new SieveAiScope(user.TenantId, SieveAiExtension.DomainOf(user.Name), IsSystemScript: false),
                                ct).ConfigureAwait(false);
                            if (aiDenyReason is not null) { await WriteTextAsync($"NO \"{aiDenyReason.Replace('"', '\'')}\"\r\n").ConfigureAwait(false); break; }
                        }

                        // External-redirect step-up gate:
                        // PUTSCRIPT is accepted as a valid write path without any
                        // step-up, so it must run exactly the same
                        // FindUnapprovedExternalTargetsAsync floor the webmail
                        // console/settings paths enforce — otherwise a stolen
                        // ManageSieve login alone would persist an
                        // unknown-external-target script.
                        if (verb == "PUTSCRIPT" && (await ExternalForwardingGuard.FindUnapprovedExternalTargetsAsync(
                            _mailStore, user, ExternalForwardingGuard.RedirectTargets(sourceText), ct).ConfigureAwait(false)).Count > 0)
                        {
                            // Reached when at least one redirect target is not approved.
                            // CHECKSCRIPT skips this gate, so a passing CHECKSCRIPT does not
                            // promise that the same PUTSCRIPT will be accepted.
                            _exceptions.Record(new InvalidOperationException("External redirect without step-up rejected"), "ManageSieve", verb + "_ExternalRedirect", ExceptionSeverity.Notice, remoteIp.ToString(), user.Name);
                            await WriteTextAsync("NO \"New external redirect targets must be confirmed in the webmail with 2FA or a passkey (Settings > Forwarding or Rules).\"\r\n").ConfigureAwait(false);
                            break;
                        }

                        if (verb == "PUTSCRIPT")
                        {
                            // The name is checked only after the content has passed every gate, so
                            // a bad name is reported last.
                            var scriptNameError = ScriptNameError(scriptName);
                            if (scriptNameError is not null)
                            {
                                await WriteTextAsync($"NO \"{scriptNameError}\"\r\n").ConfigureAwait(false);
                                break;
                            }

                            // Replacing a script is always allowed. A new name is refused once the
                            // account holds 32 scripts, while a name that matches an existing one
                            // in any case replaces it.
                            var allScripts = await _mailStore.ListSieveScriptsAsync(user.Id, ct).ConfigureAwait(false);
                            var existing = allScripts.FirstOrDefault(s => s.Name.Equals(scriptName, StringComparison.OrdinalIgnoreCase));
                            if (existing is null && allScripts.Count >= MaxScriptsPerAccount)
                            {
                                await WriteTextAsync($"NO (QUOTA/MAXSCRIPTS) \"At most {MaxScriptsPerAccount} scripts per account\"\r\n").ConfigureAwait(false);
                                break;
                            }

                            // Keeps the existing Id and active flag, so replacing the active
                            // script leaves it active. A new script starts inactive, and the name
                            // takes the casing just sent.
                            var createdOrUpdated = new UserSieveScript
                            {
                                Id = existing?.Id ?? Guid.CreateVersion7(),
                                PrincipalId = user.Id,
                                Name = scriptName,
                                SieveSource = sourceText,
                                IsActive = existing?.IsActive ?? false,
                                UpdatedAtUtc = DateTimeOffset.UtcNow
                            };
                            await _mailStore.UpsertSieveScriptAsync(createdOrUpdated, ct).ConfigureAwait(false);
                        }
                        // CHECKSCRIPT arrives here without anything stored; PUTSCRIPT arrives
                        // after its upsert.
                        await WriteTextAsync($"OK \"{verb} completed\"\r\n").ConfigureAwait(false);
                        break;

                    case "SETACTIVE":
                        if (user == null) { await WriteTextAsync("NO \"Authenticate first\"\r\n"); break; }
                        var activeArgs = ImapServerService.TokenizeImapArgs(argsLine);
                        var activeName = activeArgs.Count > 0 ? activeArgs[0] : string.Empty;
                        var availableScripts = await _mailStore.ListSieveScriptsAsync(user.Id, ct).ConfigureAwait(false);
                        // An empty or missing name deactivates every active script and leaves none
                        // active.
                        if (string.IsNullOrEmpty(activeName)) // Deactivating all scripts
                        {
                            foreach (var s in availableScripts.Where(x => x.IsActive))
                            {
                                await _mailStore.UpsertSieveScriptAsync(s with { IsActive = false }, ct).ConfigureAwait(false);
                            }
                            await WriteTextAsync("OK \"All scripts deactivated\"\r\n"); break;
                        }

                        var target = availableScripts.FirstOrDefault(s => s.Name.Equals(activeName, StringComparison.OrdinalIgnoreCase));
                        if (target is null) { await WriteTextAsync("NO (NONEXISTENT) \"Script does not exist\"\r\n"); break; }

                        // Every other active script is cleared before the target is set, so
                        // afterwards only the target is marked active.
                        foreach (var s in availableScripts.Where(x => x.IsActive && x.Id != target.Id))
                        {
                            await _mailStore.UpsertSieveScriptAsync(s with { IsActive = false, UpdatedAtUtc = DateTimeOffset.UtcNow }, ct).ConfigureAwait(false);
                        }
                        await _mailStore.UpsertSieveScriptAsync(target with { IsActive = true, UpdatedAtUtc = DateTimeOffset.UtcNow }, ct).ConfigureAwait(false);
                        await WriteTextAsync("OK \"SETACTIVE completed\"\r\n").ConfigureAwait(false);
                        break;

                    case "DELETESCRIPT":
                        if (user == null) { await WriteTextAsync("NO \"Authenticate first\"\r\n"); break; }
                        var delArgs = ImapServerService.TokenizeImapArgs(argsLine);
                        var delName = delArgs.Count > 0 ? delArgs[0] : string.Empty;
                        var toDelete = (await _mailStore.ListSieveScriptsAsync(user.Id, ct).ConfigureAwait(false)).FirstOrDefault(s => s.Name.Equals(delName, StringComparison.OrdinalIgnoreCase));
                        if (toDelete is null) { await WriteTextAsync("NO (NONEXISTENT) \"Script does not exist\"\r\n"); break; }
                        // A script must first be deactivated through SETACTIVE, with another name
                        // or an empty one, before it can be deleted.
                        if (toDelete.IsActive) { await WriteTextAsync("NO (ACTIVE) \"Cannot delete active script\"\r\n"); break; }

                        // The delete is scoped by both the script Id and the principal Id.
                        await _mailStore.DeleteSieveScriptAsync(toDelete.Id, user.Id, ct).ConfigureAwait(false);
                        await WriteTextAsync("OK \"DELETESCRIPT completed\"\r\n").ConfigureAwait(false);
                        break;

                    default:
                        // The unknown verb is echoed back in its upper-cased form.
                        await WriteTextAsync("NO \"Unknown command " + verb + "\"\r\n").ConfigureAwait(false);
                        break;
                }
            }
        }
        finally
        {
            // Completes whichever pipes are current (the TLS ones after STARTTLS) and disposes the
            // SslStream. The plain network stream is left to the TcpClient.
            await reader.CompleteAsync();
            await writer.CompleteAsync();
            if (activeStream is SslStream ssl1) await ssl1.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>RFC 5804 script names are restricted to the sieve-name
    /// character set; in practice clients only produce printable names,
    /// so this enforces a sane subset: non-empty, bounded, and free of
    /// quoting/control characters that would corrupt the response framing.</summary>
    public static string? ScriptNameError(string name)
    {
        // Returns null for a valid name and otherwise the reason text that PUTSCRIPT sends inside
        // its NO reply.
        if (string.IsNullOrWhiteSpace(name))
            return "Script name must not be empty";
        if (name.Length > MaxScriptNameLength)
            return $"Script name longer than {MaxScriptNameLength} characters";
        // Spaces are allowed, so "Spam filter" passes, while "a/b", a name containing a double
        // quote, or a tab is refused.
        foreach (var c in name)
        {
            // U+2028/U+2029 split response lines for naive line readers
            // exactly like CR/LF does, so they're rejected alongside regular
            // control characters.
            var cat = char.GetUnicodeCategory(c);
            // char.IsControl covers CR, LF and tab. The Unicode category test adds U+2028 and
            // U+2029, which are not control characters.
            if (char.IsControl(c) || c is '"' or '/' or '\\'
                || cat is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator)
                return "Script name contains invalid characters";
        }
        return null;
    }
}
