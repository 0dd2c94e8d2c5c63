using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;

namespace Evribex.Server.Services.Identity;

/// <summary>
/// Checks the password of an account that is bound to an external identity source. Directory (LDAP)
/// accounts are verified by binding as the user, OIDC accounts never accept a local password, and all
/// other accounts follow the per-domain login policy.
/// </summary>
/// <remarks>
/// <para>Two mechanisms keep the load on the directory down:</para>
/// <list type="bullet">
///   <item><description>Throttling runs <b>before</b> the bind (<c>MaxFailuresPerAccount</c> per account,
///   a fixed limit per remote address), so a password spray is answered from memory without touching
///   the domain controllers.</description></item>
///   <item><description><b>Positive authentications are cached</b> per principal, and failures deliberately
///   are not. Clients that log in once per command are answered from the cache. It is opt-in per source,
///   capped at 240 minutes, keyed by a restart-random secret rather than the raw password, and dropped
///   on a failed attempt and on reset.</description></item>
/// </list>
/// <para>A directory error is logged as a warning without any secret; an unreachable directory also
/// raises a server event.</para>
/// </remarks>
public sealed class IdentityCredentialVerifier : IExternalCredentialVerifier
{
    // Per-address failure window. It is fixed and independent of the operator's lockout duration, so an
    // address that may later belong to someone else is never blocked for long.
    private static readonly TimeSpan IpWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Twenty failures inside one IpWindow refuse further attempts from that address, whatever the
    /// account. Loopback is never counted.
    /// </summary>
    private const int MaxIpFailures = 20;
    private const int MaxTrackedKeys = 50_000;

    private readonly IdentitySourceService identity;
    private readonly ILdapConnector connector;
    private readonly IMailStore store;
    private readonly IMailEventBus eventBus;
    private readonly ILogger<IdentityCredentialVerifier> logger;
    private readonly SessionActivityService? sessionActivity;

    // Cache of positive authentications. The plaintext is never stored — the secret is a per-process
    // random key, and the stored tag is a keyed hash. See Tag.
    private readonly byte[] _cacheKey = RandomNumberGenerator.GetBytes(32);
    /// <summary>
    /// There is one entry per principal; a later successful password overwrites the earlier tag.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, (byte[] Tag, DateTimeOffset Expires)> _authCache = new();
    /// <summary>
    /// This map holds both account and address counters. The a: and i: prefixes keep the two key
    /// spaces apart.
    /// </summary>
    private readonly ConcurrentDictionary<string, (int Count, DateTimeOffset WindowEnd)> _failures = new(StringComparer.Ordinal);

    public IdentityCredentialVerifier(IdentitySourceService identity, ILdapConnector connector, IMailStore store,
        IMailEventBus eventBus, ILogger<IdentityCredentialVerifier> logger, SessionActivityService? sessionActivity = null)
    {
        this.identity = identity;
        this.connector = connector;
        this.store = store;
        this.eventBus = eventBus;
        this.logger = logger;
        this.sessionActivity = sessionActivity;
    }

    public async Task<ExternalCredentialOutcome> VerifyPasswordAsync(Principal principal, string password,
        string? scope, IPAddress? remoteIp, CancellationToken ct = default)
    {
        // Only "web", in any letter case, selects the web policy. Any other scope, including null,
        // follows the protocol policy.
        var inSecondPerimeter = string.Equals(scope, "web", StringComparison.OrdinalIgnoreCase);
        var (link, source) = identity.Resolve(principal.Id);
        // A disabled or unresolved source falls through to the domain policy, as does an LDAP
        // source without settings.
        if (link != null && source != null && source.Enabled)
        {
            if (source.Kind == IdentitySourceKinds.Ldap && source.Ldap != null)
                return await VerifyLdapAsync(principal, link, source, password, remoteIp, ct).ConfigureAwait(false);

            // OIDC accounts sign in through the provider; a locally stored secret is never accepted for them.
            if (source.Kind == IdentitySourceKinds.Oidc) return ExternalCredentialOutcome.Unsupported;
        }

        // A principal Evribex knows nothing else about can always be authenticated locally.
        if (link == null && principal.Role == AdminRole.ServerAdmin)
            return ExternalCredentialOutcome.NotApplicable;

        var policy = identity.GetDomainPolicy(principal.DomainId);
        return inSecondPerimeter
            ? policy.AllowLocalPasswordWeb
                ? ExternalCredentialOutcome.NotApplicable
                : ExternalCredentialOutcome.Unsupported
            : policy.AllowLocalPasswordProtocols
                ? ExternalCredentialOutcome.NotApplicable
                : ExternalCredentialOutcome.Unsupported;
    }

    public bool IsPasswordAuthAllowed(Principal principal, string scope)
    {
        var normalized = AuthProtocols.Normalize(scope);
        // A scope that Normalize does not recognise is never refused here.
        if (normalized == null) return true;

        var policy = identity.GetDomainPolicy(principal.DomainId);
        // The match is ordinal, so the list must hold the normalized protocol names.
        if (policy.ModernAuthOnlyProtocols.Count == 0
            || !policy.ModernAuthOnlyProtocols.Contains(normalized, StringComparer.Ordinal))
            return true;

        // Directory accounts use OAuth or nothing, everywhere. Local postmaster accounts with no
        // directory identity can still fall back to the local password.
        return identity.GetLink(principal.Id) == null && principal.Role == AdminRole.ServerAdmin;
    }

