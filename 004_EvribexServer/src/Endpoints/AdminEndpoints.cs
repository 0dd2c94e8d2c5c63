using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Evribex.Core.Abstractions;
using Evribex.Core.Diagnostics;
using Evribex.Core.Domain;
using Evribex.Core.Dto;
using Evribex.Core.Events;
using Evribex.Protocols.Smtp.Smtp.Outbound;
using Evribex.Security.Adapter;
using Evribex.Security.Auth;
using Evribex.Security.Tls;
using Evribex.Server.Hubs;
using Evribex.Server.Services;
using Evribex.Storage.Caching;
using Evribex.Storage.Adapter;
using Evribex.Storage.Extensions;
using Evribex.Storage.Repositories;
using Npgsql;
using System.Linq;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Administrator endpoints to manage tenants, domains and accounts. Every
/// endpoint requires the administrator role.
/// </summary>
public static partial class AdminEndpoints
{
    /// <summary>
    /// Registers every admin route under /api/admin. The group adds no filter here, so each handler
    /// resolves the principal and returns 403 unless the role matches Administrator, ignoring case.
    /// </summary>
    public static void MapAdminEndpoints(this IEndpointRouteBuilder app)
    {
        // The Created location for new principals repeats this prefix, so a prefix change must
        // update that path too.
        var group = app.MapGroup("/api/admin");

        // Event inspector — the most recent events captured on this node.
        group.MapGet("/events/recent", async (
            int? count,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            AdminEventTraceBuffer buf,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();

            // The count defaults to 200 and is clamped to 1..500. For example, 0 becomes 1 and
            // 9999 becomes 500.
            int n = Math.Clamp(count ?? 200, 1, 500);
            // The entries are copied into a list before returning, so the response does not read
            // the buffer later.
            var items = buf.Recent(n).Select(static a => new AdminEventDto(
                a.Sequence,
                a.Type,
                a.Severity,
                a.Summary,
                a.Domain,
                a.AtUtc,
                a.Data)).ToList();
            return Results.Ok(items);
        });
        group.MapGet("/overview", async (
            HttpContext http,
            IMailStore store,
            IBlobStore blobStore,
            HotPathCache? cache,
            IClusterCoordinator? cluster,
            ClusterLicenseService lic,
            SystemUpdateService updates,
            ServerNetworkDiagnosticsService net,
            SmtpQueueSettingsService queueSettings,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();

            // A single UTC timestamp is taken so the window check and the rest of the overview use
            // the same instant.
            var sysUtc = DateTime.UtcNow;
            TimeSpan? updWindow = null;
            // The setting is trimmed and parsed strictly as hh:mm:ss with the invariant culture.
            // For example, "02:30:00" gives 2 h 30 min. Any text that does not parse falls back to
            // the nightly window check.
            if (TimeSpan.TryParseExact(queueSettings.ActiveMaturitySql.Trim(), @"hh\:mm\:ss",
                    System.Globalization.CultureInfo.InvariantCulture, out var ws))
                updWindow = ws;
            var autoUpdateK8s = updWindow is { } w
                ? SystemUpdateService.IsWithinActiveMaturityWindow(sysUtc, w)
                : SystemUpdateService.IsWithinNightlyWindow(sysUtc);
            // Failures of the optional license, network and rehydrate lookups are swallowed. The
            // overview still returns, with those fields null or false.
            ClusterLicenseEvaluationDto? standbyEv = null;
            try
            {
                standbyEv = await lic.GetApplyEvaluationForSatellitePreviewAsync(ct);
            }
            catch
            {
                // non-fatal for overview
            }

            var gEvalDto = await store.GetGlobalPolicyAsync(ct);
            // License enforcement is reported only when a coordinator is present, the node is
            // clustered, and the global policy enables it.
            var clusterEnforce = cluster?.IsClustered == true && gEvalDto.EnforceLicenseInCluster;
            var c = await store.GetClusterLicenseAsync(ct);
            ClusterLicenseCacheRehydrateResultDto? rehydrate = null;
            // Rehydration is tried only when the stored license holds a blob key or inline JSON
            // from its last successful refresh. Otherwise rehydrate stays null.
            if (c is not null && (!string.IsNullOrWhiteSpace(c.LastSuccessfulRefreshBlobStorageKey)
                || !string.IsNullOrWhiteSpace(c.LastSuccessfulRefreshJson)))
            {
                try
                {
                    rehydrate = await lic.RehydrateCacheFromDbAsync(ct);
                }
                catch
                {
                    // non-fatal, still available via the dedicated button
                }
            }

            ClusterLicenseEvaluationDto? stateful = null;
            if (c is not null)
            {
                try
                {
                    stateful = await lic.GetEvaluationWithStatefulSatelliteUsageAsync(ct);
                }
                catch
                {
                    // non-fatal
                }
            }

            ServerNetworkDnsDto? network = null;
            try
            {
                network = await net.GetAsync(ct);
            }
            catch
            {
                // non-fatal for overview
            }

            // Machine name, processor count, working set and OS values describe only the node
            // serving this request. CurrentManagedThreadId is the thread running this handler.
            return Results.Ok(new AdminServerOverviewDto(
                Environment.MachineName,
                ReadServerUptimeSeconds(),
                Environment.ProcessorCount,
                Environment.CurrentManagedThreadId,
                Environment.WorkingSet,
                Environment.OSVersion.VersionString,
                Environment.Is64BitOperatingSystem,
                cache?.OperationalSnapshot(),
                cluster?.ClusterStatus,
                c,
                rehydrate,
                lic.GetBusinessDemoPublicInfo(),
                C: gEvalDto,
                ClusterEnforceLicenseInCluster: clusterEnforce,
                NextPublicSystemUpdateBuild: updates.GetPublicVersion(),
                AutoUpdateK8sMaintenanceWindowNow: autoUpdateK8s,
                ServerConfiguredHostName: net.LastConfiguredHostName,
                SatelliteLicenseStandbyBlocked: standbyEv?.ClusterLicenseMayActivateFirstSatellite ?? false,
                SatelliteLicenseStandbyMessage: standbyEv?.StandbyResource?.BlockMessage,
                DataRoot: blobStore.DataRoot,
                BlobStore: blobStore.AdminSnapshot(),
                ExchangeProtocol: await store.CountAsync<ProtocolTrace>(
                    Q(t => t.Protocol == "exchange"), ct),
                StatefulSatelliteUsage: stateful?.StatefulSatelliteUsage,
                ProcessDiagnostics: ProcessDiagnosticsCollector.CollectAdminOverview(),
                Network: network));
        });

        group.MapGet("/network", async (
            HttpContext http,
            IMailStore store,
            ServerNetworkDiagnosticsService net,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            // Unlike the overview, a failure here is not caught.
            return Results.Ok(await net.GetAsync(ct));
        });

        group.MapGet("/network/dns", async (
            HttpContext http,
            IMailStore store,
            ServerNetworkDiagnosticsService net,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            return Results.Ok(await net.GetAsync(ct));
        });

        group.MapPut("/network/dns", async (
            UpdateDnsServersDto dto,
            HttpContext http,
            IMailStore store,
            ServerNetworkDiagnosticsService net,
            WebAuthnAndStepUpService auth,
            SecurityAuditLogService? sec,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            // The message is kept so the rejection can be audited and returned as a 400.
            string? err = null;
            try
            {
                await net.UpdateNameServersWithOptionalReconcileAsync(dto.Servers, dto.ReplaceEntireRecord, ct);
            }
            catch (Exception ex)
            {
                err = ex.Message;
            }
            if (err is not null)
            {
                // Auditing happens only when the service is registered. An audit failure never
                // changes the response.
                if (sec is not null)
                {
                    try
                    {
                        await sec.RecordFailureAsync(
                            "admin.network.dns.update.rejected",
                            p.ApiPrincipalId?.ToString(),
                            "Administrator",
                            SecurityAuditLogService.GuessBaseUser(p.Email),
                            p.Email,
                            http.GetClientIpAddress(),
                            http.Request.Headers.UserAgent.ToString(),
                            "The API returned an error colocated with no admin session note.",
                            SecurityAuditLogService.BuildEvidence(new { err }),
                            temp: true,
                            ct);
                    }
                    catch { /* audit failure must not block */ }
                }
                return Results.BadRequest(new { error = err });
            }

            if (sec is not null)
            {
                try
                {
                    await sec.RecordAsync(
                        "admin.network.dns.update",
                        p.ApiPrincipalId?.ToString(),
                        "Administrator",
                        SecurityAuditLogService.GuessBaseUser(p.Email),
                        p.Email,
                        http.GetClientIpAddress(),
                        http.Request.Headers.UserAgent.ToString(),
                        null,
                        SecurityAuditLogService.BuildEvidence(new
                        {
                            masked = dto.Servers,
                            replaceEntire = dto.ReplaceEntireRecord
                        }),
                        ct);
                }
                catch { /* audit failure must not block */ }
            }

            return Results.NoContent();
        });

        group.MapPut("/network/hostname", async (
            UpdateServerHostNameDto dto,
            HttpContext http,
            IMailStore store,
            ServerNetworkDiagnosticsService net,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            string? err = null;
            try
            {
                await net.UpdateServerHostNameWithOptionalReconcileAsync(dto.HostName, dto.ReplaceHostNameOverride, ct);
            }
            catch (Exception ex)
            {
                err = ex.Message;
            }
            // Errors from the hostname update come back as a 400 with the message and are not
            // audited.
            if (err is not null) return Results.BadRequest(new { error = err });
            return Results.NoContent();
        });

        group.MapGet("/storage/s3-bucket", async (
            HttpContext http,
            IMailStore store,
            S3BucketGuardService guard,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            var g = await guard.GetGuidanceAsync(ct);
            return Results.Ok(g);
        });

        group.MapPost("/storage/s3-bucket/check", async (
            HttpContext http,
            IMailStore store,
            S3BucketGuardService guard,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            var g = await guard.CheckAsync(ct);
            return Results.Ok(g);
        });

        group.MapGet("/network/nodes", async (
            HttpContext http,
            IMailStore store,
            ClusterNodeHeloService helo,
            IClusterCoordinator? cluster,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            return Results.Ok(await helo.GetNodesWithEffectiveHeloAsync(cluster, ct));
        });

        group.MapPut("/network/nodes/{nodeId}/helo", async (
            string nodeId,
            UpdateNodeHeloDto dto,
            HttpContext http,
            IMailStore store,
            ClusterNodeHeloService helo,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            string? err = null;
            try
            {
                await helo.UpdateNodeOverrideAsync(nodeId, dto.Helo, dto.ReplaceOverride, ct);
            }
            catch (Exception ex)
            {
                err = ex.Message;
            }
            // Errors from the HELO override come back as a 400 with the message.
            if (err is not null) return Results.BadRequest(new { error = err });
            return Results.NoContent();
        });

        group.MapPost("/network/port-check", async (
            HttpContext http,
            IMailStore store,
            ServerNetworkDiagnosticsService net,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            try
            {
                // The outbound port check runs within the request. Its failure becomes a 400 with
                // the message.
                return Results.Ok(await net.RunOutboundPortCheckAsync(ct));
            }
            catch (Exception ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        });

        group.MapGet("/system/update", async (
            bool? checkNpm,
            HttpContext http,
            IMailStore store,
            SystemUpdateService updates,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            try
            {
                // The npm check runs only when checkNpm is explicitly true.
                return Results.Ok(await updates.GetCheckAsync(checkNpm == true, ct));
            }
            catch (Exception ex)
            {
                // A failed check still returns 200, with ok=false and the current version, so the
                // client reads the body rather than the status.
                return Results.Ok(new
                {
                    ok = false,
                    error = ex.Message,
                    current = updates.GetPublicVersion(),
                    nextCheckAfterUtc = (string?)null
                });
            }
        });

        group.MapPost("/system/update", async (
            HttpContext http,
            IMailStore store,
            SystemUpdateService updates,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            try
            {
                var r = await updates.TryUpgradeNowAsync(ct);
                // A started upgrade returns 202. A refusal returns 400 and still reports whether
                // anything started.
                if (r.ok)
                    return Results.Accepted(value: new { ok = true, message = r.message, started = r.started });
                return Results.BadRequest(new { ok = false, error = r.message, started = r.started });
            }
            catch (Exception ex)
            {
                return Results.BadRequest(new { ok = false, error = ex.Message });
            }
        });

        group.MapPut("/system/update/settings", async (
            UpdateAutoUpdateSettingsDto dto,
            HttpContext http,
            IMailStore store,
            SystemUpdateService updates,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            try
            {
                await updates.SetAutoUpdateAckAsync(dto.AutoUpdateAck, ct);
                return Results.Ok(new { ok = true });
            }
            catch (Exception ex)
            {
                return Results.BadRequest(new { ok = false, error = ex.Message });
            }
        });

        // Cluster mode reports Disabled when no coordinator is registered.
        group.MapGet("/cluster", async (
            HttpContext http,
            IMailStore store,
            IClusterCoordinator? cluster,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            var members = await store.GetClusterNodesAsync(ct);
            return Results.Ok(new
            {
                mode = cluster?.Mode.ToString() ?? ClusteringMode.Disabled.ToString(),
                status = cluster?.ClusterStatus,
                members,
                counts = new ClusterMemberCountsDto(
                    Advertising: members.Count(static m => m.DesiredState == ClusterMemberDesiredState.Advertising),
                    Draining: members.Count(static m => m.DesiredState == ClusterMemberDesiredState.Draining),
                    Active: members.Count(static m => m.Health == ClusterMemberHealth.Active),
                    Stale: members.Count(static m => m.Health == ClusterMemberHealth.Stale),
                    Gone: members.Count(static m => m.Health == ClusterMemberHealth.Gone),
                    Fenced: members.Count(static m => m.Health == ClusterMemberHealth.Fenced))
            });
        });

        group.MapGet("/license", async (
            HttpContext http,
            IMailStore store,
            ClusterLicenseService svc,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            var row = await store.GetClusterLicenseAsync(ct);
            return Results.Ok(await ClusterLicenseDetailBuilder.BuildAsync(svc, row, ct));
        });

        group.MapPost("/license/business-demo", async (
            LicenseBusinessDemoDto dto,
            HttpContext http,
            IMailStore store,
            ClusterLicenseService svc,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            try
            {
                var row = await svc.ApplyLocalBusinessDemoPlanOverrideAsync(
                    dto.MaxSatelliteNodes,
                    dto.EdgeActivationSlots,
                    dto.ReplaceEntireToken,
                    ct);
                return Results.Ok(await ClusterLicenseDetailBuilder.BuildAsync(svc, row, ct));
            }
            catch (Exception ex)
            {
                return Results.BadRequest(new { ok = false, error = ex.Message });
            }
        });

        group.MapPost("/license/trial", async (
            LicenseTrialRequestDto? dto,
            HttpContext http,
            IMailStore store,
            ClusterLicenseService svc,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            var ev = await store.GetGlobalPolicyAsync(ct);
            // A trial cannot be self-registered in SaaS mode; the refusal comes before the service
            // call.
            if (ev.DeploymentMode == DeploymentMode.Saas)
                return Results.BadRequest(new { ok = false, error = "Trial cannot be self-registered on SaaS." });
            try
            {
                var row = await svc.ApplyBuiltInTrialAsync(ct, dto?.OrganizationName);
                return Results.Ok(await ClusterLicenseDetailBuilder.BuildAsync(svc, row, ct));
            }
            catch (Exception ex)
            {
                return Results.BadRequest(new { ok = false, error = ex.Message });
            }
        });

        group.MapGet("/license/quote", async (
            string? plan,
            int? satellites,
            HttpContext http,
            IMailStore store,
            ClusterLicenseService svc,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            var q = await svc.TryGetLicenseOrderQuoteAsync(plan, satellites, ct);
            // A null quote means no quote could be produced and maps to 404.
            return q is null
                ? Results.NotFound(new { ok = false, error = "Quote unavailable (check parameters, entitlements, or central portal)." })
                : Results.Ok(new { ok = true, amount = q.Amount, currency = q.Currency, breakdown = q.BreakdownLines });
        });

        group.MapPost("/license/start-order", async (
            StartLicenseOrderAdminDto dto,
            HttpContext http,
            IMailStore store,
            ClusterLicenseService svc,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            var ev = await store.GetGlobalPolicyAsync(ct);
            // Paid order start is refused in SaaS mode before any service call.
            if (ev.DeploymentMode == DeploymentMode.Saas)
                return Results.BadRequest(new { ok = false, error = "Paid order start is disabled on SaaS in this build.", });
            try
            {
                var o = await svc.StartLicenseOrderAsync(
                    dto.Plan,
                    dto.Satellites,
                    dto.DeliveryEmail,
                    dto.BillingCompany,
                    dto.BillingTaxId,
                    dto.BillingVatId,
                    dto.BillingAddressLine1,
                    dto.BillingAddressLine2,
                    dto.BillingCity,
                    dto.BillingState,
                    dto.BillingPostalCode,
                    dto.BillingCountry,
                    dto.BillingPhone,
                    ct);
                return Results.Ok(new
                {
                    ok = true,
                    orderId = o.OrderId,
                    status = o.Status,
                    total = o.TotalAmount
                });
            }
            catch (Exception ex)
            {
                return Results.BadRequest(new { ok = false, error = ex.Message });
            }
        });

        group.MapPost("/license/activate", async (
            ActivateLicenseTokenDto dto,
            HttpContext http,
            IMailStore store,
            ClusterLicenseService svc,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            try
            {
                var row = await svc.ApplyTokenAsync(dto.Token, ct);
                return Results.Ok(await ClusterLicenseDetailBuilder.BuildAsync(svc, row, ct));
            }
            catch (Exception ex)
            {
                return Results.BadRequest(new { ok = false, error = ex.Message });
            }
        });

        group.MapPost("/license/sync", async (
            HttpContext http,
            IMailStore store,
            ClusterLicenseService svc,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            try
            {
                var row = await svc.SyncLatestFromPortalAsync(ct);
                // A null row means the portal had nothing newer. The stored license stays in use
                // and ok is true.
                if (row is null)
                    return Results.Ok(new
                    {
                        ok = true,
                        message = "No new license from the central portal; using the stored license."
                    });
                return Results.Ok(new
                {
                    ok = true,
                    license = await ClusterLicenseDetailBuilder.BuildAsync(svc, row, ct),
                    message = "License synced from the central portal."
                });
            }
            catch (Exception ex)
            {
                // A sync failure is returned with status 200 and ok=false.
                return Results.Ok(new { ok = false, error = ex.Message, message = "License sync failed" });
            }
        });

        group.MapGet("/tenants", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            var rows = await store.ListAsync<Tenant>(ct);
            return Results.Ok(rows);
        });

        group.MapPost("/tenants", async (
            Tenant tenant,
            HttpContext http,
            IMailStore store,
            HotPathCache? cache,
            IClusterCoordinator? cluster,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();

            // A missing id gets a fresh Guid; a supplied id is kept. The cache is invalidated
            // after the save so a reload picks up the stored row.
            if (tenant.Id == Guid.Empty) tenant.Id = Guid.NewGuid();
            await SaveRowAsync(store, tenant, ct);
            await InvalidateAndFanOutAsync(cache, cluster, "tenants", ct);
            return Results.Ok(tenant);
        });

        group.MapGet("/domains", async (
            HttpContext http,
            IMailStore store,
            HotPathCache? cache,
            ServerNetworkDiagnosticsService serverNet,
            DynamicSniCertificateSelector tlsCert,
            MtaStsPolicyService mtaSts,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            var rows = await store.ListAsync<Domain>(ct);
            // Certificate hosts are enumerated once and reused for every domain in the list.
            var certHosts = tlsCert.EnumerateHosts();
            return Results.Ok(rows.Select(d =>
            {
                var records = AdminDnsAdvisorService.Build(serverNet, d, certHosts);
                var sts = mtaSts.GetSpec(d);
                var fields = new System.Collections.Generic.List<DomainDnsAdvisorFieldDto>(records.Select(r =>
                    new DomainDnsAdvisorFieldDto(r.Kind, r.Type, r.Name, r.Value, r.TtlHint, r.Notes, r.RuleFilter)));
                if (sts.MxMatch is { Length: > 0 } mxm)
                {
                    // The stored MX list is split on ';', with entries trimmed and empty entries
                    // dropped. A value without ';' is taken as a single trimmed entry. For
                    // example, "mx1.example.org; ; .example.net" yields two lines.
                    var list = mxm.Contains(';', StringComparison.Ordinal)
                        ? mxm.Split(';', System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries)
                        : new[] { mxm.Trim() };
                    foreach (var line in list)
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        // Each MTA-STS MX pattern gets a wire form: a "*." prefix is added unless
                        // the line already starts with "*." (any case), starts with ".", or is
                        // exactly "*". For example, "mx1.example.org" becomes "*.mx1.example.org",
                        // while ".example.net" stays as it is. The wire form is computed before
                        // the length check below.
                        var toWire = line.StartsWith("*.", System.StringComparison.OrdinalIgnoreCase) == false
                                     && line.StartsWith(".", System.StringComparison.Ordinal) == false
                                     && !line.Equals("*", System.StringComparison.Ordinal)
                            ? $"*.{line}"
                            : line;
                        // A one-character line, such as "*" or "x", produces no advisor row. Every
                        // longer line adds one TXT row named "_mta-sts.<domain>" whose RuleFilter
                        // is the original line.
                        if (line.Length <= 1) continue;
                        fields.Add(new DomainDnsAdvisorFieldDto(
                            "mta-sts-mx-rule", "TXT", $"_mta-sts.{d.Name}",
                            $"v=STSv1; m={line}; — {toWire} (test order at /.well-known/mta-sts.txt — or older path {MailDnsRecordFactory.LegacyWellKnownMtaStsPath})",
                            TtlHint: "per line",
                            Notes: "Multiple policies can be joined in one TXT only if each is applied as intended — usually one per host name in practice. Ask on production.",
                            RuleFilter: line));
                    }
                }

                // DmarcSummary is taken from the first dmarc record with trailing whitespace
                // trimmed. When no submissions CNAME field exists, a descriptive text is returned
                // in its place.
                return new DomainAdminDto(
                    d.Id, d.TenantId, d.Name, d.IsPrimary, d.IsDisabled, d.LocalAddressDefault,
                    d.CreatedUtc,
                    Records: records,
                    DmarcSummary: (records.FirstOrDefault(f => f.Kind == "dmarc")?.Value ?? string.Empty).TrimEnd(),
                    Cname: fields.FirstOrDefault(f => (f.Kind ?? string.Empty).Equals("cname-submissions", StringComparison.OrdinalIgnoreCase)
                            || (f.Name ?? string.Empty).Equals("submissions", StringComparison.OrdinalIgnoreCase))?.Value
                        ?? $"submissions.{d.Name.Trim().Trim('.')} (see records list or net/olap to resolve canonical suffix for tenant)",
                    AdvisorFields: fields,
                    MtaStsEnabled: sts.Enabled,
                    MtaStsMode: sts.Mode,
                    MtaStsMaxAge: sts.MaxAge,
                    MtaStsMxJoined: sts.MxMatch);
            }));
        });

