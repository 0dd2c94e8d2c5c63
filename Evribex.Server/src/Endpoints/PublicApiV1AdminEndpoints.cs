/*
 * Maps the admin routes under /api/admin/integrations, which list the API scope and webhook event
 * catalog, create, list and delete integration API keys, and manage webhook subscriptions and
 * their delivery logs. Every handler first calls AdminAsync, which rejects callers who are not
 * signed-in administrators. Most handlers that act on an existing key or webhook then pass its
 * tenant to InScope, so a tenant admin only reaches their own tenant while a server admin reaches
 * every tenant. Key creation and deletion write to IMailStore and ApiKeyScopeService, then refresh
 * the HotPathCache and broadcast a "hotcache" invalidation when a cluster is active. Webhook
 * routes delegate storage, delivery and retry to WebhookService.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Services;
using Evribex.Storage.Caching;

namespace Evribex.Server.Endpoints;

/// <summary>Verwaltung der Integration unter "Administration → Integration": Aktions-Katalog, API-Schlüssel mit Scope-Beschränkung und Webhooks.</summary>
public static class PublicApiV1AdminEndpoints
{
    /// <summary>
    /// Calls RequireAdminAsync with AdminRole.ServerAdmin. It also refuses a caller authenticated
    /// by an API key with 403 SESSION_REQUIRED, so an integration key cannot manage integrations.
    /// Callers check the returned admin for null and return fail in that case.
    /// </summary>
    private static async Task<(Principal? admin, IResult? fail)> AdminAsync(HttpContext http, WebAuthnAndStepUpService auth, IMailStore store, CancellationToken ct)
    {
        var (admin, fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
        // If RequireAdminAsync returns neither a principal nor a failure result, the caller gets
        // 401 instead of a null result.
        if (fail is not null || admin is null) return (null, fail ?? Results.Unauthorized());
        if (admin.Type == PrincipalType.ApiKey)
            return (null, Results.Json(new { error = "SESSION_REQUIRED", message = "Integrationen verwaltet nur ein angemeldeter Administrator." }, statusCode: StatusCodes.Status403Forbidden));
        return (admin, null);
    }

    /// <summary>
    /// Server admins match every tenant; any other admin matches only their own TenantId.
    /// </summary>
    private static bool InScope(Principal admin, Guid tenantId) => admin.Role == AdminRole.ServerAdmin || admin.TenantId == tenantId;

    /// <summary>Prüft, ob die Absenderadresse einer Integration (Zugriffsbeschränkung: Domains) zur Mandantendomain gehört. Gibt null bei Erfolg, sonst die Fehlermeldung.</summary>
    internal static async Task<string?> CheckSenderAsync(IMailStore store, Principal admin, Guid tenantId, string? sender, CancellationToken ct)
    {
        var trimmed = (sender ?? string.Empty).Trim().ToLowerInvariant();
        // A missing or blank sender counts as valid, because the sender address is optional.
        if (trimmed.Length == 0) return null;
        var at = trimmed.LastIndexOf('@');
        // Rejects an '@' at the start or end, such as "@x" or "a@", before MimeKit parses the full
        // address.
        if (at <= 0 || at == trimmed.Length - 1 || !MailboxAddress.TryParse(trimmed, out _)) return "Ungültige Absenderadresse.";
        var domain = (await store.GetDomainByNameAsync(trimmed[(at + 1)..], ct))!;
        if (domain is null) return "Die Domain der Absenderadresse ist auf diesem Server nicht angelegt.";
        // A server admin may use a sender domain of any tenant; other admins only a domain of
        // their own tenant.
        return admin.Role != AdminRole.ServerAdmin && domain.TenantId != tenantId ? "Die Domain der Absenderadresse gehört nicht zu diesem Mandanten." : null;
    }

    public static void Map(IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/admin/integrations");

        g.MapGet("/catalog", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            var (admin, fail) = await AdminAsync(http, auth, store, ct);
            if (admin is null) return fail!;
            // The base URL is built from the incoming request's scheme and host, so the returned
            // endpoint URLs match the address the admin used.
            var baseUrl = $"{http.Request.Scheme}://{http.Request.Host}";
            return Results.Ok(new
            {
                scopes = ApiScopes.Catalog.Select(s => new { s.Name, s.Area, s.Available, s.DescriptionDe, s.DescriptionEn }),
                events = WebhookService.EventCatalog.Select(e => new { Name = e.Event, Area = e.Module, DescriptionDe = e.De, DescriptionEn = e.En }),
                openApi = baseUrl + "/api/v1/openapi.json",
                tokenEndpoint = baseUrl + "/api/v1/oauth/token",
                apiBase = baseUrl + "/api/v1",
                actAsHeader = "X-Evribex-Act-As"
            });
        });

        // API-Schlüssel
        g.MapGet("/keys", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, ApiKeyScopeService scopes, CancellationToken ct) =>
        {
            var (admin, fail) = await AdminAsync(http, auth, store, ct);
            if (admin is null) return fail!;
            // Passing null as the tenant filter lets a server admin list keys of all tenants;
            // other admins see only their own tenant.
            var all = await store.ListPrincipalsAsync(admin.Role != AdminRole.ServerAdmin ? admin.TenantId : null, cancellationToken: ct);
            var list = new List<object>();
            // Only active API-key principals are listed, newest first, so soft-deleted keys drop
            // out.
            foreach (var k in all.Where(p => p.Type == PrincipalType.ApiKey && p.IsActive).OrderByDescending(p => p.CreatedAtUtc))
            {
                // A key with no ApiKeyScopeService entry is reported as mode "legacy" with
                // ApiScopes.LegacyScopes.
                var entry = scopes.Get(k.Id);
                // IP restrictions and expiry are read from the key's first app password, because
                // the key's policy is stored there.
                var pol = (await store.ListAppPasswordsAsync(k.Id, ct)).FirstOrDefault();
                // Resolves the bound user only when the scope entry carries a UserId.
                var user = entry?.UserId is { } uid ? await store.GetPrincipalByIdAsync(uid, ct) : null;
                list.Add(new
                {
                    id = k.Id,
                    name = k.DisplayName,
                    tenantId = k.TenantId,
                    adminRole = k.Role.ToString(),
                    mode = entry?.Mode ?? "legacy",
                    scopes = entry?.Scopes ?? ApiScopes.LegacyScopes,
                    user = user is null ? null : new { id = user.Id, name = user.Name, displayName = user.DisplayName },
                    domainId = entry?.DomainId,
                    allowedIps = pol?.AllowedCidrs ?? Array.Empty<string>(),
                    allowedOrigins = entry?.AllowedOrigins ?? new(),
                    expiresAt = pol?.ExpiresAtUtc,
                    createdAt = k.CreatedAtUtc,
                    createdBy = entry?.CreatedBy
                });
            }
            return Results.Ok(new { items = list });
        });

        // Creates an integration key the way POST /api/admin/api-keys creates a key (a hidden key
        // principal with one app password, an optional sender address), with its scopes, mode, bound
        // user and allowed origins stored through ApiKeyScopeService. The token is shown only here.
        g.MapPost("/keys", async (AdminIntegrationKeyCreateDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, ApiKeyScopeService scopes, HotPathCache hotCache, IClusterCoordinator cluster, CancellationToken ct) =>
        {
            var (admin, fail) = await AdminAsync(http, auth, store, ct);
            if (admin is null) return fail!;
            // Creating a key also needs a fresh step-up proof, sent in the X-Evribex-Step-Up
            // header. If the check returns a result, that result is sent back unchanged.
            if (await AuthAndSecurityEndpoints.RequireFactorStepUpAsync(http, auth, admin, http.Request.Headers["X-Evribex-Step-Up"].ToString(), ct) is { } stepUpDenied)
                return stepUpDenied;
            // Mode defaults to "user" and is compared case-insensitively, so " Tenant " is
            // accepted as "tenant".
            var mode = (req.Mode ?? "user").Trim().ToLowerInvariant();
            if (mode is not ("machine" or "user" or "tenant"))
                return Results.BadRequest(new { error = "INVALID_MODE", message = "Mode is machine, user or tenant." });
            // Normalize splits the requested scopes into known ones (wanted) and unknown names.
            // Any unknown name, or an empty result, rejects the request and lists the unknown
            // names.
            var wanted = ApiScopes.Normalize(req.Scopes ?? new(), out var unknown);
            if (unknown.Count > 0 || wanted.Count == 0)
                return Results.BadRequest(new { error = "INVALID_SCOPES", message = unknown.Count > 0 ? $"Unknown scopes: {string.Join(", ", unknown)}." : "A key needs at least one scope.", unknown });
            // Only a server admin may choose another tenant, and Guid.Empty counts as not given.
            // Example: a tenant admin sending TenantId X still gets their own tenant.
            var tenantId = admin.Role == AdminRole.ServerAdmin && req.TenantId is { } t && t != Guid.Empty ? t : admin.TenantId;
            Principal? user = null;
            if (mode == "user")
            {
                // In user mode the bound user is looked up by mail address and must belong to the
                // chosen tenant. A blank address yields the same 404 as an unknown one.
                user = string.IsNullOrWhiteSpace(req.UserEmail) ? null : await store.GetPrincipalByAddressAsync(req.UserEmail.Trim().ToLowerInvariant(), ct);
                if (user is null || user.TenantId != tenantId) return Results.NotFound(new { error = "USER_NOT_FOUND", message = "Benutzer nicht gefunden." });
            }
            var senderError = await CheckSenderAsync(store, admin, tenantId, req.SenderAddress, ct);
            if (senderError is not null) return Results.BadRequest(new { error = "INVALID_SENDER", message = senderError });
            var domain = req.DomainId is { } did ? await store.GetDomainByIdAsync(did, ct) : null;
            // A given DomainId must exist and belong to the chosen tenant.
            if (req.DomainId is not null && (domain is null || domain.TenantId != tenantId))
                return Results.NotFound(new { error = "DOMAIN_NOT_FOUND", message = "Domain nicht gefunden." });
            var addr = string.IsNullOrWhiteSpace(req.SenderAddress) ? null : req.SenderAddress.Trim().ToLowerInvariant();
            // A sender address already owned by another account returns 409 with that account's
            // name.
            if (addr is not null && await store.GetAddressOwnerAsync(addr, ct) is { } owner)
                return Results.Conflict(new { error = "SENDER_IN_USE", message = $"Die Absenderadresse '{addr}' ist bereits dem Konto '{owner.Name}' zugeordnet." });

            var keyId = Guid.CreateVersion7();
            var label = string.IsNullOrWhiteSpace(req.Label) ? "Integration key" : req.Label.Trim();
            var synthDomain = addr?.Split('@').Last() ?? domain?.Name.ToLowerInvariant() ?? "cli.local";
            var allowed = (req.AllowedCidrs ?? new()).Select(c => c?.Trim() ?? string.Empty).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // A positive day count is capped at 3650 days. A missing, zero or negative value means
            // the key never expires. Example: 5000 gives now + 3650 days.
            var expires = req.ExpiresInDays is int d && d > 0 ? DateTimeOffset.UtcNow.AddDays(Math.Min(d, 3650)) : (DateTimeOffset?)null;
            // IssueApiKeyAsync stores the key principal with its app password, allowed CIDRs,
            // expiry and sender address, and returns the plain token.
            var token = await TransactionalSendEndpoints.IssueApiKeyAsync(store, new Principal
            {
                Id = keyId,
                TenantId = tenantId,
                DomainId = req.DomainId,
                Type = PrincipalType.ApiKey,
                Name = $"apikey-{keyId:N}@{synthDomain}",
                DisplayName = label,
                PasswordPhc = null,
                IsBulkExempt = true,
            }, label, allowed, expires, addr, ct);
            // The scope entry stores the domain only in tenant mode, although the principal above
            // keeps req.DomainId in every mode.
            await scopes.SetAsync(new ApiKeyScopeEntry
            {
                KeyId = keyId,
                Mode = mode,
                DomainId = mode == "tenant" ? req.DomainId : null,
                UserId = user?.Id,
                AllowPrivilegedActAs = req.AllowPrivilegedActAs,
                Scopes = wanted,
                AllowedOrigins = req.AllowedOrigins ?? new(),
                CreatedBy = admin.Name,
            }, ct);
            // Refreshes the local hot-path cache first, then asks other cluster nodes to
            // invalidate theirs, so the new key is accepted on every node.
            await hotCache.RefreshAsync(ct);
            if (cluster.IsClusterActive) await cluster.BroadcastInvalidationAsync("hotcache", ct);
            // The plain token is returned in this response; the key list never includes it.
            return Results.Ok(new { id = keyId, token, name = label, tenantId, mode, scopes = wanted, userId = user?.Id, senderAddress = addr, allowedIps = allowed, expiresAt = expires });
        });

        g.MapDelete("/keys/{id:guid}", async (Guid id, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, ApiKeyScopeService scopes, WebhookService webhooks, HotPathCache hotCache, IClusterCoordinator cluster, CancellationToken ct) =>
        {
            var (admin, fail) = await AdminAsync(http, auth, store, ct);
            if (admin is null) return fail!;
            var key = await store.GetPrincipalByIdAsync(id, ct);
            // A missing key, a non-key principal, another tenant's key and, for non-server admins,
            // a ServerAdmin-role key all get the same 404.
            if (key is null || key.Type != PrincipalType.ApiKey || !InScope(admin, key.TenantId) || (admin.Role != AdminRole.ServerAdmin && key.Role == AdminRole.ServerAdmin))
                return Results.NotFound(new { error = "KEY_NOT_FOUND", message = "Schlüssel nicht gefunden." });
            // The key's addresses and app passwords are deleted before the principal is
            // deactivated.
            foreach (var addr in await store.ListAddressesAsync(id, ct)) await store.DeleteAddressAsync(addr.Address, ct);
            foreach (var pol in await store.ListAppPasswordsAsync(id, ct)) await store.DeleteAppPasswordAsync(pol.Id, ct);
            // The principal is soft-deleted: it is marked inactive with a deletion time and its
            // password hash is cleared, so the key stays out of the key list.
            await store.UpsertPrincipalAsync(key with { IsActive = false, DeletedAtUtc = DateTimeOffset.UtcNow, PasswordPhc = null }, ct);
            await scopes.RemoveAsync(id, ct);
            // Webhooks created by this key are disabled, not deleted. ToList takes a snapshot
            // before SetEnabledAsync runs.
            foreach (var s in webhooks.All.Where(s => s.CreatedByKeyId == id).ToList())
                await webhooks.SetEnabledAsync(s.Id, false, ct);
            await hotCache.RefreshAsync(ct);
            if (cluster.IsClusterActive) await cluster.BroadcastInvalidationAsync("hotcache", ct);
            return Results.Ok(new { deleted = true });
        });

        // Webhooks
        g.MapGet("/webhooks", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, WebhookService webhooks, CancellationToken ct) =>
        {
            var (admin, fail) = await AdminAsync(http, auth, store, ct);
            if (admin is null) return fail!;
            var list = new List<object>();
            // Lists webhooks in scope, oldest first, each with counts taken from its delivery log.
            foreach (var s in webhooks.All.Where(s => InScope(admin, s.TenantId)).OrderBy(s => s.CreatedAtUtc))
            {
                var log = webhooks.Deliveries(s.Id);
                var createdByKey = s.PrincipalId is { } keyId ? await store.GetPrincipalByIdAsync(keyId, ct) : null;
                // lastDelivery is built from the first entry of the delivery log, and its time
                // falls back to the creation time when no attempt is recorded.
                var last = log.FirstOrDefault();
                list.Add(new
                {
                    id = s.Id,
                    tenantId = s.TenantId,
                    url = s.Url,
                    events = s.Events,
                    description = s.Description,
                    enabled = s.Enabled,
                    createdByKeyName = createdByKey?.Name,
                    createdBy = s.CreatedBy,
                    createdAt = s.CreatedAtUtc,
                    lastDelivery = last is null ? null : new { status = last.Status, httpStatus = last.HttpStatus, at = last.LastAttemptAtUtc ?? last.CreatedAtUtc, eventType = last.EventType },
                    deliveriesFailed = log.Count(d => d.Status == "failed"),
                    deliveriesPending = log.Count(d => d.Status is "pending" or "retrying")
                });
            }
            // The allowPrivateTargets setting is returned with the list.
            return Results.Ok(new { items = list, allowPrivateTargets = webhooks.AllowPrivateTargets });
        });

        g.MapPost("/webhooks", async (AdminWebhookCreateDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, WebhookService webhooks, CancellationToken ct) =>
        {
            var (admin, fail) = await AdminAsync(http, auth, store, ct);
            if (admin is null) return fail!;
            // Same tenant choice as key creation: only a server admin may choose another tenant.
            var tenantId = admin.Role == AdminRole.ServerAdmin && req.TenantId is { } t && t != Guid.Empty ? t : admin.TenantId;
            Guid? principalId = null;
            // The user address is optional. When given, it binds the subscription to that
            // principal, which must belong to the chosen tenant.
            if (!string.IsNullOrWhiteSpace(req.UserEmail))
            {
                var principal = await store.GetPrincipalByAddressAsync(req.UserEmail.Trim().ToLowerInvariant(), ct);
                if (principal is null || principal.TenantId != tenantId) return Results.NotFound(new { error = "USER_NOT_FOUND", message = "Benutzer nicht gefunden." });
                principalId = principal.Id;
            }
            // CreateAsync validates the URL and events; it returns a null subscription with an
            // error message when it rejects them.
            var (sub, secret, createError) = await webhooks.CreateAsync(tenantId, principalId, req.Url, req.Events ?? new(), req.Description, null, admin.Name, ct, null, null);
            if (sub is null) return Results.BadRequest(new { error = "INVALID_WEBHOOK", message = createError });
            // The signing secret is returned in this response; the webhook list does not include
            // it.
            return Results.Ok(new { id = sub.Id, url = sub.Url, events = sub.Events, secret });
        });

        g.MapPut("/webhooks/{id:guid}/enabled", async (Guid id, AdminWebhookToggleDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, WebhookService webhooks, CancellationToken ct) =>
        {
            var (admin, fail) = await AdminAsync(http, auth, store, ct);
            if (admin is null) return fail!;
            var sub = webhooks.Get(id);
            // Unknown webhooks and webhooks outside the caller's tenant both return a plain 404.
            if (sub is null || !InScope(admin, sub.TenantId)) return Results.NotFound();
            await webhooks.SetEnabledAsync(id, req.Enabled, ct);
            return Results.Ok(new { updated = true });
        });

        g.MapDelete("/webhooks/{id:guid}", async (Guid id, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, WebhookService webhooks, CancellationToken ct) =>
        {
            var (admin, fail) = await AdminAsync(http, auth, store, ct);
            if (admin is null) return fail!;
            var sub = webhooks.Get(id);
            if (sub is null || !InScope(admin, sub.TenantId)) return Results.NotFound();
            await webhooks.DeleteAsync(id, ct);
            return Results.Ok(new { deleted = true });
        });

        g.MapGet("/webhooks/{id:guid}/deliveries", async (Guid id, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, WebhookService webhooks, CancellationToken ct) =>
        {
            var (admin, fail) = await AdminAsync(http, auth, store, ct);
            if (admin is null) return fail!;
            var sub = webhooks.Get(id);
            if (sub is null || !InScope(admin, sub.TenantId)) return Results.NotFound();
            return Results.Ok(new
            {
                items = webhooks.Deliveries(id).Select(d => new
                {
                    id = d.Id,
                    eventId = d.EventId,
                    eventType = d.EventType,
                    status = d.Status,
                    attempts = d.Attempts,
                    httpStatus = d.HttpStatus,
                    error = d.Error,
                    durationMs = d.DurationMs,
                    createdAt = d.CreatedAtUtc,
                    lastAttemptAt = d.LastAttemptAtUtc,
                    nextAttemptAt = d.NextAttemptAtUtc
                })
            });
        });

        g.MapPost("/webhooks/{id:guid}/test", async (Guid id, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, WebhookService webhooks, CancellationToken ct) =>
        {
            var (admin, fail) = await AdminAsync(http, auth, store, ct);
            if (admin is null) return fail!;
            var sub = webhooks.Get(id);
            if (sub is null || !InScope(admin, sub.TenantId)) return Results.NotFound();
            // Builds a synthetic "webhook.test" event. Its id is "evt_" followed by the first 24
            // hex digits of a new version-7 GUID. It targets the subscription's principal when the
            // subscription has one, and otherwise an empty list.
            var ev = new WebhookEvent("evt_" + Guid.CreateVersion7().ToString("N")[..24], "webhook.test", DateTimeOffset.UtcNow, sub.TenantId,
                (IReadOnlyList<Guid>)(sub.PrincipalId is { } pid ? new[] { pid } : Array.Empty<Guid>()),
                new { message = "Test event from evribex", subscriptionId = sub.Id, triggeredBy = admin.Name },
                null);
            // Passes this subscription's id to PublishAsync along with the event. The response
            // only confirms that the event was queued.
            await webhooks.PublishAsync(ev, ct, id);
            return Results.Ok(new { queued = true, eventId = ev.Id });
        });

        g.MapPost("/webhooks/{id:guid}/deliveries/{deliveryId}/redeliver", async (Guid id, string deliveryId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, WebhookService webhooks, CancellationToken ct) =>
        {
            var (admin, fail) = await AdminAsync(http, auth, store, ct);
            if (admin is null) return fail!;
            var sub = webhooks.Get(id);
            if (sub is null || !InScope(admin, sub.TenantId)) return Results.NotFound();
            // Redeliver returns false when it finds no matching delivery, which yields 404.
            return webhooks.Redeliver(id, deliveryId) ? Results.Ok(new { queued = true }) : Results.NotFound();
        });
    }
}
