/*
 * Keeps an in-memory record of authenticated sessions, keyed by a hash of the raw token, and
 * enforces separate idle timeouts for the admin area and the webmail area. The constructor loads
 * the session policy and the revoked session hashes from JSON files in the data directory. Touch
 * runs after a token has been validated: it registers the session the first time it sees it,
 * compares the idle gap with the policy, and revokes the session when the gap is too long. Every
 * revocation removes the entry, tells the auth service to revoke the hash and rewrites the
 * revocations file. Policy saves are normalized, written to disk and then swapped in.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Evribex.Security.Auth;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>Anzeige-DTO einer aktiven Session (niemals Rohtoken).</summary>
public sealed record SessionInfoDto(
    string Id,
    Guid PrincipalId,
    Guid TenantId,
    string Role,
    string? Ip,
    string? UserAgent,
    DateTimeOffset FirstSeenUtc,
    DateTimeOffset LastSeenUtc,
    DateTimeOffset? LastWebmailUtc,
    DateTimeOffset? LastAdminUtc,
    DateTimeOffset ExpiresAtUtc,
    bool Current,
    bool StaySignedIn = false);

/// <summary>
/// Leichtgewichtige Session-Verwaltung: beobachtet aktive Sessions (ohne Geheimnisse),
/// erzwingt optionales Inaktivitäts-Timeout und Admin-Widerruf.
/// </summary>
public sealed class SessionActivityService
{
    /// <summary>
    /// Keyed by token hash with ordinal comparison, so raw tokens are never stored. Entries live
    /// only in memory, so after a restart a still-valid session reappears on its next Touch with a
    /// fresh FirstSeen.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly string _policyPath;
    private readonly string _revocationsPath;
    private readonly WebAuthnAndStepUpService _auth;
    private readonly ILogger<SessionActivityService> _logger;
    /// <summary>
    /// Serializes writers of the revocations file so two concurrent revocations cannot interleave
    /// on the shared .tmp file.
    /// </summary>
    private readonly System.Threading.Lock _revSaveLock = new();
    /// <summary>
    /// These defaults apply until a persisted policy loads. The field is volatile, so a reader sees
    /// either the old record or the new one that SavePolicyAsync swaps in.
    /// </summary>
    private volatile SessionPolicyDto _policy = new(
        WebmailIdleMinutes: 0,
        AdminIdleMinutes: 60,
        StandardSessionHours: 12,
        AllowStaySignedIn: true,
        StaySignedInDays: 90,
        AllowEmailLogin: true,
        AllowUsernameLogin: false,
        AllowDomainUsernameLogin: true,
        RequireAdminMfa: false,
        RequireUserMfa: false,
        WebmailEnabled: true,
        WebmailCustomLogoUrl: null,
        WebmailCustomBrandName: null,
        AllowLegacyCredentialUse: false,
        EnforceMfaOnProtocols: true,
        RedirectHttpToHttps: true);

    public SessionActivityService(
        Microsoft.Extensions.Options.IOptions<StorageOptions> storageOptions,
        WebAuthnAndStepUpService auth,
        ILogger<SessionActivityService> logger)
    {
        _auth = auth;
        _logger = logger;
        // Both files sit in the storage DataDirectory.
        _policyPath = Path.Combine(storageOptions.Value.DataDirectory, "session-policy.json");
        _revocationsPath = Path.Combine(storageOptions.Value.DataDirectory, "session-revocations.json");
        // Beim Start persistierte Richtlinie und Sperren wieder in den Dienst laden.
        try
        {
            // A missing file keeps the defaults. A read or parse error is logged and also keeps
            // them, so a damaged file does not stop startup.
            if (File.Exists(_policyPath))
            {
                var persisted = JsonSerializer.Deserialize<SessionPolicyDto>(File.ReadAllText(_policyPath));
                // Deserializing the JSON literal null gives null, which likewise leaves the
                // defaults in place.
                if (persisted is not null) _policy = NormalizePolicy(persisted);
            }
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Could not load session-policy.json."); }

        try
        {
            if (File.Exists(_revocationsPath))
            {
                var persisted = JsonSerializer.Deserialize<Dictionary<string, DateTimeOffset>>(File.ReadAllText(_revocationsPath));
                // This is the map of session hash to time that ExportRevokedSessionHashes produced
                // earlier, handed back to the auth service.
                _auth.ImportRevokedSessionHashes(persisted);
            }
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Could not load session-revocations.json."); }
    }

    public SessionPolicyDto Policy => _policy;

    /// <summary>Request-body limit for every caller: the Kestrel transport limit.</summary>
    public long MaxRequestBodyBytes => Evribex.Server.Auth.LargeBodyGate.AuthenticatedLimit;

    /// <summary>Limit an administrator's upload to a large-body route may reach (restore packages).</summary>
    public long AdminLargeRequestBodyBytes => 256L * 1024 * 1024;

    /// <summary>
    /// Clamps ranges and fills defaults. For example, StandardSessionHours 0 becomes 12 and 1000
    /// becomes 720. StaySignedInDays -5 becomes 90. WebmailIdleMinutes -3 becomes 0, which disables
    /// the timeout. If both login flags are false, email login is forced on.
    /// </summary>
    private static SessionPolicyDto NormalizePolicy(SessionPolicyDto p)
    {
        // E-Mail-Login bleibt aktiv, solange kein Benutzername-Login erlaubt ist — sonst Aussperrung.
        var allowEmail = p.AllowEmailLogin || !p.AllowUsernameLogin;
        return new SessionPolicyDto(
            WebmailIdleMinutes: Math.Clamp(p.WebmailIdleMinutes, 0, 1440),
            AdminIdleMinutes: Math.Clamp(p.AdminIdleMinutes, 0, 1440),
            StandardSessionHours: Math.Clamp(p.StandardSessionHours <= 0 ? 12 : p.StandardSessionHours, 1, 720),
            AllowStaySignedIn: p.AllowStaySignedIn,
            StaySignedInDays: Math.Clamp(p.StaySignedInDays <= 0 ? 90 : p.StaySignedInDays, 1, 365),
            AllowEmailLogin: allowEmail,
            AllowUsernameLogin: p.AllowUsernameLogin,
            AllowDomainUsernameLogin: p.AllowDomainUsernameLogin,
            RequireAdminMfa: p.RequireAdminMfa,
            RequireUserMfa: p.RequireUserMfa,
            WebmailEnabled: p.WebmailEnabled,
            WebmailCustomLogoUrl: CleanLogoUrl(p.WebmailCustomLogoUrl),
            WebmailCustomBrandName: CleanBrandName(p.WebmailCustomBrandName),
            AllowLegacyCredentialUse: p.AllowLegacyCredentialUse,
            EnforceMfaOnProtocols: p.EnforceMfaOnProtocols,
            RedirectHttpToHttps: p.RedirectHttpToHttps);
    }

    /// <summary>
    /// Whitespace-only input becomes null, and longer names are trimmed and cut to 80 characters.
    /// </summary>
    private static string? CleanBrandName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var t = name.Trim();
        return t.Length > 80 ? t[..80] : t;
    }

    /// <summary>
    /// An invalid logo value is silently dropped to null here. Callers that need the error message
    /// use ValidateWebmailLogoUrl directly.
    /// </summary>
    private static string? CleanLogoUrl(string? raw)
    {
        var (ok, normalized, _) = ValidateWebmailLogoUrl(raw);
        return ok ? normalized : null;
    }

    /// <summary>URL oder hochgeladene Bild-Data-URL validieren.</summary>
    public static (bool Ok, string? Normalized, string? Error) ValidateWebmailLogoUrl(string? raw)
    {
        // Empty input means no logo and is accepted with a null value.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return (true, null, null);
        }

        var t = raw.Trim();
        // 512 KiB of binary data is about 699,052 base64 characters, so this is a coarse length
        // check. TryDecodeBase64 checks the exact decoded size.
        if (t.Length > 700_000)
        {
            return (false, null, "Die Logo-Datei oder Data-URL darf maximal 512 KB groß sein.");
        }

        // https:
        if (t.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            // The value must parse as an absolute URI with the https scheme and must contain no
            // angle brackets. The trimmed text is returned as it is.
            if (Uri.TryCreate(t, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps
                && !t.Contains('<') && !t.Contains('>'))
            {
                return (true, t, null);
            }
            return (false, null, "Ungültige HTTPS-Logo-URL.");
        }

        // Serverpfad relativ zur Webmail-UI
        if (t.StartsWith('/') && !t.StartsWith("//", StringComparison.Ordinal)
            && !t.Contains("..", StringComparison.Ordinal) && !t.Contains('<') && !t.Contains('>')
            && !t.Contains('"'))
        {
            // A server path is accepted only if it starts with exactly one slash, so "//host" is
            // rejected. It must also contain no "..", no angle brackets and no double quotes.
            return (true, t, null);
        }

        // For raster data URLs, the prefix is matched case-insensitively. The payload after the
        // first comma must decode to between 1 byte and 512 KiB.
        if (t.StartsWith("data:image/png;base64,", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("data:image/jpeg;base64,", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("data:image/webp;base64,", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("data:image/gif;base64,", StringComparison.OrdinalIgnoreCase))
        {
            var comma = t.IndexOf(',');
            if (comma > 0 && TryDecodeBase64(t[(comma + 1)..], out _))
            {
                return (true, t, null);
            }
            return (false, null, "Ungültige Base64-Bilddaten.");
        }

        // An SVG payload is decoded as UTF-8 and searched case-insensitively for the listed
        // markers. Any match rejects the logo.
        if (t.StartsWith("data:image/svg+xml;base64,", StringComparison.OrdinalIgnoreCase))
        {
            var comma = t.IndexOf(',');
            if (comma > 0 && TryDecodeBase64(t[(comma + 1)..], out var svgBytes))
            {
                var svg = System.Text.Encoding.UTF8.GetString(svgBytes);
                if (svg.Contains("<script", StringComparison.OrdinalIgnoreCase)
                    || svg.Contains("javascript:", StringComparison.OrdinalIgnoreCase)
                    || svg.Contains("onload", StringComparison.OrdinalIgnoreCase)
                    || svg.Contains("onerror", StringComparison.OrdinalIgnoreCase)
                    || svg.Contains("<foreignObject", StringComparison.OrdinalIgnoreCase))
                {
                    return (false, null, "Das SVG-Logo darf keine aktiven Skripte oder Event-Handler enthalten.");
                }
                return (true, t, null);
            }
            return (false, null, "Ungültige SVG-Base64-Daten.");
        }

        return (false,
            null,
            "Bitte geben Sie eine gültige HTTPS-URL (https://…), einen Serverpfad (/…) oder laden Sie eine Bilddatei (SVG, PNG, WebP, JPG) hoch.");
    }

    /// <summary>
    /// Trims the input and decodes it. The result is false if the data is empty or larger than
    /// 524,288 bytes, and a format error also gives false with an empty array.
    /// </summary>
    private static bool TryDecodeBase64(string b64, out byte[] bytes)
    {
        try
        {
            bytes = Convert.FromBase64String(b64.Trim());
            return bytes.Length > 0 && bytes.Length <= 512 * 1024;
        }
        catch
        {
            bytes = Array.Empty<byte>();
            return false;
        }
    }

    /// <summary>Wirksame Ablaufzeit bei Login abhängig von Richtlinie und Nutzerwunsch.</summary>
    /// <param name="staySignedInRequested">Nutzer-Haken „Angemeldet bleiben“.</param>
    /// <param name="isAdminScope">Bei Admin-Login gilt immer die Standard-Sessiondauer, auch wenn
    /// „Angemeldet bleiben“ gewünscht und erlaubt ist.</param>
    /// <returns>(Lifetime, staySignedInEffective)</returns>
    public (TimeSpan Lifetime, bool StaySignedIn) ResolveSessionLifetime(bool staySignedInRequested, bool isAdminScope = false)
    {
        // The policy reference is read once, so both branches use the same snapshot. Example:
        // stay-signed-in is requested and allowed and StaySignedInDays is 0, so the result is 90
        // days and true. With admin scope the standard hours always apply.
        var p = _policy;
        if (!isAdminScope && staySignedInRequested && p.AllowStaySignedIn)
        {
            // The value is clamped again, which keeps it in range whatever policy object is
            // current.
            var days = Math.Clamp(p.StaySignedInDays <= 0 ? 90 : p.StaySignedInDays, 1, 365);
            return (TimeSpan.FromDays(days), true);
        }

        var hours = Math.Clamp(p.StandardSessionHours <= 0 ? 12 : p.StandardSessionHours, 1, 720);
        return (TimeSpan.FromHours(hours), false);
    }

    /// <summary>
    /// The file is written before _policy is replaced. If the write throws or is cancelled, the old
    /// policy stays active. The normalized policy is returned so callers see the adjusted values.
    /// </summary>
    public async Task<SessionPolicyDto> SavePolicyAsync(SessionPolicyDto p, CancellationToken ct)
    {
        var clean = NormalizePolicy(p);
        Directory.CreateDirectory(Path.GetDirectoryName(_policyPath)!);
        await File.WriteAllTextAsync(_policyPath, JsonSerializer.Serialize(clean), ct).ConfigureAwait(false);
        _policy = clean;
        return clean;
    }

    /// <summary>Aktuelle Auth-Sperren persistieren (gegen Session-Reaktivierung nach Neustart).</summary>
    public void PersistRevocationsSnapshot()
    {
        // The lock covers both the export and the write. Any failure is swallowed: the revocation
        // still holds in memory but may not survive a restart.
        try
        {
            using var _ = _revSaveLock.EnterScope();
            Directory.CreateDirectory(Path.GetDirectoryName(_revocationsPath)!);
            var snapshot = _auth.ExportRevokedSessionHashes();
            // Atomar schreiben, damit ein Teil-Schreibvorgang die Datei nicht korrumpiert.
            var tmp = _revocationsPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(snapshot));
            // The move with overwrite replaces the target in one step, so readers see either the
            // old file or the new one.
            File.Move(tmp, _revocationsPath, overwrite: true);
        }
        catch { /* Persistenz ist nur Absicherung — Fehler ignorieren */ }
    }

    /// <summary>Whether a request targets an administration surface (vs the webmail/client area).</summary>
    public static bool IsAdminArea(Microsoft.AspNetCore.Http.HttpContext ctx)
    {
        // This is a case-insensitive prefix match, so any path that begins with one of these
        // strings counts as admin.
        var path = ctx.Request.Path.Value ?? string.Empty;
        return path.StartsWith("/api/admin", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/hubs/admin", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/api/compliance", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/api/v1/config", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Registriert/aktualisiert eine Session nach erfolgreicher Token-Validierung.
    /// Gibt false zurück, wenn die Session wegen Inaktivität abläuft.
    /// </summary>
    public bool Touch(string rawToken, WebAuthnAndStepUpService.SessionGrant grant, Microsoft.AspNetCore.Http.HttpContext ctx)
    {
        // GetOrAdd keeps the grant data from the first caller. The init-only fields of an existing
        // entry are never updated by later grants.
        var hash = WebAuthnAndStepUpService.HashSessionToken(rawToken);
        var now = DateTimeOffset.UtcNow;
        var isAdmin = IsAdminArea(ctx);
        var entry = _entries.GetOrAdd(hash, _ => new Entry
        {
            Hash = hash,
            PrincipalId = grant.PrincipalId,
            TenantId = grant.TenantId,
            Role = grant.Role.ToString(),
            FirstSeen = now,
            LastSeen = now,
            Expires = grant.ExpiresAtUtc,
            StaySignedIn = grant.StaySignedIn
        });

        // Inaktivitäts-Timeout je Bereich (Webmail nur, wenn Session nicht „dauerhaft angemeldet“).
        var timeoutMin = isAdmin ? _policy.AdminIdleMinutes : (grant.StaySignedIn ? 0 : _policy.WebmailIdleMinutes);
        // Each area measures idleness against its own last request: admin requests use LastAdmin
        // and others use LastMail. Example: AdminIdleMinutes is 60 and the last admin request was
        // 61 minutes ago, so the session is revoked and false is returned. A first request in an
        // area has no earlier time and never times out. Webmail for stay-signed-in sessions uses
        // 0, which means no timeout.
        var last = isAdmin ? entry.LastAdmin : entry.LastMail;
        if (timeoutMin > 0 && last is not null && now - last.Value > TimeSpan.FromMinutes(timeoutMin))
        {
            // The entry is removed and the revocation is persisted. The caller should then reject
            // the request.
            Revoke(hash);
            return false;
        }

        entry.LastSeen = now;
        if (isAdmin) entry.LastAdmin = now; else entry.LastMail = now;
        // Holds the most recent client address, replaced on every request.
        entry.Ip = ctx.Connection.RemoteIpAddress?.ToString();
        var ua = ctx.Request.Headers.UserAgent.ToString();
        // An empty User-Agent keeps the previous value. Longer values are cut to 300 characters.
        if (ua.Length > 0) entry.UserAgent = ua.Length > 300 ? ua[..300] : ua;

        // Aufräumen abgelaufener Einträge (rein speicherinterne Datenstruktur).
        if (_entries.Count > 20_000) Cleanup();
        // Before this point, expired entries are purged only when the dictionary holds more than
        // 20,000 entries. Smaller sets keep expired entries until List or a later purge runs.
        return true;
    }

    /// <summary>
    /// Purges expired entries first. A null filter matches everything. Results are ordered by
    /// latest activity. The Id is the first 16 characters of the hash, and Current marks the
    /// caller's own session.
    /// </summary>
    public IReadOnlyList<SessionInfoDto> List(Guid? principalId, Guid? tenantId, string? currentRawToken)
    {
        Cleanup();
        var current = string.IsNullOrEmpty(currentRawToken) ? null : WebAuthnAndStepUpService.HashSessionToken(currentRawToken);
        return _entries.Values
            .Where(e => (principalId is null || e.PrincipalId == principalId)
                        && (tenantId is null || e.TenantId == tenantId))
            .OrderByDescending(e => e.LastSeen)
            .Select(e => new SessionInfoDto(
                Id: e.Hash[..Math.Min(16, e.Hash.Length)],
                PrincipalId: e.PrincipalId,
                TenantId: e.TenantId,
                Role: e.Role,
                Ip: e.Ip,
                UserAgent: e.UserAgent,
                FirstSeenUtc: e.FirstSeen,
                LastSeenUtc: e.LastSeen,
                LastWebmailUtc: e.LastMail,
                LastAdminUtc: e.LastAdmin,
                ExpiresAtUtc: e.Expires,
                Current: e.Hash == current,
                StaySignedIn: e.StaySignedIn))
            .ToList();
    }

    public bool RevokeById(string id, Guid? principalId, Guid? tenantId)
    {
        // The id must be at least 16 characters long and a prefix of the hash, and principal and
        // tenant scoping apply when given. An Id from List is exactly 16 characters, and the first
        // matching entry is revoked.
        var entry = _entries.Values.FirstOrDefault(x =>
            x.Hash.StartsWith(id, StringComparison.Ordinal) && id.Length >= 16
            && (principalId is null || x.PrincipalId == principalId)
            && (tenantId is null || x.TenantId == tenantId));
        if (entry is null) return false;
        Revoke(entry.Hash);
        return true;
    }

    public int RevokeAllExcept(Guid principalId, string? keepRawToken)
    {
        // If no token is given, every session of the principal is revoked. ToList takes a snapshot
        // because Revoke changes the dictionary. Each revocation rewrites the file, so n
        // revocations mean n writes.
        var keep = string.IsNullOrEmpty(keepRawToken) ? null : WebAuthnAndStepUpService.HashSessionToken(keepRawToken);
        var n = 0;
        foreach (var e in _entries.Values.Where(x => x.PrincipalId == principalId && x.Hash != keep).ToList())
        {
            Revoke(e.Hash);
            n++;
        }
        return n;
    }

    private void Revoke(string hash)
    {
        // The auth service is told to revoke the hash even when no entry exists, for example after
        // a restart. In that case the expiry passed is null.
        _entries.TryRemove(hash, out var removed);
        _auth.RevokeSessionByHash(hash, removed?.Expires);
        PersistRevocationsSnapshot();
    }

    private void Cleanup()
    {
        var now = DateTimeOffset.UtcNow;
        // Enumerating a ConcurrentDictionary tolerates removals made during the loop.
        foreach (var kv in _entries)
        {
            if (kv.Value.Expires <= now) _entries.TryRemove(kv.Key, out _);
        }
    }

    /// <summary>
    /// Init-only members are fixed when the entry is created. Settable members are updated by Touch
    /// on each request.
    /// </summary>
    private sealed class Entry
    {
        public required string Hash { get; init; }
        public Guid PrincipalId { get; init; }
        public Guid TenantId { get; init; }
        public string Role { get; init; } = "";
        public string? Ip { get; set; }
        public string? UserAgent { get; set; }
        public DateTimeOffset FirstSeen { get; init; }
        public DateTimeOffset LastSeen { get; set; }
        public DateTimeOffset? LastMail { get; set; }
        public DateTimeOffset? LastAdmin { get; set; }
        public DateTimeOffset Expires { get; init; }
        public bool StaySignedIn { get; init; }
    }
}

/// <summary>Persistierter Zeitschnitt für erzwungene Abmeldung pro Nutzer (Unix-ms).</summary>
public sealed class PrincipalSessionCutoffState
{
    /// <summary>
    /// Maps a principal ID to a cutoff time in Unix milliseconds.
    /// </summary>
    public Dictionary<Guid, long> CutoffUnixMs { get; set; } = new();
}
