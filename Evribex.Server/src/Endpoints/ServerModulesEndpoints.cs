/*
 * Enforces server-module switches over HTTP and lets callers read and change them. A middleware
 * runs before the endpoints and answers with a 404 JSON body when a request path belongs to a
 * module that the global matrix or the caller's tenant matrix turns off. Three endpoints expose
 * the caller's effective modules, an admin view, and a write path that splits by role. Only
 * ServerAdmin may change the global matrix, and TenantAdmin may change only its own tenant's
 * override. Every endpoint and the second gate stage resolve the caller through HttpAuthHelper and
 * ServerModulesService.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

public static class ServerModulesEndpoints
{
    /// <summary>
    /// Blockt jeden API-Aufruf, der ein abgeschaltetes Server-Modul (Globalschalter oder
    /// Mandanten-Override) adressiert — auch direkte API-Aufrufe am Client vorbei.
    /// Zwei Stufen: Die globale Matrix gilt immer. Lässt sich aus der Session ein Mandant
    /// auflösen, entscheidet zusätzlich die wirksame Matrix dieses Mandanten. Ist keine
    /// Session auflösbar, bleibt es bei der globalen Stufe.
    /// Fail-open: Ist der Modul-Service nicht registriert, bleibt das Gate inert.
    /// </summary>
    public static IApplicationBuilder UseServerModulesGate(this IApplicationBuilder app)
        => app.Use(async (ctx, next) =>
        {
            // The gate passes the request straight to next when the service is not resolvable or
            // reports no restriction at all, so no path lookup or authentication happens then.
            if (ctx.RequestServices.GetService(typeof(ServerModulesService)) is ServerModulesService modules
                && modules.HasAnyRestriction())
            {
                // A null key means the path belongs to no switchable module, and the request
                // passes untouched.
                var (moduleKey, label) = ServerModulesService.IdentifyModuleForPath(ctx.Request.Path);
                if (moduleKey is not null)
                {
                    // Stufe 1: globale Matrix — immer gültig (ohne Mandant). Schaltet sie das
                    // Modul ab, ist der Aufruf sofort geblockt.
                    var blocked = !ServerModulesService.IsModuleEnabled(modules.GetEffective(), moduleKey);

                    // Stufe 2: wirksame Matrix des Mandanten — nur wenn noch nicht geblockt
                    // und ein Mandant auflösbar ist.
                    if (!blocked
                        && ctx.RequestServices.GetService(typeof(WebAuthnAndStepUpService)) is WebAuthnAndStepUpService wan
                        && ctx.RequestServices.GetService(typeof(IMailStore)) is IMailStore mail)
                    {
                        // Authentication runs here for every request to a restricted module path
                        // that the global matrix allows, and the endpoint authenticates again
                        // afterwards.
                        var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(
                            ctx, wan, mail, ctx.RequestAborted);
                        if (principal != null)
                        {
                            // The tenant's effective matrix replaces the global verdict. Because
                            // this stage only runs when the global matrix allowed the module, it
                            // can only turn an allowed call into a blocked one.
                            var effectiveWithTenant = modules.GetEffective(principal.TenantId);
                            blocked = !ServerModulesService.IsModuleEnabled(effectiveWithTenant, moduleKey);
                        }
                    }

                    if (blocked)
                    {
                        // Status 404 plus the MODULE_DISABLED code lets clients tell a
                        // switched-off module apart from a missing route.
                        ctx.Response.StatusCode = StatusCodes.Status404NotFound;
                        ctx.Response.ContentType = "application/json; charset=utf-8";
                        await ctx.Response.WriteAsJsonAsync(new
                        {
                            error = "MODULE_DISABLED",
                            moduleKey,
                            message = $"Das Modul '{label}' ist auf diesem Server durch den Administrator deaktiviert."
                        }, ctx.RequestAborted);
                        // Returning without calling next ends the pipeline, so the module's
                        // endpoint never runs.
                        return;
                    }
                }
            }

            await next();
        });

    /// <summary>
    /// Each handler authenticates on its own and returns 401 when no principal resolves.
    /// </summary>
    public static void MapServerModulesEndpoints(this IEndpointRouteBuilder app)
    {
        // Wirksame Module des Mandanten des Aufrufers.
        app.MapGet("/api/mail/modules", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            ServerModulesService modules,
            CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal == null)
                return Results.Unauthorized();
            // Any authenticated user gets the matrix for their own tenant, and no role check
            // applies.
            return Results.Ok(modules.GetEffective(principal.TenantId));
        });

        // Admin-Sicht der Modul-Matrix (SuperAdmin, TenantAdmin oder ComplianceAdmin).
        app.MapGet("/api/admin/modules", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            ServerModulesService modules,
            CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal == null)
                return Results.Unauthorized();
            // Only these three roles may read the matrix, and all others get 403. GetAdminView
            // receives the principal, so the view can differ by role.
            if (principal.Role is not (AdminRole.ServerAdmin or AdminRole.TenantAdmin
                or AdminRole.ComplianceAuditor))
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            return Results.Ok(modules.GetAdminView(principal));
        });

        // Schreiben mit Rollen-Trennung: SuperAdmin → global (+ optional Mandanten-Override),
        // TenantAdmin → NUR der eigene Mandant.
        app.MapPut("/api/admin/modules", async (
            ServerModulesUpdateRequestDto? req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            ServerModulesService modules,
            CancellationToken ct) =>
        {
            var (actor, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (actor == null)
                return Results.Unauthorized();
            // ComplianceAuditor may read but not write, so only two roles pass here.
            if (actor.Role is not (AdminRole.ServerAdmin or AdminRole.TenantAdmin))
                return Results.StatusCode(StatusCodes.Status403Forbidden);

            // The address string, or "-" when none is known, is passed to every save call together
            // with the actor.
            var remoteIp = http.Connection.RemoteIpAddress?.ToString() ?? "-";
            // A missing body becomes an empty request, so the branches below see null fields
            // instead of a null DTO.
            var requestDto = req ?? new ServerModulesUpdateRequestDto();

            if (actor.Role == AdminRole.TenantAdmin)
            {
                // Mandantenbezogen: nur der eigene Mandant — kein globaler Schalter,
                // kein fremder Mandant.
                if (requestDto.Global != null)
                    return Results.Json(new { error = "SERVER_ADMIN_ONLY", message = "Nur Server-Administratoren können globale Server-Module ändern." }, statusCode: StatusCodes.Status403Forbidden);
                // Clearing wins over TenantOverride and Preset and always targets the actor's own
                // tenant, never one named in the request.
                if (requestDto.ClearTenantOverride)
                    return Results.Ok(new { updated = true, view = await modules.SaveTenantOverrideAsync(actor.TenantId, null, actor, remoteIp, ct) });

                var tenantDto = requestDto.TenantOverride;
                // An explicit TenantOverride wins over a Preset. The preset is expanded into a
                // full policy, and each module field is copied into an override.
                if (tenantDto == null && !string.IsNullOrWhiteSpace(requestDto.Preset))
                {
                    var policy = ServerModulesPolicyDto.FromPreset(requestDto.Preset);
                    tenantDto = new TenantModulesOverrideDto
                    {
                        CollaborationEnabled = policy.CollaborationEnabled,
                        Calendar = policy.Calendar,
                        Contacts = policy.Contacts,
                        Notes = policy.Notes,
                        Tasks = policy.Tasks,
                        TeamInbox = policy.TeamInbox,
                        ChatAndVideo = policy.ChatAndVideo,
                        TeamsRooms = policy.TeamsRooms,
                        Booking = policy.Booking,
                        Forms = policy.Forms,
                        Files = policy.Files,
                        Wopi = policy.Wopi,
                        SecureShare = policy.SecureShare,
                        AiAssistant = policy.AiAssistant,
                        ArchiveAndPublicFolders = policy.ArchiveAndPublicFolders
                    };
                }
                // When neither an override nor a preset was sent, tenantDto stays null, and this
                // call is the same as the clearing call above.
                var tenantView = await modules.SaveTenantOverrideAsync(actor.TenantId, tenantDto, actor, remoteIp, ct);
                return Results.Ok(new { updated = true, view = tenantView });
            }

            // SuperAdmin: globaler Schalter ...
            ServerModulesAdminViewDto view;
            // A preset alone, with no other field, replaces the global matrix. When a preset is
            // combined with any other field, it is ignored on this path.
            if (!string.IsNullOrWhiteSpace(requestDto.Preset) && requestDto.Global == null
                && requestDto.TenantOverride == null && !requestDto.ClearTenantOverride)
            {
                var savedView = await modules.SaveGlobalAsync(
                    ServerModulesPolicyDto.FromPreset(requestDto.Preset), actor, remoteIp, ct);
                return Results.Ok(new { updated = true, view = savedView });
            }
            // The global matrix is saved before any tenant change, so the view read at the end
            // reflects both writes.
            if (requestDto.Global != null)
                await modules.SaveGlobalAsync(requestDto.Global, actor, remoteIp, ct);

            // ... plus optional Mandanten-Override des eigenen Mandanten.
            if (requestDto.ClearTenantOverride)
                await modules.SaveTenantOverrideAsync(actor.TenantId, null, actor, remoteIp, ct);
            else if (requestDto.TenantOverride != null)
                await modules.SaveTenantOverrideAsync(actor.TenantId, requestDto.TenantOverride, actor, remoteIp, ct);

            // The view is read again after all writes. An empty body performs no write and still
            // returns updated = true with the current view.
            view = modules.GetAdminView(actor);
            return Results.Ok(new { updated = true, view });
        });
    }
}