        group.MapPost("/domains", async (
            UpsertDomainDto dto,
            HttpContext http,
            IMailStore store,
            HotPathCache? cache,
            IClusterCoordinator? cluster,
            ServerNetworkDiagnosticsService? serverNet,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();

            // MTA-STS is stored as enabled only when requested and the well-known policy approval
            // is present. Otherwise it is stored disabled without an error.
            var path = NormalizeLegacyWellKnownPath(dto.LegacyWellKnownMtaStsPath);
            var sts = new MtaStsDomainSpec
            {
                Enabled = dto.MtaStsEnabled == true && MtaStsPath.HasWellKnownPolicyApproval,
                Mode = MtaStsUi.NormalizeMode(dto.MtaStsMode),
                MaxAge = MtaStsUi.NormalizeMaxAge(dto.MtaStsMaxAge),
                MxMatch = MtaStsUi.NormalizeMxJoined(dto.MtaStsMxJoined),
                LegacyWellKnownPath = path
            };

            var d = new Domain
            {
                Id = dto.Id ?? Guid.NewGuid(),
                TenantId = dto.TenantId,
                Name = dto.Name.Trim(),
                IsPrimary = dto.IsPrimary ?? false,
                IsDisabled = dto.IsDisabled ?? false,
                LocalAddressDefault = dto.LocalAddressDefault ?? false,
                MtaStsJson = MtaStsDomainJson.Serialize(sts)
            };

            // Other primaries in the same tenant are cleared before this domain is saved, so the
            // tenant ends up with one primary.
            if (d.IsPrimary)
            {
                var others = await store.ListAsync<Domain>(
                    Q(x => x.TenantId == d.TenantId && x.IsPrimary && x.Id != d.Id),
                    ct);
                foreach (var o in others)
                {
                    o.IsPrimary = false;
                    await SaveRowAsync(store, o, ct);
                }
            }

            await SaveRowAsync(store, d, ct);
            await InvalidateAndFanOutAsync(cache, cluster, "domains", ct);
            // Certificate hosts are read from the store here, not from the in-memory selector. The
            // advisor fields hold only the DNS records, without the per-MX MTA-STS rows that the
            // list route adds.
            var certHosts = await DynamicSniCertificateSelector.LoadCertificateHostsFromStoreAsync(store, ct);
            var records = AdminDnsAdvisorService.Build(serverNet, d, certHosts);
            var advisorFields = records.Select(r =>
                new DomainDnsAdvisorFieldDto(r.Kind, r.Type, r.Name, r.Value, r.TtlHint, r.Notes, r.RuleFilter)).ToList();
            return Results.Ok(new DomainAdminDto(
                d.Id, d.TenantId, d.Name, d.IsPrimary, d.IsDisabled, d.LocalAddressDefault,
                d.CreatedUtc,
                records,
                DmarcSummary: records.FirstOrDefault(r => r.Kind == "dmarc")?.Value ?? string.Empty,
                Cname: advisorFields.FirstOrDefault(f => (f.Kind ?? string.Empty).Equals("cname-submissions", StringComparison.OrdinalIgnoreCase)
                        || (f.Name ?? string.Empty).Equals("submissions", StringComparison.OrdinalIgnoreCase))?.Value,
                AdvisorFields: advisorFields,
                MtaStsEnabled: sts.Enabled,
                MtaStsMode: sts.Mode,
                MtaStsMaxAge: sts.MaxAge,
                MtaStsMxJoined: sts.MxMatch));
        });

