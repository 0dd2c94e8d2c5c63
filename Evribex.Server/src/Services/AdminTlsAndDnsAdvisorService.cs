/*
 * Builds an administrator report that compares the DNS records and TLS certificates a mail server
 * needs against what live DNS returns, and produces a BIND zone file to paste. BuildAdvisorAsync
 * first picks a domain and the server host name. It then finds the authoritative name servers of
 * the zones involved and starts all record lookups in parallel through one shared
 * AdvisorDnsContext. That context sends names inside a discovered zone to its authoritative
 * servers and sends all other names to recursive resolvers. The lookups use a small DNS client in
 * this class: queries go out over UDP, are retried without EDNS0 on FORMERR and over TCP when
 * truncated, and answers are parsed from wire format into display strings. Host results feed the
 * per-subdomain certificate checks, which in turn feed the record rows, the SAN suggestions and
 * the zone file.
 */
using Microsoft.Extensions.Hosting;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Tls;
using Evribex.Security.EmailAuth;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Evribex.Security.Transport;

namespace Evribex.Server.Services;

public sealed partial class AdminTlsAndDnsAdvisorService
{
    /// <summary>
    /// Required collaborators. The store lists the tenant's domains, the SNI selector says which
    /// hosts have certificates, the diagnostics service supplies the server host name and a last
    /// address snapshot, and the registry lists webmail host names per domain.
    /// </summary>
    private readonly IMailStore _mailStore;
    private readonly DynamicSniCertificateSelector _sniSelector;
    private readonly ServerNetworkDiagnosticsService _networkDiagnostics;
    private readonly WebmailHostnameRegistry _webmailHosts;
    /// <summary>
    /// Optional. When it is null, no cluster host names are read, so there are no extra HELO-SPF
    /// rows, no a: terms in the SPF and no extra zone file lines.
    /// </summary>
    private readonly ClusterNodeHeloService? _nodeHelo;
    /// <summary>
    /// Optional. When it is null, or when no domain was picked, the MTA-STS TXT name and value come
    /// from the zone and the server host alone.
    /// </summary>
    private readonly MtaStsPolicyService? _stsPolicy;

    public AdminTlsAndDnsAdvisorService(
        IMailStore mailStore,
        DynamicSniCertificateSelector sniSelector,
        ServerNetworkDiagnosticsService networkDiagnostics,
        WebmailHostnameRegistry webmailHosts,
        ClusterNodeHeloService? nodeHelo = null,
        MtaStsPolicyService? stsPolicy = null)
    {
        _mailStore = mailStore;
        _sniSelector = sniSelector;
        _networkDiagnostics = networkDiagnostics;
        _webmailHosts = webmailHosts;
        _nodeHelo = nodeHelo;
        _stsPolicy = stsPolicy;
    }

    /// <summary>
    /// One candidate host name that the server may need in DNS and in its certificate. RoleKey and
    /// Tier classify it. RecordType and RecordValue give the record to publish: an A record to the
    /// server address, or a CNAME to the server host. Protocols is display text, and
    /// DefaultSelected marks the host as a recommended SAN.
    /// </summary>
    private sealed record SubSpec(
        string Host,
        string RoleKey,
        string Tier,
        string RecordType,
        string RecordValue,
        string Protocols,
        bool DefaultSelected);

    /// <summary>
    /// DNS resource record type codes. They are written into the question section and compared with
    /// the TYPE field of each answer, and every call site casts them to ushort.
    /// </summary>
    private enum QType : ushort
    {
        A = 1,
        NS = 2,
        CNAME = 5,
        PTR = 12,
        MX = 15,
        TXT = 16,
        AAAA = 28,
        SRV = 33,
        DNSKEY = 48,
        TLSA = 52,
        CAA = 257
    }

    /// <summary>
    /// Caps each resolver attempt, including its FORMERR and TCP retries, at 1.2 seconds through a
    /// token linked to the caller's. A silent resolver therefore costs at most this long before the
    /// next one is tried. Example: with three silent resolvers, one query waits about 3.6 seconds.
    /// </summary>
    private const int PerResolverAttemptMs = 1200;

