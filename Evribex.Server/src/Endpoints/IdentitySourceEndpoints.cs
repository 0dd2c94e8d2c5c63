using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.DependencyInjection;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Server.Services.Identity;
using Evribex.Storage.Caching;

namespace Evribex.Server.Endpoints;

/// <summary>Admin configuration of external identity sources (LDAP/AD directories, OIDC), the SSO sign-in
/// flow and the user's own view of their identity. Admin changes are announced as an activity.</summary>
public static class IdentitySourceEndpoints
{
    /// <summary>
    /// Registers three groups of routes: the admin group, the SSO routes, and two routes for any
    /// signed-in user (their own identity and account photos). Each handler does its own
    /// authentication and scoping at the start instead of relying on endpoint metadata, so every
    /// new handler added here must repeat that check itself.
    /// </summary>
    public static void MapIdentitySourceEndpoints(this IEndpointRouteBuilder app)
    {
        // Every admin route below is relative to this prefix. For example, "/sources/{id}/sync" is
        // served at "/api/admin/identity/sources/{id}/sync".
        MapAdmin(app.MapGroup("/api/admin/identity"));
        // The SSO routes sit outside the admin group because they are used before anyone is signed
        // in.
        MapSso(app);

        // Returns the caller's identity description, the non-internal directory attributes, and
        // ready-made mail client settings. Without a valid session it returns 401.
        app.MapGet("/api/identity/me", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            IdentitySourceService identity, CancellationToken ct) =>
        {
            // Only the principal is used here. The second element of the tuple is discarded.
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            var desc = identity.Describe(principal);
            var link = identity.GetLink(principal.Id);
            // The host comes from the request's Host header with any port removed. All client
            // settings reuse it, so users see the name they actually used to reach the server.
            var host = http.Request.Host.Host;
            // When the license gate reports the protocols as locked, exchangeHost and ewsUrl are
            // sent as null and msProtocols is false.
            var msProtocols = await http.RequestServices.GetRequiredService<LicenseFeatureGate>().MsProtocolsUnlockedAsync(ct);
            // A stored local username takes precedence over the sign-in name when building the
            // down-level logon below.
            var localUsername = identity.GetLocalUsername(principal.Id);
            string? downLevelLogon = null;
            // The down-level logon is produced only when the principal has a domain id and that
            // domain still exists; otherwise it stays null.
            if (principal.DomainId is { } domainId && await store.GetDomainByIdAsync(domainId, ct) is { } domain)
            {
                // The user part is the local username if there is one, else the text before the
                // first '@', else the whole name. For example, name "jdoe@corp" with no local
                // username and short name "CORP" gives "CORP\jdoe".
                var user = localUsername ?? (principal.Name.Contains('@')
                    ? principal.Name.Substring(0, principal.Name.IndexOf('@'))
                    : principal.Name);
                // The effective short name comes from the identity service, not directly from the
                // domain record. That lets the domain's login policy NetBIOS name influence it.
                downLevelLogon = identity.GetEffectiveDomainShortName(domain) + "\\" + user;
            }
            // canChangePassword is the inverse of PasswordManagedExternally. The two optional
            // services fall back to false when they are not registered, because GetService returns
            // null. Ports and security labels are fixed constants, not read from configuration.
            return Results.Ok(new
            {
                source = desc.Source,
                sourceId = desc.SourceId,
                sourceName = desc.SourceName,
                provider = desc.Provider,
                managedFields = desc.ManagedFields,
                passwordManagedExternally = desc.PasswordManagedExternally,
                localPasswordWeb = desc.LocalPasswordWeb,
                localPasswordProtocols = desc.LocalPasswordProtocols,
                appPasswordRecommended = desc.AppPasswordRecommended,
                canChangePassword = !desc.PasswordManagedExternally,
                canChangeDirectoryPassword = http.RequestServices.GetService<DirectoryPasswordService>()?.CanUserChange(principal) ?? false,
                oauthAvailable = http.RequestServices.GetService<OAuthAuthorizationServer>()?.Enabled ?? false,
                // Internal SCIM bookkeeping stays out of the user's view.
                attributes = link?.Attributes
                    .Where(kv => !kv.Key.StartsWith("scim.", StringComparison.Ordinal))
                    .ToDictionary(kv => kv.Key, kv => kv.Value),
                hasPhoto = link?.PhotoSha256 is not null,
                lastSyncedUtc = desc.LastSyncedUtc,
                clientSettings = new
                {
                    userName = principal.Name,
                    localUsername,
                    downLevelLogon,
                    imapHost = host,
                    imapPort = 993,
                    imapSecurity = "SSL/TLS",
                    smtpHost = host,
                    smtpPort = 587,
                    smtpSecurity = "STARTTLS",
                    smtpsPort = 465,
                    pop3Port = 995,
                    exchangeHost = msProtocols ? host : null,
                    ewsUrl = msProtocols ? "https://" + host + "/EWS/Exchange.asmx" : null
                },
                msProtocols
            });
        });

        // Serves a synced account photo to any authenticated viewer in the same tenant. A server
        // admin may view photos across tenants.
        app.MapGet("/api/identity/photo/{principalId:guid}", async (Guid principalId, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, IdentitySourceService identity, CancellationToken ct) =>
        {
            var (viewer, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (viewer is null) return Results.Unauthorized();
            var target = await store.GetPrincipalByIdAsync(principalId, ct);
            // A missing principal and a principal in another tenant both give 404, so the response
            // does not reveal whether the id exists elsewhere.
            if (target is null || (target.TenantId != viewer.TenantId && viewer.Role != AdminRole.ServerAdmin))
                return Results.NotFound();
            // The photo is served only when the link records a hash and the file is present on
            // disk. Either one missing gives 404.
            var path = identity.PhotoPath(principalId);
            var sha = identity.GetLink(principalId)?.PhotoSha256;
            if (sha is null || !File.Exists(path)) return Results.NotFound();
            // Caching is private to the browser for one hour.
            http.Response.Headers.CacheControl = "private, max-age=3600";
            // The ETag is the first 16 characters of the stored hash, wrapped in the double quotes
            // that the ETag format requires.
            http.Response.Headers.ETag = "\"" + sha.Substring(0, 16) + "\"";
            var bytes = await File.ReadAllBytesAsync(path, ct);
            // The whole file is read into memory and always labelled image/jpeg.
            return Results.File(bytes, "image/jpeg");
        });
    }

    // ---------------------------------------------------------------- admin API (/api/admin/identity)