    public bool IsEmailLoginAllowed(Principal principal)
    {
        // Without session activity, e-mail login is always allowed.
        var serverDisabled = sessionActivity != null && !sessionActivity.Policy.AllowEmailLogin;
        return !serverDisabled || identity.IsEmailLoginExempt(principal);
    }

    public Task<Principal?> ResolveLoginNameAsync(string loginName, CancellationToken ct = default)
    {
        return identity.ResolveAccountLoginIdentifierAsync(loginName, sessionActivity?.Policy, store, ct);
    }

    private async Task<ExternalCredentialOutcome> VerifyLdapAsync(Principal principal, PrincipalIdentityLink link,
        IdentitySource source, string password, IPAddress? ip, CancellationToken ct)
    {
        var settings = source.Ldap!;
        // This runs before throttling, so an unacceptable password neither reaches the directory
        // nor counts as a failure.
        if (!CredentialGuard.IsAcceptablePassword(password)) return ExternalCredentialOutcome.Rejected;

        var accountKey = "a:" + principal.Id.ToString("N");
        var ipKey = ip is { } addr && !IPAddress.IsLoopback(addr)
            ? "i:" + (addr.IsIPv4MappedToIPv6 ? addr.MapToIPv4() : addr)
            : null;
        // Out-of-range settings are clamped, not rejected. A limit of 0 becomes 1; a lockout of 0
        // becomes 1 minute and one of 5000 becomes 1440.
        var maxAccountFailures = Math.Clamp(settings.MaxFailuresPerAccount, 1, 100);
        var lockWindow = TimeSpan.FromMinutes(Math.Clamp(settings.LockoutMinutes, 1, 24 * 60));

        // A refused attempt records no failure, so retries during a lockout do not extend its
        // window.
        if (IsThrottled(accountKey, maxAccountFailures) || ipKey is not null && IsThrottled(ipKey, MaxIpFailures))
        {
            eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "IdentityThrottled",
                $"Sign-in for {principal.Name} refused before the directory bind (too many failures).", principal.TenantId));
            return ExternalCredentialOutcome.Throttled;
        }

        var cacheTag = Tag(principal.Id, link.ExternalId, password);
        // The cache is read only after the throttle check, so a throttled account is refused even
        // when its cached tag matches. Setting AuthCacheMinutes to zero ignores existing entries
        // at once.
        if (settings.AuthCacheMinutes > 0 && _authCache.TryGetValue(principal.Id, out var cached)
            && cached.Expires > DateTimeOffset.UtcNow && CryptographicOperations.FixedTimeEquals(cached.Tag, cacheTag))
            return ExternalCredentialOutcome.Verified;

        // This is fetched outside the try, so a failure here is not mapped to
        // DirectoryUnavailable.
        var bindPassword = await identity.GetBindPasswordAsync(source, ct).ConfigureAwait(false);
        try
        {
            // BindAsUser is synchronous, and the token only stops it before it starts.
            var outcome = await Task.Run(() => BindAsUser(settings, link, bindPassword, password), ct).ConfigureAwait(false);
            if (outcome == ExternalCredentialOutcome.Verified)
            {
                Clear(accountKey);
                if (ipKey is not null) Clear(ipKey);
                if (settings.AuthCacheMinutes > 0)
                {
                    // Past the cap the whole cache is dropped, and those principals simply bind
                    // again.
                    if (_authCache.Count > MaxTrackedKeys) _authCache.Clear();
                    // A configured 600 minutes is cut to 240.
                    _authCache[principal.Id] = (cacheTag, DateTimeOffset.UtcNow.AddMinutes(Math.Min(settings.AuthCacheMinutes, 240)));
                }
                return outcome;
            }

            // Only a completed bind that did not verify counts as a failure. Directory exceptions
            // are caught below without recording one, so an outage never locks accounts.
            RecordFailure(accountKey, lockWindow);
            if (ipKey is not null) RecordFailure(ipKey, IpWindow);
            // A failed attempt also drops the principal's cached success, so even the earlier
            // password must bind again.
            _authCache.TryRemove(principal.Id, out _);
            return outcome;
        }
        catch (LdapUnavailableException ex)
        {
            logger.LogWarning("LDAP sign-in for {User} via {Source}: {Error}", principal.Name, source.Name, ex.Message);
            eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "IdentitySourceUnavailable",
                $"{source.Name}: {ex.Message}", source.TenantId));
            return ExternalCredentialOutcome.DirectoryUnavailable;
        }
        catch (LdapDirectoryException ex)
        {
            logger.LogWarning("LDAP sign-in for {User} via {Source} failed: {Error}", principal.Name, source.Name, ex.Message);
            // Unlike an unreachable directory, this raises no server event.
            return ExternalCredentialOutcome.DirectoryUnavailable;
        }
    }

    /// <summary>
    /// Binds as the user's own DN, which tests the password. The DN is looked up with the service
    /// account when one is configured, otherwise the DN captured at the last sync is used.
    /// </summary>
    private ExternalCredentialOutcome BindAsUser(LdapSourceSettings settings, PrincipalIdentityLink link,
        string? bindPassword, string password)
    {
        var template = LdapTemplates.Get(settings.Template);
        string userDn;
        string? serverAddress = null;
        // The service account is used only when both its DN and its password are present.
        // Otherwise the DN captured at the last sync is bound.
        if (!string.IsNullOrWhiteSpace(settings.BindDn) && !string.IsNullOrEmpty(bindPassword))
        {
            ILdapSession service;
            try
            {
                service = connector.Connect(settings, settings.BindDn, bindPassword);
            }
            catch (LdapInvalidCredentialsException ex)
            {
                // A rejected service account is turned into a directory error. It surfaces as
                // DirectoryUnavailable and is never counted against the user.
                throw new LdapDirectoryException("Service account bind rejected: " + ex.Message, ex);
            }

            using (service)
            {
                // This address is handed to the user bind below, together with the DN found here.
                serverAddress = service.Server;
                var filter = LdapFilter.AndAll(template.UserObjectFilter, LdapTemplates.IdFilter(template, link.ExternalId));
                // Search every base the source covers, not just the root: accounts that live under an
                // OU outside the root would otherwise resolve to nothing and refuse to sign in.
                var bases = settings.UserSearchBases.Count > 0 ? settings.UserSearchBases : [settings.BaseDn];
                LdapEntry? found = null;
                foreach (var searchBase in bases)
                {
                    // The first base holding a match wins, so the order of UserSearchBases decides
                    // between duplicates. Only the first returned entry is used.
                    found = service.Search(searchBase, filter, ["distinguishedName", template.IdAttribute], 2).FirstOrDefault();
                    if (found != null) break;
                }
                // An unresolvable account is Rejected, which the caller counts as a failure.
                if (found == null) return ExternalCredentialOutcome.Rejected;
                userDn = found.DistinguishedName;
            }
        }
        else if (!string.IsNullOrWhiteSpace(link.ExternalDn))
        {
            // Anonymous directory: fall back to the DN captured at the last sync.
            userDn = link.ExternalDn;
        }
        else
        {
            return ExternalCredentialOutcome.Rejected;
        }

        try
        {
            // The session is opened and disposed at once; a successful connect is the proof. Any
            // exception other than invalid credentials propagates to the caller.
            using (connector.Connect(settings, userDn, password, serverAddress)) { }
            return ExternalCredentialOutcome.Verified;
        }
        catch (LdapInvalidCredentialsException)
        {
            return ExternalCredentialOutcome.Rejected;
        }
    }

    private byte[] Tag(Guid principalId, string externalId, string password)
    {
        // The key is random per process, so every cached entry stops matching after a restart.
        using var hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, _cacheKey);
        hmac.AppendData(principalId.ToByteArray());
        hmac.AppendData(Encoding.UTF8.GetBytes(externalId));
        // A zero byte between id and password keeps the boundary fixed, so id "ab" with "c" and id
        // "a" with "bc" give different tags. The tag also covers ExternalId, so relinking to
        // another directory object invalidates the entry.
        hmac.AppendData(new byte[] { 0 });
        hmac.AppendData(Encoding.UTF8.GetBytes(password));
        return hmac.GetHashAndReset();
    }

    /// <summary>
    /// A stale entry whose window has ended never throttles. With max 5, the sixth attempt inside
    /// the window is refused.
    /// </summary>
    private bool IsThrottled(string key, int max) =>
        _failures.TryGetValue(key, out var entry) && entry.WindowEnd > DateTimeOffset.UtcNow && entry.Count >= max;

    private void RecordFailure(string key, TimeSpan window)
    {
        var now = DateTimeOffset.UtcNow;

        // Bound the map: once the cap is hit, drop windows that have already passed.
        if (_failures.Count > MaxTrackedKeys)
            foreach (var stale in _failures)
                if (stale.Value.WindowEnd <= now) _failures.TryRemove(stale.Key, out _);

        // This is a fixed window, not a sliding one. An expired entry restarts at 1; otherwise the
        // count grows while the end stays put. With a 15-minute lockout, failures at minute 0 and
        // minute 14 both fall in one window ending at minute 15.
        _failures.AddOrUpdate(key,
            _ => (1, now.Add(window)),
            (_, prev) => prev.WindowEnd <= now ? (1, now.Add(window)) : (prev.Count + 1, prev.WindowEnd));
    }

    private void Clear(string key) => _failures.TryRemove(key, out _);

    /// <summary>Clears the account throttling and the credential cache for one principal, so a cached
    /// "valid" never outlives the password that proved it.</summary>
    public void Reset(Guid principalId)
    {
        // The per-address counter is left in place.
        Clear("a:" + principalId.ToString("N"));
        _authCache.TryRemove(principalId, out _);
    }
}
