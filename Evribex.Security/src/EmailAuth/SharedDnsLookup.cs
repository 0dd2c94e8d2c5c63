using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DnsClient;

namespace Evribex.Security.EmailAuth;

/// <summary>
/// Globaler DNS-Resolver (DnsClient.NET) für SPF/DKIM/DMARC sowie alle Proof-Checks
/// (A/AAAA/MX/PTR/NOTIFY) und die Domain-Validierung. Zentral konfigurierbar im Frontend:
/// bis zu 6 eigene DNS-Server (IPv4/IPv6, optional Port) – z. B. Unbound/dnscrypt-proxy nach
/// DNSSEC-/DNSCrypt-Vorgaben. Bei Änderung der Konfiguration werden die gecachten
/// Resolver neu erzeugt; ohne eigene Server gelten diese technischen Fallbacks der
/// Reihe nach: Betriebssystem-Resolver → öffentliche DNS.
/// </summary>
public static class SharedDnsLookup
{
    /// <summary>Maximale Anzahl der im Frontend auswählbaren eigenen DNS-Server.</summary>
    public const int MaxCustomDnsServers = 6;

    /// <summary>
    /// Öffentliche DNS-Server als letzter Fallback. Greift nur, wenn weder eigene
    /// noch Betriebssystem-Resolver vorhanden sind.
    /// </summary>
    private static readonly IPEndPoint[] PublicFallbackResolvers =
    [
        new(IPAddress.Parse("1.1.1.1"), 53),
        new(IPAddress.Parse("8.8.8.8"), 53)
    ];

    /// <summary>
    /// volatile – die Resolver werden bei Konfigurationsänderung ohne Locks ausgetauscht.
    /// </summary>
    private static volatile IPEndPoint[] _configuredServers = [];
    /// <summary>
    /// Each client is built once at type initialisation with no custom servers, so until Configure
    /// runs they use the operating-system resolvers.
    /// </summary>
    private static volatile LookupClient _default = Create(TimeSpan.FromSeconds(4), retries: 2);
    private static volatile LookupClient _fast = Create(TimeSpan.FromSeconds(1.8), retries: 1);
    private static volatile LookupClient _outbound = Create(TimeSpan.FromSeconds(5), retries: 2);
    private static volatile LookupClient _noCache = Create(TimeSpan.FromSeconds(3.5), retries: 2, useCache: false);

    /// <summary>SPF/DMARC/DKIM</summary>
    public static LookupClient Default => _default;

    /// <summary>Kurze Checks, z. B. PTR (kurzer Timeout, ein Retry).</summary>
    public static LookupClient Fast => _fast;

    /// <summary>Bounce-/NOTIFY-Check nach Versand (längerer Timeout).</summary>
    public static LookupClient Outbound => _outbound;

    /// <summary>
    /// Cache-freie Instanz für die Domain-Validierung – beim Speichern muss verlässlich frisch
    /// gegen den Server geprüft werden (kein gecachtes NXDOMAIN / keine gecachten Einträge).
    /// </summary>
    public static LookupClient NoCache => _noCache;

    /// <summary>Aktuell konfigurierte eigene DNS-Server (leer ⇒ System/öffentliche).</summary>
    public static IReadOnlyList<IPEndPoint> ConfiguredServers => _configuredServers;

    /// <summary>Gibt an, ob eigene DNS-Server konfiguriert sind.</summary>
    public static bool IsCustomConfigured => _configuredServers.Length > 0;

    /// <summary>
    /// Revisionszähler für Diagnosezwecke; wird bei jeder Neukonfiguration der Resolver erhöht.
    /// </summary>
    private static long _revision;
    public static long Revision => Interlocked.Read(in _revision);

    /// <summary>Intern: übernimmt die im Frontend konfigurierten DNS-Server und baut die Resolver neu.</summary>
    public static void Configure(IReadOnlyList<IPEndPoint>? customServers)
    {
        var effective = new List<IPEndPoint>(MaxCustomDnsServers);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (customServers is not null)
        {
            foreach (var ep in customServers)
            {
                if (ep is null) continue;
                // Ports outside 1–65535 are dropped silently here, unlike ParseDnsServerEndpoints,
                // which rejects the whole input.
                if (ep.Port is < 1 or > 65535) continue;
                var key = FormatEndpoint(ep);
                if (!seen.Add(key)) continue;
                // A new endpoint is built so later changes to the caller's objects cannot affect
                // the stored list.
                effective.Add(new IPEndPoint(ep.Address, ep.Port));
                // Entries past the sixth distinct valid one are ignored without an error.
                if (effective.Count >= MaxCustomDnsServers) break;
            }
        }

        var servers = effective.ToArray();

        // Resolver neu erzeugen (ersetzt ggf. bestehende Instanzen per volatile write).
        _configuredServers = servers;
        // Every client gets the same deduplicated array, so all four always query one server set;
        // readers swapping mid-call may briefly see old and new clients mixed.
        _default = Create(TimeSpan.FromSeconds(4), retries: 2, useCache: true, serversOverride: servers);
        _fast = Create(TimeSpan.FromSeconds(1.8), retries: 1, useCache: true, serversOverride: servers);
        _outbound = Create(TimeSpan.FromSeconds(5), retries: 2, useCache: true, serversOverride: servers);
        _noCache = Create(TimeSpan.FromSeconds(3.5), retries: 2, useCache: false, serversOverride: servers);

        // Incremented after all clients are swapped, so a reader that sees the new revision also
        // sees the new clients.
        Interlocked.Increment(ref _revision);
    }

