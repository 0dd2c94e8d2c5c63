/*
 * Maps the session HTTP endpoints: self-service listing and revocation for the signed-in
 * principal, an anonymous policy read, role-scoped admin listing and revocation, and a
 * server-admin policy update. Every authenticated handler first resolves the caller through
 * HttpAuthHelper.GetAuthenticatedPrincipalAsync and returns 401 unless both the principal and its
 * grant come back. Session records are held by SessionActivityService, and each handler filters
 * them by principal id or tenant id. The request's raw token is passed in so the caller's own
 * session can be told apart, for example to spare it in revoke-others. Branding fields are blanked
 * or rejected when LicenseFeatureGate reports custom branding as unavailable.
 */
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

public static class SessionEndpoints
{
    /// <summary>
    /// Extension method called on the route builder to register every route below; each handler
    /// gets its services through parameter injection per request.
    /// </summary>
    public static void MapSessionEndpoints(this IEndpointRouteBuilder app)
    {
        // ---- user self-service ----

        app.MapGet("/api/me/sessions", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, SessionActivityService sessions, CancellationToken ct) =>
        {
            var (user, grant) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null || grant is null) return Results.Unauthorized();
            // The list is filtered by the caller's own id with no tenant filter, so a user only
            // ever sees their own sessions.
            return Results.Ok(new
            {
                policy = sessions.Policy,
                sessions = sessions.List(principalId: user.Id, tenantId: null, currentRawToken: HttpAuthHelper.ExtractRawToken(http))
            });
        });

        app.MapPost("/api/me/sessions/{id}/revoke", async (string id, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, SessionActivityService sessions, CancellationToken ct) =>
        {
            var (user, grant) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null || grant is null) return Results.Unauthorized();
            // Scoped by the caller's id, so only this principal's sessions are searched; a false
            // result is reported as 404.
            var ok = sessions.RevokeById(id, principalId: user.Id, tenantId: null);
            return ok ? Results.Ok(new { ok = true }) : Results.NotFound();
        });

        app.MapPost("/api/me/sessions/revoke-others", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, SessionActivityService sessions, CancellationToken ct) =>
        {
            var (user, grant) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null || grant is null) return Results.Unauthorized();
            // The caller's current raw token is the one kept, so this request's session survives;
            // the service's return value is echoed as revokedSessions.
            var revokedSessions = sessions.RevokeAllExcept(user.Id, HttpAuthHelper.ExtractRawToken(http));
            return Results.Ok(new { ok = true, revokedSessions });
        });

        app.MapPost("/api/me/sessions/revoke-all", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, SessionActivityService sessions, CancellationToken ct) =>
        {
            var (user, grant) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null || grant is null) return Results.Unauthorized();
            // Both calls are needed: the first clears the activity service's records, with null
            // meaning no session is kept, not even this one; the second revokes the principal's
            // sessions in the auth service.
            sessions.RevokeAllExcept(user.Id, null);
            auth.RevokeAllSessionsForPrincipal(user.Id);
            return Results.Ok(new { ok = true });
        });

        // ---- anonymous policy (flags only, used before sign-in) ----

        app.MapGet("/api/auth/session-policy", async (SessionActivityService sessions, LicenseFeatureGate gate, CancellationToken ct) =>
        {
            // Anonymous route with no caller check; the with expression makes a copy of the
            // record, so branding fields are blanked in this response only and the service's
            // policy stays unchanged.
            var pol = sessions.Policy;
            var customBrandingAvailable = await gate.CustomBrandingAvailableAsync(ct);
            if (!customBrandingAvailable)
            {
                pol = pol with { WebmailCustomLogoUrl = null, WebmailCustomBrandName = null };
            }

            return Results.Ok(pol);
        });

        // ---- tenant admin: list/revoke OWN tenant's sessions ----
        // Scoped to the admin's TenantId; server admins see the sessions of all tenants.

        app.MapGet("/api/admin/sessions", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, SessionActivityService sessions, CancellationToken ct) =>
            {
                var (caller, grant) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
                if (caller is null || grant is null) return Results.Unauthorized();
                // The caller is authenticated but lacks an admin role, so the answer is 403 rather
                // than 401.
                if (caller.Role is not (AdminRole.TenantAdmin or AdminRole.ServerAdmin)) return Results.StatusCode(403);
                // A null tenant filter lets server admins see every tenant; tenant admins are
                // limited to their own TenantId. For example, an admin of tenant A lists only A's
                // sessions.
                var scopedTenant = caller.Role == AdminRole.ServerAdmin ? (Guid?)null : caller.TenantId;
                var list = sessions.List(principalId: null, tenantId: scopedTenant, currentRawToken: HttpAuthHelper.ExtractRawToken(http));
                // Resolve a human-readable name for each authenticated session, one lookup per distinct principal.
                var names = new Dictionary<Guid, string>();
                // Distinct keeps lookups to one per principal: ten sessions belonging to two users
                // cost two store reads. An unknown principal falls back to its Guid text.
                foreach (var pid in list.Select(s => s.PrincipalId).Distinct())
                {
                    var p = await store.GetPrincipalByIdAsync(pid, ct);
                    names[pid] = p?.Name ?? pid.ToString();
                }
                // Resolved from RequestServices rather than as a handler parameter; it is the same
                // gate that the anonymous policy route checks.
                var customBrandingAvailable = await http.RequestServices.GetRequiredService<LicenseFeatureGate>().CustomBrandingAvailableAsync(ct);
                return Results.Ok(new
                {
                    policy = sessions.Policy,
                    // Lets the Admin Center grey out the webmail-logo URL when the current
                    // licence does not allow White-Label-Branding (also enforced server-side
                    // on save).
                    customBrandingAvailable,
                    pruneDays = 250,
                    sessions = list.Select(s => new { session = s, principalName = names.GetValueOrDefault(s.PrincipalId) })
                });
            });

        app.MapPost("/api/admin/sessions/{id}/revoke", async (string id, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, SessionActivityService sessions, CancellationToken ct) =>
            {
                var (caller, grant) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
                if (caller is null || grant is null) return Results.Unauthorized();
                if (caller.Role is not (AdminRole.TenantAdmin or AdminRole.ServerAdmin)) return Results.StatusCode(403);
                // Same scoping as the admin list; principalId is null, so any principal's session
                // inside that scope may be revoked.
                var scopedTenant = caller.Role == AdminRole.ServerAdmin ? (Guid?)null : caller.TenantId;
                var ok = sessions.RevokeById(id, principalId: null, tenantId: scopedTenant);
                return ok ? Results.Ok(new { ok = true }) : Results.NotFound();
            });

        // ---- admin: set policy ----

        app.MapPut("/api/admin/session-policy", async (SessionPolicyDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, SessionActivityService sessions, SecurityAuditLogService audit, CancellationToken ct) =>
        {
            var (user, grant) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null || grant is null) return Results.Unauthorized();
            if (user.Role != AdminRole.ServerAdmin) return Results.StatusCode(403);   // Only server administrators own the session policy.
            // The checks run in order and the first failure returns at once; nothing is saved
            // until all of them pass.
            if (!req.AllowEmailLogin && !req.AllowUsernameLogin)
                return Results.BadRequest(new { error = "AT_LEAST_ONE_LOGIN_MODE", message = "Mindestens eine Anmeldeart (E-Mail-Adresse oder Benutzername) muss aktiviert bleiben." });
            if (req.RequireAdminMfa)
            {
                // Mandatory admin MFA can only be switched on by an admin who already has a
                // passkey or TOTP, so the admin enabling the rule already satisfies it.
                var (hasMfa, _, _) = await auth.GetMfaStatusAsync(user, ct);
                if (!hasMfa)
                    return Results.BadRequest(new { error = "ENROLL_ADMIN_MFA_FIRST", message = "Richten Sie zuerst einen Passkey (FIDO2) oder TOTP-2FA für Ihr eigenes Admin-Konto ein, bevor Sie die MFA-Pflicht für Administratoren aktivieren." });
            }
            // Besides the ok flag and error text, the validator returns a cleaned URL, and the
            // licence check below uses that cleaned value.
            var (logoUrlOk, cleanedLogoUrl, logoUrlError) = SessionActivityService.ValidateWebmailLogoUrl(req.WebmailCustomLogoUrl);
            if (!logoUrlOk)
                return Results.BadRequest(new { error = "INVALID_WEBMAIL_LOGO_URL", message = logoUrlError });
            // White-Label-Branding licensing: a custom webmail logo URL (the
            // replacement for the evribex logo in the mail client) is a 250+ mailbox feature.
            if (!string.IsNullOrWhiteSpace(cleanedLogoUrl)
                && !await http.RequestServices.GetRequiredService<LicenseFeatureGate>().CustomBrandingAvailableAsync(ct))
                return Results.Json(new
                {
                    error = "CUSTOM_BRANDING_REQUIRES_250_BUSINESS_MAILBOXES",
                    message = $"Das Austauschen des evribex-Logos im Webmail (White-Label-Branding) ist ab {250} lizenzierten Business-Postfächern verfügbar.",
                    messageEn = $"Replacing the evribex logo in Webmail requires a Business or Enterprise licence with at least {250} mailboxes.",
                }, statusCode: StatusCodes.Status403Forbidden);
            // The audit entry is written only after the save returns, and it records the values of
            // the saved policy rather than those of the request.
            var saved = await sessions.SavePolicyAsync(req, ct);
            audit.Record(user.Name, "Auth.SessionPolicyUpdated", "session-policy", http.Connection.RemoteIpAddress,
                $"WebmailEnabled={saved.WebmailEnabled}, RequireAdminMfa={saved.RequireAdminMfa}, RequireUserMfa={saved.RequireUserMfa}, StaySignedInDays={saved.StaySignedInDays}, AllowUsername={saved.AllowUsernameLogin}, AllowDomainUsername={saved.AllowDomainUsernameLogin}, EnforceMfaOnProtocols={saved.EnforceMfaOnProtocols}, AllowLegacyCredentialUse={saved.AllowLegacyCredentialUse}, RedirectHttpToHttps={saved.RedirectHttpToHttps}", user.TenantId);
            // The saved policy is returned as the response body.
            return Results.Ok(saved);
        });
    }
}
