/*
 * Exposes three admin-only routes that read, replace and dry-test the DNS failover configuration
 * held by DnsFailoverService. Each handler first calls AdminEndpoints.RequireAdminAsync with the
 * ServerAdmin role and returns its failure result unchanged. The PUT route passes the body through
 * Validate to normalise the zone, record names and nodes. It then protects a new API token through
 * the service, applies the values via UpdateSettingsAsync, resets leader state and publishes a
 * MailServerEvent. Responses pass settings through ToDto, which reports only whether a token
 * exists.
 */
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Security.Auth;
using Evribex.Server.Services;
using Evribex.Server.Services.DnsFailover;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Admin API for the DNS failover monitor: status, settings and a dry test
/// of the DNS provider and the nodes.
/// </summary>
public static class DnsFailoverEndpoints
{
    public static void MapDnsFailoverEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/admin/dns-failover");

        group.MapGet("", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            DnsFailoverService svc, IClusterCoordinator cluster, CancellationToken ct) =>
        {
            var (_, failure) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (failure is not null) return failure;
            return Results.Ok(new
            {
                settings = ToDto(svc.Settings),
                isClusterActive = cluster.IsClusterActive,
                nodeId = cluster.NodeId,
                isLeader = svc.IsLeader,
                localProbes = svc.LastLocalProbes,
                status = await svc.GetStatusAsync(ct),
            });
        });

        group.MapPut("", async (UpdateDnsFailoverDto req, HttpContext http, IMailStore store,
                WebAuthnAndStepUpService auth, DnsFailoverService svc, IMailEventBus bus, CancellationToken ct) =>
        {
            var (admin, failure) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (failure is not null) return failure;

            // Validate returns the first error message, or null on success; the normalised zone,
            // names and nodes it outputs are used only when it returns null.
            var error = Validate(req, svc.Settings, out var zone, out var names, out var nodes);
            if (error is not null) return Results.BadRequest(new { error = "INVALID_DNS_FAILOVER", message = error });

            // Keep the stored token when the field is left blank.
            string? protectedToken = string.IsNullOrWhiteSpace(req.ApiToken)
                ? null
                : await svc.ProtectTokenAsync(req.ApiToken.Trim(), ct);

            // UpdateSettingsAsync hands the lambda the settings to change and returns the saved
            // result, which feeds both the event text and the response.
            var saved = await svc.UpdateSettingsAsync(s =>
            {
                s.Enabled = req.Enabled;
                // Any provider value other than "cloudflare" (compared after trimming and
                // lowercasing), including null, is stored as "hetzner".
                s.Provider = req.Provider?.Trim().ToLowerInvariant() == "cloudflare"
                    ? "cloudflare" : "hetzner";
                s.Zone = zone;
                // A null protectedToken leaves the previously stored token in place.
                if (protectedToken is not null) s.ApiTokenProtected = protectedToken;
                s.RecordNames = names;
                // Out-of-range numbers are clamped instead of rejected: a Ttl of 30 becomes 60,
                // and an IntervalSeconds of 900 becomes 600.
                s.Ttl = Math.Clamp(req.Ttl, 60, 86400);
                s.IntervalSeconds = Math.Clamp(req.IntervalSeconds, 15, 600);
                s.FailThreshold = Math.Clamp(req.FailThreshold, 1, 20);
                s.RecoverThreshold = Math.Clamp(req.RecoverThreshold, 1, 50);
                s.CheckSmtp = req.CheckSmtp;
                // At least one check stays on: with CheckSmtp and CheckHttps both false,
                // CheckHttps is forced to true.
                s.CheckHttps = req.CheckHttps || !req.CheckSmtp;
                s.Nodes = nodes;
                return s;
            }, ct);

            // Let the leader re-evaluate with the new targets on its next tick.
            await svc.ResetLeaderStateAsync(ct);

            // The event text names the admin and says only whether the token was replaced, never
            // its value.
            bus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "DnsFailover",
                $"DNS failover settings saved by {admin.Name}: " +
                $"{(saved.Enabled ? "enabled" : "disabled")}, {saved.Provider}, zone {saved.Zone}, " +
                $"{saved.Nodes.Count} nodes" +
                (protectedToken is not null ? ", API token replaced" : string.Empty)));
            return Results.Ok(new { settings = ToDto(saved) });
        });

        // Dry test: reads the current records from the provider and runs a probe
        // against each enabled node from this server.
        group.MapPost("/test", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            DnsFailoverService svc, CancellationToken ct) =>
        {
            var (_, failure) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (failure is not null) return failure;

            // The test uses the currently saved settings, not a request body, so unsaved edits are
            // not tested.
            var s = svc.Settings;
            var records = new Dictionary<string, object?>();
            string? providerError = null;
            try
            {
                var provider = await svc.CreateProviderAsync(s, ct);
                foreach (var name in s.RecordNames)
                {
                    // Keys join the name and the record type, for example "mail.example.com A".
                    records[name + " A"] = await provider.GetRecordValuesAsync(s.Zone, name, "A", ct);
                    records[name + " AAAA"] = await provider.GetRecordValuesAsync(s.Zone, name, "AAAA", ct);
                }
            }
            catch (Exception ex) when (ex is DnsProviderException or HttpRequestException)
            {
                // Only provider and HTTP errors are caught; any other exception propagates. A
                // failure stops the record loop, so records may be partial, but the node probes
                // below still run.
                providerError = ex.Message;
            }

            var probes = new Dictionary<string, DnsFailoverProbeResult>();
            // Disabled nodes are skipped, and each probe is awaited in turn from this server.
            foreach (var node in s.Nodes.Where(n => n.Enabled))
            {
                probes[node.Name] = await svc.Prober.ProbeAsync(node, s, ct);
            }

            // ok reflects only the provider lookup; probe results do not affect it.
            return Results.Ok(new
            {
                ok = providerError is null,
                providerError,
                records,
                probes,
            });
        });
    }

    /// <summary>
    /// hasToken is true when a protected token is stored; the token itself is never returned.
    /// </summary>
    private static object ToDto(DnsFailoverSettings s) => new
    {
        enabled = s.Enabled,
        provider = s.Provider,
        zone = s.Zone,
        hasToken = !string.IsNullOrEmpty(s.ApiTokenProtected),
        recordNames = s.RecordNames,
        ttl = s.Ttl,
        intervalSeconds = s.IntervalSeconds,
        failThreshold = s.FailThreshold,
        recoverThreshold = s.RecoverThreshold,
        checkSmtp = s.CheckSmtp,
        checkHttps = s.CheckHttps,
        nodes = s.Nodes,
    };

    private static string? Validate(UpdateDnsFailoverDto req, DnsFailoverSettings current,
        out string zone, out List<string> names, out List<DnsFailoverNode> nodes)
    {
        // For example, " Example.COM. " becomes "example.com".
        zone = (req.Zone ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();
        // Names are normalised like the zone, empty entries are dropped, and duplicates are
        // removed after normalisation.
        names = (req.RecordNames ?? [])
            .Select(n => n.Trim().TrimEnd('.').ToLowerInvariant())
            .Where(n => n.Length > 0)
            .Distinct()
            .ToList();
        // The early return below leaves nodes empty, so a disabled config without a zone is saved
        // with no nodes, whatever the request listed.
        nodes = [];

        // A disabled config without a zone may be saved as is.
        if (!req.Enabled && zone.Length == 0) return null;

        if (ServerNetworkDiagnosticsService.NormalizeAndValidateHostname(zone) is null)
            return "Bitte eine gültige DNS-Zone angeben (z. B. example.com).";
        foreach (var name in names)
        {
            // The leading dot in the suffix keeps "badexample.com" out of zone "example.com",
            // while the apex itself is allowed.
            if (name != zone && !name.EndsWith("." + zone, StringComparison.Ordinal))
                return $"{name} liegt nicht in der Zone {zone}.";
        }
        if (req.Enabled && names.Count == 0)
            return "Mindestens einen Namen angeben (z. B. mail.example.com).";
        // A token is required only when failover is enabled and neither a new token nor a stored
        // one exists.
        if (req.Enabled && string.IsNullOrWhiteSpace(req.ApiToken) &&
            string.IsNullOrEmpty(current.ApiTokenProtected))
            return "API-Token des DNS-Providers fehlt.";

        foreach (var n in req.Nodes ?? [])
        {
            var name = (n.Name ?? string.Empty).Trim();
            var ipv4 = (n.Ipv4 ?? string.Empty).Trim();
            var ipv6 = (n.Ipv6 ?? string.Empty).Trim();
            if (name.Length == 0) return "Jeder Knoten braucht einen Namen.";
            // The duplicate check is case-insensitive and compares against nodes already accepted
            // in this loop.
            if (nodes.Any(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                return $"Knotenname {name} doppelt.";
            // The address must parse and be of the IPv4 family, so an IPv6 literal in this field
            // is rejected; the IPv6 check below mirrors this.
            if (ipv4.Length > 0 && (!System.Net.IPAddress.TryParse(ipv4, out var a4) ||
                                    a4.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork))
                return $"{name}: ungültige IPv4-Adresse.";
            if (ipv6.Length > 0 && (!System.Net.IPAddress.TryParse(ipv6, out var a6) ||
                                    a6.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6))
                return $"{name}: ungültige IPv6-Adresse.";
            if (ipv4.Length == 0 && ipv6.Length == 0)
                return $"{name}: IPv4 oder IPv6 angeben.";
            // Addresses are stored trimmed, and an omitted family is stored as an empty string.
            nodes.Add(new DnsFailoverNode { Name = name, Ipv4 = ipv4, Ipv6 = ipv6, Enabled = n.Enabled });
        }

        // When enabled, at least two enabled nodes are required; disabled nodes do not count.
        if (req.Enabled && nodes.Count(n => n.Enabled) < 2)
            return "Für Failover mindestens zwei aktive Knoten eintragen.";
        return null;
    }
}
