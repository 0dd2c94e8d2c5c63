using System.Collections.Frozen;
using System.Net;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Options;

namespace Evribex.Server.Services.BackupMx;

/// <summary>
/// Validates outbound delivery targets for Backup MX. Prevents SSRF and mail loops:
/// <list type="bullet">
///   <item><description>Default-Host &amp; alle A/AAAA-Auflösungen werden auf nicht erlaubte RFC-Adressen geprüft
///   (RFC1918, CGNat 100.64.0.0/10, Loopback, Link-local + Link-Local-Metadata, Multicast/Reserved, ULA, IPv6-Teredo/6to4, ::/96 …).</description></item>
///   <item><description>Loop-Guard: Ziel duerfen keine lokalen Server- oder NIC-Adressen von evribex sein.</description></item>
/// </list>
/// Use <see cref="ResolveSafeTargetIpsAsync"/> vor jedem SMTP-Connect; Connect dürfen nur an diese validierten IPs gehen.
/// </summary>
public sealed class BackupMxTargetValidator
{
    /// <summary>Zulässige EOP-Endungen (lowercase), Default-Zielhost-Wert.</summary>
    public static readonly IReadOnlyList<string> AllowedEopSuffixes =
    [
        ".mail.protection.outlook.com",
        ".mail.protection.outlook.de",
        ".mail.protection.office365.us",
        ".mail.protection.partner.outlook.cn",
    ];

    private readonly BackupMxOptions _options;
    /// <summary>
    /// The cache is replaced as one whole record, so a reader never sees addresses from one scan
    /// paired with the expiry of another. Volatile makes a swap from one thread visible to the
    /// others.
    /// </summary>
    private volatile LocalNicCache _localNicCache = new(FrozenSet<IPAddress>.Empty, 0);

    // Instance-level DNS resolver; takes precedence over the resolver from the options.
    public Func<string, CancellationToken, Task<IPAddress[]>>? DnsResolver { get; set; }

    // Instance-bound, test-injectable local-NIC probe. When non-null, the validator ignores the
    // host's NICs and uses THIS list instead.
    //
    // The NIC cache is an instance concern: a fresh instance never inherits a previous snapshot.
    public IReadOnlyCollection<IPAddress>? LocalNicIpsOverride { get; set; }

    /// <summary>
    /// Creates the validator from the Backup MX options and an optional DNS resolver.
    /// </summary>
    public BackupMxTargetValidator(IOptions<BackupMxOptions> options,
        Func<string, CancellationToken, Task<IPAddress[]>>? dnsResolver = null)
    {
        _options = options.Value;
        DnsResolver = dnsResolver;
    }

    /// <summary>True iff <paramref name="targetHost"/> is a valid DNS name ending on an official EOP hostname.</summary>
    public static bool IsOfficialEopHost(string? targetHost)
    {
        var cleanHost = NormalizeHost(targetHost);
        if (!IsValidDnsHostname(cleanHost)) return false;
        foreach (var suffix in AllowedEopSuffixes)
        {
            // Requiring the host to be longer than the suffix guarantees a non-empty tenant part.
            // None of the suffixes ends with another one, so the first match is the only match.
            if (cleanHost.Length > suffix.Length && cleanHost.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                // For contoso-com.mail.protection.outlook.com the prefix is contoso-com.
                var prefix = cleanHost[..^suffix.Length];
                return prefix.Length > 0 && !prefix.StartsWith('.') && !prefix.EndsWith('.');
            }
        }
        return false;
    }

    /// <summary>
    /// Validates the configured target host. Returns (true,null) when valid or (false,reason) when rejected.
    /// Rejection means “no SMTP go” — the UI must send the operator back to Settings; we NEVER fail open.
    /// </summary>
    public static (bool ok, string? reason) ValidateTargetHost(string? targetHost, bool allowCustomTargetHost)
    {
        var clean = NormalizeHost(targetHost);
        if (string.IsNullOrEmpty(clean))
            return (false, "TargetHost darf nicht leer sein.");
        if (allowCustomTargetHost)
        {
            // Custom mode also accepts IP literals. These are still checked address by address in
            // ResolveSafeTargetIpsAsync.
            if (IPAddress.TryParse(clean, out _) || IsValidDnsHostname(clean)) return (true, null);
            return (false, "Ungültiger Ziel-Hostname.");
        }
        if (!IsOfficialEopHost(clean))
            return (false, "Ziel-Hostname muss auf eine offizielle Exchange-Online-Protection-Domain enden "
                         + "(*.mail.protection.outlook.com, *.mail.protection.outlook.de, "
                         + "*.mail.protection.office365.us oder *.mail.protection.partner.outlook.cn). "
                         + "Freie Ziel-Hosts sind ausschließlich Server-Administratoren vorbehalten.");
        return (true, null);
    }

