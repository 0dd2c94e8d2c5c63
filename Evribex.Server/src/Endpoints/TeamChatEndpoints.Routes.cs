/*
 * Maps the team chat HTTP API onto three places: a group under /api/mail/chat for signed-in mail
 * users, a group under /api/admin/chat for chat settings and compliance work, and a single
 * incoming-webhook route addressed by a token in its path. Most handlers follow the same path.
 * They resolve the session principal through HttpAuthHelper and return 401 when there is none.
 * They then make one TeamChatService call and turn its TeamChatResult into a response through
 * ErrorResult, or through ToHttpResult on the channel detail route. Admin routes are gated by
 * RequireAdminAsync at TenantAdmin level or by RequireComplianceAsync, and they pin callers who
 * are not ServerAdmin to their own TenantId. The class keeps no fields, so every piece of state
 * lives in the injected services.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Security.Webmail;
using Evribex.Server.Auth;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

/// <summary>
/// The class is static and has no fields. Handlers share nothing with each other except the
/// services that dependency injection passes into each lambda.
/// </summary>
public static class TeamChatEndpoints
{
    /// <summary>
    /// Registers every route of this class in one call. The two helpers add their routes under
    /// fixed prefixes, and the webhook route is added on the root builder.
    /// </summary>
    public static void MapTeamChatEndpoints(this IEndpointRouteBuilder app)
    {
        // Routes added by MapWebmail get the /api/mail/chat prefix, so "/status" answers at
        // /api/mail/chat/status.
        MapWebmail(app.MapGroup("/api/mail/chat"));
        // Routes added by MapAdmin get the /api/admin/chat prefix, so the compliance export
        // answers at /api/admin/chat/compliance/export.json.
        MapAdmin(app.MapGroup("/api/admin/chat"));

        // Incoming bot webhook, addressed by its URL token — forwards to TeamChatService.
        app.MapPost("/api/chat-webhooks/{token}", async (
            string token,
            IncomingWebhookPostRequest req,
            TeamChatService chat,
            CancellationToken ct) =>
        {
            // This handler makes no session lookup. The token from the path and the bound body are
            // handed to the service unchanged, and the service alone decides whether the token is
            // accepted.
            var result = await chat.PostIncomingWebhookAsync(token, req, ct);
            // A failed result is mapped through ErrorResult, so a 401 from the service leaves with
            // no body, while other failures carry the service's code and message as JSON.
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            // On success the service's value is returned under "message", next to an ok flag that
            // clients can test without reading the value.
            return Results.Ok(new { ok = true, message = result.Value });
        });
    }

    /// <summary>
    /// Every route in this group resolves the caller from the session first. Only a null principal
    /// stops the request here with 401, and the second element of the returned tuple is discarded
    /// on every route.
    /// </summary>
    private static void MapWebmail(RouteGroupBuilder g)
    {
        // The meeting registry is declared nullable so that this route still binds when no
        // registry is registered. The fallback for that case is handled a few lines below.
        g.MapGet("/status", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, IMeetingProviderRegistry? meetings, CancellationToken ct) =>
        {
            // The session lookup runs before any service call, so an anonymous request never
            // reaches TeamChatService.
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            // Settings are resolved for the caller's tenant. The whole object goes out under
            // "settings", and "enabled" and "memberVisibility" repeat two of its values at the top
            // level of the reply.
            var settings = chat.GetEffectiveSettings(principal.TenantId);
            // Without a registered meeting provider registry, the status reports an empty provider
            // list and a null default instead of failing.
            var providers = meetings?.ListProviders(principal.TenantId)
                ?? Array.Empty<MeetingProviderInfo>();
            // The default kind stays null when there is no registry. Further down it is converted
            // with ToWireId only when it has a value, so a null kind is sent as a JSON null.
            var defaultKind = meetings?.GetDefaultProviderKind(principal.TenantId);
            // The directory flag and its reason come back as a pair and are sent as two separate
            // fields. A client can therefore show why the directory is unavailable as well as
            // whether it is.
            var (directoryOk, directoryReason) = chat.GetDirectoryAvailability(principal);
            return Results.Ok(new
            {
                enabled = settings.Enabled,
                settings,
                memberVisibility = settings.MemberVisibility,
                directoryAvailable = directoryOk,
                directoryAvailabilityReason = directoryReason,
                unreadTotal = chat.GetTotalUnreadCount(principal),
                adminReactionKeys = ChatReactionKeys.All,
                adminReportCategories = ChatReportCategories.All,
                meetingDefaultProviderKind = defaultKind is { } dk ? MeetingProviderKinds.ToWireId(dk) : null,
                meetingProviders = providers,
            });
        });

        // Both query values are optional. q is passed on as it arrived, including null, and the
        // service decides what an empty search means.
        g.MapGet("/members", async (string? q, int? limit, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            // Unlike most routes in this group, this one returns the service list directly, with
            // no success check and no ErrorResult mapping.
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            // When no limit is given, 50 members are requested; any bounds on a given value are
            // left to the service.
            var list = await chat.ListTenantMembersAsync(principal, q, limit ?? 50, ct);
            return Results.Ok(new { members = list });
        });

        // includeArchived defaults to false, so archived channels appear only when the caller asks
        // for them explicitly.
        g.MapGet("/channels", async (bool? includeArchived, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            var (actor, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (actor is null) return Results.Unauthorized();
            // The unread total is computed in a separate call after the list succeeds. It is not
            // derived from the returned channel list.
            var result = await chat.ListChannelsForUserAsync(actor, includeArchived ?? false, ct);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            return Results.Ok(new { channels = result.Value, unreadTotal = chat.GetTotalUnreadCount(actor) });
        });

        // The request body is bound from JSON and passed whole to the service, which does all
        // validation of the new channel.
        g.MapPost("/channels", async (CreateChannelRequest req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            // On success the created channel is returned under "channel" together with ok = true.
            var result = await chat.CreateChannelAsync(principal, req, ct);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            return Results.Ok(new { ok = true, channel = result.Value });
        });

        // The body names the other party. The service either produces a channel or fails, and the
        // handler only wraps the result.
        g.MapPost("/dm", async (CreateDirectMessageRequest req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            // On success the result value is returned under "channel". The reply carries no ok
            // flag, unlike the create-channel route.
            var result = await chat.CreateOrGetDirectMessageAsync(principal, req, ct);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            return Results.Ok(new { channel = result.Value });
        });

        // From webmail/inbox: "Start chat here" — create or return cross-tool bridge DM.
        g.MapPost("/from-email", async (StartChatFromEmailRequest req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            // The request comes from the mail view. Its body goes unchanged to
            // StartChatFromEmailAsync, and the resulting channel is returned under "channel".
            var result = await chat.StartChatFromEmailAsync(principal, req, ct);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            return Results.Ok(new { channel = result.Value });
        });

        // Reverse bridge: DM rows tied to a mail message (1:1 email thread preview).
        g.MapGet("/by-email", async (string? conversationId, string? messageId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            // Both ids are optional query values. Either or both may be null, and the service
            // decides which one it matches on.
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            // This lookup is synchronous, so the handler awaits only the session resolution.
            var result = chat.FindChatsForEmail(principal, conversationId, messageId);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            return Results.Ok(new { chats = result.Value });
        });

        // This route, unlike its neighbours, returns through ToHttpResult. The channel detail is
        // therefore the whole response body rather than a named property.
        g.MapGet("/channels/{channelId:guid}", async (Guid channelId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            var result = await chat.GetChannelDetailAsync(principal, channelId, ct);
            return ToHttpResult(result);
        });

        // The channel id comes from the route and the changes come from the body. Both are passed
        // to UpdateChannelAsync, and the updated channel is returned.
        g.MapPut("/channels/{channelId:guid}", async (Guid channelId, UpdateChannelRequest req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            var result = await chat.UpdateChannelAsync(principal, channelId, req, ct);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            return Results.Ok(new { ok = true, channel = result.Value });
        });

        // Deletion needs only the route id. No body is read.
        g.MapDelete("/channels/{channelId:guid}", async (Guid channelId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            // When the connection has no remote address, "-" is recorded in its place, so the
            // audited value is never null; the same fallback is used by every handler that records
            // an IP.
            var remoteIp = http.Connection.RemoteIpAddress?.ToString() ?? "-";
            // The caller's address is passed to the service together with the channel id, so the
            // service receives the connection's IP or the "-" placeholder.
            var result = await chat.DeleteChannelAsync(principal, channelId, remoteIp, ct);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            return Results.Ok(new { ok = true });
        });

        // Preferences are read synchronously for the signed-in caller. No id is taken from the
        // request, so callers can only read their own preferences.
        g.MapGet("/preferences", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            var result = chat.GetUserPreferences(principal);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            return Results.Ok(new { preferences = result.Value });
        });

        // The body binds straight to ChatUserSidebarPreferences rather than to a request DTO. On
        // success the stored preferences are echoed back under "preferences".
        g.MapPut("/preferences", async (ChatUserSidebarPreferences req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            var result = await chat.UpdateUserPreferencesAsync(principal, req, ct);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            return Results.Ok(new { ok = true, preferences = result.Value });
        });

        // Join and leave differ in their replies. Join returns the channel, and leave returns only
        // ok.
        g.MapPost("/channels/{channelId:guid}/join", async (Guid channelId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            var result = await chat.JoinChannelAsync(principal, channelId, ct);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            return Results.Ok(new { ok = true, channel = result.Value });
        });

        g.MapPost("/channels/{channelId:guid}/leave", async (Guid channelId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            var result = await chat.LeaveChannelAsync(principal, channelId, ct);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            return Results.Ok(new { ok = true });
        });

        // The member to add and the role both come from the body. The route supplies only the
        // channel.
        g.MapPost("/channels/{channelId:guid}/members", async (Guid channelId, ChatMemberAddRequestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            var result = await chat.AddMemberAsync(principal, channelId, req.PrincipalId, req.Role, ct);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            return Results.Ok(new { ok = true, channel = result.Value });
        });

        // The member to remove is taken from the route, not the body. On success the updated
        // channel is returned.
        g.MapDelete("/channels/{channelId:guid}/members/{principalId:guid}", async (Guid channelId, Guid principalId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            var result = await chat.RemoveMemberAsync(principal, channelId, principalId, ct);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            return Results.Ok(new { ok = true, channel = result.Value });
        });

        // A role change goes through AddMemberAsync with the principal from the route, so the same
        // service call handles both adding a member and changing an existing member's role.
        g.MapPut("/channels/{channelId:guid}/members/{principalId:guid}", async (Guid channelId, Guid principalId, ChatMemberRoleUpdateRequestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            // The principal in the route is the member whose role changes. The signed-in actor is
            // passed separately as the first argument.
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            var result = await chat.AddMemberAsync(principal, channelId, principalId, req.Role, ct);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            return Results.Ok(new { ok = true, channel = result.Value });
        });

        // All four query values are optional. Only channelId is required, and it must parse as a
        // Guid for the route to match.
        g.MapGet("/channels/{channelId:guid}/messages", async (Guid channelId, DateTimeOffset? beforeUtc, int? limit, bool? pinnedOnly, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            var (actor, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (actor is null) return Results.Unauthorized();
            // Paging goes backwards in time from beforeUtc; without it the service starts from the
            // newest messages, taking 50 unless a limit is given.
            var res = await chat.ListMessagesAsync(actor, channelId, beforeUtc, limit ?? 50, pinnedOnly ?? false, ct);
            if (!res.Succeeded)
                return ErrorResult(res.StatusCode, res.ErrorCode, res.ErrorMessage);
            // This detail call runs only after the page succeeded. Only ReadCursors is taken from
            // its result.
            var detail = await chat.GetChannelDetailAsync(actor, channelId, ct);
            // Read cursors are fetched by a second detail call after the page is built; if that
            // call fails, the messages still go out with an empty cursor list instead of failing
            // the whole request.
            var receipts = detail.Succeeded ? detail.Value?.ReadCursors ?? Array.Empty<ChatReadReceiptDto>() : Array.Empty<ChatReadReceiptDto>();
            return Results.Ok(new { messages = res.Value, readCursors = receipts });
        });

        g.MapPost("/channels/{channelId:guid}/messages", async (Guid channelId, SendChatMessageRequest req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            // The scheduled and immediate paths return different property names, "scheduled" and
            // "message", so a client can tell which path ran.
            if (principal is null) return Results.Unauthorized();
            // Any value in ScheduledSendAtUtc sends the request down the scheduling path, and
            // nothing is posted now; only a request without that value reaches SendMessageAsync.
            if (req.ScheduledSendAtUtc.HasValue)
            {
                var scheduled = await chat.ScheduleMessageAsync(principal, channelId, req, ct);
                if (!scheduled.Succeeded)
                    return ErrorResult(scheduled.StatusCode, scheduled.ErrorCode, scheduled.ErrorMessage);
                return Results.Ok(new { ok = true, scheduled = scheduled.Value });
            }
            var result = await chat.SendMessageAsync(principal, channelId, req, ct);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            return Results.Ok(new { ok = true, message = result.Value });
        });

        // The route takes both the channel and the root message id, so a thread is always
        // requested inside a named channel.
        g.MapGet("/channels/{channelId:guid}/messages/{rootMessageId:guid}/thread", async (Guid channelId, Guid rootMessageId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            var (actor, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (actor is null) return Results.Unauthorized();
            var result = await chat.ListThreadRepliesAsync(actor, channelId, rootMessageId, ct);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            // The service returns the thread as a pair of root message and replies. On success the
            // pair is split into two top-level fields.
            return Results.Ok(new { rootMessage = result.Value.RootMessage, replies = result.Value.Replies });
        });

        // The vote body is passed through unchanged. The updated message is returned so the client
        // can redraw the poll.
        g.MapPost("/channels/{channelId:guid}/messages/{messageId:guid}/poll/vote", async (Guid channelId, Guid messageId, VoteChatPollRequest req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            var result = await chat.VotePollAsync(principal, channelId, messageId, req, ct);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            return Results.Ok(new { message = result.Value });
        });

        g.MapPost("/channels/{channelId:guid}/messages/{messageId:guid}/poll/close", async (Guid channelId, Guid messageId, ChatPollCloseRequestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            // The Closed flag is passed on as given, so this single route carries both values of
            // the flag to the service.
            var result = await chat.SetPollClosedAsync(principal, channelId, messageId, req.Closed, ct);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            return Results.Ok(new { message = result.Value });
        });

        g.MapPut("/channels/{channelId:guid}/messages/{messageId:guid}", async (Guid channelId, Guid messageId, ChatMessageEditRequestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            // Only the new body text is taken from the request. The ids come from the route.
            var result = await chat.EditMessageAsync(principal, channelId, messageId, req.Body, ct);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            return Results.Ok(new { ok = true, message = result.Value });
        });

        g.MapDelete("/channels/{channelId:guid}/messages/{messageId:guid}", async (Guid channelId, Guid messageId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            // The delete reply still carries a message value, the one the service returns for the
            // deleted message.
            var result = await chat.DeleteMessageAsync(principal, channelId, messageId, ct);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            return Results.Ok(new { ok = true, message = result.Value });
        });

        g.MapPost("/channels/{channelId:guid}/messages/{messageId:guid}/reactions", async (Guid channelId, Guid messageId, ChatReactionToggleRequestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            // Only the reaction key travels in the body. The service decides whether the call adds
            // or removes the caller's reaction.
            var result = await chat.ToggleReactionAsync(principal, channelId, messageId, req.Key, ct);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            return Results.Ok(new { message = result.Value });
        });

        g.MapPost("/channels/{channelId:guid}/messages/{messageId:guid}/pin", async (Guid channelId, Guid messageId, ChatPinRequestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            // The Pinned flag is forwarded as given, and the updated message is returned.
            var result = await chat.SetMessagePinnedAsync(principal, channelId, messageId, req.Pinned, ct);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            return Results.Ok(new { message = result.Value });
        });

        g.MapPost("/channels/{channelId:guid}/messages/{messageId:guid}/report", async (Guid channelId, Guid messageId, ReportChatMessageRequest req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            // The remote address is resolved before the call because the report request carries it
            // to the service.
            var remoteIp = http.Connection.RemoteIpAddress?.ToString() ?? "-";
            // A missing body is replaced with a default report request, so a report with no
            // category or note still reaches the service.
            var result = await chat.ReportMessageAsync(principal, channelId, messageId, req ?? new ReportChatMessageRequest(), remoteIp, ct);
            // A success that carries no report value is also treated as an error, because the
            // reply below reads the report's fields.
            if (!result.Succeeded || result.Value is null)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            // Only four fields of the stored report are returned, among them the evidence hash as
            // hex text.
            return Results.Ok(new { ok = true, reportId = result.Value.Id, category = result.Value.Category, status = result.Value.Status, evidenceSha256Hex = result.Value.EvidenceSha256Hex });
        });

        g.MapPost("/channels/{channelId:guid}/read", async (Guid channelId, ChatReadCursorRequestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            // The read cursor combines a last-read message id and a timestamp from the body, both
            // passed as given.
            var (actor, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (actor is null) return Results.Unauthorized();
            // The cancellation token comes before UnreadFromMessageId in this call, so the unread
            // marker is passed as an optional trailing argument.
            var result = await chat.UpdateReadCursorAsync(actor, channelId, req.LastReadMessageId, req.LastReadAtUtc, ct, req.UnreadFromMessageId);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            // The unread total is computed after the cursor update, so it already reflects the
            // message that was just marked read.
            return Results.Ok(new { cursor = result.Value, unreadTotal = chat.GetTotalUnreadCount(actor) });
        });

        g.MapPost("/channels/{channelId:guid}/meetings", async (Guid channelId, StartChannelMeetingRequest req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            // Starting a meeting yields three values: the channel, the message posted into it and
            // the meeting room. Each is sent as its own field.
            var result = await chat.StartChannelMeetingAsync(principal, channelId, req, ct);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            return Results.Ok(new { channel = result.Value.Channel, message = result.Value.Message, room = result.Value.Room });
        });

        // All three ids must parse as Guids for the route to match. The service receives them
        // together when it opens the file.
        g.MapGet("/channels/{channelId:guid}/messages/{messageId:guid}/attachments/{fileNodeId:guid}", async (
            Guid channelId,
            Guid messageId,
            Guid fileNodeId,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            TeamChatService chat,
            CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            // The service returns a stream with its name and content type, or a failure mapped
            // through ErrorResult.
            var download = await chat.OpenAttachmentAsync(principal, channelId, messageId, fileNodeId, ct);
            if (!download.Succeeded)
                return ErrorResult(download.StatusCode, download.ErrorCode, download.ErrorMessage);
            // On success the value is assumed present and is deconstructed into the stream, the
            // stored name and the content type.
            var (stream, name, contentType) = download.Value!;
            // The attachment is content sent by another user, so the headers stop the browser from
            // sniffing a different type and give any rendered page no right to load or run
            // anything.
            http.Response.Headers.XContentTypeOptions = "nosniff";
            // The sandbox directive applies to the response itself, so a downloaded HTML file
            // opened in the browser runs in a sandboxed context with no allowed sources.
            http.Response.Headers.ContentSecurityPolicy = "default-src 'none'; sandbox";
            // The stored name and type come from the uploader and are passed through the download
            // policy before they reach the response headers; a name the policy rejects falls back
            // to attachment.bin.
            var safeType = UntrustedDownloadPolicy.SafeContentType(contentType);
            var safeName = UntrustedDownloadPolicy.SafeFileName(name, "attachment.bin");
            // Range processing lets clients resume or seek within large files; the stream is
            // handed to the result and disposed of when the response completes.
            return Results.File(stream, safeType, safeName, enableRangeProcessing: true);
        });

        // q is a non-nullable string, so a request without it fails parameter binding with 400
        // before the handler runs. The other filters are optional.
        g.MapGet("/search", async (string q, Guid? channelId, string? authorIds, bool? mentionsMe, bool? hasAttachments, bool? pinnedOnly, string? kind, int? limit, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            // authorIds is a comma-separated list. Entries that do not parse, and the all-zero
            // Guid, are dropped without an error, so "a,,b" with two valid ids yields two authors,
            // and a list with no valid id yields an empty filter, not a null one.
            List<Guid>? authorIdList = null;
            if (!string.IsNullOrWhiteSpace(authorIds))
            {
                // The list is created only when authorIds has text. An absent or blank value
                // leaves it null, which is how "no author filter" reaches the service.
                authorIdList = [];
                // Empty entries are removed and each entry is trimmed, so "id1, id2," parses the
                // same as "id1,id2".
                foreach (var part in authorIds.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    if (Guid.TryParse(part, out var id) && id != Guid.Empty)
                        authorIdList.Add(id);
                }
            }
            // Search is synchronous. kind is passed as raw text, the three flags default to false,
            // and the limit defaults to 50.
            var result = chat.SearchMessages(principal, q, channelId, limit ?? 50, authorIdList, mentionsMe ?? false, hasAttachments ?? false, pinnedOnly ?? false, kind);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            return Results.Ok(new { results = result.Value });
        });

        g.MapGet("/presence", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            // Presence listing returns the service list directly, with no success check, like the
            // member list.
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            var list = await chat.ListTenantPresencesAsync(principal, ct);
            return Results.Ok(new { presences = list });
        });

        g.MapPut("/presence", async (UpdatePresenceRequest req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            // The caller's own presence is set from the body, and the stored presence is echoed
            // back.
            var result = await chat.SetUserPresenceAsync(principal, req, ct);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            return Results.Ok(new { ok = true, presence = result.Value });
        });

        g.MapGet("/activity", async (int? limit, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            // The feed defaults to 50 entries. Any given limit goes to the service unchecked here.
            var result = chat.ListActivityFeed(principal, limit ?? 50);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            return Results.Ok(new { activities = result.Value });
        });

        g.MapGet("/scheduled", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            // Scheduled messages are listed for the caller only. The call is synchronous and not
            // wrapped in a result, so this route has no error path.
            var list = chat.ListScheduledMessages(principal);
            return Results.Ok(new { scheduled = list });
        });

        g.MapDelete("/scheduled/{scheduledId:guid}", async (Guid scheduledId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            // A cancel is addressed by the scheduled entry's id alone, and the service resolves
            // who may cancel it.
            var result = await chat.CancelScheduledMessageAsync(principal, scheduledId, ct);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            return Results.Ok(new { ok = true });
        });

        g.MapPost("/scheduled/{scheduledId:guid}/send-now", async (Guid scheduledId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            // Sending early returns the posted message, so a client can drop the scheduled entry
            // and show the real one.
            var result = await chat.SendScheduledNowAsync(principal, scheduledId, ct);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            return Results.Ok(new { ok = true, message = result.Value });
        });

        // url is non-nullable, so a request without it fails binding with 400 before the handler
        // runs.
        g.MapGet("/link-preview", async (string url, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            // The URL is handed to the service exactly as the user sent it; the signed-in check
            // only ensures that anonymous callers cannot request previews.
            var result = await chat.FetchLinkPreviewAsync(url, ct);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            return Results.Ok(new { preview = result.Value });
        });

        g.MapGet("/channels/{channelId:guid}/webhooks", async (Guid channelId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            // Listing webhooks is synchronous and scoped to the channel in the route.
            var result = chat.ListChannelWebhooks(principal, channelId);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            return Results.Ok(new { webhooks = result.Value });
        });

        g.MapPost("/channels/{channelId:guid}/webhooks", async (Guid channelId, CreateChatWebhookRequest req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            // The create reply returns the token and the webhook path next to the webhook itself,
            // as three separate fields.
            var result = await chat.CreateChannelWebhookAsync(principal, channelId, req, ct);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            return Results.Ok(new { ok = true, webhook = result.Value.Webhook, token = result.Value.Token, webhookPath = result.Value.WebhookPath });
        });

        g.MapDelete("/channels/{channelId:guid}/webhooks/{webhookId:guid}", async (Guid channelId, Guid webhookId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            // Deletion takes both the channel and webhook ids from the route, and the reply
            // carries only ok.
            var result = await chat.DeleteChannelWebhookAsync(principal, channelId, webhookId, ct);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            return Results.Ok(new { ok = true });
        });
    }

    /// <summary>
    /// The settings routes gate through RequireAdminAsync at TenantAdmin level. The compliance
    /// routes gate through RequireComplianceAsync, which also admits the ComplianceAuditor role.
    /// </summary>
    private static void MapAdmin(RouteGroupBuilder g)
    {
        g.MapGet("/settings", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            // The view is built for the admin who is returned. The admin's role and tenant decide
            // what the service shows.
            var (admin, fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (fail is not null || admin is null)
                return fail!;
            return Results.Ok(chat.GetAdminSettingsView(admin));
        });

        g.MapPut("/settings", async (TeamChatAdminSettingsUpdateRequestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            var (admin, fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (fail is not null || admin is null)
                return fail!;
            // The address is taken once and passed to every save below, so each stored change
            // carries the same caller address.
            var remoteIp = http.Connection.RemoteIpAddress?.ToString() ?? "-";
            // The tenant-only path is taken only when Scope is "tenant" (any casing) and no global
            // block is present; a request that carries GlobalSettings always falls through to the
            // SuperAdmin check, whatever its Scope says.
            var isTenantScoped = string.Equals(req.Scope, "tenant", StringComparison.OrdinalIgnoreCase)
                && req.GlobalSettings is null;
            // A tenant-scoped request with no TenantOverride does not return here; it drops to the
            // SuperAdmin check below, so a TenantAdmin sending an empty tenant update gets the
            // server-admin-only refusal.
            if (isTenantScoped && req.TenantOverride is not null)
            {
                // The tenant override is saved for the caller's own TenantId, and the view is
                // rebuilt after the save so it shows the new values.
                await chat.SaveTenantOverrideAsync(admin.TenantId, req.TenantOverride, admin, remoteIp, ct);
                return Results.Ok(new { ok = true, view = chat.GetAdminSettingsView(admin) });
            }
            // Everything past this point needs SuperAdmin, including the second tenant-override
            // save, which uses the caller's own TenantId rather than any tenant named in the
            // request.
            if (admin.Role != AdminRole.ServerAdmin)
                return TenantScopeGuard.ServerAdminOnly("globale Team-Chat-Einstellungen ändern");
            // Global settings are saved before the tenant override, so when both are sent and the
            // second save throws, the global change is already stored.
            if (req.GlobalSettings is not null)
                await chat.SaveGlobalSettingsAsync(req.GlobalSettings, admin, remoteIp, ct);
            // When both blocks are present, this save runs after the global one, and the view
            // returned below reflects both.
            if (req.TenantOverride is not null)
                await chat.SaveTenantOverrideAsync(admin.TenantId, req.TenantOverride, admin, remoteIp, ct);
            return Results.Ok(new { ok = true, view = chat.GetAdminSettingsView(admin) });
        });

        g.MapGet("/compliance/reports", async (string? status, Guid? tenantId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            // Report listing is open to TenantAdmin, ServerAdmin and ComplianceAuditor, through
            // the compliance gate rather than RequireAdminAsync.
            var (admin, fail) = await RequireComplianceAsync(http, auth, store, ct);
            if (fail is not null || admin is null)
                return fail!;
            // Only a SuperAdmin may pick a tenant through the query string, and may leave it null;
            // every other role is pinned to its own TenantId and the tenantId parameter is
            // ignored.
            var scopedTenant = admin.Role == AdminRole.ServerAdmin ? tenantId : admin.TenantId;
            // The status filter is passed as raw text, and the tenant scope is the value resolved
            // just above.
            var reports = chat.ListReportsForCompliance(admin, status, scopedTenant);
            // The stats are read from the full admin settings view, which is built here only to
            // take its Stats.
            var stats = chat.GetAdminSettingsView(admin).Stats;
            // canReview is true only for TenantAdmin and ServerAdmin, so a ComplianceAuditor
            // receives false. For the legal-hold flag, a ServerAdmin who gave no tenantId is
            // checked against the admin's own TenantId.
            return Results.Ok(new
            {
                reports,
                stats,
                canReview = admin.Role is AdminRole.TenantAdmin or AdminRole.ServerAdmin,
                underLegalHold = chat.IsTenantUnderAnyLegalHold(scopedTenant ?? admin.TenantId),
            });
        });

        g.MapPost("/compliance/reports/{reportId:guid}/review", async (Guid reportId, ReviewChatReportRequest req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TeamChatService chat, CancellationToken ct) =>
        {
            // Reviewing uses the same compliance gate as listing. The report id comes from the
            // route.
            var (admin, fail) = await RequireComplianceAsync(http, auth, store, ct);
            if (fail is not null || admin is null)
                return fail!;
            var remoteIp = http.Connection.RemoteIpAddress?.ToString() ?? "-";
            // A missing body is replaced with a default review request, so the service decides
            // what an empty review means.
            var result = await chat.ReviewReportAsync(admin, reportId, req ?? new ReviewChatReportRequest(), remoteIp, ct);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            return Results.Ok(new { ok = true, report = result.Value });
        });

        g.MapGet("/compliance/ediscovery", async (
                string? q,
                string? author,
                Guid? channelId,
                Guid? tenantId,
                bool? includeDeleted,
                DateTimeOffset? fromUtc,
                DateTimeOffset? toUtc,
                int? limit,
                HttpContext http,
                IMailStore store,
                WebAuthnAndStepUpService auth,
                TeamChatService chat,
                CancellationToken ct) =>
            {
                // The caller is named auditor here because ComplianceAuditor is admitted alongside
                // the two admin roles.
                var (auditor, fail) = await RequireComplianceAsync(http, auth, store, ct);
                if (fail is not null || auditor is null)
                    return fail!;
                var remoteIp = http.Connection.RemoteIpAddress?.ToString() ?? "-";
                // A caller who is not ServerAdmin always searches their own tenant, so a
                // ComplianceAuditor who sends tenantId=X still gets auditor.TenantId. Deleted
                // messages are included unless includeDeleted=false is sent, and the limit
                // defaults to 200.
                var query = new ChatEDiscoveryQuery
                {
                    Query = q,
                    AuthorEmail = author,
                    ChannelId = channelId,
                    TenantId = auditor.Role == AdminRole.ServerAdmin ? tenantId : auditor.TenantId,
                    IncludeDeleted = includeDeleted ?? true,
                    FromUtc = fromUtc,
                    ToUtc = toUtc,
                    Limit = limit ?? 200,
                };
                // The search runs synchronously. The remote address goes with it, and the number
                // of matches is sent as count.
                var matches = chat.SearchComplianceEDiscovery(auditor, query, remoteIp);
                return Results.Ok(new
                {
                    count = matches.Count,
                    underLegalHold = chat.IsTenantUnderAnyLegalHold(query.TenantId ?? auditor.TenantId),
                    matches,
                });
            });

        g.MapGet("/compliance/export.json", async (
                string? q,
                string? author,
                Guid? channelId,
                Guid? tenantId,
                bool? includeDeleted,
                DateTimeOffset? fromUtc,
                DateTimeOffset? toUtc,
                int? limit,
                HttpContext http,
                IMailStore store,
                WebAuthnAndStepUpService auth,
                TeamChatService chat,
                CancellationToken ct) =>
            {
                // The export uses the same gate and the same query shape as the search route
                // above, but its limit defaults to 500 instead of 200.
                var (auditor, fail) = await RequireComplianceAsync(http, auth, store, ct);
                if (fail is not null || auditor is null)
                    return fail!;
                var remoteIp = http.Connection.RemoteIpAddress?.ToString() ?? "-";
                // Tenant pinning is the same as in the search. Only a ServerAdmin's tenantId is
                // honoured, and anyone else's is replaced with their own TenantId.
                var query = new ChatEDiscoveryQuery
                {
                    Query = q,
                    AuthorEmail = author,
                    ChannelId = channelId,
                    TenantId = auditor.Role == AdminRole.ServerAdmin ? tenantId : auditor.TenantId,
                    IncludeDeleted = includeDeleted ?? true,
                    FromUtc = fromUtc,
                    ToUtc = toUtc,
                    Limit = limit ?? 500,
                };
                // The package is built once and serialized in full into memory before the response
                // starts, so a large limit means the whole export sits in one string and then in
                // one byte array.
                var package = chat.BuildComplianceExportPackage(auditor, query, remoteIp);
                // Camel-case naming keeps the exported file's keys in line with the JSON returned
                // by the other endpoints; indentation makes the file readable when opened by hand.
                var payload = System.Text.Json.JsonSerializer.Serialize(package, new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true,
                    PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
                });
                // The name carries the UTC time to the second, for example
                // evribex-chat-ediscovery-20250101-093005.json, so exports made in different
                // seconds never share a name.
                var fileName = $"evribex-chat-ediscovery-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}.json";
                // no-store keeps browsers and proxies from keeping a copy of the exported messages
                // after download.
                http.Response.Headers.CacheControl = "no-store";
                // The serialized text is encoded as UTF-8 bytes and sent with the charset in the
                // content type. The file name becomes the download name of the response.
                return Results.File(
                    System.Text.Encoding.UTF8.GetBytes(payload),
                    "application/json; charset=utf-8",
                    fileName);
            });
    }

    /// <summary>
    /// Admits TenantAdmin, SuperAdmin and ComplianceAuditor; any other signed-in role gets 403 with
    /// a JSON body, and no session gets a bare 401. On success the failure result is null, and on
    /// failure the principal is null.
    /// </summary>
    private static async Task<(Principal? Admin, IResult? Fail)> RequireComplianceAsync(
        HttpContext http,
        WebAuthnAndStepUpService auth,
        IMailStore store,
        CancellationToken ct)
    {
        // The session lookup is the same one the webmail routes use. No admin-specific resolver is
        // called here.
        var (sessionPrincipal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
        if (sessionPrincipal is null)
            return (null, Results.Unauthorized());
        // The role test is an explicit list of three roles. Any role not named, including ones
        // added later, is refused with 403.
        if (sessionPrincipal.Role is not AdminRole.TenantAdmin and not AdminRole.ServerAdmin and not AdminRole.ComplianceAuditor)
            return (null, Results.Json(new { error = "FORBIDDEN", message = "Compliance auditor or administrator privileges required." }, statusCode: 403));
        return (sessionPrincipal, null);
    }

    /// <summary>
    /// Unlike most handlers here, which wrap the value in a named property, this returns the bare
    /// value as the response body.
    /// </summary>
    private static IResult ToHttpResult<T>(TeamChatResult<T> result)
    {
        // Success returns the value as given, even when it is null.
        if (result.Succeeded)
            return Results.Ok(result.Value);
        return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
    }

    /// <summary>
    /// Maps a service failure to an HTTP result. A 401 is returned without a body, so its code and
    /// message are dropped; any status not listed is still sent with the JSON body. A null code
    /// becomes "ERROR" and a null message "Request failed.".
    /// </summary>
    private static IResult ErrorResult(int statusCode, string? code, string? message)
    {
        // The body is built before the status is examined, so even the 401 branch, which discards
        // it, allocates it.
        object body = new { error = code ?? "ERROR", message = message ?? "Request failed." };
        // For example, a 409 from the service falls to the default branch and is sent as JSON with
        // status 409. A 400 becomes BadRequest carrying the same body.
        return statusCode switch
        {
            400 => Results.BadRequest(body),
            401 => Results.Unauthorized(),
            403 => Results.Json(body, statusCode: 403),
            404 => Results.NotFound(body),
            _ => Results.Json(body, statusCode: statusCode),
        };
    }
}
