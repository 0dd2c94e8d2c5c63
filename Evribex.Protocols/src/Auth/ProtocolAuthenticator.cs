using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Evribex.Core.Abstractions;
using Evribex.Core.Crypto;
using Evribex.Core.Domain;
using Evribex.Core.Diagnostics;
using Evribex.Core.Events;
using Evribex.Storage.Caching;

namespace Evribex.Protocols.Auth;


public sealed class ProtocolAuthenticator(IMailStore mailStore, HotPathCache hotCache, IMailEventBus eventBus,
    IExceptionRecorder? exceptionRecorder = null, IExternalCredentialVerifier? externalVerifier = null,
    IBearerTokenAuthenticator? bearerAuthenticator = null, IKerberosAcceptor? kerberosAcceptor = null,
    ICredentialUsePolicy? credentialPolicy = null, IMicrosoftCloudAccessGuard? cloudGuard = null)
{
    /// <summary>The credential-use policy these transports enforce.</summary>
    public ICredentialUsePolicy CredentialPolicy => _policy;
    /// <summary>
    /// Whether a successfully authenticated API key's principal may send mail (the
    /// <c>mail.send</c> scope), checked when a key is used on SMTP; null treats every key as send-scoped.
    /// </summary>
    public Func<Guid, bool>? ApiKeyMailSendScopeCheck { get; set; }
    public const string ApiScope = "api";
    /// <summary>The registered bearer authenticator, only while enabled (null = OAuth off).</summary>
    public IBearerTokenAuthenticator? Bearer => bearerAuthenticator is { Enabled: true } a ? a : null;
    public IKerberosAcceptor? Kerberos => kerberosAcceptor;

    private const int MaxTrackedFailureIps = 20000;
    private const int MaxVerifiedCacheEntries = 1024;
    private const int MaxNegativeCacheEntries = 8192;
    private const long NegativeCacheTtlMs = 30_000;
    private readonly Evribex.Core.Abstractions.ICredentialUsePolicy _policy = credentialPolicy ?? SecureDefaultCredentialUsePolicy.Instance;

    private static readonly byte[] s_authCacheKey = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);

    private sealed record FailureWindow(int Count, DateTimeOffset WindowExpiresUtc, bool BanTriggered = false);
    private readonly ConcurrentDictionary<Guid, CachedAuthTag> _verifiedPasswords = new();
    private readonly ConcurrentDictionary<string, long> _negativePasswords = new(StringComparer.Ordinal);

    private readonly IExceptionRecorder _exceptions = exceptionRecorder ?? NullExceptionRecorder.Instance;
    private readonly record struct CachedAuthTag(byte[] Tag, long ExpiresUnixMs);

    /// <summary>
    /// Verifies a password against a principal's stored hash. A verified (principal, hash, password) tag is
    /// remembered for 300 seconds and a mismatch for 30 seconds, so repeats are served from memory rather than another
    /// Argon2 run. Passwords over 512 characters are rejected outright.
    /// </summary>
    private async Task<PasswordVerifyOutcome> VerifyPasswordCachedAsync(Guid principalId, string passwordPart, string storedPhc, CancellationToken ct)
    {
        // Checked before hashing or caching, so an oversized password costs no HMAC or Argon2
        // work.
        if (passwordPart.Length > 512) return PasswordVerifyOutcome.Invalid;

        DateTimeOffset now = UtcNow();
        long nowMs = now.ToUnixTimeMilliseconds();
        byte[] tag = ComputeCredentialTag(principalId, storedPhc, passwordPart);
        // The verified cache holds one tag per principal. A match needs the same principal, the
        // same stored hash and the same password, so changing the password or hash stops the
        // cached match at once.
        if (_verifiedPasswords.TryGetValue(principalId, out CachedAuthTag verified) && verified.ExpiresUnixMs > nowMs &&
            CryptographicOperations.FixedTimeEquals(verified.Tag, tag))
            return PasswordVerifyOutcome.Verified;

        // Negative entries are keyed by the hex HMAC tag, not the password, so no plaintext is
        // held in memory.
        string negKey = Convert.ToHexString(tag);
        if (_negativePasswords.TryGetValue(negKey, out long negExpires))
        {
            // An expired negative entry is removed and the password is verified again.
            if (negExpires > nowMs) return PasswordVerifyOutcome.Invalid;
            _negativePasswords.TryRemove(negKey, out _);
        }

        PasswordVerifyOutcome match = await PasswordHasher.VerifyBoundedAsync(passwordPart, storedPhc,
            PasswordHasher.DefaultVerifyQueueWait, ct).ConfigureAwait(false);
        if (match == PasswordVerifyOutcome.Invalid)
        {
            // The cache is evicted before insertion, so the count stays near the cap under a flood
            // of unique wrong passwords.
            EvictCacheIfFull(_negativePasswords, MaxNegativeCacheEntries, nowMs, static exp => exp);
            _negativePasswords[negKey] = nowMs + NegativeCacheTtlMs;
            return PasswordVerifyOutcome.Invalid;
        }
        // Any outcome besides Match or Mismatch, such as Overloaded, is returned uncached so that
        // a retry verifies again.
        if (match != PasswordVerifyOutcome.Verified) return match;

        // Verified: memoize so the next poll within the window is free, and forget any earlier failure remembered
        // for the same tag.
        _negativePasswords.TryRemove(negKey, out _);
        EvictCacheIfFull(_verifiedPasswords, MaxVerifiedCacheEntries, nowMs, static entry => entry.ExpiresUnixMs);
        // The tag is remembered for 5 minutes (300 000 ms) from this verification.
        _verifiedPasswords[principalId] = new CachedAuthTag(tag, nowMs + 5 * 60_000);
        return PasswordVerifyOutcome.Verified;
    }

    /// <summary>
    /// Bounded-cache discipline: a brute-force flood of UNIQUE (principal, password) pairs would otherwise grow the caches without limit.
    /// Opportunistically drop expired entries, then — if still full — roughly a quarter of the entries that expire soonest.
    /// </summary>
    private static void EvictCacheIfFull<TKey, TValue>(ConcurrentDictionary<TKey, TValue> dict, int maxEntries, long nowKey, Func<TValue, long> getExpiresKey)
        where TKey : notnull
    {
        // Cheap path: nothing is scanned while below the cap.
        if (dict.Count < maxEntries) return;
        foreach (KeyValuePair<TKey, TValue> kv in dict)
        {
            if (getExpiresKey(kv.Value) <= nowKey) dict.TryRemove(kv.Key, out _);
        }
        if (dict.Count < maxEntries) return;

        // Removes at least one entry, and about a quarter otherwise. For example, 1024 entries
        // lose the 256 that expire soonest.
        int toRemove = Math.Max(1, dict.Count / 4);
        foreach (KeyValuePair<TKey, TValue> kv in dict.OrderBy(kv => getExpiresKey(kv.Value)).Take(toRemove))
            dict.TryRemove(kv.Key, out _);
    }

    /// <summary>
    /// HMAC-SHA256 tag over (principal id, stored PHC string, password) under the process-lifetime key.
    /// </summary>
    private static byte[] ComputeCredentialTag(Guid principalId, string storedPhc, string passwordPart)
    {
        // The key is random per process, so tags differ across restarts and every cache starts
        // empty after a restart.
        using var hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, s_authCacheKey);
        Span<byte> idBuf = stackalloc byte[16];
        principalId.TryWriteBytes(idBuf);
        hmac.AppendData(idBuf);
        // NUL separators keep field boundaries distinct, so shifting characters between the stored
        // hash and the password changes the tag.
        hmac.AppendData([0]);
        hmac.AppendData(Encoding.UTF8.GetBytes(storedPhc));
        hmac.AppendData([0]);
        hmac.AppendData(Encoding.UTF8.GetBytes(passwordPart));
        return hmac.GetHashAndReset();
    }

    /// <summary>Default auto-ban threshold: reachable on wild-ban victims while deterrents stay meaningful.</summary>
    public const int DefaultAutoBanThreshold = 20;
    /// <summary>Floor for the configurable auto-ban threshold.</summary>
    public const int MinAutoBanThreshold = 5;
    /// <summary>
    /// Account-level lockout that slows distributed brute force even when attempts come from fresh IPs:
    /// every failure charges the account's shared counter; from the fifth failure on the account is paused for a time
    /// that doubles from <see cref="AccountLockBase"/> up to <see cref="AccountLockMax"/>. While paused, an attempt
    /// from an IP that already owns a recent success for the account is still allowed. An hour without failures
    /// (<see cref="AccountFailureMemory"/>) resets the streak.
    /// </summary>
    public const int AccountLockThreshold = 5;

    private const int MaxTrackedAccounts = 50000;
    public const int MaxKnownIpsPerAccount = 20;

    private readonly ConcurrentDictionary<string, FailureWindow> _ipFailures = new(StringComparer.Ordinal);
    /// <summary>Failures from one IP (or IPv6 /64) within a ten-minute window that trigger a temporary block rule.</summary>
    public int AutoBanThreshold { get; set; } = DefaultAutoBanThreshold;
    public TimeSpan AutoBanDuration { get; set; } = TimeSpan.FromMinutes(30);
    /// <summary>First pause after the threshold; doubles per further failure while the streak persists.</summary>
    public static readonly TimeSpan AccountLockBase = TimeSpan.FromMinutes(1);
    /// <summary>Pause ceiling: 5 tries → 1 min, 6 → 2, 7 → 4, 8 → 8, 9 → 15, 10+ → 15.</summary>
    public static readonly TimeSpan AccountLockMax = TimeSpan.FromMinutes(15);
    /// <summary>Gap without failures that resets the streak.</summary>
    public static readonly TimeSpan AccountFailureMemory = TimeSpan.FromHours(1);
    public static readonly TimeSpan KnownIpLifetime = TimeSpan.FromDays(30);
    private static readonly TimeSpan KnownIpRefreshInterval = TimeSpan.FromDays(1);

    // Failures each IP charged to each account within that IP's window, so a later success can forgive them.
    private readonly ConcurrentDictionary<string, IpAccountFailures> _ipAccountFailures = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<Guid, AccountFailures> _accountFailures = new();
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<string, DateTimeOffset>> _accountKnownIps = new();

    /// <summary>Raised with a copy of an account's known IPs — the addresses it has succeeded from, up to 20 per
    /// account, each remembered for 30 days — whenever a new non-loopback address is added, so they can be persisted.</summary>
    public event Action<Guid, IReadOnlyDictionary<string, DateTimeOffset>>? KnownIpsChanged;

    /// <summary>Warm-start import from the persistence snapshot (GC-expired entries dropped; per-account cap enforced).</summary>
    public void ImportKnownIps(IReadOnlyDictionary<Guid, Dictionary<string, DateTimeOffset>> known)
    {
        DateTimeOffset floor = UtcNow() - KnownIpLifetime;
        foreach ((Guid accountId, Dictionary<string, DateTimeOffset> ips) in known)
        {
            ConcurrentDictionary<string, DateTimeOffset> dict = _accountKnownIps.GetOrAdd(accountId, _ => new(StringComparer.Ordinal));
            // Only entries younger than 30 days are imported, newest first, at most 20 per
            // account.
            foreach (KeyValuePair<string, DateTimeOffset> kv in ips.Where(kv => kv.Value > floor)
                .OrderByDescending(kv => kv.Value).Take(MaxKnownIpsPerAccount))
            {
                // When an address is already present, the later timestamp wins.
                dict.AddOrUpdate(kv.Key, kv.Value, (_, cur) => cur > kv.Value ? cur : kv.Value);
            }
            TrimKnownIps(dict);
        }
    }

    /// <summary>Known-IP bindings for the persistence snapshot: returns a copy.</summary>
    public IReadOnlyDictionary<string, DateTimeOffset> GetKnownIps(Guid principalId)
        => _accountKnownIps.TryGetValue(principalId, out ConcurrentDictionary<string, DateTimeOffset>? ips)
            ? new Dictionary<string, DateTimeOffset>(ips) : new Dictionary<string, DateTimeOffset>();

    private static void TrimKnownIps(ConcurrentDictionary<string, DateTimeOffset> ips)
    {
        if (ips.Count <= MaxKnownIpsPerAccount) return;
        // The oldest entries are dropped until 20 remain.
        foreach (KeyValuePair<string, DateTimeOffset> kv in ips.OrderBy(kv => kv.Value).Take(ips.Count - MaxKnownIpsPerAccount).ToList())
            ips.TryRemove(kv.Key, out _);
    }

    /// <summary>Clock used for lockout and known-IP bookkeeping.</summary>
    public Func<DateTimeOffset> UtcNow { get; set; } = () => DateTimeOffset.UtcNow;

    /// <summary>A wrong secret repeated against the same account within <see cref="AccountFailureMemory"/> is charged
    /// only once.</summary>
    private bool IsRepeatedAccountSecret(Guid accountId, string? secret)
    {
        if (secret is null) return false;
        using var hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, s_authCacheKey);
        hmac.AppendData("acct"u8);
        hmac.AppendData([0]);
        hmac.AppendData(accountId.ToByteArray());
        hmac.AppendData([0]);
        hmac.AppendData(Encoding.UTF8.GetBytes(secret));
        return IsRepeatedTag(Convert.ToHexString(hmac.GetHashAndReset()), AccountFailureMemory);
    }

    /// <summary>
    /// True while a principal is account-locked and the attempt comes from an address the account hasn't succeeded from recently.
    /// </summary>
    /// <param name="remoteIp">Only used to decide whether the client is already trusted from a recent success for THIS account.</param>
    public bool IsAccountLocked(Guid principalId, IPAddress? remoteIp)
    {
        // An expired or absent entry means unlocked, even when a stale count is still stored.
        if (!_accountFailures.TryGetValue(principalId, out AccountFailures? f) || f.LockedUntilUtc <= UtcNow()) return false;
        // Loopback is never locked out, so a local admin can always sign in.
        if (remoteIp is not null && IPAddress.IsLoopback(remoteIp)) return false;
        return !IsKnownIp(principalId, remoteIp);
    }

    /// <summary>An IP the account has succeeded from recently — its own (maliciously) failing attempts don't lock it.</summary>
    private bool IsKnownIp(Guid principalId, IPAddress? remoteIp)
    {
        if (remoteIp is null || !_accountKnownIps.TryGetValue(principalId, out ConcurrentDictionary<string, DateTimeOffset>? ips)) return false;
        // A known address counts only while it was seen within 30 days. Imported or stale entries
        // past that age no longer exempt the address.
        return ips.TryGetValue(NormalizeIp(remoteIp).ToString(), out DateTimeOffset seen) && seen > UtcNow() - KnownIpLifetime;
    }

    private void RecordAccountFailure(Guid principalId)
    {
        DateTimeOffset now = UtcNow();
        // Under pressure, entries whose pause is over and whose streak is older than an hour are
        // dropped. Such an entry would reset on its next failure anyway.
        if (_accountFailures.Count >= MaxTrackedAccounts)
            foreach (KeyValuePair<Guid, AccountFailures> kv in _accountFailures)
                if (kv.Value.LockedUntilUtc <= now && kv.Value.LastFailureUtc < now - AccountFailureMemory)
                    _accountFailures.TryRemove(kv.Key, out _);
        _accountFailures.AddOrUpdate(principalId,
            _ => Escalate(0),
            // Memory resets the streak itself — not just an overdue response — so a quiet
            // hour of mistyping can never inherit last week's pause.
            (_, prev) => Escalate(prev.LastFailureUtc < now - AccountFailureMemory && prev.LockedUntilUtc <= now ? 0 : prev.Count));

        // Lock duration from the streak count. Count 5 gives 0 doublings and 1 min, 6 gives 2 min,
        // 8 gives 8 min, and 9 gives 16 min, capped at 15. Doublings are capped at 10 so the tick
        // shift stays far from overflow.
        AccountFailures Escalate(int prevCount)
        {
            int count = prevCount + 1;
            DateTimeOffset lockedUntil = DateTimeOffset.MinValue;
            if (count >= AccountLockThreshold)
            {
                int doublings = Math.Min(count - AccountLockThreshold, 10);
                TimeSpan pause = TimeSpan.FromTicks(Math.Min(AccountLockMax.Ticks, AccountLockBase.Ticks << doublings));
                lockedUntil = now + pause;
            }
            return new AccountFailures(count, now, lockedUntil);
        }
    }

    /// <summary>Clears the account's failure streak and records the address as known; a new address is reported through <see cref="KnownIpsChanged"/>.</summary>
    private void RecordAccountSuccess(Guid principalId, IPAddress? remoteIp)
    {
        // Any success wipes the account streak, including its running pause.
        _accountFailures.TryRemove(principalId, out _);
        // The streak is cleared even when no address is given, but only a real address is pinned
        // or forgiven.
        if (remoteIp is null) return;                                   // a non-IP transport can't attest an origin — and earns no pin
        DateTimeOffset now = UtcNow();
        IPAddress clean = NormalizeIp(remoteIp);
        ForgiveOwnIpFailures(principalId, clean);                       // this address's failures on this account are forgiven
        ConcurrentDictionary<string, DateTimeOffset> ips = _accountKnownIps.GetOrAdd(principalId, _ => new(StringComparer.Ordinal));
        string ipText = clean.ToString();
        // The address counts as "new" for reporting when it was never seen or was last refreshed
        // over a day ago. Daily logins from one address therefore raise at most one event a day.
        bool newIp = !ips.TryGetValue(ipText, out DateTimeOffset lastSeen) || lastSeen < now - KnownIpRefreshInterval;
        // The address's timestamp is always refreshed, so a reused address stays among the 20
        // newest and is not trimmed.
        ips[ipText] = now;                                              // Refreshing an address doesn't rotate pins out
        TrimKnownIps(ips);
        // Past the account cap, a fifth (10000) of the accounts are dropped in enumeration order,
        // not by age.
        if (_accountKnownIps.Count > MaxTrackedAccounts)
            foreach (KeyValuePair<Guid, ConcurrentDictionary<string, DateTimeOffset>> kv in _accountKnownIps.Take(MaxTrackedAccounts / 5).ToList())
                _accountKnownIps.TryRemove(kv.Key, out _);
        if (newIp && !IPAddress.IsLoopback(clean)) // localhost logins are usually the admin; they are not reported for persistence
        {
            // The handler gets a copy, and a throwing handler is recorded so it cannot fail the
            // login.
            try { KnownIpsChanged?.Invoke(principalId, new Dictionary<string, DateTimeOffset>(ips)); }
            catch (Exception ex) { _exceptions.Record(ex, "ProtocolAuth", "KnownIpPersist", ExceptionSeverity.Warning, ipText, principalId.ToString("N")); }
        }
    }

    private void ForgiveOwnIpFailures(Guid principalId, IPAddress cleanIp)
    {
        (string ipKey, _) = FailureKey(cleanIp);
        if (!_ipAccountFailures.TryRemove($"{ipKey}|{principalId:N}", out IpAccountFailures? own)) return;
        // The subtraction applies only while the IP window is the one the charges were made in and
        // no ban has tripped. A banned window keeps its count. The loop retries on a concurrent
        // update.
        while (_ipFailures.TryGetValue(ipKey, out FailureWindow? w) && w.WindowExpiresUtc == own.WindowExpiresUtc && !w.BanTriggered)
        {
            // The count is clamped at zero, for example 3 − 5 gives 0.
            FailureWindow next = w with { Count = Math.Max(0, w.Count - own.Count) };
            if (_ipFailures.TryUpdate(ipKey, next, w)) break;
        }
    }

    /// <summary>Refusal returned while the account is paused.</summary>
    private static ProtocolAuthResult AccountPaused() => new(false, null, null, FailureReason: "Too many failed attempts for this account; try again in a few minutes.");

    private bool IsRepeatedFailure(IPAddress? ip, string user, string? secret)
    {
        // A null IP or secret is never treated as a repeat, so the caller charges every such
        // failure.
        if (ip is null || secret is null) return false;
        using var hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, s_authCacheKey);
        hmac.AppendData(Encoding.UTF8.GetBytes(NormalizeIp(ip).ToString()));
        hmac.AppendData([0]);
        // The user is lowercased and trimmed, so case or spacing variants of one name share one
        // tag.
        hmac.AppendData(Encoding.UTF8.GetBytes(user.Trim().ToLowerInvariant()));
        hmac.AppendData([0]);
        hmac.AppendData(Encoding.UTF8.GetBytes(secret));
        return IsRepeatedTag(Convert.ToHexString(hmac.GetHashAndReset()), TimeSpan.FromMinutes(10));
    }

    private const int MaxRecentFailureTags = 50000;
    private readonly ConcurrentDictionary<string, DateTimeOffset> _recentFailureTags = new(StringComparer.Ordinal);

    private bool IsRepeatedTag(string tag, TimeSpan memory)
    {
        DateTimeOffset now = UtcNow();
        // A tag is reported as repeated only while unexpired. An expired or new tag is stored with
        // a fresh expiry, and false is returned.
        if (_recentFailureTags.TryGetValue(tag, out DateTimeOffset expiresAt) && expiresAt > now) return true;
        EvictCacheIfFull(_recentFailureTags, MaxRecentFailureTags, now.UtcTicks, static v => v.UtcTicks);
        _recentFailureTags[tag] = now + memory;
        return false;
    }

    /// <param name="remoteIp">Used for temporary IP blocking and account-login-protection.</param>
    public Task<ProtocolAuthResult> AuthenticateCredentialsAsync(string username, string secret, string requiredScope, IPAddress? remoteIp = null, CancellationToken ct = default)
        => AuthenticateCredentialsWithClientAsync(username, secret, requiredScope, remoteIp, null, ct);

    /// <summary>Same decision as <see cref="AuthenticateCredentialsAsync"/>, plus the login-activity ledger row:
    /// who tried from where, when, over which scope, and — on a miss — the reason. <paramref name="clientInfo"/>
    /// is the client's self-identification, if it sent one (SMTP <c>EHLO</c>/<c>HELO</c> name, IMAP <c>ID</c> command).</summary>
    public async Task<ProtocolAuthResult> AuthenticateCredentialsWithClientAsync(
        string username, string secret, string requiredScope, IPAddress? remoteIp, string? clientInfo, CancellationToken ct = default)
    {
        ProtocolAuthResult auth = await AuthenticateCredentialsCoreAsync(username, secret, requiredScope, remoteIp, ct).ConfigureAwait(false);
        auth = await ApplyCloudGuardAsync(username, requiredScope, auth, remoteIp, ct).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(username))
            eventBus.Publish(new LoginActivityEvent(DateTimeOffset.UtcNow, auth.Principal?.Id, auth.Principal?.TenantId,
                LogAccount(username), requiredScope, auth.AuthenticatedVia, auth.Succeeded, remoteIp?.ToString(), clientInfo,
                auth.Succeeded ? null : auth.FailureReason));
        return auth;
    }

    private async Task<ProtocolAuthResult> AuthenticateCredentialsCoreAsync(
        string username, string secret, string requiredScope, IPAddress? remoteIp, CancellationToken ct)
    {
        // Empty input is refused without charging any failure counter.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(secret))
            return new ProtocolAuthResult(false, null, null, FailureReason: "Empty credentials.");

        // Oversized credentials are refused before any lookup.
        if (username.Length > 320 || secret.Length > 512)
        {
            // A too-long name is cut to 80 characters before it is recorded.
            await RecordFailedAttemptAsync(remoteIp, username.Length > 80 ? username[..80] : username, ct).ConfigureAwait(false);
            return new ProtocolAuthResult(false, null, null, FailureReason: "Invalid username or password.");
        }

        // Refuse credentials that a log file or directory query could distort.
        if (CredentialGuard.ContainsNul(username) || CredentialGuard.ContainsNul(secret) || secret.Trim().Length == 0)
        {
            await RecordFailedAttemptAsync(remoteIp, SafeLogName(username), ct).ConfigureAwait(false);
            return new ProtocolAuthResult(false, null, null, FailureReason: "Invalid username or password.");
        }

        // A blocked address is refused before any lookup or hashing, and loopback is never
        // blocked.
        if (remoteIp != null && !IPAddress.IsLoopback(remoteIp))
        {
            SecurityRule? remoteRule = hotCache.EvaluateIp(remoteIp);
            if (remoteRule?.Action == SecurityAction.Block)
                return new ProtocolAuthResult(false, null, null, FailureReason: "Access from this IP address is temporarily blocked.");
        }

        // Login name for address principals, lowercased (RFC 2821/2822 mailbox is case-insensitive, and IAM identities
        // are matched the same way). API keys have no mailbox, so their secret is matched verbatim below.
        string normalizedUser = username.Trim().ToLowerInvariant();

        // A secret starting with "smk_" on SMTP or the API scope is treated only as a
        // self-contained key. It never falls through to password checks.
        if ((string.Equals(AuthProtocols.Normalize(requiredScope), "smtp", StringComparison.OrdinalIgnoreCase)
                || string.Equals(requiredScope.Trim(), ApiScope, StringComparison.OrdinalIgnoreCase))
            && secret.Trim().StartsWith("smk_", StringComparison.Ordinal))
        {
            ProtocolAuthResult keyAuth = await AuthenticateApiKeyAsync(secret.Trim(), remoteIp, ct).ConfigureAwait(false);
            if (!keyAuth.Succeeded || keyAuth.Principal is null) return keyAuth;
            Principal keyPrincipal = keyAuth.Principal;
            // IDENTITY-PROVIDER-SPEC §8.4: an SMTP AUTH PLAIN / submission transport submits an explicit login name alongside
            // the bearer key. A key is mail-send-scoped, but pinning it to one identity stops a shared/exposed key acting as
            // ANY other account on the transport (HTTP API / OAuth uses the key alone, unchanged).
            if (!await IsAllowedApiKeyLoginNameAsync(keyPrincipal, normalizedUser, ct).ConfigureAwait(false))
            {
                await RecordFailedAttemptAsync(remoteIp, normalizedUser, ct, keyPrincipal.Id, secret).ConfigureAwait(false);
                return new ProtocolAuthResult(false, null, null, FailureReason: "Username is not permitted for this API key.");
            }
            // The key's scope is authentication-time truth here too — an unscoped (auth-only) or mail.read key
            // cannot send through the transport, and the client learns why (5.7.8 instead of a generic 5.7.0).
            if (ApiKeyMailSendScopeCheck?.Invoke(keyPrincipal.Id) == false)
                return new ProtocolAuthResult(false, null, null, "This API key lacks the scope 'mail.send'.", false, false,
                    "This API key lacks the scope 'mail.send'.");
            return new ProtocolAuthResult(true, keyPrincipal, "ApiKey");
        }

        Principal? principal = await mailStore.GetPrincipalByAddressAsync(normalizedUser, ct).ConfigureAwait(false);
        // A directory account may refuse logins by e-mail address; its login name is then resolved through the directory instead.
        if (principal is not null && externalVerifier is not null && !externalVerifier.IsEmailLoginAllowed(principal)) principal = null;
        if (principal is null && externalVerifier is not null)
            principal = await externalVerifier.ResolveLoginNameAsync(normalizedUser, ct).ConfigureAwait(false) ?? principal;
        if (principal is null || !principal.IsActive || principal.DeletedAtUtc.HasValue)
        {
            // A dummy hash run keeps unknown or disabled accounts taking about as long as a real
            // verification.
            await PasswordHasher.PerformDummyVerifyAsync(secret, ct).ConfigureAwait(false);
            await RecordFailedAttemptAsync(remoteIp, normalizedUser, ct, secret: secret).ConfigureAwait(false);
            return new ProtocolAuthResult(false, null, null, FailureReason: "Invalid username or password.");
        }

        // I13: refuse login while the instance is over its licensed mailbox limit.
        if (!await mailStore.IsPrincipalWithinLicenseCeilingAsync(principal, ct).ConfigureAwait(false))
            return new ProtocolAuthResult(false, null, null,
                FailureReason: "Account exceeds licensed mailbox ceiling. Activate license in /admin/.");

        // Optional external directory: supersedes the stored hash when configured; otherwise the stored password, unchanged.
        if (externalVerifier is not null && principal.Type != PrincipalType.ApiKey && !externalVerifier.IsPasswordAuthAllowed(principal, requiredScope))
            return new ProtocolAuthResult(false, null, null,
                FailureReason: "Password authentication is switched off for this protocol; use OAuth or Kerberos.");
        IReadOnlyList<AppPassword> apps = await mailStore.ListAppPasswordsAsync(principal.Id, ct).ConfigureAwait(false);
        string plain = secret.Trim();
        // App passwords are tried before the lock check, so a valid app password still signs in
        // while the account is paused.
        foreach (AppPassword app in apps)
        {
            if (!SecretTokenHasher.VerifyToken(plain, app.TokenHashHex)) continue;
            // FR-ADMIN-12: a lapsed credential must not authenticate just because the expiry purge hasn't run yet (B17).
            if (app.ExpiresAtUtc is { } expires && expires <= DateTimeOffset.UtcNow) return new ProtocolAuthResult(false, null, null, FailureReason: "Credential has expired.");
            // A null remote IP skips the CIDR restriction, as does an empty list.
            if (remoteIp != null && app.AllowedCidrs.Length != 0 && !MatchesAnyCidr(remoteIp, app.AllowedCidrs))
                return new ProtocolAuthResult(false, null, null, FailureReason: "Client IP not permitted for this credential.");
            ProtocolAuthResult? keyRefusal = ApiKeyRefusedForScope(principal, requiredScope, remoteIp);
            if (keyRefusal is not null) return keyRefusal;
            ClearFailures(remoteIp, principal.Id);
            return new ProtocolAuthResult(true, principal, principal.Type == PrincipalType.ApiKey ? "ApiKey" : "AppPassword");
        }

        // A locked account is refused before any password hashing, and the refusal still charges
        // the IP wall.
        if (IsAccountLocked(principal.Id, remoteIp))
        {
            await RecordFailedAttemptAsync(remoteIp, normalizedUser, ct, secret: secret).ConfigureAwait(false);
            return AccountPaused();
        }
        // A legacy single key in PasswordPhc is used only when the key has no app-password rows.
        if (principal.Type == PrincipalType.ApiKey && apps.Count == 0 && !string.IsNullOrEmpty(principal.PasswordPhc))
        {
            if (SecretTokenHasher.VerifyToken(plain, principal.PasswordPhc))
            {
                ProtocolAuthResult? keyRefusal = ApiKeyRefusedForScope(principal, requiredScope, remoteIp);
                if (keyRefusal is not null) return keyRefusal;
                ClearFailures(remoteIp, principal.Id);
                return new ProtocolAuthResult(true, principal, "ApiKey");
            }
            await RecordFailedAttemptAsync(remoteIp, normalizedUser, ct, principal.Id, secret).ConfigureAwait(false);
            return new ProtocolAuthResult(false, null, null, FailureReason: "Invalid API key.");
        }
        if (externalVerifier is not null && principal.Type != PrincipalType.ApiKey)
        {
            ProtocolAuthResult? ext_result = await VerifyExternalAsync(principal, secret, requiredScope, remoteIp, normalizedUser, ct).ConfigureAwait(false);
            if (ext_result is not null) return ext_result;
        }
        if (principal.Type != PrincipalType.ApiKey && !string.IsNullOrEmpty(principal.PasswordPhc))
        {
            // Inline primary+2FA (<password>:<TOTP_CODE>).
            string pwPart = secret;
            string? inlineTotp = null;
            // Inline 2FA is split only for accounts with TOTP and only for "...:dddddd". For
            // example, "pw:123456" gives "pw" and "123456". A password that itself ends in ":" and
            // six digits is split for such accounts.
            if (!string.IsNullOrWhiteSpace(principal.TotpSecret) && secret.Length > 7
                && secret[^7] == ':' && secret[^6..].All(char.IsAsciiDigit))
            {
                pwPart = secret[..^7];
                inlineTotp = secret[^6..];
            }
            PasswordVerifyOutcome outcome = await VerifyPasswordCachedAsync(principal.Id, pwPart, principal.PasswordPhc, ct).ConfigureAwait(false);
            if (outcome == PasswordVerifyOutcome.Busy) return new ProtocolAuthResult(false, null, null, FailureReason: "Authentication service busy, please retry shortly.", IsTransientOverload: true);
            if (outcome == PasswordVerifyOutcome.Verified) return await AcceptPrimaryPasswordAsync(principal, requiredScope, inlineTotp, "Password", remoteIp, normalizedUser, ct).ConfigureAwait(false);
        }
        // Reached also when the principal has no stored hash.
        await RecordFailedAttemptAsync(remoteIp, normalizedUser, ct, principal.Id, secret).ConfigureAwait(false);
        return new ProtocolAuthResult(false, null, null, FailureReason: "Invalid username or password.");
    }

    private const int MaxTrackedTotpAccounts = 20000;
    private readonly ConcurrentDictionary<Guid, long> _lastInlineTotpStep = new();

    /// <summary>
    /// Claims an inline TOTP step for a principal: the same 30 s step can't be consumed twice, so an observed
    /// primary+2FA string or a copied code is bounded to one use.
    /// </summary>
    private bool TryClaimInlineTotpStep(Guid principalId, long step)
    {
        // Entries more than two 30 s steps old are swept only when the map is full.
        if (_lastInlineTotpStep.Count >= MaxTrackedTotpAccounts)
        {
            // The current step is the number of 30 s periods since the Unix epoch. Minus two keeps
            // the current and previous steps.
            long staleStep = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30 - 2;
            foreach (KeyValuePair<Guid, long> kv in _lastInlineTotpStep)
                if (kv.Value < staleStep) _lastInlineTotpStep.TryRemove(kv);
        }
        while (true)
        {
            if (!_lastInlineTotpStep.TryGetValue(principalId, out long lastStep))
            {
                if (!_lastInlineTotpStep.TryAdd(principalId, step)) continue;
                return true;
            }
            // Steps must strictly increase, so a code from the same or an earlier step is refused.
            if (step <= lastStep) return false;
            if (_lastInlineTotpStep.TryUpdate(principalId, step, lastStep)) break;
        }
        return true;
    }

    /// <summary>
    /// After the account password matched (locally, or via an external directory), honor TOTP 2FA or an
    /// enrolled passkey and clear the failure bookkeeping.
    /// </summary>
    private async Task<ProtocolAuthResult> AcceptPrimaryPasswordAsync(
        Principal principal, string? requiredScope, string? inlineTotp, string via,
        IPAddress? remoteIp, string normalizedUser, CancellationToken ct)
    {
        // Normalize returning non-null marks a mail transport. The API and other scopes count as
        // non-transport.
        bool smtpish = AuthProtocols.Normalize(requiredScope) is not null;
        if (!string.IsNullOrWhiteSpace(principal.TotpSecret))
        {
            // Inline primary+2FA (<password>:<TOTP_CODE>).
            if (smtpish && _policy.EnforceMfaOnProtocols)
                return MfaRequiresAppPassword();
            if (inlineTotp is not null
                && TotpAuthenticator.TryVerifyCode(principal.TotpSecret!, inlineTotp, out long inlineStep))
            {
                // Replay protection applies only off the transports.
                if (!smtpish && !TryClaimInlineTotpStep(principal.Id, inlineStep))
                    return new ProtocolAuthResult(false, null, null, FailureReason: "This 2FA code was already used. Wait for the next code.");
                if (smtpish) _policy.ReportLegacyUse("primary-password-with-mfa", principal, requiredScope, remoteIp);
                ClearFailures(remoteIp, principal.Id);
                return new ProtocolAuthResult(true, principal, via, SecondFactorVerified: true);
            }
            // The failure is charged to the account only when a code was actually presented.
            await RecordFailedAttemptAsync(remoteIp, normalizedUser, ct, inlineTotp is null ? null : principal.Id,
                inlineTotp is null ? "totp-missing" : "totp:" + inlineTotp).ConfigureAwait(false);
            return new ProtocolAuthResult(false, null, null,
                FailureReason: inlineTotp is null
                    ? "2FA (TOTP) is enabled on this account; use an App Password, OAuth or 'password:123456'."
                    : "Invalid inline 2FA code.");
        }
        if ((await mailStore.ListPasskeysAsync(principal.Id, ct).ConfigureAwait(false)).Count > 0)
        {
            // An enrolled passkey is a second factor — it
            // restricts this account to the modern-auth family like any other. Account
            // password + passkey use is a legacy use (it predates enforcement), so with
            // passkeys enrolled the primary-password path is refused the same way.
            if (smtpish && _policy.EnforceMfaOnProtocols)
                return MfaRequiresAppPassword();
            if (smtpish) _policy.ReportLegacyUse("primary-password-with-mfa", principal, requiredScope, remoteIp);
        }
        ClearFailures(remoteIp, principal.Id);
        return new ProtocolAuthResult(true, principal, via);
    }

    private static ProtocolAuthResult MfaRequiresAppPassword() => new(false, null, null,
        FailureReason: "Multi-factor authentication is enabled on this account: sign in with an App Password, OAuth or Kerberos instead of the account password.");

    /// <summary>
    /// An API key presented as a transport password is accepted for the integration API, and for SMTP
    /// submission only with the <c>mail.send</c> scope; any other transport refuses it, unless the operator
    /// deliberately left the legacy credential switch on.
    /// </summary>
    private ProtocolAuthResult? ApiKeyRefusedForScope(Principal principal, string requiredScope, IPAddress? remoteIp)
    {
        // An API-key principal on the API scope, or any non-key principal, is never refused here.
        if (principal.Type != PrincipalType.ApiKey || string.Equals(requiredScope, ApiScope, StringComparison.OrdinalIgnoreCase)) return null;
        if (_policy.AllowLegacyCredentialUse)
        {
            _policy.ReportLegacyUse("api-key-as-password", principal, requiredScope, remoteIp);
            return null;
        }
        // SMTP submission needs scope mail.send; any other transport refuses a key presented as a password.
        if (string.Equals(AuthProtocols.Normalize(requiredScope), "smtp", StringComparison.OrdinalIgnoreCase))
        {
            if (ApiKeyMailSendScopeCheck?.Invoke(principal.Id) == false)
                return new ProtocolAuthResult(false, null, null, "This API key lacks the scope 'mail.send'.", false, false,
                    "This API key lacks the scope 'mail.send'.");
            return null;
        }
        return new ProtocolAuthResult(false, null, null,
            FailureReason: "API keys cannot be used as passwords for this protocol; use the integration API (/api/v1).");
    }

    /// <summary>An API key's password submitted as the login name is permitted only when the key is for that identity already:
    /// the reserved transport words (SMTP AUTH PLAIN clients differ on what machine name they send), its own name or id, or
    /// a mailbox it really owns.
    /// </summary>
    private async Task<bool> IsAllowedApiKeyLoginNameAsync(Principal keyPrincipal, string normalizedUser, CancellationToken ct)
    {
        // Reserved machine names are accepted for any key.
        if (normalizedUser is "apikey" or "resend" or ApiScope or "postmark" or "sendgrid" or "smtp" or "mailgun") return true;
        if (normalizedUser.Equals(keyPrincipal.Name, StringComparison.OrdinalIgnoreCase)) return true;
        if (Guid.TryParse(normalizedUser, out Guid asId) && asId == keyPrincipal.Id) return true;
        if (!normalizedUser.Contains('@')) return false;

        // Instance admins reach everything.
        if (keyPrincipal.Role == AdminRole.ServerAdmin) return true;
        System.Collections.Generic.IReadOnlyList<Evribex.Core.Domain.PrincipalAddress> grants = await mailStore.ListAddressesAsync(keyPrincipal.Id, ct).ConfigureAwait(false);
        Evribex.Core.Domain.PrincipalAddress[] owned = [.. grants.Where(static a => a.IsEnabled)];
        if (owned.Any(a => a.Address.Equals(normalizedUser, StringComparison.OrdinalIgnoreCase))) return true;
        // A non-domain-admin key with enabled addresses may use only those addresses.
        if (owned.Length > 0 && keyPrincipal.Role != AdminRole.TenantAdmin) return false;

        int at = normalizedUser.LastIndexOf('@');
        // Rejects names like "@x" or "x@", which have no local part or no domain.
        if (at <= 0 || at >= normalizedUser.Length - 1) return false;
        string domain = normalizedUser[(at + 1)..];
        MailDomain? d = hotCache.GetDomain(domain) ?? await mailStore.GetDomainByNameAsync(domain, ct).ConfigureAwait(false);
        if (d is null || !d.IsActive || d.TenantId != keyPrincipal.TenantId) return false;
        if (keyPrincipal.Role == AdminRole.TenantAdmin) return true;
        // A key without a domain may use any active domain of its tenant.
        return keyPrincipal.DomainId is null || d.Id == keyPrincipal.DomainId;
    }

    // The name as it may appear in the failure ledger and logs — NUL-free and at most 80 characters.
    private static string SafeLogName(string username)
    {
        string clean = username.Replace('\0', '?');
        return clean.Length <= 80 ? clean : clean[..80];
    }

    /// <summary>Account owned by an RFC 7628 bearer token, after the expected-account comparison. OAuth flows present no password, so they skip the address-login staging block.</summary>
    public async Task<ProtocolAuthResult> AuthenticateBearerAsync(
        string token, string? expectedUser, string scope, IPAddress? remoteIp, string? clientInfo, CancellationToken ct = default)
    {
        ProtocolAuthResult result;
        // A missing or disabled bearer authenticator, and an empty token, both report "OAuth is
        // not enabled".
        if (Bearer is not { } auth || string.IsNullOrWhiteSpace(token))
            result = new ProtocolAuthResult(false, null, null, FailureReason: "OAuth is not enabled.");
        else
        {
            string protocol = AuthProtocols.Normalize(scope) ?? scope;
            // DAV scopes are narrowed to their specific family before validation.
            if (protocol == "dav") protocol = AuthProtocols.DavFamily(scope);
            BearerTokenResult outcome = await auth.ValidateAsync(
                    token.Trim(), string.IsNullOrWhiteSpace(expectedUser) ? null : expectedUser.Trim(), protocol, remoteIp, ct)
                .ConfigureAwait(false);
            result = outcome is { Succeeded: true, Principal: { } p }
                ? await AcceptModernAsync(p, outcome.AuthenticatedVia ?? "OAuth", remoteIp, ct).ConfigureAwait(false)
                : new ProtocolAuthResult(false, null, null, FailureReason: outcome.Error ?? "Invalid token.");
        }
        // The name is recomputed after the guard because a refusal clears the principal.
        string? logged = expectedUser ?? result.Principal?.Name;
        result = await ApplyCloudGuardAsync(logged, scope, result, remoteIp, ct).ConfigureAwait(false);
        logged = expectedUser ?? result.Principal?.Name;
        PublishLogin(logged, scope, result, remoteIp, clientInfo, "OAuth");
        return result;
    }

    public async Task<ProtocolAuthResult> AuthenticateKerberosAsync(
        string clientPrincipal, string? authzid, string scope, IPAddress? remoteIp, string? clientInfo, CancellationToken ct = default)
    {
        Principal? p = Kerberos is { } acceptor ? await acceptor.ResolvePrincipalAsync(clientPrincipal, ct).ConfigureAwait(false) : null;
        ProtocolAuthResult result = p is null
            ? new ProtocolAuthResult(false, null, null, FailureReason: "No account for Kerberos principal " + clientPrincipal + ".")
            : authzid is not null && !string.IsNullOrWhiteSpace(authzid)
              && !string.Equals(authzid.Trim(), p.Name, StringComparison.OrdinalIgnoreCase)
              && !string.Equals(authzid.Trim(), clientPrincipal, StringComparison.OrdinalIgnoreCase)
                ? new ProtocolAuthResult(false, null, null, FailureReason: "Authorization identity does not match the Kerberos principal.")
                : await AcceptModernAsync(p, "Kerberos", remoteIp, ct).ConfigureAwait(false);
        PublishLogin(p?.Name ?? clientPrincipal, scope, result, remoteIp, clientInfo, "Kerberos");
        return result;
    }

    /// <summary>Policy checks shared by every modern-auth transport; OAuth/Kerberos are operator-configured rather than IP-knowledge, so they skip the address-login staging.</summary>
    private async Task<ProtocolAuthResult> AcceptModernAsync(Principal p, string via, IPAddress? remoteIp, CancellationToken ct)
    {
        // API-key principals can never sign in through OAuth or Kerberos.
        if (!p.IsActive || p.DeletedAtUtc.HasValue || p.Type == PrincipalType.ApiKey)
            return new ProtocolAuthResult(false, null, null, FailureReason: "Account disabled.");
        if (!await mailStore.IsPrincipalWithinLicenseCeilingAsync(p, ct).ConfigureAwait(false))
            return new ProtocolAuthResult(false, null, null,
                FailureReason: "Account exceeds licensed mailbox ceiling. Activate license in /admin/.");
        ClearFailures(remoteIp, p.Id);
        return new ProtocolAuthResult(true, p, via);
    }

    /// <summary>Microsoft-cloud guard: a successful guarded login (new Outlook over IMAP/SMTP) that the domain's policy denies is refused outright — the verdict rides on the result so every transport handshake rejects with its own phrasing. <paramref name="account"/> is the presented name. Fail-open on any guard failure.</summary>
    private async ValueTask<ProtocolAuthResult> ApplyCloudGuardAsync(string? account, string? scope, ProtocolAuthResult result, IPAddress? remoteIp, CancellationToken ct)
    {
        // The guard runs only with an address, a name and a guarded protocol.
        if (cloudGuard is null || remoteIp is null || string.IsNullOrWhiteSpace(account)) return result;
        string? normalized = AuthProtocols.Normalize(scope);
        if (!MicrosoftCloudAccess.IsGuardedProtocol(normalized)) return result;
        string? refusal;
        try { refusal = await cloudGuard.CheckAsync(LogAccount(account), result.Succeeded ? result.Principal : null, normalized!, remoteIp, result.Succeeded, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { _exceptions.Record(ex, "ProtocolAuth", "MicrosoftCloudGuard", ExceptionSeverity.Warning, remoteIp.ToString(), LogAccount(account)); return result; }
        // Only a success can be turned into a refusal. The refusal text is carried as the last
        // result argument.
        return refusal is null || !result.Succeeded
            ? result
            : new ProtocolAuthResult(false, null, null,
                "Sign-in from the Microsoft cloud refused: domain policy prevents mail from flowing through Microsoft (new Outlook / Outlook.com).",
                false, false, refusal);
    }

    /// <summary>Account name for a login-activity event: the name as presented, trimmed, capped at 129
    /// characters and lowercased so `smtp` and `SMTP` are one term.</summary>
    internal static string LogAccount(string user)
    {
        string trimmed = user.Trim();
        // For example, a 200-character name is logged as its first 129 characters, lowercased.
        if (trimmed.Length > 129) trimmed = trimmed[..129];
        return trimmed.ToLowerInvariant();
    }

    /// <summary>Emits one login-activity ledger event for a modern-auth exchange.</summary>
    private void PublishLogin(string? user, string scope, ProtocolAuthResult result, IPAddress? remoteIp, string? clientInfo, string via)
    {
        if (string.IsNullOrWhiteSpace(user)) return;
        eventBus.Publish(new LoginActivityEvent(DateTimeOffset.UtcNow, result.Principal?.Id, result.Principal?.TenantId,
            LogAccount(user), scope, result.AuthenticatedVia ?? via, result.Succeeded, remoteIp?.ToString(), clientInfo,
            result.Succeeded ? null : result.FailureReason));
    }

    /// <returns>A final result when the external directory decides; null → caller falls through to stored hashes.</returns>
    private async Task<ProtocolAuthResult?> VerifyExternalAsync(
        Principal principal, string secret, string? scope, IPAddress? remoteIp, string normalizedUser, CancellationToken ct)
    {
        string dirPw = secret;
        string? inlineTotp = null;
        // Inline primary+2FA (<password>:<TOTP_CODE>) — the directory does not
        // know TOTP, so the inline part is split off here and checked once the directory
        // accepted the password; it is never forwarded.
        if (!string.IsNullOrWhiteSpace(principal.TotpSecret) && secret.Length > 7
            && secret[^7] == ':' && secret[^6..].All(char.IsAsciiDigit))
        {
            dirPw = secret[..^7];
            inlineTotp = secret[^6..];
        }
        // Only the password part is forwarded to the directory. The inline code is checked
        // afterwards.
        switch (await externalVerifier!.VerifyPasswordAsync(principal, dirPw, scope, remoteIp, ct).ConfigureAwait(false))
        {
            case ExternalCredentialOutcome.NotApplicable:
                return null;
            case ExternalCredentialOutcome.Succeeded:
                return await AcceptPrimaryPasswordAsync(principal, scope, inlineTotp, "Directory", remoteIp, normalizedUser, ct).ConfigureAwait(false);
            case ExternalCredentialOutcome.PasswordSignInDisabled:
                await RecordFailedAttemptAsync(remoteIp, normalizedUser, ct, principal.Id, secret).ConfigureAwait(false);
                return new ProtocolAuthResult(false, null, null,
                    FailureReason: "Password sign-in is managed by the identity provider; use an App Password.");
            // Throttled and Unavailable do not charge failures.
            case ExternalCredentialOutcome.Throttled:
                return new ProtocolAuthResult(false, null, null, FailureReason: "Too many failed attempts; try again later.");
            case ExternalCredentialOutcome.Unavailable:
                return new ProtocolAuthResult(false, null, null, FailureReason: "Directory server unavailable.");
            default: // Failed
                await RecordFailedAttemptAsync(remoteIp, normalizedUser, ct, principal.Id, secret).ConfigureAwait(false);
                return new ProtocolAuthResult(false, null, null, FailureReason: "Invalid username or password.");
        }
    }

    /// <summary>
    /// Authenticate an API key presented AS a password on SMTP submission, HTTP submission session, or the
    /// integration API. Accepts a self-contained<c>smk_&lt;id&gt;_&lt;secret&gt;</c> key or a<c>login:key</c> pair.
    /// Brute-force protection matches SMTP login.
    /// </summary>
    public async Task<ProtocolAuthResult> AuthenticateApiKeyAsync(
        string rawApiKey, IPAddress? remoteIp = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(rawApiKey)) return new ProtocolAuthResult(false, null, null, FailureReason: "Missing API key.");
        string trimmed = rawApiKey.Trim();

        // Layout is "smk_" + 32 hex id + "_" + secret. Index 36 must be '_', and a length over 38
        // guarantees at least two secret characters.
        if (trimmed.StartsWith("smk_", StringComparison.Ordinal) && trimmed.Length > 38 && trimmed[36] == '_')
        {
            string idHex = trimmed.Substring(4, 32);
            string secretPart = trimmed.Substring(37);
            if (Guid.TryParseExact(idHex, "N", out Guid principalId))
            {
                if (await mailStore.GetPrincipalByIdAsync(principalId, ct).ConfigureAwait(false) is not { Type: PrincipalType.ApiKey, IsActive: true, DeletedAtUtc: null } p)
                {
                    // Only the first 8 id characters are logged.
                    await RecordFailedAttemptAsync(remoteIp, "smk:" + idHex[..8], ct).ConfigureAwait(false);
                    return new ProtocolAuthResult(false, null, null, FailureReason: "Invalid or revoked API key.");
                }
                IReadOnlyList<AppPassword> rows = await mailStore.ListAppPasswordsAsync(p.Id, ct).ConfigureAwait(false);
                foreach (AppPassword app in rows)
                {
                    if (!SecretTokenHasher.VerifyToken(secretPart, app.TokenHashHex)) continue;
                    if (app.ExpiresAtUtc is { } expires && expires <= DateTimeOffset.UtcNow)
                        return new ProtocolAuthResult(false, null, null, FailureReason: "API key has expired.");
                    if (remoteIp != null && app.AllowedCidrs.Length != 0 && !MatchesAnyCidr(remoteIp, app.AllowedCidrs))
                        return new ProtocolAuthResult(false, null, null, FailureReason: "Client IP not permitted for this API key.");
                    ClearFailures(remoteIp, p.Id);
                    return new ProtocolAuthResult(true, p, "ApiKey");
                }
                // Single key from create (stored in PasswordPhc) with no app_passwords row yet.
                if (rows.Count == 0 && !string.IsNullOrEmpty(p.PasswordPhc) && SecretTokenHasher.VerifyToken(secretPart, p.PasswordPhc))
                {
                    ClearFailures(remoteIp, p.Id);
                    return new ProtocolAuthResult(true, p, "ApiKey");
                }
            }
            // Reached also when the id is not valid hex.
            await RecordFailedAttemptAsync(remoteIp, "smk-invalid", ct, secret: trimmed).ConfigureAwait(false);
            return new ProtocolAuthResult(false, null, null, FailureReason: "Invalid API key.");
        }

        int colon = trimmed.IndexOf(':');
        // With "login:key", the part after the first colon is checked as a password on the API
        // scope, with its own failure accounting.
        if (colon > 0)
        {
            string user = trimmed[..colon];
            string pass = trimmed[(colon + 1)..];
            return await AuthenticateCredentialsAsync(user, pass, ApiScope, remoteIp, ct).ConfigureAwait(false);
        }

        await RecordFailedAttemptAsync(remoteIp, "api-key", ct).ConfigureAwait(false);
        return new ProtocolAuthResult(false, null, null, FailureReason: "Invalid API key.");
    }

    private static bool MatchesAnyCidr(IPAddress ip, string[] cidrs)
    {
        IPAddress ipv4 = NormalizeIp(ip);
        foreach (string raw in cidrs)
        {
            // Family must match, so an IPv4 client never matches an IPv6 network.
            if (IPNetwork.TryParse(raw, out IPNetwork net) && net.BaseAddress.AddressFamily == ipv4.AddressFamily && net.Contains(ipv4))
                return true;
            // A bare address without a prefix is matched exactly.
            if (IPAddress.TryParse(raw, out IPAddress? addr) && NormalizeIp(addr).Equals(ipv4))
                return true;
        }
        return false;
    }

    public static bool TryDecodeSaslPlain(string base64Payload, out string username, out string password)
    {
        username = string.Empty;
        password = string.Empty;
        try
        {
            byte[] bytes = Convert.FromBase64String(base64Payload.Trim());
            // SASL PLAIN is authzid NUL authcid NUL password. Without both NULs the payload is
            // refused.
            int firstNull = Array.IndexOf(bytes, (byte)0);
            if (firstNull < 0) return false;
            int secondNull = Array.IndexOf(bytes, (byte)0, firstNull + 1);
            if (secondNull < 0) return false;
            string authzid = Encoding.UTF8.GetString(bytes, 0, firstNull);
            string authcid = Encoding.UTF8.GetString(bytes, firstNull + 1, secondNull - firstNull - 1);
            password = Encoding.UTF8.GetString(bytes, secondNull + 1, bytes.Length - secondNull - 1);
            // When authcid is blank, authzid is used as the login name.
            username = string.IsNullOrWhiteSpace(authcid) ? authzid : authcid;
            return !string.IsNullOrWhiteSpace(username);
        }
        catch { return false; }
    }

    /// <summary>
    /// Clears credential-failure windows from an HTTP-layer credential attempt (API key or session login) once it succeeded.
    /// </summary>
    public void ClearWebAuthFailures(IPAddress? ip, Guid? principalId = null)
    {
        // Without a principal id nothing is cleared.
        if (principalId is { } accountId) ClearFailures(ip, accountId);
    }

    /// <summary>Charge one credential failure from an HTTP-layer credential attempt to shared brute-force tracking.</summary>
    /// <remarks>
    /// <paramref name="secret"/> is the credential presented for THIS attempt, so a client retrying one wrong password
    /// is charged once rather than on every retry. Omit it and every failure is charged.
    /// </remarks>
    public Task RecordWebAuthFailureAsync(IPAddress? ip, string attemptedUser, CancellationToken ct = default, Guid? principalId = null, string? secret = null)
        => RecordFailedAttemptAsync(ip, attemptedUser, ct, principalId, secret);

    private void ClearFailures(IPAddress? ip, Guid principalId)
        => RecordAccountSuccess(principalId, ip);

    private static (string ipKey, string cidr) FailureKey(IPAddress cleanIp)
    {
        if (cleanIp.AddressFamily != AddressFamily.InterNetworkV6)
            return (cleanIp.ToString(), cleanIp + "/32");
        // IPv6: a /64 is the unit typically allocated to one customer, so key the wall there.
        byte[] pref = cleanIp.GetAddressBytes();
        // The low 64 bits are zeroed, so 2001:db8::1 and 2001:db8::2 share the key
        // "2001:db8::/64".
        Array.Clear(pref, 8, 8);
        string pfx = new IPAddress(pref).ToString();
        return (pfx + "/64", pfx + "/64");
    }

    /// <summary>
    /// Order matters: the account is charged before the per-IP retry check, so a repeated wrong
    /// secret from one IP still counts against the account unless the account-level tag also
    /// repeats. The IP wall is skipped for a null or loopback address, but the account charge is
    /// not.
    /// </summary>
    private async Task RecordFailedAttemptAsync(IPAddress? ip, string attemptedUser, CancellationToken ct, Guid? accountId = null, string? secret = null)
    {
        // A null secret never counts as a repeat, so each call without a secret charges the
        // account again.
        if (accountId is { } acct && !IsRepeatedAccountSecret(acct, secret)) RecordAccountFailure(acct);
        // Once this (IP, user, secret) tag was seen within ten minutes, the IP window is not
        // charged again. A null IP or secret never counts as a repeat.
        if (IsRepeatedFailure(ip, attemptedUser, secret)) return; // retry ledger

        if (ip == null || IPAddress.IsLoopback(ip)) return;

        // The fail2ban wall and every bookkeeping structure below speak the same UNMAPPED IPv4: a client arriving as
        // ::ffff:1.2.3.4 is charged the same as 1.2.3.4.
        (string ipKey, string cidr) = FailureKey(NormalizeIp(ip));
        DateTimeOffset now = DateTimeOffset.UtcNow;

        // Over capacity, expired windows go first. If still full, an arbitrary fifth (4000 of
        // 20000) is dropped, which also resets those addresses' counts.
        if (_ipFailures.Count >= MaxTrackedFailureIps)
        {
            foreach (KeyValuePair<string, FailureWindow> kv in _ipFailures)
            {
                if (kv.Value.WindowExpiresUtc <= now)
                    _ipFailures.TryRemove(kv.Key, out _);
            }

            if (_ipFailures.Count >= MaxTrackedFailureIps)
            {
                foreach (var key in _ipFailures.Keys.Take(MaxTrackedFailureIps / 5).ToList())
                    _ipFailures.TryRemove(key, out _);
            }
        }

        // Compare-and-swap loop: when a concurrent failure changes the window between read and
        // write, the attempt retries instead of losing a count.
        bool ban;
        while (true)
        {
            // An expired window is replaced, not extended, so counts never carry past ten minutes
            // from the first failure of a window.
            if (!_ipFailures.TryGetValue(ipKey, out FailureWindow? current) || current.WindowExpiresUtc <= now)
            {
                // With a threshold of 1 or less, the very first failure trips the ban.
                bool banAtFirst = AutoBanThreshold <= 1;
                var opened = new FailureWindow(1, now.AddMinutes(10), banAtFirst);
                if (!(current == null ? _ipFailures.TryAdd(ipKey, opened) : _ipFailures.TryUpdate(ipKey, opened, current))) continue;
                ban = banAtFirst;
                break;
            }

            int next = current.Count + 1;
            // BanTriggered makes the trip fire once per window. With threshold 20, the 20th
            // failure bans and the 21st does not upsert the rule again.
            bool trip = !current.BanTriggered && next >= AutoBanThreshold;
            var updated = new FailureWindow(next, current.WindowExpiresUtc, current.BanTriggered || trip);
            if (!_ipFailures.TryUpdate(ipKey, updated, current)) continue;
            ban = trip;
            break;
        }

        // Only a charge that did not trip the ban is recorded per account. Forgiveness can
        // therefore never undo the failure that caused a ban.
        if (accountId is { } acctFail && !ban && _ipFailures.TryGetValue(ipKey, out FailureWindow? window)) // only attempts that did NOT trip the ban
        {
            EvictCacheIfFull(_ipAccountFailures, MaxTrackedFailureIps, now.UtcTicks, static v => v.WindowExpiresUtc.UtcTicks);
            // Keyed "ipKey|accountN". A charge from a newer window restarts the count at 1, so
            // forgiveness only subtracts failures from the current window.
            _ipAccountFailures.AddOrUpdate($"{ipKey}|{acctFail:N}",
                _ => new IpAccountFailures(1, window.WindowExpiresUtc),
                (_, prev) => prev.WindowExpiresUtc == window.WindowExpiresUtc
                    ? prev with { Count = prev.Count + 1 }
                    : new IpAccountFailures(1, window.WindowExpiresUtc));
        }

        if (ban)
        {
            try
            {
                var item = new SecurityRule
                {
                    Priority = 1,
                    Name = $"AutoBan {ipKey}",
                    CidrNetwork = cidr,
                    Action = SecurityAction.Block,
                    Permissions = SecurityPermissionFlags.None,
                    IsAutoBan = true,
                    Comment = $"Auto-banned after {AutoBanThreshold} failed login attempts (last target: {attemptedUser}).",
                    ExpiresAtUtc = now.Add(AutoBanDuration)
                };
                // CancellationToken.None: once the ban has tripped, the rule is persisted even if
                // the caller's request was cancelled.
                await mailStore.UpsertSecurityRuleAsync(item, CancellationToken.None).ConfigureAwait(false);
                // The hot cache is refreshed so that EvaluateIp blocks the address on the very
                // next attempt.
                await hotCache.RefreshAsync(CancellationToken.None).ConfigureAwait(false);
                eventBus.Publish(new MailServerEvent(now, "SecurityAutoBan",
                    $"Auto-banned IP {ipKey} for {AutoBanDuration.TotalMinutes:F0}m after {AutoBanThreshold} failed auth attempts."));
            }
            catch (Exception ex)
            {
                _exceptions.Record(ex, "ProtocolAuth", "AutoBanPersist", ExceptionSeverity.Warning, ipKey, attemptedUser);
                // When persisting fails, the trip flag is cleared so the next failure in the same
                // window can try the ban again. This runs only if the window still shows a
                // triggered ban.
                if (_ipFailures.TryGetValue(ipKey, out FailureWindow? banFail) && banFail.BanTriggered)
                    _ipFailures.TryUpdate(ipKey, banFail with { BanTriggered = false }, banFail);
            }
        }
    }

    private static IPAddress NormalizeIp(IPAddress ip)
        => ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;

    /// <summary>Failures one IP charged to one account within the current fail2ban window, forgiven once that account succeeds from the IP.</summary>
    private sealed record IpAccountFailures(int Count, DateTimeOffset WindowExpiresUtc);

    private sealed record AccountFailures(int Count, DateTimeOffset LastFailureUtc, DateTimeOffset LockedUntilUtc);
}
