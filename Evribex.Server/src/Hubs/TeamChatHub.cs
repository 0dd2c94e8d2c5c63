/*
 * Runs the real-time side of team chat over SignalR. On connect it authenticates the HTTP request,
 * stores the principal and tenant ids in the connection's items, joins the connection to its user,
 * tenant and member-channel groups, and then notifies the chat service. Every later hub method
 * except LeaveChannelGroup reloads the principal from the mail store by the stored id. An account
 * deactivated or deleted mid-session is therefore refused with UNAUTHORIZED on its next call. On
 * disconnect the same stored ids let the chat service end that connection's presence.
 */
using Microsoft.AspNetCore.SignalR;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;

namespace Evribex.Server.Hubs;

public sealed class TeamChatHub : Microsoft.AspNetCore.SignalR.Hub
{
    private readonly WebAuthnAndStepUpService _authService;
    private readonly Evribex.Core.Abstractions.IMailStore _mailStore;
    private readonly Evribex.Server.Services.TeamChatService _teamChat;

    public TeamChatHub(
        WebAuthnAndStepUpService authService,
        Evribex.Core.Abstractions.IMailStore mailStore,
        Evribex.Server.Services.TeamChatService teamChat)
    {
        _authService = authService;
        _mailStore = mailStore;
        _teamChat = teamChat;
    }

    /// <summary>
    /// These item keys are written only in OnConnectedAsync and read by every other method, so a
    /// connection aborted before they are set sees no principal or tenant later.
    /// </summary>
    private const string PrincipalIdKey = "evribex.chat.principalId";
    private const string TenantIdKey = "evribex.chat.tenantId";

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens. Channel groups include the tenant id, so
    /// the same channel id under two tenants yields two distinct groups.
    /// </summary>
    public static string UserGroup(Guid principalId) => $"chat:user:{principalId:N}";
    public static string TenantGroup(Guid tenantId) => $"chat:tenant:{tenantId:N}";
    public static string ChannelGroup(Guid tenantId, Guid channelId) => $"chat:{tenantId:N}:{channelId:N}";

    public override async Task OnConnectedAsync()
    {
        var httpContext = Context.GetHttpContext();
        // Without an HTTP context there is no request to authenticate from, so the connection is
        // refused.
        if (httpContext is null)
        {
            Context.Abort();
            return;
        }

        var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(httpContext, _authService, _mailStore, Context.ConnectionAborted).ConfigureAwait(false);
        // Inactive or soft-deleted principals are treated exactly like unauthenticated ones.
        // GetActivePrincipalAsync repeats these three checks.
        if (principal is null || !principal.IsActive || principal.DeletedAtUtc is not null)
        {
            Context.Abort();
            return;
        }

        // Only ids are kept rather than the Principal object, so each call can re-read current
        // account state.
        Context.Items[PrincipalIdKey] = principal.Id;
        Context.Items[TenantIdKey] = principal.TenantId;

        await Groups.AddToGroupAsync(Context.ConnectionId, UserGroup(principal.Id), Context.ConnectionAborted).ConfigureAwait(false);
        await Groups.AddToGroupAsync(Context.ConnectionId, TenantGroup(principal.TenantId), Context.ConnectionAborted).ConfigureAwait(false);

        // This covers only channels the principal belongs to at connect time; a channel joined
        // afterwards needs an explicit JoinChannelGroup call.
        var joined = _teamChat.GetMemberChannelIds(principal);
        foreach (var channelId in joined)
        {
            await Groups.AddToGroupAsync(Context.ConnectionId, ChannelGroup(principal.TenantId, channelId), Context.ConnectionAborted).ConfigureAwait(false);
        }

        await _teamChat.OnHubConnectedAsync(principal, Context.ConnectionId, Context.ConnectionAborted).ConfigureAwait(false);

        await base.OnConnectedAsync().ConfigureAwait(false);
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        // Both ids must be present and be Guids. If the connection was aborted before they were
        // stored, nothing is reported to the chat service.
        if (Context.Items.TryGetValue(TenantIdKey, out var tenantObj) && tenantObj is Guid tenantId)
        {
            if (Context.Items.TryGetValue(PrincipalIdKey, out var principalObj) && principalObj is Guid principalId)
            {
                await _teamChat.OnHubDisconnectedAsync(tenantId, principalId, Context.ConnectionId).ConfigureAwait(false);
            }
        }
        await base.OnDisconnectedAsync(exception).ConfigureAwait(false);
    }

