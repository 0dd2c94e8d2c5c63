/*
 * Builds the outbound delivery report in three stages. First DNS: MX with null-MX and implicit-MX
 * handling, A, AAAA and PTR for each MX host, MTA-STS TXT plus the HTTPS policy, TLS-RPT TXT, and
 * TLSA for the first hop. Then a raw SMTP conversation with at most two hosts, run through
 * ReadReplyAsync and CommandAsync, with the stream swapped for an SslStream after STARTTLS.
 * Finally Judge turns the collected facts into one ok, warning or error verdict. RunTestAsync
 * expects ValidateRequest to have passed. DNS and HTTP failures are only logged at debug level and
 * leave fields empty; just the caller's cancellation escapes.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using DnsClient;
using DnsClient.Protocol;
using Evribex.Security.EmailAuth;
using Evribex.Security.Transport;

namespace Evribex.Server.Services;

/// <summary>
/// The admin's outbound delivery test for a recipient or domain: MX (incl. null MX), the MX
/// hosts' addresses and PTR, MTA-STS (TXT and policy), TLS-RPT, DANE TLSA, then an SMTP probe of
/// the first MX hosts (banner, EHLO capabilities, STARTTLS and certificate, optional MAIL/RCPT).
/// </summary>
public sealed class OutboundDeliveryDiagnosticsService
{
    /// <summary>
    /// Only the two most preferred hosts get an SMTP probe, while address and PTR lookups cover up
    /// to ten MX hosts.
    /// </summary>
    private const int MaxProbedHops = 2;
    /// <summary>
    /// The MTA-STS fetch gets this 10 s budget, and a whole SMTP hop conversation gets three times
    /// as much, 30 s.
    /// </summary>
    private static readonly TimeSpan StepTimeout = TimeSpan.FromSeconds(10);

    private readonly ServerNetworkDiagnosticsService _network;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<OutboundDeliveryDiagnosticsService> _logger;

    public OutboundDeliveryDiagnosticsService(ServerNetworkDiagnosticsService network,
        IHttpClientFactory httpFactory, ILogger<OutboundDeliveryDiagnosticsService> logger)
    {
        _network = network;
        _httpFactory = httpFactory;
        _logger = logger;
    }

    /// <summary>
    /// Null when the request may run. An explicit host or port is a server-admin override;
    /// others get FORBIDDEN_OVERRIDE.
    /// </summary>
    public static (string Code, string Message)? ValidateRequest(OutboundDeliveryTestRequestDto req, bool isServerAdmin)
    {
        // A null target is treated as empty and yields MISSING_TARGET.
        var target = (req.RecipientOrDomain ?? string.Empty).Trim();
        if (target.Length == 0)
            return ("MISSING_TARGET", "Bitte eine Ziel-Domain oder Empfänger-E-Mail-Adresse eingeben.");
        if (target.Length > 320 || target.Any(char.IsWhiteSpace) || DomainOf(target) is not { } domain
            || !domain.Contains('.') || Uri.CheckHostName(domain) != UriHostNameType.Dns)
            return ("INVALID_TARGET", "Die Eingabe ist weder eine Domain noch eine E-Mail-Adresse.");
        // A port given without a host also counts as an override and is refused for non-admins.
        if ((!string.IsNullOrWhiteSpace(req.ExplicitHost) || req.ExplicitPort is not null) && !isServerAdmin)
            return ("FORBIDDEN_OVERRIDE", "Host und Port dürfen nur Server-Administratoren vorgeben.");
        // Any name CheckHostName recognises is accepted here, so IP literals are allowed as an
        // explicit host.
        if (!string.IsNullOrWhiteSpace(req.ExplicitHost) && Uri.CheckHostName(req.ExplicitHost.Trim()) == UriHostNameType.Unknown)
            return ("INVALID_HOST", "Der Host ist ungültig.");
        if (req.ExplicitPort is { } port && (port < 1 || port > 65535))
            return ("INVALID_PORT", "Der Port muss zwischen 1 und 65535 liegen.");
        // The sender is checked only for an '@' and the absence of whitespace.
        if (!string.IsNullOrWhiteSpace(req.SenderAddress)
            && (!req.SenderAddress.Contains('@') || req.SenderAddress.Any(char.IsWhiteSpace)))
            return ("INVALID_SENDER", "Die Absenderadresse ist ungültig.");
        return null;
    }

    public async Task<OutboundDeliveryTestResponseDto> RunTestAsync(OutboundDeliveryTestRequestDto req, CancellationToken ct,
        bool serverAdminOverride = false)
    {
        var started = Stopwatch.StartNew();
        // This relies on ValidateRequest: RecipientOrDomain is non-null and DomainOf yields a
        // domain, hence the '!'.
        var target = req.RecipientOrDomain.Trim().ToLowerInvariant();
        var domain = DomainOf(target)!;
        // When only a domain was given, the RCPT probe addresses postmaster at that domain.
        var recipient = target.Contains('@') ? target : "postmaster@" + domain;
        var ourHost = _network.CurrentServerHostName;
        var dns = SharedDnsLookup.Default;

        // MX, null MX (RFC 7505), implicit MX (RFC 5321 §5.1).
        var mxRecords = new List<OutboundMxRecordDiagnosticDto>();
        var isNullMx = false;
        var mxHosts = new List<(int Preference, string Host)>();
        try
        {
            var mx = await dns.QueryAsync(domain, QueryType.MX, cancellationToken: ct).ConfigureAwait(false);
            var answers = mx.Answers.MxRecords().ToList();
            // A null MX is exactly one record whose exchange is "."; trimming the dot leaves an
            // empty name.
            isNullMx = answers.Count == 1 && answers[0].Exchange.Value.TrimEnd('.').Length == 0;
            // Hosts are sorted by ascending preference, so MX 20 and MX 10 become 10 then 20; this
            // order decides which hosts are probed.
            if (!isNullMx)
                mxHosts.AddRange(answers.OrderBy(a => a.Preference).Select(a => ((int)a.Preference, a.Exchange.Value.TrimEnd('.'))));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "MX lookup for {Domain} failed.", domain);
        }
        // When no MX answer came back, or the lookup failed, the domain itself stands in as an
        // implicit MX with preference 0. A null MX skips this, so the MX list stays empty.
        if (!isNullMx && mxHosts.Count == 0) mxHosts.Add((0, domain));
        foreach (var (pref, host) in mxHosts.Take(10))
        {
            var v4 = await AddressesAsync(dns, host, QueryType.A, ct).ConfigureAwait(false);
            var v6 = await AddressesAsync(dns, host, QueryType.AAAA, ct).ConfigureAwait(false);
            var ptr = string.Empty;
            // PTR is looked up only for the first address, and IPv4 addresses come first in that
            // list.
            if (v4.Concat(v6).FirstOrDefault() is { } first && IPAddress.TryParse(first, out var ip))
            {
                try
                {
                    var rev = await dns.QueryReverseAsync(ip, ct).ConfigureAwait(false);
                    ptr = rev.Answers.PtrRecords().FirstOrDefault()?.PtrDomainName.Value.TrimEnd('.') ?? string.Empty;
                }
                catch (Exception ex) when (ex is not OperationCanceledException) { _logger.LogDebug(ex, "PTR lookup failed."); }
            }
            mxRecords.Add(new OutboundMxRecordDiagnosticDto(pref, host, v4, v6, ptr));
        }

        // MTA-STS and TLS-RPT.
        var mtaStsTxt = await TxtAsync(dns, "_mta-sts." + domain, "v=STSv1", ct).ConfigureAwait(false);
        string? mtaStsMode = null;
        bool? mtaStsMatches = null;
        // The HTTPS policy is fetched only when a "v=STSv1" TXT record exists, so a missing TXT
        // leaves both mode and match null.
        if (mtaStsTxt is not null)
        {
            var policy = await FetchMtaStsPolicyAsync(domain, ct).ConfigureAwait(false);
            if (policy is not null)
            {
                mtaStsMode = policy.Mode;
                // With no MX records the match is false; otherwise every MX host must be covered
                // by the policy.
                mtaStsMatches = mxRecords.Count > 0 && mxRecords.All(m => policy.MatchesMxHost(m.Exchange));
            }
        }
        var tlsRptTxt = await TxtAsync(dns, "_smtp._tls." + domain, "v=TLSRPTv1", ct).ConfigureAwait(false);

        // Hops: the explicit host, or the first MX hosts.
        var explicitHost = serverAdminOverride && !string.IsNullOrWhiteSpace(req.ExplicitHost) ? req.ExplicitHost.Trim() : null;
        var port = serverAdminOverride && req.ExplicitPort is { } p ? p : 25;
        var routingMode = explicitHost is not null ? "explicit-host" : isNullMx ? "null-mx" : "mx";
        // Under a null MX the MX list is empty, so no hop is probed.
        var hopHosts = explicitHost is not null
            ? new List<string> { explicitHost }
            : mxRecords.Take(MaxProbedHops).Select(m => m.Exchange).ToList();

        var daneAuthenticated = false;
        IReadOnlyList<DaneTlsaRecord> tlsa = [];
        // TLSA is queried only for the first hop host, on the probe port.
        if (hopHosts.FirstOrDefault() is { } daneHost)
        {
            try
            {
                (daneAuthenticated, tlsa) = await MtaStsAndDaneValidator.QueryAuthenticatedDaneTlsaAsync(daneHost, port, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { _logger.LogDebug(ex, "TLSA lookup failed."); }
        }
        var daneSummary = tlsa.Count == 0 ? "no TLSA records"
            : daneAuthenticated ? $"{tlsa.Count} DNSSEC-authenticated TLSA record(s)" : $"{tlsa.Count} TLSA record(s), zone not DNSSEC-authenticated";

        // Without a given sender, MAIL FROM uses postmaster at this server's own host name.
        var sender = string.IsNullOrWhiteSpace(req.SenderAddress) ? "postmaster@" + ourHost : req.SenderAddress.Trim();
        var hops = new List<OutboundHopProbeDto>();
        // Hops are probed one after another. TLSA records are passed only when the zone was
        // DNSSEC-authenticated, so DaneVerified stays null otherwise, and the first hop's records
        // are used for every hop.
        foreach (var host in hopHosts)
            hops.Add(await ProbeHopAsync(host, port, ourHost, req.TestRcptTo ? (sender, recipient) : null,
                daneAuthenticated ? tlsa : [], ct).ConfigureAwait(false));

        var (overall, summary) = Judge(isNullMx, mxRecords, hops, mtaStsMode, mtaStsMatches, req.TestRcptTo);
        return new OutboundDeliveryTestResponseDto(DateTimeOffset.UtcNow, (int)started.ElapsedMilliseconds, domain, recipient,
            ourHost, routingMode, isNullMx, mxRecords, mtaStsTxt, mtaStsMode, mtaStsMatches, tlsRptTxt,
            daneAuthenticated, tlsa.Count, daneSummary, hops, overall, summary);
    }

    /// <summary>
    /// The first matching rule decides, with errors checked before warnings, so a domain with a
    /// null MX and failing TLS reports only the null MX.
    /// </summary>
    private static (string Overall, string Summary) Judge(bool isNullMx, IReadOnlyList<OutboundMxRecordDiagnosticDto> mx,
        IReadOnlyList<OutboundHopProbeDto> hops, string? mtaStsMode, bool? mtaStsMatches, bool rcpt)
    {
        if (isNullMx) return ("error", "The domain publishes a null MX: it accepts no mail.");
        // Both conditions must hold, because with an explicit host the MX records can lack
        // addresses while the probed host still connects.
        if (mx.All(m => m.Ipv4.Count == 0 && m.Ipv6.Count == 0) && hops.All(h => !h.TcpConnected))
            return ("error", "No MX host resolves to an address.");
        // The count check keeps an empty hop list from matching, since All over no items is true.
        if (hops.Count > 0 && hops.All(h => !h.TcpConnected))
            return ("error", "No MX host accepted a TCP connection.");
        // Only hops that attempted the probe are judged; a null RcptToAccepted, as when MAIL FROM
        // was refused, counts as not accepted.
        if (rcpt && hops.Any(h => h.RcptProbeAttempted) && hops.Where(h => h.RcptProbeAttempted).All(h => h.RcptToAccepted != true))
            return ("error", "The recipient was not accepted.");
        // A null match means no policy was fetched; only an enforce policy with a confirmed
        // mismatch is an error.
        if (mtaStsMode == "enforce" && mtaStsMatches == false)
            return ("error", "MTA-STS enforce policy does not cover every MX host.");
        if (hops.Any(h => h.TcpConnected && !h.SupportsStartTls))
            return ("warning", "An MX host does not offer STARTTLS.");
        if (hops.Any(h => h.TlsAttempted && !h.TlsSucceeded))
            return ("warning", "TLS with an MX host failed.");
        // A null DaneVerified, meaning nothing was checked, raises no warning.
        if (hops.Any(h => h.DaneVerified == false))
            return ("warning", "The MX certificate does not match the DANE TLSA records.");
        return ("ok", "Delivery to this domain looks possible.");
    }

    /// <summary>
    /// Every result is kept in a local, so whatever was learned before an exception is still
    /// returned, together with the error text.
    /// </summary>
    private async Task<OutboundHopProbeDto> ProbeHopAsync(string host, int port, string ourHost,
        (string Sender, string Recipient)? rcpt, IReadOnlyList<DaneTlsaRecord> tlsa, CancellationToken ct)
    {
        string? connectedIp = null, family = null, banner = null, tlsProtocol = null, cipher = null;
        string? certSubject = null, certIssuer = null, policyErrors = null, rcptResponse = null, error = null;
        int? latency = null, certDays = null, rcptCode = null;
        bool tcp = false, ehlo = false, tlsAttempted = false, tlsOk = false, rcptAttempted = false;
        bool? hostnameMatches = null, daneVerified = null, mailFromOk = null, rcptOk = null;
        var caps = new List<string>();
        var sans = new List<string>();
        DateTimeOffset? notBefore = null, notAfter = null;
        long? maxSize = null;

        using var client = new TcpClient();
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One linked 30 s budget covers the whole conversation: connect, banner, EHLO, TLS and
            // the RCPT probe.
            cts.CancelAfter(StepTimeout * 3);
            var sw = Stopwatch.StartNew();
            await client.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
            // Latency covers the TCP connect only.
            latency = (int)sw.ElapsedMilliseconds;
            tcp = true;
            if (client.Client.RemoteEndPoint is IPEndPoint remote)
            {
                // A dual-mode socket can report an IPv4 peer as an IPv4-mapped IPv6 address;
                // mapping it back makes the family read IPv4.
                var addr = remote.Address.IsIPv4MappedToIPv6 ? remote.Address.MapToIPv4() : remote.Address;
                connectedIp = addr.ToString();
                family = addr.AddressFamily == AddressFamily.InterNetworkV6 ? "IPv6" : "IPv4";
            }
            Stream stream = client.GetStream();
            var (code, lines) = await ReadReplyAsync(stream, cts.Token).ConfigureAwait(false);
            banner = string.Join(" ", lines);
            // A non-220 banner throws into the catch below and becomes the hop's error; the banner
            // text is kept.
            if (code != 220) throw new IOException($"Banner {code}: {banner}");

            (code, lines) = await CommandAsync(stream, $"EHLO {ourHost}", cts.Token).ConfigureAwait(false);
            ehlo = code == 250;
            // The first EHLO line is the server's greeting, so only the following lines are
            // capabilities.
            caps.AddRange(lines.Skip(1));
            // STARTTLS is tried only after a 250 EHLO reply that advertises it.
            if (ehlo && caps.Any(c => c.Equals("STARTTLS", StringComparison.OrdinalIgnoreCase)))
            {
                tlsAttempted = true;
                (code, _) = await CommandAsync(stream, "STARTTLS", cts.Token).ConfigureAwait(false);
                if (code == 220)
                {
                    SslPolicyErrors errors = SslPolicyErrors.None;
                    // The callback records the policy errors and accepts the certificate, so the
                    // handshake completes and the errors are reported instead of aborting the
                    // probe.
                    var ssl = new SslStream(stream, false, (_, _, _, e) => { errors = e; return true; });
                    // The MX host name serves as SNI and as the name the certificate is checked
                    // against; only TLS 1.2 and 1.3 are offered.
                    await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                    {
                        TargetHost = host,
                        EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                    }, cts.Token).ConfigureAwait(false);
                    tlsOk = true;
                    tlsProtocol = ssl.SslProtocol.ToString();
                    cipher = ssl.NegotiatedCipherSuite.ToString();
                    policyErrors = errors == SslPolicyErrors.None ? null : errors.ToString();
                    hostnameMatches = (errors & SslPolicyErrors.RemoteCertificateNameMismatch) == 0;
                    if (ssl.RemoteCertificate is { } rc)
                    {
                        using var cert = new X509Certificate2(rc);
                        certSubject = cert.Subject;
                        certIssuer = cert.Issuer;
                        notBefore = cert.NotBefore.ToUniversalTime();
                        notAfter = cert.NotAfter.ToUniversalTime();
                        // Days are floored, so 29.6 days left gives 29, and an expired certificate
                        // gives a negative count, for example -0.5 gives -1.
                        certDays = (int)Math.Floor((notAfter.Value - DateTimeOffset.UtcNow).TotalDays);
                        foreach (var ext in cert.Extensions.OfType<X509SubjectAlternativeNameExtension>())
                            sans.AddRange(ext.EnumerateDnsNames());
                        if (tlsa.Count > 0) daneVerified = MtaStsAndDaneValidator.VerifyDaneTlsa(cert, tlsa);
                    }
                    // After TLS every further command goes through the SslStream, and EHLO is sent
                    // again because capabilities can differ once encrypted.
                    stream = ssl;
                    (code, lines) = await CommandAsync(stream, $"EHLO {ourHost}", cts.Token).ConfigureAwait(false);
                    // If the second EHLO fails, the pre-TLS capabilities remain.
                    if (code == 250) { caps.Clear(); caps.AddRange(lines.Skip(1)); }
                }
            }
            // For "SIZE 35882577", the text after the first four characters trims to 35882577; a
            // bare "SIZE" or a zero leaves the limit null.
            if (caps.FirstOrDefault(c => c.StartsWith("SIZE", StringComparison.OrdinalIgnoreCase)) is { } size
                && long.TryParse(size[4..].Trim(), out var max) && max > 0)
                maxSize = max;

            // The MAIL/RCPT probe needs an accepted EHLO, and RCPT is sent only after MAIL FROM
            // got 250.
            if (rcpt is { } r && ehlo)
            {
                rcptAttempted = true;
                (code, _) = await CommandAsync(stream, $"MAIL FROM:<{r.Sender}>", cts.Token).ConfigureAwait(false);
                mailFromOk = code == 250;
                if (mailFromOk == true)
                {
                    (code, lines) = await CommandAsync(stream, $"RCPT TO:<{r.Recipient}>", cts.Token).ConfigureAwait(false);
                    rcptCode = code;
                    rcptResponse = string.Join(" ", lines);
                    // 251 (user not local, will forward) also counts as accepted.
                    rcptOk = code is 250 or 251;
                }
                // RSET ends the transaction, so no message is ever sent.
                await CommandAsync(stream, "RSET", cts.Token).ConfigureAwait(false);
            }
            // QUIT is written without waiting for its reply.
            await WriteLineAsync(stream, "QUIT", cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // With ct itself not cancelled, an OperationCanceledException can only come from the
            // 30 s budget, so it is reported as a timeout.
            error = ex is OperationCanceledException ? "Timed out." : ex.Message;
        }

        // Has matches a bare keyword or a keyword followed by parameters, so "SIZE 1000" satisfies
        // Has("SIZE").
        bool Has(string cap) => caps.Any(c => c.Equals(cap, StringComparison.OrdinalIgnoreCase)
            || c.StartsWith(cap + " ", StringComparison.OrdinalIgnoreCase));
        // A successful TLS handshake also counts as STARTTLS support, because the capability list
        // from the post-TLS EHLO replaced the one that advertised it.
        return new OutboundHopProbeDto(host, port, connectedIp, family, tcp, latency, banner, ehlo, caps,
            tlsOk || Has("STARTTLS"), Has("8BITMIME"), Has("SMTPUTF8"), Has("PIPELINING"), Has("CHUNKING"), maxSize,
            tlsAttempted, tlsOk, tlsProtocol, cipher, certSubject, certIssuer, sans, notBefore, notAfter, certDays,
            policyErrors, hostnameMatches, daneVerified, rcptAttempted, mailFromOk, rcptOk, rcptCode, rcptResponse, error);
    }

    private static async Task<(int Code, List<string> Lines)> CommandAsync(Stream stream, string line, CancellationToken ct)
    {
        // The flush in WriteLineAsync makes sure the command has left before the reply is awaited.
        await WriteLineAsync(stream, line, ct).ConfigureAwait(false);
        return await ReadReplyAsync(stream, ct).ConfigureAwait(false);
    }

    private static async Task WriteLineAsync(Stream stream, string line, CancellationToken ct)
    {
        // Each command goes out as ASCII with the SMTP CRLF terminator.
        await stream.WriteAsync(Encoding.ASCII.GetBytes(line + "\r\n"), ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>One SMTP reply (multi-line "250-" continuation); the lines without their codes.</summary>
    private static async Task<(int Code, List<string> Lines)> ReadReplyAsync(Stream stream, CancellationToken ct)
    {
        // For "250-SIZE 100" followed by "250 SMTPUTF8", the code is 250 and the lines are "SIZE
        // 100" and "SMTPUTF8".
        var lines = new List<string>();
        var code = 0;
        while (true)
        {
            // End of stream in the middle of a reply is treated as the server closing the
            // connection.
            var line = await ReadLineAsync(stream, ct).ConfigureAwait(false)
                ?? throw new IOException("Connection closed by the server.");
            // A line whose first three characters are not digits aborts the probe as malformed.
            if (line.Length < 3 || !int.TryParse(line.AsSpan(0, 3), out code))
                throw new IOException($"Malformed SMTP reply: {line}");
            lines.Add(line.Length > 4 ? line[4..] : string.Empty);
            // A dash after the code means more lines follow; a bare "250" ends the reply, and more
            // than 100 lines end it early.
            if (line.Length < 4 || line[3] != '-' || lines.Count > 100) return (code, lines);
        }
    }

    /// <summary>
    /// Reading one byte at a time never consumes past the line end, which matters after the
    /// STARTTLS 220 reply: the next bytes belong to the TLS handshake that SslStream must read.
    /// </summary>
    private static async Task<string?> ReadLineAsync(Stream stream, CancellationToken ct)
    {
        var buffer = new List<byte>(128);
        var one = new byte[1];
        // A line is capped at 4096 bytes; the rest of a longer line is read as the next line.
        while (buffer.Count < 4096)
        {
            var read = await stream.ReadAsync(one, ct).ConfigureAwait(false);
            // Null is returned only when the stream ends with no bytes read; a partial last line
            // is returned as it is.
            if (read == 0) return buffer.Count == 0 ? null : Encoding.ASCII.GetString(buffer.ToArray());
            // Only LF ends a line, and a trailing CR is removed, so both CRLF and bare LF endings
            // work.
            if (one[0] == '\n') return Encoding.ASCII.GetString(buffer.ToArray()).TrimEnd('\r');
            buffer.Add(one[0]);
        }
        return Encoding.ASCII.GetString(buffer.ToArray());
    }

    private async Task<MtaStsPolicy?> FetchMtaStsPolicyAsync(string domain, CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(StepTimeout);
            var http = _httpFactory.CreateClient(nameof(OutboundDeliveryDiagnosticsService));
            var text = await http.GetStringAsync($"https://mta-sts.{domain}/.well-known/mta-sts.txt", cts.Token).ConfigureAwait(false);
            // The parser's result is returned as it is, so an unparsable policy also yields null.
            return MtaStsAndDaneValidator.TryParseMtaStsPolicy(text);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogDebug(ex, "MTA-STS policy of {Domain} not fetched.", domain);
            return null;
        }
    }

    private async Task<string?> TxtAsync(LookupClient dns, string name, string prefix, CancellationToken ct)
    {
        try
        {
            var r = await dns.QueryAsync(name, QueryType.TXT, cancellationToken: ct).ConfigureAwait(false);
            // A TXT record can be split into several strings; they are joined before the
            // case-insensitive prefix test, and the first match wins.
            return r.Answers.TxtRecords().Select(t => string.Concat(t.Text))
                .FirstOrDefault(t => t.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "TXT lookup {Name} failed.", name);
            return null;
        }
    }

    private async Task<IReadOnlyList<string>> AddressesAsync(LookupClient dns, string host, QueryType type, CancellationToken ct)
    {
        try
        {
            var r = await dns.QueryAsync(host, type, cancellationToken: ct).ConfigureAwait(false);
            return type == QueryType.A
                ? r.Answers.ARecords().Select(a => a.Address.ToString()).ToList()
                : r.Answers.AaaaRecords().Select(a => a.Address.ToString()).ToList();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "{Type} lookup of {Host} failed.", type, host);
            // A failed lookup counts as no addresses, so the MX record is still listed.
            return [];
        }
    }

    private static string? DomainOf(string target)
    {
        var at = target.LastIndexOf('@');
        var domain = (at >= 0 ? target[(at + 1)..] : target).Trim().TrimEnd('.').ToLowerInvariant();
        // An empty result, as with "user@", gives null, which ValidateRequest reports as an
        // invalid target.
        return domain.Length == 0 ? null : domain;
    }
}