    /// <summary>
    /// Erzeugt einen LookupClient mit den übergebenen Parametern und den aktuell
    /// konfigurierten DNS-Servern (ohne eigene Konfiguration: Betriebssystem-Resolver).
    /// </summary>
    public static LookupClient Create(
        TimeSpan timeout,
        int retries = 2,
        bool useCache = true,
        IReadOnlyList<IPEndPoint>? serversOverride = null)
    {
        // An empty override array still wins over _configuredServers, because only null falls back
        // to the current configuration.
        var servers = serversOverride ?? _configuredServers;

        // With no servers, the parameterless options make DnsClient use the name servers it finds
        // on the system.
        LookupClientOptions opts = servers.Count > 0
            ? new LookupClientOptions(servers.ToArray())
            : new LookupClientOptions();

        opts.UseCache = useCache;
        opts.MaximumCacheTimeout = TimeSpan.FromMinutes(15);
        // Records with a TTL under 30 s are cached for 30 s and those over 15 min for 15 min; e.g.
        // a TTL of 5 s is kept for 30 s.
        opts.MinimumCacheTimeout = TimeSpan.FromSeconds(30);
        // Failed lookups are never cached, so a transient SERVFAIL or timeout is retried on the
        // next query.
        opts.CacheFailedResults = false;
        opts.Timeout = timeout;
        opts.Retries = retries;

        return new LookupClient(opts);
    }