    /// <summary>
    /// Returns the full advisor response. requestedDomain may be a domain id or a domain name.
    /// liveDnsOverride forces live DNS on or off; when it is null, live DNS runs only for
    /// public-looking hosts. With live DNS off, every query task is an already completed empty
    /// result and every record status is "unchecked". The same assembly code therefore serves both
    /// modes.
    /// </summary>
    public async Task<TlsAndDnsAdvisorResponseDto> BuildAdvisorAsync(string? requestedDomain, bool? liveDnsOverride, Guid? tenantId = null, CancellationToken ct = default)
    {
        // Normalises the host name to lower case without a trailing dot, e.g. " Mail.Example.org.
        // " becomes "mail.example.org". A missing or empty name becomes "mail.localhost", which
        // also turns live DNS off by default.
        var serverHost = (_networkDiagnostics.CurrentServerHostName ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();
        if (string.IsNullOrEmpty(serverHost))
        {
            serverHost = "mail.localhost";
        }

        var allDomains = await _mailStore.ListDomainsAsync(tenantId, ct).ConfigureAwait(false);
        // Only active domains count. Domains without PrimaryDomainId sort first, then by name
        // ignoring case. Without a request, the default pick is therefore the alphabetically first
        // such domain. If only domains with PrimaryDomainId exist, the first of those is picked.
        var activeDomains = allDomains.Where(d => d.IsActive)
            .OrderBy(d => d.PrimaryDomainId.HasValue ? 1 : 0)
            .ThenBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        MailDomain? primaryDomain = null;
        // A request is tried first as a Guid id and then as a name, ignoring case and a trailing
        // dot. If neither matches an active domain, the default pick applies and no error is
        // raised.
        if (!string.IsNullOrWhiteSpace(requestedDomain))
        {
            var q = requestedDomain.Trim().TrimEnd('.');
            if (Guid.TryParse(q, out var domId))
            {
                primaryDomain = activeDomains.FirstOrDefault(d => d.Id == domId);
            }
            primaryDomain ??= activeDomains.FirstOrDefault(d => d.Name.Equals(q, StringComparison.OrdinalIgnoreCase));
        }
        primaryDomain ??= activeDomains.FirstOrDefault();

        // With no active domain at all, the zone falls back to the last two labels of the server
        // host, e.g. "mx1.example.org" gives "example.org".
        var zone = primaryDomain?.Name.ToLowerInvariant() ?? ExtractBaseDomainFromHost(serverHost);

        // Ohne öffentlichen Hostnamen (localhost, IP-Adresse, Zone ohne Punkt) wird standardmäßig kein Live-DNS geprüft.
        var isIpWithoutCluster = serverHost.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                                 serverHost.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase) ||
                                 IPAddress.TryParse(serverHost, out _) ||
                                 !zone.Contains('.');

        // An explicit override wins in both directions. Without one, live DNS runs only when the
        // host is not a localhost name or an IP literal and the zone contains a dot.
        var runLiveDns = liveDnsOverride ?? !isIpWithoutCluster;

        // One linked source caps all live DNS work of this call at 5.5 seconds, and its token goes
        // to every lookup. The store, cluster and policy calls keep only the caller's token.
        using var dnsCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        dnsCts.CancelAfter(TimeSpan.FromMilliseconds(5500));
        var dnsToken = dnsCts.Token;

        var dnsMode = SharedDnsLookup.IsCustomConfigured ? "custom" : "system";
        // This list includes the public fallback resolvers and serves every non-authoritative
        // lookup. The split-DNS path below can replace it on dnsCtx, and the response reports the
        // list held there at the end.
        var recursiveResolvers = SharedDnsLookup.GetEffectiveResolvers(includePublicFallback: true);
        var resolverText = recursiveResolvers
            .Select(SharedDnsLookup.FormatEndpoint)
            .ToArray();

        var serverHostZone = ExtractBaseDomainFromHost(serverHost);
        // Shared by all lookups of this call. ServerHostZone is set only when the host's base
        // domain differs from the zone, e.g. host "mx.provider.net" for zone "example.org". Names
        // under either zone can then go to that zone's own authoritative servers.
        var dnsCtx = new AdvisorDnsContext
        {
            RecursiveResolvers = recursiveResolvers,
            PrimaryZone = zone,
            ServerHostZone = !string.IsNullOrEmpty(serverHostZone) && !serverHostZone.Equals(zone, StringComparison.OrdinalIgnoreCase)
                ? serverHostZone
                : null
        };

        // Authoritative servers must be known before any record lookup starts, because
        // QueryWithMetaAsync reads them from dnsCtx to choose where each query goes. Both zones
        // are discovered at the same time and awaited together.
        if (runLiveDns)
        {
            // Zones under internal suffixes such as .lan or .test never retry discovery through
            // the public resolvers.
            var allowPublicFallback = !IsReservedNonPublicTld(zone);
            var zoneDiscoveryTask = DiscoverZoneAuthoritativeAsync(zone, recursiveResolvers, allowPublicFallback, dnsToken);

            // Discover server_host zone (if distinct) before operational lookups start.
            var serverHostDiscoveryTask = dnsCtx.ServerHostZone is not null
                ? DiscoverZoneAuthoritativeAsync(dnsCtx.ServerHostZone, recursiveResolvers, !IsReservedNonPublicTld(dnsCtx.ServerHostZone), dnsToken)
                : Task.FromResult<(IReadOnlyList<string> NsNames, IReadOnlyList<IPEndPoint> Endpoints)>((Array.Empty<string>(), Array.Empty<IPEndPoint>()));

            await Task.WhenAll(zoneDiscoveryTask, serverHostDiscoveryTask).ConfigureAwait(false);

            var (nsNames, endpoints) = await zoneDiscoveryTask.ConfigureAwait(false);
            var (_, serverEndpoints) = await serverHostDiscoveryTask.ConfigureAwait(false);

            // Discovery writes into the context before any record query is created, so every later
            // lookup sees these endpoints.
            dnsCtx.PrimaryAuthoritativeNsNames = nsNames;
            dnsCtx.PrimaryAuthoritativeEndpoints = endpoints;
            dnsCtx.ServerHostAuthoritativeEndpoints = serverEndpoints;
        }
        var v4Strings = new List<string>();
        var v6Strings = new List<string>();
        var localIpStrings = new List<string>();
        if (runLiveDns)
        {
            // Splits the resolved server addresses. Publicly routable ones go to the v4 and v6
            // lists. Every other address is kept once in localIpStrings, so the A row can still
            // show it marked as split-DNS or private.
            var (v4Raw, v6Raw, _) = await ResolveHostDnsAsync(serverHost, dnsCtx, dnsToken).ConfigureAwait(false);
            foreach (var ip in v4Raw)
            {
                if (IsPublicRoutableIp(ip)) v4Strings.Add(ip);
                else if (!localIpStrings.Contains(ip, StringComparer.OrdinalIgnoreCase)) localIpStrings.Add(ip);
            }
            foreach (var ip in v6Raw)
            {
                if (IsPublicRoutableIp(ip)) v6Strings.Add(ip);
                else if (!localIpStrings.Contains(ip, StringComparer.OrdinalIgnoreCase)) localIpStrings.Add(ip);
            }

            // Split-DNS Fallback:
            // Liefern die konfigurierten Resolver nur private Adressen (Split-DNS), wird die öffentliche Sicht
            // über die öffentlichen Fallback-Resolver abgefragt, um die extern erreichbaren Endpunkte sichtbar zu machen.
            if (v4Strings.Count == 0 && v6Strings.Count == 0 && localIpStrings.Count > 0 && !IsReservedNonPublicTld(serverHost))
            {
                // Replaces RecursiveResolvers on the shared context rather than copying it. Every
                // lookup from here on therefore uses the public resolvers, including the record
                // lookups started later in this method.
                var pubResolvers = SharedDnsLookup.GetPublicFallbackResolvers();
                dnsCtx.RecursiveResolvers = pubResolvers;

                // Authoritative discovery is repeated through public resolvers only for a zone
                // that still has no endpoints. Its results replace the context values only when an
                // endpoint was found, so a failed retry clears nothing.
                if (dnsCtx.PrimaryAuthoritativeEndpoints.Count == 0 && !IsReservedNonPublicTld(zone))
                {
                    var pubZoneAuth = await DiscoverZoneAuthoritativeAsync(zone, pubResolvers, allowPublicFallback: false, dnsToken).ConfigureAwait(false);
                    if (pubZoneAuth.Endpoints.Count > 0)
                    {
                        dnsCtx.PrimaryAuthoritativeNsNames = pubZoneAuth.NsNames;
                        dnsCtx.PrimaryAuthoritativeEndpoints = pubZoneAuth.Endpoints;
                    }
                }

                if (dnsCtx.ServerHostZone is not null && dnsCtx.ServerHostAuthoritativeEndpoints.Count == 0)
                {
                    var pubServerZoneAuth = await DiscoverZoneAuthoritativeAsync(dnsCtx.ServerHostZone, pubResolvers, allowPublicFallback: false, dnsToken).ConfigureAwait(false);
                    if (pubServerZoneAuth.Endpoints.Count > 0)
                    {
                        dnsCtx.ServerHostAuthoritativeEndpoints = pubServerZoneAuth.Endpoints;
                    }
                }

                // The second resolution adds only public addresses that are not already listed.
                // localIpStrings keeps the private ones, so the A row can still show them if this
                // pass also finds nothing.
                var (fbV4, fbV6, _) = await ResolveHostDnsAsync(serverHost, dnsCtx, dnsToken).ConfigureAwait(false);
                foreach (var ip in fbV4.Where(IsPublicRoutableIp))
                {
                    if (!v4Strings.Contains(ip, StringComparer.OrdinalIgnoreCase)) v4Strings.Add(ip);
                }
                foreach (var ip in fbV6.Where(IsPublicRoutableIp))
                {
                    if (!v6Strings.Contains(ip, StringComparer.OrdinalIgnoreCase)) v6Strings.Add(ip);
                }
            }
        }

        // Fallback: addresses from the last network diagnostics snapshot
        if (v4Strings.Count == 0)
        {
            // Runs even when live DNS is off. Host addresses from the last diagnostics snapshot
            // are filtered to public ones and split by family. IPv6 entries are therefore only
            // gathered when no IPv4 was found. If there is still no IPv4, the observed address is
            // used only when the snapshot marks it public and it parses as public IPv4.
            var snap = _networkDiagnostics.LastSnapshot;
            if (snap != null)
            {
                foreach (var ipText in snap.HostnameIps)
                {
                    if (IPAddress.TryParse(ipText, out var parsedIp) && IsPublicRoutableIp(parsedIp))
                    {
                        if (parsedIp.AddressFamily == AddressFamily.InterNetwork && !v4Strings.Contains(ipText)) v4Strings.Add(ipText);
                        else if (parsedIp.AddressFamily == AddressFamily.InterNetworkV6 && !v6Strings.Contains(ipText)) v6Strings.Add(ipText);
                    }
                }
                if (v4Strings.Count == 0 && snap.IsPublicIp && !string.IsNullOrWhiteSpace(snap.ObservedPublicIp) &&
                    IPAddress.TryParse(snap.ObservedPublicIp, out var obsIp) && obsIp.AddressFamily == AddressFamily.InterNetwork && IsPublicRoutableIp(obsIp))
                {
                    v4Strings.Add(snap.ObservedPublicIp);
                }
            }
        }

        // The first public address of each family becomes the one shown in the records and the
        // zone file. An empty string means none was found. Later this gives the "<Server-IPv4>"
        // placeholder and, when IPv6 is also empty, the SPF mechanism "a".
        var serverIpPrimary = v4Strings.FirstOrDefault(IsPublicRoutableIp) ?? string.Empty;
        var serverIpv6 = v6Strings.FirstOrDefault(IsPublicRoutableIp) ?? string.Empty;
        // Read once, so the specs, the record rows and the zone file all see the same webmail host
        // names for this zone.
        var webmailHostSnapshot = _webmailHosts.GetForDomain(zone);

        var subdomainSpecs = BuildSubdomainSpecs(serverHost, zone, serverIpPrimary, webmailHostSnapshot);

        // Alle unabhängigen DNS-Abfragen (Host, TXT, SRV, TLSA, ...) parallel starten und gemeinsam abwarten.
        var hostDnsTasks = new Dictionary<string, Task<(IReadOnlyList<string> V4, IReadOnlyList<string> V6, string? Cname)>>(StringComparer.OrdinalIgnoreCase);
        // Starts one host lookup per distinct spec host, ignoring case, so a host listed under two
        // roles is resolved once. The tasks start here and are awaited with all the others.
        if (runLiveDns)
        {
            foreach (var s in subdomainSpecs)
            {
                if (!hostDnsTasks.ContainsKey(s.Host))
                {
                    hostDnsTasks[s.Host] = ResolveHostDnsAsync(s.Host, dnsCtx, dnsToken);
                }
            }
        }

        // Each query starts here and is awaited later in one WhenAll. With live DNS off, an
        // already completed empty list is used, so the code below reads results the same way in
        // both modes.
        var mxTask = runLiveDns ? QueryRecordsAsync(zone, (ushort)QType.MX, dnsCtx, dnsToken) : Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
        var cspTask = runLiveDns ? QueryRecordsAsync(zone, (ushort)QType.TXT, dnsCtx, dnsToken) : Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
        // When the server host is the zone apex, the zone TXT task is reused rather than querying
        // the same name twice. The HELO SPF is then read from the zone's own TXT records.
        var serverHelloTask = runLiveDns && !serverHost.Equals(zone, StringComparison.OrdinalIgnoreCase)
            ? QueryRecordsAsync(serverHost, (ushort)QType.TXT, dnsCtx, dnsToken)
            : cspTask;
        var dmarcTask = runLiveDns ? QueryRecordsAsync("_dmarc." + zone, (ushort)QType.TXT, dnsCtx, dnsToken) : Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
        var stsTask = runLiveDns ? QueryRecordsAsync("_mta-sts." + zone, (ushort)QType.TXT, dnsCtx, dnsToken) : Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
        var tlsRptTask = runLiveDns ? QueryRecordsAsync("_smtp._tls." + zone, (ushort)QType.TXT, dnsCtx, dnsToken) : Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

        // NodeHelo: alle DNS-Hostnamen, die vom HELO-SPF autorisiert sind.
        var nodeHeloTask = _nodeHelo is not null
            ? _nodeHelo.GetClusterHeloHostNamesAsync(ct)
            : Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
        // Cluster host names are trimmed, lowered and kept only when dotted, distinct and
        // different from the server host. This list drives the extra HELO-SPF rows, the extra zone
        // file lines and up to five a: terms in the SPF.
        var nodeHeloHosts = (await nodeHeloTask.ConfigureAwait(false))
            .Select(h => h.Trim().TrimEnd('.').ToLowerInvariant())
            .Where(h => h.Contains('.') && !h.Equals(serverHost, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Starts one TXT lookup per cluster host, keyed ignoring case. These tasks are not part of
        // the WhenAll below; each is awaited when its row is built.
        var heloHostTxtTasks = nodeHeloHosts.ToDictionary(
            h => h,
            h => runLiveDns ? QueryRecordsAsync(h, (ushort)QType.TXT, dnsCtx, dnsToken) : Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>()),
            StringComparer.OrdinalIgnoreCase);

        // The selector defaults to "default", so the lookup name becomes e.g.
        // "default._bimi.example.org".
        var selector = string.IsNullOrWhiteSpace(primaryDomain?.BimiSelector) ? "default" : primaryDomain!.BimiSelector!.Trim();
        var bimiSelectorName = $"{selector}._bimi.{zone}";
        var bimiTask = runLiveDns ? QueryRecordsAsync(bimiSelectorName, (ushort)QType.TXT, dnsCtx, dnsToken) : Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

        var currentYear = DateTime.UtcNow.Year;
        // Without a domain the mode is "dual", so both DKIM rows are marked required.
        var signingMode = primaryDomain is not null ? DkimSignerService.NormalizeSigningMode(primaryDomain.DkimSigningMode, primaryDomain.DkimAlgorithm) : "dual";

        // Expected DKIM names and values come from the domain's keys. If neither dual value exists
        // for an existing domain, the single-record builder is tried and its result is treated as
        // the RSA record.
        DkimSignerService.TryBuildDualDnsTxtRecords(
            primaryDomain,
            out var expectedRsaSelectorName,
            out var expectedRsaValue,
            out var expectedEdSelectorName,
            out var expectedEdValue);
        if (primaryDomain is not null && expectedRsaValue is null && expectedEdValue is null &&
            DkimSignerService.TryBuildDnsTxtRecord(primaryDomain, out var legacySelName, out var legacyValue))
        {
            expectedRsaSelectorName = legacySelName;
            expectedRsaValue = legacyValue;
        }

        // Without an expected name, the lookup name is built from the stored selector, or from a
        // default of "s" (RSA) or "ed" (Ed25519) followed by the current UTC year. The result is
        // placed under "._domainkey." and the zone.
        var rsaSelectorName = !string.IsNullOrEmpty(expectedRsaSelectorName)
            ? expectedRsaSelectorName
            : DkimSignerService.NormalizeSelector(primaryDomain?.DkimRsaSelector, $"s{currentYear}") + "._domainkey." + zone;

        var edSelectorName = !string.IsNullOrEmpty(expectedEdSelectorName)
            ? expectedEdSelectorName
            : DkimSignerService.NormalizeSelector(primaryDomain?.DkimEd25519Selector, $"ed{currentYear}") + "._domainkey." + zone;

        // DKIM RSA/Ed25519 Selektoren
        var dkimRsaTask = runLiveDns ? QueryRecordsAsync(rsaSelectorName, (ushort)QType.TXT, dnsCtx, dnsToken) : Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
        var dkimEdTask = runLiveDns ? QueryRecordsAsync(edSelectorName, (ushort)QType.TXT, dnsCtx, dnsToken) : Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

        // Abfrage des DANE TLSA Records am primären Server Host Port 25
        var daneTlsaDnsNameInTask = $"_25._tcp.{serverHost}";
        // TLSA is only looked up for port 25 of the server host. The result is compared later with
        // the record built from the server certificate.
        var tlsaDnsRecTask = runLiveDns ? QueryRecordsAsync(daneTlsaDnsNameInTask, (ushort)QType.TLSA, dnsCtx, dnsToken) : Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

        // DNSSEC Status
        var dnssecTask = runLiveDns ? QueryDnssecStatusAsync(zone, dnsCtx, dnsToken) : Task.FromResult<(bool AuthenticData, IReadOnlyList<string> Records)>((false, Array.Empty<string>()));

        // Autodiscovery SRV Records
        var srvAutodiscoverTask = runLiveDns ? QueryRecordsAsync("_autodiscover._tcp." + zone, (ushort)QType.SRV, dnsCtx, dnsToken) : Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
        var srvImapsTask = runLiveDns ? QueryRecordsAsync("_imaps._tcp." + zone, (ushort)QType.SRV, dnsCtx, dnsToken) : Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
        var srvSubmissionTask = runLiveDns ? QueryRecordsAsync("_submission._tcp." + zone, (ushort)QType.SRV, dnsCtx, dnsToken) : Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
        var srvJmapTask = runLiveDns ? QueryRecordsAsync("_jmap._tcp." + zone, (ushort)QType.SRV, dnsCtx, dnsToken) : Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
        var srvCaldavsTask = runLiveDns ? QueryRecordsAsync("_caldavs._tcp." + zone, (ushort)QType.SRV, dnsCtx, dnsToken) : Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
        var srvCarddavsTask = runLiveDns ? QueryRecordsAsync("_carddavs._tcp." + zone, (ushort)QType.SRV, dnsCtx, dnsToken) : Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

        // Abfrage des CAA Records der Zone
        var caaZoneTask = runLiveDns ? QueryRecordsAsync(zone, (ushort)QType.CAA, dnsCtx, dnsToken) : Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

        // PTR-Abfrage (Reverse DNS des Servers)
        var ptrCurrentTask = runLiveDns && IPAddress.TryParse(serverIpPrimary, out var ptrParsedIp) && IsPublicRoutableIp(ptrParsedIp) ? QueryPtrAsync(ptrParsedIp, dnsCtx, dnsToken) : Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

        // Resolves a fixed probe label under the zone. Any address it gets is reported as
        // authorizedMailIps and compared with the server's own addresses below.
        var wildcardMailTask = runLiveDns
            ? ResolveHostDnsAsync("_sm-wildcard-check." + zone, dnsCtx, dnsToken)
            : Task.FromResult<(IReadOnlyList<string> V4, IReadOnlyList<string> V6, string? Cname)>((Array.Empty<string>(), Array.Empty<string>(), null));

        // Waits for every started lookup together, so the wait is set by the slowest lookup and
        // not by their sum, and the 5.5 second cap still bounds it. The awaits that read the
        // results afterwards complete at once.
        await Task.WhenAll(
            Task.WhenAll(hostDnsTasks.Values),
            mxTask, cspTask, serverHelloTask, dmarcTask, stsTask, tlsRptTask,
            bimiTask,
            dkimRsaTask, dkimEdTask,
            tlsaDnsRecTask, dnssecTask,
            srvAutodiscoverTask, srvImapsTask, srvSubmissionTask, srvJmapTask, srvCaldavsTask, srvCarddavsTask,
            caaZoneTask,
            ptrCurrentTask,
            wildcardMailTask).ConfigureAwait(false);

        // Resultate abrufen
        var (v4WildcardRaw, v6WildcardRaw, _) = await wildcardMailTask.ConfigureAwait(false);
        var authorizedMailIps = v4WildcardRaw.Concat(v6WildcardRaw).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var serverIpSet = new HashSet<string>(v4Strings.Concat(v6Strings), StringComparer.OrdinalIgnoreCase);

        var wildcardPointsToServer = authorizedMailIps.Length > 0 &&
                                     !authorizedMailIps.All(ipStr => serverIpSet.Contains(ipStr));

        var subdomainChecks = new List<TlsSanSubdomainCheckDto>(subdomainSpecs.Count);
        // Status per spec. "unchecked" means no live DNS. "ready" means the host reaches the
        // server. "mismatch" means it resolves elsewhere. "missing" means it gave neither an
        // address nor a CNAME.
        foreach (var spec in subdomainSpecs)
        {
            IReadOnlyList<string> resolvedIps = Array.Empty<string>();
            string? liveCname = null;
            var pointsToServer = false;
            var dnsStatus = "unchecked";

            if (runLiveDns && hostDnsTasks.TryGetValue(spec.Host, out var dnsTask))
            {
                var (hostV4Raw, hostV6Raw, hostCname) = await dnsTask.ConfigureAwait(false);
                resolvedIps = hostV4Raw.Concat(hostV6Raw).ToArray();
                liveCname = hostCname;

                // A host reaches the server in one of three ways: a CNAME exactly equal to the
                // server host, any address shared with the server set, or, for the server host
                // itself, any public address even when the server set is empty.
                var pointsViaCname = !string.IsNullOrEmpty(hostCname) && hostCname.Equals(serverHost, StringComparison.OrdinalIgnoreCase);
                var pointsViaIp = serverIpSet.Count > 0 && resolvedIps.Any(serverIpSet.Contains);
                var pointsViaServerHost = spec.Host.Equals(serverHost, StringComparison.OrdinalIgnoreCase) && resolvedIps.Any(IsPublicRoutableIp);

                pointsToServer = pointsViaCname || pointsViaIp || pointsViaServerHost;
                dnsStatus = pointsToServer ? "ready" : resolvedIps.Count > 0 || !string.IsNullOrEmpty(hostCname) ? "mismatch" : "missing";
            }

            // Certificate facts are filled in only when the SNI selector holds a certificate made
            // for this host. That certificate counts as from a trusted CA only when it is not the
            // bootstrap certificate and its subject differs from its issuer.
            var hasExplicitCert = _sniSelector.HasExplicitCertificateForHost(spec.Host);
            var certIsReal = false;
            DateTimeOffset? certExpiry = null;

            if (hasExplicitCert)
            {
                var selectedCert = _sniSelector.SelectCertificate(spec.Host);
                certIsReal = !_sniSelector.IsSelfSignedBootstrapCertificate(selectedCert) && !IsSelfSigned(selectedCert);
                // NotAfter is given in local time and is converted to UTC before it is wrapped.
                certExpiry = new DateTimeOffset(selectedCert.NotAfter.ToUniversalTime());
            }

            subdomainChecks.Add(new TlsSanSubdomainCheckDto(
                Host: spec.Host,
                RoleKey: spec.RoleKey,
                Tier: spec.Tier,
                RecordType: spec.RecordType,
                RecordHost: spec.Host,
                RecordValue: spec.RecordValue,
                Protocols: spec.Protocols,
                DefaultSelected: spec.DefaultSelected,
                DnsStatus: dnsStatus,
                ResolvedIps: resolvedIps,
                ResolvedCname: liveCname,
                PointsToMailServer: pointsToServer,
                TlsCovered: hasExplicitCert,
                TlsTrustedCa: certIsReal,
                TlsValidUntilUtc: certExpiry));
        }

        // recommendedSans lists every default-selected host. missingActive keeps only those that
        // already resolve to the server, or all of them when live DNS is off. When that leaves
        // none, it falls back to the server host alone, so it is never empty. The response
        // receives missingActive in two positions.
        var recommendedSans = subdomainChecks.Where(s => s.DefaultSelected).Select(s => s.Host).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var missingActive = subdomainChecks.Where(s => s.DefaultSelected && (!runLiveDns || s.PointsToMailServer))
            .Select(s => s.Host).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        if (missingActive.Count == 0)
        {
            missingActive.Add(serverHost); // Fallback
        }

        // Lists the hosts configured automatically: the server host, then, for each domain without
        // PrimaryDomainId, its autodiscover, autoconfig and mta-sts names plus its registered
        // webmail hosts. Each is added once, ignoring case.
        var autoConfiguredSans = new List<string> { serverHost };
        foreach (var d in activeDomains.Where(x => !x.PrimaryDomainId.HasValue))
        {
            var domName = d.Name.ToLowerInvariant();
            foreach (var specialHost in new[] { "autodiscover." + domName, "autoconfig." + domName, "mta-sts." + domName }.Concat(_webmailHosts.GetForDomain(domName)))
            {
                if (!autoConfiguredSans.Contains(specialHost, StringComparer.OrdinalIgnoreCase))
                {
                    autoConfiguredSans.Add(specialHost);
                }
            }
        }

        // The TLSA name and value for port 25 come from the certificate that the SNI selector
        // returns for the server host.
        var serverCert = _sniSelector.SelectCertificate(serverHost);
        var (tlsaName, tlsaRecord, _) = MtaStsAndDaneValidator.FormatDaneTlsaDnsRecord(serverHost, 25, serverCert);

        // The TLS-RPT and DMARC report address defaults to postmaster at the zone when the domain
        // stores none.
        var currentPostmaster = !string.IsNullOrWhiteSpace(primaryDomain?.PostmasterAddress) ? primaryDomain!.PostmasterAddress! : $"postmaster@{zone}";

        // MTA-STS policy for this domain (or default)
        var (stsTxtName, stsTxtRecord) = MtaStsAndDaneValidator.BuildMtaStsDnsTxtRecord(zone, serverHost, null);
        // The built default is kept unless both a domain and the policy service exist. In that
        // case the stored policy's TXT name and value replace it.
        if (primaryDomain is not null && _stsPolicy is not null)
        {
            var diskPolicy = await _stsPolicy.ResolveAsync(primaryDomain, ct).ConfigureAwait(false);
            stsTxtName = diskPolicy.DnsTxtName;
            stsTxtRecord = diskPolicy.DnsTxtValue;
        }

        var (tlsRptName, tlsRptRecord) = MtaStsAndDaneValidator.BuildTlsRptDnsTxtRecord(zone, currentPostmaster);

        // The default logo URL is the server host's well-known path for this zone. A stored logo
        // URL takes priority, and a missing authority URL becomes an empty string.
        var bimiLogoSvgUrl = $"https://{serverHost}/.well-known/bimi/{zone}/logo.svg";
        var bimiLogoUrl = !string.IsNullOrWhiteSpace(primaryDomain?.BimiLogoUrl) ? primaryDomain!.BimiLogoUrl!.Trim() : bimiLogoSvgUrl;
        var bimiAuthorityUrl = primaryDomain?.BimiAuthorityUrl?.Trim() ?? string.Empty;
        var (_, bimiRecord) = BimiRecordHelper.BuildDnsTxtRecord(zone, selector, bimiLogoUrl, bimiAuthorityUrl);

        // PTR Matching v4
        var v4ptrRecords = await ptrCurrentTask.ConfigureAwait(false);
        // Only the first PTR name is compared. ptrOk needs a public primary IPv4 and that name
        // equal to the server host, ignoring case. Example: 7.113.0.203.in-addr.arpa pointing to
        // mail.example.org, with server host mail.example.org, gives true.
        var forwardMatch = v4ptrRecords.FirstOrDefault();
        var ptrOk = !string.IsNullOrEmpty(serverIpPrimary) && IsPublicRoutableIp(serverIpPrimary) && !string.IsNullOrEmpty(forwardMatch) && forwardMatch.Equals(serverHost, StringComparison.OrdinalIgnoreCase);

        var (dnssecAuthenticData, dnssecRecords) = await dnssecTask.ConfigureAwait(false);
        // DNSSEC counts as active when a resolver set the AD flag, or when any DNSKEY record came
        // back, including one from an authoritative server.
        var dnssecActive = dnssecAuthenticData || dnssecRecords.Count > 0;

        var mxRecords = await mxTask.ConfigureAwait(false);

        var spfRecords = await cspTask.ConfigureAwait(false);
        // Only TXT strings that start with the version tag are considered, and the first match is
        // shown. For SPF, TLS-RPT and BIMI, the presence of a match alone makes the row "ok"; its
        // content is not compared.
        var spfTxt = spfRecords.FirstOrDefault(x => x.StartsWith("v=spf1", StringComparison.OrdinalIgnoreCase));

        var heloSpfRecords = await serverHelloTask.ConfigureAwait(false);
        var heloSpfTxt = heloSpfRecords.FirstOrDefault(x => x.StartsWith("v=spf1", StringComparison.OrdinalIgnoreCase));

        var dmarcRecords = await dmarcTask.ConfigureAwait(false);
        var dmarcTxt = dmarcRecords.FirstOrDefault(x => x.StartsWith("v=DMARC1", StringComparison.OrdinalIgnoreCase));

        var stsRecords = await stsTask.ConfigureAwait(false);
        var stsTxt = stsRecords.FirstOrDefault(x => x.StartsWith("v=STSv1", StringComparison.OrdinalIgnoreCase));

        var tlsRptRecords = await tlsRptTask.ConfigureAwait(false);
        var tlsRptTxt = tlsRptRecords.FirstOrDefault(x => x.StartsWith("v=TLSRPTv1", StringComparison.OrdinalIgnoreCase));

        var bimiRecords = await bimiTask.ConfigureAwait(false);
        var bimiTxt = bimiRecords.FirstOrDefault(x => x.StartsWith("v=BIMI1", StringComparison.OrdinalIgnoreCase));

        var rsaRecords = await dkimRsaTask.ConfigureAwait(false);
        var edRecords = await dkimEdTask.ConfigureAwait(false);
        // A DKIM TXT is accepted if it contains "v=DKIM1" or "p=" anywhere, ignoring case.
        var dkimTxt = rsaRecords.FirstOrDefault(x => x.Contains("v=DKIM1", StringComparison.OrdinalIgnoreCase) || x.Contains("p=", StringComparison.OrdinalIgnoreCase));
        var dkimEdTxt = edRecords.FirstOrDefault(x => x.Contains("v=DKIM1", StringComparison.OrdinalIgnoreCase) || x.Contains("p=", StringComparison.OrdinalIgnoreCase));

        var tlsaDnsRecords = await tlsaDnsRecTask.ConfigureAwait(false);
        var tlsaCurrentRecord = tlsaDnsRecords.FirstOrDefault();

        // Autodiscover SRV validation
        var srvAutodiscoverRecords = await srvAutodiscoverTask.ConfigureAwait(false);
        var srvImapsRecords = await srvImapsTask.ConfigureAwait(false);
        var srvSubmissionRecords = await srvSubmissionTask.ConfigureAwait(false);
        var srvJmapRecords = await srvJmapTask.ConfigureAwait(false);
        var srvCaldavsRecords = await srvCaldavsTask.ConfigureAwait(false);
        var srvCarddavsRecords = await srvCarddavsTask.ConfigureAwait(false);

        // CAA nach Zone
        var caaRecords = await caaZoneTask.ConfigureAwait(false);

        // Placeholder text is used when no IPv4 is known. The reverse name is null in that case,
        // so the PTR row shows a generic host and the zone file omits the PTR hint.
        var ipv4Display = !string.IsNullOrEmpty(serverIpPrimary) ? serverIpPrimary : "<Server-IPv4>";
        var reverseArpaName = BuildReverseArpaName(serverIpPrimary);

        var records = new List<TlsDnsAdvisorRecordDto>();

        // 2.1 Server Identity & Routing (IPv4 & IPv6)
        var mxPointsToServer = mxRecords.Any(m => m.EndsWith(" " + serverHost, StringComparison.OrdinalIgnoreCase) || m.Equals(serverHost, StringComparison.OrdinalIgnoreCase));
        // MX answers are formatted as "preference exchange", so a match needs the exchange to
        // follow a space and equal the server host, e.g. "10 mail.example.org". Any other MX gives
        // "mismatch"; no MX gives "missing".
        records.Add(new TlsDnsAdvisorRecordDto("routing", "MX", zone, $"10 {serverHost}.", "mx", true, !runLiveDns ? "unchecked" : mxPointsToServer ? "ok" : mxRecords.Count > 0 ? "mismatch" : "missing", mxRecords.Count > 0 ? string.Join(", ", mxRecords) : null));
        // A row status: "ok" with any public IPv4, "mismatch" when only private addresses resolved
        // (they are shown with a split-DNS note), and "missing" otherwise.
        records.Add(new TlsDnsAdvisorRecordDto("routing", "A", serverHost, ipv4Display, "a_mail", true, !runLiveDns ? "unchecked" : v4Strings.Count > 0 ? "ok" : localIpStrings.Count > 0 ? "mismatch" : "missing", v4Strings.Count > 0 ? string.Join(", ", v4Strings) : localIpStrings.Count > 0 ? string.Join(", ", localIpStrings) + " (Split-DNS / privat)" : null));
        if (!string.IsNullOrEmpty(serverIpv6))
        {
            // The AAAA row exists only when an IPv6 address was found, so its live status is "ok"
            // whenever live DNS ran. It is not marked required.
            records.Add(new TlsDnsAdvisorRecordDto("routing", "AAAA", serverHost, serverIpv6, "aaaa_mail", false, !runLiveDns ? "unchecked" : "ok", string.Join(", ", v6Strings)));
        }
        // PTR status: "ok" when ptrOk holds, "mismatch" when some PTR name exists, and "missing"
        // when none does.
        records.Add(new TlsDnsAdvisorRecordDto("routing", "PTR", reverseArpaName ?? "<Reverse-IP>.in-addr.arpa", $"{serverHost}.", "ptr_ipv4", true, !runLiveDns ? "unchecked" : ptrOk ? "ok" : !string.IsNullOrEmpty(forwardMatch) ? "mismatch" : "missing", forwardMatch));

        // Webmail- und Discovery-Hostnamen (CNAME auf den Server)
        foreach (var webmailHost in webmailHostSnapshot)
        {
            // A webmail host equal to the server host is skipped, because the A row already covers
            // it.
            if (!webmailHost.Equals(serverHost, StringComparison.OrdinalIgnoreCase))
            {
                AddSubdomainAsDnsRecord(records, subdomainChecks, webmailHost, "routing", "webmail_cname", true, runLiveDns);
            }
        }
        // The discovery CNAME rows are optional, and they are added only when the host exists
        // among the subdomain checks.
        AddSubdomainAsDnsRecord(records, subdomainChecks, "autodiscover." + zone, "discovery", "autodiscover_cname", false, runLiveDns);
        AddSubdomainAsDnsRecord(records, subdomainChecks, "autoconfig." + zone, "discovery", "autoconfig_cname", false, runLiveDns);

        // 2.2 Auto-Discovery & Configuration (SRV RFC 6186 / 6764)
        records.Add(BuildSrvRecord("_autodiscover._tcp." + zone, $"0 1 443 {serverHost}.", serverHost, 443, "srv_autodiscover", srvAutodiscoverRecords, runLiveDns));
        // Each expected SRV value is priority 0, weight 1, the service port and the server host
        // with a trailing dot.
        records.Add(BuildSrvRecord("_imaps._tcp." + zone, $"0 1 993 {serverHost}.", serverHost, 993, "srv_imaps", srvImapsRecords, runLiveDns));
        records.Add(BuildSrvRecord("_submission._tcp." + zone, $"0 1 465 {serverHost}.", serverHost, 465, "srv_submission", srvSubmissionRecords, runLiveDns));
        records.Add(BuildSrvRecord("_jmap._tcp." + zone, $"0 1 443 {serverHost}.", serverHost, 443, "srv_jmap", srvJmapRecords, runLiveDns));
        records.Add(BuildSrvRecord("_caldavs._tcp." + zone, $"0 1 443 {serverHost}.", serverHost, 443, "srv_caldavs", srvCaldavsRecords, runLiveDns));
        records.Add(BuildSrvRecord("_carddavs._tcp." + zone, $"0 1 443 {serverHost}.", serverHost, 443, "srv_carddavs", srvCarddavsRecords, runLiveDns));

        // Haupt-SPF: v=spf1 mx [ip4:<v4>] [ip6:<v6>] (oder "a") [a:<Cluster-Hosts, max. 5, ohne MX-Hosts>] -all
        var ipSpfSource = !string.IsNullOrEmpty(serverIpPrimary) && !string.IsNullOrEmpty(serverIpv6)
            ? $"ip4:{serverIpPrimary} ip6:{serverIpv6}"
            : !string.IsNullOrEmpty(serverIpPrimary) ? $"ip4:{serverIpPrimary}"
            : !string.IsNullOrEmpty(serverIpv6) ? $"ip6:{serverIpv6}"
            : "a";
        // Exchange names are taken as the last space-separated word of each MX answer, without a
        // trailing dot. Cluster hosts already covered by the mx mechanism are then not repeated as
        // a: terms.
        var mxHostNames = mxRecords
            .Select(m => m.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.TrimEnd('.') ?? string.Empty)
            .ToList();
        var clusterSpfList = string.Concat(nodeHeloHosts
            .Where(h => !mxHostNames.Contains(h, StringComparer.OrdinalIgnoreCase))
            .Take(5)
            .Select(h => " a:" + h));
        var spfRecommended = $"v=spf1 mx {ipSpfSource}{clusterSpfList} -all";
        // The zone SPF row is "ok" when any v=spf1 TXT exists. Its mechanisms are not compared
        // with the recommended value.
        records.Add(new TlsDnsAdvisorRecordDto("auth", "TXT", zone, spfRecommended, "spf_root", true, !runLiveDns ? "unchecked" : !string.IsNullOrEmpty(spfTxt) ? "ok" : "missing", spfTxt));

        // HELO-SPF des Hostnamens selbst (RFC 7208 § 2.3)
        if (!serverHost.Equals(zone, StringComparison.OrdinalIgnoreCase))
        {
            // The HELO-SPF row for the server host is written only when the host differs from the
            // zone apex, as in the zone file.
            records.Add(new TlsDnsAdvisorRecordDto("auth", "TXT", serverHost, "v=spf1 a -all", "spf_helo", true, !runLiveDns ? "unchecked" : !string.IsNullOrEmpty(heloSpfTxt) ? "ok" : "missing", heloSpfTxt));
        }

        // HELO-SPF für alle anderen autorisierten Cluster-Node Hostnamen.
        foreach (var heloHost in nodeHeloHosts)
        {
            // The await completes at once, because these tasks started when the dictionary was
            // built. Each cluster host gets its own required HELO-SPF row.
            var hDnsTxt = await heloHostTxtTasks[heloHost].ConfigureAwait(false);
            var hSpf = hDnsTxt.FirstOrDefault(x => x.StartsWith("v=spf1", StringComparison.OrdinalIgnoreCase));
            records.Add(new TlsDnsAdvisorRecordDto("auth", "TXT", heloHost, "v=spf1 a -all", "spf_helo", true, !runLiveDns ? "unchecked" : !string.IsNullOrEmpty(hSpf) ? "ok" : "missing", hSpf));
        }

        // 2.4 DKIM / DMARC / BIMI
        var dkimRsaRecommended = expectedRsaValue ?? "v=DKIM1; k=rsa; p=<RSA-2048-Schlüssel unter Domains -> Konfigurieren -> DKIM>";
        var includeRsa = signingMode == "rsa-sha256" || signingMode == "dual";
        var dkimRsaValid = !string.IsNullOrEmpty(dkimTxt) &&
                           (expectedRsaValue == null || NormalizeKey(dkimTxt) == NormalizeKey(expectedRsaValue));
        // Status order: "ok" when valid, "mismatch" when a record exists but differs, "missing"
        // when the signing mode uses this algorithm, otherwise "optional_unset".
        records.Add(new TlsDnsAdvisorRecordDto("auth", "TXT", rsaSelectorName, dkimRsaRecommended, "dkim", includeRsa, !runLiveDns ? "unchecked" : dkimRsaValid ? "ok" : !string.IsNullOrEmpty(dkimTxt) ? "mismatch" : includeRsa ? "missing" : "optional_unset", dkimTxt));

        var dkimEdRecommended = expectedEdValue ?? "v=DKIM1; k=ed25519; p=<Ed25519-Schlüssel unter Domains -> Konfigurieren -> DKIM>";
        // Ed25519 is required in "ed25519-sha256" and "dual" modes; otherwise its absence is only
        // "optional_unset".
        var includeEd = signingMode == "ed25519-sha256" || signingMode == "dual";
        var dkimEdValid = !string.IsNullOrEmpty(dkimEdTxt) &&
                          (expectedEdValue == null || NormalizeKey(dkimEdTxt) == NormalizeKey(expectedEdValue));
        records.Add(new TlsDnsAdvisorRecordDto("auth", "TXT", edSelectorName, dkimEdRecommended, "dkim_ed25519", includeEd, !runLiveDns ? "unchecked" : dkimEdValid ? "ok" : !string.IsNullOrEmpty(dkimEdTxt) ? "mismatch" : includeEd ? "missing" : "optional_unset", dkimEdTxt));

        // This is the recommended DMARC value. It is also written into the zone file with the same
        // postmaster address as TLS-RPT.
        var dmarcRec = $"v=DMARC1; p=quarantine; adkim=s; aspf=s; rua=mailto:{currentPostmaster}; pct=100";
        // Any DMARC record containing "p=quarantine" or "p=reject" counts as "ok". Other published
        // policies give "mismatch".
        var dmarcOk = !string.IsNullOrEmpty(dmarcTxt) && (dmarcTxt.Contains("p=quarantine", StringComparison.OrdinalIgnoreCase) || dmarcTxt.Contains("p=reject", StringComparison.OrdinalIgnoreCase));
        records.Add(new TlsDnsAdvisorRecordDto("auth", "TXT", "_dmarc." + zone, dmarcRec, "dmarc", true, !runLiveDns ? "unchecked" : dmarcOk ? "ok" : !string.IsNullOrEmpty(dmarcTxt) ? "mismatch" : "missing", dmarcTxt));

        // BIMI is optional. Any v=BIMI1 record is "ok" without comparing it to the built value.
        records.Add(new TlsDnsAdvisorRecordDto("auth", "TXT", bimiSelectorName, bimiRecord, "bimi", false, !runLiveDns ? "unchecked" : !string.IsNullOrEmpty(bimiTxt) ? "ok" : "optional_unset", bimiTxt));


        // 2.5 MTA-STS / DANE / TLS-RPT
        AddSubdomainAsDnsRecord(records, subdomainChecks, "mta-sts." + zone, "transport", "mta_sts_cname", false, runLiveDns);
        // MTA-STS TXT and TLSA must equal the expected values after NormalizeKey. TLS-RPT only
        // needs a v=TLSRPTv1 record to exist.
        var stsTxtOk = !string.IsNullOrEmpty(stsTxt) && NormalizeKey(stsTxt) == NormalizeKey(stsTxtRecord);
        records.Add(new TlsDnsAdvisorRecordDto("transport", "TXT", stsTxtName, stsTxtRecord, "mta_sts_txt", false, !runLiveDns ? "unchecked" : stsTxtOk ? "ok" : !string.IsNullOrEmpty(stsTxt) ? "mismatch" : "optional_unset", stsTxt));
        records.Add(new TlsDnsAdvisorRecordDto("transport", "TXT", tlsRptName, tlsRptRecord, "tls_rpt", false, !runLiveDns ? "unchecked" : !string.IsNullOrEmpty(tlsRptTxt) ? "ok" : "optional_unset", tlsRptTxt));

        var tlsaOk = !string.IsNullOrEmpty(tlsaCurrentRecord) && NormalizeKey(tlsaCurrentRecord) == NormalizeKey(tlsaRecord);
        records.Add(new TlsDnsAdvisorRecordDto("transport", "TLSA", tlsaName, tlsaRecord, "dane_tlsa", false, !runLiveDns ? "unchecked" : tlsaOk ? "ok" : !string.IsNullOrEmpty(tlsaCurrentRecord) ? "mismatch" : "optional_unset", tlsaCurrentRecord));

        // Let's Encrypt CAA
        var caaOk = caaRecords.Count == 0 || caaRecords.Any(c => c.Contains("letsencrypt.org", StringComparison.OrdinalIgnoreCase));
        // No CAA at all gives "optional_unset". When CAA records exist, "ok" needs at least one
        // that mentions letsencrypt.org; otherwise the status is "mismatch".
        records.Add(new TlsDnsAdvisorRecordDto("transport", "CAA", zone, "0 issue \"letsencrypt.org\"", "caa_le", false, !runLiveDns ? "unchecked" : caaRecords.Count > 0 ? (caaOk ? "ok" : "mismatch") : "optional_unset", caaRecords.Count > 0 ? string.Join(", ", caaRecords) : null));

        // Zone File Builder
        var zoneContent = BuildBindZoneFile(
            zoneName: zone,
            serverHost: serverHost,
            ipv4: ipv4Display,
            ipv6: serverIpv6,
            ptrArpa4: reverseArpaName,
            spf: spfRecommended,
            dkimRsaHost: rsaSelectorName,
            dkimRsaVal: dkimRsaRecommended,
            dkimEdHost: edSelectorName,
            dkimEdVal: dkimEdRecommended,
            dmarcVal: dmarcRec,
            bimiHost: bimiSelectorName,
            bimiVal: bimiRecord,
            mtaStsVal: stsTxtRecord,
            tlsRptVal: tlsRptRecord,
            daneDnsName: tlsaName,
            daneDnsVal: tlsaRecord,
            webmailHosts: webmailHostSnapshot,
            nodeHeloHosts: nodeHeloHosts
        );

        // Domain options for UI select dropdown
        var domainOptions = activeDomains.Select(d => new TlsAdvisorDomainOptionDto(d.Id, d.Name, d.PrimaryDomainId.HasValue)).ToList();

        // Argument order follows the DTO's positional constructor. The last flag reports whether
        // any query was answered by an authoritative server. It is read with Volatile because
        // concurrent lookups increment it.
        return new TlsAndDnsAdvisorResponseDto(
            DateTimeOffset.UtcNow,
            runLiveDns,
            serverHost,
            v4Strings,
            v6Strings,
            forwardMatch,
            ptrOk,
            dnssecActive,
            zone,
            domainOptions,
            missingActive,
            recommendedSans,
            missingActive,
            autoConfiguredSans,
            subdomainChecks,
            records,
            zoneContent,
            wildcardPointsToServer,
            authorizedMailIps,
            _webmailHosts.GetAll(),
            dnsMode,
            dnsCtx.RecursiveResolvers.Select(SharedDnsLookup.FormatEndpoint).ToArray(),
            dnsCtx.PrimaryAuthoritativeNsNames,
            Volatile.Read(ref dnsCtx.UsedAuthoritativeCount) > 0
        );
    }

    /// <summary>
    /// Builds the candidate host list in priority order. First the server host as an A record; then
    /// autodiscover, autoconfig and mta-sts; then the registered webmail hosts; and last the
    /// optional webmail., mail., imap. and smtp. aliases. Because AddIfDistinct skips names already
    /// present, the first role wins. Example: a registered webmail host "mail.example.org" stays
    /// recommended and selected, and the later optional mail. entry is dropped.
    /// </summary>
    private static List<SubSpec> BuildSubdomainSpecs(string serverHost, string domain, string primaryIpv4, IReadOnlyList<string> webmailHosts)
    {
        // Without a known IPv4, the A record value is placeholder text.
        var ipFallback = string.IsNullOrEmpty(primaryIpv4) ? "<Server-IPv4>" : primaryIpv4;

        var specs = new List<SubSpec>
            {
                new SubSpec(
                    Host: serverHost,
                    RoleKey: "primary_mail",
                    Tier: "required",
                    RecordType: "A",
                    RecordValue: ipFallback,
                    Protocols: "SMTPS (465), STARTTLS (25/587), IMAPS (993), Sieve (4190), HTTPS Webmail / Admin / JMAP / CalDAV / CardDAV / ActiveSync® (443)",
                    DefaultSelected: true)
            };

        // Each added alias is a CNAME to the server host with a trailing dot. If the server host
        // itself matches an alias name, that alias is skipped and the host keeps its primary_mail
        // A entry.
        void AddIfDistinct(string sub, string roleKey, string tier, string protos, bool defSel)
        {
            if (specs.Any(x => x.Host.Equals(sub, StringComparison.OrdinalIgnoreCase))) return;
            specs.Add(new SubSpec(
                Host: sub,
                RoleKey: roleKey,
                Tier: tier,
                RecordType: "CNAME",
                RecordValue: serverHost + ".",
                Protocols: protos,
                DefaultSelected: defSel));
        }

        AddIfDistinct("autodiscover." + domain, "autodiscover", "recommended", "Outlook®, Windows®, iOS® & Android™ ActiveSync® (/autodiscover/autodiscover.xml & .json via HTTPS 443)", true);
        AddIfDistinct("autoconfig." + domain, "autoconfig", "recommended", "Thunderbird® (Desktop & Android™), K-9 Mail, FairEmail (/mail/config-v1.1.xml via HTTPS 443)", true);
        AddIfDistinct("mta-sts." + domain, "mta_sts", "recommended", "RFC 8461 Inbound TLS Enforcement (/.well-known/mta-sts.txt via HTTPS 443)", true);

        // Registrierte Webmail-Hostnamen
        foreach (var dh in webmailHosts)
        {
            AddIfDistinct(dh, "webmail", "recommended", "Webmail-PWA unter eigenem Hostnamen (HTTPS 443)", true);
        }

        AddIfDistinct("webmail." + domain, "webmail", "optional", "Dedizierte Webmail-PWA-URL (HTTPS 443)", false);
        AddIfDistinct("mail." + domain, "webmail", "optional", "Webmail-PWA unter mail.<domain> (HTTPS 443)", false);
        AddIfDistinct("imap." + domain, "imap_alias", "optional", "Klassischer IMAP-Hostname für manuelle Client-Einrichtung (Port 993 SSL/TLS)", false);
        AddIfDistinct("smtp." + domain, "smtp_alias", "optional", "Klassischer SMTP-Hostname für manuelle Client-Einrichtung (Port 465 SSL / 587 STARTTLS)", false);

        return specs;
    }

    /// <summary>
    /// Turns a subdomain check into a record row; a host missing from the checks adds nothing.
    /// Status is "unchecked" without live DNS, "ok" when the host reaches the server, and
    /// "mismatch" when it resolves elsewhere. Otherwise it is "missing" for required rows and
    /// "optional_unset" for the rest. The live value prefers the CNAME over addresses.
    /// </summary>
    private static void AddSubdomainAsDnsRecord(
        List<TlsDnsAdvisorRecordDto> records,
        List<TlsSanSubdomainCheckDto> subs,
        string host,
        string category,
        string purposeKey,
        bool required,
        bool runLiveDns)
    {
        var s = subs.FirstOrDefault(x => x.Host.Equals(host, StringComparison.OrdinalIgnoreCase));
        if (s is null) return;

        var status = !runLiveDns ? "unchecked" : s.PointsToMailServer ? "ok" : s.DnsStatus == "mismatch" ? "mismatch" : required ? "missing" : "optional_unset";
        var liveDescription = !string.IsNullOrEmpty(s.ResolvedCname) ? $"CNAME {s.ResolvedCname}" : (s.ResolvedIps.Count > 0 ? $"A {string.Join(", ", s.ResolvedIps)}" : null);
        records.Add(new TlsDnsAdvisorRecordDto(
            Category: category,
            Type: s.RecordType,
            Host: s.Host,
            Value: s.RecordValue,
            PurposeKey: purposeKey,
            Required: required,
            LiveStatus: status,
            LiveValue: liveDescription));
    }

    /// <summary>
    /// SRV answers are formatted as "priority weight port target". "ok" needs the expected port as
    /// a space-delimited field and a target ending with the server host, e.g. "0 1 993
    /// mail.example.org" for port 993. Any other SRV answer gives "mismatch", and SRV rows are
    /// never required.
    /// </summary>
    private static TlsDnsAdvisorRecordDto BuildSrvRecord(string srvName, string expectedVal, string serverHost, int expectedPort, string purposeKey, IReadOnlyList<string> liveSrv, bool runLiveDns)
    {
        var checkOk = liveSrv.Any(s => s.Contains($" {expectedPort} ", StringComparison.Ordinal) && s.EndsWith(serverHost, StringComparison.OrdinalIgnoreCase));
        var status = !runLiveDns ? "unchecked" : checkOk ? "ok" : liveSrv.Count > 0 ? "mismatch" : "optional_unset";
        return new TlsDnsAdvisorRecordDto("discovery", "SRV", srvName, expectedVal, purposeKey, false, status, liveSrv.Count > 0 ? string.Join(" | ", liveSrv) : null);
    }

    /// <summary>
    /// Writes a BIND zone text with $ORIGIN set to the zone, so the apex ("@") and in-zone labels
    /// use short relative names. Names that may lie outside the zone (server host, webmail, DKIM,
    /// BIMI, TLSA and cluster hosts) are written fully qualified with a trailing dot. Values are
    /// inserted as given, including placeholder text when keys or addresses are unknown.
    /// </summary>
    private static string BuildBindZoneFile(
        string zoneName,
        string serverHost,
        string ipv4,
        string? ipv6,
        string? ptrArpa4,
        string spf,
        string dkimRsaHost,
        string dkimRsaVal,
        string dkimEdHost,
        string dkimEdVal,
        string dmarcVal,
        string bimiHost,
        string bimiVal,
        string mtaStsVal,
        string tlsRptVal,
        string daneDnsName,
        string daneDnsVal,
        IReadOnlyList<string> webmailHosts,
        IReadOnlyList<string>? nodeHeloHosts = null)
    {
        var sb = new StringBuilder(2048);
        sb.AppendLine($"; evribex Complete Mail, Autodiscover, Groupware & Security DNS Zone for {zoneName}");
        sb.AppendLine($"$ORIGIN {zoneName}.");
        sb.AppendLine("$TTL 3600");
        sb.AppendLine();

        sb.AppendLine("; 1. Primary Mail Host & Inbound MX");
        sb.AppendLine($"@                         IN MX    10 {serverHost}.");
        // ipv4 may be the "<Server-IPv4>" placeholder when no address was found.
        sb.AppendLine($"{serverHost}.              IN A     {ipv4}");
        if (!string.IsNullOrEmpty(ipv6))
        {
            sb.AppendLine($"{serverHost}.              IN AAAA  {ipv6}");
        }

        // Webmail hosts equal to the server host are left out, because the A line above already
        // covers them.
        foreach (var domain in webmailHosts.Where(h => !h.Equals(serverHost, StringComparison.OrdinalIgnoreCase)))
        {
            sb.AppendLine($"{domain}.              IN CNAME {serverHost}.   ; Webmail");
        }
        sb.AppendLine();

        sb.AppendLine("; 2. Autodiscover (Outlook/ActiveSync), Autoconfig (Thunderbird) & RFC 6186 / 6764 SRV");
        sb.AppendLine($"autodiscover              IN CNAME {serverHost}.");
        sb.AppendLine($"autoconfig                IN CNAME {serverHost}.");
        sb.AppendLine($"_autodiscover._tcp        IN SRV   0 1 443 {serverHost}.");
        sb.AppendLine($"_imaps._tcp               IN SRV   0 1 993 {serverHost}.");
        sb.AppendLine($"_submission._tcp          IN SRV   0 1 465 {serverHost}.");
        sb.AppendLine($"_jmap._tcp                IN SRV   0 1 443 {serverHost}.");
        sb.AppendLine($"_caldavs._tcp             IN SRV   0 1 443 {serverHost}.");
        sb.AppendLine($"_carddavs._tcp            IN SRV   0 1 443 {serverHost}.");
        sb.AppendLine();

        sb.AppendLine("; 3. SPF, HELO-SPF (RFC 7208 § 2.3), DKIM, DMARC & BIMI");
        sb.AppendLine($"@                         IN TXT   \"{spf}\"");
        // The HELO-SPF line is written only when the server host differs from the zone apex, as
        // the advisor rows do.
        if (!serverHost.Equals(zoneName, StringComparison.OrdinalIgnoreCase))
        {
            sb.AppendLine($"{serverHost}.              IN TXT   \"v=spf1 a -all\"");
        }
        // A null cluster list is treated as empty.
        foreach (var heloHost in nodeHeloHosts ?? [])
        {
            sb.AppendLine($"{heloHost}.              IN TXT   \"v=spf1 a -all\"   ; HELO-SPF of cluster node (A/AAAA + PTR must point to this name)");
        }
        sb.AppendLine($"{dkimRsaHost}. IN TXT   \"{dkimRsaVal}\"");
        sb.AppendLine($"{dkimEdHost}. IN TXT   \"{dkimEdVal}\"");
        sb.AppendLine($"_dmarc                    IN TXT   \"{dmarcVal}\"");
        sb.AppendLine($"{bimiHost}. IN TXT   \"{bimiVal}\"");
        sb.AppendLine();

        sb.AppendLine("; 4. MTA-STS, SMTP TLS-RPT, DANE TLSA 3 1 1 (requires DNSSEC) & Let's Encrypt CAA");
        sb.AppendLine($"mta-sts                   IN CNAME {serverHost}.");
        sb.AppendLine($"_mta-sts                  IN TXT   \"{mtaStsVal}\"");
        sb.AppendLine($"_smtp._tls                IN TXT   \"{tlsRptVal}\"");
        sb.AppendLine($"{daneDnsName}. IN TLSA  {daneDnsVal}");
        sb.AppendLine("@                         IN CAA   0 issue \"letsencrypt.org\"");

        // The PTR is written only as a comment, because it belongs in the reverse zone and not in
        // this one.
        if (!string.IsNullOrEmpty(ptrArpa4))
        {
            sb.AppendLine();
            sb.AppendLine($"; Reverse DNS (set in your server/cloud provider IP panel): {ptrArpa4}. IN PTR {serverHost}.");
        }

        // TrimEnd removes the final line break added by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Returns the last two labels, e.g. "a.b.example.org" gives "example.org". A name with fewer
    /// than two labels comes back unchanged, so "localhost" stays without a dot, which turns live
    /// DNS off by default.
    /// </summary>
    private static string ExtractBaseDomainFromHost(string host)
    {
        var parts = host.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) return host;
        return parts[^2] + "." + parts[^1];
    }

    /// <summary>
    /// Counts a certificate as self-signed when its subject and issuer names are equal, ignoring
    /// case.
    /// </summary>
    private static bool IsSelfSigned(X509Certificate2 cert) => string.Equals(cert.Subject, cert.Issuer, StringComparison.OrdinalIgnoreCase);

    private static string? BuildReverseArpaName(string ipv4)
    {
        if (!IPAddress.TryParse(ipv4, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork) return null;
        var b = ip.GetAddressBytes();
        return $"{b[3]}.{b[2]}.{b[1]}.{b[0]}.in-addr.arpa";
    }

    /// <summary>
    /// Returns true only for addresses that are reachable on the public internet: excludes loopback,
    /// RFC 1918, CGN, link-local, multicast/reserved, unique-local IPv6 and IPv4-mapped variants of these.
    /// </summary>
    public static bool IsPublicRoutableIp(string? ipText)
        => !string.IsNullOrWhiteSpace(ipText) && IPAddress.TryParse(ipText.Trim(), out var ip) && IsPublicRoutableIp(ip);

    public static bool IsPublicRoutableIp(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6)
        {
            ip = ip.MapToIPv4();
        }

        if (IPAddress.IsLoopback(ip))
        {
            return false;
        }

        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            if (b[0] == 0) return false;                                            // 0.0.0.0/8 this network
            if (b[0] == 10) return false;                                           // 10.0.0.0/8 RFC 1918
            if (b[0] == 127) return false;                                          // 127.0.0.0/8 loopback
            if (b[0] == 100 && (b[1] & 0xC0) == 0x40) return false;                 // 100.64.0.0/10 shared (CGN)
            if (b[0] == 169 && b[1] == 254) return false;                           // 169.254.0.0/16 link-local
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return false;              // 172.16.0.0/12 RFC 1918
            if (b[0] == 192 && b[1] == 168) return false;                           // 192.168.0.0/16 RFC 1918
            if (b[0] >= 224) return false;                                          // 224.0.0.0/4 multicast + reserved + broadcast
            return true;
        }

        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            if (ip.Equals(IPAddress.IPv6Any) || ip.IsIPv6LinkLocal || ip.IsIPv6Multicast || ip.IsIPv6SiteLocal) return false;
            var b = ip.GetAddressBytes();
            // Masking off the low bit matches first bytes 0xFC and 0xFD, which is the fc00::/7
            // block.
            if ((b[0] & 0xFE) == 0xFC) return false; // fc00::/7 unique local
            return true;
        }