    public async Task Heartbeat(bool isIdle = false)
    {
        var principal = await GetActivePrincipalAsync().ConfigureAwait(false);
        if (principal is null)
        {
            throw new HubException("UNAUTHORIZED");
        }
        // The idle flag from the client is passed through together with this connection's id.
        await _teamChat.UpdatePresenceHeartbeatAsync(principal, Context.ConnectionId, isIdle, Context.ConnectionAborted).ConfigureAwait(false);
    }

    public async Task JoinChannelGroup(Guid channelId)
    {
        var principal = await GetActivePrincipalAsync().ConfigureAwait(false);
        if (principal is null)
        {
            throw new HubException("UNAUTHORIZED");
        }

        if (!_teamChat.CanJoinSignalRChannelGroup(principal, channelId))
        {
            throw new HubException("FORBIDDEN");
        }

        // The tenant in the group name comes from the reloaded principal, not from the client.
        await Groups.AddToGroupAsync(Context.ConnectionId, ChannelGroup(principal.TenantId, channelId), Context.ConnectionAborted).ConfigureAwait(false);
    }

    public async Task LeaveChannelGroup(Guid channelId)
    {
        // Leaving needs only the tenant id to build the group name, so the principal is not
        // reloaded. The call quietly does nothing if connect never stored a tenant.
        if (!Context.Items.TryGetValue(TenantIdKey, out var tenantObj) || tenantObj is not Guid tenantId)
        {
            return;
        }
        await Groups.RemoveFromGroupAsync(Context.ConnectionId, ChannelGroup(tenantId, channelId), Context.ConnectionAborted).ConfigureAwait(false);
    }

    public async Task SendTyping(Guid channelId, bool isTyping)
    {
        var principal = await GetActivePrincipalAsync().ConfigureAwait(false);
        if (principal is null)
        {
            throw new HubException("UNAUTHORIZED");
        }

        // Sending a typing signal needs post permission, not just membership. OthersInGroup leaves
        // out the sender's own connection.
        if (!_teamChat.CanPostToChannel(principal, channelId))
        {
            throw new HubException("FORBIDDEN");
        }

        await Clients.OthersInGroup(ChannelGroup(principal.TenantId, channelId)).SendAsync(
            "ChatTyping",
            new
            {
                channelId,
                authorPrincipalId = principal.Id,
                username = principal.Name.ToLowerInvariant(),
                displayName = SharingService.DisplayNameOf(principal),
                isTyping,
                at = DateTimeOffset.UtcNow
            },
            Context.ConnectionAborted).ConfigureAwait(false);
    }

    public async Task MarkRead(Guid channelId, Guid? lastReadMessageId = null)
    {
        var principal = await GetActivePrincipalAsync().ConfigureAwait(false);
        if (principal is null)
        {
            throw new HubException("UNAUTHORIZED");
        }

        var result = await _teamChat.UpdateReadCursorAsync(principal, channelId, lastReadMessageId, null, Context.ConnectionAborted).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            // The service's error code reaches the client unchanged, and FORBIDDEN is used when
            // the service gives none.
            throw new HubException(result.ErrorCode ?? "FORBIDDEN");
        }
    }

    private async Task<Principal?> GetActivePrincipalAsync()
    {
        if (!Context.Items.TryGetValue(PrincipalIdKey, out var idObj) || idObj is not Guid principalId)
        {
            return null;
        }
        // Returns null rather than throwing, so each caller decides how to report the refusal.
        var principal = await _mailStore.GetPrincipalByIdAsync(principalId, Context.ConnectionAborted).ConfigureAwait(false);
        if (principal is null || !principal.IsActive || principal.DeletedAtUtc is not null)
        {
            return null;
        }
        return principal;
    }
}
