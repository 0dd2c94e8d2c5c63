using System.Buffers;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Core.Events;
using Evribex.Protocols.Delivery;
using Evribex.Protocols.Smtp;
using Evribex.Security.Tls;
using Evribex.Server;
using Evribex.Storage.BackupMx;

namespace Evribex.Server.Services.BackupMx;

public sealed class BackupMxEopTransport
{
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);
    private const int ChunkSize = 65536;
    private const int MaxResponseLineChars = 4096;

    private readonly BackupMxOptions _opts;
    private readonly IOptions<SmtpOptions> _smtpOptions;
    private readonly BackupMxTargetValidator _targetValidator;
    private readonly DynamicSniCertificateSelector _sniSelector;
    private readonly IMailEventBus _eventBus;
    private readonly ILogger<BackupMxEopTransport> _logger;
    private readonly IServiceProvider? _services;

    public BackupMxEopTransport(
        IOptions<BackupMxOptions> backupOptions,
        IOptions<SmtpOptions> smtpOptions,
        BackupMxTargetValidator targetValidator,
        DynamicSniCertificateSelector sniSelector,
        IMailEventBus eventBus,
        ILogger<BackupMxEopTransport> logger,
        IServiceProvider? services = null)
    {
        _opts = backupOptions.Value;
        _smtpOptions = smtpOptions;
        _targetValidator = targetValidator;
        _sniSelector = sniSelector;
        _eventBus = eventBus;
        _logger = logger;
        _services = services;
    }

    /// <summary>
    /// Picks the EHLO name in this order: the DNS name on an explicit certificate for the domain,
    /// unless it is a wildcard; then the diagnostics service host name or the configured HELO name,
    /// with any trailing dot removed; then "localhost".
    /// </summary>
    public string ResolveLocalEhloHost(BackupMxDomain domain)
    {
        if (_sniSelector.HasExplicitCertificateForHost(domain.DomainName))
        {
            var cert = _sniSelector.SelectCertificate(domain.DomainName);
            var dns = TryExtractPrimaryDnsName(cert);
            if (!string.IsNullOrWhiteSpace(dns) && !dns.StartsWith("*.", StringComparison.Ordinal))
            {
                return dns;
            }
        }

        string ehlo = _services?.GetService<ServerNetworkDiagnosticsService>()?.CurrentServerHostName
            ?? _smtpOptions.Value.EffectiveHeloHostname;

        if (!string.IsNullOrWhiteSpace(ehlo))
        {
            return ehlo.Trim().TrimEnd('.');
        }

        return "localhost";
    }

    /// <summary>
    /// Returns the first certificate that has a private key and is not the self-signed bootstrap
    /// certificate, checking the domain certificate, then the EHLO host certificate, then the
    /// fallback. Returns null when none qualifies, in which case no client certificate is offered.
    /// </summary>
    public X509Certificate2? SelectTenantClientCertificate(BackupMxDomain domain, string ehloHost)
    {
        if (_sniSelector.HasExplicitCertificateForHost(domain.DomainName))
        {
            var cert = _sniSelector.SelectCertificate(domain.DomainName);
            if (cert.HasPrivateKey && !_sniSelector.IsSelfSignedBootstrapCertificate(cert))
            {
                return cert;
            }
        }

        if (_sniSelector.HasExplicitCertificateForHost(ehloHost))
        {
            var cert = _sniSelector.SelectCertificate(ehloHost);
            if (cert.HasPrivateKey && !_sniSelector.IsSelfSignedBootstrapCertificate(cert))
            {
                return cert;
            }
        }

        var fallback = _sniSelector.FallbackCertificate;
        if (fallback.HasPrivateKey && !_sniSelector.IsSelfSignedBootstrapCertificate(fallback))
        {
            return fallback;
        }

        return null;
    }

    /// <summary>
    /// Opens a session: validate the target, connect, read the banner, send EHLO, require STARTTLS,
    /// run the TLS handshake, then send EHLO again over TLS. Any failure disposes the socket and
    /// rethrows. On success the returned session owns the socket, the SslStream, the reader and the
    /// writer.
    /// </summary>
    public async Task<BackupMxEopSession> OpenSessionAsync(BackupMxDomain domain, CancellationToken ct = default)
    {
        // The host is checked against policy before any DNS lookup or connect. A rejected host
        // never produces network traffic.
        var (isValid, err) = BackupMxTargetValidator.ValidateTargetHost(domain.TargetHost, domain.AllowCustomTargetHost);
        if (!isValid)
        {
            throw new BackupMxTargetSecurityException(err ?? "Invalid EOP target host.");
        }

        string targetHost = BackupMxTargetValidator.NormalizeHost(domain.TargetHost);
        // Any port outside 1–65535 falls back to 25.
        int targetPort = domain.TargetPort is > 0 and <= 65535 ? domain.TargetPort : 25;

        // Connection goes only to addresses the validator returned, not to a fresh resolution of
        // the name, so the checked IPs are the ones dialed.
        IPAddress[] safeIps = await _targetValidator.ResolveSafeTargetIpsAsync(targetHost, ct).ConfigureAwait(false);

        TcpClient? tcp = null;
        IPAddress? connectedIp = null;
        Exception? lastConnectEx = null;

        // Tries each vetted address in order and keeps the first that connects. Each attempt has
        // its own timeout, 20 s when none is configured.
        foreach (IPAddress ip in safeIps)
        {
            var candidate = new TcpClient(ip.AddressFamily)
            {
                NoDelay = true
            };

            try
            {
                using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                connectCts.CancelAfter(_opts.ConnectTimeout > TimeSpan.Zero ? _opts.ConnectTimeout : TimeSpan.FromSeconds(20));
                await candidate.ConnectAsync(ip, targetPort, connectCts.Token).ConfigureAwait(false);

                tcp = candidate;
                connectedIp = ip;
                break;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                candidate.Dispose();
                lastConnectEx = new TimeoutException($"TCP connect timeout to {targetHost} ({ip}:{targetPort}).");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                candidate.Dispose();
                lastConnectEx = ex;
            }
        }

        if (tcp is null || connectedIp is null)
        {
            // With an empty address list, no attempt records an error, and the fallback socket
            // exception is thrown.
            throw lastConnectEx ?? new SocketException(10065);
        }

        // The short id only ties trace lines together; it is not unique across all sessions.
        string sessionId = Guid.NewGuid().ToString("N")[..8];
        string ehloHost = ResolveLocalEhloHost(domain);

        // All live resources in the success path are owned by the returned session.
        // Preserve tcp/session on the success path and only tear them down in the failure path.
        var netStream = tcp.GetStream();
        try
        {
            string bannerText;
            // The plaintext reader and writer are disposed before TLS starts. The writer leaves
            // the stream open, and nothing read or buffered before STARTTLS carries into the
            // encrypted session.
            using (var plainReader = new PooledSmtpLineReader(netStream))
            using (var plainWriter = new StreamWriter(netStream, Utf8NoBom, MaxResponseLineChars, leaveOpen: true)
            {
                NewLine = "\r\n",
                AutoFlush = false
            })
            {
                var bannerResp = await ReadCommandResponseAsync(plainReader, targetHost, sessionId, ct).ConfigureAwait(false);
                bannerText = bannerResp.Text;

                if (bannerResp.Code != 220)
                {
                    throw new BackupMxSmtpHandshakeException(bannerResp.Code, bannerResp.Text, isTlsFailure: false);
                }

                await WriteCommandLineAsync(plainWriter, "EHLO " + ehloHost, targetHost, sessionId, ct).ConfigureAwait(false);
                var ehloResp = await ReadCommandResponseAsync(plainReader, targetHost, sessionId, ct).ConfigureAwait(false);

                if (ehloResp.Code != 250)
                {
                    throw new BackupMxSmtpHandshakeException(ehloResp.Code, ehloResp.Text, isTlsFailure: false);
                }

                // Matches STARTTLS only as a whole EHLO keyword, optionally followed by
                // parameters.
                bool supportsStartTls = ehloResp.Lines.Any(l => l.Equals("STARTTLS", StringComparison.OrdinalIgnoreCase) ||
                                                               l.StartsWith("STARTTLS ", StringComparison.OrdinalIgnoreCase));
                // Without STARTTLS the session is refused rather than continued in cleartext.
                if (!supportsStartTls)
                {
                    throw new AuthenticationException($"Target {targetHost} ({connectedIp}) did not advertise 250-STARTTLS; cleartext fallback is strictly forbidden (S7).");
                }

                await WriteCommandLineAsync(plainWriter, "STARTTLS", targetHost, sessionId, ct).ConfigureAwait(false);
                var startTlsResp = await ReadCommandResponseAsync(plainReader, targetHost, sessionId, ct).ConfigureAwait(false);
                if (startTlsResp.Code != 220)
                {
                    throw new AuthenticationException($"Target {targetHost} rejected STARTTLS: {startTlsResp.Text}");
                }
            }

            var clientCert = SelectTenantClientCertificate(domain, ehloHost);
            X509CertificateCollection? clientCertCollection = null;
            if (clientCert is not null)
            {
                clientCertCollection = new X509CertificateCollection
                {
                    (X509Certificate)clientCert
                };
            }

            SslPolicyErrors observedErrors = SslPolicyErrors.None;
            string? remoteSubject = null;
            string? remoteIssuer = null;
            DateTimeOffset? remoteNotAfter = null;
            RemoteCertificateValidationCallback? customCallback = _opts.RemoteCertificateValidationCallback;

            // The SslStream owns netStream. Disposing it on failure also closes the underlying
            // socket stream.
            var sslStream = new SslStream(netStream, leaveInnerStreamOpen: false);
            try
            {
                var sslOptions = new SslClientAuthenticationOptions
                {
                    TargetHost = targetHost,
                    EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                    ClientCertificates = clientCertCollection,
                    LocalCertificateSelectionCallback = clientCert is not null
                        ? (_, _, _, _, _) => clientCert
                        : null,
                    RemoteCertificateValidationCallback = (_, cert, chain, policyErrors) =>
                    {
                        observedErrors = policyErrors;
                        if (cert is not null)
                        {
                            remoteSubject = cert.Subject;
                            remoteIssuer = cert.Issuer;
                            if (cert is X509Certificate2 cert2)
                            {
                                remoteNotAfter = new DateTimeOffset(cert2.NotAfter.ToUniversalTime());
                            }
                        }

                        if (customCallback is not null)
                        {
                            return customCallback(sslStream, cert, chain, policyErrors);
                        }

                        return cert is not null && policyErrors == SslPolicyErrors.None;
                    }
                };

                using (var authCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // The TLS handshake has a fixed 15 s cap, separate from the command timeout.
                    authCts.CancelAfter(TimeSpan.FromSeconds(15));
                    await sslStream.AuthenticateAsClientAsync(sslOptions, authCts.Token).ConfigureAwait(false);
                }

                string tlsProto = sslStream.SslProtocol.ToString();
                string cipherSuite = sslStream.NegotiatedCipherSuite.ToString();

                var postTlsReader = new PooledSmtpLineReader(sslStream);
                var postTlsWriter = new StreamWriter(sslStream, Utf8NoBom, bufferSize: 8192, leaveOpen: true)
                {
                    NewLine = "\r\n",
                    AutoFlush = false
                };

                // EHLO is sent again because the capabilities from before STARTTLS no longer apply
                // once TLS is up.
                await WriteCommandLineAsync(postTlsWriter, "EHLO " + ehloHost, targetHost, sessionId, ct).ConfigureAwait(false);
                var postTlsEhlo = await ReadCommandResponseAsync(postTlsReader, targetHost, sessionId, ct).ConfigureAwait(false);
                if (postTlsEhlo.Code != 250)
                {
                    postTlsReader.Dispose();
                    await postTlsWriter.DisposeAsync().ConfigureAwait(false);
                    throw new BackupMxSmtpHandshakeException(postTlsEhlo.Code, postTlsEhlo.Text, isTlsFailure: false);
                }

                // Counted as mutually authenticated when a client certificate was offered, even if
                // the server did not request it.
                bool mutuallyAuth = sslStream.IsMutuallyAuthenticated || clientCert is not null;

                return new BackupMxEopSession(
                    tcp,
                    sslStream,
                    postTlsReader,
                    postTlsWriter,
                    targetHost,
                    targetPort,
                    connectedIp,
                    sessionId,
                    bannerText,
                    tlsProto,
                    cipherSuite,
                    remoteSubject,
                    remoteIssuer,
                    remoteNotAfter,
                    remoteSubject is not null && (observedErrors & (SslPolicyErrors.RemoteCertificateNotAvailable | SslPolicyErrors.RemoteCertificateNameMismatch)) == SslPolicyErrors.None,
                    mutuallyAuth,
                    clientCert?.Subject,
                    _opts,
                    _eventBus);
            }
            catch
            {
                await sslStream.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }
        catch (Exception handshakeEx)
        {
            tcp.Dispose();
            _logger.LogDebug(handshakeEx, "Outbound Backup-MX EOP session to {TargetHost}:{TargetPort} failed.", targetHost, targetPort);
            throw;
        }
    }

    /// <summary>
    /// Only opens and closes a TLS session; no mail is sent. Caller cancellation propagates, and
    /// all other errors become (false, diagnostic).
    /// </summary>
    public async Task<(bool ok, string? line, string? tlsSummary)> ProbeCanaryOnlyAsync(BackupMxDomain domain, CancellationToken ct = default)
    {
        try
        {
            await using var session = await OpenSessionAsync(domain, ct).ConfigureAwait(false);
            string tlsSummary = $"{session.TlsProtocol} ({session.CipherSuite})";
            await session.QuitAsync(ct).ConfigureAwait(false);
            return (true, $"250 Canary STARTTLS probe OK to {session.TargetHost} ({session.ConnectedIp})", tlsSummary);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return (false, ClassifyExceptionDiagnostic(ex), null);
        }
    }

    /// <summary>
    /// Without a recipient or MIME builder, only the handshake is verified and the delivery code is
    /// reported as 250. Otherwise a probe message is delivered, and success depends on the delivery
    /// outcome.
    /// </summary>
    public async Task<BackupMxSelfTestResult> RunSelfTestAsync(
        BackupMxDomain domain,
        string recipientAddress,
        Func<string, Task<byte[]>> buildSignedProbeMimeAsync,
        CancellationToken ct = default)
    {
        var testedAt = DateTimeOffset.UtcNow;
        var sw = Stopwatch.StartNew();
        string targetHost = BackupMxTargetValidator.NormalizeHost(domain.TargetHost);
        int targetPort = domain.TargetPort is > 0 and <= 65535 ? domain.TargetPort : 25;
        IReadOnlyList<string> resolvedIps = Array.Empty<string>();

        try
        {
            // Resolved here only to report the IPs. OpenSessionAsync resolves again on its own.
            var safeIps = await _targetValidator.ResolveSafeTargetIpsAsync(targetHost, ct).ConfigureAwait(false);
            resolvedIps = safeIps.Select(i => i.ToString()).ToArray();

            await using var session = await OpenSessionAsync(domain, ct).ConfigureAwait(false);

            if (!string.IsNullOrWhiteSpace(recipientAddress) && buildSignedProbeMimeAsync is not null)
            {
                string bareRcpt = MailDeliveryPipeline.ExtractBareEmail(recipientAddress);
                var mimeMessage = await buildSignedProbeMimeAsync(bareRcpt).ConfigureAwait(false);
                await using var ms = new MemoryStream(mimeMessage, writable: false);

                // Falls back to the domain name when the EHLO host does not form a valid envelope
                // address.
                string probeSender = "postmaster@" + ResolveLocalEhloHost(domain);
                if (!MailDeliveryPipeline.IsValidEnvelopeAddress(probeSender))
                {
                    probeSender = "postmaster@" + domain.DomainName;
                }

                var deliv = await session.DeliverStreamAsync(probeSender, new[] { bareRcpt }, ms, isReuseAttempt: false, ct).ConfigureAwait(false);

                int? deliveryCode = deliv.SmtpCode;
                string? deliveryResp = deliv.Diagnostic;
                sw.Stop();

                bool deliveredOk = deliv.Kind == BackupMxDeliveryOutcomeKind.Delivered;

                await session.QuitAsync(ct).ConfigureAwait(false);

                string summary = deliveredOk
                    ? $"PASS: Strict STARTTLS ({session.TlsProtocol}, {session.CipherSuite}) verified against {targetHost} ({session.ConnectedIp}); probe accepted ({deliv.Diagnostic})."
                    : $"FAIL: TLS verified ({session.TlsProtocol}), but EOP rejected probe message ({deliv.Diagnostic}).";

                return new BackupMxSelfTestResult(
                    deliveredOk,
                    testedAt,
                    targetHost,
                    targetPort,
                    resolvedIps,
                    session.TlsProtocol,
                    session.CipherSuite,
                    session.RemoteCertSubject,
                    session.RemoteCertIssuer,
                    session.RemoteCertNotAfterUtc,
                    session.SanVerified,
                    session.ClientCertPresented,
                    session.ClientCertSubject,
                    session.BannerText,
                    deliveryCode,
                    deliveryResp,
                    Math.Max(1, (int)sw.ElapsedMilliseconds),
                    summary);
            }
            else
            {
                await session.QuitAsync(ct).ConfigureAwait(false);
                sw.Stop();

                string summary = $"PASS: Strict STARTTLS ({session.TlsProtocol}, {session.CipherSuite}) + SAN hostname match verified against {targetHost} ({session.ConnectedIp}) in {Math.Max(1, (int)sw.ElapsedMilliseconds)} ms.";

                return new BackupMxSelfTestResult(
                    Ok: true,
                    TestedAtUtc: testedAt,
                    TargetHost: targetHost,
                    TargetPort: targetPort,
                    ResolvedIps: resolvedIps,
                    TlsProtocol: session.TlsProtocol,
                    CipherSuite: session.CipherSuite,
                    RemoteCertSubject: session.RemoteCertSubject,
                    RemoteCertIssuer: session.RemoteCertIssuer,
                    RemoteCertNotAfterUtc: session.RemoteCertNotAfterUtc,
                    SanVerified: session.SanVerified,
                    ClientCertPresented: session.ClientCertPresented,
                    ClientCertSubject: session.ClientCertSubject,
                    SmtpBanner: session.BannerText,
                    SmtpDeliveryCode: 250,
                    SmtpDeliveryResponse: "250 STARTTLS + EHLO handshake verified",
                    LatencyMs: Math.Max(1, (int)sw.ElapsedMilliseconds),
                    Summary: summary);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            sw.Stop();
            string diag = ClassifyExceptionDiagnostic(ex);

            return new BackupMxSelfTestResult(
                Ok: false,
                TestedAtUtc: testedAt,
                TargetHost: targetHost,
                TargetPort: targetPort,
                ResolvedIps: resolvedIps,
                TlsProtocol: null,
                CipherSuite: null,
                RemoteCertSubject: null,
                RemoteCertIssuer: null,
                RemoteCertNotAfterUtc: null,
                SanVerified: false,
                ClientCertPresented: false,
                ClientCertSubject: null,
                SmtpBanner: null,
                SmtpDeliveryCode: ex is BackupMxSmtpHandshakeException bse ? bse.SmtpCode : null,
                SmtpDeliveryResponse: diag,
                LatencyMs: Math.Max(1, (int)sw.ElapsedMilliseconds),
                Summary: $"FAIL: {diag}");
        }
    }

    /// <summary>
    /// Normalizes any CR, LF or CRLF line ending to CRLF, doubles a leading '.' on each line, then
    /// appends the ".\r\n" terminator, so the body can follow a DATA command as is. Example:
    /// "a\n.b" goes out as "a\r\n..b\r\n.\r\n". An empty source yields only ".\r\n".
    /// </summary>
    public static async Task WriteDotStuffedStreamAsync(Stream source, Stream networkOut, CancellationToken ct = default)
    {
        byte[] inBuf = ArrayPool<byte>.Shared.Rent(ChunkSize);
        // The out buffer has 1024 spare bytes beyond ChunkSize. It is flushed once outPos reaches
        // ChunkSize, and a single input byte adds at most two bytes, so the spare room always
        // holds one step plus the five closing bytes.
        byte[] outBuf = ArrayPool<byte>.Shared.Rent(ChunkSize + 1024);
        int outPos = 0;
        bool atLineStart = true;
        bool prevCr = false;

        try
        {
            while (true)
            {
                int n = await source.ReadAsync(inBuf.AsMemory(0, ChunkSize), ct).ConfigureAwait(false);
                if (n <= 0)
                {
                    break;
                }

                int idx = 0;
                while (idx < n)
                {
                    // A CR was already written as a full CRLF. If the next byte, possibly in the
                    // next chunk, is the LF of that pair, it is dropped so "\r\n" is not doubled.
                    if (prevCr)
                    {
                        prevCr = false;
                        if (inBuf[idx] == (byte)'\n')
                        {
                            idx++;
                            continue;
                        }
                    }

                    // Mid-line, the plain bytes up to the next CR or LF need no stuffing and are
                    // bulk-copied. Only line breaks and the first byte of a line go through the
                    // byte-by-byte path below.
                    if (!atLineStart)
                    {
                        var span = inBuf.AsSpan(idx, n - idx);
                        int firstSpecialIdx = span.IndexOfAny((byte)'\r', (byte)'\n');
                        int plainLen = firstSpecialIdx < 0 ? span.Length : firstSpecialIdx;

                        while (plainLen > 0)
                        {
                            if (outPos >= ChunkSize)
                            {
                                await networkOut.WriteAsync(outBuf.AsMemory(0, outPos), ct).ConfigureAwait(false);
                                outPos = 0;
                            }

                            // Copying is capped at ChunkSize - outPos, so a long run of plain
                            // bytes is split across flushes instead of overflowing outBuf.
                            int toCopy = Math.Min(plainLen, ChunkSize - outPos);
                            inBuf.AsSpan(idx, toCopy).CopyTo(outBuf.AsSpan(outPos));
                            idx += toCopy;
                            outPos += toCopy;
                            plainLen -= toCopy;
                        }

                        // The whole rest of the chunk was plain text. Reading continues with
                        // atLineStart still false, so a '.' at the start of the next chunk is not
                        // stuffed.
                        if (idx >= n)
                        {
                            break;
                        }
                    }

                    if (outPos >= ChunkSize)
                    {
                        await networkOut.WriteAsync(outBuf.AsMemory(0, outPos), ct).ConfigureAwait(false);
                        outPos = 0;
                    }

                    byte c = inBuf[idx++];
                    if (c == (byte)'\r')
                    {
                        outBuf[outPos++] = (byte)'\r';
                        outBuf[outPos++] = (byte)'\n';
                        atLineStart = true;
                        prevCr = true;
                    }
                    else if (c == (byte)'\n')
                    {
                        outBuf[outPos++] = (byte)'\r';
                        outBuf[outPos++] = (byte)'\n';
                        atLineStart = true;
                    }
                    else
                    {
                        // A '.' at the start of a line is doubled; the receiver strips one. An
                        // unstuffed lone "." line would end DATA early.
                        if (atLineStart && c == (byte)'.')
                        {
                            outBuf[outPos++] = (byte)'.';
                        }
                        outBuf[outPos++] = c;
                        atLineStart = false;
                    }
                }
            }

            // A body that lacks a final line break gets CRLF, so the terminating dot always sits
            // on its own line.
            if (!atLineStart)
            {
                outBuf[outPos++] = (byte)'\r';
                outBuf[outPos++] = (byte)'\n';
            }

            outBuf[outPos++] = (byte)'.';
            outBuf[outPos++] = (byte)'\r';
            outBuf[outPos++] = (byte)'\n';
            await networkOut.WriteAsync(outBuf.AsMemory(0, outPos), ct).ConfigureAwait(false);
            await networkOut.FlushAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            // Both rented buffers held message content and are cleared before going back to the
            // shared pool.
            ArrayPool<byte>.Shared.Return(inBuf, clearArray: true);
            ArrayPool<byte>.Shared.Return(outBuf, clearArray: true);
        }
    }

    /// <summary>
    /// Security-policy blocks count as TLS failures here. ClassifyExceptionDiagnostic tests for
    /// them first, so they get their own label.
    /// </summary>
    public static bool IsTlsException(Exception ex)
    {
        return ex is AuthenticationException || 
               ex is BackupMxTargetSecurityException || 
               ex.InnerException is AuthenticationException;
    }

    /// <summary>
    /// Check order matters. SMTP handshake errors report the server text, and security blocks are
    /// tested before the general TLS check that would also match them.
    /// </summary>
    public static string ClassifyExceptionDiagnostic(Exception ex)
    {
        if (ex is BackupMxSmtpHandshakeException bse)
        {
            return bse.ResponseText;
        }
        if (ex is BackupMxTargetSecurityException sec)
        {
            return "Security/SSRF block: " + sec.Message;
        }
        if (IsTlsException(ex))
        {
            return "TLS/Certificate failure: " + ex.Message;
        }
        if (ex is TimeoutException tex)
        {
            return "Connection timeout: " + tex.Message;
        }
        return ex.GetType().Name + ": " + ex.Message;
    }

    /// <summary>
    /// Prefers the SAN DNS name, then the subject simple name. Returns null if both are empty or
    /// reading them throws.
    /// </summary>
    private static string? TryExtractPrimaryDnsName(X509Certificate2 cert)
    {
        try
        {
            var san = cert.GetNameInfo(X509NameType.DnsFromAlternativeName, forIssuer: false);
            if (!string.IsNullOrWhiteSpace(san))
            {
                return san.Trim();
            }

            var subject = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
            return string.IsNullOrWhiteSpace(subject) ? null : subject.Trim();
        }
        catch
        {
            return null;
        }
    }

    internal static async Task WriteCommandLineAsync(StreamWriter writer, string command, string host, string sessionId, CancellationToken ct)
    {
        await writer.WriteLineAsync(command.AsMemory(), ct).ConfigureAwait(false);
        await writer.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads one possibly multiline SMTP reply, one line per read, each bounded by
    /// MaxResponseLineChars. A single command timeout covers the whole reply, not each line.
    /// </summary>
    internal async Task<(int Code, string Text, List<string> Lines)> ReadCommandResponseAsync(PooledSmtpLineReader reader, string host, string sessionId, CancellationToken ct)
    {
        using var cmdCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cmdCts.CancelAfter(_opts.CommandTimeout > TimeSpan.Zero ? _opts.CommandTimeout : TimeSpan.FromSeconds(30));

        var lines = new List<string>(4);
        // 500 stays the code only if no line starts with three digits. With a multiline reply, the
        // code of the last parseable line wins.
        int code = 500;
        string? line;

        do
        {
            line = await reader.ReadBoundedLineAsync(MaxResponseLineChars, cmdCts.Token).ConfigureAwait(false);
            if (line is null)
            {
                throw new IOException($"Remote EOP host {host} closed SMTP connection unexpectedly.");
            }

            _eventBus.Publish(new LiveProtocolTraceEvent(
                Protocol: "BACKUP-MX-OUT",
                RemoteIp: host,
                SessionId: sessionId,
                Direction: "S:",
                Line: line));

            if (line.Length >= 3 && int.TryParse(line.AsSpan(0, 3), out int parsedCode))
            {
                code = parsedCode;
            }

            // Drops the "250-" or "250 " prefix from each line. Lines of four characters or fewer
            // are kept whole, so "250" is stored as "250".
            string body = line.Length > 4 ? line.Substring(4) : line;
            lines.Add(body);

            // Caps a multiline reply at 128 lines, so a peer that keeps sending "250-" lines
            // cannot grow the list without bound.
            if (lines.Count > 128)
            {
                throw new InvalidDataException("Remote SMTP server returned excessive multiline response (> 128 lines).");
            }
        }
        while (line.Length >= 4 && line[3] == '-');

        // Text has the form "<code> <line> | <line>". Example: "250 mx.example | STARTTLS".
        return (code, $"{code} {string.Join(" | ", lines)}", lines);
    }
}

public sealed class BackupMxSmtpHandshakeException : IOException
{
    public BackupMxSmtpHandshakeException(int smtpCode, string responseText, bool isTlsFailure) : base(responseText)
    {
        SmtpCode = smtpCode;
        ResponseText = responseText;
        IsTlsFailure = isTlsFailure;
    }

    public int SmtpCode { get; }
    public string ResponseText { get; }
    public bool IsTlsFailure { get; }
}
