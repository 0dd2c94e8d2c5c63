using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace Evribex.Server.Auth;

/// <summary>
/// The host's authentication scheme. Sign-in is the session cookie or token that each handler
/// checks through <see cref="HttpAuthHelper"/>, so this scheme authenticates no request itself;
/// it only answers the framework's challenge with 401 and its forbid (<c>Results.Forbid()</c>)
/// with 403.
/// </summary>
public sealed class SessionStatusAuthenticationHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, UrlEncoder.Default)
{
    public const string SchemeName = "EvribexSession";

    protected override Task<AuthenticateResult> HandleAuthenticateAsync() =>
        Task.FromResult(AuthenticateResult.NoResult());
}
