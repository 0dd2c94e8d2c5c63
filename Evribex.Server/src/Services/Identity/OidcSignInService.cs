using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Evribex.Core.Domain;
using Evribex.Core.Events;

namespace Evribex.Server.Services.Identity;

/// <summary>The OIDC side of an <see cref="IdentitySourceService"/>: discovery, the authorization-code
/// request, code redemption, ID-token validation, group/role mapping and principal resolution. The HTTP
/// endpoints orchestrate the browser redirects around it.</summary>
public sealed class OidcSignInService(
    IdentitySourceService identity, IHttpClientFactory httpFactory,
    Core.Abstractions.IMailStore store, ExternalAccountProvisioner provisioner,
    ServerSecretKeyring keyring, IMailEventBus eventBus, ILogger<OidcSignInService> logger)
{
    /// <summary>Named HTTP client used for discovery and the token exchange.</summary>
    public const string HttpClientName = "evribex-oidc";

    /// <summary>Cookie carrying the sealed <see cref="OidcLoginState"/> across the provider round trip.</summary>
    public const string StateCookieName = "evribex_sso_state";

    /// <summary>
    /// Purpose-separates this cookie from other keyring payloads. Changing the value makes every
    /// in-flight login cookie unreadable.
    /// </summary>
    private const string StatePurpose = "oidc-login-state";
    private static readonly TimeSpan AutomaticRefresh = TimeSpan.FromHours(12);

    /// <summary>Asymmetric algorithms accepted by default. HMAC and "none" are never acceptable for a
    /// token that crosses the internet (key confusion).</summary>
    public static readonly string[] AllowedAlgorithms =
        ["RS256", "RS384", "RS512", "ES256", "ES384", "ES512", "PS256", "PS384", "PS512"];

    /// <summary>
    /// The cache is keyed by metadata URL, ordinally, so sources sharing one document share one
    /// cached copy.
    /// </summary>
    private readonly ConcurrentDictionary<string, (OpenIdConnectConfiguration Cfg, DateTimeOffset At)> _configs =
        new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, DateTimeOffset> _lastForcedRefresh = new(StringComparer.Ordinal);

    // ---------------------------------------------------------------- discovery

    public static string MetadataUrl(OidcSourceSettings o) => string.IsNullOrWhiteSpace(o.MetadataUrl)
        ? o.Authority.Trim().TrimEnd('/') + "/.well-known/openid-configuration"
        : o.MetadataUrl.Trim();

    /// <summary>Fetched once per process per document URL and cached for 12 h - metadata changes only
    /// when the provider rotates, which is rare. A stale copy is served when the refresh fails.</summary>
    public async Task<OpenIdConnectConfiguration> GetConfigurationAsync(
        OidcSourceSettings o, bool refresh = false, CancellationToken ct = default)
    {
        var url = MetadataUrl(o);
        var now = DateTimeOffset.UtcNow;
        // A cached copy younger than 12 h is returned without a network call. One fetched 11 h ago
        // is reused, while one fetched 12 h ago is refetched.
        if (!refresh && _configs.TryGetValue(url, out var cached) && cached.At > now - AutomaticRefresh)
            return cached.Cfg;
        try
        {
            var retriever = new HttpDocumentRetriever(httpFactory.CreateClient(HttpClientName))
            {
                // Plain-HTTP metadata stays opt-in (lab use only).
                RequireHttps = !o.AllowInsecureMetadata,
            };
            var cfg = await OpenIdConnectConfigurationRetriever.GetAsync(url, retriever, ct).ConfigureAwait(false);
            _configs[url] = (cfg, now);
            return cfg;
        }
        catch (Exception ex) when (ex is not OperationCanceledException
                                    && _configs.TryGetValue(url, out cached))
        {
            logger.LogWarning(
                "OIDC metadata {Url} could not be refreshed ({Error}); using the cached copy.", url, ex.Message);
            return cached.Cfg;
        }
    }

    // ---------------------------------------------------------------- authorization request

    /// <summary>Builds the provider redirect: state + nonce + PKCE verifier sealed into the returned cookie
    /// (the client API is stateless), the browser's own state value rides the query string as
    /// defence-in-depth.</summary>
    public async Task<(string AuthorizeUrl, string StateCookie)> BeginAsync(
        IdentitySource source, string redirectUri, string returnTo, string? loginHint, CancellationToken ct = default)
    {
        var o = source.Oidc ?? throw new InvalidOperationException("Not an OIDC source.");
        var cfg = await GetConfigurationAsync(o, false, ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(cfg.AuthorizationEndpoint))
            throw new InvalidOperationException("The provider has no authorization endpoint.");
        var state = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(24));
        var nonce = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(24));
        // 32 random bytes encode to 43 base64url characters, the minimum verifier length PKCE
        // allows. The 24-byte state and nonce encode to 32 characters each.
        var verifier = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
        // The S256 challenge is base64url(SHA-256(ASCII verifier)), and the provider recomputes it
        // from code_verifier at redemption.
        var challenge = Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // The sealed state is valid for 10 minutes; ReadStateAsync rejects it afterwards.
        var login = new OidcLoginState(
            source.Id, state, nonce, verifier, SafeReturnTo(returnTo), redirectUri,
            DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeSeconds());
        var cookie = await keyring.ProtectAsync(StatePurpose, JsonSerializer.Serialize(login), ct)
            .ConfigureAwait(false);
        Dictionary<string, string> query = new()
        {
            ["client_id"] = o.ClientId,
            ["response_type"] = "code",                  // Auth Code + PKCE
            ["response_mode"] = "query",
            ["redirect_uri"] = redirectUri,
            ["scope"] = string.IsNullOrWhiteSpace(o.Scopes) ? "openid profile email"
                : (o.Scopes.Contains("openid", StringComparison.Ordinal) ? o.Scopes : "openid " + o.Scopes),
            ["state"] = state,
            ["nonce"] = nonce,
            ["code_challenge"] = challenge,
            ["code_challenge_method"] = "S256",
        };
        if (!string.IsNullOrWhiteSpace(loginHint)) query["login_hint"] = loginHint.Trim();
        // Appends with "&" when the discovery endpoint already carries a query string.
        var sep = cfg.AuthorizationEndpoint.Contains('?') ? "&" : "?";
        var url = cfg.AuthorizationEndpoint + sep + string.Join("&",
            query.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
        return (url, cookie);
    }

    /// <summary>Recovers the sealed login state written by <see cref="BeginAsync"/>; null when the cookie is
    /// absent, tampered or expired.</summary>
    public async Task<OidcLoginState?> ReadStateAsync(string? cookie, CancellationToken ct = default)
    {
        var json = await keyring.UnprotectAsync(StatePurpose, cookie, ct).ConfigureAwait(false);
        if (json is null) return null;
        try
        {
            var s = JsonSerializer.Deserialize<OidcLoginState>(json);
            // The expiry is in whole seconds, and a state whose expiry equals the current second
            // is already treated as expired.
            return s is not null && s.ExpiresUnix > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? s : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // ---------------------------------------------------------------- token exchange

    /// <summary>Exchanges the authorization code for tokens and returns the raw ID token. PKCE is always
    /// sent; the client secret too when one is configured (confidential client).</summary>
    public async Task<string> RedeemCodeAsync(
        IdentitySource source, OidcLoginState state, string code, CancellationToken ct = default)
    {
        var o = source.Oidc!;
        var cfg = await GetConfigurationAsync(o, false, ct).ConfigureAwait(false);
        Dictionary<string, string> form = new()
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = state.RedirectUri,
            ["client_id"] = o.ClientId,
            ["code_verifier"] = state.CodeVerifier,
        };
        var secret = await identity.GetClientSecretAsync(source, ct).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(secret)) form["client_secret"] = secret;

        using var http = httpFactory.CreateClient(HttpClientName);
        using var resp = await http.PostAsync(
            cfg.TokenEndpoint, new FormUrlEncodedContent(form), ct).ConfigureAwait(false);
        var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        JsonObject? json = null;
        // The body may be an HTML or empty error page. A parse failure is swallowed so the message
        // falls back to the HTTP status.
        try { json = JsonNode.Parse(body) as JsonObject; } catch (JsonException) { }
        if (resp.IsSuccessStatusCode && json?["id_token"]?.GetValue<string>() is { Length: > 0 } idToken)
            return idToken;
        // The error message prefers error_description, then error, then e.g. "HTTP 502".
        var why = json?["error_description"]?.GetValue<string>() ?? json?["error"]?.GetValue<string>()
            ?? $"HTTP {(int)resp.StatusCode}";
        throw new InvalidOperationException("Token endpoint: " + why);
    }

    // ---------------------------------------------------------------- validation

    /// <summary>Validates an ID token: signature (never decode-only), issuer, audience, lifetime, algorithm,
    /// nonce and the tenant allow-list. A signing-key failure (IDX105xx or an unknown kid) triggers one
    /// forced refetch (signing-key rotation), throttled to once per 30 s.</summary>
    public async Task<OidcValidation> ValidateIdTokenAsync(
        IdentitySource source, string idToken, string? expectedNonce, CancellationToken ct = default)
    {
        var o = source.Oidc!;
        var cfg = await GetConfigurationAsync(o, false, ct).ConfigureAwait(false);
        var r = await ValidateAsync(o, cfg, idToken, expectedNonce).ConfigureAwait(false);
        // The retry trigger is matched on error text: IDX105xx codes or any mention of "kid".
        // Other failures, such as an expired token or a wrong audience, return at once without
        // refetching.
        if (!r.Succeeded && r.Error is { } message
            && (message.Contains("IDX105", StringComparison.Ordinal) || message.Contains("kid", StringComparison.OrdinalIgnoreCase)))
        {
            var url = MetadataUrl(o);
            var now = DateTimeOffset.UtcNow;
            var allowed = false;
            // A failed signing-key check allows one forced refetch per metadata URL every 30 s. If
            // the first failure is at t=0 it refetches, a second at t=10 s reuses the cached keys,
            // and one at t=31 s refetches again. This bounds how hard a burst of tokens with
            // unknown kids can hit the provider.
            _lastForcedRefresh.AddOrUpdate(url,
                _ => { allowed = true; return now; },
                (_, last) =>
                {
                    if (now - last < TimeSpan.FromSeconds(30)) return last;
                    allowed = true;
                    return now;
                });
            if (allowed)
            {
                var fresh = await GetConfigurationAsync(o, true, ct).ConfigureAwait(false);
                r = await ValidateAsync(o, fresh, idToken, expectedNonce).ConfigureAwait(false);
            }
        }
        return r;
    }

    // ---------------------------------------------------------------- access token

    /// <summary>Validates an ACCESS token the same way an ID token is - signature, issuer, audience, lifetime,
    /// algorithm - against the audiences this source accepts (its client id when none are configured) and
    /// its additional issuers. A signing-key failure gets the same throttled forced refetch.</summary>
    public async Task<OidcValidation> ValidateAccessTokenAsync(
        IdentitySource source, string accessToken, CancellationToken ct = default)
    {
        var o = source.Oidc!;
        // Blank audiences are ignored, and with none left the client id is the only accepted
        // audience.
        var audiences = o.AccessTokenAudiences.Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim()).ToList();
        if (audiences.Count == 0) audiences.Add(o.ClientId);
        var cfg = await GetConfigurationAsync(o, false, ct).ConfigureAwait(false);
        var r = await ValidateAsync(o, cfg, accessToken, null, audiences, o.AccessTokenIssuers).ConfigureAwait(false);
        if (!r.Succeeded && r.Error is { } message
            && (message.Contains("IDX105", StringComparison.Ordinal) || message.Contains("kid", StringComparison.OrdinalIgnoreCase)))
        {
            if (AllowForcedRefresh(MetadataUrl(o)))
            {
                var fresh = await GetConfigurationAsync(o, true, ct).ConfigureAwait(false);
                r = await ValidateAsync(o, fresh, accessToken, null, audiences, o.AccessTokenIssuers).ConfigureAwait(false);
            }
        }
        return r;
    }

    /// <summary>True at most once per 30 s per metadata URL.</summary>
    private bool AllowForcedRefresh(string url)
    {
        var now = DateTimeOffset.UtcNow;
        var allowed = false;
        _lastForcedRefresh.AddOrUpdate(url,
            _ => { allowed = true; return now; },
            (_, last) =>
            {
                if (now - last < TimeSpan.FromSeconds(30)) return last;
                allowed = true;
                return now;
            });
        return allowed;
    }

    public static async Task<OidcValidation> ValidateAsync(
        OidcSourceSettings o, OpenIdConnectConfiguration cfg, string idToken, string? expectedNonce,
        IReadOnlyCollection<string>? audiences = null, IReadOnlyCollection<string>? extraIssuers = null)
    {
        // Without an issuer in discovery, the authority URL without its trailing slash is the
        // expected issuer.
        var issuerTemplate = string.IsNullOrWhiteSpace(cfg.Issuer) ? o.Authority.TrimEnd('/') : cfg.Issuer;
        // Multi-tenant: {tenantid} in the issuer is bound to the token's own `tid` claim.
        var multiTenant = issuerTemplate.Contains("{tenantid}", StringComparison.OrdinalIgnoreCase);
        // A {tenantid} issuer with an empty allow-list is refused outright, because nothing else
        // would restrict the tid that the issuer template accepts.
        if (multiTenant && o.AllowedTenantIds.Count == 0)
            return new OidcValidation(false, null,
                "Multi-tenant authority needs a list of allowed directory (tenant) ids.");
        IReadOnlyCollection<string> validAudiences = audiences is { Count: > 0 } ? audiences : [o.ClientId];

        var parameters = new TokenValidationParameters
        {
            ValidAudiences = validAudiences,
            ValidateAudience = true,
            ValidateIssuer = true,
            // Fail closed on any issuer that is not the configured one, a configured extra issuer or
            // (access tokens from Entra) the v1.0 issuer of the same tenant.
            IssuerValidator = (issuer, token, _) =>
            {
                var configured = issuerTemplate;
                if (multiTenant)
                {
                    // In multi-tenant mode the tenant substituted into the issuer comes from the
                    // token's own tid. The issuer check alone therefore accepts any tenant, and
                    // only the AllowedTenantIds check further down limits which tenants pass.
                    var tokenTenant = token is JsonWebToken t && t.TryGetPayloadValue<string>("tid", out var value)
                        ? value : null;
                    if (string.IsNullOrWhiteSpace(tokenTenant))
                        throw new SecurityTokenInvalidIssuerException("Token has no tid claim.");
                    configured = issuerTemplate.Replace("{tenantid}", tokenTenant, StringComparison.OrdinalIgnoreCase);
                }
                // The Entra v1.0 issuer form is considered only when an audience list was passed,
                // i.e. on the access-token path. ID tokens always pass null audiences and must
                // match the configured issuer or an extra issuer.
                var v1Issuer = audiences is not null
                    && string.Equals(o.Provider, "entra", StringComparison.OrdinalIgnoreCase)
                    && token is JsonWebToken jwtToken && jwtToken.TryGetPayloadValue<string>("tid", out var tokenTid)
                    && string.Equals(issuer.TrimEnd('/'), "https://sts.windows.net/" + tokenTid, StringComparison.OrdinalIgnoreCase)
                    && (configured.Contains(tokenTid, StringComparison.OrdinalIgnoreCase) || multiTenant);
                var extra = extraIssuers is not null && extraIssuers.Any(x =>
                    string.Equals(issuer.TrimEnd('/'), x.Trim().TrimEnd('/'), StringComparison.Ordinal));
                if (!v1Issuer && !extra && !string.Equals(issuer.TrimEnd('/'), configured.TrimEnd('/'), StringComparison.Ordinal))
                    throw new SecurityTokenInvalidIssuerException($"Issuer '{issuer}' does not match '{configured}'.");
                return issuer;
            },
            IssuerSigningKeys = cfg.SigningKeys,
            ValidAlgorithms = AllowedAlgorithms,
            RequireSignedTokens = true,
            RequireExpirationTime = true,
            ValidateLifetime = true,
            ClockSkew = TimeSpan.FromMinutes(5),
            ValidateIssuerSigningKey = true,
        };
        var result = await new JsonWebTokenHandler().ValidateTokenAsync(idToken, parameters).ConfigureAwait(false);
        if (!result.IsValid || result.SecurityToken is not JsonWebToken jwt)
            return new OidcValidation(false, null, result.Exception?.Message ?? "Invalid ID token.");

        // Claims are read from the raw payload so that arbitrary and nested claims stay reachable
        // for mapping.
        var payload = JsonNode.Parse(Base64UrlEncoder.Decode(jwt.EncodedPayload)) as JsonObject ?? new JsonObject();
        // The nonce is checked only when one is expected; access-token validation passes null.
        if (expectedNonce is not null && !string.Equals(Str("nonce"), expectedNonce, StringComparison.Ordinal))
            return new OidcValidation(false, null, "Nonce mismatch.");

        // Single-tenant Entra: the token's tid must be the directory named in the issuer.
        var tid = Str("tid");
        var entra = string.Equals(o.Provider, "entra", StringComparison.OrdinalIgnoreCase);
        if (entra && !multiTenant && Uri.TryCreate(issuerTemplate, UriKind.Absolute, out var issuerUri))
        {
            var templateTenant = issuerUri.Segments.Select(s => s.Trim('/')).FirstOrDefault(s => Guid.TryParse(s, out _));
            if (templateTenant is not null && !string.Equals(tid, templateTenant, StringComparison.OrdinalIgnoreCase))
                return new OidcValidation(false, null,
                    $"Directory (tid) {tid ?? "-"} does not match the issuer directory {templateTenant}.");
        }
        // Once an allow-list exists, a token without a tid is rejected as well.
        if (o.AllowedTenantIds.Count > 0
            && (tid is null || !o.AllowedTenantIds.Any(t => string.Equals(t.Trim(), tid, StringComparison.OrdinalIgnoreCase))))
            return new OidcValidation(false, null, "Directory (tenant) " + (tid ?? "-") + " is not allowed.");

        var oid = Str("oid");
        var subject = Str("sub");
        // Guest users carry the same oid in their home tenant and the hosting tenant; key on tid+oid to
        // keep them distinct.
        var id = entra && oid is not null ? tid + ":" + oid : subject ?? oid ?? string.Empty;
        // Tokens yielding no usable subject are refused, since the SSO binding is keyed on it.
        if (id.Length == 0) return new OidcValidation(false, null, "Token has no subject.");

        var upn = Str("upn")?.ToLowerInvariant();
        var preferred = Str("preferred_username")?.ToLowerInvariant();
        string? mailbox = null;
        var verified = false;
        // The default order is email, preferred_username, upn. Configured EmailClaims replace this
        // list entirely; they do not extend it.
        var candidates = o.EmailClaims.Count > 0 ? o.EmailClaims : ["email", "preferred_username", "upn"];
        foreach (var claim in candidates)
        {
            var value = Str(claim)?.ToLowerInvariant();
            if (value is null || !LdapAttributeMapper.IsAddress(value)) continue;
            // The first address-shaped claim is kept as a fallback even if unverified, and the
            // first verified one replaces it and ends the loop. Under Entra, an unverified email
            // a@x followed by a upn b@y yields b@y, verified.
            mailbox ??= value;
            if (EmailVerified(claim, value)) { mailbox = value; verified = true; break; }
        }

        return new OidcValidation(true, new OidcIdentity(
            id, oid, tid, mailbox, Str("name"), Str("given_name"), Str("family_name"), payload, verified), null);

        string? Str(string name)
        {
            return payload[name] is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) ? s.Trim() : null;
        }

        // email_verified may arrive as a JSON boolean or as the string "true" in any case;
        // anything else counts as false.
        bool Bool(string name) => payload[name] is JsonValue v
            && (v.TryGetValue<bool>(out var b) ? b : v.TryGetValue<string>(out var s)
                && string.Equals(s.Trim(), "true", StringComparison.OrdinalIgnoreCase));
        // A claim counts as verified when email_verified vouches for the email claim, when Entra issued a
        // upn/preferred_username, or when an Entra email claim is flagged by xms_edov or equals the upn or
        // preferred_username.
        bool EmailVerified(string claim, string value) =>
            Bool("email_verified") && string.Equals(Str("email")?.ToLowerInvariant(), value, StringComparison.Ordinal)
            || entra && claim is "upn" or "preferred_username"
            || entra && claim == "email" && (Bool("xms_edov") || value == upn || value == preferred);
    }

    // ---------------------------------------------------------------- claims & roles

    /// <summary>Claim value as strings, with dotted path support ("realm_access.roles") and array flattening.</summary>
    public static IReadOnlyList<string> ClaimValues(JsonObject payload, string path)
    {
        JsonNode? node = payload;
        foreach (var part in path.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            // A missing segment or a non-object along the path yields an empty list, e.g.
            // "realm_access.roles" when realm_access is a string.
            node = node is JsonObject obj ? obj[part] : null;
            if (node is null) return [];
        }
        // Array elements that are not strings become their JSON text, e.g. 5 becomes "5". A single
        // string is split on spaces, so "admin ops" gives ["admin", "ops"].
        return node switch
        {
            JsonArray arr => arr.Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : x?.ToJsonString())
                .OfType<string>().ToArray(),
            JsonValue v when v.TryGetValue<string>(out var s) => s.Split(' ', StringSplitOptions.RemoveEmptyEntries),
            _ => [],
        };
    }

    /// <summary>Highest role granted by the mappings (Owner > Admin > ReadOnly). Never maps to SystemAdmin -
    /// that would let a changeable claim take the break-glass role.</summary>
    public static AdminRole? MapRole(IReadOnlyList<OidcRoleMapping> mappings, JsonObject payload)
    {
        AdminRole? best = null;
        foreach (var m in mappings)
        {
            // Mappings with a blank value or an unparseable role are ignored, and so are those
            // that name SystemAdmin.
            if (string.IsNullOrWhiteSpace(m.Value) || !AdminRoles.TryParse(m.Role, out var role)
                || role == AdminRole.ServerAdmin) continue;
            // When a mapping names no claim, it reads the "roles" claim.
            var values = ClaimValues(payload, string.IsNullOrWhiteSpace(m.Claim) ? "roles" : m.Claim);
            // "Highest" relies on the AdminRole enum ordering through the > comparison. Values are
            // matched case-insensitively after trimming the mapping's value.
            if (values.Contains(m.Value.Trim(), StringComparer.OrdinalIgnoreCase) && (best is null || role > best))
                best = role;
        }
        return best;
    }

    // ---------------------------------------------------------------- principal resolution

    /// <summary>Maps a validated token to a Evribex principal using the documented order: the persistent
    /// SSO binding first, then upstream identity, then the verified email on the source's domains, then
    /// just-in-time provisioning where enabled. Returns the principal (null when the user may not sign in)
    /// plus why. JIT never runs for non-interactive callers, so an SMTP/IMAP bearer token can never
    /// trigger account creation.</summary>
    public async Task<(Principal? Principal, string? DenyCode)> ResolvePrincipalAsync(
        IdentitySource source, OidcIdentity id, CancellationToken ct = default, bool interactive = true)
    {
        var o = source.Oidc!;
        Principal? principal = null;

        // 1) Persistent SSO subject binding.
        if (identity.GetSsoBinding(source.Id, id.Subject) is { } boundId)
        {
            principal = await store.GetPrincipalByIdAsync(boundId, ct).ConfigureAwait(false);
            // A bound principal that was deleted is dropped so the later steps can still resolve
            // the user.
            if (principal?.DeletedAtUtc is not null) principal = null;
        }
        // 2) Upstream identity.
        if (principal is null && id.ObjectId is not null)
        {
            var link = identity.FindByExternalId(source.Id, id.ObjectId);
            // A principal found by link is not checked here for being deleted or inactive; the
            // ACCOUNT_DISABLED check further down covers every path.
            if (link is not null) principal = await store.GetPrincipalByIdAsync(link.PrincipalId, ct).ConfigureAwait(false);
        }
        // 3) Verified email. Only a verified address may bind onto an existing account.
        if (principal is null && id.Email is not null)
        {
            var existing = await store.GetPrincipalByAddressAsync(id.Email, ct).ConfigureAwait(false);
            if (existing is not null)
            {
                // These denials return immediately instead of falling through to just-in-time
                // provisioning, so an address that already has an account never gets a second one
                // created for it.
                if (!id.EmailVerified) return (null, "EMAIL_NOT_VERIFIED");
                if (identity.HasAnySsoBinding(existing.Id)) return (null, "ACCOUNT_ALREADY_LINKED");
                // An account in another tenant is never bound to this source (cross-tenant escalation);
                // a source that restricts its domains only matches accounts on them.
                if (existing.TenantId != source.TenantId) return (null, "ACCOUNT_OTHER_TENANT");
                if (source.DomainIds.Count > 0
                    && (existing.DomainId is not { } d || !source.DomainIds.Contains(d)))
                    return (null, "DOMAIN_NOT_ALLOWED");
                // A system administrator without a source link is break-glass and stays local-only;
                // an account linked to another OIDC source is never re-bound here.
                var link = identity.GetLink(existing.Id);
                // This uses the same break-glass definition as the role-mapping step below: a
                // SystemAdmin with no source link.
                if (link is null && existing.Role == AdminRole.ServerAdmin) return (null, "BREAK_GLASS_LOCAL_ONLY");
                if (link is not null && link.Kind == "oidc" && link.SourceId != source.Id)
                    return (null, "ACCOUNT_OTHER_SOURCE");
                principal = existing;
            }
        }
        // 4) Just in time.
        if (principal is null && interactive && o.AutoProvision && id.Email is not null)
        {
            // Never auto-create from an unverified email claim.
            if (!id.EmailVerified) return (null, "EMAIL_NOT_VERIFIED");
            var ctx = new ProvisioningContext(source.Id, "oidc", source.TenantId, source.DomainIds, AdoptExistingByEmail: false);
            // The external id prefers oid over sub. Empty given-name and surname values are
            // dropped rather than stored as blanks.
            var spec = new ExternalAccountSpec(
                id.ObjectId ?? id.Subject,
                id.Email,
                [],
                id.Name ?? id.Email,
                true,
                Attributes: new Dictionary<string, string>(
                    new Dictionary<string, string>
                    {
                        ["givenName"] = id.GivenName ?? string.Empty,
                        ["surname"] = id.FamilyName ?? string.Empty,
                    }.Where(kv => kv.Value.Length > 0)));
            var result = await provisioner.UpsertUserAsync(ctx, spec, true, ct).ConfigureAwait(false);
            // Any outcome without both a principal and a link counts as failure, so nothing gets
            // bound to a half-created account.
            if (result.Action is "skipped" or "conflict" || result.Principal is null || result.Link is null)
                return (null, "AUTO_PROVISION_FAILED");
            // Links are persisted before the subject is bound, so the next sign-in also resolves
            // through the upstream-identity step.
            await identity.UpsertLinksAsync([result.Link], ct).ConfigureAwait(false);
            principal = result.Principal;
            eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "IdentityProvisioned",
                $"{source.Name}: created {principal.Name} on first sign-in.", source.TenantId));
        }

        if (principal is null) return (null, "NO_ACCOUNT");
        // Inactive or deleted accounts are refused even when found through a binding or link.
        if (!principal.IsActive || principal.DeletedAtUtc is not null) return (null, "ACCOUNT_DISABLED");

        // Bind (or refresh) the SSO subject now that the source, tenant and principal all match.
        await identity.BindSsoSubjectAsync(source.Id, id.Subject, principal.Id, ct).ConfigureAwait(false);

        // Optional role mapping. Never touches break-glass or an owner.
        if (interactive && o.RoleMappings.Count > 0 && principal.Type == PrincipalType.User)
        {
            var mapped = MapRole(o.RoleMappings, id.Payload).GetValueOrDefault();
            // Role mapping never changes a break-glass administrator or an Owner.
            var isBreakGlass = identity.GetLink(principal.Id) is null && principal.Role == AdminRole.ServerAdmin;
            if (!isBreakGlass && mapped != principal.Role && principal.Role != AdminRole.ServerAdmin)
            {
                logger.LogInformation("SSO role mapping: {User} {Old} -> {New} ({Source}).",
                    principal.Name, principal.Role, mapped, source.Name);
                principal = principal with { Role = mapped };
                await store.UpsertPrincipalAsync(principal, ct).ConfigureAwait(false);
            }
        }
        return (principal, null);
    }

    /// <summary>Keep return targets on this server - an open redirect after login is a classic phishing aid.</summary>
    public static string SafeReturnTo(string? returnTo)
    {
        if (string.IsNullOrWhiteSpace(returnTo)) return "/mail/";
        var v = returnTo.Trim();
        return v.StartsWith('/') && !v.StartsWith("//", StringComparison.Ordinal)
               && !v.StartsWith("/\\", StringComparison.Ordinal) && !v.Contains("://", StringComparison.Ordinal)
            ? v : "/mail/";
    }
}