        group.MapPost("/domains/{id:guid}/mta-sts", async (
            Guid id,
            UpdateMtaStsSettingsDto dto,
            HttpContext http,
            IMailStore store,
            HotPathCache? cache,
            IClusterCoordinator? cluster,
            MtaStsPolicyService mtaSts,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            var d = await store.GetAsync<Domain>(id, ct);
            if (d is null) return Results.NotFound();
            try
            {
                await mtaSts.Apply(
                    dto.Enabled,
                    dto.Mode,
                    dto.MaxAge,
                    dto.MxJoined,
                    dto.LegacyWellKnownMtaStsPath,
                    d,
                    store,
                    cache,
                    cluster);
                return Results.NoContent();
            }
            catch (Exception e)
            {
                // Errors from applying MTA-STS are returned as 409 with the message. A missing
                // domain gives 404 first.
                return Results.Conflict(new { message = e.Message });
            }
        });

        group.MapDelete("/domains/{id:guid}", async (
            Guid id,
            HttpContext http,
            IMailStore store,
            HotPathCache? cache,
            IClusterCoordinator? cluster,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            await store.DeleteAsync<Domain>(id, ct);
            await InvalidateAndFanOutAsync(cache, cluster, "domains", ct);
            return Results.NoContent();
        });

        group.MapPost("/domains/{id:guid}/rename", async (
            Guid id,
            RenameDomainDto dto,
            HttpContext http,
            IMailStore store,
            DomainRenameService svc,
            HotPathCache? cache,
            IClusterCoordinator? cluster,
            IMailEventBus? events,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();

            var result = await svc.RenameAsync(id, dto.NewName, ct);
            // A failed rename returns 400 with zeroed counters, so the client sees the same shape
            // either way.
            if (result.Domain is null)
                return Results.BadRequest(new
                {
                    message = result.Error ?? "Rename failed.",
                    oldName = result.OldName,
                    newName = result.NewName,
                    accountsUpdated = 0,
                    primaryAddressesRedirected = 0,
                    messagesUpdated = 0,
                    aliasRowsUpdated = 0,
                    tlsCertificateRenamed = false,
                    dmarcSettingsRenamed = false,
                    legacyWellKnownPath = string.Empty
                });

            // Caches are invalidated before the renamed event is published, so listeners that
            // reload see the new name.
            await InvalidateAndFanOutAsync(cache, cluster, "domains", ct);
            if (events is not null)
            {
                await events.PublishAsync(new
                {
                    type = "domain.renamed",
                    domainId = id,
                    oldName = result.OldName,
                    newName = result.NewName,
                    accountsUpdated = result.AccountsUpdated,
                    primaryAddressesRedirected = result.PrimaryAddressesRedirected,
                    messagesUpdated = result.MessagesUpdated,
                    aliasRowsUpdated = result.AliasRowsUpdated,
                    tlsCertificateRenamed = result.TlsCertificateRenamed,
                    dmarcSettingsRenamed = result.DmarcSettingsRenamed
                }, ct);
            }

            return Results.Ok(new
            {
                result.OldName,
                result.NewName,
                result.AccountsUpdated,
                result.PrimaryAddressesRedirected,
                result.MessagesUpdated,
                result.AliasRowsUpdated,
                result.TlsCertificateRenamed,
                result.DmarcSettingsRenamed,
                result.LegacyWellKnownPath,
                result.Error
            });
        });