    private static void MapAdmin(RouteGroupBuilder g)
    {
        // Returns everything the identity admin page needs for one tenant: tenant choices, domains
        // with their login policy, sources, LDAP templates, mappable fields and the public URLs to
        // paste into the identity provider.
        g.MapGet("", async (Guid? tenantId, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, IdentitySourceService identity, CancellationToken ct) =>
        {
            // TenantAdmin is the minimum role. Any denial result from the helper is returned
            // unchanged.
            var (admin, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (denied is not null || admin is null) return denied!;
            // Resolves the tenant to work on from the admin and the optional query id. A null
            // result ends the request with 404.
            var tenant = await GalVisibilityEndpoints.ScopeTenantAsync(admin, tenantId, store, ct);
            if (tenant is null) return Results.NotFound();
            // Identität ist per Mandant zuweisbar: der Operator steht im Mandanten seiner Konsole.
            var tenants = admin.Role == AdminRole.ServerAdmin
                ? (await store.ListTenantsAsync(ct)).OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(t => new { id = t.Id, name = t.Name }).ToList()
                : [new { id = tenant.Id, name = tenant.Name }];
            // Domains are listed for the tenant and then filtered again on TenantId. They are
            // sorted case-insensitively, and each one is joined with its stored login policy.
            var domains = (await store.ListDomainsAsync(tenant.Id, ct))
                .Where(d => d.TenantId == tenant.Id)
                .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                .Select(d =>
                {
                    // Each domain gets its own policy lookup. NetBiosName and the protocol rules
                    // shown in the list come from the policy, not from the domain record.
                    var p = identity.GetDomainPolicy(d.Id);
                    return new
                    {
                        id = d.Id, name = d.Name, netBiosName = p.NetBiosName,
                        allowLocalPasswordWeb = p.AllowLocalPasswordWeb,
                        allowLocalPasswordProtocols = p.AllowLocalPasswordProtocols,
                        modernAuthOnlyProtocols = p.ModernAuthOnlyProtocols
                    };
                })
                .ToList();
            // Sources are passed through SourceView, so bind passwords, client secrets and SCIM
            // token hashes are blanked before they leave the server.
            var sources = identity.ListSources(tenant.Id).Select(s => SourceView(identity, s)).ToList();
            // The resolved public base URL feeds both oidcRedirectUri and scimBaseUrl. Its
            // trailing slash is trimmed so the joined path never has a double slash.
            var publicBase = await PublicBaseUrlGuard.ResolveAsync(http, store, ct);
            // recursiveGroupMode is a display string: the in-chain matching rule when the template
            // supports it, otherwise "local expansion".
            var templates = LdapTemplates.All.Select(t => new
            {
                id = t.Id,
                name = t.Name,
                userObjectFilter = t.UserObjectFilter,
                groupObjectFilter = t.GroupObjectFilter,
                contactObjectFilter = t.ContactObjectFilter,
                idAttribute = t.IdAttribute,
                loginAttributes = t.LoginAttributes,
                recursiveGroupMode = t.SupportsInChain ? "LDAP_MATCHING_RULE_IN_CHAIN" : "local expansion",
                deltaAttribute = t.DeltaAttribute,
                defaultMap = t.DefaultMap
            });
            // Only server admins may switch tenants or assign domains to sources. The save handler
            // enforces the same rule for DomainIds.
            return Results.Ok(new
            {
                tenantId = tenant.Id,
                tenantName = tenant.Name,
                canSelectTenant = admin.Role == AdminRole.ServerAdmin,
                canAssignDomains = admin.Role == AdminRole.ServerAdmin,
                tenants,
                domains,
                sources,
                templates,
                // The fields an AttributeMap may target (the UI builds its dropdown from this).
                attributeMapFields = LdapTemplates.Fields,
                oidcRedirectUri = publicBase.TrimEnd('/') + CallbackPath,
                scimBaseUrl = publicBase.TrimEnd('/') + "/scim/v2"
            });
        });

        // Creates a source when no Id is sent, or replaces an existing one when an Id is sent. The
        // whole settings object is rebuilt from the request each time, not patched.
        g.MapPost("/sources", async (IdentitySourceDto req, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, IdentitySourceService identity, MailEventBus events, CancellationToken ct) =>
        {
            var (admin, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (denied is not null || admin is null) return denied!;
            // An Id that matches no source gives 404. No new source is created under a
            // client-chosen id.
            var existing = req.Id is { } id ? identity.GetSource(id) : null;
            if (req.Id is not null && existing is null) return Results.NotFound();
            // A tenant admin cannot see or overwrite another tenant's source. That case also gives
            // 404.
            if (existing is not null && admin.Role != AdminRole.ServerAdmin && existing.TenantId != admin.TenantId)
                return Results.NotFound();
            // The target tenant is the requested one, falling back to the existing source's
            // tenant. ScopeTenantAsync decides whether the admin may use it.
            var tenant = await GalVisibilityEndpoints.ScopeTenantAsync(admin, req.TenantId ?? existing?.TenantId, store, ct);
            if (tenant is null) return Results.NotFound();
            // Besides returning the first error message, ValidateAsync normalizes req.Ldap or
            // req.Oidc in place (clamped numbers, trimmed ids). Those same objects are then stored
            // below.
            var validation = await ValidateAsync(req, admin, tenant.Id, store, ct);
            if (validation is not null) return Results.BadRequest(new { code = "INVALID_SOURCE", message = validation });

            // New sources get a version-7 GUID; existing sources keep their id. DomainIds from the
            // request are used, with duplicates removed, only for server admins. For anyone else
            // the existing assignment is kept, or an empty one for a new source. Only the settings
            // block that matches Kind is kept, and the other is set to null.
            var source = new IdentitySource
            {
                Id = existing?.Id ?? Guid.CreateVersion7(),
                // Bestehende Quelle: Mandant unverändert (nur Serveradmin darf umziehen). Neue: Konsolen-Mandant bzw. Wahl.
                TenantId = tenant.Id,
                Name = req.Name.Trim(),
                Kind = req.Kind,
                Enabled = req.Enabled,
                DomainIds = admin.Role == AdminRole.ServerAdmin
                    ? req.DomainIds?.Distinct().ToList() ?? []
                    : existing?.DomainIds.ToList() ?? [],
                Ldap = req.Kind == "ldap" ? req.Ldap : null,
                Oidc = req.Kind == "oidc" ? req.Oidc : null
            };
            // Secrets travel next to the source object, not inside it. The stored settings carry
            // only their protected forms.
            var saved = await identity.SaveSourceAsync(source, bindPassword: req.BindPassword,
                clientSecret: req.ClientSecret, ct);
            // The saved name and kind appear in the activity message under the source's tenant.
            events.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "IdentitySource",
                $"Identity source '{saved.Name}' ({saved.Kind}) saved by {admin.Name}.", tenant.Id));
            return Results.Ok(SourceView(identity, saved));
        });

        // Deletes a source. The event text states that the accounts linked to it continue as local
        // accounts.
        g.MapDelete("/sources/{id:guid}", async (Guid id, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, IdentitySourceService identity, MailEventBus events, CancellationToken ct) =>
        {
            // RequireSourceAsync combines the admin check, the source lookup and the tenant check.
            var (admin, source, denied) = await RequireSourceAsync(http, id, store, auth, identity, ct);
            if (denied is not null) return denied;
            await identity.DeleteSourceAsync(id, ct);
            events.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "IdentitySource",
                $"Identity source '{source!.Name}' deleted by {admin!.Name}; its accounts are local now.", source.TenantId));
            return Results.Ok(new { ok = true });
        });

        // Tests a source without saving anything. LDAP sources get a directory connection test;
        // any other kind is handled as OIDC.
        g.MapPost("/sources/{id:guid}/test", async (Guid id, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, IdentitySourceService identity, CancellationToken ct) =>
        {
            var (_, source, denied) = await RequireSourceAsync(http, id, store, auth, identity, ct);
            if (denied is not null) return denied;
            // The LDAP test result object is returned as the body unchanged.
            if (source!.Kind == "ldap")
            {
                var result = await http.RequestServices.GetRequiredService<LdapSyncService>()
                    .TestConnectionAsync(source, ct);
                return Results.Ok(result);
            }
            // OIDC: connection test = fetch + chew the discovery document.
            try
            {
                var oidc = http.RequestServices.GetRequiredService<OidcSignInService>();
                // The discovery document is fetched with refresh set to true. The issuer,
                // endpoints and signing keys reported below come from it.
                var cfg = await oidc.GetConfigurationAsync(source.Oidc!, refresh: true, ct);
                var warnings = new List<string>();
                // An issuer containing the {tenantid} placeholder is treated as multi-tenant. It
                // draws a warning while no allowed tenant ids are configured.
                if (cfg.Issuer.Contains("{tenantid}", StringComparison.OrdinalIgnoreCase) && source.Oidc!.AllowedTenantIds.Count == 0)
                    warnings.Add("Multi-tenant authority: enter the allowed directory (tenant) ids.");
                // A missing stored client secret is only a warning, not a failure.
                if (string.IsNullOrWhiteSpace(source.Oidc!.ClientSecretProtected))
                    warnings.Add("No client secret stored (only public clients with PKCE work without one).");
                // The number of signing keys is reported instead of the keys themselves.
                return Results.Ok(new
                {
                    ok = true,
                    issuer = cfg.Issuer,
                    authorizationEndpoint = cfg.AuthorizationEndpoint,
                    tokenEndpoint = cfg.TokenEndpoint,
                    signingKeys = cfg.SigningKeys.Count,
                    signingAlgs = cfg.IdTokenSigningAlgValuesSupported,
                    warnings
                });
            }
            catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or IOException)
            {
                // Only these three exception types are caught. They are reported as 200 with ok
                // set to false and the message, so the page can show it. Other exceptions
                // propagate.
                return Results.Ok(new { ok = false, message = ex.Message });
            }
        });

        // Searches an LDAP directory for users and marks, for each hit, whether it is already
        // linked or would take over a local account on sync.
        g.MapPost("/sources/{id:guid}/find", async (Guid id, IdentityFindDto req, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, IdentitySourceService identity, CancellationToken ct) =>
        {
            var (_, source, denied) = await RequireSourceAsync(http, id, store, auth, identity, ct);
            if (denied is not null) return denied;
            // The kind check runs before the query check, so an OIDC source gets NOT_LDAP even
            // when the query is empty.
            if (source!.Kind != "ldap")
                return Results.BadRequest(new { code = "NOT_LDAP", message = "Only LDAP sources can be searched." });
            // The query must have at least 2 characters after trimming, and whitespace-only input
            // is rejected. The untrimmed query is what gets passed to the directory search.
            if (string.IsNullOrWhiteSpace(req.Query) || req.Query.Trim().Length < 2)
                return Results.BadRequest(new { code = "QUERY_TOO_SHORT", message = "At least 2 characters." });
            try
            {
                // Each hit costs two lookups: the identity link by external id within this source,
                // and the local principal by primary address.
                var found = await http.RequestServices.GetRequiredService<LdapSyncService>()
                    .FindUsersAsync(source, req.Query, ct);
                var list = new List<object>();
                foreach (var u in found)
                {
                    var link = identity.FindByExternalId(source.Id, u.ExternalId);
                    // Without a primary address there is no local lookup, so wouldAdoptLocal is
                    // always false for that hit.
                    var local = u.PrimaryEmail is null ? null
                        : await store.GetPrincipalByAddressAsync(u.PrimaryEmail, ct);
                    list.Add(new
                    {
                        dn = u.Dn,
                        externalId = u.ExternalId,
                        primaryEmail = u.PrimaryEmail,
                        aliases = u.Aliases,
                        displayName = u.DisplayName,
                        department = u.Department,
                        phone = u.Phone,
                        title = u.Title,
                        attributes = u.Attributes,
                        loginNames = u.LoginNames,
                        disabled = u.Disabled,
                        disabledReason = u.DisabledReason,
                        hasPhoto = u.Photo is not null,
                        linked = link is not null,
                        // Conflict: the address exists locally, but as a purely local account —
                        // syncing would adopt it and enrich it with the directory's data.
                        wouldAdoptLocal = local is not null && link is null
                    });
                }
                return Results.Ok(new { results = list });
            }
            catch (LdapDirectoryException ex)
            {
                // Directory errors are mapped to 502 with the directory's message, which separates
                // them from request errors (400).
                return Results.Json(new { code = "LDAP_ERROR", message = ex.Message }, statusCode: StatusCodes.Status502BadGateway);
            }
        });

        // Runs the same sync pipeline as the sync route below with apply set to false, so the
        // report shows the planned changes without writing them.
        g.MapPost("/sources/{id:guid}/preview", async (Guid id, IdentitySyncDto req, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, IdentitySourceService identity, LdapSyncService sync, CancellationToken ct) =>
        {
            var (admin, source, denied) = await RequireSourceAsync(http, id, store, auth, identity, ct);
            if (denied is not null) return denied;
            if (source!.Kind != "ldap")
                return Results.BadRequest(new { code = "NOT_LDAP", message = "Only LDAP sources have a sync." });
            // The admin's name is passed as the actor. req.Full chooses between a full and an
            // incremental run.
            var report = await sync.RunAsync(id, req.Full, apply: false, actor: admin!.Name, ct);
            return Results.Ok(report);
        });

        // Same checks as the preview route, but apply is true, so the report reflects changes that
        // were written.
        g.MapPost("/sources/{id:guid}/sync", async (Guid id, IdentitySyncDto req, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, IdentitySourceService identity, LdapSyncService sync, CancellationToken ct) =>
        {
            var (admin, source, denied) = await RequireSourceAsync(http, id, store, auth, identity, ct);
            if (denied is not null) return denied;
            if (source!.Kind != "ldap")
                return Results.BadRequest(new { code = "NOT_LDAP", message = "Only LDAP sources have a sync." });
            var report = await sync.RunAsync(id, req.Full, apply: true, actor: admin!.Name, ct);
            return Results.Ok(report);
        });

        // ---------------------------------------------------------------- SCIM (OIDC sources)

        // Rotating returns the plain token exactly once (only its hash is stored) — the IdP/Provisioning agent
        // configures it as its SCIM bearer. Rotating invalidates the old token immediately.
        g.MapPost("/sources/{id:guid}/scim-token", async (Guid id, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, IdentitySourceService identity, MailEventBus events, CancellationToken ct) =>
        {
            // Issues a new SCIM bearer token for an OIDC source. Other kinds get NOT_OIDC.
            var (admin, source, denied) = await RequireSourceAsync(http, id, store, auth, identity, ct);
            if (denied is not null) return denied;
            if (source!.Kind != "oidc")
                return Results.BadRequest(new { code = "NOT_OIDC", message = "SCIM tokens belong to OIDC sources." });
            // The returned token is the only copy of the plain value the caller will see.
            // SourceView never exposes it.
            var token = await identity.RotateScimTokenAsync(id, ct);
            events.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "IdentitySource",
                $"New SCIM token for '{source.Name}' created by {admin!.Name}.", source.TenantId));
            var publicBase = await PublicBaseUrlGuard.ResolveAsync(http, store, ct);
            // The SCIM base URL is returned with the token so both can be entered in the
            // provisioning agent together.
            return Results.Ok(new { token, scimBaseUrl = publicBase.TrimEnd('/') + "/scim/v2" });
        });

        // Returns up to 200 sync log entries for the scoped tenant, optionally limited to one
        // source.
        g.MapGet("/log", async (Guid? tenantId, Guid? sourceId, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, IdentitySourceService identity, CancellationToken ct) =>
        {
            var (admin, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (denied is not null || admin is null) return denied!;
            var tenant = await GalVisibilityEndpoints.ScopeTenantAsync(admin, tenantId, store, ct);
            if (tenant is null) return Results.NotFound();
            return Results.Ok(new { entries = identity.ListLog(tenant.Id, sourceId, take: 200) });
        });

        // ---------------------------------------------------------------- identity desk

        g.MapGet("/links", async (Guid? tenantId, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, IdentitySourceService identity, CancellationToken ct) =>
        {
            // Lists the identity links of non-deleted accounts, with a grace flag that tells the
            // desk which accounts need a decision.
            var (admin, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (denied is not null || admin is null) return denied!;
            // Tenant scope: selected tenant (server admin) or own (domain admin).
            Guid? tenantFilter = admin.Role == AdminRole.ServerAdmin && tenantId is null ? null : (tenantId ?? admin.TenantId);
            // A tenant admin asking for another tenant gets 404. A server admin without tenantId
            // gets a null filter, meaning all tenants.
            if (admin.Role != AdminRole.ServerAdmin && tenantFilter != admin.TenantId) return Results.NotFound();
            // This covers all sources across tenants, keyed by id. Links are limited by the
            // principal list below, not by this dictionary.
            var sourceTenants = identity.ListSources().ToDictionary(s => s.Id);
            // The principal dictionary serves two purposes: it limits links to in-scope,
            // non-deleted accounts, and it supplies display names.
            var principals = (await store.ListPrincipalsAsync(tenantFilter, null, includeDeleted: false, ct))
                .ToDictionary(p => p.Id);
            // The current time is read once so that every row is judged against the same instant.
            var now = DateTimeOffset.UtcNow;
            var rows = identity.AllLinks.Where(l => principals.ContainsKey(l.PrincipalId)).Select(l =>
            {
                // The source can be absent, for example for a SCIM link or a link whose source no
                // longer exists. The fallbacks below then apply.
                sourceTenants.TryGetValue(l.SourceId, out var source);
                // Sources without LDAP settings use a 30-day grace period.
                var grace = source?.Ldap?.DeletedGraceDays ?? 30;
                // A row is due when a decision is pending, or when the grace period since the
                // account went missing has passed. For example, missing since day 1 with 30 grace
                // days becomes due from day 31. With 0 grace days it is due at once.
                var graceDue = l.PendingDecision || (l.MissingSinceUtc is { } since && since.AddDays(grace) <= now);
                // A SCIM link without a known source is shown as "SCIM" and as enabled. Any other
                // orphan link is shown as "?" and disabled.
                return new
                {
                    principalId = l.PrincipalId,
                    principalName = principals[l.PrincipalId].Name,
                    kind = l.Kind,
                    sourceId = l.SourceId,
                    sourceName = source?.Name ?? (l.Kind == "scim" ? "SCIM" : "?"),
                    sourceEnabled = source?.Enabled ?? l.Kind == "scim",
                    externalId = l.ExternalId,
                    lastSyncedUtc = l.LastSyncedUtc,
                    missingSinceUtc = l.MissingSinceUtc,
                    graceDue,
                    sourceDisabled = l.SourceDisabled
                };
            }).ToList();
            return Results.Ok(new { entries = rows });
        });

        // Returns one account's identity description plus the raw link data: DN, login names,
        // attributes and source addresses.
        g.MapGet("/principals/{id:guid}", async (Guid id, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, IdentitySourceService identity, CancellationToken ct) =>
        {
            var (admin, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (denied is not null || admin is null) return denied!;
            var p = await store.GetPrincipalByIdAsync(id, ct);
            // A principal from another tenant is reported as missing to tenant admins.
            if (p is null || (admin.Role != AdminRole.ServerAdmin && p.TenantId != admin.TenantId)) return Results.NotFound();
            var desc = identity.Describe(p);
            var link = identity.GetLink(id);
            // The two list fields become empty lists when there is no link. attributes stays null,
            // and unlike /api/identity/me the scim-prefixed keys are not filtered out here.
            return Results.Ok(new
            {
                description = desc,
                externalDn = link?.ExternalDn,
                loginNames = link?.LoginNames ?? new List<string>(),
                attributes = link?.Attributes,
                sourceAddresses = link?.SourceAddresses ?? new List<string>()
            });
        });

        // Applies the admin's decision for a linked account: delete, convert to shared mailbox,
        // keep with a new grace period, or unlink.
        g.MapPost("/principals/{id:guid}/decision", async (Guid id, IdentityDecisionDto req, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, IdentitySourceService identity, HotPathCache hotCache,
            Evribex.Core.Abstractions.IClusterCoordinator cluster, DirectoryService directory, CancellationToken ct) =>
        {
            var (admin, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (denied is not null || admin is null) return denied!;
            var principal = await store.GetPrincipalByIdAsync(id, ct);
            if (principal is null || (admin.Role != AdminRole.ServerAdmin && principal.TenantId != admin.TenantId))
                return Results.NotFound();
            // The tenant check above only hides foreign accounts. CanManagePrincipal can still
            // refuse a same-tenant target with 403.
            if (!AdminRoles.CanManagePrincipal(admin, principal)) return Results.Forbid();
            var link = identity.GetLink(id);
            // Only accounts that have a link can receive a decision. The link is also needed later
            // for the log's SourceId.
            if (link is null)
                return Results.BadRequest(new { code = "NOT_LINKED", message = "The account has no identity source." });

            // The action is normalized: null becomes empty, and the value is trimmed and
            // lowercased. For example " Delete " matches delete, and an empty value falls through
            // to the default branch.
            var action = (req.Action ?? string.Empty).Trim().ToLowerInvariant();
            // Before a delete or shared conversion, the admin lockout check runs with the target
            // treated as inactive. A non-null guard aborts before anything is changed.
            if (action is "delete" or "shared")
            {
                var guard = await AdminEndpoints.CheckAdminLockoutAsync(
                    store, admin, principal, principal.Role, targetActive: false, targetType: principal.Type, ct);
                if (guard is not null) return guard;
            }

            // Every branch that continues assigns summary. The default branch returns before it is
            // read.
            string summary;
            switch (action)
            {
                case "delete":
                {
                    // Gone in the source = gone here: addresses freed, account soft-deleted.
                    var addresses = await store.ListAddressesAsync(principal.Id, ct);
                    // Non-primary addresses are deleted. The primary address is kept but disabled,
                    // so it stays recorded on the soft-deleted account.
                    foreach (var a in addresses)
                        if (!a.IsPrimary) await store.DeleteAddressAsync(a.Address, ct);
                        else await store.UpsertAddressAsync(a with { IsEnabled = false }, ct);
                    // This is a soft delete: the record remains with IsActive false and a deletion
                    // time.
                    await store.UpsertPrincipalAsync(principal with
                    {
                        IsActive = false,
                        DeletedAtUtc = DateTimeOffset.UtcNow
                    }, ct);
                    // Sharing grants are removed only when a SharingService is registered.
                    if (http.RequestServices.GetService<SharingService>() is { } sharing)
                        await sharing.RemoveGrantsOfPrincipalAsync(principal.Id, ct);
                    // The link is removed before the sessions are revoked. Both happen after the
                    // account is marked deleted.
                    await identity.RemoveLinkAsync(id, ct);
                    auth.RevokeAllSessionsForPrincipal(principal.Id);
                    summary = $"{principal.Name}: deleted after removal from the identity source.";
                    break;
                }
                // Converting to a shared mailbox keeps the account active but ends its tie to the
                // identity source and all its sessions.
                case "shared":
                {
                    // The account keeps its data and address as a shared mailbox; link and sessions are removed.
                    var profile = directory.GetProfile(principal.Id);
                    // Only Hidden, Department, Phone and Title are copied from the old profile
                    // into the new one, with Kind set to "shared".
                    await directory.SetProfileAsync(principal.Id, new DirectoryProfile
                    {
                        Hidden = profile.Hidden,
                        Department = profile.Department,
                        Phone = profile.Phone,
                        Title = profile.Title,
                        Kind = "shared"
                    }, ct);
                    // IsActive is set to true, so an account that sync had disabled becomes usable
                    // again as a shared mailbox.
                    await store.UpsertPrincipalAsync(principal with { IsActive = true }, ct);
                    await identity.RemoveLinkAsync(id, ct);
                    auth.RevokeAllSessionsForPrincipal(principal.Id);
                    summary = $"{principal.Name}: converted to a shared mailbox.";
                    break;
                }
                // Keep leaves the account's active state untouched and only resets the link's
                // decision state.
                case "keep":
                {
                    // Account to be returned: new grace period, stays disabled for now.
                    link.PendingDecision = false;
                    // Because graceDue compares MissingSinceUtc plus the grace days with the
                    // current time, this restarts the full grace period from now.
                    link.MissingSinceUtc = DateTimeOffset.UtcNow; // fresh grace period
                    // The link object read above is changed in place and then written back through
                    // the upsert.
                    await identity.UpsertLinksAsync(new[] { link }, ct);
                    summary = $"{principal.Name}: kept disabled, new grace period.";
                    break;
                }
                // Unlink removes only the link. The account, its addresses and its sessions remain
                // as they were.
                case "unlink":
                    await identity.RemoveLinkAsync(id, ct);
                    summary = $"{principal.Name}: link to the identity source removed; the account is local now.";
                    break;
                // Any other action, including an empty one, is rejected before anything is logged
                // or refreshed.
                default:
                    return Results.BadRequest(new { code = "INVALID_ACTION", message = "Action must be delete, shared, keep or unlink." });
            }

            // The log uses the link read before any removal, so its SourceId is available even
            // after RemoveLinkAsync.
            await identity.AppendLogAsync(new IdentitySyncLogEntry
            {
                SourceId = link.SourceId, TenantId = principal.TenantId,
                Mode = "decision",
                Summary = summary,
                Actor = admin.Name
            }, ct);
            // The local hot cache is refreshed, other cluster nodes are told to drop theirs, and
            // the directory cache is invalidated, so the changed account state is visible
            // everywhere.
            await hotCache.RefreshAsync(ct);
            if (cluster.IsClusterActive) await cluster.BroadcastInvalidationAsync("hotcache", ct);
            directory.Invalidate();
            return Results.Ok(new { ok = true, message = summary });
        });

        // Calls Reset for the principal on the credential verifier, but only when the registered
        // verifier is an IdentityCredentialVerifier. Otherwise it does nothing and still returns
        // ok.
        g.MapPost("/principals/{id:guid}/unlock", async (Guid id, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            var (admin, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (denied is not null || admin is null) return denied!;
            var principal = await store.GetPrincipalByIdAsync(id, ct);
            if (principal is null || (admin.Role != AdminRole.ServerAdmin && principal.TenantId != admin.TenantId))
                return Results.NotFound();
            if (http.RequestServices.GetService<IExternalCredentialVerifier>() is IdentityCredentialVerifier verifier)
                verifier.Reset(id);
            return Results.Ok(new { ok = true });
        });

        // Per-domain login rules: are local passwords still accepted, and for which protocols (IMAP/SMTP/POP/EAS)?
        g.MapPut("/domains/{domainId:guid}/policy", async (Guid domainId, DomainLoginPolicyDto req,
            HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, IdentitySourceService identity,
            MailEventBus events, CancellationToken ct) =>
        {
            // Updates one domain's login policy. The domain must exist and, for tenant admins,
            // belong to their tenant.
            var (admin, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (denied is not null || admin is null) return denied!;
            var domain = await store.GetDomainByIdAsync(domainId, ct);
            if (domain is null || (admin.Role != AdminRole.ServerAdmin && domain.TenantId != admin.TenantId))
                return Results.NotFound();
            // The current policy is read first so the new one can keep its NetBiosName, and its
            // protocol list when the request leaves ModernAuthOnlyProtocols null.
            var current = identity.GetDomainPolicy(domainId);
            // The two boolean flags always take the request's values. Only the protocol list can
            // be omitted.
            await identity.SetDomainPolicyAsync(new DomainLoginPolicy
            {
                DomainId = domainId,
                NetBiosName = current.NetBiosName,
                AllowLocalPasswordWeb = req.AllowLocalPasswordWeb,
                AllowLocalPasswordProtocols = req.AllowLocalPasswordProtocols,
                ModernAuthOnlyProtocols = req.ModernAuthOnlyProtocols ?? current.ModernAuthOnlyProtocols
            }, ct);
            // The stored policy is read back, so the event shows the list as it was actually
            // saved.
            var effective = identity.GetDomainPolicy(domainId).ModernAuthOnlyProtocols;
            // An empty protocol list is written as "-" in the event text.
            events.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "IdentityPolicy",
                $"{domain.Name}: local passwords web={(req.AllowLocalPasswordWeb ? "on" : "off")}, protocols={(req.AllowLocalPasswordProtocols ? "on" : "off")}, OAuth/Kerberos only: {(effective.Count == 0 ? "-" : string.Join(",", effective))} ({admin.Name}).", domain.TenantId));
            return Results.Ok(new { ok = true });
        });
    }

    /// <summary>
    /// Shared guard for the source routes. It returns a denial, or the admin with a source the
    /// admin may manage; Denied is null only when both are set.
    /// </summary>
    private static async Task<(Principal? Admin, IdentitySource? Source, Microsoft.AspNetCore.Http.IResult? Denied)> RequireSourceAsync(
        HttpContext http, Guid id, IMailStore store, WebAuthnAndStepUpService auth, IdentitySourceService identity, CancellationToken ct)
    {
        var (admin, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
        // When authentication fails, the helper's denial is passed through and both other values
        // are null.
        if (denied is not null || admin is null) return (null, null, denied!);
        var source = identity.GetSource(id);
        // A missing source and a foreign-tenant source both give 404. The admin is still returned
        // in that case.
        if (source is null || (admin.Role != AdminRole.ServerAdmin && source.TenantId != admin.TenantId))
            return (admin, null, Results.NotFound());
        return (admin, source, null);
    }

    /// <summary>Validates the inner state of a write; returns an error message or null.</summary>
    private static async Task<string?> ValidateAsync(IdentitySourceDto req, Principal admin, Guid tenantId,
        IMailStore store, CancellationToken ct)
    {
        // Checks run in order and the first failure returns its message. Successful paths also
        // change req.Ldap or req.Oidc in place. The name must be non-blank and at most 80
        // characters after trimming.
        if (string.IsNullOrWhiteSpace(req.Name) || req.Name.Trim().Length > 80)
            return "Name is required (max. 80 characters).";
        // The kind must be one of the configurable kinds. Every kind other than ldap is validated
        // by the OIDC block further down.
        if (!IdentitySourceKinds.Configurable.Contains(req.Kind))
            return "Kind must be ldap or oidc.";
        // An empty or missing domain list passes. Each listed id is looked up one at a time.
        if (req.DomainIds is { Count: > 0 })
        {
            // Every assigned domain must belong to the source's tenant.
            foreach (var id in req.DomainIds)
            {
                var d = await store.GetDomainByIdAsync(id, ct);
                // An unknown domain and a domain from another tenant get the same message.
                if (d is null || d.TenantId != tenantId) return "A selected domain does not belong to the tenant.";
            }
        }

        // The LDAP checks run only when Kind is "ldap" and end with their own return, so the OIDC
        // block never runs for LDAP.
        if (req.Kind == "ldap")
        {
            var l = req.Ldap;
            if (l is null) return "LDAP settings missing.";
            // Blank entries in the server list are ignored, but at least one non-blank entry must
            // remain.
            if (l.Servers.Count(s => !string.IsNullOrWhiteSpace(s)) == 0) return "At least one directory server is required.";
            if (string.IsNullOrWhiteSpace(l.BaseDn)) return "Base DN is required.";
            // Security must be one of these three literal lowercase values.
            if (l.Security is not ("ldaps" or "starttls" or "none")) return "Security must be ldaps, starttls or none.";
            // The template id must match one of the built-in templates exactly.
            if (!LdapTemplates.All.Any(t => t.Id == l.Template)) return "Unknown template.";
            // The three filters are optional. A blank filter is skipped; a non-blank one must
            // parse, and its parser error is returned prefixed with its label.
            foreach (var (label, filter) in new[] { ("User filter", l.UserFilter), ("Group filter", l.GroupFilter),
                                                    ("Contact filter", l.ContactFilter) })
            {
                if (!string.IsNullOrWhiteSpace(filter) && !LdapFilter.TryParse(filter, out _, out var ferr))
                    return $"{label}: {ferr}";
            }
            // Mapping keys are compared to the mappable fields without regard to case.
            if (l.AttributeMap.Keys.Any(k => !LdapTemplates.Fields.Contains(k, StringComparer.OrdinalIgnoreCase)))
                return "Unknown field in the attribute mapping.";
            // An empty value or "-" is accepted. Anything else may contain only ASCII letters,
            // digits, '-' and ';'. For example "mail" passes and "cn=x" is rejected.
            if (l.AttributeMap.Values.Any(v => !string.IsNullOrEmpty(v) && v != "-"
                                               && v.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or ';'))))
                return "Invalid attribute name in the mapping.";
            // Numeric settings are clamped, not rejected. For example a timeout of 0 becomes 2 and
            // 500 becomes 120, and the caller then stores the clamped values.
            l.TimeoutSeconds = Math.Clamp(l.TimeoutSeconds, 2, 120);
            l.AuthCacheMinutes = Math.Clamp(l.AuthCacheMinutes, 0, 240);
            l.MaxFailuresPerAccount = Math.Clamp(l.MaxFailuresPerAccount, 1, 100);
            l.LockoutMinutes = Math.Clamp(l.LockoutMinutes, 1, 1440);
            l.SyncIntervalMinutes = Math.Clamp(l.SyncIntervalMinutes, 5, 1440);
            l.FullSyncHour = Math.Clamp(l.FullSyncHour, 0, 23);
            l.DeletedGraceDays = Math.Clamp(l.DeletedGraceDays, 0, 3650);
            l.DefaultQuotaMb = Math.Clamp(l.DefaultQuotaMb, 1, 10_000_000);
            // The LDAP settings are valid at this point and have been normalized in place.
            return null;
        }

        {
            // This block handles every configurable kind other than ldap and requires OIDC
            // settings to be present.
            var o = req.Oidc;
            if (o is null) return "OIDC settings missing.";
            // The authority is trimmed and must be an absolute URL. It must use https unless
            // AllowInsecureMetadata is set; a null authority also fails this check.
            if (!Uri.TryCreate(o.Authority?.Trim(), UriKind.Absolute, out var authorityUri)
                || (authorityUri.Scheme != Uri.UriSchemeHttps && !o.AllowInsecureMetadata)) return "Authority must be an https URL.";
            // The metadata URL is optional. When it is set, it only has to parse as an absolute
            // URL; its scheme is not checked.
            if (!string.IsNullOrWhiteSpace(o.MetadataUrl) && !Uri.TryCreate(o.MetadataUrl, UriKind.Absolute, out _))
                return "Invalid metadata URL.";
            if (string.IsNullOrWhiteSpace(o.ClientId)) return "Client id is required.";
            // The provider must be one of three literal values.
            if (o.Provider is not ("entra" or "keycloak" or "generic"))
                return "Provider must be entra, keycloak or generic.";
            // The redirect base URL is optional. When it is set, the start route uses it in place
            // of the server's public base.
            if (!string.IsNullOrWhiteSpace(o.RedirectBaseUrl) && !Uri.TryCreate(o.RedirectBaseUrl, UriKind.Absolute, out _))
                return "Invalid redirect base URL.";
            // The authority is treated as multi-tenant when its path contains "/common" or
            // "/organizations", ignoring case. For example a path of "/common/v2.0" counts as
            // multi-tenant.
            var multiTenant = authorityUri.AbsolutePath.Contains("/common", StringComparison.OrdinalIgnoreCase)
                              || authorityUri.AbsolutePath.Contains("/organizations", StringComparison.OrdinalIgnoreCase);
            if (multiTenant && o.AllowedTenantIds.Count == 0)
                return "A multi-tenant Entra authority (common / organizations) needs the allowed directory (tenant) ids.";
            // Each role mapping must name a real role other than None. Only a server admin may map
            // claims to ServerAdmin.
            foreach (var map in o.RoleMappings)
            {
                if (!AdminRoles.TryParse(map.Role, out var role) || role == AdminRole.None)
                    return $"Unknown role '{map.Role}'.";
                if (role == AdminRole.ServerAdmin && admin.Role != AdminRole.ServerAdmin)
                    return "Only a server admin can map claims to ServerAdmin.";
            }
            // After validation the identifiers are normalized. Tenant ids are trimmed, emptied
            // entries are dropped, and duplicates are removed regardless of case, so [" A ", "a",
            // ""] becomes ["A"].
            o.Authority = o.Authority.Trim();
            o.ClientId = o.ClientId.Trim();
            o.AllowedTenantIds = o.AllowedTenantIds.Select(t => t.Trim()).Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return null;
        }
    }

    /// <summary>API view of a source: stored secrets stay out of it.</summary>
    private static object SourceView(IdentitySourceService identity, IdentitySource s)
    {
        // Builds the API view of a source. The sync status, link count and contact count are
        // looked up fresh on every call.
        var status = identity.GetSyncStatus(s.Id);
        LdapSourceSettings? ldap = null;
        if (s.Ldap is not null)
        {
            // The JSON round trip creates a separate copy, so blanking the secret below does not
            // touch the source object held by the service.
            ldap = JsonSerializer.Deserialize<LdapSourceSettings>(JsonSerializer.Serialize(s.Ldap))!;
            ldap.BindPasswordProtected = null; // write-only, like the OIDC client secret
        }
        OidcSourceSettings? oidc = null;
        if (s.Oidc is not null)
        {
            // The OIDC settings are copied the same way, then both the client secret and the SCIM
            // token hash are blanked.
            oidc = JsonSerializer.Deserialize<OidcSourceSettings>(JsonSerializer.Serialize(s.Oidc))!;
            oidc.ClientSecretProtected = null; // write-only
            oidc.ScimTokenSha256 = null; // write-only
        }
        // The has* and scimProvisioned flags are computed from the original settings, so the UI
        // can tell whether a secret exists without ever receiving it.
        return new
        {
            id = s.Id,
            tenantId = s.TenantId,
            name = s.Name,
            kind = s.Kind,
            enabled = s.Enabled,
            domainIds = s.DomainIds,
            ldap,
            oidc,
            hasBindPassword = !string.IsNullOrEmpty(s.Ldap?.BindPasswordProtected),
            hasClientSecret = !string.IsNullOrEmpty(s.Oidc?.ClientSecretProtected),
            scimProvisioned = !string.IsNullOrEmpty(s.Oidc?.ScimTokenSha256),
            linkedCount = identity.LinksOfSource(s.Id).Count,
            contactCount = identity.ContactsOf(s.Id).Count,
            status = status is null ? null : new
            {
                lastFullSyncUtc = status.LastFullSyncUtc,
                lastDeltaSyncUtc = status.LastDeltaSyncUtc,
                lastError = status.LastError,
                usnServer = status.UsnServer
            },
            createdAtUtc = s.CreatedAtUtc,
            updatedAtUtc = s.UpdatedAtUtc
        };
    }

    // ---------------------------------------------------------------- OIDC (SSO) endpoints

    /// <summary>Redirect path for Entra/Keycloak (must exactly match the app registration).</summary>
    public const string CallbackPath = "/api/auth/sso/callback";

    /// <summary>
    /// Registers the public SSO routes. The provider list is shown on the login page, the start
    /// route sends the browser to the provider, and the callback route creates the session.
    /// </summary>
    private static void MapSso(IEndpointRouteBuilder app)
    {
        // The provider list needs no sign-in. It includes only enabled OIDC sources marked for the
        // login page, and a blank button label is sent as null.
        app.MapGet("/api/auth/sso/providers",
            (HttpContext http, IdentitySourceService identity) =>
            {
                var providers = identity.ListSources()
                    .Where(s => s.Enabled && s.Kind == "oidc" && s.Oidc?.ShowOnLoginPage == true)
                    .Select(s => new
                    {
                        id = s.Id,
                        name = s.Name,
                        provider = s.Oidc!.Provider,
                        buttonLabel = string.IsNullOrWhiteSpace(s.Oidc.ButtonLabel) ? null : s.Oidc.ButtonLabel,
                        startPath = $"/api/auth/sso/{s.Id:D}/start"
                    })
                    .ToList();
                // Same public surface as the provider list: the webapp hides the Kerberos
                // button where Kerberos is not enabled for HTTP.
                var kerberos = identity.Kerberos;
                // Kerberos counts as enabled only when the service is registered and enabled for
                // HTTP. Automatic web sign-in additionally needs the stored setting.
                var kerberosEnabled = http.RequestServices.GetService<KerberosService>()
                    ?.IsEnabledFor("HTTP") ?? false;
                return Results.Ok(new
                {
                    providers,
                    kerberos = new { enabled = kerberosEnabled, autoWebSignIn = kerberosEnabled && kerberos.AutoWebSignIn }
                });
            });

        // Starts an OIDC sign-in for one source. Every outcome, including failures, is reported to
        // the browser by navigation, not by an error status.
        app.MapGet("/api/auth/sso/{id:guid}/start",
            async (Guid id, string? returnTo, string? loginHint, HttpContext http, IMailStore store,
                IdentitySourceService identity, OidcSignInService oidc,
                CancellationToken ct) =>
            {
                // The return target passes through SafeReturnTo first, and every failure below
                // navigates back to that value.
                var back = OidcSignInService.SafeReturnTo(returnTo);
                var source = identity.GetSource(id);
                // Unknown, disabled, non-OIDC and unconfigured sources all give the same
                // SSO_UNKNOWN_PROVIDER code.
                if (source is null || !source.Enabled || source.Kind != "oidc" || source.Oidc is null)
                    return Fail(back, "SSO_UNKNOWN_PROVIDER");
                // A redirect base configured on the source wins over the server's public base. The
                // trailing slash is trimmed before CallbackPath is appended.
                string publicBase = !string.IsNullOrWhiteSpace(source.Oidc.RedirectBaseUrl)
                    ? source.Oidc.RedirectBaseUrl!.TrimEnd('/')
                    : (await PublicBaseUrlGuard.ResolveAsync(http, store, ct)).TrimEnd('/');
                var redirectUri = publicBase + CallbackPath;
                try
                {
                    // BeginAsync returns the provider's authorization URL and the value to keep in
                    // the state cookie, which the callback needs.
                    var (url, stateCookie) = await oidc.BeginAsync(source, redirectUri, back, loginHint, ct);
                    // The cookie path covers /api/auth/sso, so it reaches the callback. It lasts
                    // ten minutes and is marked Secure only when the request itself used https.
                    http.Response.Cookies.Append("evribex_sso_state", stateCookie, new CookieOptions
                    {
                        HttpOnly = true,
                        Secure = http.Request.IsHttps,
                        SameSite = SameSiteMode.Lax, // the provider redirects back as a cross-site GET
                        Path = "/api/auth/sso",
                        MaxAge = TimeSpan.FromMinutes(10)
                    });
                    return Results.Redirect(url);
                }
                catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or IOException)
                {
                    // Provider failures become an activity event for the source's tenant when the
                    // event bus is registered, and then the browser is sent back with
                    // SSO_PROVIDER_UNREACHABLE.
                    http.RequestServices.GetService<MailEventBus>()?.Publish(new MailServerEvent(
                        DateTimeOffset.UtcNow, "IdentitySsoError", source.Name + ": " + ex.Message, source.TenantId));
                    return Fail(back, "SSO_PROVIDER_UNREACHABLE");
                }
            });

        // Completes the sign-in. It checks the state cookie, redeems the code, validates the ID
        // token, resolves the account and issues a session.
        app.MapGet(CallbackPath,
            async (string? code, string? state, string? error, HttpContext http, IMailStore store,
                IdentitySourceService identity, OidcSignInService oidc, WebAuthnAndStepUpService auth,
                MailEventBus events, CancellationToken ct) =>
            {
                // The state cookie is read once and deleted straight away, with the same path it
                // was set with, so a second callback in the same browser finds no state.
                var stateData = await oidc.ReadStateAsync(http.Request.Cookies["evribex_sso_state"], ct);
                http.Response.Cookies.Delete("evribex_sso_state", new CookieOptions { Path = "/api/auth/sso" });
                // Without readable state, the return target falls back to "/mail/".
                var back = stateData?.ReturnTo ?? "/mail/";
                // The order of checks decides the error code. Missing state is reported first,
                // then an error from the provider, then a missing code or a state that does not
                // match exactly.
                if (stateData is null) return Fail(back, "SSO_STATE_EXPIRED");
                if (!string.IsNullOrEmpty(error)) return Fail(back, "SSO_DENIED");
                if (string.IsNullOrEmpty(code) || !string.Equals(state, stateData.State, StringComparison.Ordinal))
                    return Fail(back, "SSO_STATE_MISMATCH");
                // The source is taken from the stored state, not from the query, so the callback
                // cannot be switched to a different source.
                var source = identity.GetSource(stateData.SourceId);
                if (source is null || !source.Enabled || source.Oidc is null) return Fail(back, "SSO_UNKNOWN_PROVIDER");
                // The client address and user agent are kept for the login events below.
                var ip = http.Connection.RemoteIpAddress?.ToString() ?? "";
                var ua = http.Request.Headers.UserAgent.ToString();
                string idToken;
                OidcValidation validation;
                try
                {
                    // The code is redeemed with the stored state, then the ID token is checked
                    // against the nonce that was stored when the sign-in began.
                    idToken = await oidc.RedeemCodeAsync(source, stateData, code, ct);
                    validation = await oidc.ValidateIdTokenAsync(source, idToken, stateData.Nonce, ct);
                }
                catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or IOException)
                {
                    events.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "IdentitySsoError",
                        source.Name + ": " + ex.Message, source.TenantId));
                    return Fail(back, "SSO_TOKEN_FAILED");
                }
                // A rejected token is both logged and published as an event, and the browser only
                // receives SSO_TOKEN_INVALID.
                if (!validation.Succeeded || validation.Identity is null)
                {
                    http.RequestServices.GetService<ILoggerFactory>()?.CreateLogger("Evribex.Identity.Sso")
                        .LogWarning("SSO {Source}: ID token rejected: {Error}", source.Name, validation.Error);
                    events.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "IdentitySsoError",
                        source.Name + ": ID token rejected (" + validation.Error + ").", source.TenantId));
                    return Fail(back, "SSO_TOKEN_INVALID");
                }

                // Maps the validated identity to a local account. interactive is set to true
                // because this is a browser sign-in.
                var (principal, reason) = await oidc.ResolvePrincipalAsync(source, validation.Identity, ct, interactive: true);
                if (principal is null)
                {
                    // A failed resolution is recorded as a failed web SSO login, identified by
                    // email or, when there is none, by subject. The reason is passed back as the
                    // error code, with NO_ACCOUNT as the default.
                    events.Publish(new LoginActivityEvent(DateTimeOffset.UtcNow, null, source.TenantId,
                        validation.Identity.Email ?? validation.Identity.Subject, "web", "SSO", false, ip, ua, reason));
                    return Fail(back, reason ?? "NO_ACCOUNT");
                }
                // An account above the license ceiling gets no session.
                if (!await store.IsPrincipalWithinLicenseCeilingAsync(principal, ct))
                    return Fail(back, "LICENSE_CEILING_EXCEEDED");

                // The last logon time is saved and default mailboxes are ensured before the
                // session is issued.
                var updated = principal with { LastLogonAtUtc = DateTimeOffset.UtcNow };
                await store.UpsertPrincipalAsync(updated, ct);
                await store.EnsureDefaultMailboxesAsync(updated.Id, ct);
                events.Publish(new LoginActivityEvent(DateTimeOffset.UtcNow, principal.Id, principal.TenantId,
                    principal.Name, "web", "SSO", true, ip, ua, null));
                // App clients, recognized by their user agent, or a return target containing
                // "stay=1" ask for a persistent session. A return target under /admin is passed on
                // as the admin flag. Without the activity service the session lasts 12 hours and
                // does not slide.
                var activity = http.RequestServices.GetService<SessionActivityService>();
                bool isApp = ua.Contains("evribex-app/", StringComparison.OrdinalIgnoreCase);
                bool keepSignedIn = isApp || back.Contains("stay=1", StringComparison.OrdinalIgnoreCase);
                var (lifetime, sliding) = activity is null
                    ? (TimeSpan.FromHours(12), false)
                    : activity.ResolveSessionLifetime(keepSignedIn, back.StartsWith("/admin", StringComparison.OrdinalIgnoreCase));
                // The session cookie is set on the same response that returns the navigation page.
                var sessionId = auth.IssueSession(updated, true, lifetime, sliding);
                HttpAuthHelper.SetSessionCookie(http, sessionId);
                // The response is an HTML page that navigates by meta refresh, not an HTTP
                // redirect.
                return Navigate(back);
            });
    }

    /// <summary>
    /// Appends the error code with '?' or '&amp;' depending on the target. For example "/mail/"
    /// becomes "/mail/?sso_error=SSO_DENIED", and "/mail/?stay=1" becomes
    /// "/mail/?stay=1&amp;sso_error=SSO_DENIED".
    /// </summary>
    private static Microsoft.AspNetCore.Http.IResult Fail(string back, string code)
        => Navigate(back + (back.Contains('?') ? "&" : "?") + "sso_error=" + Uri.EscapeDataString(code));

    /// <summary>
    /// Builds a small page that navigates straight to the target, with a visible link as a fallback
    /// for browsers that ignore the refresh.
    /// </summary>
    private static Microsoft.AspNetCore.Http.IResult Navigate(string target)
    {
        // The target is HTML-encoded because it is placed inside both the content and href
        // attributes.
        var t = System.Net.WebUtility.HtmlEncode(target);
        const string dark = "<meta name=\"color-scheme\" content=\"light dark\">";
        var html = $"<!doctype html><html><head><meta charset=\"utf-8\">{dark}<meta http-equiv=\"refresh\" content=\"0;url={t}\"><title>evribex</title></head>"
                 + $"<body style=\"font-family:system-ui,sans-serif;padding:2rem\"><a href=\"{t}\">Weiter / Continue</a></body></html>";
        return Results.Content(html, "text/html; charset=utf-8");
    }
}
