using System.Text;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Auth;
using Evribex.Server.Services;
using Evribex.Security.Auth;
using Evribex.Storage.Postgres;
using Evribex.Storage.SqlServer;
using Evribex.Storage.Sqlite;

namespace Evribex.Server.Auth;

/// <summary>
/// Static helpers shared by middleware and endpoints. Per-request results live in
/// HttpContext.Items, while the default-folder caches are process-wide.
/// </summary>
public static class HttpAuthHelper
{
    public const string SessionCookieName = "evribex_session";
    public const string AdminSessionCookieName = "evribex_admin_session";
    public const string AccountKeyringCookieName = "evribex_accounts";
    public const string ScopeHeaderName = "X-Evribex-Scope";

    /// <summary>
    /// Maximum <see cref="WebAuthnAndStepUpService.SessionGrant"/> tokens held in the browser keyring cookie (switcher UI).
    /// </summary>
    public const int MaxKeyringAccounts = 8;

    /// <summary>
    /// Session tokens are base64url strings; '~' is never used in base64url alphabet, so it is
    /// a safe delimiter for the keyring Set-Cookie header.
    /// </summary>
    private const char KeyringDelimiter = '~';

    /// <summary>
    /// Determines request scope from explicit metadata only.  URL paths are attacker-chosen and
    /// useful as legacy UI hints, but they must never upgrade an API-key or app-password
    /// property-wide principal into an admin principal.
    /// </summary>
    public static bool IsAdminScopedRequest(HttpContext ctx)
    {
        // Either explicit marker, trimmed and case-insensitive, decides at once. Only when both
        // are absent does the area test of SessionActivityService apply.
        if (ctx.Request.Headers.TryGetValue(ScopeHeaderName, out var header) &&
            string.Equals(header.ToString().Trim(), "admin", StringComparison.OrdinalIgnoreCase))
            return true;
        if (ctx.Request.Query.TryGetValue("scope", out var queryScope) &&
            string.Equals(queryScope.ToString().Trim(), "admin", StringComparison.OrdinalIgnoreCase))
            return true;
        return SessionActivityService.IsAdminArea(ctx);
    }

