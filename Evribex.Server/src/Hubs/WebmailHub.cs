/*
 * Admits only authenticated webmail users and puts each connection in a group keyed by the
 * principal's id, so messages can be sent to all of that user's open sessions.
 */
using Microsoft.AspNetCore.SignalR;
using Evribex.Core.Abstractions;
using Evribex.Security.Auth;
using System.Threading.Tasks;
using System;
using Evribex.Server.Auth;


namespace Evribex.Server.Hubs;

/// <summary>
/// SignalR hub for user webmail clients.
/// </summary>
public sealed class WebmailHub : Hub
{
    private readonly WebAuthnAndStepUpService _authService;
    private readonly IMailStore _mailStore;

    public WebmailHub(WebAuthnAndStepUpService authService, IMailStore mailStore)
    {
        _authService = authService;
        _mailStore = mailStore;
    }

    /// <summary>
    /// "N" format gives 32 hex digits with no dashes, so the group name is "user:" followed by
    /// those digits.
    /// </summary>
    public static string UserGroup(Guid principalId) => $"user:{principalId:N}";

    public override async Task OnConnectedAsync()
    {
        var ctx = Context.GetHttpContext();
        if (ctx is null)
        {
            Context.Abort();
            return;
        }

        var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(ctx, _authService, _mailStore, Context.ConnectionAborted);
        // Any authenticated principal is accepted here, with no role check; unauthenticated
        // connections are aborted.
        if (principal is null)
        {
            Context.Abort();
            return;
        }

        await Groups.AddToGroupAsync(Context.ConnectionId, UserGroup(principal.Id), Context.ConnectionAborted);
        await base.OnConnectedAsync();
    }
}
