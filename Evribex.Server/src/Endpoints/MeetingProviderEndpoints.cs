/*
 * Registers the video-meeting HTTP endpoints in two route groups. The admin group reads and
 * changes provider settings and tests one provider. The webmail group lists providers, creates
 * meeting rooms and issues join tokens. Every handler authenticates first and returns early with a
 * denial or 401 before it touches settings or the registry. Admin GET and PUT both end by building
 * the same view from MeetingProviderSettingsService and IMeetingProviderRegistry, so a PUT answers
 * with the state after its change. The token route grants access and moderator rights from chat
 * channel membership and, when the registry is the concrete MeetingProviderRegistry, from room
 * ownership records.
 */
using System.Text.Json;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Server.Services.MeetingProviders;
using Evribex.Security.Auth;

namespace Evribex.Server.Endpoints;

public static class MeetingProviderEndpoints
{
    /// <summary>
    /// Extension used at startup; admin routes get the /api/admin/meetings prefix and user routes
    /// get /api/mail/meetings.
    /// </summary>
    public static void MapMeetingProviderEndpoints(this IEndpointRouteBuilder app)
    {
        MapAdmin(app.MapGroup("/api/admin/meetings"));
        MapWebmail(app.MapGroup("/api/mail/meetings"));
    }

    private static void MapAdmin(RouteGroupBuilder g)
    {
        g.MapGet("/providers", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            MeetingProviderSettingsService settings,
            IMeetingProviderRegistry registry,
            CalendarSettingsService calendarSettings,
            CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny is not null) return deny;
            if (admin is null) return deny!;
            // The tenant's current default kind is fed into the view, so the settings response
            // shows which provider is in effect.
            var defaultKind = registry.GetDefaultProviderKind(admin.TenantId);
            // The second argument tells the view whether the caller is a server admin; Teams
            // readiness comes from the calendar settings, not from the provider settings.
            var view = settings.GetAdminView(
                admin.TenantId,
                admin.Role == AdminRole.ServerAdmin,
                calendarSettings.TeamsConfigured,
                defaultKind);
            // Admins see only available providers here, while the webmail list passes
            // onlyAvailable: false.
            var providers = registry.ListProviders(admin.TenantId, onlyAvailable: true);
            return Results.Ok(new { settings = view, providers });
        });

        g.MapPut("/providers", async (
            MeetingProvidersUpdateRequestDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            MeetingProviderSettingsService settings,
            IMeetingProviderRegistry registry,
            CalendarSettingsService calendarSettings,
            CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny is not null) return deny;
            if (admin is null) return deny!;

            // The caller's address is handed to the update methods together with the admin; "-"
            // stands in when the connection has no remote IP.
            var ip = http.Connection.RemoteIpAddress?.ToString() ?? "-";
            // Any global provider block or the global default counts as a global change;
            // TenantDefaultProvider alone does not.
            var globalIntent = req.LiveKit is not null
                || req.Jitsi is not null
                || req.BigBlueButton is not null
                || req.Teams is not null
                || req.DefaultProvider is not null;

            // Admins whose Role is not ServerAdmin may change only their own tenant's default
            // provider; a request carrying any global field is refused outright, even if it also
            // sets the tenant default.
            if (admin.Role != AdminRole.ServerAdmin)
            {
                if (globalIntent)
                    return TenantScopeGuard.ServerAdminOnly("globale Video-Meeting-Provider und Geheimnisse ändern");
                // A failed tenant update comes back as 400 with the service's own Code and
                // Message.
                var tenantOnly = await settings.UpdateTenantDefaultAsync(
                    admin.TenantId, req.TenantDefaultProvider, admin, ip, ct);
                if (!tenantOnly.Ok)
                    return Results.BadRequest(new { error = tenantOnly.Code!, message = tenantOnly.Message! });
            }
            else
            {
                // Server admins send the whole request to the global update, which returns the
                // same Ok/Code/Message shape.
                var update = await settings.UpdateGlobalAsync(req, admin, ip, ct);
                if (!update.Ok)
                    return Results.BadRequest(new { error = update.Code!, message = update.Message! });
            }

            // Default kind, view and provider list are read again after the update so the response
            // reflects the saved state.
            var defaultKind = registry.GetDefaultProviderKind(admin.TenantId);
            var view = settings.GetAdminView(
                admin.TenantId,
                admin.Role == AdminRole.ServerAdmin,
                calendarSettings.TeamsConfigured,
                defaultKind);
            var providers = registry.ListProviders(admin.TenantId, onlyAvailable: true);
            return Results.Ok(new { ok = true, settings = view, providers });
        });

        g.MapPost("/providers/{kind}/test", async (
            string kind,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            IMeetingProviderRegistry registry,
            CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny is not null) return deny;
            if (admin is null) return deny!;
            // An unknown kind string gives 400 before the registry is called; a parsed kind is
            // tested within the admin's tenant.
            if (!Evribex.Core.Abstractions.MeetingProviderKinds.TryParse(kind, out var parsed))
                return Results.BadRequest(new { error = "INVALID_PROVIDER", message = "Provider must be livekit, jitsi, bbb, or teams." });
            var result = await registry.TestProviderAsync(parsed, admin.TenantId, ct);
            // The test result is returned with 200 whatever it reports, so the outcome is read
            // from the body, not the status.
            return Results.Ok(result);
        });
    }

    private static void MapWebmail(RouteGroupBuilder g)
    {
        g.MapGet("/providers", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            IMeetingProviderRegistry registry,
            CancellationToken ct) =>
        {
            // Any authenticated principal may use the webmail routes; the second tuple element is
            // ignored and a missing principal gives 401.
            var (viewer, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (viewer is null) return Results.Unauthorized();
            var providers = registry.ListProviders(viewer.TenantId, onlyAvailable: false);
            var defaultKind = registry.GetDefaultProviderKind(viewer.TenantId);
            // defaultProvider is null when the tenant has no default; otherwise it is the kind's
            // wire id.
            return Results.Ok(new
            {
                defaultProvider = defaultKind.HasValue
                    ? Evribex.Core.Abstractions.MeetingProviderKinds.ToWireId(defaultKind.Value)
                    : null,
                providers
            });
        });

        g.MapPost("/create", async (
            CreateMeetingApiRequestDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            IMeetingProviderRegistry registry,
            CancellationToken ct) =>
        {
            var (viewer, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (viewer is null) return Results.Unauthorized();

            // A blank Provider leaves kind null, so the registry picks the provider; a non-blank
            // value that does not parse gives 400.
            MeetingProviderKind? kind = null;
            if (!string.IsNullOrWhiteSpace(req.Provider))
            {
                if (!MeetingProviderKinds.TryParse(req.Provider, out var parsed))
                    return Results.BadRequest(new { error = "INVALID_PROVIDER", message = "Unknown video meeting provider." });
                kind = parsed;
            }

            // Start defaults to now. End is used only if strictly after start; otherwise it is
            // start plus 45 minutes. Example: start 10:00 and end 09:30 or 10:00 gives end 10:45.
            var start = req.StartUtc ?? DateTimeOffset.UtcNow;
            var end = req.EndUtc is { } e && e > start ? e : start.AddMinutes(45);
            // Language defaults to "de" and is trimmed; the same value is used for the room
            // request and the join block.
            var lang = string.IsNullOrWhiteSpace(req.Language) ? "de" : req.Language!.Trim();

            try
            {
                // The organizer email is the principal's Name lowercased; a blank subject gets a
                // default, and ContextTag defaults to "webmail".
                var room = await registry.CreateMeetingAsync(
                    new MeetingRoomRequest(
                        OrganizerPrincipalId: viewer.Id,
                        TenantId: viewer.TenantId,
                        OrganizerEmail: viewer.Name.ToLowerInvariant(),
                        OrganizerName: SharingService.DisplayNameOf(viewer),
                        Subject: string.IsNullOrWhiteSpace(req.Subject) ? "evribex Meeting" : req.Subject.Trim(),
                        StartUtc: start,
                        EndUtc: end,
                        RoomNameHint: req.RoomNameHint,
                        EnableLobby: req.EnableLobby,
                        AllowRecording: req.AllowRecording,
                        Language: lang,
                        ContextTag: req.ContextTag ?? "webmail"),
                    kind,
                    ct);

                return Results.Ok(new
                {
                    room,
                    joinBlock = registry.FormatJoinBlock(room, lang)
                });
            }
            catch (MeetingProviderException ex)
            {
                // Provider failures keep their own error code and HTTP status; other exceptions
                // are not caught here.
                return Results.Json(new { error = ex.ErrorCode, message = ex.Message }, statusCode: ex.StatusCode);
            }
        });

        g.MapPost("/livekit-token", async (
            MeetingJoinTokenApiRequestDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            IMeetingProviderRegistry registry,
            TeamChatService teamChat,
            CancellationToken ct) =>
        {
            var (viewer, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (viewer is null) return Results.Unauthorized();

            // A blank Provider means LiveKit. TryParse overwrites provider, so a failed parse must
            // return at once.
            var provider = MeetingProviderKind.LiveKit;
            if (!string.IsNullOrWhiteSpace(req.Provider)
                && !MeetingProviderKinds.TryParse(req.Provider, out provider))
                return Results.BadRequest(new { error = "INVALID_PROVIDER", message = "Unknown video meeting provider." });

            // The room name is sanitized before any lookup; if nothing is left, the request gets
            // 400.
            var room = Services.MeetingProviders.LiveKitMeetingProvider.SanitizeRoomName(req.RoomName);
            if (room.Length == 0)
                return Results.BadRequest(new { error = "INVALID_ROOM_NAME", message = "roomName is required." });

            // One of three branches below decides access: a channel whose active call uses this
            // room, a channel id hint, or a room ownership record. Moderator stays false unless a
            // branch sets it.
            var isModerator = false;
            // Ownership checks need the concrete registry; when the cast yields null, the hint
            // branch skips them and the last branch returns 404.
            var registrySvc = registry as MeetingProviderRegistry;
            // With no team chat service, chatCh is null and the channel branches are skipped.
            var chatCh = teamChat?.TryFindChannelByActiveCallRoom(room);
            if (chatCh is not null && teamChat is not null)
            {
                // A channel in another tenant gets the same 404 as an unknown room.
                if (chatCh.TenantId != viewer.TenantId)
                    return Results.NotFound(new { error = "ROOM_NOT_FOUND", message = "Meeting room not found." });
                // A ChannelId hint naming a different channel is refused; Guid.Empty counts as no
                // hint.
                if (req.ChannelId is { } hintChatRt && hintChatRt != Guid.Empty && hintChatRt != chatCh.Id)
                    return Results.Json(new { error = "FORBIDDEN", message = "Channel does not match this active call room." }, statusCode: 403);
                if (!teamChat.CanJoinSignalRChannelGroup(viewer, chatCh.Id))
                    return Results.Json(new { error = "FORBIDDEN", message = "Channel membership is required to join this call." }, statusCode: 403);
                // Moderator rights here come from the channel, not from any room record.
                isModerator = teamChat.IsChannelModerator(viewer, chatCh.Id);
            }
            else if (req.ChannelId is { } hintRuntime && hintRuntime != Guid.Empty && teamChat is not null)
            {
                // Reached when no channel has this room as its active call; the caller must still
                // be a member of the hinted channel.
                if (!teamChat.CanJoinSignalRChannelGroup(viewer, hintRuntime))
                    return Results.Json(new { error = "FORBIDDEN", message = "Channel membership is required to join this call." }, statusCode: 403);
                // If the hinted channel has an active call, its room name must match, ignoring
                // case. With no active call, nothing is compared here.
                var active = teamChat.GetActiveCallRoomName(hintRuntime);
                if (!string.IsNullOrWhiteSpace(active)
                    && !string.Equals(active, room, StringComparison.OrdinalIgnoreCase))
                    return Results.Json(new { error = "FORBIDDEN", message = "Room name does not match this channel's active call." }, statusCode: 403);
                if (registrySvc is not null)
                {
                    // The third tuple element, moderator, is ignored on this branch because rights
                    // come from the channel.
                    var (hintOwns, hintCanAccess, _, hintSource) = registrySvc.CheckRoomOwnership(provider, room, viewer.TenantId, viewer.Id);
                    if (hintOwns && !hintCanAccess)
                        return Results.NotFound(new { error = "ROOM_NOT_FOUND", message = "Meeting room not found." });
                    // Without an active call, a room with no ownership record cannot be joined
                    // by way of a channel hint.
                    if (!hintOwns && string.IsNullOrWhiteSpace(active))
                        return Results.NotFound(new { error = "ROOM_NOT_FOUND", message = "Meeting room not found." });
                    // An owned room reached through a channel hint must have been created from
                    // chat.
                    if (hintOwns && !string.Equals(hintSource, "chat", StringComparison.OrdinalIgnoreCase))
                        return Results.Json(new { error = "FORBIDDEN", message = "This room does not belong to a Team-Chat channel." }, statusCode: 403);
                }
                isModerator = teamChat.IsChannelModerator(viewer, hintRuntime);
            }
            else if (registrySvc is not null)
            {
                // With no channel involved, the caller needs an ownership record and access to it.
                // Chat-sourced rooms are refused here because they can only be joined through
                // their channel. Moderator comes from the record.
                var (owns, canAccess, mod, source) = registrySvc.CheckRoomOwnership(provider, room, viewer.TenantId, viewer.Id);
                if (!owns || !canAccess)
                    return Results.NotFound(new { error = "ROOM_NOT_FOUND", message = "Meeting room not found." });
                if (string.Equals(source, "chat", StringComparison.OrdinalIgnoreCase))
                    return Results.Json(new { error = "FORBIDDEN", message = "Channel membership is required to join a Team-Chat call." }, statusCode: 403);
                isModerator = mod;
            }
            else
                return Results.NotFound(new { error = "ROOM_NOT_FOUND", message = "Meeting room not found." });

            try
            {
                // TtlSeconds is passed on unchanged; the participant identity is the principal's
                // Name lowercased, as for the organizer email.
                var token = await registry.MintJoinTokenAsync(
                    new MeetingJoinTokenRequest(
                        provider,
                        PrincipalId: viewer.Id,
                        TenantId: viewer.TenantId,
                        ParticipantIdentity: viewer.Name.ToLowerInvariant(),
                        ParticipantName: SharingService.DisplayNameOf(viewer),
                        RoomName: room,
                        IsModerator: isModerator,
                        TtlSeconds: req.TtlSeconds),
                    ct);
                return Results.Ok(token);
            }
            catch (MeetingProviderException ex)
            {
                // Token failures map to the exception's code and status, the same as in room
                // creation.
                return Results.Json(new { error = ex.ErrorCode, message = ex.Message }, statusCode: ex.StatusCode);
            }
        });
    }
}