    /// <summary>
    /// Suggests the tenant-specific EOP Target Host from a customer domain (<c>contoso.com</c>) and a cloud:
    /// <c>contoso-com.mail.protection.&lt;cloud&gt;</c> (dots → dashes).
    /// </summary>
    public static string SuggestEopTargetHost(string? domainName, string? m365Cloud = "global")
    {
        var domain = NormalizeHost(domainName);
        // An empty domain falls back to "tenant", so some host is always suggested.
        if (string.IsNullOrEmpty(domain)) domain = "tenant";
        // contoso.com with the global cloud becomes contoso-com.mail.protection.outlook.com.
        var stem = domain.Replace('.', '-');
        // An unknown or null cloud name maps to the global suffix. Comparison is done on the
        // trimmed, lowercased value.
        var suffix = (m365Cloud ?? "global").Trim().ToLowerInvariant() switch
        {
            "gcc_high" or "usgovdod" or "usgov" or "dod" => ".mail.protection.office365.us",
            "china" => ".mail.protection.partner.outlook.cn",
            "germany" or "de" => ".mail.protection.outlook.de",
            _ => ".mail.protection.outlook.com",
        };
        return stem + suffix;
    }

    /// <summary>
    /// Infers the Microsoft cloud for a sovereign EOP Target Host.
    /// Hosts outside the US-government and China suffixes count as global.
    /// </summary>
    public static string DetectCloudFromEopHost(string? targetHost)
    {
        // A trailing dot and letter case are removed first, so "X.MAIL.PROTECTION.OFFICE365.US."
        // is detected as gcc_high.
        var host = NormalizeHost(targetHost);
        if (host.EndsWith(".mail.protection.office365.us", StringComparison.OrdinalIgnoreCase)) return "gcc_high";
        if (host.EndsWith(".mail.protection.partner.outlook.cn", StringComparison.OrdinalIgnoreCase)) return "china";
        return "global";
    }

    /// <summary>
    /// DNS-resolve the target host (or, for IP-literal targets, just that IP) and check every IP with
    /// <see cref="IsSafeTargetIp"/> (RFC1918 / Loopback-Link-Local-Metadata / ULA /
    /// multicast / reserved / teredo / 6to4 / IPv6-to-IPv4-compatible / own NIC IPs). A target host
    /// resolving to (a mix of) safe and forbidden addresses is rejected ENTIRELY — so that SMTP can
    /// either go through all IPs or is blocked completely.
    /// <para>
    /// Only the IPs returned here may be used for SMTP-connect sockets. This is the second
    /// SSRF layer over the EOP constraints: even a valid EOP *.mail.protection.* hostname
    /// could theoretically resolve to an anomalous internal range in manipulated DNS — then
    /// we refuse at resolution time and no SMTP runs.
    /// </para>
    /// </summary>
    public async Task<IPAddress[]> ResolveSafeTargetIpsAsync(string? targetHost, CancellationToken ct = default)
    {
        var host = NormalizeHost(targetHost);
        if (string.IsNullOrEmpty(host))
            throw new BackupMxTargetSecurityException("Target host is empty.");

        IPAddress[] resolved;
        // An IP literal skips DNS but still goes through every address check below.
        if (IPAddress.TryParse(host, out var literalIp))
        {
            resolved = [literalIp];
        }
        else
        {
            if (!IsValidDnsHostname(host))
                throw new BackupMxTargetSecurityException("Target host '" + host + "' is not a valid DNS hostname.");
            // The instance resolver comes first, then the one from the options, then system DNS.
            var resolver = DnsResolver ?? _options.DnsResolver ?? DefaultDnsResolveAsync;
            resolved = await resolver(host, ct).ConfigureAwait(false);
        }
        // A resolver result that is null or empty fails closed and is never treated as "no
        // restriction".
        if (resolved is null || resolved.Length == 0)
            throw new BackupMxTargetSecurityException("DNS resolution for '" + host + "' returned no IP addresses.");

        var localNicIps = GetLocalNetworkIps();
        var safe = new List<IPAddress>(resolved.Length);
        var safeDedup = new HashSet<IPAddress>();
        foreach (var raw in resolved)
        {
            // Null entries are skipped. If every entry is null, the empty result is rejected
            // below.
            if (raw is null) continue;
            var ip = NormalizeIp(raw);
            // A single unsafe address throws for the whole host. A mix like one public and one
            // 10.x address must not fall through to the public one.
            if (!IsSafeTargetIp(ip, _options.AllowLoopbackTargetsForTesting, localNicIps, out var blockReason))
                throw new BackupMxTargetSecurityException($"Blocked unsafe target IP {ip} for host '{host}': {blockReason}");
            // Duplicates are dropped, for example an address that appears both as IPv4 and as
            // IPv4-mapped IPv6, while the resolver's order is kept.
            if (safeDedup.Add(ip)) safe.Add(ip);
        }
        if (safe.Count == 0)
            throw new BackupMxTargetSecurityException("No usable target IP addresses resolved for '" + host + "'.");
        return [.. safe];
    }

