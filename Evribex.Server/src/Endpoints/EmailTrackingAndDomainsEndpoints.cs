/*
 * Serves the public open-pixel and click-redirect tracking routes, the delivery statistics report
 * for API keys and the admin console, the API v1 sender-domain routes (list, create, read, update
 * tracking, verify DNS), and the admin tracking-policy read and update. Each handler authorizes
 * first, through an API key capability check or an admin session, and returns that failure
 * response unchanged when it fails. It then validates input and calls
 * EmailTrackingAndDomainsService and IMailStore. Both stats routes share ResolveStatsWindow.
 * Domain create, read and update responses come from BuildDetailedDomainPayloadAsync. Whenever a
 * domain becomes active, the store is written first, then HotPathCache is refreshed and, in a
 * cluster, a "hotcache" invalidation is broadcast.
 */
using Evribex.Core.Domain;
using Evribex.Storage.Caching;
using Evribex.Core.Abstractions;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Security.EmailAuth;
using Evribex.Storage.Delivery;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using System.Reflection;

namespace Evribex.Server.Endpoints;

public static class EmailTrackingAndDomainsEndpoints
{
    /// <summary>
    /// Registers every route of this area on the builder; each handler receives its services and
    /// the request's CancellationToken as lambda parameters.
    /// </summary>
    public static void MapEmailTrackingAndDomainsEndpoints(this IEndpointRouteBuilder app)
    {
        // Public tracking endpoints (signed routes → 1x1 gif / validated redirect).
        app.MapGet("/t/o/{rawToken}", async (string rawToken, HttpContext http, EmailTrackingAndDomainsService trackingSvc, DeliveryInsightService insight, CancellationToken ct) =>
        {
            // Public ESP-tracking endpoints: 1x1 tracking pixel
            http.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
            http.Response.Headers.Pragma = "no-cache";
            http.Response.Headers.Expires = "0";
            // The User-Agent is passed so that verification can also report whether the fetch
            // looks automated (isBot); an open from a bot is still recorded, with that flag.
            var (ok, tenantId, messageId, isBot) = await trackingSvc.VerifyOpenTokenAsync(rawToken, http.Request.Headers.UserAgent.ToString(), ct);
            if (ok)
            {
                // Only a verified token records an event; false marks it as an open rather than a
                // click, so no URL is passed.
                await insight.RecordEngagementEventAsync(tenantId, messageId, false, null, isBot, http.Request.Headers.UserAgent.ToString(), ct);
            }
            // The same pixel is returned whether or not the token verified, so the response does
            // not show the client whether its token was valid.
            return Results.Bytes(EmailTrackingAndDomainsService.TransparentPixelGif, contentType: "image/gif");
        });
        app.MapGet("/t/c/{token}", async (string token, HttpContext http, EmailTrackingAndDomainsService trackingSvc, DeliveryInsightService insight, CancellationToken ct) =>
        {
            // Public ESP-tracking endpoints: validated click redirect
            http.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
            // The click token itself yields the destination URI; no destination is read from the
            // query string.
            var (ok, tenantId, messageId, uri) = await trackingSvc.VerifyClickTokenAsync(token, ct);
            // The destination is re-parsed from its absolute form and must use http or https. A
            // failed verification, a null URI or any other scheme (for example mailto:) gets a 400
            // instead of a redirect.
            if (!ok || uri == null || !Uri.TryCreate(uri.AbsoluteUri, UriKind.Absolute, out var verifiedUri) || verifiedUri.Scheme is not ("https" or "http"))
            {
                return Results.BadRequest(new { ok = false, code = "INVALID_TRACKING_LINK", error = "Tracking link is invalid or tampered." });
            }
            var ua = http.Request.Headers.UserAgent.ToString();
            // true marks a click and stores the destination URL; the bot flag is always false for
            // clicks, unlike opens.
            await insight.RecordEngagementEventAsync(tenantId, messageId, true, verifiedUri.AbsoluteUri, false, ua, ct);
            // preserveMethod false with the default non-permanent redirect produces a 302 to the
            // verified URL.
            return Results.Redirect(verifiedUri.AbsoluteUri, preserveMethod: false);
        });

        // Message delivery statistics report for API callers (requires the delivery.read capability).
        app.MapGet("/api/v1/stats", async (
            DateTimeOffset? since, DateTimeOffset? until, int? days, string? bucket,
            string? category, string? tag, string? provider,
            HttpContext http, DeliveryInsightService insight, EmailTrackingAndDomainsService trackingSvc, CancellationToken ct) =>
        {
            // Requires the delivery.read capability; when caller is null, err holds the ready-made
            // error response.
            var (caller, err) = await DeliveryInsightEndpoints.AuthorizeAsync(http, insight, ct, "delivery.read");
            if (caller == null) return err!;
            // Turns the optional query values into a UTC window and a bucket; see
            // ResolveStatsWindow for the clamping rules.
            var (from, to, effectiveBucket, windowError) = ResolveStatsWindow(since, until, days, bucket);
            if (windowError != null) return PublicApiV1Auth.Error(400, "INVALID_STATS_WINDOW", windowError);
            // caller.Filter limits the report to whatever scope the API key grants.
            var report = await trackingSvc.BuildStatsReportAsync(insight.Store, caller.Filter, from, to, effectiveBucket, category, tag, provider, ct);
            return PublicApiV1Auth.Ok(report);
        });

        // Admin console UI: access is gated by WebAuthn/step-up session cookies on the admin
        // app itself, so no API key is required here (returns the same payload shape).
        app.MapGet("/api/admin/esp/stats", async (
            Guid? tenantId,
            DateTimeOffset? since, DateTimeOffset? until, int? days, string? bucket,
            string? category, string? tag, string? provider,
            HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, DeliveryInsightService insight, EmailTrackingAndDomainsService trackingSvc, CancellationToken ct) =>
        {
            // The principal comes from the admin session cookies; no API key is consulted here.
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal == null) return Results.Unauthorized();
            // A signed-in user without admin-area access gets a 403 JSON body rather than a 401.
            if (!AdminRoles.HasAdminAreaAccess(principal.Role))
            {
                return Results.Json(new { code = "FORBIDDEN", error = "Admin access required." }, statusCode: StatusCodes.Status403Forbidden);
            }
            var (from, to, effectiveBucket, windowError) = ResolveStatsWindow(since, until, days, bucket);
            if (windowError != null) return Results.BadRequest(new { ok = false, code = "INVALID_STATS_WINDOW", error = windowError });

            DeliveryAccessFilter filter;
            // Non-server admins are always limited to their own tenant, and the tenantId query
            // value is ignored for them.
            if (!AdminRoles.IsServerAdmin(principal))
            {
                filter = new DeliveryAccessFilter(principal.TenantId, null, null);
            }
            else if (tenantId.HasValue && tenantId.Value != Guid.Empty)
            {
                filter = new DeliveryAccessFilter(tenantId.Value, null, null);
            }
            else
            {
                filter = DeliveryAccessFilter.All;
            }
            var report = await trackingSvc.BuildStatsReportAsync(insight.Store, filter, from, to, effectiveBucket, category, tag, provider, ct);
            // Reflection copies the report's public properties into a dictionary so that "ok" can
            // sit beside them; the keys are the property names as declared.
            var payload = report.GetType().GetProperties()
                .ToDictionary(p => p.Name, p => p.GetValue(report), StringComparer.Ordinal);
            // Written after the copy, so it would replace a report property named "ok".
            payload["ok"] = true;
            return Results.Json(payload, PublicApiV1Auth.Json);
        });

