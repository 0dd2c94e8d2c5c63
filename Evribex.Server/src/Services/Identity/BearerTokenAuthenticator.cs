using System.Net;
using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Server.Services.Identity;

/// <summary>
/// The REST API's single idea of "is this Bearer token valid, to become
/// which account". Looks in OUR OWN token table first (a hash lookup — the
/// common case), and only falls back to external OIDC sources that explicitly
/// opted in with <c>AcceptAccessTokens</c>. A token from an external source
/// never provisions a new account; it must resolve to an existing one.
/// </summary>
public sealed class BearerTokenAuthenticator : IBearerTokenAuthenticator
{
    private OAuthAuthorizationServer _oauth;
    private IdentitySourceService _identity;
    private OidcSignInService _oidc;
    private IMailStore _store;
    private ILogger<BearerTokenAuthenticator> _logger;

    public BearerTokenAuthenticator(OAuthAuthorizationServer oauth,
        IdentitySourceService identity, OidcSignInService oidc, IMailStore store,
        ILogger<BearerTokenAuthenticator> logger)
    {
        this._oauth = oauth;
        this._identity = identity;
        this._oidc = oidc;
        this._store = store;
        this._logger = logger;
    }

    /// <summary>
    /// Re-reads the source list on every access, so opting a source in or out takes effect without
    /// a restart.
    /// </summary>
    public bool Enabled => this._oauth.Enabled || ExternalSources().Any();

    /// <summary>
    /// Enabled OIDC sources that opted in with <c>AcceptAccessTokens</c>.
    /// </summary>
    private IEnumerable<IdentitySource> ExternalSources() => _identity.ListSources()
        .Where(s => s.Enabled && s.Kind == "oidc"
                    && s.Oidc is { AcceptAccessTokens: true });

    public async Task<BearerTokenResult> ValidateAsync(string token, string? expectedUser,
        string protocol, IPAddress? remoteIp, CancellationToken ct = default)
    {
        // Blank tokens and tokens over 16384 characters are refused before the own-token lookup or
        // any provider round-trip.
        if (string.IsNullOrWhiteSpace(token) || token.Length > 16384)
        {
            return new BearerTokenResult(false, null, null, "Invalid token.", null);
        }

        // Our own tokens: hash lookup.
        var own = await _oauth.ValidateAccessTokenAsync(token, ct).ConfigureAwait(false);
        // Once our own table recognises the token, its verdict is final. External sources are
        // never asked about it, even when it is refused below.
        if (own is not null)
        {
            // The scope is checked before the account is loaded, so a token without the protocol's
            // scope is refused even for an active account.
            if (!OAuthAuthorizationServer.ScopeAllows(own.Scope, protocol))
            {
                return new BearerTokenResult(false, null, null,
                    $"The token does not allow {protocol}.", "mail");
            }
            var principal = await _store.GetPrincipalByIdAsync(own.PrincipalId, ct)
                .ConfigureAwait(false);
            // A soft-deleted or inactive account is refused even though its token is still valid.
            if (principal is null || !principal.IsActive || principal.DeletedAtUtc is not null)
            {
                return new BearerTokenResult(false, null, null, "Account disabled.", null);
            }
            // Stolen-token guard: the token must belong to the account the
            // caller names.
            if (!await MatchesUserAsync(principal, expectedUser, ct).ConfigureAwait(false))
            {
                return new BearerTokenResult(false, null, null,
                    "The token belongs to another account.", null);
            }
            return new BearerTokenResult(true, principal, "OAuth", null, null);
        }

        // External tokens: only sources allowed to be asked at all.
        string? lastError = null;
        // Sources are tried in list order. The first one that validates the token decides, whether
        // it then succeeds or refuses.
        foreach (var source in ExternalSources())
        {
            OidcValidation result;
            try
            {
                result = await _oidc.ValidateAccessTokenAsync(source, token, ct)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or IOException)
            {
                // One source down must not reject a token another source
                // could still vouch for.
                _logger.LogWarning("OAuth token check against {Source} failed: {Error}",
                    source.Name, ex.Message);
                // Only the last failure's message survives; it is returned at the end if no source
                // accepts the token.
                lastError = "Identity provider unavailable.";
                continue;
            }

            if (!result.Succeeded || result.Identity is null)
            {
                lastError = result.Error;
                continue;
            }

            // interactive: false — a REST-only caller never creates
            // an account.
            var (principal, failure) = await _oidc.ResolvePrincipalAsync(source,
                result.Identity, ct, interactive: false).ConfigureAwait(false);
            // A valid token for a login name this server has no account for
            // is refused.
            if (principal is null)
            {
                // Returns at once: a later source is not tried once one has validated the token.
                return new BearerTokenResult(false, null, null, failure ?? "NO_ACCOUNT", null);
            }
            if (!await MatchesUserAsync(principal, expectedUser, ct).ConfigureAwait(false))
            {
                return new BearerTokenResult(false, null, null,
                    "The token belongs to another account.", null);
            }
            return new BearerTokenResult(true, principal, "OAuth:" + source.Name, null, null);
        }

        // With no opted-in sources, or none that answered, the caller gets the generic message.
        return new BearerTokenResult(false, null, null, lastError ?? "Invalid or expired token.", null);
    }

    /// <summary>
    /// True when no account was pinned, or the pinned account is the one the
    /// token proved to be. Accepts the login name, the mail address, or the
    /// directory login name resolving to the same account. False means the
    /// token proved a different account than the one the caller names — refuse it.
    /// </summary>
    private async Task<bool> MatchesUserAsync(Principal p, string? expectedUser, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(expectedUser))
        {
            return true;
        }
        // The name is compared after trimming and ignoring case, so " Alice " matches the account
        // "alice".
        var expected = expectedUser.Trim();
        if (string.Equals(expected, p.Name, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // If some account owns the address, that account alone decides; the login-name lookup is
        // skipped.
        var byAddress = await _store.GetPrincipalByAddressAsync(expected.ToLowerInvariant(), ct)
            .ConfigureAwait(false);
        if (byAddress is not null)
        {
            return byAddress.Id == p.Id;
        }
        // Last resort is the directory login name; a name that resolves to nothing gives false.
        var byLogin = _identity.FindPrincipalByLoginName(expected);
        return byLogin == p.Id;
    }
}