    /// <summary>
    /// Validates the alert-webhook target and ensures its resolved addresses are safe and do not belong to
    /// our own NICs (loop prevention). A forbidden target IP is a hard error — we do NOT fail open.
    /// </summary>
    public async Task ValidateWebhookUriAsync(Uri webhookUri, CancellationToken ct = default)
    {
        var scheme = webhookUri.Scheme;
        var isForgivingHttpForTest =
            _options.AllowLoopbackTargetsForTesting && string.Equals(scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase);
        // Plain HTTP is accepted only together with the testing flag. Every other scheme is
        // rejected.
        if (!string.Equals(scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) && !isForgivingHttpForTest)
            throw new BackupMxTargetSecurityException("Alert webhook URL must use HTTPS.");

        // DnsSafeHost drops the brackets around an IPv6 literal. An unsafe address throws from
        // here and stops the webhook.
        var ips = await ResolveSafeTargetIpsAsync(webhookUri.DnsSafeHost, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns true iff <paramref name="rawIp"/> is a regular, public (or explicitly allowed loopback) internet address
    /// whose address family is fully known. Rejects RFC1918 (10/8, 172.16/12, 192.168/16), CGNat 100.64.0.0/10,
    /// Loopback, link-local and the link-local cloud-MD range 169.254/16, multicast (224/4) and other reserved
    /// ranges, IPv6 ULA fc00::/7, IPv6 link-local fe80::/10, Teredo 2001::/32, 6to4 2002::/16, IPv6-to-IPv4-compatible
    /// ::/96, NAT64 64:ff9b::/96 + 64:ff9b:1::/48, unknown address family, and IPs that belong to our own NICs.
    /// </summary>
    public static bool IsSafeTargetIp(IPAddress rawIp, bool allowLoopbackForTesting,
        IReadOnlySet<IPAddress> localNicIps, out string? blockReason)
    {
        var ip = NormalizeIp(rawIp);

        // Loopback first (so ::1 maps to loopback, not some other bucket).
        if (IPAddress.IsLoopback(ip))
        {
            // An allowed loopback address returns here, before the local-NIC check at the end.
            if (allowLoopbackForTesting) { blockReason = null; return true; }
            blockReason = "Loopback address is forbidden";
            return false;
        }

        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            if (b[0] == 0) { blockReason = "Unspecified 0.0.0.0/8 network is forbidden"; return false; }
            if (b[0] == 10) { blockReason = "Private RFC1918 10.0.0.0/8 network is forbidden"; return false; }
            // /10 means the second byte is 64–127, so that byte masked with 0xC0 equals 0x40. For
            // example 100.100.x.x is blocked and 100.128.x.x passes.
            if (b[0] == 100 && (b[1] & 0xC0) == 0x40) { blockReason = "Carrier-Grade NAT 100.64.0.0/10 network is forbidden"; return false; }
            if (b[0] == 127) { blockReason = "Loopback 127.0.0.0/8 network is forbidden"; return false; }
            if (b[0] == 169 && b[1] == 254) { blockReason = "Link-Local / Cloud Metadata 169.254.0.0/16 network is forbidden"; return false; }
            // The top four bits of the second byte equal 0x10 for 172.16 through 172.31.
            if (b[0] == 172 && (b[1] & 0xF0) == 0x10) { blockReason = "Private RFC1918 172.16.0.0/12 network is forbidden"; return false; }
            if (b[0] == 192 && b[1] == 0 && b[2] == 0) { blockReason = "IETF special-purpose 192.0.0.0/24 network is forbidden"; return false; }
            if (b[0] == 192 && b[1] == 168) { blockReason = "Private RFC1918 192.168.0.0/16 network is forbidden"; return false; }
            // Masking the low bit covers both 198.18 and 198.19.
            if (b[0] == 198 && (b[1] & 0xFE) == 18) { blockReason = "Benchmarking 198.18.0.0/15 network is forbidden"; return false; }
            // This one test covers the whole 224–255 first-byte range.
            if (b[0] >= 224) { blockReason = "Multicast or reserved 224.0.0.0/3 address is forbidden"; return false; }
        }
        else if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
        {
            if (ip.Equals(IPAddress.IPv6Any) || ip.Equals(IPAddress.IPv6None))
                { blockReason = "Unspecified IPv6 address is forbidden"; return false; }
            if (ip.IsIPv6LinkLocal) { blockReason = "IPv6 Link-Local fe80::/10 address is forbidden"; return false; }
            if (ip.IsIPv6SiteLocal) { blockReason = "IPv6 Site-Local fec0::/10 address is forbidden"; return false; }
            if (ip.IsIPv6Multicast) { blockReason = "IPv6 Multicast ff00::/8 address is forbidden"; return false; }
            var b = ip.GetAddressBytes();
            if ((b[0] & 0xFE) == 0xFC) { blockReason = "IPv6 Unique Local fc00::/7 address is forbidden"; return false; }
            if (b[0] == 0x00 && b[1] == 0x00 && b[2] == 0x00 && b[3] == 0x00
                && b[4] == 0x00 && b[5] == 0x00 && b[6] == 0x00 && b[7] == 0x00
                && b[8] == 0x00 && b[9] == 0x00 && b[10] == 0x00 && b[11] == 0x00)
                { blockReason = "IPv6 IPv4-compatible ::/96 address is forbidden"; return false; }
            if (b[0] == 0x00 && b[1] == 0x64 && b[2] == 0xFF && b[3] == 0x9B
                && b[4] == 0x00 && b[5] == 0x00 && b[6] == 0x00 && b[7] == 0x00
                && b[8] == 0x00 && b[9] == 0x00 && b[10] == 0x00 && b[11] == 0x00)
                { blockReason = "IPv6 NAT64 64:ff9b::/96 address is forbidden"; return false; }
            if (b[0] == 0x00 && b[1] == 0x64 && b[2] == 0xFF && b[3] == 0x9B
                && b[4] == 0x00 && b[5] == 0x01)
                { blockReason = "IPv6 NAT64 local-use 64:ff9b:1::/48 address is forbidden"; return false; }
            if (b[0] == 0x20 && b[1] == 0x02)
                { blockReason = "IPv6 6to4 2002::/16 tunneling address is forbidden"; return false; }
            if (b[0] == 0x20 && b[1] == 0x01 && b[2] == 0x00 && b[3] == 0x00)
                { blockReason = "IPv6 Teredo 2001::/32 tunneling address is forbidden"; return false; }
        }
        else
        {
            blockReason = $"Unsupported address family {ip.AddressFamily}";
            return false;
        }

        // This check runs only after the range checks pass, so it catches own public addresses
        // that no range rule covers.
        if (localNicIps.Contains(ip))
        {
            blockReason = "Address belongs to a local network interface of this evribex server (mail loop prevented)";
            return false;
        }

        blockReason = null;
        return true;
    }

    /// <summary>URL-authority host as written in configuration (no URI wrapper).</summary>
    public static string NormalizeHost(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        // A trailing root dot is removed, so "Example.COM." and "example.com" compare equal.
        var h = raw.Trim().TrimEnd('.');
        // bracketed IPv6
        if (h.StartsWith('[') && h.EndsWith(']') && h.Length > 2) h = h[1..^1];
        return h.ToLowerInvariant();
    }

    public static bool IsValidDnsHostname(string? host)
    {
        // 253 characters is the longest allowed DNS name.
        if (string.IsNullOrWhiteSpace(host) || host.Length > 253) return false;
        // pure IP literal
        if (IPAddress.TryParse(host, out _)) return false;
        // dotted label check
        if (!host.Contains('.', StringComparison.Ordinal)) return false;
        var labels = host.Split('.');
        foreach (var label in labels)
        {
            // Split keeps empty labels, so "a..b" or a leading dot fails here.
            if (label.Length is 0 or > 63) return false;
            if (label[0] == '-' || label[^1] == '-') return false;
            foreach (var c in label)
            {
                // Only ASCII letters, digits and '-' pass. Underscores and non-ASCII
                // (un-punycoded) names are rejected.
                if (!(char.IsAsciiLetterOrDigit(c) || c is '-')) return false;
            }
        }
        return true;
    }

    private IReadOnlySet<IPAddress> GetLocalNetworkIps()
    {
        var forcedOverride = LocalNicIpsOverride;
        if (forcedOverride is not null)
            return forcedOverride.Select(NormalizeIp).ToFrozenSet();

        var now = Environment.TickCount64;
        var cache = _localNicCache;
        // Environment.TickCount64 is monotonic milliseconds, so a wall-clock change cannot stretch
        // or shorten the cache lifetime.
        if (cache.ExpiresTickCount > now) return cache.Ips;

        var acc = new HashSet<IPAddress>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                var props = nic.GetIPProperties();
                foreach (var ua in props.UnicastAddresses)
                {
                    var af = ua.Address.AddressFamily;
                    if (af == System.Net.Sockets.AddressFamily.InterNetwork
                        || af == System.Net.Sockets.AddressFamily.InterNetworkV6)
                    {
                        // IPv6 addresses are stored without ScopeId so that they compare equal to target IPs.
                        var v = NormalizeIp(ua.Address);
                        // NormalizeIp already removes a non-zero ScopeId, so this is a second
                        // guard. Without it, fe80::1%3 would never equal a target fe80::1.
                        if (v.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && v.ScopeId != 0)
                            v = new IPAddress(v.GetAddressBytes());
                        acc.Add(v);
                    }
                }
            }
        }
        catch
        {
            // Under containers / restricted sandboxes, NetworkInterface.GetAllNetworkInterfaces may fail.
            // The addresses collected so far are used; the other checks (RFC1918/loopback/etc.) still apply.
        }

