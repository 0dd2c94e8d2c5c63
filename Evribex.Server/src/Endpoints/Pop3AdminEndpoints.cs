/*
 * Exposes admin HTTP endpoints under /api/admin/pop3 that read and change POP3 settings at three
 * levels: the listener as a whole, each domain and each account. Each handler first calls
 * AdminEndpoints.RequireAdminAsync and returns its denial result if there is one. The domain and
 * account handlers then answer 404 for records of another tenant unless the caller's role is
 * ServerAdmin. Changes go through Pop3SettingsService.UpdateAsync as a mutation of the current
 * settings plus an audit message and a tenant id. Every successful call returns the same view from
 * BuildViewAsync, which combines the stored overrides with the live listener state from
 * Pop3ServerService.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Pop3;
using Evribex.Security.Auth;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

/// <summary>
/// In-console POP3 server control — the per-listener, per-domain and
/// per-account levels of the three-level hierarchy. Viewing and the per-domain
/// and per-account changes need RoleAdmin; the listener settings need RoleSuperAdmin.
/// A tenant Admin is confined to their own tenant's domains and accounts the
/// same way the other admin endpoints scope by TenantId.
/// </summary>
public static class Pop3AdminEndpoints
{
    public static void MapPop3AdminEndpoints(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/admin/pop3");

        // Read-only: returns the combined view without changing anything.
        g.MapGet("/settings", async (HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, Pop3SettingsService settings, Pop3ServerService pop3, CancellationToken ct) =>
        {
            var (adminUser, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny is not null) return deny;
            return Results.Ok(await BuildViewAsync(adminUser, store, settings, pop3, ct));
        });

        g.MapPut("/settings", async (Pop3GlobalSettingsDto req, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, Pop3SettingsService settings, Pop3ServerService pop3, CancellationToken ct) =>
        {
            var (adminUser, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny is not null) return deny;
            // A null port passes untouched; a supplied value is rejected only if it is below -1 or
            // above 65535, so -1 is accepted as the "off" value.
            if (req.Pop3Port is { } p1 && p1 is < -1 or > 65535)
                return Results.BadRequest(new { error = "INVALID_PORT", message = "POP3 port must be -1 (off) or 1-65535." });
            if (req.Pop3sPort is { } p2 && p2 is < -1 or > 65535)
                return Results.BadRequest(new { error = "INVALID_PORT", message = "POP3S port must be -1 (off) or 1-65535." });
            // The clash check runs only when the POP3 port is positive, so two -1 (off) values or
            // two nulls never count as a conflict.
            if (req.Pop3Port is > 0 && req.Pop3Port == req.Pop3sPort)
                return Results.BadRequest(new { error = "INVALID_PORT", message = "POP3 and POP3S need different ports." });
            Pop3MaildropMode? mode = null;
            // A blank or missing maildrop leaves mode null, and the current default is then kept
            // rather than cleared.
            if (!string.IsNullOrWhiteSpace(req.DefaultMaildrop))
            {
                if (!Enum.TryParse(req.DefaultMaildrop, ignoreCase: true, out Pop3MaildropMode m))
                    return Results.BadRequest(new { error = "INVALID_MAILDROP" });
                mode = m;
            }
            // Enabled, both ports and the plaintext flag are copied even when null, so an omitted
            // field clears that override; the audit text writes such nulls as "config". The tenant
            // id is null because these settings apply to the whole server.
            await settings.UpdateAsync(cur =>
            {
                cur.Enabled = req.Enabled;
                cur.Pop3Port = req.Pop3Port;
                cur.Pop3sPort = req.Pop3sPort;
                cur.AllowPlaintextAuth = req.AllowPlaintextAuth;
                if (mode is { } mm) cur.DefaultMaildrop = mm;
                return cur;
            }, $"POP3 settings changed by {adminUser.Name}: enabled={req.Enabled?.ToString() ?? "config"}, ports={req.Pop3Port?.ToString() ?? "config"}/{req.Pop3sPort?.ToString() ?? "config"}, plaintext={req.AllowPlaintextAuth?.ToString() ?? "config"}", tenantId: null, ct: ct);
            // Only this handler reconciles listeners, because only ports and the enabled flag
            // affect what is bound; the domain and account handlers skip it.
            await pop3.ReconcileListenersAsync(ct);
            return Results.Ok(await BuildViewAsync(adminUser, store, settings, pop3, ct));
        });

        g.MapPut("/domains/{domainId:guid}", async (Guid domainId, Pop3DomainToggleDto req, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, Pop3SettingsService settings, Pop3ServerService pop3, CancellationToken ct) =>
        {
            var (adminUser, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny is not null) return deny;
            var domain = await store.GetDomainByIdAsync(domainId, ct);
            // An unknown id and another tenant's domain both give the same bare 404, so a tenant
            // admin cannot tell whether a domain exists elsewhere.
            if (domain is null || (adminUser.Role != AdminRole.ServerAdmin && domain.TenantId != adminUser.TenantId))
                return Results.NotFound();
            await settings.UpdateAsync(cur =>
            {
                // Only disabled domains are stored: enabling removes the id, disabling adds it,
                // and repeating either request leaves the set unchanged.
                if (req.Enabled) cur.DisabledDomains.Remove(domain.Id);
                else cur.DisabledDomains.Add(domain.Id);
                return cur;
            }, $"POP3 {(req.Enabled ? "enabled" : "disabled")} for domain {domain.Name} by {adminUser.Name}", domain.TenantId, ct);
            return Results.Ok(await BuildViewAsync(adminUser, store, settings, pop3, ct));
        });

        g.MapPut("/users", async (Pop3UserOverrideDto req, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, Pop3SettingsService settings, Pop3ServerService pop3, CancellationToken ct) =>
        {
            var (adminUser, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny is not null) return deny;
            // The address is trimmed and lower-cased before lookup; a blank account skips the
            // store and ends in the ACCOUNT_NOT_FOUND response below.
            var principal = string.IsNullOrWhiteSpace(req.Account) ? null
                : await store.GetPrincipalByAddressAsync(req.Account.Trim().ToLowerInvariant(), ct);
            if (principal is null || (adminUser.Role != AdminRole.ServerAdmin && principal.TenantId != adminUser.TenantId))
                return Results.NotFound(new { error = "ACCOUNT_NOT_FOUND" });
            Pop3MaildropMode? mode = null;
            if (!string.IsNullOrWhiteSpace(req.Maildrop))
            {
                if (!Enum.TryParse(req.Maildrop, ignoreCase: true, out Pop3MaildropMode m))
                    return Results.BadRequest(new { error = "INVALID_MAILDROP" });
                mode = m;
            }
            await settings.UpdateAsync(cur =>
            {
                // This PUT replaces both account overrides at once: a null Access falls back to
                // the domain setting and a blank Maildrop falls back to the default, matching the
                // "domain" and "default" words in the audit text.
                if (req.Access is { } access) cur.UserAccess[principal.Id] = access;
                else cur.UserAccess.Remove(principal.Id);
                if (mode is { } mm) cur.UserMaildrop[principal.Id] = mm;
                else cur.UserMaildrop.Remove(principal.Id);
                return cur;
            }, $"POP3 account setting for {principal.Name} by {adminUser.Name}: access={req.Access?.ToString() ?? "domain"}, maildrop={mode?.ToString() ?? "default"}", principal.TenantId, ct);
            return Results.Ok(await BuildViewAsync(adminUser, store, settings, pop3, ct));
        });
    }

    /// <summary>
    /// Builds an anonymous object that serializes to the response body. Listener fields come from
    /// Pop3ServerService, and override fields come from the stored settings.
    /// </summary>
    private static async Task<object> BuildViewAsync(Principal adminUser, IMailStore store,
        Pop3SettingsService settings, Pop3ServerService pop3, CancellationToken ct)
    {
        var cur = settings.Current;
        // A null scope lists every domain; a non-ServerAdmin caller sees only their own tenant's.
        var tenantScope = adminUser.Role != AdminRole.ServerAdmin ? adminUser.TenantId : (Guid?)null;
        var domains = await store.ListDomainsAsync(tenantScope, ct);
        // An account may have only one of the two overrides, so ids are taken from both maps and
        // deduplicated; for example UserAccess {A} and UserMaildrop {A, B} give [A, B].
        var userIds = cur.UserAccess.Keys.Concat(cur.UserMaildrop.Keys).Distinct().ToList();
        var users = new List<object>();
        foreach (var id in userIds)
        {
            var p = await store.GetPrincipalByIdAsync(id, ct);
            // Overrides whose principal no longer resolves are skipped, not removed from the
            // settings.
            if (p is null) continue;
            // This keeps accounts of other tenants out of a tenant admin's view.
            if (tenantScope is { } t && p.TenantId != t) continue;
            users.Add(new
            {
                id = p.Id,
                name = p.Name,
                access = cur.UserAccess.TryGetValue(id, out var a) ? (bool?)a : null,
                maildrop = cur.UserMaildrop.TryGetValue(id, out var mdm) ? mdm.ToString() : null,
            });
        }
        // Effective and bound values show what the running server uses, while override values show
        // what was stored and may be null. The plaintext flag is reported by negating
        // EffectiveRequireTlsForAuth. A domain shows as enabled unless its id is in
        // DisabledDomains, and domains are sorted by name.
        return new
        {
            superAdmin = adminUser.Role == AdminRole.ServerAdmin,
            effectiveEnabled = pop3.EffectiveEnabled,
            overrideEnabled = cur.Enabled,
            effectivePop3Port = pop3.EffectivePop3Port,
            effectivePop3sPort = pop3.EffectivePop3sPort,
            overridePop3Port = cur.Pop3Port,
            overridePop3sPort = cur.Pop3sPort,
            boundPop3Port = pop3.BoundPop3Port,
            boundPop3sPort = pop3.BoundPop3sPort,
            lastListenerError = pop3.LastListenerError,
            activeSessions = pop3.ActiveSessions,
            effectiveAllowPlaintextAuth = !pop3.EffectiveRequireTlsForAuth,
            allowPlaintextAuth = cur.AllowPlaintextAuth,
            defaultMaildrop = cur.DefaultMaildrop.ToString(),
            domains = domains.OrderBy(d => d.Name).Select(d => new
            {
                id = d.Id,
                name = d.Name,
                enabled = !cur.DisabledDomains.Contains(d.Id),
            }),
            users,
        };
    }
}