        return false;
    }

    /// <summary>
    /// Erkennt Hostnamen bzw. Domains unter reservierten oder nur intern genutzten TLDs,
    /// für die keine öffentliche DNS-Auflösung erwartet wird.
    /// </summary>
    private static bool IsReservedNonPublicTld(string hostOrDomain)
    {
        // Input is trimmed, stripped of a trailing dot and lowered, so "Host.LAN." matches .lan. A
        // bare label such as "lan" has no leading dot and does not match.
        var host = hostOrDomain.Trim().TrimEnd('.').ToLowerInvariant();

        return host.EndsWith(".test", StringComparison.Ordinal)
            || host.EndsWith(".localhost", StringComparison.Ordinal)
            || host.EndsWith(".local", StringComparison.Ordinal)
            || host.EndsWith(".invalid", StringComparison.Ordinal)
            || host.EndsWith(".internal", StringComparison.Ordinal)
            || host.EndsWith(".lan", StringComparison.Ordinal)
            || host.EndsWith(".home", StringComparison.Ordinal)
            || host.EndsWith(".corp", StringComparison.Ordinal);
    }

    /// <summary>
    /// Tries the given resolvers first. Only when no endpoint is found and public fallback is
    /// allowed does it retry through the public fallback resolvers. The retry is skipped when the
    /// given list has the same count and every entry is a public resolver. Empty arrays mean the
    /// zone gets no authoritative routing.
    /// </summary>
    private static async Task<(IReadOnlyList<string> NsNames, IReadOnlyList<IPEndPoint> Endpoints)> DiscoverZoneAuthoritativeAsync(
        string zone,
        IReadOnlyList<IPEndPoint> recursiveResolvers,
        bool allowPublicFallback,
        CancellationToken ct)
    {
        var (nsNames, endpoints) = await DiscoverZoneAuthoritativeCoreAsync(zone, recursiveResolvers, ct).ConfigureAwait(false);
        if (endpoints.Count > 0)
        {
            return (nsNames, endpoints);
        }

        if (allowPublicFallback)
        {
            var pubResolvers = SharedDnsLookup.GetPublicFallbackResolvers();
            var alreadyPublic = recursiveResolvers.Count == pubResolvers.Count &&
                                recursiveResolvers.All(r => pubResolvers.Any(p => p.Equals(r)));
            if (!alreadyPublic)
            {
                return await DiscoverZoneAuthoritativeCoreAsync(zone, pubResolvers, ct).ConfigureAwait(false);
            }
        }

        return (Array.Empty<string>(), Array.Empty<IPEndPoint>());
    }

    /// <summary>
    /// Asks the recursive resolvers for the zone's NS set and keeps the first two distinct dotted
    /// names. It resolves both names to A and AAAA at the same time and returns up to four public
    /// addresses on port 53, IPv4 first. Example: ns1 and ns2, each with one IPv4 and one IPv6,
    /// give ns1-v4, ns2-v4, ns1-v6, ns2-v6. If no public address results, both lists come back
    /// empty.
    /// </summary>
    private static async Task<(IReadOnlyList<string> NsNames, IReadOnlyList<IPEndPoint> Endpoints)> DiscoverZoneAuthoritativeCoreAsync(
        string zone,
        IReadOnlyList<IPEndPoint> recursiveResolvers,
        CancellationToken ct)
    {
        const int maxEndpoints = 4;

        // A blank or dotless zone, or an empty resolver list, returns empty lists without sending
        // any query.
        if (string.IsNullOrWhiteSpace(zone) || !zone.Contains('.') || recursiveResolvers.Count == 0)
        {
            return (Array.Empty<string>(), Array.Empty<IPEndPoint>());
        }

        var (_, nsRecords, _) = await QueryResolversAsync(zone, (ushort)QType.NS, recursiveResolvers, recursionDesired: true, requireAuthoritative: false, ct).ConfigureAwait(false);
        var nsNames = nsRecords
            .Select(n => n.Trim().TrimEnd('.').ToLowerInvariant())
            .Where(n => n.Contains('.'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(2)
            .ToArray();
        if (nsNames.Length == 0)
        {
            return (Array.Empty<string>(), Array.Empty<IPEndPoint>());
        }

        // A and AAAA lookups for both names start together. CollectAsync then reads them in order,
        // so IPv4 endpoints come before IPv6 ones.
        var v4Tasks = nsNames.Select(ns => QueryResolversAsync(ns, (ushort)QType.A, recursiveResolvers, true, false, ct)).ToArray();
        var v6Tasks = nsNames.Select(ns => QueryResolversAsync(ns, (ushort)QType.AAAA, recursiveResolvers, true, false, ct)).ToArray();
        await Task.WhenAll(v4Tasks.Concat(v6Tasks)).ConfigureAwait(false);

        var endpoints = new List<IPEndPoint>(maxEndpoints);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Adds each parsed public address once, compared by its text form, until the cap of four
        // is reached. The inner break stops the current address list; the outer check stops
        // reading further tasks.
        async Task CollectAsync(IEnumerable<Task<(bool AuthenticData, IReadOnlyList<string> Records, bool Answered)>> tasks)
        {
            foreach (var task in tasks)
            {
                var (_, addresses, _) = await task.ConfigureAwait(false);
                foreach (var addressText in addresses)
                {
                    if (IPAddress.TryParse(addressText, out var address) && IsPublicRoutableIp(address) && seen.Add(address.ToString()))
                    {
                        endpoints.Add(new IPEndPoint(address, 53));
                        if (endpoints.Count >= maxEndpoints) break;
                    }
                }
                if (endpoints.Count >= maxEndpoints) break;
            }
        }

        await CollectAsync(v4Tasks).ConfigureAwait(false);
        if (endpoints.Count < maxEndpoints)
        {
            await CollectAsync(v6Tasks).ConfigureAwait(false);
        }

        if (endpoints.Count == 0)
        {
            return (Array.Empty<string>(), Array.Empty<IPEndPoint>());
        }
        return (nsNames, endpoints);
    }

    /// <summary>
    /// Queries CNAME, A and AAAA for the host in parallel, preferring authoritative servers. If
    /// only a CNAME came back, its target is resolved once more, one level deep and no further. The
    /// address lists are deduplicated by text, and the first CNAME is returned as it is.
    /// </summary>
    private static async Task<(IReadOnlyList<string> V4, IReadOnlyList<string> V6, string? Cname)> ResolveHostDnsAsync(string host, AdvisorDnsContext ctx, CancellationToken ct)
    {
        var cnameTask = QueryWithMetaAsync(host, (ushort)QType.CNAME, ctx, true, ct);
        var aTask = QueryWithMetaAsync(host, (ushort)QType.A, ctx, true, ct);
        var aaaaTask = QueryWithMetaAsync(host, (ushort)QType.AAAA, ctx, true, ct);
        await Task.WhenAll(cnameTask, aTask, aaaaTask).ConfigureAwait(false);

        var (_, cnameRecs, cnameAnswered) = await cnameTask.ConfigureAwait(false);
        var (_, aRecs, aAnswered) = await aTask.ConfigureAwait(false);
        var (_, aaaaRecs, aaaaAnswered) = await aaaaTask.ConfigureAwait(false);

        var cname = cnameRecs.FirstOrDefault();
        var v4 = aRecs.ToList();
        var v6 = aaaaRecs.ToList();

        // Chasing is skipped when the CNAME names the host itself.
        if (!string.IsNullOrEmpty(cname) && v4.Count == 0 && v6.Count == 0 && !cname.Equals(host, StringComparison.OrdinalIgnoreCase))
        {
            var targetATask = QueryRecordsAsync(cname, (ushort)QType.A, ctx, ct);
            var targetAaaaTask = QueryRecordsAsync(cname, (ushort)QType.AAAA, ctx, ct);
            await Task.WhenAll(targetATask, targetAaaaTask).ConfigureAwait(false);
            v4.AddRange(await targetATask.ConfigureAwait(false));
            v6.AddRange(await targetAaaaTask.ConfigureAwait(false));
        }

        // Kein Resolver hat geantwortet: Betriebssystem-Auflösung als letzter Versuch.
        if (v4.Count == 0 && v6.Count == 0 && string.IsNullOrEmpty(cname) && !cnameAnswered && !aAnswered && !aaaaAnswered)
        {
            // The operating system resolver is tried only when no DNS server answered any of the
            // three queries. An NXDOMAIN counts as an answer and prevents this step. Any exception
            // here leaves the lists empty.
            try
            {
                var addresses = await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
                foreach (var address in addresses)
                {
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        v4.Add(address.ToString());
                    }
                    else if (address.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        v6.Add(address.ToString());
                    }
                }
            }
            catch
            {
            }
        }

        return (v4.Distinct().ToArray(), v6.Distinct().ToArray(), cname);
    }

    /// <summary>
    /// Builds the in-addr.arpa name and queries PTR through the recursive resolvers only. Names are
    /// trimmed of a trailing dot, empty ones are dropped, and duplicates are removed ignoring case.
    /// An IPv6 address gives an empty result.
    /// </summary>
    private static async Task<IReadOnlyList<string>> QueryPtrAsync(IPAddress ip, AdvisorDnsContext ctx, CancellationToken ct)
    {
        var arpaName = BuildReverseArpaName(ip.ToString());
        if (arpaName == null)
        {
            return Array.Empty<string>();
        }

        var (_, records, _) = await QueryWithMetaAsync(arpaName, (ushort)QType.PTR, ctx, false, ct).ConfigureAwait(false);
        return records
            .Select(x => x.Trim().TrimEnd('.'))
            .Where(x => !string.IsNullOrEmpty(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Asks the recursive resolvers first, since their reply carries the AD flag. If that brings
    /// neither AD nor a DNSKEY, the zone's authoritative servers are asked for DNSKEY. An answer
    /// there returns its records with AD always false and counts as authoritative use.
    /// </summary>
    private static async Task<(bool AuthenticData, IReadOnlyList<string> Records)> QueryDnssecStatusAsync(string domainName, AdvisorDnsContext ctx, CancellationToken ct)
    {
        var (authenticData, records, _) = await QueryWithMetaAsync(domainName, (ushort)QType.DNSKEY, ctx, false, ct).ConfigureAwait(false);
        if (authenticData || records.Count > 0)
        {
            return (authenticData, records);
        }

        var authEndpoints = ctx.GetAuthoritativeEndpointsFor(domainName);
        if (authEndpoints.Count > 0)
        {
            var (_, authRecords, answered) = await QueryResolversAsync(domainName, (ushort)QType.DNSKEY, authEndpoints, false, true, ct).ConfigureAwait(false);
            if (answered)
            {
                Interlocked.Increment(ref ctx.UsedAuthoritativeCount);
                return (false, authRecords);
            }
        }

        return (false, Array.Empty<string>());
    }

    /// <summary>
    /// Drops the AD and Answered values and prefers authoritative servers for names in a discovered
    /// zone.
    /// </summary>
    private static async Task<IReadOnlyList<string>> QueryRecordsAsync(string qname, ushort qtype, AdvisorDnsContext ctx, CancellationToken ct)
    {
        var (_, records, _) = await QueryWithMetaAsync(qname, qtype, ctx, true, ct).ConfigureAwait(false);
        return records;
    }

    /// <summary>
    /// For names inside the primary zone or the server host zone, this first sends a non-recursive
    /// query to the discovered authoritative servers and accepts only replies with the AA flag.
    /// Only when none of them answers does it fall back to the current recursive resolvers with
    /// recursion desired. Each authoritative answer increments UsedAuthoritativeCount atomically,
    /// since many queries run at once. Example: with example.org discovered, "_dmarc.example.org"
    /// goes authoritative first, while "other.net" goes straight to the recursive resolvers.
    /// </summary>
    private static async Task<(bool AuthenticData, IReadOnlyList<string> Records, bool Answered)> QueryWithMetaAsync(
        string qname,
        ushort qtype,
        AdvisorDnsContext ctx,
        bool preferAuthoritative,
        CancellationToken ct)
    {
        if (preferAuthoritative)
        {
            var authEndpoints = ctx.GetAuthoritativeEndpointsFor(qname);
            if (authEndpoints.Count > 0)
            {
                var (authenticData, records, answered) = await QueryResolversAsync(qname, qtype, authEndpoints, false, true, ct).ConfigureAwait(false);
                if (answered)
                {
                    Interlocked.Increment(ref ctx.UsedAuthoritativeCount);
                    return (authenticData, records, true);
                }
            }
        }

        return await QueryResolversAsync(qname, qtype, ctx.RecursiveResolvers, true, false, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Tries the resolvers one after another and returns the first accepted reply as (AD flag,
    /// parsed records of qtype, true). If none is accepted, it returns (false, empty, false).
    /// NXDOMAIN counts as accepted, so a name reported as nonexistent ends the search at that
    /// resolver.
    /// </summary>
    private static async Task<(bool AuthenticData, IReadOnlyList<string> Records, bool Answered)> QueryResolversAsync(
        string qname,
        ushort qtype,
        IReadOnlyList<IPEndPoint> resolvers,
        bool recursionDesired,
        bool requireAuthoritative,
        CancellationToken ct)
    {
        foreach (var resolver in resolvers)
        {
            // Once the caller's token is cancelled, no further resolver is tried.
            if (ct.IsCancellationRequested)
            {
                break;
            }

            try
            {
                // Each resolver gets its own 1.2 second token, linked so that cancelling the outer
                // token also ends the attempt.
                using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                attemptCts.CancelAfter(TimeSpan.FromMilliseconds(PerResolverAttemptMs));
                var attemptCt = attemptCts.Token;

                var (buf, txId) = await SendUdpQueryAsync(resolver, qname, qtype, recursionDesired, includeEdns0: true, attemptCt).ConfigureAwait(false);
                // A missing reply, one shorter than a header, or one with a different id moves on
                // to the next resolver.
                if (!IsMatchingResponse(buf, txId))
                {
                    continue;
                }

                var flags = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(2, 2));
                // RCODE is the low four bits of the header flags word: 0 is NOERROR, 1 FORMERR and
                // 3 NXDOMAIN.
                var rcode = flags & 0x0F;

                // FORMERR: erneut ohne EDNS0 versuchen
                if (rcode == 1)
                {
                    (buf, txId) = await SendUdpQueryAsync(resolver, qname, qtype, recursionDesired, includeEdns0: false, attemptCt).ConfigureAwait(false);
                    // The retry without EDNS0 goes to the same resolver and uses the same attempt
                    // budget.
                    if (!IsMatchingResponse(buf, txId))
                    {
                        continue;
                    }
                    flags = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(2, 2));
                    rcode = flags & 0x0F;
                }

                // Truncated: über TCP wiederholen
                if ((flags & 0x0200) != 0)
                {
                    // The TC bit (0x0200) is set, so the same query is repeated over TCP. If that
                    // reply does not match, the truncated UDP reply is kept and parsed.
                    var (tcpBuf, tcpTxId) = await SendTcpQueryAsync(resolver, qname, qtype, recursionDesired, attemptCt).ConfigureAwait(false);
                    if (IsMatchingResponse(tcpBuf, tcpTxId))
                    {
                        buf = tcpBuf;
                        flags = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(2, 2));
                        rcode = flags & 0x0F;
                    }
                }

                // Nur NOERROR und NXDOMAIN gelten als Antwort
                if (rcode != 0 && rcode != 3)
                {
                    // Other codes, such as SERVFAIL or REFUSED, move on to the next resolver.
                    continue;
                }

                // AA is bit 0x0400 and AD is bit 0x0020 of the flags word. When
                // requireAuthoritative is set, replies without AA are skipped and the next
                // endpoint is tried.
                var authoritative = (flags & 0x0400) != 0;
                if (requireAuthoritative && !authoritative)
                {
                    continue;
                }

                var authenticData = (flags & 0x0020) != 0;
                return (authenticData, ParseAnswers(buf, qtype), true);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancelling the caller's token ends the loop. A per-attempt timeout leaves the
                // outer token live, so it falls into the general catch and the next resolver is
                // tried, as does any socket or parse failure.
                break;
            }
            catch
            {
            }
        }

        return (false, Array.Empty<string>(), false);
    }

    /// <summary>
    /// Accepts a reply only when it holds at least the 12-byte DNS header and its first two bytes
    /// equal the query's transaction id.
    /// </summary>
    private static bool IsMatchingResponse([NotNullWhen(true)] byte[]? buf, ushort txId)
        => buf != null && buf.Length >= 12 && BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(0, 2)) == txId;

    /// <summary>
    /// Sends one query from a new UDP socket of the resolver's address family and returns the first
    /// datagram received. It also returns the id chosen by BuildQueryPacket so the caller can match
    /// the reply. Only the token ends the wait, in practice the per-attempt timeout.
    /// </summary>
    private static async Task<(byte[]? Buffer, ushort TxId)> SendUdpQueryAsync(
        IPEndPoint resolver,
        string qname,
        ushort qtype,
        bool recursionDesired,
        bool includeEdns0,
        CancellationToken ct)
    {
        var query = BuildQueryPacket(qname, qtype, recursionDesired, includeEdns0, out var txId);
        using var udp = new UdpClient(resolver.AddressFamily);
        await udp.SendAsync(query, resolver, ct).ConfigureAwait(false);
        var result = await udp.ReceiveAsync(ct).ConfigureAwait(false);
        return (result.Buffer, txId);
    }

    /// <summary>
    /// DNS over TCP prefixes each message with a two-byte big-endian length. The query is sent with
    /// that prefix, then the reply's length is read, then exactly that many bytes. A length below
    /// 12 cannot hold a header, so null is returned and the caller treats it as no match.
    /// </summary>
    private static async Task<(byte[]? Buffer, ushort TxId)> SendTcpQueryAsync(
        IPEndPoint resolver,
        string qname,
        ushort qtype,
        bool recursionDesired,
        CancellationToken ct)
    {
        var query = BuildQueryPacket(qname, qtype, recursionDesired, false, out var txId);
        using var tcp = new TcpClient(resolver.AddressFamily);
        await tcp.ConnectAsync(resolver.Address, resolver.Port, ct).ConfigureAwait(false);
        using var stream = tcp.GetStream();

        var framed = new byte[2 + query.Length];
        BinaryPrimitives.WriteUInt16BigEndian(framed.AsSpan(0, 2), (ushort)query.Length);
        Buffer.BlockCopy(query, 0, framed, 2, query.Length);
        await stream.WriteAsync(framed, ct).ConfigureAwait(false);

        var lenBuf = new byte[2];
        await stream.ReadExactlyAsync(lenBuf, ct).ConfigureAwait(false);
        int length = BinaryPrimitives.ReadUInt16BigEndian(lenBuf);
        if (length < 12 || length > 65535)
        {
            return (null, txId);
        }

        var resp = new byte[length];
        await stream.ReadExactlyAsync(resp, ct).ConfigureAwait(false);
        return (resp, txId);
    }

    /// <summary>
    /// Walks the raw message. It skips the 12-byte header and each question, then for each answer
    /// reads its name and the 10 fixed bytes of type, class, TTL and RDLENGTH. Only answers of the
    /// requested type are rendered as text; others, such as a CNAME inside an A reply, are skipped
    /// using RDLENGTH. The authority and additional sections are not read.
    /// </summary>
    private static List<string> ParseAnswers(ReadOnlySpan<byte> pkt, ushort expectedType)
    {
        var answers = new List<string>();
        // QDCOUNT and ANCOUNT are the big-endian words at header bytes 4 and 6.
        int questionCount = BinaryPrimitives.ReadUInt16BigEndian(pkt.Slice(4, 2));
        int answerCount = BinaryPrimitives.ReadUInt16BigEndian(pkt.Slice(6, 2));
        var offset = 12;

        // Each question is a name followed by 4 bytes of type and class.
        for (var i = 0; i < questionCount && offset < pkt.Length; i++)
        {
            SkipName(pkt, ref offset);
            offset += 4;
        }

        for (var i = 0; i < answerCount && offset + 10 <= pkt.Length; i++)
        {
            SkipName(pkt, ref offset);
            if (offset + 10 > pkt.Length)
            {
                break;
            }

            // After the name, TYPE is at +0 and RDLENGTH at +8, past CLASS and the 4-byte TTL.
            // Parsing stops at the first record whose data would run past the buffer.
            var type = BinaryPrimitives.ReadUInt16BigEndian(pkt.Slice(offset, 2));
            var rdLength = BinaryPrimitives.ReadUInt16BigEndian(pkt.Slice(offset + 8, 2));
            offset += 10;
            if (offset + rdLength > pkt.Length)
            {
                break;
            }

            if (type == expectedType)
            {
                if (type == (ushort)QType.A && rdLength == 4)
                {
                    answers.Add(new IPAddress(pkt.Slice(offset, 4)).ToString());
                }
                else if (type == (ushort)QType.AAAA && rdLength == 16)
                {
                    answers.Add(new IPAddress(pkt.Slice(offset, 16)).ToString());
                }
                else if (type == (ushort)QType.NS || type == (ushort)QType.CNAME || type == (ushort)QType.PTR)
                {
                    // Names inside RDATA are read from the whole packet, because compression
                    // pointers count from the start of the message.
                    var pos = offset;
                    var name = ReadName(pkt, ref pos).TrimEnd('.');
                    if (!string.IsNullOrEmpty(name))
                    {
                        answers.Add(name);
                    }
                }
                else if (type == (ushort)QType.MX && rdLength >= 3)
                {
                    // MX is rendered as "preference exchange", e.g. "10 mail.example.org", which
                    // the MX row match relies on.
                    var preference = BinaryPrimitives.ReadUInt16BigEndian(pkt.Slice(offset, 2));
                    var pos = offset + 2;
                    var exchange = ReadName(pkt, ref pos).TrimEnd('.');
                    answers.Add($"{preference} {exchange}");
                }
                else if (type == (ushort)QType.SRV && rdLength >= 7)
                {
                    // SRV is rendered as "priority weight port target", e.g. "0 1 993
                    // mail.example.org", which BuildSrvRecord relies on.
                    var priority = BinaryPrimitives.ReadUInt16BigEndian(pkt.Slice(offset, 2));
                    var weight = BinaryPrimitives.ReadUInt16BigEndian(pkt.Slice(offset + 2, 2));
                    var port = BinaryPrimitives.ReadUInt16BigEndian(pkt.Slice(offset + 4, 2));
                    var pos = offset + 6;
                    var target = ReadName(pkt, ref pos).TrimEnd('.');
                    answers.Add($"{priority} {weight} {port} {target}");
                }
                else if (type == (ushort)QType.TXT)
                {
                    // Each character-string is one length byte followed by its bytes. The strings
                    // are joined with no separator, e.g. "v=DKIM1; p=AB" and "CD" give "v=DKIM1;
                    // p=ABCD", so a long key split over several strings compares whole.
                    var text = new StringBuilder();
                    var pos = offset;
                    var end = offset + rdLength;
                    while (pos < end)
                    {
                        int len = pkt[pos++];
                        if (pos + len > end)
                        {
                            break;
                        }
                        text.Append(Encoding.UTF8.GetString(pkt.Slice(pos, len)));
                        pos += len;
                    }
                    answers.Add(text.ToString());
                }
                else if (type == (ushort)QType.TLSA && rdLength >= 4)
                {
                    // TLSA is rendered as "usage selector matching-type hex", with the association
                    // data in lowercase hex, e.g. "3 1 1 ab12...", which is the form compared with
                    // the expected record.
                    var usage = pkt[offset];
                    var selector = pkt[offset + 1];
                    var matchingType = pkt[offset + 2];
                    var data = Convert.ToHexStringLower(pkt.Slice(offset + 3, rdLength - 3));
                    answers.Add($"{usage} {selector} {matchingType} {data}");
                }
                else if (type == (ushort)QType.CAA && rdLength >= 2)
                {
                    // CAA is rendered as flags, tag and quoted value, e.g. 0 issue
                    // "letsencrypt.org". A tag length that overruns RDLENGTH skips the record.
                    var caaFlags = pkt[offset];
                    int tagLength = pkt[offset + 1];
                    if (2 + tagLength <= rdLength)
                    {
                        var tag = Encoding.ASCII.GetString(pkt.Slice(offset + 2, tagLength));
                        var value = Encoding.UTF8.GetString(pkt.Slice(offset + 2 + tagLength, rdLength - 2 - tagLength));
                        answers.Add($"{caaFlags} {tag} \"{value}\"");
                    }
                }
                else if (type == (ushort)QType.DNSKEY && rdLength >= 4)
                {
                    // Only the DNSKEY flags word is kept, e.g. "DNSKEY 257" or "DNSKEY 256". Any
                    // DNSKEY at all is enough for the DNSSEC status.
                    var keyFlags = BinaryPrimitives.ReadUInt16BigEndian(pkt.Slice(offset, 2));
                    answers.Add($"DNSKEY {keyFlags}");
                }
            }

            // Advances by RDLENGTH whether or not the record was rendered, so the next record's
            // name starts at the right byte.
            offset += rdLength;
        }

        return answers;
    }

    /// <summary>
    /// Moves past a name in place without decoding it. A zero byte ends the name. A byte with both
    /// top bits set starts a two-byte compression pointer, which also ends it. Any other byte is a
    /// label length followed by that many bytes.
    /// </summary>
    private static void SkipName(ReadOnlySpan<byte> pkt, ref int offset)
    {
        while (offset < pkt.Length)
        {
            var len = pkt[offset];
            if (len == 0)
            {
                offset += 1;
                return;
            }
            if ((len & 0xC0) == 0xC0)
            {
                offset += 2;
                return;
            }
            offset += 1 + len;
        }
    }

    /// <summary>
    /// Decodes a possibly compressed name into dot-joined ASCII labels. offset moves just past the
    /// name as stored at the starting position: after the zero byte if no pointer was met, or after
    /// the first pointer otherwise. Positions reached by jumping do not move it. At most 12 jumps
    /// are followed, so a pointer loop ends with a partial name.
    /// </summary>
    private static string ReadName(ReadOnlySpan<byte> pkt, ref int offset)
    {
        var name = new StringBuilder();
        var jumps = 0;
        var pos = offset;
        var jumped = false;

        while (pos < pkt.Length && jumps < 12)
        {
            var len = pkt[pos];
            if (len == 0)
            {
                if (!jumped)
                {
                    offset = pos + 1;
                }
                break;
            }

            if ((len & 0xC0) == 0xC0)
            {
                // A pointer needs its second byte. If the buffer ends first, decoding stops with
                // the labels read so far.
                if (pos + 1 >= pkt.Length)
                {
                    break;
                }
                // The pointer is the low 14 bits of the two bytes. Example: bytes C0 0C give
                // offset 12, where the question name starts.
                var pointer = (len & 0x3F) << 8 | pkt[pos + 1];
                if (!jumped)
                {
                    offset = pos + 2;
                }
                pos = pointer;
                jumped = true;
                jumps++;
            }
            else
            {
                pos++;
                // A label running past the buffer ends decoding with the labels read so far.
                if (pos + len > pkt.Length)
                {
                    break;
                }
                if (name.Length > 0)
                {
                    name.Append('.');
                }
                name.Append(Encoding.ASCII.GetString(pkt.Slice(pos, len)));
                pos += len;
            }
        }

        return name.ToString();
    }

    /// <summary>
    /// Per-call routing state shared by all concurrent lookups: which recursive resolvers to use,
    /// which zones have known authoritative servers, and how often those servers answered.
    /// Discovery values are written before any record lookup is created. The split-DNS path changes
    /// them while only its own awaited lookups run.
    /// </summary>
    private sealed class AdvisorDnsContext
    {
        /// <summary>
        /// This is a public field rather than a property so that Interlocked.Increment and
        /// Volatile.Read can take it by ref.
        /// </summary>
        public int UsedAuthoritativeCount;

        /// <summary>
        /// Settable so that the split-DNS path can switch every later lookup to the public
        /// resolvers.
        /// </summary>
        public required IReadOnlyList<IPEndPoint> RecursiveResolvers { get; set; }

        public required string PrimaryZone { get; init; }

        public string? ServerHostZone { get; init; }

        public IReadOnlyList<string> PrimaryAuthoritativeNsNames { get; set; } = Array.Empty<string>();

        public IReadOnlyList<IPEndPoint> PrimaryAuthoritativeEndpoints { get; set; } = Array.Empty<IPEndPoint>();

        public IReadOnlyList<IPEndPoint> ServerHostAuthoritativeEndpoints { get; set; } = Array.Empty<IPEndPoint>();

        /// <summary>
        /// The primary zone is checked first, then the server host zone. A name in neither zone, or
        /// a zone without endpoints, gets an empty list and so goes to recursive resolution.
        /// Example: for zone example.org and server host zone provider.net, "mta-sts.example.org"
        /// uses the primary endpoints and "mx.provider.net" uses the server host endpoints.
        /// </summary>
        public IReadOnlyList<IPEndPoint> GetAuthoritativeEndpointsFor(string qname)
        {
            if (PrimaryAuthoritativeEndpoints.Count > 0 && IsInZone(qname, PrimaryZone))
            {
                return PrimaryAuthoritativeEndpoints;
            }
            if (!string.IsNullOrEmpty(ServerHostZone) && ServerHostAuthoritativeEndpoints.Count > 0 && IsInZone(qname, ServerHostZone))
            {
                return ServerHostAuthoritativeEndpoints;
            }
            return Array.Empty<IPEndPoint>();
        }

        /// <summary>
        /// Matches the zone itself, or names ending in a dot plus the zone, ignoring case and
        /// trailing dots. So "notexample.org" is not inside "example.org".
        /// </summary>
        private static bool IsInZone(string qname, string zone)
        {
            var name = qname.TrimEnd('.');
            var zoneName = zone.TrimEnd('.');
            return name.Equals(zoneName, StringComparison.OrdinalIgnoreCase) ||
                   name.EndsWith("." + zoneName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
