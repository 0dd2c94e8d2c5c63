/*
 * Registers the admin HTTP routes for server status, network and DNS settings, S3 bucket checks,
 * cluster node views and HELO names, and software updates, as minimal-API lambdas whose services
 * are injected per request. Every handler first awaits RequireAdminAsync with a role and returns
 * its error result unchanged when one comes back, so no service is touched before that check. The
 * status, network overview, resolver list, network cluster-node and diagnostics routes pass
 * ComplianceAuditor, and every other route passes ServerAdmin. Only the status route narrows its
 * data by tenant; the rest hand off to one service and wrap its result in Results.Ok or
 * Results.BadRequest.
 */
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Licensing;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Diagnostics;
using Evribex.Server.Services;
using Evribex.Storage.Blobs;
using Evribex.Storage.Caching;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;
using Evribex.Protocols.Imap;
using Evribex.Protocols.Pop3;
using Evribex.Sieve;
using System.Runtime.InteropServices;

namespace Evribex.Server.Endpoints;

public static partial class AdminEndpoints
{
    /// <summary>
    /// Adds every route below to the builder; each handler resolves its services through parameter
    /// binding at request time and reads the caller's identity itself.
    /// </summary>
    public static void MapAdminEndpoints(this IEndpointRouteBuilder app, IConfiguration configuration)
    {
        app.MapGet("/admin/status", async (
            HttpContext http,
            IMailStore store,
            IBlobStore blobStore,
            HotPathCache hotCache,
            IClusterCoordinator cluster,
            ClusterLicenseService licenseSvc,
            SystemUpdateService updateSvc,
            ServerNetworkDiagnosticsService networkSvc,
            SmtpQueueSettingsService smtpQueueSvc,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            // authErr is non-null when the caller is not an admin with a fitting role, and is then
            // returned as the whole response; adminUser is used below to pick the tenant scope.
            var (adminUser, authErr) = await RequireAdminAsync(http, auth, store, AdminRole.ComplianceAuditor, ct);
            if (authErr is not null) return authErr;

            // Tenant-scoped admins must only see their own tenant's counts and audit trail.
            Guid? scopeTenant = AdminRoles.IsServerAdmin(adminUser) ? null : adminUser.TenantId;

            // ListTenantsAsync takes no scope, so the list is filtered in memory; for a
            // tenant-scoped admin the reported tenant count is therefore 0 or 1.
            var tenants = await store.ListTenantsAsync(ct);
            if (scopeTenant != null) tenants = tenants.Where(t => t.Id == scopeTenant.Value).ToList();
            // Domains and principals are scoped by the store call itself, where a null scope means
            // all tenants for a server admin.
            var domains = await store.ListDomainsAsync(scopeTenant, ct);
            var principals = await store.ListPrincipalsAsync(scopeTenant, cancellationToken: ct);
            // At most 200 active entries are fetched before the tenant filter, so the queue count
            // is capped at 200, and a scoped admin sees only their tenant's entries among those
            // 200, not all of theirs.
            var queue = await store.ListActiveQueueAsync(200, ct);
            if (scopeTenant != null) queue = queue.Where(q => q.TenantId == scopeTenant.Value).ToList();
            // TLS certificates are counted server-wide for every caller, with no tenant filter.
            var certs = await store.ListTlsCertificatesAsync(ct);
            var today = DateOnly.FromDateTime(DateTime.UtcNow);
            // Rows are fetched from seven days before the current UTC date onward, but only rows
            // dated today reach the response.
            var stats = await store.GetOutboundStatsSinceAsync(today.AddDays(-7), ct);
            if (scopeTenant != null)
            {
                // Only today's rows whose scope belongs to the tenant's own principals/aliases/tokens
                // pass through — never another tenant's totals (peer-tenant leak).
                var statScope = await Evribex.Server.Auth.OutboundScopeFilter.CreateAsync(store, scopeTenant.Value, ct);
                // Rows are checked one by one because each scope test is an awaited lookup.
                var ownStats = new List<OutboundDailyStat>();
                foreach (var s in stats)
                {
                    // The date test comes first, so the awaited scope lookup runs only for today's
                    // rows.
                    if (s.Date == today && await statScope.ContainsAsync(s.ScopeKey, ct)) ownStats.Add(s);
                }
                stats = ownStats;
            }

            var license = await licenseSvc.GetSnapshotAsync(ct);
            var update = await updateSvc.GetStatusAsync(ct: ct);
            var smtpQueue = smtpQueueSvc.GetSnapshot();
            // Resolved with GetService rather than as a parameter, so when no POP3 service is
            // registered the pop3 block is null instead of the request failing.
            var pop3Svc = http.RequestServices.GetService<Pop3ServerService>();

            // outboundStatsToday filters to today again, which matters for server admins, whose
            // list still holds all seven days of rows.
            return Results.Ok(new
            {
                product = "Evribex",
                version = SystemUpdateService.CurrentVersion,
                serverHostName = networkSvc.CurrentServerHostName,
                marketingUrl = "https://product.example",
                store = store.ProviderType.ToString(),
                blobBackend = blobStore.BackendType.ToString(),
                clusterActive = cluster.IsClusterActive,
                clusterMode = cluster.BackplaneMode,
                clusterNodeId = cluster.NodeId,
                clusterActivePeerCount = cluster.ActivePeerCount,
                tenants = tenants.Count,
                domains = domains.Count,
                principals = principals.Count,
                queue = queue.Count,
                smtpQueueOutboundPaused = smtpQueue.OutboundQueuePaused,
                smtpQueueMaxAttemptsClass = smtpQueue.MaxDeliveryAttempts,
                certificates = certs.Count,
                outboundStatsToday = stats.Where(s => s.Date == today).ToArray(),
                license,
                revocationEffectiveUtc = licenseSvc.RevocationNoticeEffectiveUtc,
                update,
                pop3 = pop3Svc is null ? null : new
                {
                    enabled = pop3Svc.EffectiveEnabled,
                    pop3Port = pop3Svc.BoundPop3Port,
                    pop3sPort = pop3Svc.BoundPop3sPort,
                    activeSessions = pop3Svc.ActiveSessions,
                    lastListenerError = pop3Svc.LastListenerError
                }
            });
        });

        app.MapGet("/admin/network/overview-status", async (HttpContext http, IMailStore store, ServerNetworkDiagnosticsService networkSvc, WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            var (_, authErr) = await RequireAdminAsync(http, auth, store, AdminRole.ComplianceAuditor, ct);
            if (authErr is not null) return authErr;

            // These headers keep browsers and proxies from reusing an earlier snapshot of live
            // network state.
            http.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
            // GetOverviewStatus is synchronous; only the admin check is awaited.
            var snapshot = networkSvc.GetOverviewStatus();
            return Results.Ok(snapshot);
        });

        app.MapGet("/admin/network/dns-resolvers", async (HttpContext http, IMailStore store, ServerNetworkDiagnosticsService networkSvc, WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            var (_, authErr) = await RequireAdminAsync(http, auth, store, AdminRole.ComplianceAuditor, ct);
            if (authErr is not null) return authErr;

            http.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
            var resolvers = networkSvc.GetDnsResolverSettings();
            return Results.Ok(resolvers);
        });

        app.MapPost("/admin/network/dns-servers", async (
            UpdateDnsServersDto req, HttpContext http, IMailStore store,
            ServerNetworkDiagnosticsService networkSvc, WebAuthnAndStepUpService auth,
            SecurityAuditLogService audit, CancellationToken ct) =>
        {
            // adminUser is kept here because the audit record needs its name and tenant.
            var (adminUser, authErr) = await RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (authErr is not null) return authErr;

            // The service validates and applies the list; settings is returned even on failure so
            // the client can show the current state beside the error.
            var (ok, error, settings) = await networkSvc.UpdateDnsServersAsync(req.DnsServers, ct);
            // Set before the branch so both the 400 and 200 responses carry it.
            http.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
            if (!ok)
                return Results.BadRequest(new { status = "INVALID_DNS_SERVERS", error, settings });

            // An empty custom list is logged as System-DNS; two servers are joined as "first,
            // second".
            var serverList = settings.CustomServers.Count > 0 ? string.Join(", ", settings.CustomServers) : "System-DNS";
            // Recorded only after a successful update, with the caller's remote IP and tenant.
            audit.Record(adminUser.Name, "Network.DnsServersUpdated", "dns-resolvers", http.Connection.RemoteIpAddress, $"Mode={settings.Mode}, Servers={serverList}", adminUser.TenantId);
            return Results.Ok(new { success = true, settings });
        });

        app.MapPost("/admin/network/server-hostname", async (
            UpdateServerHostNameDto req, HttpContext http, IMailStore store,
            ServerNetworkDiagnosticsService networkSvc, WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var (_, authErr) = await RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (authErr is not null) return authErr;

            // On failure the hostname value is still echoed back as input, so the client sees what
            // the service checked.
            var (ok, error, normalizedHostName) = await networkSvc.UpdateServerHostNameAsync(req.ServerHostName, ct);
            if (!ok)
                return Results.BadRequest(new { status = "INVALID_HOSTNAME", error, input = normalizedHostName });

            return Results.Ok(new { success = true, serverHostName = normalizedHostName });
        });

        // ── S3-Bucket Lifecycle/Versioning/Public-Guard ──
        app.MapGet("/admin/network/s3-check", async (
            HttpContext http, IMailStore store,
            S3BucketGuardService guard, WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            var (_, authErr) = await RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (authErr is not null) return authErr;
            // Before any check has run LastResult is null, and a placeholder is returned with
            // DateTimeOffset.MinValue as its time, the current backend flag and empty lists, so a
            // client can tell "never checked" from a real run.
            return Results.Ok(guard.LastResult ?? new S3BucketCheckResult(DateTimeOffset.MinValue,
                guard.IsS3Backend, false, false, null, Array.Empty<string>(), Array.Empty<string>()));
        });

        app.MapPost("/admin/network/s3-check/run", async (
            HttpContext http, IMailStore store,
            S3BucketGuardService guard, WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            var (_, authErr) = await RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (authErr is not null) return authErr;
            // Runs a fresh check with ensureBucket set and returns that result, not the cached
            // LastResult read by the GET route.
            var result = await guard.CheckAsync(ensureBucket: true, ct);
            return Results.Ok(result);
        });

        app.MapGet("/admin/network/cluster-nodes", async (HttpContext http, IMailStore store, ClusterNodeHeloService nodeHelo, IClusterCoordinator cluster, WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            var (_, authErr) = await RequireAdminAsync(http, auth, store, AdminRole.ComplianceAuditor, ct);
            if (authErr is not null) return authErr;

            var isActive = cluster.IsClusterActive;
            var thisNodeId = cluster.NodeId;
            // Cluster flags are read before the node list with PTR checks is awaited, so they
            // reflect the moment of the request.
            var nodes = await nodeHelo.ListNodesWithPtrCheckAsync(ct);
            return Results.Ok(new { isClusterActive = isActive, thisNodeId, nodes });
        });

        app.MapPost("/admin/network/cluster-nodes/{nodeId}/helo", async (
            string nodeId,
            UpdateNodeHeloDto req,
            HttpContext http,
            IMailStore store,
            ClusterNodeHeloService nodeHelo,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var (_, authErr) = await RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (authErr is not null) return authErr;

            // nodeId comes from the route path; checking it and the HELO name is left to the
            // service, whose error text is sent back under INVALID_HELO.
            var (ok, error) = await nodeHelo.UpdateNodeHeloAsync(nodeId, req.HeloHostName, ct);
            return ok
                ? Results.Ok(new { success = true })
                : Results.BadRequest(new { status = "INVALID_HELO", error });
        });

        // A POST that runs the checks on every call, yet it passes ComplianceAuditor like the
        // read-only network views.
        app.MapPost("/admin/network/diagnostics", async (
            HttpContext http,
            IMailStore store,
            ServerNetworkDiagnosticsService networkSvc,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var (_, authErr) = await RequireAdminAsync(http, auth, store, AdminRole.ComplianceAuditor, ct);
            if (authErr is not null) return authErr;

            var diagnostics = await networkSvc.RunDiagnosticsAsync(ct);
            return Results.Ok(diagnostics);
        });

        app.MapGet("/admin/updates/status", async (
            HttpContext http,
            IMailStore store,
            SystemUpdateService updateSvc,
            WebAuthnAndStepUpService auth,
            bool? force,
            CancellationToken ct) =>
        {
            var (_, authErr) = await RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (authErr is not null) return authErr;

            // force is an optional query value and defaults to false; the status route above calls
            // GetStatusAsync without it.
            var status = await updateSvc.GetStatusAsync(force ?? false, ct);
            return Results.Ok(status);
        });

        app.MapPost("/admin/updates/self-update", async (
            HttpContext http,
            IMailStore store,
            SystemUpdateService updateSvc,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var (_, authErr) = await RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (authErr is not null) return authErr;

            var result = await updateSvc.TriggerSelfUpdateAsync(ct);
            // Started alone picks 200 or 400; both carry the service's message and status so the
            // client can show why a run did not start.
            return result.Started
                ? Results.Ok(new { started = true, message = result.Message, status = result.Status })
                : Results.BadRequest(new { started = false, message = result.Message, status = result.Status });
        });

        app.MapPost("/admin/updates/auto-settings", async (
            UpdateAutoUpdateSettingsDto req,
            HttpContext http,
            IMailStore store,
            SystemUpdateService updateSvc,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var (_, authErr) = await RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (authErr is not null) return authErr;

            // The three settings are passed as received, and the response is the update status the
            // service returns after applying them.
            var status = await updateSvc.UpdateAutoUpdateSettingsAsync(req.AutoUpdateEnabled, req.ScheduleMode, req.MaintenanceHourLocal, ct);
            return Results.Ok(status);
        });

        app.MapGet("/admin/cluster/nodes", async (HttpContext http, IMailStore store, IClusterCoordinator cluster, WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            var (_, authErr) = await RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (authErr is not null) return authErr;

            // activePeerCount here is the length of this node list, whereas /admin/status reports
            // cluster.ActivePeerCount, so the two figures come from different sources.
            var nodes = await cluster.ListActiveNodesAsync(ct);
            return Results.Ok(new
            {
                isActive = cluster.IsClusterActive,
                mode = cluster.BackplaneMode,
                thisNodeId = cluster.NodeId,
                activePeerCount = nodes.Count,
                nodes
            });
        });
    }
}