        var fresh = acc.ToFrozenSet();
        // Each snapshot lives 60 seconds (60_000 ms). A NIC address added in that window is only
        // blocked by the loop check after the next rescan.
        _localNicCache = new LocalNicCache(fresh, now + 60_000);
        return fresh;
    }

    /// <summary>
    /// Strips IPv6 scope-IDs and converts IPv4-mapped IPv6 to IPv4 so that local and
    /// target IPs are comparable (e.g. ::ffff:10.0.0.5 and 10.0.0.5 count as the same).
    /// </summary>
    private static IPAddress NormalizeIp(IPAddress ip)
    {
        // An IPv4-mapped address becomes plain IPv4 first, so it never reaches the IPv6 branch.
        if (ip.IsIPv4MappedToIPv6) return ip.MapToIPv4();
        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && ip.ScopeId != 0)
            return new IPAddress(ip.GetAddressBytes());
        return ip;
    }

    private static Task<IPAddress[]> DefaultDnsResolveAsync(string host, CancellationToken ct)
        => Dns.GetHostAddressesAsync(host, ct);

    private sealed record LocalNicCache(FrozenSet<IPAddress> Ips, long ExpiresTickCount);
}

/// <summary>A delivery or webhook target that the validator refuses (unsafe address, no usable DNS answer, no HTTPS).</summary>
public sealed class BackupMxTargetSecurityException(string message) : Exception(message);