    /// <summary>
    /// Selects the browser session cookie for the current request scope.  A mail UI may still
    /// carry an administrator session in the separate admin cookie; automation and mail routes
    /// never read it through this method.
    /// </summary>
    public static string? ExtractRawToken(HttpContext ctx)
    {
        // 1. Bearer token (admin bootstrap, API clients).
        var authHeader = ctx.Request.Headers.Authorization.FirstOrDefault();
        // Any Bearer value is returned here and wins over every cookie, including API keys and app
        // passwords. Those fail session validation in GetAuthenticatedPrincipalAsync and reach the
        // API-key path from there.
        if (authHeader is not null && authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return authHeader["Bearer ".Length..].Trim();

        // 2. Scope-matching session cookie.  Admin routes prefer the dedicated admin cookie;
        //    mail/public routes ignore it entirely so the same browser can keep two independent
        //    sessions without privilege crossover.
        if (IsAdminScopedRequest(ctx) &&
            ctx.Request.Cookies.TryGetValue(AdminSessionCookieName, out var adminCookieValue) &&
            !string.IsNullOrWhiteSpace(adminCookieValue))
        {
            return adminCookieValue.Trim();
        }

        // Also reached in admin scope when the admin cookie is absent or blank, so the mail
        // session then serves admin routes.
        if (ctx.Request.Cookies.TryGetValue(SessionCookieName, out var cookieValue) &&
            !string.IsNullOrWhiteSpace(cookieValue))
        {
            return cookieValue.Trim();
        }

        // 3. Hub WebSocket connections use a query string token because browsers cannot set
        //    custom headers during the WebSocket handshake.
        if (ctx.Request.Path.StartsWithSegments("/hubs", StringComparison.OrdinalIgnoreCase) &&
            ctx.Request.Query.TryGetValue("access_token", out var tok) &&
            !string.IsNullOrWhiteSpace((string?)tok))
            return tok.ToString();

        return null;
    }

    /// <summary>
    /// Returns all raw session tokens present in the browser keyring cookie (comma-free,
    /// tilde-delimited).  Used by the account-switcher API to enumerate signed-in accounts.
    /// </summary>
    public static IReadOnlyList<string> ExtractKeyringTokens(HttpContext ctx)
    {
        var result = new List<string>(MaxKeyringAccounts);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        void AddCookieToken(string cookieName)
        {
            if (ctx.Request.Cookies.TryGetValue(cookieName, out var value) &&
                !string.IsNullOrWhiteSpace(value))
            {
                var token = value.Trim();
                if (seen.Add(token)) result.Add(token);
            }
        }
        // The scope-matching session cookie is listed first.
        bool adminScoped = IsAdminScopedRequest(ctx);
        // The scope-matching cookie goes first. A token present in both cookies is listed once.
        if (adminScoped)
        {
            AddCookieToken(AdminSessionCookieName);
            AddCookieToken(SessionCookieName);
        }
        else
        {
            AddCookieToken(SessionCookieName);
            AddCookieToken(AdminSessionCookieName);
        }

        if (ctx.Request.Cookies.TryGetValue(AccountKeyringCookieName, out var raw) &&
            !string.IsNullOrWhiteSpace(raw))
        {
            foreach (var token in raw.Split(KeyringDelimiter,
                         StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (token.Length == 0) continue;
                if (!seen.Add(token)) continue;
                result.Add(token);
                // The limit of 16 also counts the up to two session-cookie tokens added above. It
                // is twice MaxKeyringAccounts because invalid tokens and extra tokens of the same
                // principal are only dropped later, in GetValidKeyringSessions.
                if (result.Count >= MaxKeyringAccounts * 2) break;
            }
        }

        return result;
    }

    /// <summary>
    /// Returns raw session tokens in the keyring that are currently valid, paired with their parsed
    /// session grants.  Invalid/expired tokens are silently omitted.  Capped at
    /// <see cref="MaxKeyringAccounts"/>.
    /// </summary>
    public static IReadOnlyList<(string RawToken, WebAuthnAndStepUpService.SessionGrant Grant)> GetValidKeyringSessions(
        HttpContext ctx, WebAuthnAndStepUpService authService)
    {
        var result = new List<(string, WebAuthnAndStepUpService.SessionGrant)>(MaxKeyringAccounts);
        var seenPrincipals = new HashSet<Guid>();
        foreach (var token in ExtractKeyringTokens(ctx))
        {
            // Only the first valid token per principal is kept. The order from
            // ExtractKeyringTokens, with the scope-matching cookie first, therefore decides which
            // of an account's sessions represents it.
            if (authService.TryValidateSession(token, out var s) && s is not null &&
                seenPrincipals.Add(s.PrincipalId))
            {
                result.Add((token, s));
                if (result.Count >= MaxKeyringAccounts) break;
            }
        }
        return result;
    }

    /// <summary>
    /// X-Api-Key wins over Authorization. A Bearer value without either recognised form returns
    /// null, so session tokens are not offered to the key authenticator.
    /// </summary>
    public static string? ExtractApiKeyCandidate(HttpContext ctx)
    {
        // 1. X-Api-Key header
        if (ctx.Request.Headers.TryGetValue("X-Api-Key", out var xApiKey) &&
            !string.IsNullOrWhiteSpace(xApiKey))
            return xApiKey.ToString().Trim();

        // 2. Bearer token -- but NOT a session token.
        //    API keys start with smk_
        var authHeader = ctx.Request.Headers.Authorization.FirstOrDefault();
        if (authHeader is not null && authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            var candidate = authHeader["Bearer ".Length..].Trim();
            // Recognise both classic API keys and per-client app passwords
            if (candidate.StartsWith("smk_", StringComparison.Ordinal) ||
                candidate.Contains(":sm_live_", StringComparison.Ordinal))
                return candidate;
        }

        return null;
    }

    /// <summary>
    /// Keyed by store instance, so each store keeps its own principal map and the map goes away
    /// together with the store. Values are Unix-millisecond expiry times.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<IMailStore, System.Collections.Concurrent.ConcurrentDictionary<Guid, long>> s_ensuredMailboxes = new();
    /// <summary>Collections are bootstrapped on their own cache map so a protocol
    /// session can move from first mailbox creation to default DAV seeding within
    /// one TTL window instead of being stranded by the mailbox-only positive cache.</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<IMailStore, System.Collections.Concurrent.ConcurrentDictionary<Guid, long>> s_ensuredDavCollections = new();
    /// <summary>
    /// 10 * 60 * 1000 = 600,000 ms, which is ten minutes.
    /// </summary>
    private const long DefaultEnsureTtlMs = 10 * 60 * 1000;

    private const int MaxEnsureCacheEntries = 16_384;

    /// <summary>
    /// Evicts expired entries, then trims the oldest quarter when the per-store map is
    /// still at capacity. Keeps memory bounded under many distinct credentials.
    /// </summary>
    private static void EvictEnsureMapIfFull(System.Collections.Concurrent.ConcurrentDictionary<Guid, long> map, long nowMs)
    {
        if (map.Count < MaxEnsureCacheEntries)
        {
            return;
        }

        // ConcurrentDictionary allows removal while enumerating, so entries added concurrently may
        // or may not be visited.
        foreach (var kv in map)
        {
            if (kv.Value <= nowMs)
            {
                map.TryRemove(kv.Key, out _);
            }
        }

        if (map.Count < MaxEnsureCacheEntries)
        {
            return;
        }

        // At the 16,384-entry cap with nothing expired, this removes the 4,096 entries with the
        // earliest expiry times.
        int trim = Math.Max(1, map.Count / 4);
        foreach (var kv in map.OrderBy(static kv => kv.Value).Take(trim))
        {
            map.TryRemove(kv.Key, out _);
        }
    }

    /// <summary>
    /// Idempotent Sent/Drafts/Archive/Trash creation through
    /// <see cref="Evribex.Core.Abstractions.IMailStore.EnsureDefaultMailboxesAsync"/>.
    /// Results are cached per principal + store instance for <see cref="DefaultEnsureTtlMs"/>
    /// (short TTL so renames do not fight cached default names) to avoid repeating
    /// the work on every authenticated request.
    /// </summary>
    public static Task EnsureDefaultMailboxesOnceAsync(
        IMailStore store,
        Guid principalId,
        CancellationToken ct = default)
    {
        long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var map = s_ensuredMailboxes.GetOrCreateValue(store);
        // The fast path returns a completed task without entering the async method. Concurrent
        // requests that arrive before the first store call completes each run the store call
        // themselves.
        if (map.TryGetValue(principalId, out var expiresAtMs) && expiresAtMs > nowMs)
        {
            return Task.CompletedTask;
        }

        return EnsureDefaultMailboxesSlowAsync(store, map, principalId, nowMs, ct);
    }

    private static async Task EnsureDefaultMailboxesSlowAsync(
        IMailStore store,
        System.Collections.Concurrent.ConcurrentDictionary<Guid, long> map,
        Guid principalId,
        long nowMs,
        CancellationToken ct)
    {
        await store.EnsureDefaultMailboxesAsync(principalId, ct).ConfigureAwait(false);
        // Expiry counts from nowMs, which was taken before the await, so a slow store call
        // shortens the effective window. If the store call throws, nothing is cached and the next
        // request retries.
        long expiryMs = nowMs + DefaultEnsureTtlMs;
        EvictEnsureMapIfFull(map, nowMs);
        map[principalId] = expiryMs;
        // For these three store types the DAV cache is marked too.
        // EnsureDefaultDavCollectionsOnceAsync then skips its own store call for this principal
        // for the same window.
        if (store is SqliteMailStore || store is PostgresMailStore || store is SqlServerMailStore)
        {
            var davMap = s_ensuredDavCollections.GetOrCreateValue(store);
            EvictEnsureMapIfFull(davMap, nowMs);
            davMap[principalId] = expiryMs;
        }
    }

    public static Task EnsureDefaultDavCollectionsOnceAsync(IMailStore store,
        Guid principalId, CancellationToken ct = default)
    {
        long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var map = s_ensuredDavCollections.GetOrCreateValue(store);
        if (map.TryGetValue(principalId, out var expiresAtMs) && expiresAtMs > nowMs)
            return Task.CompletedTask;
        return EnsureDefaultDavCollectionsSlowAsync(store, map, principalId, nowMs, ct);
    }

    private static async Task EnsureDefaultDavCollectionsSlowAsync(IMailStore store,
        System.Collections.Concurrent.ConcurrentDictionary<Guid, long> map, Guid principalId,
        long nowMs, CancellationToken ct)
    {
        await store.EnsureDefaultDavCollectionsAsync(principalId, ct).ConfigureAwait(false);
        EvictEnsureMapIfFull(map, nowMs);
        map[principalId] = nowMs + DefaultEnsureTtlMs;
    }

    /// <summary>
    /// Trims an HTTP Basic username given as <c>DOMAIN\user</c> and its two parts. The
    /// <c>DOMAIN\</c> prefix is kept on purpose: IdentitySourceService.ResolveAccountLoginIdentifierAsync
    /// strips it and uses it to pick the domain. The prefix is dropped only when the user part
    /// is an address (contains '@') or the prefix is empty; with an empty user part only the
    /// prefix is returned. A name without a backslash is only trimmed.
    /// </summary>
    public static string NormalizeBasicUser(string raw)
    {
        string user = raw.Trim();
        int slash = user.IndexOf('\\');
        if (slash >= 0)
        {
            string prefix = user.Substring(0, slash).Trim();
            string login = user.Substring(slash + 1).Trim();
            if (login.Length == 0) return prefix;
            if (login.Contains('@') || prefix.Length == 0) return login;
            return prefix + "\\" + login;
        }
        return user;
    }

    private const string PreAuthItemKey = "evribex.preauth";
    private const string BasicAuthItemKey = "evribex.basicauth";

    /// <summary>
    /// Cached per request under PreAuthItemKey; both members are null after a failed attempt.
    /// </summary>
    private sealed record PreAuthResult(Principal? Principal, WebAuthnAndStepUpService.SessionGrant? Session);

    /// <summary>
    /// Header is kept so that only the identical Authorization value reuses the result; Attempted
    /// separates a real attempt from no entry.
    /// </summary>
    private sealed record BasicAuthResult(
        string Header,
        Principal? Principal,
        WebAuthnAndStepUpService.SessionGrant? Session,
        ProtocolAuthResult? ProtocolResult,
        bool Attempted);

    public static bool TryGetBasicAuthAttempt(HttpContext ctx, string basicHeader,
        out ProtocolAuthResult? protocolResult)
    {
        // True only when an attempt for exactly this header string was recorded. protocolResult is
        // null when the header was malformed or the authenticator threw.
        if (ctx.Items.TryGetValue(BasicAuthItemKey, out var v) &&
            v is BasicAuthResult cached &&
            cached.Attempted &&
            string.Equals(cached.Header, basicHeader, StringComparison.Ordinal))
        {
            protocolResult = cached.ProtocolResult;
            return true;
        }
        protocolResult = null;
        return false;
    }

    /// <summary>
    /// Runs <see cref="GetAuthenticatedPrincipalAsync"/> at most once per request.
    /// Middleware (metrics, rate limits) can call this before the endpoint; endpoint
    /// and the authenticated rate-limit partition
    /// reuse the cached result instead of repeating session HMAC + directory lookup.
    /// </summary>
    public static async Task<(Principal?, WebAuthnAndStepUpService.SessionGrant?)> PreAuthenticateAsync(
        HttpContext ctx,
        WebAuthnAndStepUpService authService,
        IMailStore mailStore,
        CancellationToken ct = default)
    {
        var principal = await GetAuthenticatedPrincipalAsync(ctx, authService, mailStore, ct).ConfigureAwait(false);
        // Stored even on failure, so the endpoint reuses the negative result too.
        ctx.Items[PreAuthItemKey] = new PreAuthResult(principal.Item1, principal.Item2);
        return principal;
    }

    public static async Task<(Principal?, WebAuthnAndStepUpService.SessionGrant?)> GetAuthenticatedPrincipalAsync(
        HttpContext ctx,
        WebAuthnAndStepUpService authService,
        IMailStore mailStore,
        CancellationToken ct = default)
    {
        // Returns whatever PreAuthenticateAsync cached, including a failed (null, null), so later
        // callers in the request never re-run authentication.
        if (ctx.Items.TryGetValue(PreAuthItemKey, out var preCached) && preCached is PreAuthResult pre)
            return (pre.Principal, pre.Session);

        // The admin-visible activity row is owned by the area that issued the
        // session.  Explicit scope headers/query strings and the separate admin
        // cookie remain the trusted selectors elsewhere.
        var tracker = ctx.RequestServices?.GetService<SessionActivityService>();
        bool adminActivityArea = SessionActivityService.IsAdminArea(ctx);
        bool adminScoped = IsAdminScopedRequest(ctx);

        var rawToken = ExtractRawToken(ctx);
        if (authService.TryValidateSession(rawToken, out var grant) && grant is not null)
        {
            var sessionPrincipal =
                await ValidateSessionPrincipalAsync(rawToken!, grant, ctx, mailStore, tracker, ct)
                    .ConfigureAwait(false);
            if (sessionPrincipal is not null)
            {
                // Keep the other signed-in keyring sessions alive; in the admin area
                // only those with admin-area access are touched.
                if (tracker is not null && !ctx.Request.Headers.ContainsKey("Authorization"))
                {
                    foreach (var (rawToken2, grant2) in GetValidKeyringSessions(ctx, authService))
                    {
                        // Skips the primary token, which ValidateSessionPrincipalAsync has already
                        // touched.
                        if (!string.Equals(rawToken2, rawToken, StringComparison.Ordinal) &&
                            (!adminActivityArea || AdminRoles.HasAdminAreaAccess(grant2.Role)))
                        {
                            // The Touch result is discarded, so a companion session that fails it
                            // does not affect this request.
                            _ = tracker.Touch(rawToken2, grant2, ctx);
                        }
                    }

                    // A browser “stay signed in” session is represented by a durable
                    // cookie, but its cryptographic lifetime is still bounded.  Renew
                    // the grant once less than half of the stay-signed-in window
                    // remains.  Admin-scoped requests never enter this path.
                    if (!adminScoped && grant.StaySignedIn && !ctx.Response.HasStarted &&
                        tracker.Policy.AllowStaySignedIn)
                    {
                        var stayFor = TimeSpan.FromDays(Math.Clamp(
                            tracker.Policy.StaySignedInDays <= 0 ? 90 : tracker.Policy.StaySignedInDays,
                            1,
                            365));
                        // With StaySignedInDays unset or 0, the window is 90 days and the grant is
                        // reissued once fewer than 45 days remain. A configured 400 is clamped to
                        // 365, so renewal starts below 182.5 days.
                        if (grant.ExpiresAtUtc - DateTimeOffset.UtcNow < TimeSpan.FromTicks(stayFor.Ticks / 2))
                        {
                            // The renewed token keeps the grant's MfaVerified flag and runs for
                            // the full window again.
                            string refreshed = authService.IssueSession(
                                sessionPrincipal,
                                grant.MfaVerified,
                                lifetime: stayFor,
                                staySignedIn: true);
                            // This also rewrites the keyring and admin cookies, going through the
                            // non-admin branch of SetSessionCookie.
                            SetSessionCookie(ctx, refreshed);
                        }
                    }
                }

                return (sessionPrincipal, grant);
            }
        }

        // When the primary session is missing or no longer valid and no explicit
        // credential was sent, consult companion keyring sessions, selecting the
        // first valid grant in the deterministic cookie order.  HTTP Basic remains
        // a completely separate mechanism below.
        if (!ctx.Request.Headers.ContainsKey("Authorization") &&
            !ctx.Request.Query.ContainsKey("access_token"))
        {
            var validGrants = GetValidKeyringSessions(ctx, authService);
            if (!adminScoped)
            {
                foreach (var (cookieRaw, cookieGrant) in validGrants)
                {
                    // The primary token already failed above, so it is not retried.
                    if (string.Equals(cookieRaw, rawToken, StringComparison.Ordinal))
                        continue;
                    var p = await ValidateSessionPrincipalAsync(
                            cookieRaw,
                            cookieGrant,
                            ctx,
                            mailStore,
                            tracker,
                            ct)
                        .ConfigureAwait(false);
                    if (p is not null)
                    {
                        // Progressive promotion: cookies are written one per Set-Cookie response,
                        // so the first response after a new sign-in still carries the old primary
                        // token. Reorder the keyring so this active grant is the snappy primary
                        // on the next document load.
                        if (!ctx.Response.HasStarted)
                        {
                            // The promoted token goes first and the rest keep their relative
                            // order. The admin cookie follows the default preserve rule of
                            // WriteKeyringCookies.
                            var order = validGrants.Select(x => x.RawToken).ToList();
                            order.Remove(cookieRaw);
                            order.Insert(0, cookieRaw);
                            WriteKeyringCookies(ctx, cookieRaw, order);
                        }
                        return (p, cookieGrant);
                    }
                }
            }
            else if (ctx.Request.Cookies.ContainsKey(AdminSessionCookieName))
            {
                // In admin scope, also accept the ordinary mail session cookie as
                // a credential (so an admin signed in via the mail UI is granted
                // admin-scope access without requiring a separate /api/auth login).
                // The MFA gating in ValidateSessionPrincipalAsync still applies to the resulting grant.
                if (!ctx.Response.HasStarted)
                {
                    // Promote: drop the stale admin cookie in this response so a successful mail
                    // login does not stay shadowed by a dead hidden-admin token on later requests.
                    ctx.Response.Cookies.Delete(AdminSessionCookieName, new CookieOptions { Path = "/" });
                }
                // The mail token is used only when it differs from the token already tried.
                // Because the request is admin-scoped, the admin MFA gate in
                // ValidateSessionPrincipalAsync applies to it.
                if (ctx.Request.Cookies.TryGetValue(SessionCookieName, out var mailTok) &&
                    !string.IsNullOrWhiteSpace(mailTok) &&
                    !string.Equals(mailTok.Trim(), rawToken, StringComparison.Ordinal) &&
                    authService.TryValidateSession(mailTok.Trim(), out var mailGrant) && mailGrant is not null)
                {
                    var mailPrincipal = await ValidateSessionPrincipalAsync(
                            mailTok.Trim(),
                            mailGrant,
                            ctx,
                            mailStore,
                            tracker,
                            ct)
                        .ConfigureAwait(false);
                    if (mailPrincipal is not null)
                        return (mailPrincipal, mailGrant);
                }
            }
        }

        // API keys are Bearer tokens too: an admin RBAC role on the key still gates
        // admin-scoped routes, while exact token scopes gate the narrow backup API.

        // Per-request service lookups only on the reachable API-key path.
        var protocolAuth = ctx.RequestServices?.GetService<ProtocolAuthenticator>();
        // Without a registered ProtocolAuthenticator, neither API keys nor Basic are considered.
        if (protocolAuth is null) return (null, null);
        var credentialPolicy = protocolAuth.CredentialPolicy;
        var credentialArea = ClassifyCredentialArea(ctx.Request.Path);

        // API-key and app-password authentication flows through the same
        // ProtocolAuthenticator.AuthenticateApiKeyAsync /
        // AuthenticateCredentialsWithClientAsync entry points the protocol
        // endpoints use. The adapter holds only adapter-specific protocol
        // knowledge; storage of API keys, app passwords, locks, audit, and
        // strict/legacy acceptance all live in the protocol-neutral layer.
        var apiKey = ExtractApiKeyCandidate(ctx);
        if (!string.IsNullOrEmpty(apiKey))
        {
            // On /api/mail any API-key candidate, including an X-Api-Key header, ends
            // authentication here with no principal. Basic is refused on this prefix as well.
            if (ctx.Request.Path.StartsWithSegments("/api/mail", StringComparison.OrdinalIgnoreCase))
                return (null, null); // Bearer session values on /api/mail are session tokens, not API keys

            var result = await protocolAuth.AuthenticateApiKeyAsync(
                apiKey,
                ctx.Connection.RemoteIpAddress,
                ct).ConfigureAwait(false);
            if (result.Succeeded && result.Principal is { IsActive: true } p &&
                p.DeletedAtUtc is null &&
                IsApiKeyCredentialAllowed(credentialArea, result, p, credentialPolicy, ctx))
            {
                // Synthetic grant that is never issued as a token: MfaVerified false, five-minute
                // expiry, not stay-signed-in. It only carries identity, tenant and role back to
                // the caller.
                var fakeGrant = new WebAuthnAndStepUpService.SessionGrant(
                    p.Id, p.TenantId, p.Role, false, DateTimeOffset.UtcNow.AddMinutes(5), false);
                return (p, fakeGrant);
            }
            return (null, null);
        }

        // HTTP Basic credentials flow through the ProtocolAuthenticator pipeline.
        // The adapter only knows how to extract the (username, password) pair
        // from the Authorization header and decide how to label rate-limit /
        // audit events for the calling protocol surface.
        var authHeader = ctx.Request.Headers.Authorization.FirstOrDefault();
        if (ctx.Request.Path.StartsWithSegments("/api/mail", StringComparison.OrdinalIgnoreCase))
            return (null, null);
        if (authHeader is not null && authHeader.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            // Returns before the attempt marker is written, so TryGetBasicAuthAttempt reports no
            // attempt in this case.
            if (credentialArea == CredentialArea.AccountSecurity && !credentialPolicy.AllowLegacyCredentialUse)
                return (null, null);
            // Reuse pre-authentication (middleware may have run Basic auth once already).
            if (ctx.Items.TryGetValue(BasicAuthItemKey, out var cachedBasic) &&
                cachedBasic is BasicAuthResult cb &&
                string.Equals(cb.Header, authHeader, StringComparison.Ordinal))
                return (cb.Principal, cb.Session);

            // Mark the first Basic attempt before any password handling.
            // No retry loop.
            ctx.Items[BasicAuthItemKey] = new BasicAuthResult(
                authHeader, null, null, null, true);

            ProtocolAuthResult? result = null;
            try
            {
                var token = authHeader["Basic ".Length..].Trim();
                // Invalid base64 throws here. That exception, and any thrown by the authenticator
                // below, is swallowed by the catch, which leaves the request unauthenticated with
                // only the attempt marker stored.
                var decoded = Convert.FromBase64String(token);
                var credential = Encoding.UTF8.GetString(decoded);
                var colon = credential.IndexOf(':');
                // The split is at the first colon, so passwords may contain colons. A header with
                // no colon, or with an empty username such as ":secret", never reaches the
                // authenticator.
                if (colon > 0)
                {
                    var user = NormalizeBasicUser(credential[..colon]);
                    var pass = credential[(colon + 1)..];
                    var protocol = ResolveHttpBasicProtocolLabel(ctx.Request.Path.Value);
                    result = await protocolAuth.AuthenticateCredentialsWithClientAsync(
                        user,
                        pass,
                        protocol,
                        ctx.Connection.RemoteIpAddress,
                        ctx.Request.Headers.UserAgent.ToString(),
                        ct).ConfigureAwait(false);
                    ctx.Items[BasicAuthItemKey] = new BasicAuthResult(
                        authHeader, null, null, result, true);
                    if (result.Succeeded && result.Principal is { IsActive: true } principal &&
                        principal.DeletedAtUtc is null &&
                        IsBasicCredentialAllowed(credentialArea, result, principal, credentialPolicy, ctx))
                    {
                        // Same synthetic grant as on the API-key path, except that MfaVerified
                        // reflects whether the authenticator verified a second factor.
                        var fakeGrant = new WebAuthnAndStepUpService.SessionGrant(
                            principal.Id, principal.TenantId, principal.Role,
                            result.SecondFactorVerified, DateTimeOffset.UtcNow.AddMinutes(5), false);
                        ctx.Items[BasicAuthItemKey] = new BasicAuthResult(
                            authHeader, principal, fakeGrant, result, true);
                        return (principal, fakeGrant);
                    }
                }
            }
            catch { /* ignore malformed credential */ }
        }

        return (null, null);
    }

    internal enum CredentialArea { Other, AccountSecurity, Admin, ApiV1, AdminAutomation }

    internal static CredentialArea ClassifyCredentialArea(PathString path)
    {
        // StartsWithSegments matches whole segments only: "/api/auth/login" is AccountSecurity,
        // while "/api/authx" falls to Other.
        if (path.StartsWithSegments("/api/auth", StringComparison.OrdinalIgnoreCase))
            return CredentialArea.AccountSecurity;
        if (path.StartsWithSegments("/api/admin", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWithSegments("/api/compliance", StringComparison.OrdinalIgnoreCase))
            return CredentialArea.Admin;
        if (path.StartsWithSegments("/api/v1", StringComparison.OrdinalIgnoreCase))
            return CredentialArea.ApiV1;
        if (path.StartsWithSegments("/scim", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWithSegments("/metrics", StringComparison.OrdinalIgnoreCase))
            return CredentialArea.AdminAutomation;
        return CredentialArea.Other;
    }

    /// <summary>
    /// API keys are resource-scoped credentials. Their authorization is carried
    /// by the exact token rather than the user's session role: a property-wide key
    /// may be used for /api/v1 calls, while keys with RBAC roles may use their
    /// explicitly allowed admin areas. Anything else is accepted only while the
    /// policy allows legacy credential use, and is then reported.
    /// </summary>
    private static bool IsApiKeyCredentialAllowed(
        CredentialArea area,
        ProtocolAuthResult result,
        Principal principal,
        ICredentialUsePolicy policy,
        HttpContext ctx)
    {
        // Strict only when both the principal type and the authentication method are ApiKey. An
        // app password or user credential on this path is never an exact scope.
        var strictApiKey = principal.Type == PrincipalType.ApiKey &&
            string.Equals(result.AuthenticatedVia, "ApiKey", StringComparison.Ordinal);
        // Admin accepts the three admin-area roles, while AdminAutomation (/scim, /metrics) excludes
        // the read-only ComplianceAuditor. AccountSecurity and Other are never an exact scope.
        var exactScope = strictApiKey && (area switch
        {
            CredentialArea.ApiV1 => true,
            // Admin API keys bypass browser scope (property-wide automation). Do NOT require
            // X-Evribex-Scope here — that header is omitted on /api/v1/* calls and would
            // incorrectly force legacy-credential mode.
            CredentialArea.Admin => principal.Role is AdminRole.TenantAdmin or AdminRole.ServerAdmin or AdminRole.ComplianceAuditor,
            CredentialArea.AdminAutomation => principal.Role is AdminRole.TenantAdmin or
                AdminRole.ServerAdmin,
            _ => false,
        });
        if (exactScope)
            return true;
        // Outside its exact scope, a credential works only while legacy use is allowed, and each
        // such use is reported.
        if (!policy.AllowLegacyCredentialUse)
            return false;
        policy.ReportLegacyUse(
            strictApiKey ? "api-key-outside-scope" : "user-credential-as-api-key",
            principal,
            ctx.Request.Path.Value ?? "http",
            ctx.Connection.RemoteIpAddress);
        return true;
    }

    private static bool IsBasicCredentialAllowed(
        CredentialArea area,
        ProtocolAuthResult result,
        Principal principal,
        ICredentialUsePolicy policy,
        HttpContext ctx)
    {
        // Reached only when legacy use is allowed, because the caller returns earlier for
        // AccountSecurity otherwise. The use is reported before the policy answer is returned.
        if (area == CredentialArea.AccountSecurity)
        {
            policy.ReportLegacyUse("basic-on-account-security-api",
                principal, ctx.Request.Path.Value ?? "/api/auth", ctx.Connection.RemoteIpAddress);
            return policy.AllowLegacyCredentialUse;
        }
        // Every successful Basic credential is accepted outside /api/admin and /api/compliance,
        // including on /api/v1, /scim and /metrics.
        if (area != CredentialArea.Admin) return true;
        // Credentials authenticated any other way, such as app passwords, fail this test and reach
        // the admin API only as reported legacy use.
        bool method = result.AuthenticatedVia is "Password" or "Directory";
        // Password/directory Basic credentials of principals with an admin role also
        // need a verified second factor when the session policy requires admin MFA.
        bool mfaMissing = !result.SecondFactorVerified && principal.Role != AdminRole.None &&
            ctx.RequestServices?.GetService<SessionActivityService>()?.Policy?.RequireAdminMfa == true;
        bool allowed = method && !mfaMissing;
        if (allowed) return true;
        if (!policy.AllowLegacyCredentialUse) return false;
        policy.ReportLegacyUse(
            method ? "basic-admin-without-mfa" : "app-password-on-admin-api",
            principal, ctx.Request.Path.Value ?? "/api/admin", ctx.Connection.RemoteIpAddress);
        return true;
    }

    private static string ResolveHttpBasicProtocolLabel(string? rawPath)
    {
        if (string.IsNullOrEmpty(rawPath)) return "http-api";
        // The specific DAV prefixes are tested before the generic /dav check, so calendar and
        // address-book traffic gets its own label. These are plain string prefixes.
        if (rawPath.StartsWith("/Microsoft-Server-ActiveSync", StringComparison.OrdinalIgnoreCase))
            return "activesync";
        if (rawPath.StartsWith("/dav/calendars", StringComparison.OrdinalIgnoreCase) ||
            rawPath.StartsWith("/.well-known/caldav", StringComparison.OrdinalIgnoreCase))
            return "caldav";
        if (rawPath.StartsWith("/dav/addressbooks", StringComparison.OrdinalIgnoreCase) ||
            rawPath.StartsWith("/.well-known/carddav", StringComparison.OrdinalIgnoreCase))
            return "carddav";
        if (rawPath.Equals("/dav", StringComparison.OrdinalIgnoreCase) ||
            rawPath.StartsWith("/dav/", StringComparison.OrdinalIgnoreCase))
            return "webdav";
        if (rawPath.StartsWith("/jmap", StringComparison.OrdinalIgnoreCase) ||
            rawPath.StartsWith("/.well-known/jmap", StringComparison.OrdinalIgnoreCase))
            return "jmap";
        if (rawPath.StartsWith("/autodiscover", StringComparison.OrdinalIgnoreCase))
            return "autodiscover";
        if (rawPath.StartsWith("/scim", StringComparison.OrdinalIgnoreCase)) return "scim";
        if (rawPath.StartsWith("/EWS", StringComparison.OrdinalIgnoreCase)) return "ews";
        if (rawPath.StartsWith("/mapi", StringComparison.OrdinalIgnoreCase)) return "mapi";
        return "http-api";
    }

    /// <summary>
    /// Returns the principal for a given validated session, or null if the principal is inactive.
    /// </summary>
    private static async Task<Principal?> ValidateSessionPrincipalAsync(
        string rawToken,
        WebAuthnAndStepUpService.SessionGrant grant,
        HttpContext ctx,
        IMailStore mailStore,
        SessionActivityService? tracker,
        CancellationToken ct)
    {
        // Checks run in order: existence and activity, then the license ceiling, then Touch, then
        // MFA. A session the tracker no longer accepts is rejected even though its token
        // validated.
        var principal = await mailStore.GetPrincipalByIdAsync(grant.PrincipalId, ct).ConfigureAwait(false);
        if (principal is null || !principal.IsActive || principal.DeletedAtUtc is not null)
            return null;
        if (!await mailStore.IsPrincipalWithinLicenseCeilingAsync(principal, ct).ConfigureAwait(false))
            return null;
        // Touch runs before the MFA gate, so an admin-scoped request withheld for missing step-up
        // still records activity.
        if (tracker is not null && !tracker.Touch(rawToken, grant, ctx))
            return null;
        if (tracker is not null && tracker.Policy?.RequireAdminMfa == true &&
            IsAdminScopedRequest(ctx) &&
            AdminRoles.HasAdminAreaAccess(principal.Role) &&
            !grant.MfaVerified)
        {
            // This request is admin-scoped, explicitly, and opened an admin
            // session without the extra factor.  Mail-scoped requests by the
            // same Administrator remain usable; only the management cookie and
            // API surface are withheld until step-up is completed.
            if (!ctx.Request.Path.StartsWithSegments("/api/auth", StringComparison.OrdinalIgnoreCase))
                return null;
        }
        return principal;
    }

    /// <summary>
    /// Writes the session token as an HttpOnly cookie.
    /// HttpOnly prevents JS access (XSS defence); SameSite=Strict
    /// blocks cross-origin requests (CSRF defence).
    /// The client simply sends cookies with every request -- no JS token management needed.
    /// </summary>
    public static void SetSessionCookie(HttpContext ctx, string rawToken,
        bool? adminScopeOverride = null)
    {
        // Legacy single-cookie contract remains; also promote the new token into
        // the keyring cookie (keeping others) so switching back to an
        // already-signed-in account never needs a new login.
        var authService = ctx.RequestServices?.GetService<WebAuthnAndStepUpService>();
        bool adminScoped = adminScopeOverride ?? IsAdminScopedRequest(ctx);
        if (authService is not null && authService.TryValidateSession(rawToken, out var newGrant) && newGrant is not null)
        {
            var validGrants = GetValidKeyringSessions(ctx, authService);
            var tokens = new List<string>(MaxKeyringAccounts) { rawToken };
            foreach (var (existingRaw, grant) in validGrants)
            {
                // Older tokens of the same principal are dropped so each account appears once,
                // with the new token first, up to eight in all.
                if (grant.PrincipalId == newGrant.PrincipalId) continue;
                tokens.Add(existingRaw);
                if (tokens.Count >= MaxKeyringAccounts) break;
            }
            string? currentMailTok = ctx.Request.Cookies.TryGetValue(SessionCookieName, out var m) &&
                                    !string.IsNullOrWhiteSpace(m) ? m.Trim() : null;
            string? currentAdminTok = ctx.Request.Cookies.TryGetValue(AdminSessionCookieName, out var a) &&
                                     !string.IsNullOrWhiteSpace(a) ? a.Trim() : null;

            if (adminScoped)
            {
                // Logging in FROM the admin area while a valid mail session of another
                // principal exists: keep that mail session untouched and write the new
                // token as the admin cookie.  Otherwise the new token becomes the mail
                // session as well.
                bool separateMailSession = currentMailTok != null &&
                    validGrants.Any(x => string.Equals(x.RawToken, currentMailTok, StringComparison.Ordinal)
                        && x.Grant.PrincipalId != newGrant.PrincipalId);
                // The mail cookie keeps another principal's valid session. Otherwise the new admin
                // token also becomes the mail session.
                string effectiveMail = separateMailSession ? currentMailTok! : rawToken;
                WriteKeyringCookies(ctx, effectiveMail, tokens, rawToken, false);
            }
            else
            {
                string? activeAdmin = null;
                // With no admin cookie at all, the default preserve flag applies and there is
                // nothing to keep.
                bool preserveAdmin = true;
                if (currentAdminTok != null)
                {
                    var adminEntry = validGrants.FirstOrDefault(x =>
                        string.Equals(x.RawToken, currentAdminTok, StringComparison.Ordinal));
                    // FirstOrDefault on a list of value tuples yields (null, null) when nothing
                    // matches, hence the RawToken test.
                    if (!string.IsNullOrEmpty(adminEntry.RawToken))
                    {
                        // A valid admin cookie of the same principal is replaced by the new token.
                        // Another principal's valid admin cookie stays.
                        activeAdmin = adminEntry.Grant!.PrincipalId == newGrant.PrincipalId
                            ? rawToken
                            : currentAdminTok;
                        preserveAdmin = false;
                    }
                    else
                    {
                        // An admin cookie that no longer validates is deleted.
                        preserveAdmin = false;
                    }
                }
                WriteKeyringCookies(ctx, rawToken, tokens, activeAdmin,
                    preserveExistingAdminCookie: preserveAdmin);
            }
        }
        else
        {
            // The token could not be validated here: keep the existing keyring
            // tokens after the new one.
            var tokens = new List<string>(MaxKeyringAccounts) { rawToken };
            foreach (var t in ExtractKeyringTokens(ctx))
            {
                if (string.Equals(t, rawToken, StringComparison.Ordinal)) continue;
                tokens.Add(t);
                if (tokens.Count >= MaxKeyringAccounts) break;
            }
            if (adminScoped)
            {
                string effectiveMail = ctx.Request.Cookies.TryGetValue(SessionCookieName, out var m) &&
                                       !string.IsNullOrWhiteSpace(m) ? m.Trim() : rawToken;
                WriteKeyringCookies(ctx, effectiveMail, tokens, rawToken, false);
            }
            else
            {
                WriteKeyringCookies(ctx, rawToken, tokens, null,
                    preserveExistingAdminCookie: true);
            }
        }
    }

    /// <summary>
    /// Rewrites the canonical session cookies from a complete ordered token list.
    /// The active token is also the primary cookie for old endpoints.  An existing
    /// admin cookie is kept only when it is still part of the keyring.  Admin automation
    /// can write only the dedicated admin cookie; mail routes continue to ignore it.
    /// </summary>
    public static void WriteKeyringCookies(
        HttpContext ctx,
        string? activeRawToken,
        IEnumerable<string> keyringTokens,
        string? activeAdminToken = null,
        bool preserveExistingAdminCookie = true)
    {
        // This wider set, which includes the active and admin tokens, only feeds the cookie
        // lifetime. The keyring cookie itself is built from keyringTokens alone.
        var tokens = (keyringTokens ?? Array.Empty<string>())
            .Append(activeRawToken ?? string.Empty)
            .Append(activeAdminToken ?? string.Empty)
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => t.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // Keep attribute expiry aligned with the longest valid grant so the browser
        // stops offering cookies after the cryptographic inactivity window (no fixed 12h).
        var cookieOpts = BuildCookieOptions(ctx, tokens);
        if (!string.IsNullOrWhiteSpace(activeRawToken))
        {
            ctx.Response.Cookies.Append(SessionCookieName, activeRawToken.Trim(), cookieOpts);
        }
        else
        {
            // The path must match the "/" used when writing, or the browser keeps the cookie.
            ctx.Response.Cookies.Delete(SessionCookieName, new CookieOptions { Path = "/" });
        }

        // The active token is not added here, so it appears in the keyring cookie only if the
        // caller listed it. The list is capped at eight after trimming and de-duplication.
        var limitedKeyring = (keyringTokens ?? Array.Empty<string>())
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => t.Trim())
            .Distinct(StringComparer.Ordinal)
            .Take(MaxKeyringAccounts)
            .ToArray();
        if (!string.IsNullOrWhiteSpace(activeAdminToken))
        {
            ctx.Response.Cookies.Append(AdminSessionCookieName, activeAdminToken.Trim(), cookieOpts);
        }
        else if (!preserveExistingAdminCookie)
        {
            ctx.Response.Cookies.Delete(AdminSessionCookieName, new CookieOptions { Path = "/" });
        }
        else if (ctx.Request.Cookies.TryGetValue(AdminSessionCookieName, out var existingAdmin) &&
                 !string.IsNullOrWhiteSpace(existingAdmin) &&
                 !limitedKeyring.Contains(existingAdmin.Trim(), StringComparer.Ordinal))
        {
            ctx.Response.Cookies.Delete(AdminSessionCookieName, new CookieOptions { Path = "/" });
        }

        if (limitedKeyring.Length > 0)
        {
            ctx.Response.Cookies.Append(AccountKeyringCookieName,
                string.Join(KeyringDelimiter, limitedKeyring), cookieOpts);
        }
        else
        {
            ctx.Response.Cookies.Delete(AccountKeyringCookieName, new CookieOptions { Path = "/" });
        }
    }

    /// <summary>
    /// Removes the session cookie (used by the logout endpoint).
    /// Deletion instructs the browser to send an expired cookie,
    /// which it discards automatically.
    /// </summary>
    public static void ClearSessionCookie(HttpContext ctx)
    {
        // Path "/" matches the writing options, so all three cookies are removed together.
        ctx.Response.Cookies.Delete(SessionCookieName,
            new CookieOptions { Path = "/" });
        ctx.Response.Cookies.Delete(AdminSessionCookieName,
            new CookieOptions { Path = "/" });
        ctx.Response.Cookies.Delete(AccountKeyringCookieName,
            new CookieOptions { Path = "/" });
    }

    /// <summary>
    /// Defense in depth for cookie-authenticated mutations.  SameSite=Strict is the
    /// primary control; this guard also rejects cross-site browser requests that can
    /// deliver the cookie.  API-key / Bearer callers are unaffected.  Safe methods
    /// (GET, HEAD, OPTIONS, TRACE) are always allowed.
    /// </summary>
    public static bool ValidateSameOriginForCookieMutation(HttpContext ctx)
    {
        var method = ctx.Request.Method;
        if (HttpMethods.IsGet(method) || HttpMethods.IsHead(method) ||
            HttpMethods.IsOptions(method) || HttpMethods.IsTrace(method))
            return true;

        // JMAP and SCIM are Bearer-only surfaces. If an ambient session cookie is
        // present without explicit credentials, only a strictly same-origin request
        // may proceed.
        bool cookieOnlyAutomationOrDav = ctx.Request.Path.StartsWithSegments("/jmap", StringComparison.OrdinalIgnoreCase) ||
                               ctx.Request.Path.StartsWithSegments("/scim", StringComparison.OrdinalIgnoreCase);
        // On /jmap and /scim, a cookie-only request needs strict same-origin proof. Requests with
        // explicit credentials or without a session cookie pass.
        if (cookieOnlyAutomationOrDav)
        {
            return !UsesSessionCookieWithoutExplicitCredentials(ctx) ||
                IsStrictSameOriginRequest(ctx, requireOriginOrPreflight: true);
        }

        // Cookie-only policy applies to the API surface. Exempt routes keep their
        // bespoke checks (public unblock path, public shares, OIDC) instead of
        // being double-scanned here before a request body is bound.
        if (!ctx.Request.Path.StartsWithSegments("/api", StringComparison.OrdinalIgnoreCase) ||
            ctx.Request.Path.StartsWithSegments("/api/public", StringComparison.OrdinalIgnoreCase) ||
            ctx.Request.Path.StartsWithSegments("/api/secureshare/public", StringComparison.OrdinalIgnoreCase) ||
            ctx.Request.Path.StartsWithSegments("/api/unblock", StringComparison.OrdinalIgnoreCase) ||
            ctx.Request.Path.StartsWithSegments("/api/auth/oidc", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Bearer/API-key requests are not ambient browser credentials.
        if (ctx.Request.Headers.ContainsKey("Authorization") ||
            ctx.Request.Headers.ContainsKey("X-Api-Key"))
        {
            return true;
        }

        if (!ctx.Request.Cookies.ContainsKey(SessionCookieName) &&
            !ctx.Request.Cookies.ContainsKey(AdminSessionCookieName))
            return true;

        // Preserve historical behavior when the browser omits attribution, but reject
        // explicit cross-site attempts. Fetch Metadata is supplied by all modern
        // browsers; non-browser callers who can set it are outside the CSRF model.
        if (ctx.Request.Headers.TryGetValue("Sec-Fetch-Site", out var site) &&
            string.Equals(site.ToString().Trim(), "cross-site", StringComparison.OrdinalIgnoreCase))
            return false;

        if (ctx.Request.Headers.TryGetValue("Origin", out var originHeader))
        {
            var origin = originHeader.ToString().Trim();
            // An empty Origin, or the literal "null", is treated as absent and allowed. The host
            // comparison ignores scheme and port.
            if (!string.IsNullOrEmpty(origin) && !string.Equals(origin, "null", StringComparison.OrdinalIgnoreCase))
            {
                if (!Uri.TryCreate(origin, UriKind.Absolute, out var originUri))
                    return false;
                var expectedHost = ctx.Request.Host.Host;
                // When the request carries no Host, no comparison is made.
                if (!string.IsNullOrEmpty(expectedHost) &&
                    !string.Equals(originUri.Host, expectedHost, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// True when the browser would attach an ambient mail/admin session cookie and
    /// the caller did not explicitly authenticate with Authorization or X-Api-Key.
    /// </summary>
    public static bool UsesSessionCookieWithoutExplicitCredentials(HttpContext ctx)
    {
        if (ctx.Request.Headers.ContainsKey("Authorization") ||
            ctx.Request.Headers.ContainsKey("X-Api-Key"))
        {
            return false;
        }

        return ctx.Request.Cookies.ContainsKey(SessionCookieName) ||
               ctx.Request.Cookies.ContainsKey(AdminSessionCookieName);
    }

    /// <summary>
    /// Strict Fetch-Metadata / Origin check for requests authenticated only by an
    /// ambient session cookie. Without an Origin header, a request is accepted only
    /// when <paramref name="requireOriginOrPreflight"/> is false or its content type
    /// cannot be sent by a simple cross-site form.
    /// </summary>
    public static bool IsStrictSameOriginRequest(HttpContext ctx, bool requireOriginOrPreflight)
    {
        // Only "same-origin" and "none" pass here, so "same-site" is rejected. A missing header
        // moves on to the Origin test.
        if (ctx.Request.Headers.TryGetValue("Sec-Fetch-Site", out var site))
        {
            var value = site.ToString().Trim();
            if (!string.Equals(value, "same-origin", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(value, "none", StringComparison.OrdinalIgnoreCase))
                return false;
        }

        var originRaw = ctx.Request.Headers.Origin.ToString().Trim();
        if (originRaw.Length > 0)
        {
            if (!Uri.TryCreate(originRaw, UriKind.Absolute, out var originUri))
                return false;
            var expectedHost = ctx.Request.Host.Host;
            // Unlike the lenient check, an empty request Host fails whenever Origin is present.
            return !string.IsNullOrEmpty(expectedHost) &&
                   string.Equals(originUri.Host, expectedHost, StringComparison.OrdinalIgnoreCase);
        }

        if (!requireOriginOrPreflight)
            return true;

        // "application/json; charset=utf-8" reduces to "application/json" and passes. A missing
        // content type, text/plain or either form type fails, since a plain cross-site form can
        // send those without a preflight.
        var contentType = ctx.Request.ContentType ?? string.Empty;
        var semi = contentType.IndexOf(';');
        var mediaType = (semi >= 0 ? contentType[..semi] : contentType).Trim();
        return mediaType.Length > 0 &&
               !mediaType.Equals("text/plain", StringComparison.OrdinalIgnoreCase) &&
               !mediaType.Equals("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase) &&
               !mediaType.Equals("multipart/form-data", StringComparison.OrdinalIgnoreCase);
    }

    private static CookieOptions BuildCookieOptions(HttpContext ctx, IReadOnlyList<string>? candidateTokens = null)
    {
        // Browser cookie max-age follows the role's configured session window
        // (12h when no policy is available).
        var tracker = ctx.RequestServices?.GetService<SessionActivityService>();
        var authService = ctx.RequestServices?.GetService<WebAuthnAndStepUpService>();
        // StandardSessionHours of 0 or less means 12. Other values are clamped to 1..720 hours, so
        // 1000 becomes 30 days.
        int policyHours = tracker is null
            ? 12
            : Math.Clamp(tracker.Policy.StandardSessionHours <= 0 ? 12 : tracker.Policy.StandardSessionHours, 1, 720);
        var maxAge = TimeSpan.FromHours(policyHours);
        if (authService is not null && candidateTokens is { Count: > 0 })
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            var horizon = TimeSpan.Zero;
            foreach (var tok in candidateTokens)
            {
                if (!authService.TryValidateSession(tok, out var grant) || grant is null)
                    continue;
                var remaining = grant.ExpiresAtUtc - now;
                if (remaining > horizon)
                    horizon = remaining; // longest still-valid session in this browser profile
            }

            // If the longest valid grant has 3 minutes left, max-age is 5 minutes; 400 days
            // becomes 366. With no valid token, the policy hours stay.
            if (horizon > TimeSpan.Zero)
            {
                // Align with the longest valid grant, bounded to between 5 minutes and 366 days.
                maxAge = horizon > TimeSpan.FromDays(366) ? TimeSpan.FromDays(366) :
                    horizon < TimeSpan.FromMinutes(5) ? TimeSpan.FromMinutes(5) : horizon;
            }
        }

        return new CookieOptions
        {
            // HttpOnly: script cannot read the token via document.cookie.
            HttpOnly = true,
            // Secure when the request arrived over HTTPS; plain-HTTP deployments
            // still get an HttpOnly cookie.
            Secure = ctx.Request.IsHttps,
            // Strict: cookie is not sent on cross-site requests (CSRF protection).
            SameSite = SameSiteMode.Strict,
            Path = "/",
            MaxAge = maxAge,
        };
    }
}