        group.MapGet("/principals", async (
            Guid? domainId,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();

            // A missing domainId or Guid.Empty lists principals from every domain.
            var dId = domainId ?? Guid.Empty;
            IReadOnlyList<MailPrincipal> principals = dId == Guid.Empty
                ? await store.ListAsync<MailPrincipal>(ct)
                : await store.ListAsync<MailPrincipal>(Q(principal => principal.DomainId == dId), ct);

            // With no principals, the route returns an empty array before any alias, password,
            // mailbox or message query runs.
            if (principals.Count == 0) return Results.Ok(Array.Empty<MailPrincipalAdminDto>());

            var ids = principals.Select(x => x.Id).ToHashSet();
            // Aliases and app passwords are each loaded in one query over all listed principals,
            // then grouped per principal in memory.
            var aliases = await store.ListAsync<MailAddressAlias>(Q(a => ids.Contains(a.PrincipalId)), ct);
            var app = await store.ListAsync<ApplicationPassword>(Q(a => ids.Contains(a.PrincipalId)), ct);

            var topLevel = await store.ListAsync<Mailbox>(m => m.ParentId == null, orderBy: static m => m.Name, ct);
            // Counts and previews are built only from the newest 50,000 non-deleted messages
            // across the whole server. A message outside that window does not count toward
            // liveCount and cannot become the preview.
            var msgTop = await store.ListAsync<MailMessage>(Q(m => m.DeletedUtc == null), orderBy: static m => m.ReceivedUtc, desc: true, skip: 0, take: 50_000, ct);

            // Stateful satellite statuses are DB-only here; the route never calls a satellite.
            var deviceIds = app.Select(a => a.DeviceId).Where(d => !string.IsNullOrWhiteSpace(d)).Distinct().ToList();
            // Device ids are compared ordinally, so case differences count as different devices.
            // ToDictionary needs each DeviceId to appear once among the returned rows, or it
            // throws.
            var statusByDevice = deviceIds.Count == 0
                ? new Dictionary<string, MobileSatelliteDevice>(StringComparer.Ordinal)
                : (await store.ListAsync<MobileSatelliteDevice>(Q(s => deviceIds.Contains(s.DeviceId)))).ToDictionary(
                    x => x.DeviceId,
                    x => x,
                    StringComparer.Ordinal);

            var payload = principals.Select(x =>
            {
                // The calendar-out label stays "off" unless some entitlement grants
                // DirectOutgoingCalendar or Administrator. That entitlement must also be
                // unexpired; a null ExpiresUtc counts as never expiring.
                string calOut = "off";
                var pe = x.ContentRightsEntitlements;
                var hasActiveCalOut = pe.Any(e => (e.GrantedRight & (ContentAccessRights.DirectOutgoingCalendar | ContentAccessRights.Administrator)) != 0
                                                  && (e.ExpiresUtc is null || e.ExpiresUtc > DateTime.UtcNow));
                const int teamMax = 25;
                var teamCount = pe.Count(e =>
                    ContentRightsResourceOwnerResolver.AccessPrincipalTypeString(e.MemberKind) is
                        var k
                        && k == PrincipalResourceTypes.MailPrincipal);
                if (hasActiveCalOut)
                {
                    // With no MailPrincipal-type members the label is "owner". Otherwise the label
                    // shows the member count capped at 25; for example, 30 members gives
                    // "default-shared-with-25". The teamCount passed in the stats is not capped.
                    calOut = teamCount == 0 ? "owner" : $"default-shared-with-{Math.Min(teamMax, teamCount)}";
                }

                var inbox = topLevel.FirstOrDefault(b =>
                    x.DomainId == b.DomainId
                    && string.Equals(b.Name, "Inbox", StringComparison.OrdinalIgnoreCase));
                var aliasRows = aliases
                    .Where(a => a.PrincipalId == x.Id)
                    .OrderByDescending(a => a.IsPrimary)
                    .ThenBy(a => a.Address)
                    .ToArray();
                var boxForPrimary = inbox
                    ?? (aliasRows.Any(a => a.IsPrimary)
                        ? topLevel.FirstOrDefault(b =>
                            aliasRows.Any(a => a.IsPrimary)
                            && string.Equals(b.Name, aliasRows.First(a => a.IsPrimary).Address.Split('@', 2)[0], StringComparison.OrdinalIgnoreCase)
                            && x.DomainId == b.DomainId)
                        : null)
                    ?? topLevel.FirstOrDefault(b => x.DomainId == b.DomainId);

                var liveCount = 0;
                byte[]? lastPreview = null;
                var lastUtc = x.LastLoginUtc;
                if (boxForPrimary is not null)
                {
                    // Drafts are excluded from both the count and the preview. A null MessageState
                    // counts as a non-draft.
                    liveCount = msgTop.Count(m =>
                        m.MailboxId == boxForPrimary.Id
                        && (m.MessageState is null || !m.MessageState.Equals("draft", StringComparison.OrdinalIgnoreCase)));
                    var latest = msgTop
                        .Where(m => m.MailboxId == boxForPrimary.Id
                            && (m.MessageState is null || !m.MessageState.Equals("draft", StringComparison.OrdinalIgnoreCase)))
                        .OrderByDescending(m => m.ReceivedUtc)
                        .Select(m => (m.Subject, Preview: MailMessageListPreview.BuildListPreviewUtf8(m.BodyText), m.ReceivedUtc))
                        .FirstOrDefault();
                    // When the mailbox holds no qualifying message, latest is the default tuple.
                    // In that case the preview stays null and lastUtc stays at the last login.
                    if (latest != default)
                    {
                        // The subject is cut to at most 200 characters. A non-empty subject is
                        // combined with the body preview; an empty subject leaves only the body
                        // preview.
                        lastPreview = latest.Subject[..Math.Min(200, latest.Subject.Length)] is { Length: > 0 } sub
                            ? MailMessageListPreview.Utf8PreferSubjectOverBody(sub, latest.Preview)
                            : latest.Preview;
                        // lastUtc is the later of last login and newest message time. A principal
                        // that has never logged in takes the message time.
                        lastUtc = x.LastLoginUtc is null || latest.ReceivedUtc > x.LastLoginUtc
                            ? latest.ReceivedUtc
                            : x.LastLoginUtc;
                    }
                }

                MobileSatelliteConnectionStatus? st = null;
                DateTime? lastSeen = null;
                var appSorted = app.Where(a => a.PrincipalId == x.Id)
                    .OrderByDescending(a => a.CreatedUtc)
                    .ToArray();
                // App passwords are walked newest first. Status and last-seen come from the first
                // one whose device has a satellite row, and the loop stops there.
                foreach (var ap in appSorted)
                {
                    if (string.IsNullOrWhiteSpace(ap.DeviceId))
                        continue;
                    if (!statusByDevice.TryGetValue(ap.DeviceId!, out var m) || m is null)
                        continue;
                    st = m.ConnectionStatus;
                    lastSeen = m.LastSeenUtc;
                    // For Apple devices with a blank or pool-like display name, the app password's
                    // label is used instead. This changes only the loaded row object shared within
                    // this request; this handler writes nothing back.
                    if (string.Equals(m.Platform, "apple", StringComparison.Ordinal)
                        && !string.IsNullOrWhiteSpace(ap.DeviceLabel)
                        && (string.IsNullOrWhiteSpace(m.DisplayName)
                            || LooksLikePoolOrSlug(m.DisplayName, m.DeviceId)))
                        m.DisplayName = ap.DeviceLabel.Trim();

                    break;
                }

                // This counts distinct device ids that have a satellite row, leaving out the
                // stateless desktop device id. App passwords without a matching satellite row do
                // not count.
                var statefulSatelliteCount = appSorted.Select(a => a.DeviceId)
                    .Where(d => !string.IsNullOrWhiteSpace(d)
                        && statusByDevice.TryGetValue(d!, out var row) && row is not null
                        && !string.Equals(row.DeviceId, IosSynchronizationService.StatelessOutlookDesktopDeviceId, StringComparison.Ordinal))
                    .Distinct(StringComparer.Ordinal)
                    .Count();

                return new MailPrincipalAdminDto(
                    x.Id,
                    x.DomainId,
                    x.PrimaryEmail,
                    x.DisplayName,
                    x.Role,
                    x.IsDisabled,
                    x.RequiresPasswordReset,
                    x.CreatedUtc,
                    x.LastLoginUtc,
                    aliasRows.Select(a => new MailAddressAliasDto(a.Id, a.Address, a.IsPrimary)).ToArray(),
                    appSorted.Select(a => new ApplicationPasswordLabelDto(a.Id, a.Label, a.CreatedUtc, a.DeviceId)).ToArray(),
                    Stat: new MailPrincipalAdminStatsDto(
                        liveCount,
                        x.SyncCount,
                        lastUtc,
                        calOut,
                        teamCount,
                        LastSatelliteDeviceDisplayName: null,
                        st,
                        lastSeen,
                        LastMessagePreview: lastPreview,
                        ApplicationPasswordCount: appSorted.Length,
                        SatelliteDeviceCount: statefulSatelliteCount));
            }).ToArray();

            return Results.Ok(payload);
        });