    /// <summary>
    /// Liest die vom Betriebssystem konfigurierten DNS-Server (über DnsClient).
    /// </summary>
    public static IReadOnlyList<IPEndPoint> GetSystemResolvers()
    {
        var result = new List<IPEndPoint>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // skipIPv6SiteLocal=true: IPv6-Site-Local-Adressen überspringen.
            // fallbackToGooglePublicDns=false: kein automatischer Fallback auf öffentliche DNS.
            System.Collections.Generic.IEnumerable<NameServer> servers = NameServer.ResolveNameServers(true, false);
            foreach (var server in servers)
            {
                var address = server.Address;
                if (string.IsNullOrWhiteSpace(address)) continue;
                if (!IPAddress.TryParse(address.Trim(), out var ip)) continue;
                // unspezifische Adressen (0.0.0.0 / ::) sind keine erreichbaren DNS-Server
                if (ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any)) continue;

                // A port of 0 or out of range is replaced by the standard DNS port 53.
                var port = server.Port is > 0 and <= 65535 ? server.Port : 53;
                var ep = new IPEndPoint(ip, port);
                // Duplicates are only skipped, so the first position of each resolver keeps the
                // operating system's order.
                if (seen.Add(FormatEndpoint(ep)))
                    result.Add(ep);
            }
        }
        catch
        {
            // best effort – die System-Resolver dienen nur als Fallback/Diagnose.
        }
        // On an exception the servers collected so far are returned, which may be an empty list.
        return result;
    }

    /// <summary>
    /// Effektive Resolver fuer die interne Verwendung
    ///    1. konfigurierte Server (falls vorhanden)
    ///    2. Betriebssystem-Nameserver
    ///    3. public DNS Server
    /// </summary>
    public static IReadOnlyList<IPEndPoint> GetEffectiveResolvers(bool includePublicFallback = true)
    {
        var configured = _configuredServers;
        if (configured.Length > 0)
            return configured;

        // The system resolvers are read again on every call and are not cached.
        var system = GetSystemResolvers();
        if (system.Count > 0)
            return system;

        // With includePublicFallback false, an empty result means no resolver is known at all.
        return includePublicFallback ? PublicFallbackResolvers : Array.Empty<IPEndPoint>();
    }

    /// <summary>Die öffentlichen Fallback-DNS-Server – für UI/Diagnose.</summary>
    public static IReadOnlyList<IPEndPoint> GetPublicFallbackResolvers() => PublicFallbackResolvers;

    /// <summary>Formatiert den Endpoint (z.B. 1.1.1.1:53 → "1.1.1.1"; [::1]:5353 beibehalten).</summary>
    public static string FormatEndpoint(IPEndPoint ep)
    {
        if (ep.Port == 53) return ep.Address.ToString();
        return ep.AddressFamily == AddressFamily.InterNetworkV6
            ? $"[{ep.Address}]:{ep.Port}"
            : $"{ep.Address}:{ep.Port}";
    }

    /// <summary>
    /// Hilfsfunktion: Freitext → DNS-Server-Endpoints. Trennung: Leerzeichen, Tab, Komma,
    /// Strichpunkt oder Zeilenumbruch. Format je Eintrag: IPv4 oder IPv6, optional ":port"
    /// (IPv6 kann als "[addr]:port" geschrieben werden).
    /// </summary>
    public static (bool IsValid, IReadOnlyList<IPEndPoint> Endpoints, IReadOnlyList<string> Normalized, string? Error)
        ParseDnsServerEndpoints(IEnumerable<string>? rawEntries)
    {
        var endpoints = new List<IPEndPoint>();
        var normalized = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Null input is valid and yields an empty list, which Configure treats as "no custom
        // servers".
        if (rawEntries is null)
            return (true, endpoints, normalized, null);

        foreach (var raw in rawEntries)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;

            var tokens = raw.Split(new[] { ',', ';', '\r', '\n', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var token in tokens)
            {
                // One bad token rejects the whole input, and entries accepted before it are
                // discarded.
                if (!TryParseEndpoint(token, out var ep, out var error))
                    return (false, Array.Empty<IPEndPoint>(), Array.Empty<string>(), error);

                var key = FormatEndpoint(ep);
                // Duplicates are skipped before the limit check, so repeating an address never
                // counts toward the limit of six.
                if (!seen.Add(key)) continue;
                // A seventh distinct entry fails the whole input instead of being cut off, unlike
                // Configure.
                if (endpoints.Count >= MaxCustomDnsServers)
                {
                    return (false, Array.Empty<IPEndPoint>(),
                        Array.Empty<string>(), $"Es können maximal {MaxCustomDnsServers} DNS-Server hinterlegt werden.");
                }

                endpoints.Add(ep);
                normalized.Add(key);
            }
        }
        return (true, endpoints, normalized, null);
    }

    /// <summary>Wird von ParseDnsServerEndpoints für einen einzelnen Token verwendet.</summary>
    private static bool TryParseEndpoint(string token, [NotNullWhen(true)] out IPEndPoint? endpoint, [NotNullWhen(false)] out string? error)
    {
        endpoint = null;
        error = null;
        var s = token.Trim();
        // Tokens over 80 characters are rejected before parsing.
        if (s.Length == 0 || s.Length > 80)
        {
            error = $"Ungültiger DNS-Server-Eintrag: '{token}'.";
            return false;
        }

        string ipPart = s;
        int port = 53;

        // IPv6 mit Port: [addr]:port
        if (s.StartsWith('['))
        {
            var close = s.IndexOf(']');
            // close <= 1 covers both a missing ']' (-1) and empty brackets "[]" (1).
            if (close <= 1)
            {
                error = $"Ungültige IPv6-Syntax für DNS-Server: '{token}'.";
                return false;
            }
            ipPart = s.Substring(1, close - 1);
            var rest = s.Substring(close + 1);
            if (rest.Length > 0)
            {
                // Anything after ']' must be ':' and a port; e.g. "[::1]5353" is rejected.
                if (!rest.StartsWith(':') || !int.TryParse(rest.Substring(1), out port) || port is < 1 or > 65535)
                {
                    error = $"Ungültiger Port in DNS-Server '{token}' (erlaubt: 1-65535).";
                    return false;
                }
            }
        }
        else
        {
            // IPv4 mit Port: addr:port
            int colon = s.IndexOf(':');
            int lastColon = s.LastIndexOf(':');
            // Only a single colon means addr:port; a bare IPv6 address with several colons is
            // passed to IPAddress.TryParse as a whole and keeps port 53.
            if (colon > 0 && colon == lastColon)
            {
                ipPart = s.Substring(0, colon);
                string portPart = s.Substring(colon + 1);
                if (!int.TryParse(portPart, out port) || port is < 1 or > 65535)
                {
                    error = $"Ungültiger Port in DNS-Server '{token}' (erlaubt: 1-65535).";
                    return false;
                }
            }
        }

        if (!IPAddress.TryParse(ipPart, out var ip)
            || (ip.AddressFamily != AddressFamily.InterNetwork && ip.AddressFamily != AddressFamily.InterNetworkV6))
        {
            error = $"DNS-Server '{token}' muss eine gültige IPv4- oder IPv6-Adresse sein (z. B. 127.0.0.1, 9.9.9.9 oder 2606:4700:4700::1111).";
            return false;
        }
        if (ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any)
            || ip.IsIPv6Multicast || (ip.AddressFamily == AddressFamily.InterNetwork && (ip.GetAddressBytes()[0] & 0xF0) == 0xE0))
        {
            error = $"DNS-Server '{token}' ist keine zulässige Zieladresse.";
            return false;
        }

        endpoint = new IPEndPoint(ip, port);
        return true;
    }
}
