using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Security.Auth;

namespace Evribex.Server.Auth;

/// <summary>
/// The host's authentication scheme. On a route that asks for authorization it signs in the
/// principal of the session cookie or token (or API key) that <see cref="HttpAuthHelper"/> reads,
/// once per request, so the handler reuses the result; other routes check the session in their
/// handlers and are not touched. It answers the framework's challenge with 401 and its forbid
/// (<c>Results.Forbid()</c>) with 403.
/// </summary>
public sealed class SessionStatusAuthenticationHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, UrlEncoder.Default)
{
    public const string SchemeName = "EvribexSession";

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (Context.GetEndpoint()?.Metadata.GetMetadata<Microsoft.AspNetCore.Authorization.IAuthorizeData>() is null)
            return AuthenticateResult.NoResult();
        var (principal, _) = await HttpAuthHelper.PreAuthenticateAsync(Context,
            Context.RequestServices.GetRequiredService<WebAuthnAndStepUpService>(),
            Context.RequestServices.GetRequiredService<IMailStore>(), Context.RequestAborted);
        if (principal is null) return AuthenticateResult.NoResult();
        var identity = new ClaimsIdentity(new[]
        {
            new Claim(ClaimTypes.NameIdentifier, principal.Id.ToString()),
            new Claim(ClaimTypes.Name, principal.Name),
            new Claim(ClaimTypes.Role, principal.Role.ToString()),
        }, SchemeName);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName));
    }
}