        // All API v1 domain routes below share this prefix.
        var domainsGroup = app.MapGroup("/api/v1/domains");
        domainsGroup.MapGet("", async (int? limit, string? cursor, HttpContext http, IMailStore store, EmailTrackingAndDomainsService trackingSvc, CancellationToken ct) =>
        {
            // Listing needs the domains.manage capability, and c.TenantId scopes the store query.
            var (c, err) = await PublicApiV1Auth.AuthorizeAsync(http, "domains.manage", false, ct);
            if (c == null) return err!;
            var rows = await store.ListDomainsAsync(c.TenantId, ct);
            // A domain-restricted key sees at most its own domain.
            if (c.Entry?.DomainId is { } restrictedDom) rows = rows.Where(d => d.Id == restrictedDom).ToList();
            // Sorting by name, ignoring case, before paging keeps cursor positions stable between
            // calls; paging runs in memory over the full sorted list.
            var list = rows.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).Select(d => trackingSvc.BuildDomainDnsSummary(d, false)).ToList<object>();
            return PublicApiV1Auth.Page(list, limit, cursor, 50, 200);
        });
        domainsGroup.MapPost("", async (ApiV1CreateDomainRequestDto req, HttpContext http, IMailStore store, HotPathCache hotCache, IClusterCoordinator cluster, EmailTrackingAndDomainsService trackingSvc, CancellationToken ct) =>
        {
            var (c, err) = await PublicApiV1Auth.AuthorizeAsync(http, "domains.manage", false, ct);
            if (c == null) return err!;

            // Allowed decides whether the new domain starts active; a non-null roleError rejects
            // the request outright.
            var (allowed, roleError) = await EnsureAdminTenantKeyAsync(store, c, ct);
            if (roleError != null) return roleError;

            // Domain-restricted keys cannot create new domains for their tenant.
            if (c.Entry?.DomainId != null) return PublicApiV1Auth.Error(403, "DOMAIN_RESTRICTED_KEY", "A domain-restricted API key cannot create new domains.");

            // The name is normalized before validation, so the uniqueness check and the stored row
            // both use the normalized form.
            var name = MailNameRules.NormalizeDomain(req.Name);
            if (!MailNameRules.IsValidDomainName(name)) return PublicApiV1Auth.Error(400, "INVALID_DOMAIN_NAME", $"'{name}' is not a valid sender domain name.");
            // Uniqueness is checked by name across the whole server, not only within the tenant,
            // and a clash gives 409.
            if (await store.GetDomainByNameAsync(name, ct) != null) return PublicApiV1Auth.Error(409, "DOMAIN_ALREADY_EXISTS", $"Domain '{name}' is already registered on this server.");

            var tenant = await store.GetTenantByIdAsync(c.TenantId, ct);
            // The tenant must exist and be active before any limit is checked.
            if (tenant == null || !tenant.IsActive) return PublicApiV1Auth.Error(403, "TENANT_INACTIVE", "Tenant is inactive.");
            var existing = await store.ListDomainsAsync(c.TenantId, ct);
            // A MaxDomains of zero or less means no limit. For example, with MaxDomains 3 and 3
            // existing domains, the request is rejected with 422.
            if (tenant.MaxDomains > 0 && existing.Count >= tenant.MaxDomains) return PublicApiV1Auth.Error(422, "MAX_DOMAINS_REACHED", $"Tenant domain limit ({tenant.MaxDomains}) reached.");
            // The custom tracking host is checked against the server's own host name and the new
            // domain name; a null trimmedHost means none was supplied.
            var (hostOk, trimmedHost, hostError) = EmailTrackingAndDomainsService.ValidateCustomTrackingHost(req.CustomTrackingHost, trackingSvc.CurrentServerHostName, new[] { name });
            if (!hostOk)
            {
                return PublicApiV1Auth.Error(400, "INVALID_TRACKING_HOST", hostError ?? "Invalid custom tracking hostname.");
            }
            // The null domain id is passed because the domain is not stored yet; any other tenant
            // already using the host blocks creation with 409.
            if (trimmedHost != null && trackingSvc.IsCustomTrackingHostClaimedByOther(c.TenantId, null, trimmedHost))
            {
                return PublicApiV1Auth.Error(409, "TRACKING_HOST_IN_USE", $"Tracking host '{trimmedHost}' is already in use.");
            }
            // Without a postmaster address, the default is postmaster@ plus the domain; a supplied
            // one is trimmed and lower-cased before validation.
            var postmaster = string.IsNullOrWhiteSpace(req.PostmasterAddress) ? "postmaster@" + name : req.PostmasterAddress.Trim().ToLowerInvariant();
            if (!MailNameRules.IsValidAddress(postmaster)) return PublicApiV1Auth.Error(400, "INVALID_POSTMASTER", "postmasterAddress is not a valid email address.");

            var generatedDomainDkimKeys = false;
            // Only ServerAdmin keys create the domain active; others wait for ownership verification.
            var mdomain = new MailDomain { Id = Guid.CreateVersion7(), TenantId = c.TenantId, Name = name, IsActive = allowed, PostmasterAddress = postmaster };
            // Clamp the per-domain daily cap and generate both DKIM keypairs in dual mode
            // so the DNS record bundle is complete.
            mdomain = mdomain with
            {
                OutboundDailyLimit = Math.Clamp(req.OutboundDailyLimit <= 0 ? 5000 : req.OutboundDailyLimit, 10, 1_000_000),
                DkimSigningMode = "dual",
            };
            // The daily limit is clamped first (0 becomes 5000, 3 becomes 10, 2,000,000 becomes
            // 1,000,000). EnsureDualDkimKeys then supplies both key pairs for "dual" mode, and its
            // returned domain replaces mdomain.
            mdomain = DkimSignerService.EnsureDualDkimKeys(mdomain, out generatedDomainDkimKeys, "dual");

            // The domain is stored before any tracking settings are applied to it.
            await store.UpsertDomainAsync(mdomain, ct);
            // Tracking settings are written only when the request sets at least one of host, opens
            // or clicks; all clear flags are false on creation.
            if (trimmedHost != null || req.TrackOpens.HasValue || req.TrackClicks is not null)
            {
                await trackingSvc.UpdateDomainTrackingAsync(mdomain, req.TrackOpens, false, req.TrackClicks, false, trimmedHost, false, ct);
            }
            // Only an active domain, which here means one created with a ServerAdmin-level key,
            // refreshes the hot cache and notifies the other cluster nodes; an inactive one waits
            // for the verify route.
            if (mdomain.IsActive) { await hotCache.RefreshAsync(ct); if (cluster.IsClusterActive) await cluster.BroadcastInvalidationAsync("hotcache", ct); }
            // Answers 201 with the full DNS record bundle the tenant must publish.
            return PublicApiV1Auth.Ok(await BuildDetailedDomainPayloadAsync(mdomain, trackingSvc, ct), StatusCodes.Status201Created);
        });
        domainsGroup.MapGet("/{id:guid}", async (Guid id, HttpContext http, IMailStore store, EmailTrackingAndDomainsService trackingSvc, CancellationToken ct) =>
        {
            var (c, err) = await PublicApiV1Auth.AuthorizeAsync(http, "domains.manage", false, ct);
            if (c == null) return err!;
            var domain = await store.GetDomainByIdAsync(id, ct);
            // A domain from another tenant, or one outside a restricted key's scope, gets the same
            // 404 as a missing one, so other tenants' domains are not revealed.
            if (domain == null || domain.TenantId != c.TenantId
                || (c.Entry?.DomainId is { } restrictedDom && domain.Id != restrictedDom))
            {
                return PublicApiV1Auth.Error(404, "DOMAIN_NOT_FOUND", "No such domain in this tenant.");
            }
            return PublicApiV1Auth.Ok(await BuildDetailedDomainPayloadAsync(domain, trackingSvc, ct));
        });
        domainsGroup.MapPut("/{id:guid}", async (Guid id, ApiV1UpdateDomainTrackingRequestDto req, HttpContext http, IMailStore store, EmailTrackingAndDomainsService trackingSvc, CancellationToken ct) =>
        {
            var (c, err) = await PublicApiV1Auth.AuthorizeAsync(http, "domains.manage", false, ct);
            if (c == null) return err!;
            var domain = await store.GetDomainByIdAsync(id, ct);
            if (domain == null || domain.TenantId != c.TenantId
                || (c.Entry?.DomainId is { } restrictedDom && domain.Id != restrictedDom))
            {
                return PublicApiV1Auth.Error(404, "DOMAIN_NOT_FOUND", "No such domain in this tenant.");
            }
            // Each setting can be set, cleared or left alone through its value and Clear flag;
            // only the error part of the result is used here.
            var (_, trackingError) = await trackingSvc.UpdateDomainTrackingAsync(
                domain,
                req.TrackOpens,
                req.ClearTrackOpens,
                req.TrackClicks,
                req.ClearTrackClicks,
                req.CustomTrackingHost,
                req.ClearCustomTrackingHost,
                ct);
            if (trackingError != null)
            {
                return PublicApiV1Auth.Error(400, "INVALID_TRACKING_SETTINGS", trackingError);
            }
            // The payload builder reads tracking policy by domain id, so it shows the settings
            // just written even though domain itself was not reassigned.
            return PublicApiV1Auth.Ok(await BuildDetailedDomainPayloadAsync(domain, trackingSvc, ct));
        });
        domainsGroup.MapPost("/{id:guid}/verify", async (Guid id, HttpContext http, IMailStore store, HotPathCache hotCache, 
            IClusterCoordinator cluster, EmailTrackingAndDomainsService trackingSvc, CancellationToken ct) =>
        {
            var (c, err) = await PublicApiV1Auth.AuthorizeAsync(http, "domains.manage", false, ct);
            if (c == null) return err!;
            var domain = await store.GetDomainByIdAsync(id, ct);
            if (domain == null || domain.TenantId != c.TenantId
                || (c.Entry?.DomainId is { } restrictedDom && domain.Id != restrictedDom))
            {
                return PublicApiV1Auth.Error(404, "DOMAIN_NOT_FOUND", "No such domain in this tenant.");
            }
            // Runs the live DNS checks for ownership and the other records of this domain.
            var verification = await trackingSvc.VerifyDomainDnsAsync(domain, ct);
            // Verification can only activate an inactive domain; an active domain is never
            // deactivated here, even when checks fail.
            if (!domain.IsActive && verification.OwnershipVerified)
            {
                domain = domain with { IsActive = true };
                // The activation is persisted before the cache refresh and cluster broadcast, in
                // the same order as on creation.
                await store.UpsertDomainAsync(domain, ct);
                await hotCache.RefreshAsync(ct);
                if (cluster.IsClusterActive)
                {
                    await cluster.BroadcastInvalidationAsync("hotcache", ct);
                }
            }
            // The main fields are repeated at the top level, and the whole verification result is
            // also included under data; isActive reflects any activation made above.
            return Results.Json(new Dictionary<string, object?>
            {
                ["ok"] = true,
                ["domainId"] = verification.DomainId,
                ["domain"] = verification.Domain,
                ["isActive"] = domain.IsActive,
                ["ownershipVerified"] = verification.OwnershipVerified,
                ["checkedAtUtc"] = verification.CheckedAtUtc,
                ["allVerified"] = verification.AllVerified,
                ["checks"] = verification.Checks,
                ["data"] = verification
            }, PublicApiV1Auth.Json);
        });

        app.MapGet("/api/admin/esp/tracking", async (Guid? tenantId, HttpContext http, IMailStore store, 
            WebAuthnAndStepUpService auth, EmailTrackingAndDomainsService trackingSvc, CancellationToken ct) =>
        {
            // TenantAdmin is the lowest admin role accepted; on failure, fail carries the
            // response.
            var (principal, fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (fail != null || principal == null)
            {
                return fail!;
            }
            // Only a server admin can view another tenant; everyone else, or a missing or empty
            // tenantId, falls back to the caller's own tenant.
            var effTenant = AdminRoles.IsServerAdmin(principal) && tenantId.HasValue && tenantId.Value != Guid.Empty ? tenantId.Value : principal.TenantId;
            var tenantPolicy = trackingSvc.GetTenantPolicy(effTenant);
            var domArray = await store.ListDomainsAsync(effTenant, ct);
            // For each domain both the raw override and the effective value are returned. For
            // example, with no domain TrackOpens and a tenant default of true, trackOpens is null
            // and effectiveTrackOpens is true.
            var domains = domArray.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).Select(d =>
            {
                var domPol = trackingSvc.GetDomainPolicy(d.Id);
                return new
                {
                    domainId = d.Id,
                    domain = d.Name,
                    trackOpens = domPol?.TrackOpens,
                    effectiveTrackOpens = domPol?.TrackOpens ?? tenantPolicy.DefaultTrackOpens,
                    trackClicks = domPol?.TrackClicks,
                    effectiveTrackClicks = domPol?.TrackClicks ?? tenantPolicy.DefaultTrackClicks,
                    customTrackingHost = domPol?.CustomTrackingHost,
                    effectiveTrackingHost = !string.IsNullOrWhiteSpace(domPol?.CustomTrackingHost) ? domPol.CustomTrackingHost : tenantPolicy.CustomTrackingHost,
                    trackingVerified = domPol?.TrackingVerified ?? false,
                    lastVerifiedAtUtc = domPol?.LastVerifiedAtUtc
                };
            }).ToList();

            // The list of every configured tracking host goes only to server admins; others
            // receive null.
            return Results.Ok(new
            {
                ok = true,
                tenantId = effTenant,
                serverHostName = trackingSvc.CurrentServerHostName,
                tenant = tenantPolicy,
                domains,
                allTenantTrackingHosts = AdminRoles.IsServerAdmin(principal) ? trackingSvc.GetAllConfiguredTrackingHosts() : (IReadOnlyList<string>?)null
            });
        });
        app.MapPut("/api/admin/esp/tracking", async (AdminUpdateEspTrackingDto req, HttpContext http, 
            IMailStore store, WebAuthnAndStepUpService auth, EmailTrackingAndDomainsService trackingSvc, CancellationToken ct) =>
        {
            var (principal, fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (fail != null || principal == null)
            {
                return fail!;
            }
            // Same tenant choice as the GET route, but taken from the request body.
            var effTenant = AdminRoles.IsServerAdmin(principal) && req.TenantId.HasValue && req.TenantId.Value != Guid.Empty ? req.TenantId.Value : principal.TenantId;

            // A non-empty DomainId updates that domain's policy; otherwise the tenant-level
            // defaults are updated.
            if (req.DomainId.HasValue && req.DomainId.Value != Guid.Empty)
            {
                var domain = await store.GetDomainByIdAsync(req.DomainId.Value, ct);
                // Server admins may edit any tenant's domain; others get a 404 for a domain
                // outside their tenant.
                if (domain == null || (!AdminRoles.IsServerAdmin(principal) && domain.TenantId != principal.TenantId))
                {
                    return Results.NotFound(new { ok = false, code = "DOMAIN_NOT_FOUND", error = "Domain not found." });
                }
                var (domPol, errDomain) = await trackingSvc.UpdateDomainTrackingAsync(
                    domain,
                    req.TrackOpens,
                    req.ClearTrackOpens,
                    req.TrackClicks,
                    req.ClearTrackClicks,
                    req.CustomTrackingHost,
                    req.ClearCustomTrackingHost,
                    ct);
                if (errDomain != null)
                {
                    return Results.BadRequest(new { ok = false, code = "INVALID_TRACKING_SETTINGS", error = errDomain });
                }
                return Results.Ok(new { ok = true, data = domPol });
            }
            else
            {
                var all = await store.ListDomainsAsync(effTenant, ct);
                // Only the names of active domains are passed along with the tenant-level update.
                var activeNames = all.Where(d => d.IsActive).Select(d => d.Name).ToArray();
                var (tenPol, errTenant) = await trackingSvc.UpdateTenantTrackingAsync(
                    effTenant,
                    req.DefaultTrackOpens ?? req.TrackOpens,
                    req.DefaultTrackClicks ?? req.TrackClicks,
                    req.CustomTrackingHost,
                    req.ClearCustomTrackingHost,
                    ct,
                    activeNames);
                if (errTenant != null)
                {
                    return Results.BadRequest(new { ok = false, code = "INVALID_TRACKING_SETTINGS", error = errTenant });
                }
                return Results.Ok(new { ok = true, data = tenPol });
            }
        });
    }

    /// <summary>
    /// Builds the domain response: the effective tracking settings plus suggested SPF, DKIM, DMARC,
    /// ownership and tracking DNS records. It reads the domain and tenant policies from the service
    /// and the ownership record asynchronously.
    /// </summary>
    private static async Task<object> BuildDetailedDomainPayloadAsync(
        MailDomain d,
        EmailTrackingAndDomainsService trackingSvc,
        CancellationToken ct)
    {
        var serverHost = trackingSvc.CurrentServerHostName;
        var domPol = trackingSvc.GetDomainPolicy(d.Id);
        var tenPol = trackingSvc.GetTenantPolicy(d.TenantId);
        // The domain's own custom host wins when it is non-blank; otherwise the tenant's host is
        // used, which may itself be empty.
        var trackingHost = !string.IsNullOrWhiteSpace(domPol?.CustomTrackingHost) ? domPol.CustomTrackingHost : tenPol.CustomTrackingHost;

        // Dual-mode records are tried first; when no RSA value results, the single-record builder
        // fills the RSA slot instead.
        DkimSignerService.TryBuildDualDnsTxtRecords(d, out var dkimRsaName, out var dkimRsaValue, out var dkimEdName, out var dkimEdValue);
        if (dkimRsaValue == null && DkimSignerService.TryBuildDnsTxtRecord(d, out var name1, out var val1))
        {
            dkimRsaName = name1;
            dkimRsaValue = val1;
        }

        // Built for every domain, but marked required only while the domain is inactive.
        var (ownershipName, ownershipValue) = await trackingSvc.BuildDomainOwnershipVerificationRecordAsync(d, ct).ConfigureAwait(false);
        // The ownership TXT record is marked required only while the domain is inactive, as built
        // here.
        var ownership = new { Type = "TXT", Name = ownershipName, Value = ownershipValue, Required = !d.IsActive };
        var postmaster = string.IsNullOrWhiteSpace(d.PostmasterAddress) ? "postmaster@" + d.Name : d.PostmasterAddress;
        // The SPF record authorizes the domain's MX hosts and this server's host, and ends with
        // -all, a hard fail for every other sender.
        var spf = new { Type = "TXT", Name = d.Name, Value = "v=spf1 mx a:" + serverHost + " -all" };
        // A DKIM record is null when no value could be built, so the client sees which keys are
        // missing.
        object? dkimRsaRecord = !string.IsNullOrWhiteSpace(dkimRsaValue) ? new { Type = "TXT", Name = d.DkimRsaSelector, DnsName = dkimRsaName, Value = dkimRsaValue } : null;
        object? dkimEdRecord = !string.IsNullOrWhiteSpace(dkimEdValue) ? new { Type = "TXT", Name = d.DkimEd25519Selector, DnsName = dkimEdName, Value = dkimEdValue } : null;
        // The DMARC policy is quarantine with relaxed DKIM and SPF alignment; aggregate reports go
        // to the postmaster address.
        var dmarc = new { Type = "TXT", Name = "_dmarc." + d.Name, Value = $"v=DMARC1; p=quarantine; rua=mailto:{postmaster}; adkim=r; aspf=r" };
        // A CNAME from the tracking host to the server host is suggested only when some tracking
        // host is in effect.
        object? tracking = !string.IsNullOrWhiteSpace(trackingHost) ? new { Type = "CNAME", Name = trackingHost, Value = serverHost } : null;
        var dnsRecords = new
        {
            ownership,
            spf,
            dkimRsa = dkimRsaRecord,
            dkimEd25519 = dkimEdRecord,
            dmarc,
            tracking
        };
        // Holds the effective tracking values, falling back from domain to tenant the same way as
        // the admin listing.
        var dormant = new { trackOpens = domPol?.TrackOpens ?? tenPol.DefaultTrackOpens, trackClicks = domPol?.TrackClicks ?? tenPol.DefaultTrackClicks, customTrackingHost = trackingHost, trackingVerified = domPol?.TrackingVerified ?? false, lastVerifiedAtUtc = domPol?.LastVerifiedAtUtc };
        // Each record appears both as a top-level field and inside dns, so either shape can be
        // read.
        return new
        {
            id = d.Id,
            tenantId = d.TenantId,
            domain = d.Name,
            active = d.IsActive,
            postmasterAddress = postmaster,
            signingMode = DkimSignerService.NormalizeSigningMode(d.DkimSigningMode, d.DkimAlgorithm),
            ownershipRecord = ownership,
            spfRecord = spf,
            dkimRsaRecord,
            dkimEd25519Record = dkimEdRecord,
            dmarcRecord = dmarc,
            trackingRecord = tracking,
            dns = dnsRecords,
            tracking = dormant,
            createdAtUtc = d.CreatedAtUtc
        };
    }

    /// <summary>
    /// A ServerAdmin key is allowed to create active domains. A TenantAdmin key passes but creates
    /// inactive ones. Any other key needs a tenant-mode entry: if its CreatedBy is an address, that
    /// creator must still be an active, undeleted TenantAdmin or ServerAdmin, and only a
    /// ServerAdmin creator gives active creation. A key without such an address passes but creates
    /// inactive domains.
    /// </summary>
    private static async Task<(bool Allowed, IResult? Error)> EnsureAdminTenantKeyAsync(IMailStore store, ApiV1Caller c, CancellationToken ct)
    {
        if (c.Key.Role == AdminRole.ServerAdmin) return (true, null);
        if (c.Key.Role == AdminRole.TenantAdmin) return (false, null);

        // Legacy tenant keys: verify the key creator's current principal role.
        var entry = c.Entry;
        // A key without a tenant-mode entry cannot create domains at all.
        if (entry is not { IsTenantMode: true })
        {
            return (false, PublicApiV1Auth.Error(403, "TENANT_ADMIN_KEY_REQUIRED", "Creating sender domains requires a tenant integration key created by a TenantAdmin or ServerAdmin."));
        }

        // Only keys persisted by a principal address can be verified this way.
        if (!string.IsNullOrWhiteSpace(c.Entry.CreatedBy) && c.Entry.CreatedBy.Contains('@'))
        {
            var creator = await store.GetPrincipalByAddressAsync(c.Entry.CreatedBy, ct);
            if (creator == null || creator.Role is not (AdminRole.TenantAdmin or AdminRole.ServerAdmin) || !creator.IsActive || creator.DeletedAtUtc != null)
            {
                return (false, PublicApiV1Auth.Error(403, "TENANT_ADMIN_KEY_REQUIRED", "The administrator who created this integration key is no longer active."));
            }
            // A still-valid TenantAdmin creator allows creation but leaves the domain inactive
            // until ownership is verified.
            return (creator.Role == AdminRole.ServerAdmin, null);
        }
        return (false, null);
    }

    /// <summary>
    /// With no parameters the window is the last 7 days in day buckets; days is clamped to 1–365.
    /// When both since and until are given, any window longer than 366 days is cut back to that
    /// length from until.
    /// </summary>
    private static (DateTimeOffset From, DateTimeOffset To, string Bucket, string? Error) ResolveStatsWindow(DateTimeOffset? since, DateTimeOffset? until, int? days, string? bucket)
    {
        var now = DateTimeOffset.UtcNow;
        // ToUniversalTime normalizes any client offset, so both ends compare in UTC.
        var to = (until ?? now).ToUniversalTime();
        var rangeDays = Math.Clamp(days ?? 7, 1, 365);
        // days only applies when since is absent; an explicit since overrides it.
        var from = (since ?? to.AddDays(-rangeDays)).ToUniversalTime();
        // Reversed bounds are the only window error; callers ignore the other returned values in
        // that case.
        if (to < from) return (from, to, "day", "until must not be earlier than since.");
        // An over-long range is trimmed silently instead of being rejected.
        if (to - from > TimeSpan.FromDays(366)) from = to.AddDays(-366);
        var b = string.IsNullOrWhiteSpace(bucket) ? "day" : bucket.Trim().ToLowerInvariant();
        // The bucket name is case- and space-insensitive, so " Hour " is accepted as "hour".
        if (b is not ("day" or "hour")) return (from, to, "day", "bucket must be 'day' or 'hour'.");
        // Hourly buckets are limited to 60 days: with bucket=hour and days=90, from becomes to
        // minus 60 days.
        if (b == "hour" && to - from > TimeSpan.FromDays(60)) from = to.AddDays(-60);
        return (from, to, b, null);
    }
}