        group.MapGet("/geoip", async (
            string? ip,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            GeoIpService geoIp,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            // An unresolvable or missing IP returns the Unknown country with 200.
            if (!geoIp.TryGetWorldCountry(ip, out var c) || c is null)
                return Results.Ok(GeoCountryDto.Unknown);
            return Results.Ok(c);
        });

        group.MapGet("/server/stats", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            MessageTraceService traces,
            LoginActivityService logins,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            var rows = await traces.GetEntityUsageAsync(EntityTraceCounterNames.ServerRoot, ct);
            return Results.Ok(new EntityUsageStatsDto(
                "server",
                null,
                Label: "entire server",
                Counters: rows.Select(static r => new EntityUsageCounterDto(r.CounterName, r.Value, r.UpdatedUtc)).ToArray(),
                StorageBytes: await traces.GetStorageBytesAsync(AuditCrudBandwidthCounters.ScopeServer, null, ct),
                DailySummary: await traces.GetDailySummaryAsync(EntityTraceCounterNames.ServerRoot, logins, ct)));
        });

        group.MapGet("/principals/{id:guid}/stats", async (
            Guid id,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            MessageTraceService traces,
            LoginActivityService logins,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            var principal = await store.GetAsync<MailPrincipal>(id, ct);
            if (principal is null) return Results.NotFound();
            var ownerName = principal.PrimaryEmail.Split('@', 2)[0];
            var rows = await traces.GetEntityUsageAsync(EntityTraceCounterNames.Account(ownerName), ct);
            return Results.Ok(new EntityUsageStatsDto(
                "account",
                id,
                principal.PrimaryEmail,
                Label: "Mailbox",
                Counters: rows.Select(static r => new EntityUsageCounterDto(r.CounterName, r.Value, r.UpdatedUtc)).ToArray(),
                StorageBytes: await traces.GetStorageBytesAsync(AuditCrudBandwidthCounters.ScopeAccount, ownerName, ct),
                DailySummary: await traces.GetDailySummaryAsync(EntityTraceCounterNames.Account(ownerName), logins, ct)));
        });

        group.MapGet("/domains/{id:guid}/stats", async (
            Guid id,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            MessageTraceService traces,
            LoginActivityService logins,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            var domain = await store.GetAsync<Domain>(id, ct);
            if (domain is null) return Results.NotFound();
            var rows = await traces.GetEntityUsageAsync(EntityTraceCounterNames.Domain(domain.Name), ct);
            return Results.Ok(new EntityUsageStatsDto(
                "domain",
                id,
                domain.Name,
                Label: "Domain",
                Counters: rows.Select(static r => new EntityUsageCounterDto(r.CounterName, r.Value, r.UpdatedUtc)).ToArray(),
                StorageBytes: await traces.GetStorageBytesAsync(AuditCrudBandwidthCounters.ScopeDomain, domain.Name, ct),
                DailySummary: await traces.GetDailySummaryAsync(EntityTraceCounterNames.Domain(domain.Name), logins, ct)));
        });

        group.MapGet("/principals/{id:guid}", async (
            Guid id,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();

            var principal = await store.GetAsync<MailPrincipal>(id, ct);
            if (principal is null) return Results.NotFound();
            var aliases = await store.ListAsync<MailAddressAlias>(Q(a => a.PrincipalId == principal.Id), ct);
            // The final order is newest app password first.
            var app = (await store.ListAsync<ApplicationPassword>(
                    Q(a => a.PrincipalId == principal.Id),
                    orderBy: static a => a.CreatedUtc,
                    ct))
                .OrderByDescending(a => a.CreatedUtc)
                .ToArray();
            // This single-principal view reports a live count of 0, "off", and no satellite
            // status. Its device count includes every distinct device id, whether or not a
            // satellite row exists.
            var teamCount = principal.ContentRightsEntitlements.Count(e =>
                ContentRightsResourceOwnerResolver.AccessPrincipalTypeString(e.MemberKind) is var k
                && k == PrincipalResourceTypes.MailPrincipal);
            return Results.Ok(new MailPrincipalAdminDto(
                principal.Id, principal.DomainId, principal.PrimaryEmail, principal.DisplayName, principal.Role,
                principal.IsDisabled, principal.RequiresPasswordReset, principal.CreatedUtc,
                principal.LastLoginUtc,
                aliases.Select(a => new MailAddressAliasDto(a.Id, a.Address, a.IsPrimary)).ToArray(),
                app.Select(a => new ApplicationPasswordLabelDto(a.Id, a.Label, a.CreatedUtc, a.DeviceId)).ToArray(),
                Stat: new MailPrincipalAdminStatsDto(
                    0, principal.SyncCount, principal.LastLoginUtc, "off", teamCount,
                    LastSatelliteDeviceDisplayName: null,
                    ConnectionStatus: null,
                    LastSeenUtc: null,
                    ApplicationPasswordCount: app.Length,
                    SatelliteDeviceCount: app
                        .Where(a => !string.IsNullOrWhiteSpace(a.DeviceId))
                        .Select(a => a.DeviceId)
                        .Distinct(StringComparer.Ordinal)
                        .Count()
                )));
        });

        group.MapPost("/principals", async (
            UpsertPrincipalAdminDto dto,
            HttpContext http,
            IMailStore store,
            HotPathCache? cache,
            IClusterCoordinator? cluster,
            ClusterLicenseService? clusterLicense,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            var domain = await store.GetAsync<Domain>(dto.DomainId, ct);
            if (domain is null) return Results.BadRequest(new { error = "Unknown domain." });

            // Both entitlement sets are parsed and merged before anything is written. Invalid rows
            // therefore end in a 400 with no stored change.
            var cur = ContentRightsEntitlementProto.FromStored(
                dto.CurrentAccountMemberRows?.Select(static r => r.ToDto()).ToArray());
            var want = ContentRightsEntitlementProto.FromStored(
                dto.NewAccountMemberRows?.Select(static r => r.ToDto()).ToArray());
            string access;
            try
            {
                access = ContentRightsEntitlementProto.FromProtocols(cur, want, dto.MergeAccountRights);
            }
            catch (Exception ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }

            MailPrincipal principal;
            // A non-empty id must match an existing principal or the route returns 404. A missing
            // or empty id creates a new principal.
            if (dto.Id is { } existingId && existingId != Guid.Empty)
            {
                var existing = await store.GetAsync<MailPrincipal>(existingId, ct);
                if (existing is null) return Results.NotFound();
                principal = existing;
            }
            else
            {
                principal = new MailPrincipal();
            }

            principal.DomainId = dto.DomainId;
            principal.PrimaryEmail = dto.PrimaryEmail.Trim();
            principal.DisplayName = dto.DisplayName?.Trim();
            // A blank password leaves the stored hash unchanged. A non-blank one is trimmed before
            // hashing, so leading and trailing spaces are not part of the password.
            if (!string.IsNullOrWhiteSpace(dto.NewPassword))
                principal.PasswordHash = AuthCrypto.HashPassword(dto.NewPassword.Trim());
            // Role and the nullable flags are overwritten only when supplied. Omitted fields keep
            // their stored values.
            if (!string.IsNullOrWhiteSpace(dto.Role))
                principal.Role = dto.Role;
            if (dto.IsDisabled is { } d) principal.IsDisabled = d;
            if (dto.RequiresPasswordReset is { } r) principal.RequiresPasswordReset = r;
            if (dto.ClearApplicationPasswordDevice is { } c) principal.ClearApplicationPasswordDeviceForNextSync = c;

            Guid upserted;
            if (principal.Id == Guid.Empty)
            {
                // For a new principal the license check runs before the insert, so a refused
                // mailbox is never stored. Its exception is not caught here.
                if (clusterLicense is not null)
                    await clusterLicense
                        .EnsureNewMailboxPrincipalAllowedAsync(store, principal.DomainId, ct)
                        .ConfigureAwait(false);
                upserted = await store.InsertAsync(principal, ct);
                principal.Id = upserted;
            }
            else
            {
                // Only the update path checks ownership. The stored entitlements merged with the
                // requested ones must still contain an Owner, or the route returns 400 before any
                // update.
                if (!ContentRightsEntitlementProto.HasOwner(
                    ContentRightsEntitlementProto.FromProtocols(principal.ContentRightsEntitlements, want, merge: true)))
                    return Results.BadRequest(new { error = "At least one member must have the Owner right." });
                await store.UpdateAsync(principal, ct);
                upserted = principal.Id;
            }

            // Entitlements are replaced with the requested set only now, because each one needs
            // principal.Id. For a new principal that id exists only after the insert, which is why
            // a second update follows.
            principal.ContentRightsEntitlements = want
                .Select(g => ContentRightsResourceOwnerResolver.CreateEntitlement(
                    ContentRightsEntitlementProto.ToOwnerResourceKind(g.MemberKind),
                    Guid.Empty,
                    g.OwnerResourceTypeRaw,
                    g.MemberKind,
                    g.MemberType,
                    g.Right,
                    g.ExpiresUtc,
                    principal.Id,
                    principal.DomainId))
                .ToArray();
            await store.UpdateAsync(principal, ct);

            // When the principal uses its primary email as primary, other primary aliases are
            // demoted first. The alias for PrimaryEmail is then created or marked primary, so
            // exactly one primary alias matches PrimaryEmail.
            if (principal.UseAsPrimary)
            {
                var others = Q(
                    a => a.PrincipalId == principal.Id && a.IsPrimary && a.Address != principal.PrimaryEmail);
                var otherPrimaries = await store.ListAsync(others, ct);
                foreach (var o in otherPrimaries)
                {
                    o.IsPrimary = false;
                    await store.UpdateAsync(o, ct);
                }

                var matching = Q(a => a.PrincipalId == principal.Id && a.Address == principal.PrimaryEmail);
                var exact = await store.ListAsync(matching, skip: 0, take: 1, ct);
                if (exact.Count == 0)
                {
                    await store.InsertAsync(new MailAddressAlias
                        {
                            DomainId = principal.DomainId,
                            PrincipalId = principal.Id,
                            Address = principal.PrimaryEmail,
                            IsPrimary = true
                        },
                        ct);
                }
                else
                {
                    exact[0].IsPrimary = true;
                    await store.UpdateAsync(exact[0], ct);
                }
            }

            await InvalidateAndFanOutAsync(cache, cluster, "principals", ct);
            // A create returns 201 with a location built from the group prefix. An update returns
            // 200.
            if (dto.Id is null || dto.Id == Guid.Empty)
                return Results.Created($"/api/admin/principals/{upserted}", new { ok = true, id = upserted });
            return Results.Ok(new { ok = true });
        });

        group.MapDelete("/principals/{id:guid}", async (
            Guid id,
            HttpContext http,
            IMailStore store,
            HotPathCache? cache,
            IClusterCoordinator? cluster,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();

            await store.DeleteAsync<MailPrincipal>(id, ct);
            await InvalidateAndFanOutAsync(cache, cluster, "principals", ct);
            return Results.NoContent();
        });

        group.MapPost("/principals/{id:guid}/reset-2fa", async (
            Guid id,
            ResetTwoFactorAdminDto dto,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            var principal = await store.GetAsync<MailPrincipal>(id, ct);
            if (principal is null) return Results.NotFound();
            principal.TotpEnabled = false;
            principal.TotpSecret = null;
            // An omitted RequireNewPassword keeps the current flag. Only TOTP is cleared here;
            // passkeys are left untouched.
            principal.RequiresPasswordReset = dto.RequireNewPassword ?? principal.RequiresPasswordReset;
            await store.UpdateAsync(principal, ct);
            return Results.NoContent();
        });

        group.MapPost("/principals/{id:guid}/revoke-sessions", async (
            Guid id,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            var principal = await store.GetAsync<MailPrincipal>(id, ct);
            if (principal is null) return Results.NotFound();
            // Sessions issued before this instant are cut off by the stored timestamp.
            principal.RevokeSessionsBefore = DateTime.UtcNow;
            await store.UpdateAsync(principal, ct);
            return Results.NoContent();
        });

        group.MapPost("/principals/{id:guid}/aliases", async (
            Guid id,
            UpsertAliasAdminDto dto,
            HttpContext http,
            IMailStore store,
            HotPathCache? cache,
            IClusterCoordinator? cluster,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            var principal = await store.GetAsync<MailPrincipal>(id, ct);
            if (principal is null) return Results.NotFound();
            // The address is trimmed and is non-primary by default. No other alias is changed
            // here; switching the primary goes through the primary-address route.
            await store.InsertAsync(new MailAddressAlias
                {
                    DomainId = principal.DomainId,
                    PrincipalId = principal.Id,
                    Address = dto.Address.Trim(),
                    IsPrimary = dto.IsPrimary ?? false
                },
                ct);
            await InvalidateAndFanOutAsync(cache, cluster, "principals", ct);
            return Results.Ok();
        });

        group.MapPost("/principals/{id:guid}/primary-address", async (
            Guid id,
            SetPrimaryAddressAdminDto dto,
            HttpContext http,
            IMailStore store,
            HotPathCache? cache,
            IClusterCoordinator? cluster,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            var principal = await store.GetAsync<MailPrincipal>(id, ct);
            if (principal is null) return Results.NotFound();
            // The alias must belong to this principal and match the trimmed address exactly.
            // Otherwise the route returns 400.
            var alias = await store.SingleOrDefaultAsync(
                Q(a => a.PrincipalId == principal.Id && a.Address == dto.Address.Trim()),
                ct);
            if (alias is null) return Results.BadRequest(new { error = "Address is not linked to this account." });
            await PrimaryMailbox.ApplyAsync(store, principal, alias, ct);
            await InvalidateAndFanOutAsync(cache, cluster, "principals", ct);
            return Results.Ok(new { ok = true, primary = principal.PrimaryEmail });
        });

        group.MapDelete("/principals/{id:guid}/aliases/{address}", async (
            Guid id, string address,
            HttpContext http,
            IMailStore store,
            HotPathCache? cache,
            IClusterCoordinator? cluster,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            // The route address is trimmed before matching. The route returns 204 whether or not a
            // row was deleted.
            await store.ExecuteAsync<MailAddressAlias>(
                MutDb => MutDb.DeleteWhere(a => a.PrincipalId == id && a.Address == address.Trim()),
                ct);
            await InvalidateAndFanOutAsync(cache, cluster, "principals", ct);
            return Results.NoContent();
        });

        group.MapDelete("/principals/{id:guid}/app-passwords/{appPwId:guid}", async (
            Guid id, Guid appPwId,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            var row = await store.GetAsync<ApplicationPassword>(appPwId, ct);
            // The password is deleted only when it belongs to the principal in the route. The
            // route returns 204 either way.
            if (row is not null && row.PrincipalId == id)
                await store.DeleteAsync<ApplicationPassword>(appPwId, ct);
            return Results.NoContent();
        });

        group.MapDelete("/principals/{id:guid}/passkeys/{passkeyId:guid}", async (
            Guid id,
            Guid passkeyId,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            await auth.RemovePasskeyAsync(id, passkeyId, ct);
            return Results.NoContent();
        });

        group.MapPost("/principals/{id:guid}/empty-mailbox/{mailboxId:guid}", async (
            Guid id, Guid mailboxId,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            var box = await store.GetAsync<Mailbox>(mailboxId, ct);
            if (box is null) return Results.NotFound();
            // Messages in the mailbox are purged up to the deleted cutoff. A missing mailbox gives
            // 404.
            await new MailboxMaintenance(store).PurgeMessagesAsync(box, MaintenanceCutoff.UntilDeleted(), ct);
            return Results.NoContent();
        });

        group.MapGet("/security-rules", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            // At most 1000 rules are read, oldest first. The count reflects that fetch (up to
            // 1000), while only the first 200 are returned.
            var rows = await store.ListAsync<SecurityRule>(null, o => o.CreatedUtc, false, 0, 1000, ct);
            return Results.Ok(new
            {
                count = rows.Count,
                rows = rows.Take(200).Select(ToAdminDto).ToArray()
            });
        });

        group.MapPost("/security-rules", async (
            Evribex.Core.Domain.SecurityRule rule,
            HttpContext http,
            IMailStore store,
            HotPathCache? cache,
            IClusterCoordinator? cluster,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            if (rule.Id == Guid.Empty) rule.Id = Guid.NewGuid();
            // CreatedUtc is set to server time on every post, including one that reuses an
            // existing id.
            rule.CreatedUtc = DateTime.UtcNow;
            await store.SaveAsync(rule, ct);
            if (cache is not null || cluster is not null)
                await InvalidateAndFanOutAsync(cache, cluster, "security-rules", ct);
            return Results.Ok(rule);
        });

        group.MapDelete("/security-rules/{id:guid}", async (
            Guid id,
            HttpContext http,
            IMailStore store,
            HotPathCache? cache,
            IClusterCoordinator? cluster,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            await store.DeleteAsync<SecurityRule>(id, ct);
            if (cache is not null || cluster is not null)
                await InvalidateAndFanOutAsync(cache, cluster, "security-rules", ct);
            return Results.NoContent();
        });

        group.MapGet("/outbound-stats", async (
            int? take,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            // The number of rows defaults to TrackMax and is clamped to 1..64. The most recently
            // updated targets come first.
            var n = Math.Clamp(take ?? OutboundReputation.TrackMax, 1, 64);
            var rows = await store.ListAsync<OutboundTargetReputation>(
                null,
                o => o.LastUpdatedUtc,
                descending: true,
                skip: 0,
                take: n,
                ct);
            return Results.Ok(new OutboundStatsAdminDto(rows.Select(r => new OutboundDomainStatisticDto(
                    r.TargetDomain,
                    r.FailureCount,
                    r.TemporaryFailureCount,
                    r.LastFailureUtc ?? default(DateTime),
                    r.LastSuccessUtc ?? default(DateTime),
                    r.TimeoutCount,
                    r.LastSmtpResponse,
                    r.MinSuccessTimeMs,
                    r.MaxSuccessTimeMs,
                    r.TotalSuccessTimeMs,
                    r.SuccessCount,
                    r.IsfrPolicy,
                    r.LockedManually,
                    r.EffectiveTlsRequired,
                    r.LockedUntilUtc,
                    r.LockedManually ? "Manual priority lock is active." : (string?)null,
                    r.LockedUntilUtc is { } u ? $"Scheduled lock until {u:O}" : (string?)null))
                .ToList()));
        });

        group.MapPost("/outbound-stats/clear-lock", async (
            ClearOutboundLockDto dto,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var op = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(op.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            await OutboundReputation.ClearLockAsync(dto.TargetDomain, store: store, ct: ct);
            return Results.NoContent();
        });

        group.MapGet("/queue", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            // Up to 2000 queue items are read, ordered by next attempt. Only the 50 due soonest
            // are returned.
            var q = (await store.ListAsync<SmtpQueueItem>(
                    null,
                    d => d.NextAttemptUtc,
                    false,
                    0,
                    2000,
                    ct))
                .Take(50)
                .Select(d => new SmtpQueueAdminDto(
                d.Id,
                d.RelayFromAddress,
                d.RelayToFulfillmentAddress,
                d.TargetServer,
                d.State,
                d.AttemptCount,
                d.NextAttemptUtc,
                d.LastResponse,
                d.Dsn))
                .ToArray();
            return Results.Ok(q);
        });

        // --- TLS ADMIN visibility (read-only) ---
        group.MapGet("/tls", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            var tls = await store.GetGlobalTlsAsync(ct);
            string fp;
            try
            {
                // If the fingerprint cannot be read, for example when no certificate is present,
                // an empty string is returned instead of an error.
                fp = tls.GetCertificateFingerprintHex();
            }
            catch
            {
                fp = string.Empty;
            }

            return Results.Ok(new TlsAdminDto(
                true,
                tls.Enabled,
                tls.CertificateBase64.Length > 0,
                tls.IsCertificateRevoked,
                tls.IsReady,
                fp,
                tls.PendingCertificateBase64.Length > 0,
                tls.PendingRenewalRecommendedUtc,
                tls.Mode.ToString(),
                tls.CertificateHost,
                tls.CertificateExpiresAtUtc,
                tls.CertificateWarning,
                tls.CertificateLastFailureUtc,
                tls.AcmeRenewDaysBeforeExpiry,
                tls.AcmeHttpChallengePort,
                Environment.MachineName,
                tls.DkimPolicy,
                tls.MtaStsProxyUseJavaServer,
                tls.MtaStsProxyHttpPort,
                tls.MtaStsProxyHttpsPort,
                tls.MtaStsProxyBindIpv4,
                tls.MtaStsProxyBindIpv6));
        });

        // --- TLS DNS advisor: authoritative "what should I publish" (Let's Encrypt TXT, submissions CNAME) ---
        group.MapGet("/tls/dns-advisor", async (
            string? host,
            bool? skipDnsCheck,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            AdminTlsAndDnsAdvisorService advisor,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            // The host must be a bare FQDN. Only InvalidOperationException from the advisor
            // becomes a 400; other exceptions propagate.
            if (string.IsNullOrWhiteSpace(host))
                return Results.BadRequest(new { error = "host is required (FQDN, no scheme)" });
            try
            {
                var inspect = await advisor.BuildInspectorAsync(host, skipDnsCheck, ct);
                return Results.Ok(inspect);
            }
            catch (InvalidOperationException e)
            {
                return Results.BadRequest(new { error = e.Message });
            }
        });

        group.MapGet("/tls/webmail-hosts", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            WebmailHostnameRegistry webmail,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            var g = await store.GetGlobalTlsAsync(ct);
            var list = WebmailHostnameRegistry.FromTlsRow(g);
            var reserved = await webmail.ListReservedForUiAsync(ct);
            return Results.Ok(new WebmailHostsAdminDto(
                list.Enabled,
                list.PublicHostname,
                list.HostNames.Select(h => new WebmailHostEntryDto(h.HostName, h.TlsSniHint, h.IsPrimary)).ToArray(),
                [.. reserved]));
        });

        group.MapPut("/tls/webmail-hosts", async (
            WebmailHostsRequestDto dto,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            WebmailHostnameRegistry webmail,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            var g = await store.GetGlobalTlsAsync(ct);
            // Enabling the host list requires an installed certificate, meaning a mode other than
            // None and non-empty certificate bytes. Disabling is allowed without one.
            if ((g.Mode == TlsCertManagerMode.None || g.CertificateBase64.Length == 0) && dto.Enabled)
                return Results.BadRequest(new { error = "Install a native TLS certificate before enabling the webmail host list." });
            // Entries with a blank host name are dropped. A blank SNI hint is stored as null.
            var entries = (dto.HostNames ?? [])
                .Where(static h => !string.IsNullOrWhiteSpace(h.HostName))
                .Select(static h => new WebmailHostEntry
                {
                    HostName = h.HostName,
                    TlsSniHint = string.IsNullOrWhiteSpace(h.TlsSniHint) ? null : h.TlsSniHint,
                    IsPrimary = h.IsPrimary
                })
                .ToList();
            try
            {
                // Rule violations arrive as ArgumentException and become a 400. Nothing is
                // persisted in that case, because the upsert comes after.
                g = await WebmailHostRuleEngine.ValidateAndApplyAsync(
                    g,
                    enabled: dto.Enabled,
                    publicHostname: dto.PublicHostname,
                    entries: entries,
                    webmail: webmail,
                    ct: ct);
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
            // The public host name becomes the certificate host only when no uploaded or ACME
            // certificate is managing it. This keeps an issued certificate's host from being
            // overwritten.
            if (g.Mode != TlsCertManagerMode.Uploaded
                && g.Mode != TlsCertManagerMode.AcmeInProgress
                && g.Mode != TlsCertManagerMode.Acme
                && dto.PublicHostname is { Length: > 0 })
                g.CertificateHost = dto.PublicHostname!.Trim();
            await store.UpsertGlobalTlsAsync(g, ct);
            return Results.NoContent();
        });

        group.MapPost("/tls/acme-order", async (
                AcmeOrderRequestDto? dto,
                HttpContext http,
                IMailStore store,
                AcmeCertificateManager? acme,
                WebAuthnAndStepUpService auth,
                IExceptionRecorder? exceptionLog,
                CancellationToken ct) =>
            {
                var p = await auth.RequirePrincipalAsync(http);
                if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                    return Results.Forbid();
                if (acme is null)
                    return Results.BadRequest(new { error = "ACME engine is not available." });
                try
                {
                    // The explicit order is used only when both Host and Email are non-blank.
                    // Otherwise the configured defaults are used with staging off, so UseStaging,
                    // Port and the hint are ignored.
                    var result = hostHasExplicitBody(dto)
                        ? await acme.OrderAndApplyLetsEncryptAsync(dto!.Host!, dto.Email!, stagingOverride: dto.UseStaging ?? false, httpsListenPortOverride: dto.Port, sni: dto.TlsHostnameHint, ct: ct)
                        : await acme.OrderAndApplyLetsEncryptAsync(stagingOverride: false, sni: null, ct: ct);
                    return Results.Ok(new { ok = true, result.NotAfterUtc, note = result.Note });
                }
                catch (InvalidOperationException e)
                {
                    return Results.BadRequest(new { error = e.Message });
                }
                catch (Exception ex)
                {
                    if (exceptionLog is not null)
                        await exceptionLog.RecordAsync(
                                "Acme.OrderFailed",
                                "OrderAndApplyLetsEncryptAsync failed",
                                ex,
                                CorrelationIdAccessor.Current,
                                store,
                                """{"api":"/api/admin/tls/acme-order"}""",
                                ct)
                            .ConfigureAwait(false);
                    return Results.BadRequest(new
                    {
                        error = "ACME order failed",
                        detail = ex.Message,
                        correlationId = CorrelationIdAccessor.Current,
                        exception = ex.GetType().FullName
                    });
                }

                static bool hostHasExplicitBody(AcmeOrderRequestDto? d)
                    => !string.IsNullOrWhiteSpace(d?.Host) && !string.IsNullOrWhiteSpace(d?.Email);
            });

        group.MapPost("/tls/upload-pem", async (
                UploadPemCertDto dto,
                HttpContext http,
                IMailStore store,
                DynamicSniCertificateSelector? sni,
                IClusterCoordinator? cluster,
                WebAuthnAndStepUpService auth,
                CancellationToken ct) =>
            {
                var p = await auth.RequirePrincipalAsync(http);
                if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                    return Results.Forbid();
                if (string.IsNullOrWhiteSpace(dto.CertificatePem))
                    return Results.BadRequest(new { error = "certificatePem is required (BEGIN CERTIFICATE)" });
                try
                {
                    var g = await store.GetGlobalTlsAsync(ct);
                    // RSA is used only when requested explicitly; any other value selects ECDSA.
                    var alg = dto.SignatureAlgorithm == PendingSignatureAlgorithm.RSA
                        ? PendingSignatureAlgorithm.RSA
                        : PendingSignatureAlgorithm.ECDSA;
                    var host = dto.HostName?.Trim() ?? string.Empty;
                    // Certificate and key are merged into one PEM. A null result means no usable
                    // pair, and the route replies 400 with the merge note.
                    var (apply, mergeNote) = CombinedHelloCertificatePem.MergeForInstall(
                        dto.CertificatePem, dto.PrivateKeyPem, host);
                    if (apply is null)
                    {
                        return Results.BadRequest(new
                        {
                            error =
                        "Install a single PEM that includes CERTIFICATE + PRIVATE/ENCRYPTED PRIVATE KEY. " + mergeNote,
                        });
                    }

                    var staged = await PendingTlsCertificateInstaller.TryStageFromPemAsync(
                        g,
                        apply,
                        "AdminUploadPem",
                        ct,
                        alg);
                    // Staging must return true. Both false and null end in a 400 before the TLS
                    // row is changed.
                    if (staged is not true)
                        return Results.BadRequest(new
                        {
                            error = "Could not finish TLS upload.",
                        });
                    // A supplied host name replaces the certificate host unless the mode is
                    // Uploaded.
                    if (dto.HostName is { Length: > 0 } hn
                        && g.Mode != TlsCertManagerMode.Uploaded)
                        g.CertificateHost = hn.Trim();
                    g.Enabled = true;
                    // The row is persisted before the SNI cache is cleared and peers are notified,
                    // so a reload reads the new certificate.
                    await store.UpsertGlobalTlsAsync(g, ct);
                    if (sni is not null) sni.ClearAll();
                    if (cluster is not null)
                        await cluster.PublishConfigChangeAsync("tls", ct);
                    return Results.Ok(new
                    {
                        mode = g.Mode.ToString(),
                        host = g.CertificateHost,
                        notAfterUtc = g.CertificateExpiresAtUtc,
                        applied = true,
                    });
                }
                catch (Exception e)
                {
                    return Results.BadRequest(new { error = e.Message });
                }
            });

        group.MapDelete("/tls/{domainName}", async (
            string domainName,
            bool? clearCertificate,
            HttpContext http,
            IMailStore store,
            DynamicSniCertificateSelector? sni,
            ServerNetworkDiagnosticsService? serverNet,
            IClusterCoordinator? cluster,
            IMailEventBus? events,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var p = await auth.RequirePrincipalAsync(http);
            if (!string.Equals(p.Role, MailRoles.Administrator, StringComparison.OrdinalIgnoreCase))
                return Results.Forbid();
            var d = domainName.Trim();
            if (d.Length == 0) return Results.BadRequest(new { error = "domain name is required" });
            // Domain names are matched exactly against the trimmed route value. Only the first
            // matching row is deleted.
            var domains = await store.ListAsync<Domain>(Q(x => x.Name == d), cancellationToken: ct);
            var hadTenantRow = domains.Count != 0;
            if (hadTenantRow)
                await store.DeleteAsync<Domain>(domains[0].Id, ct);

            var strippedHostNames = 0;
            // Host-name suffix stripping runs only when a host name is configured, and its failure
            // is ignored. In that case strippedHostNames stays 0.
            if (serverNet?.LastConfiguredHostName is { Length: > 0 } hn)
            {
                try { strippedHostNames = await serverNet.RemoveDomainSuffixesFromHostNamesAsync(d, ct); }
                catch { /* non-fatal */ }
            }

            if (clearCertificate == true)
            {
                var g = await store.GetGlobalTlsAsync(ct);
                // The global certificate is reset only when clearCertificate is true and its host
                // equals the domain, ignoring case. Every certificate, pending, CSR and ACME
                // challenge field is cleared together so no partial state remains.
                if (g.CertificateHost is { Length: > 0 } host
                    && host.Equals(d, StringComparison.OrdinalIgnoreCase))
                {
                    g.Enabled = false;
                    g.Mode = TlsCertManagerMode.None;
                    g.CertificateHost = string.Empty;
                    g.CertificateBase64 = [];
                    g.CertificateExpiresAtUtc = default;
                    g.CertificateIssuedAtUtc = default;
                    g.CertificateNotBeforeUtc = default;
                    g.CertificateThumbprint = string.Empty;
                    g.CertificateWarning = string.Empty;
                    g.CertificateLastFailureUtc = default;
                    g.PendingCertificateBase64 = [];
                    g.PendingRenewalRecommendedUtc = default;
                    g.PendingCsrPem = string.Empty;
                    g.PendingCsrPrivateKeyPem = string.Empty;
                    g.AcmeChallengeHost = string.Empty;
                    g.AcmeHttpChallengePath = string.Empty;
                    g.AcmeHttpChallengeKeyAuthorization = string.Empty;
                    g.PendingSignatureAlgorithm = default;
                    g.CertificateSignatureAlgorithm = default;
                    await store.UpsertGlobalTlsAsync(g, ct);
                    if (sni is not null) sni.ClearAll();
                }
            }

            // Peers are told to reload TLS even when no certificate was cleared.
            if (cluster is not null)
                await cluster.PublishConfigChangeAsync("tls", ct);
            if (events is not null)
            {
                await events.PublishAsync(new { type = "tls.domain.removed", domainName = d, domainRowRemoved = hadTenantRow, hostNamesStripped = strippedHostNames }, ct);
            }

            return Results.Ok(new
            {
                removedDomainRow = hadTenantRow,
                hostNamesStripped = strippedHostNames
            });
        });
    }
}
