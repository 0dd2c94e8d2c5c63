using Microsoft.AspNetCore.SignalR;
using Evribex.Core.Abstractions;
using Evribex.Security.Auth;
using System.Threading.Tasks;
using System;
using Evribex.Server.Auth;
using Evribex.Core.Domain;


namespace Evribex.Server.Hubs;

/// <summary>
/// SignalR hub for admin console clients.
/// </summary>
public sealed class AdminTelemetryHub : Hub
{
    private readonly WebAuthnAndStepUpService _authService;
    private readonly IMailStore _mailStore;

    public AdminTelemetryHub(WebAuthnAndStepUpService authService, IMailStore mailStore)
    {
        _authService = authService;
        _mailStore = mailStore;
    }

    public const string AdminsGroup = "admins";
    public const string ServerAdminsGroup = "server-admins";
    public static string TenantAdminsGroup(Guid tenantId) => $"tenant-admins:{tenantId:N}";

    public override async Task OnConnectedAsync()
    {
        var ctx = Context.GetHttpContext();
        if (ctx is null)
        {
            Context.Abort();
            return;
        }

        var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(ctx, _authService, _mailStore, Context.ConnectionAborted);
        // Only tenant admins and server admins may connect. Everyone else, and unauthenticated
        // callers, are aborted.
        if (principal is null || principal.Role is not (AdminRole.TenantAdmin or AdminRole.ServerAdmin))
        {
            Context.Abort();
            return;
        }

        // Every admin connection joins "admins".
        await Groups.AddToGroupAsync(Context.ConnectionId, AdminsGroup, Context.ConnectionAborted);
        // Server admins also join "server-admins" and no tenant group. Tenant admins join only
        // their own tenant's group.
        if (principal.Role is AdminRole.ServerAdmin)
        {
            await Groups.AddToGroupAsync(Context.ConnectionId, ServerAdminsGroup, Context.ConnectionAborted);
        }
        else
        {
            await Groups.AddToGroupAsync(Context.ConnectionId, TenantAdminsGroup(principal.TenantId), Context.ConnectionAborted);
        }
        await base.OnConnectedAsync();
    }
}
