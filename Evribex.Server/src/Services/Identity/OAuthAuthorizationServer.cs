/*
 * Runs an OAuth 2.0 authorization server inside the mail server. It issues authorization codes and
 * device codes, turns them into grants, and for each grant issues ES256 access tokens, optional ID
 * tokens and rotating refresh tokens. All mutable state (pending codes, device requests, grants
 * and the protected signing key) lives in one OAuthState, which is read through _state.Current and
 * changed only inside _state.UpdateAsync callbacks; most of those callbacks also call Prune to
 * drop expired entries. ExecuteAsync loads that state from the cluster. An access token stays
 * usable only while its grant exists, so revoking or pruning a grant cuts off its access tokens at
 * the next validation.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Storage;

namespace Evribex.Server.Services.Identity;

/// <summary>
/// Der integrierte OAuth2-Authorization-Server (RFC 6749 + PKCE, RFC 8628 Device Flow) —
/// die Grundlage für XOAUTH2-Logins der Mail-Clients (Thunderbird, MailCraft, CLI).
///
/// Ausgegebene Token: Access-Tokens sind kurzlebige ES256-JWTs (Signatur- und
/// Ablaufvalidierung, Grant-Prüfung gegen den in-memory Cluster-Zustand),
/// Refresh-Tokens sind opake Zufallszeichenketten (nur SHA-256
/// gespeichert; Rotation: jeder Refresh gibt ein neues Paar aus, das alte wird als
/// Vorgänger abgelegt — die Wiederholung des Vorgängers widerruft die ganze
/// Autorisierung).
///
/// Cluster: der gesamte Grant-, Code- und Geräte-Zustand samt Signaturschlüssel liegt
/// in oauth-state.json und wird im Cluster verteilt.
/// </summary>
public sealed partial class OAuthAuthorizationServer : BackgroundService
{
    /// <summary>
    /// Grant type strings as they arrive in token requests. Device grants record their flow as
    /// "device_code", not as this URN.
    /// </summary>
    public const string DeviceGrantType = "urn:ietf:params:oauth:grant-type:device_code";
    public const string AuthorizationCodeGrantType = "authorization_code";
    public const string RefreshTokenGrantType = "refresh_token";
    /// <summary>
    /// Client ids of the built-in clients declared in BuiltInClients.
    /// </summary>
    public const string ThunderbirdClientId = "thunderbird";
    public const string MailCraftClientId = "mailcraft";
    public const string CliClientId = "evribex-cli";
    public const string MailScope = "mail";
    public const string OfflineAccessScope = "offline_access";
    public const string OpenIdScope = "openid";

    /// <summary>
    /// Purpose label handed to the keyring both when the signing key is protected and when it is
    /// unprotected.
    /// </summary>
    private const string KeyPurpose = "oauth-signing-key";
    /// <summary>
    /// JWT type header written into every access token and required through ValidTypes on
    /// validation. CreateIdTokenAsync does not set it.
    /// </summary>
    private const string AccessTokenType = "at+jwt";
    /// <summary>
    /// Refresh tokens have the layout prefix + grant id as 32 hex digits + "_" + random text, so
    /// TryParseRefresh can find the grant before any hashing.
    /// </summary>
    private const string RefreshPrefix = "nxrt_";
    /// <summary>
    /// Twenty consonants; NewUserCode draws the eight user-code letters from this set.
    /// </summary>
    private const string UserCodeAlphabet = "BCDFGHJKLMNPQRSTVWXZ";

    /// <summary>
    /// The scopes NormalizeScope accepts. The spread appends every entry of AuthProtocols.All, so
    /// protocol names can also be requested as scopes.
    /// </summary>
    public static readonly string[] SupportedScopes =
    [
        "mail", "caldav", "carddav", "offline_access", "openid", "email", "profile",
        ..AuthProtocols.All
    ];

    /// <summary>
    /// Built-in clients, declared without a secret hash. Clients puts them in front of the
    /// configured ones while Settings.BuiltInClients is on. Their loopback redirect URIs carry no
    /// port, so they rely on the host-only matching in IsRedirectAllowed.
    /// </summary>
    public static IReadOnlyList<OAuthClient> BuiltInClients { get; } =
    [
        new OAuthClient
        {
            ClientId = ThunderbirdClientId, Name = "Mozilla Thunderbird",
            RedirectUris = ["http://localhost", "http://127.0.0.1", "https://localhost"],
            GrantTypes = [AuthorizationCodeGrantType, RefreshTokenGrantType],
            BuiltIn = true
        },
        new OAuthClient
        {
            ClientId = MailCraftClientId, Name = "MailCraft",
            RedirectUris = ["http://localhost", "http://127.0.0.1", "http://[::1]", "https://localhost"],
            GrantTypes = [DeviceGrantType, AuthorizationCodeGrantType, RefreshTokenGrantType],
            BuiltIn = true
        },
        new OAuthClient
        {
            ClientId = CliClientId, Name = "evribex CLI / Geräte",
            RedirectUris = ["http://localhost", "http://127.0.0.1"],
            GrantTypes = [DeviceGrantType, AuthorizationCodeGrantType, RefreshTokenGrantType],
            BuiltIn = true
        }
    ];

    /// <summary>
    /// Compact JSON for the persisted oauth-state.json.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    private readonly ClusterJsonStateStore<OAuthState> _state;
    private readonly ServerSecretKeyring _keyring;
    private readonly IdentitySourceService _identity;
    private readonly IMailStore _store;
    private readonly IMailEventBus _eventBus;
    private readonly ILogger<OAuthAuthorizationServer> _logger;
    /// <summary>
    /// The decoded signing key together with the protected string it came from. GetSigningKeyAsync
    /// reuses it only while the shared state still holds that same protected string, so a key
    /// replaced elsewhere in the cluster is decoded again.
    /// </summary>
    private (string Protected, ECDsaSecurityKey Key)? _key;
    /// <summary>
    /// Lets only one caller on this node generate or decode the signing key at a time.
    /// </summary>
    private readonly SemaphoreSlim _keyGate = new(1, 1);
    /// <summary>
    /// Time of the last pending poll per device-code hash. It is held in memory on this node only
    /// and feeds the slow_down answer in PollDeviceAsync.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _devicePolls = new(StringComparer.Ordinal);

    public OAuthAuthorizationServer(
        IClusterCoordinator cluster,
        IMailEventBus eventBus,
        ServerSecretKeyring keyring,
        IdentitySourceService identity,
        IMailStore store,
        IOptions<StorageOptions> storageOptions,
        ILogger<OAuthAuthorizationServer> logger)
    {
        _keyring = keyring;
        _identity = identity;
        _store = store;
        _eventBus = eventBus;
        _logger = logger;
        // The state is persisted as oauth-state.json in the data directory and shared with the
        // cluster under the given key and name.
        _state = new ClusterJsonStateStore<OAuthState>(
            Path.Combine(storageOptions.Value.DataDirectory, "oauth-state.json"),
            "identity:oauth:v1", "identity-oauth", cluster, logger, Json);
    }

    /// <summary>
    /// Loads the cluster copy of the state first, then listens for changes on the event bus until
    /// the host stops. A cancellation during shutdown ends the task quietly; any other exception
    /// propagates.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await _state.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            await _state.ListenAsync(_eventBus, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }


    // --- Konfiguration / Clients ---

    public OAuthServerSettings Settings => _identity.OAuth;

    /// <summary>
    /// When false, ValidateAccessTokenAsync rejects every token.
    /// </summary>
    public bool Enabled => Settings.Enabled;

    public IReadOnlyList<OAuthClient> Clients
    {
        get
        {
            // Builds a new list on each call, with built-in clients first and configured clients
            // after them.
            var s = Settings;
            var list = new List<OAuthClient>(s.Clients.Count + 2);
            if (s.BuiltInClients)
            {
                list.AddRange(BuiltInClients);
            }
            list.AddRange(s.Clients);
            return list;
        }
    }

    public OAuthClient? FindClient(string? clientId)
    {
        if (string.IsNullOrWhiteSpace(clientId))
        {
            return null;
        }
        // The id is trimmed and compared case-sensitively, and disabled clients are skipped.
        // Because built-ins come first, an enabled built-in wins over a configured client with the
        // same id.
        return Clients.FirstOrDefault(c => c.Enabled && string.Equals(c.ClientId, clientId.Trim(), StringComparison.Ordinal));
    }

    /// <summary>Vertraulicher Client: Secret prüfen (Klartext gegen SHA-256); Public-Client: ohne Secret.</summary>
    public static bool AuthenticateClient(OAuthClient client, string? secret)
    {
        // A public client succeeds only when it sends no secret, so a public client that does send
        // one is rejected.
        if (client.IsPublic)
        {
            return string.IsNullOrEmpty(secret);
        }
        if (string.IsNullOrEmpty(secret))
        {
            return false;
        }
        // FixedTimeEquals takes the same time wherever the hex strings differ and returns false
        // when their lengths differ.
        var hash = Sha256Hex(secret);
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(hash), Encoding.ASCII.GetBytes(client.SecretSha256));
    }

    /// <summary>Exakter Redirect-Abgleich (RFC 6749 §3.1.2.2); Loopback-Clients erlauben zusätzlich jeden Port (RFC 8252 §7.3).</summary>
    public static bool IsRedirectAllowed(OAuthClient client, string? redirectUri)
    {
        // Missing, relative or fragment-bearing redirect URIs are rejected before any registered
        // URI is looked at.
        if (string.IsNullOrWhiteSpace(redirectUri) ||
            !Uri.TryCreate(redirectUri, UriKind.Absolute, out var redirect) ||
            !string.IsNullOrEmpty(redirect.Fragment))
        {
            return false;
        }
        foreach (var registered in client.RedirectUris)
        {
            // An exact, case-sensitive string match is tried first.
            if (string.Equals(registered, redirectUri, StringComparison.Ordinal))
            {
                return true;
            }
            if (Uri.TryCreate(registered, UriKind.Absolute, out var reg))
            {
                var regLoopback = reg.Scheme == Uri.UriSchemeHttp &&
                                  reg.Host is "localhost" or "127.0.0.1" or "[::1]" &&
                                  reg.IsDefaultPort && reg.AbsolutePath == "/";
                if (regLoopback && redirect.Scheme == Uri.UriSchemeHttp &&
                    string.Equals(redirect.Host, reg.Host, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                if (reg.Scheme == Uri.UriSchemeHttps && reg.Host == "localhost" && reg.AbsolutePath == "/" &&
                    redirect.Scheme == Uri.UriSchemeHttps && redirect.Host == "localhost")
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>null bei unbekanntem Scope; Standard (Mail-Clients): "mail offline_access".</summary>
    public static string? NormalizeScope(string? requested)
    {
        // An empty request falls back to "mail offline_access". Entries are trimmed, order is kept
        // and duplicates are dropped: "openid  mail openid" becomes "openid mail". A single
        // unknown entry makes the whole result null.
        var raw = string.IsNullOrWhiteSpace(requested) ? "mail offline_access" : requested;
        var parts = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Any(p => !SupportedScopes.Contains(p, StringComparer.Ordinal)))
        {
            return null;
        }
        return string.Join(' ', parts.Distinct(StringComparer.Ordinal));
    }

    /// <summary>Prüft, ob ein Scope den Zugriff auf ein Protokoll erlaubt ("mail" schließt alle Protokolle ein); "dav" deckt CalDAV, CardDAV und die DAV-Discovery ab.</summary>
    public static bool ScopeAllows(string scope, string protocol)
    {
        // Any scope containing "mail" allows every protocol. Otherwise, a scope of "caldav" allows
        // "caldav" and "dav-discovery" but not "carddav", and other protocols need their own name
        // in the scope.
        var parts = scope.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        bool Has(string s) => parts.Contains(s, StringComparer.Ordinal);
        return Has("mail")
            || (protocol == "caldav" ? Has("dav") || Has("caldav")
            : protocol == "carddav" ? Has("dav") || Has("carddav")
            : protocol == "dav-discovery" ? Has("dav") || Has("caldav") || Has("carddav")
            : Has(protocol));
    }

    /// <summary>Legt beim ersten Aufruf den Issuer fest und speichert ihn; danach gilt der gespeicherte Wert.</summary>
    public async Task<string> EnsureIssuerAsync(string candidate, CancellationToken ct = default)
    {
        // Changes the shared settings object and persists it on first use. Once an issuer is
        // stored, later candidates are ignored, and trailing slashes are always trimmed.
        var s = Settings;
        if (!string.IsNullOrWhiteSpace(s.Issuer))
        {
            return s.Issuer.TrimEnd('/');
        }
        var issuer = candidate.TrimEnd('/');
        s.Issuer = issuer;
        await _identity.SaveOAuthAsync(s, ct).ConfigureAwait(false);
        return issuer;
    }

    // --- Autorisierungs-Code (Browser-PKCE für Thunderbird) ---

    public async Task<string> CreateCodeAsync(
        OAuthClient client, string redirectUri, string codeChallenge, string scope, string? nonce,
        Principal principal, bool mfaVerified, string? userAgent, string? remoteIp, CancellationToken ct = default)
    {
        // Only the SHA-256 of the 32 random bytes (43 base64url characters) is stored. The plain
        // code is returned once to the caller and expires after 60 seconds.
        var code = Random(32);
        var pending = new OAuthPendingCode
        {
            CodeSha256 = Sha256Hex(code),
            ClientId = client.ClientId,
            RedirectUri = redirectUri,
            CodeChallenge = codeChallenge,
            Scope = scope,
            Nonce = nonce,
            PrincipalId = principal.Id,
            MfaVerified = mfaVerified,
            UserAgent = Truncate(userAgent, 200),
            RemoteIp = remoteIp,
            ExpiresUtc = DateTimeOffset.UtcNow.AddSeconds(60)
        };
        // Expired entries are pruned in the same write that adds the code.
        await _state.UpdateAsync(s =>
        {
            Prune(s);
            s.Codes.Add(pending);
            return s;
        }, ct).ConfigureAwait(false);
        return code;
    }

    public async Task<OAuthTokenResult> RedeemCodeAsync(OAuthClient client, string? code, string? redirectUri, string? codeVerifier, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return OAuthTokenResult.Fail("invalid_request", "code is missing.");
        }
        // The code is trimmed before hashing, matching how it was hashed at creation.
        var hash = Sha256Hex(code.Trim());
        OAuthPendingCode? pending = null;
        // Einzelverwendung: Code wird immer verbraucht (auch bei falscher PKCE — RFC 6749 §4.1.2).
        await _state.UpdateAsync(s =>
        {
            // The matching code is removed before any check runs, so a second redemption finds
            // nothing even if the first one failed.
            pending = s.Codes.FirstOrDefault(c => c.CodeSha256 == hash);
            if (pending is not null)
            {
                s.Codes.Remove(pending);
            }
            Prune(s);
            return s;
        }, ct).ConfigureAwait(false);
        // Expiry is checked after removal, so an expired code is also gone afterwards.
        if (pending is null || pending.ExpiresUtc <= DateTimeOffset.UtcNow)
        {
            return OAuthTokenResult.Fail("invalid_grant", "The authorization code is invalid or expired.");
        }
        if (!string.Equals(pending.ClientId, client.ClientId, StringComparison.Ordinal))
        {
            return OAuthTokenResult.Fail("invalid_grant", "The code was issued to another client.");
        }
        // The redirect URI must equal the one stored at creation exactly; a null redirect URI
        // fails here.
        if (!string.Equals(pending.RedirectUri, redirectUri, StringComparison.Ordinal))
        {
            return OAuthTokenResult.Fail("invalid_grant", "redirect_uri does not match.");
        }
        if (!VerifyPkce(codeVerifier, pending.CodeChallenge))
        {
            return OAuthTokenResult.Fail("invalid_grant", "PKCE verification failed.");
        }
        // The account is checked again at redemption, because it may have been disabled or deleted
        // after the code was issued.
        var principal = await _store.GetPrincipalByIdAsync(pending.PrincipalId, ct).ConfigureAwait(false);
        if (principal is null || !principal.IsActive || principal.DeletedAtUtc is not null)
        {
            return OAuthTokenResult.Fail("invalid_grant", "The account is disabled.");
        }
        // The stored nonce is passed on so the ID token can echo it, and the grant is labelled
        // with the authorization_code flow.
        return await IssueNewGrantAsync(client, principal, pending.Scope, pending.Nonce, AuthorizationCodeGrantType,
            pending.MfaVerified, pending.UserAgent, pending.RemoteIp, ct).ConfigureAwait(false);
    }

    /// <summary>PKCE (RFC 7636): Challenge = BASE64URL(SHA256(verifier)) ohne Padding, Verifier 43–128 Zeichen [A-Za-z0-9-._~].</summary>
    public static bool VerifyPkce(string? verifier, string challenge)
    {
        // The verifier length is checked before hashing: a 42-character verifier fails, and a
        // 43-character one made only of unreserved characters goes on to hashing.
        if (string.IsNullOrEmpty(verifier) || verifier.Length is < 43 or > 128 ||
            verifier.Any(ch => !char.IsAsciiLetterOrDigit(ch) && ch is not ('-' or '.' or '_' or '~')))
        {
            return false;
        }
        // Only the hashed (S256) form is compared: the base64url SHA-256 of the verifier, without
        // padding, must equal the stored challenge byte for byte.
        var computed = Microsoft.IdentityModel.Tokens.Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier!)));
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(computed), Encoding.ASCII.GetBytes(challenge));
    }

    // --- Device Authorization (RFC 8628) für Geräte/MailCraft ---

    public async Task<OAuthDeviceStart> StartDeviceAsync(OAuthClient client, string scope,
        string? userAgent, string? remoteIp, CancellationToken ct = default)
    {
        // The device code is 32 random bytes and only its hash is stored; the user code is stored
        // in plain text because users type it in. Entries expire after ten minutes.
        var deviceCode = Random(32);
        var userCode = NewUserCode();
        var entry = new OAuthDeviceAuthorization
        {
            DeviceCodeSha256 = Sha256Hex(deviceCode),
            UserCode = userCode,
            ClientId = client.ClientId,
            Scope = scope,
            UserAgent = Truncate(userAgent, 200),
            RemoteIp = remoteIp,
            ExpiresUtc = DateTimeOffset.UtcNow.AddMinutes(10)
        };
        await _state.UpdateAsync(s =>
        {
            Prune(s);
            s.Devices.Add(entry);
            return s;
        }, ct).ConfigureAwait(false);
        // 600 seconds matches the ten-minute expiry above, and 5 matches the interval named in the
        // slow_down message.
        return new OAuthDeviceStart(deviceCode, userCode, 600, 5);
    }

    /// <summary>Offene Anforderung zum vom Menschen eingegebenen User-Code.</summary>
    public OAuthDeviceAuthorization? FindDevice(string? userCode)
    {
        // Input whose normalized form is not eight characters long is rejected without searching
        // the state.
        var normalized = NormalizeUserCode(userCode);
        if (normalized.Length != 8)
        {
            return null;
        }
        // Reads the current snapshot without writing. Only pending, unexpired requests are
        // returned.
        return _state.Current.Devices.FirstOrDefault(d => NormalizeUserCode(d.UserCode) == normalized &&
                                                          d.ExpiresUtc > DateTimeOffset.UtcNow && d.Status == "pending");
    }

    /// <summary>
    /// Marks the first matching pending, unexpired request as approved or denied and records who
    /// decided. Returns false when nothing matched, so a request already decided cannot be decided
    /// again.
    /// </summary>
    public async Task<bool> DecideDeviceAsync(string userCode, Principal principal, bool approve, bool mfaVerified, CancellationToken ct = default)
    {
        var normalized = NormalizeUserCode(userCode);
        var done = false;
        await _state.UpdateAsync(s =>
        {
            var match = s.Devices.FirstOrDefault(x => NormalizeUserCode(x.UserCode) == normalized &&
                                                      x.Status == "pending" && x.ExpiresUtc > DateTimeOffset.UtcNow);
            if (match is not null)
            {
                match.Status = approve ? "approved" : "denied";
                match.PrincipalId = principal.Id;
                match.MfaVerified = mfaVerified;
                done = true;
            }
            return s;
        }, ct).ConfigureAwait(false);
        return done;
    }

    /// <summary>
    /// Answers the device's token poll. It returns authorization_pending or slow_down while the
    /// request waits, and once it is decided, deletes the request and issues a grant or returns
    /// access_denied.
    /// </summary>
    public async Task<OAuthTokenResult> PollDeviceAsync(OAuthClient client, string? deviceCode, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(deviceCode))
        {
            return OAuthTokenResult.Fail("invalid_request", "device_code is missing.");
        }
        var hash = Sha256Hex(deviceCode.Trim());
        // The lookup uses the current snapshot. A device code held by another client is reported
        // the same way as an unknown one.
        var device = _state.Current.Devices.FirstOrDefault(x => x.DeviceCodeSha256 == hash);
        if (device is null || !string.Equals(device.ClientId, client.ClientId, StringComparison.Ordinal))
        {
            return OAuthTokenResult.Fail("invalid_grant", "Unknown device code.");
        }
        if (device.ExpiresUtc <= DateTimeOffset.UtcNow)
        {
            return OAuthTokenResult.Fail("expired_token", "The device code expired.");
        }

        var now = DateTimeOffset.UtcNow;
        if (device.Status == "pending")
        {
            // The timestamp is updated on every pending poll, including too-fast ones. Polls at 0
            // s and 5 s both return pending, a poll at 8 s returns slow_down, and a poll at 13 s
            // returns pending again.
            var tooFast = _devicePolls.TryGetValue(hash, out var last) && now - last < TimeSpan.FromSeconds(4);
            _devicePolls[hash] = now;
            // Once more than 10,000 devices are tracked, the whole table is cleared, which resets
            // the rate tracking for every device on this node.
            if (_devicePolls.Count > 10_000)
            {
                _devicePolls.Clear();
            }
            return tooFast
                ? OAuthTokenResult.Fail("slow_down", "Polling too fast; wait at least 5 seconds.")
                : OAuthTokenResult.Fail("authorization_pending", "The user has not approved the request yet.");
        }

        // Einmalige Einlösung: die Anforderung wird sofort gelöscht.
        await _state.UpdateAsync(s =>
        {
            // A decided request is deleted whether it was approved or denied, before the outcome
            // is looked at.
            s.Devices.RemoveAll(x => x.DeviceCodeSha256 == hash);
            Prune(s);
            return s;
        }, ct).ConfigureAwait(false);
        _devicePolls.TryRemove(hash, out _);
        // A denial, or an approval without a recorded principal, ends the flow as access_denied.
        if (device.Status != "approved" || device.PrincipalId is null)
        {
            return OAuthTokenResult.Fail("access_denied", "The user denied the request.");
        }
        var principal = await _store.GetPrincipalByIdAsync(device.PrincipalId.Value, ct).ConfigureAwait(false);
        if (principal is null || !principal.IsActive || principal.DeletedAtUtc is not null)
        {
            return OAuthTokenResult.Fail("access_denied", "The account is disabled.");
        }
        // Device grants carry no nonce, so any ID token issued here has no nonce claim.
        return await IssueNewGrantAsync(client, principal, device.Scope, null, "device_code",
            device.MfaVerified, device.UserAgent, device.RemoteIp, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds nine characters: eight drawn uniformly from UserCodeAlphabet through
    /// RandomNumberGenerator.GetInt32, with a hyphen at index 4, giving the shape XXXX-XXXX.
    /// </summary>
    private static string NewUserCode()
    {
        Span<char> buffer = stackalloc char[9];
        for (var i = 0; i < 9; i++)
        {
            buffer[i] = i == 4 ? '-' : UserCodeAlphabet[RandomNumberGenerator.GetInt32(UserCodeAlphabet.Length)];
        }
        return new string(buffer);
    }

        // --- Refresh (mit Rotation + Wiederverwendungs-Schutz) ---

    public async Task<OAuthTokenResult> RefreshAsync(OAuthClient client, string? refreshToken, string? scope, CancellationToken ct = default)
    {
        // The grant id is taken from the token text itself. A token that does not parse fails
        // without touching the state.
        if (!TryParseRefresh(refreshToken, out var grantId))
        {
            return OAuthTokenResult.Fail("invalid_grant", "Invalid refresh token.");
        }
        string? narrowed = null;
        if (!string.IsNullOrWhiteSpace(scope))
        {
            // A requested scope may only narrow the grant: every requested entry must already be
            // in the grant's scope. This check reads the current snapshot, and for an unknown
            // grant the granted list is empty, so any requested scope fails.
            narrowed = NormalizeScope(scope);
            var granted = _state.Current.Grants.TryGetValue(grantId, out var g)
                ? g.Scope.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                : [];
            if (narrowed is null || narrowed.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(p => !granted.Contains(p, StringComparer.Ordinal)))
            {
                return OAuthTokenResult.Fail("invalid_scope", "The scope exceeds the original grant.");
            }
        }
        var hash = Sha256Hex(refreshToken!.Trim());
        // The replacement token is built before the state update. It only becomes valid if the
        // update reaches the "ok" branch.
        var newRefresh = RefreshPrefix + grantId.ToString("N") + "_" + Random(32);
        var newHash = Sha256Hex(newRefresh);
        var now = DateTimeOffset.UtcNow;
        OAuthGrant? grant = null;
        // Stays "invalid" unless the update sets it to "expired", "ok" or "reuse".
        string outcome = "invalid";
        var settings = Settings;
        await _state.UpdateAsync(s =>
        {
            // An unknown grant, or a grant belonging to another client, leaves the state
            // untouched.
            if (!s.Grants.TryGetValue(grantId, out var g) || !string.Equals(g.ClientId, client.ClientId, StringComparison.Ordinal))
            {
                return s;
            }
            if (FixedEquals(g.RefreshTokenSha256, hash))
            {
                // A refresh token presented after its own expiry or after the grant's hard limit
                // removes the grant.
                if (g.RefreshExpiresUtc <= now || g.MaxExpiresUtc <= now)
                {
                    s.Grants.Remove(grantId);
                    outcome = "expired";
                    return s;
                }
                // Rotation: altes Refresh-Token als Vorgänger — dessen Wiederholung = Diebstahl.
                g.PreviousRefreshTokenSha256 = g.RefreshTokenSha256;
                // The new hash replaces the current one, and the old hash stays valid only as a
                // reuse trap.
                g.RefreshTokenSha256 = newHash;
                g.Generation++;
                g.LastUsedUtc = now;
                // The refresh expiry restarts from now but is capped at MaxExpiresUtc. With
                // RefreshTokenDays = 30 and the grant limit 12 days away, the token expires in 12
                // days.
                var refreshExpiry = now.AddDays(Math.Clamp(settings.RefreshTokenDays, 1, 3650));
                g.RefreshExpiresUtc = refreshExpiry < g.MaxExpiresUtc ? refreshExpiry : g.MaxExpiresUtc;
                grant = g;
                outcome = "ok";
            }
            else if (g.PreviousRefreshTokenSha256 is { } prev && FixedEquals(prev, hash))
            {
                // The previous token was presented again, so the whole grant is removed. Tokens
                // older than the previous one match neither branch and end as "invalid" without
                // revocation.
                s.Grants.Remove(grantId);
                outcome = "reuse";
            }
            return s;
        }, ct).ConfigureAwait(false);

        // The event and the log entry are written after the state update has already removed the
        // grant.
        if (outcome == "reuse")
        {
            // Autorisierung kompromittiert: der Grant ist bereits entfernt.
            _eventBus.Publish(new MailServerEvent(now, "OAuthRefreshReuse",
                $"OAuth refresh token of client {client.ClientId} was used twice; grant {grantId} revoked."));
            _logger.LogWarning("OAuth refresh token reuse detected for grant {Grant} (client {Client}); grant revoked.", grantId, client.ClientId);
            return OAuthTokenResult.Fail("invalid_grant", "Refresh token reuse detected; the authorization was revoked.");
        }
        if (grant is null)
        {
            return OAuthTokenResult.Fail("invalid_grant", outcome == "expired" ? "The authorization expired; sign in again." : "Invalid refresh token.");
        }

        var principal = await _store.GetPrincipalByIdAsync(grant.PrincipalId, ct).ConfigureAwait(false);
        if (principal is null || !principal.IsActive || principal.DeletedAtUtc is not null)
        {
            // The rotation has already been stored, so a disabled or deleted account additionally
            // loses the grant here.
            await RevokeGrantAsync(grant.Id, null, ct).ConfigureAwait(false);
            return OAuthTokenResult.Fail("invalid_grant", "The account is disabled.");
        }
        // A narrowed scope applies to this access token and to the response only; the grant keeps
        // its full scope.
        var effectiveScope = narrowed ?? grant.Scope;
        var (access, expiresIn) = await CreateAccessTokenAsync(grant, principal, effectiveScope, ct).ConfigureAwait(false);
        return new OAuthTokenResult(access, expiresIn, newRefresh, effectiveScope, null);
    }

    // --- Widerruf ---

    /// <summary>RFC 7009: nur der eigene Client darf widerrufen; unbekannte Token liefern trotzdem Erfolg.</summary>
    public async Task RevokeTokenAsync(OAuthClient client, string? token, CancellationToken ct = default)
    {
        // Empty tokens return without error, and so does every other case that finds no grant.
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }
        Guid? grantId = null;
        // A refresh token counts only if it equals the grant's current token. A previous token is
        // not matched here and does not trigger reuse revocation.
        if (TryParseRefresh(token, out var gid))
        {
            if (_state.Current.Grants.TryGetValue(gid, out var byGrant) && FixedEquals(byGrant.RefreshTokenSha256, Sha256Hex(token.Trim())))
            {
                grantId = gid;
            }
        }
        else
        {
            // Anything that does not parse as a refresh token is treated as an access token.
            // Tokens that fail validation yield no grant.
            var access = await ValidateAccessTokenAsync(token, ct).ConfigureAwait(false);
            if (access is not null)
            {
                grantId = access.Grant.Id;
            }
        }
        // Only a grant owned by the calling client is revoked.
        if (grantId is not null && _state.Current.Grants.TryGetValue(grantId.Value, out var grant) && grant.ClientId == client.ClientId)
        {
            await RevokeGrantAsync(grantId.Value, null, ct).ConfigureAwait(false);
        }
    }

    public async Task<bool> RevokeGrantAsync(Guid grantId, Guid? principalId, CancellationToken ct = default)
    {
        var removed = false;
        await _state.UpdateAsync(s =>
        {
            // A null principalId removes the grant for any owner. Otherwise the grant must belong
            // to that principal, which stops callers from revoking someone else's grant by id.
            if (s.Grants.TryGetValue(grantId, out var g) && (principalId is null || g.PrincipalId == principalId))
            {
                s.Grants.Remove(grantId);
                removed = true;
            }
            return s;
        }, ct).ConfigureAwait(false);
        return removed;
    }

    /// <summary>Alle Autorisierungen eines Kontos widerrufen: Access-Tokens verlieren damit sofort ihren Grant.</summary>
    public async Task<int> RevokeAllAsync(Guid principalId, CancellationToken ct = default)
    {
        var count = 0;
        // The snapshot check avoids a cluster write when the principal has no grants.
        if (!_state.Current.Grants.Values.Any(g => g.PrincipalId == principalId))
        {
            return 0;
        }
        await _state.UpdateAsync(s =>
        {
            foreach (var id in s.Grants.Values.Where(g => g.PrincipalId == principalId).Select(g => g.Id).ToArray())
            {
                s.Grants.Remove(id);
                count++;
            }
            return s;
        }, ct).ConfigureAwait(false);
        return count;
    }

    /// <summary>
    /// Filters only on MaxExpiresUtc, so a grant whose refresh token has expired still appears
    /// until Prune removes it. The most recently used grants come first.
    /// </summary>
    public IReadOnlyList<OAuthGrant> GrantsOf(Guid principalId)
        => _state.Current.Grants.Values.Where(g => g.PrincipalId == principalId && g.MaxExpiresUtc > DateTimeOffset.UtcNow)
            .OrderByDescending(g => g.LastUsedUtc).ToArray();

    /// <summary>
    /// A null tenant lists grants of all tenants.
    /// </summary>
    public IReadOnlyList<OAuthGrant> Grants(Guid? tenantId)
        => _state.Current.Grants.Values.Where(g => tenantId is null || g.TenantId == tenantId.Value)
            .Where(g => g.MaxExpiresUtc > DateTimeOffset.UtcNow)
            .OrderByDescending(g => g.LastUsedUtc).ToArray();

    // --- Token-Ausgabe ---

    private async Task<OAuthTokenResult> IssueNewGrantAsync(
        OAuthClient client, Principal principal, string scope, string? nonce, string flow,
        bool mfa, string? userAgent, string? remoteIp, CancellationToken ct)
    {
        var settings = Settings;
        // The issuer is written into the grant and into every token, so without it no grant is
        // created. EnsureIssuerAsync is what stores it.
        if (string.IsNullOrWhiteSpace(settings.Issuer))
        {
            return OAuthTokenResult.Fail("server_error", "The issuer is not configured.", 500);
        }
        var now = DateTimeOffset.UtcNow;
        // MaxExpiresUtc is the grant's hard end: GrantMaxDays is clamped to between 1 and 3650
        // days, and refresh rotation never extends past it.
        var grant = new OAuthGrant
        {
            PrincipalId = principal.Id,
            TenantId = principal.TenantId,
            PrincipalName = principal.Name,
            ClientId = client.ClientId,
            ClientName = client.Name,
            Scope = scope,
            Issuer = settings.Issuer.TrimEnd('/'),
            Flow = flow,
            MfaVerified = mfa,
            UserAgent = userAgent,
            RemoteIp = remoteIp,
            CreatedAtUtc = now,
            LastUsedUtc = now,
            MaxExpiresUtc = now.AddDays(Math.Clamp(settings.GrantMaxDays, 1, 3650))
        };
        var refreshExpiry = now.AddDays(Math.Clamp(settings.RefreshTokenDays, 1, 3650));
        // The first refresh expiry is the earlier of now + RefreshTokenDays and the grant's hard
        // end.
        grant.RefreshExpiresUtc = refreshExpiry < grant.MaxExpiresUtc ? refreshExpiry : grant.MaxExpiresUtc;
        var refresh = RefreshPrefix + grant.Id.ToString("N") + "_" + Random(32);
        grant.RefreshTokenSha256 = Sha256Hex(refresh);

        await _state.UpdateAsync(s =>
        {
            Prune(s);
            // The grant is stored before any token is signed, so ValidateAccessTokenAsync can find
            // it as soon as the caller sends the token.
            s.Grants[grant.Id] = grant;
            return s;
        }, ct).ConfigureAwait(false);

        var (access, expiresIn) = await CreateAccessTokenAsync(grant, principal, scope, ct).ConfigureAwait(false);
        string? idToken = null;
        // An ID token is added only when the scope contains exactly "openid".
        if (scope.Split(' ').Contains("openid"))
        {
            idToken = await CreateIdTokenAsync(grant, principal, nonce, ct).ConfigureAwait(false);
        }
        // Each new grant is reported as a successful login with the "oauth" method.
        _eventBus.Publish(new LoginActivityEvent(now, principal.Id, principal.TenantId, principal.Name, "oauth",
            "OAuth:" + client.ClientId, true, remoteIp, userAgent, null));
        return new OAuthTokenResult(access, expiresIn, refresh, scope, idToken);
    }

    private async Task<(string Access, int ExpiresIn)> CreateAccessTokenAsync(OAuthGrant grant, Principal principal, string scope, CancellationToken ct)
    {
        // The lifetime is clamped to between 5 and 1440 minutes; a setting of 60 gives an exp one
        // hour ahead and expires_in 3600.
        var minutes = Math.Clamp(Settings.AccessTokenMinutes, 5, 1440);
        var key = await GetSigningKeyAsync(ct).ConfigureAwait(false);
        var now = DateTime.UtcNow;
        // The issuer also serves as the audience. nbf is set 30 seconds back to absorb clock
        // drift. The gid claim ties the token to its grant, and jti is a fresh random id.
        var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = grant.Issuer,
            Audience = grant.Issuer,
            TokenType = AccessTokenType,
            IssuedAt = now,
            NotBefore = now.AddSeconds(-30),
            Expires = now.AddMinutes(minutes),
            Claims = new Dictionary<string, object?>
            {
                ["sub"] = principal.Id.ToString("D"),
                ["email"] = principal.Name,
                ["tid"] = principal.TenantId.ToString("D"),
                ["scope"] = scope,
                ["client_id"] = grant.ClientId,
                ["gid"] = grant.Id.ToString("N"),
                ["jti"] = Guid.NewGuid().ToString("N")
            },
            SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.EcdsaSha256)
        });
        return (token, minutes * 60);
    }

    /// <summary>
    /// The ID token's audience is the client id rather than the issuer. auth_time is the moment the
    /// token is signed, and its lifetime follows the access token setting.
    /// </summary>
    private async Task<string> CreateIdTokenAsync(OAuthGrant grant, Principal principal, string? nonce, CancellationToken ct)
    {
        var key = await GetSigningKeyAsync(ct).ConfigureAwait(false);
        var now = DateTime.UtcNow;
        var claims = new Dictionary<string, object?>
        {
            ["sub"] = principal.Id.ToString("D"),
            ["email"] = principal.Name,
            ["email_verified"] = true,
            ["name"] = string.IsNullOrWhiteSpace(principal.DisplayName) ? principal.Name : principal.DisplayName,
            ["auth_time"] = new DateTimeOffset(now).ToUnixTimeSeconds()
        };
        // The nonce claim is added only when the authorization request carried one.
        if (!string.IsNullOrEmpty(nonce))
        {
            claims["nonce"] = nonce;
        }
        return new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = grant.Issuer,
            Audience = grant.ClientId,
            IssuedAt = now,
            Expires = now.AddMinutes(Math.Clamp(Settings.AccessTokenMinutes, 5, 1440)),
            Claims = claims,
            SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.EcdsaSha256)
        });
    }

    /// <summary>Access-Token prüfen (IMAP/SMTP XOAUTH2, Userinfo): Signatur/Ablauf + Grant-Existenz; die Kontoprüfung obliegt dem Aufrufer.</summary>
    public async Task<OAuthAccessToken?> ValidateAccessTokenAsync(string? token, CancellationToken ct = default)
    {
        // Oversized tokens, and every token while the server is disabled, are rejected before any
        // parsing.
        if (string.IsNullOrWhiteSpace(token) || token.Length > 8192 || !Enabled)
        {
            return null;
        }
        JsonWebToken jwt;
        try
        {
            // The token is first parsed without verification only to read gid; malformed input
            // throws ArgumentException and yields null.
            jwt = new JsonWebToken(token.Trim());
        }
        catch (ArgumentException)
        {
            return null;
        }
        // The grant must still exist and be within its hard limit before the signature is checked.
        // A revoked or pruned grant therefore invalidates its unexpired tokens.
        if (!jwt.TryGetPayloadValue<string>("gid", out var gidText) || !Guid.TryParseExact(gidText, "N", out var grantId) ||
            !_state.Current.Grants.TryGetValue(grantId, out var grant) || grant.MaxExpiresUtc <= DateTimeOffset.UtcNow)
        {
            return null;
        }
        var key = await GetSigningKeyAsync(ct).ConfigureAwait(false);
        // Signature, ES256 algorithm, at+jwt type, issuer, audience and expiry are all enforced,
        // with two minutes of clock skew.
        var validation = await new JsonWebTokenHandler().ValidateTokenAsync(token.Trim(), new TokenValidationParameters
        {
            ValidIssuer = grant.Issuer,
            ValidAudience = grant.Issuer,
            IssuerSigningKey = key,
            ValidAlgorithms = [SecurityAlgorithms.EcdsaSha256],
            ValidTypes = [AccessTokenType],
            RequireSignedTokens = true,
            RequireExpirationTime = true,
            ValidateLifetime = true,
            ClockSkew = TimeSpan.FromMinutes(2)
        }).ConfigureAwait(false);
        if (!validation.IsValid || validation.SecurityToken is not JsonWebToken validated)
        {
            return null;
        }
        // The subject must be the grant's principal, so a token carrying a gid that belongs to
        // another account is rejected.
        if (!validated.TryGetPayloadValue<string>("sub", out var sub) || !Guid.TryParse(sub, out var principalId) ||
            principalId != grant.PrincipalId)
        {
            return null;
        }
        // A token without a scope claim falls back to the grant's full scope.
        validated.TryGetPayloadValue<string>("scope", out var scope);
        return new OAuthAccessToken(grant, principalId, scope ?? grant.Scope);
    }

    // --- Schlüssel / JWKS ---

    public async Task<object> GetJwksAsync(CancellationToken ct = default)
    {
        var key = await GetSigningKeyAsync(ct).ConfigureAwait(false);
        // Exports only the public point (false excludes the private part), which is published as a
        // single P-256 JWK carrying the current key id.
        var p = key.ECDsa.ExportParameters(false);
        return new
        {
            keys = new[]
            {
                new
                {
                    kty = "EC",
                    use = "sig",
                    alg = "ES256",
                    crv = "P-256",
                    kid = key.KeyId,
                    x = Microsoft.IdentityModel.Tokens.Base64UrlEncoder.Encode(p.Q.X!),
                    y = Microsoft.IdentityModel.Tokens.Base64UrlEncoder.Encode(p.Q.Y!)
                }
            }
        };
    }

    private async Task<ECDsaSecurityKey> GetSigningKeyAsync(CancellationToken ct)
    {
        // Fast path without the gate: the cached key is reused while the stored protected string
        // is unchanged.
        var st = _state.Current;
        if (st.SigningKeyProtected is { } cached && _key is { } existing && existing.Protected == cached)
        {
            return existing.Key;
        }
        await _keyGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The state is read again under the gate, because another caller may have stored a key
            // in the meantime.
            st = _state.Current;
            if (st.SigningKeyProtected is null)
            {
                string protectedKey;
                string kid;
                using (var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256))
                {
                    // The private key is stored only in keyring-protected PKCS#8 form. The key id
                    // is "nx-" followed by 12 base64url characters.
                    protectedKey = await _keyring.ProtectAsync(KeyPurpose, Convert.ToBase64String(ec.ExportPkcs8PrivateKey()), ct).ConfigureAwait(false);
                    kid = "nx-" + Random(9);
                }
                // The key is written only if the slot is still empty. The returned state is what
                // is actually stored, so a key written first by another cluster node wins and the
                // local one is discarded.
                st = await _state.UpdateAsync(s =>
                {
                    if (s.SigningKeyProtected is null)
                    {
                        s.SigningKeyProtected = protectedKey;
                        s.SigningKeyId = kid;
                    }
                    return s;
                }, ct).ConfigureAwait(false);
            }
            // If the keyring cannot decrypt the stored key, this throws, and every signing and
            // validation call fails with it.
            var pkcs8 = await _keyring.UnprotectAsync(KeyPurpose, st.SigningKeyProtected, ct).ConfigureAwait(false)
                        ?? throw new InvalidOperationException("The OAuth signing key cannot be decrypted (server keyring changed?).");
            var signer = ECDsa.Create();
            signer.ImportPkcs8PrivateKey(Convert.FromBase64String(pkcs8), out _);
            var key = new ECDsaSecurityKey(signer) { KeyId = st.SigningKeyId! };
            // The protected string and the decoded key are cached together, and the fast path
            // above compares against that string.
            _key = (st.SigningKeyProtected, key);
            return key;
        }
        finally
        {
            _keyGate.Release();
        }
    }

        // --- Hilfen ---

    private static void Prune(OAuthState s)
    {
        // Removes expired codes, expired device requests and grants past either their refresh
        // expiry or their hard limit. Callers invoke it inside their update callbacks.
        var now = DateTimeOffset.UtcNow;
        s.Codes.RemoveAll(c => c.ExpiresUtc <= now);
        s.Devices.RemoveAll(d => d.ExpiresUtc <= now);
        foreach (var id in s.Grants.Values.Where(g => g.RefreshExpiresUtc <= now || g.MaxExpiresUtc <= now).Select(g => g.Id).ToArray())
        {
            s.Grants.Remove(id);
        }
    }

    private static bool TryParseRefresh(string? token, out Guid grantId)
    {
        grantId = Guid.Empty;
        var t = token?.Trim() ?? string.Empty;
        // For example, a token of "nxrt_" + 32 hex digits + "_" + 43 characters has its underscore
        // at index 37; the length test also demands at least one character after it.
        return t.StartsWith(RefreshPrefix, StringComparison.Ordinal) && t.Length > RefreshPrefix.Length + 33 &&
               t[RefreshPrefix.Length + 32] == '_' &&
               Guid.TryParseExact(t.AsSpan(RefreshPrefix.Length, 32), "N", out grantId);
    }

    private static bool FixedEquals(string a, string b)
        => CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(a), Encoding.ASCII.GetBytes(b));

    public static string Sha256Hex(string v)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(v)));

    private static string Random(int bytes)
        => Microsoft.IdentityModel.Tokens.Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(bytes));

    private static string? Truncate(string? v, int max)
        => v is null ? null : (v.Length > max ? v[..max] : v);

    /// <summary>Frisches Client-Secret für vertrauliche Clients im Admin-UI (Klartext + SHA-256).</summary>
    public static (string Secret, string Sha256) NewClientSecret()
    {
        // The caller gets both the plain secret and its hash. AuthenticateClient later checks a
        // presented secret against the stored hash.
        var secret = "nxcs_" + Random(32);
        return (secret, Sha256Hex(secret));
    }
}
