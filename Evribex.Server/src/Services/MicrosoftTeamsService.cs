/*
 * Connects a server principal's Microsoft account through delegated OAuth (authorization code with
 * PKCE) and uses it to create Teams online meetings through Microsoft Graph.
 * BuildAuthorizeUrlAsync seals the principal, verifier, origin, expiry and browser nonce into an
 * encrypted state. On callback, CompleteAsync opens that state, redeems the code, reads the
 * account profile and stores a sealed refresh token for the principal. CreateMeetingAsync turns
 * the stored refresh token into a fresh access token on each call, and JoinBlock renders the
 * meeting as localized invitation text. Connections sit in a dictionary loaded once at
 * construction and rewritten to a JSON file under a semaphore on every change.
 */
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Evribex.Server.Localization;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>
///     Microsoft-365 calendar integration via Microsoft Graph (Teams-Besprechung).
///     Delegated OAuth (authorization code with PKCE) as a confidential client;
///     the client secret is required for the token grants.
/// </summary>
public sealed class MicrosoftTeamsService
{
    /// <summary>
    /// Appended to a base URL to form redirect_uri; CompleteAsync rebuilds the same value from the
    /// origin stored in the state, because the token grant must repeat the redirect_uri of the
    /// authorize request.
    /// </summary>
    public const string CallbackPath = "/api/mail/integrations/microsoft/callback";

    /// <summary>Teams meetings only need the signed-in user's Graph profile and
    ///     online-meeting creation; offline_access is the refresh grant.</summary>
    private const string Scopes = "offline_access openid profile User.Read OnlineMeetings.ReadWrite";

    /// <summary>Encrypted OAuth state (principal, PKCE verifier, redirect origin,
    ///     expiry, browser nonce).</summary>
    private const string StatePurpose = "ms-oauth-state";
    /// <summary>
    /// Keyring purposes: TokenPurpose seals refresh tokens inside stored connections, and a value
    /// sealed under one purpose is opened with that same purpose.
    /// </summary>
    private const string TokenPurpose = "ms-refresh-token";
    /// <summary>
    /// Purpose under which TokenRequestAsync opens the client secret held in the calendar settings.
    /// </summary>
    public const string SecretPurpose = "ms-client-secret";

    private readonly CalendarSettingsService _settings;
    private readonly ServerSecretKeyring _keyring;
    private readonly IHttpClientFactory _http;
    private readonly ILogger<MicrosoftTeamsService> _logger;
    private readonly string _path;
    /// <summary>
    /// Serializes SaveAsync so that a dictionary change and the file rewrite happen together;
    /// GetConnection reads without taking it.
    /// </summary>
    private readonly SemaphoreSlim _mutex = new(1, 1);
    /// <summary>
    /// Keyed by principal id; the instance is replaced only in the constructor, and later changes
    /// go through SaveAsync.
    /// </summary>
    private ConcurrentDictionary<Guid, MicrosoftConnection> _connections = new();

    public MicrosoftTeamsService(
        CalendarSettingsService settings,
        ServerSecretKeyring keyring,
        IHttpClientFactory http,
        IOptions<StorageOptions> storage,
        ILogger<MicrosoftTeamsService> logger)
    {
        _settings = settings;
        _keyring = keyring;
        _http = http;
        _logger = logger;
        _path = Path.Combine(storage.Value.DataDirectory, "microsoft-connections.json");
        // An unreadable or malformed file is only logged, and the service starts with no
        // connections; the next SaveAsync then writes just the entries added after that.
        try
        {
            if (File.Exists(_path))
            {
                // A file containing JSON null deserializes to null and falls back to an empty
                // dictionary.
                _connections = new ConcurrentDictionary<Guid, MicrosoftConnection>(
                    JsonSerializer.Deserialize<Dictionary<Guid, MicrosoftConnection>>(File.ReadAllText(_path)) ?? []);
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not load microsoft-connections.json.");
        }
    }

    /// <summary>True when an operator configured a client. Per-account connect
    ///     is the second gate (GetConnection).</summary>
    public bool Available => _settings.TeamsConfigured;

    public static string RedirectUri(string baseUrl)
        => baseUrl.TrimEnd('/') + CallbackPath;

    public MicrosoftConnection? GetConnection(Guid principalId)
        => _connections.GetValueOrDefault(principalId);

    /// <summary>OAuth authority for the configured tenant, "organizations" when
    ///     none is set; the tenant segment is URL-escaped.</summary>
    private string Authority
    {
        get
        {
            // A blank or whitespace tenant yields ".../organizations/oauth2/v2.0"; escaping keeps
            // a configured tenant within one path segment.
            var tenant = string.IsNullOrWhiteSpace(_settings.Current.Microsoft.TenantId)
                ? "organizations"
                : _settings.Current.Microsoft.TenantId.Trim();
            return "https://login.microsoftonline.com/" + Uri.EscapeDataString(tenant) + "/oauth2/v2.0";
        }
    }

    public async Task<string> BuildAuthorizeUrlAsync(
        Guid principalId, string baseUrl, string browserNonce, CancellationToken ct)
    {
        if (!Available)
        {
            throw new TeamsException("Microsoft Teams ist auf diesem Server nicht eingerichtet.");
        }

        // PKCE S256: 32 random bytes give a 43-character base64url verifier, and the challenge is
        // base64url of the SHA-256 of its ASCII bytes.
        var pkceVerifier = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        var pkceChallenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(pkceVerifier)));
        // The state expires 15 minutes after creation, compared in Unix seconds. The origin is
        // stored trimmed so CompleteAsync can rebuild an identical redirect URI.
        var state = await _keyring.ProtectAsync(
            StatePurpose,
            JsonSerializer.Serialize(
                new OAuthState(principalId, pkceVerifier, baseUrl.TrimEnd('/'),
                    DateTimeOffset.UtcNow.AddMinutes(15).ToUnixTimeSeconds(), browserNonce)),
            ct).ConfigureAwait(false);
        var query = new Dictionary<string, string>
        {
            ["client_id"] = _settings.Current.Microsoft.ClientId.Trim(),
            ["response_type"] = "code",
            ["redirect_uri"] = RedirectUri(baseUrl),
            ["response_mode"] = "query",
            ["scope"] = Scopes,
            ["state"] = state,
            ["code_challenge"] = pkceChallenge,
            ["code_challenge_method"] = "S256",
            ["prompt"] = "select_account"
        };
        // Each value is escaped, so the sealed state and the space-separated scopes stay intact in
        // the query string.
        return Authority + "/authorize?"
               + string.Join('&', query.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value)));
    }

    public async Task<Guid> CompleteAsync(
        string code, string state, string? browserNonce, CancellationToken ct)
    {
        // A state the keyring cannot open (null), a JSON null, or a state past its expiry all
        // produce the same "expired" message.
        var raw = await _keyring.UnprotectAsync(StatePurpose, state, ct).ConfigureAwait(false);
        var st = raw is null ? null : JsonSerializer.Deserialize<OAuthState>(raw);
        if (st is null || DateTimeOffset.UtcNow.ToUnixTimeSeconds() > st.E)
        {
            throw new TeamsException("Die Anmeldung ist abgelaufen. Bitte erneut verbinden.");
        }

        // "Double submit": this presenting browser must have started it (cookie
        // nonce), or a victim's authorize URL with the attacker's sealed state
        // would link the attacker's Microsoft account to the victim's account.
        if (string.IsNullOrEmpty(browserNonce) || string.IsNullOrEmpty(st.N)
            || !CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(browserNonce), Encoding.ASCII.GetBytes(st.N)))
        {
            throw new TeamsException(
                "Die Anmeldung wurde in einem anderen Browser gestartet. Bitte in den Einstellungen erneut verbinden.");
        }

        // The verifier from the state proves this redemption belongs to the authorize request that
        // carried the matching challenge.
        var (access, refresh) = await TokenRequestAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = RedirectUri(st.B),
            ["code_verifier"] = st.V,
            ["scope"] = Scopes
        }, ct).ConfigureAwait(false);

        // Account identity stored with the connection.
        using var client = _http.CreateClient();
        using var req = new HttpRequestMessage(
            HttpMethod.Get, "https://graph.microsoft.com/v1.0/me?$select=displayName,userPrincipalName,mail");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
        using var res = await client.SendAsync(req, ct).ConfigureAwait(false);
        // Prop yields "" for any property that is absent or not a string.
        using var me = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        string Prop(string n) => me.RootElement.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() ?? ""
            : "";
        // "mail" can be empty for an account, in which case userPrincipalName is used instead.
        var email = Prop("mail").Length > 0 ? Prop("mail") : Prop("userPrincipalName");
        // Stores the tenant setting as it was at connect time, next to the sealed refresh token
        // and the connect time.
        await SaveAsync(st.P, new MicrosoftConnection(
            email,
            Prop("displayName"),
            _settings.Current.Microsoft.TenantId,
            await _keyring.ProtectAsync(TokenPurpose, refresh, ct).ConfigureAwait(false),
            DateTimeOffset.UtcNow), ct).ConfigureAwait(false);
        // The principal comes from the sealed state, not from the caller, so the connection
        // attaches to whoever started the flow.
        return st.P;
    }

    /// <summary>
    /// Passing null removes the entry and rewrites the file without it.
    /// </summary>
    public Task DisconnectAsync(Guid principalId, CancellationToken ct)
        => SaveAsync(principalId, null, ct);

    /// <summary>Creates a Teams meeting via Graph and returns the join data an
    ///     invitation mail needs. Throws <see cref="TeamsException"/> when the
    ///     account has no Teams license or the app consent is missing.</summary>
    public async Task<TeamsMeeting> CreateMeetingAsync(
        Guid principalId, string subject, DateTimeOffset start, DateTimeOffset end, CancellationToken ct)
    {
        // Every meeting creation runs a refresh grant; this throws TeamsException when the
        // principal has no connection.
        var access = await AccessTokenAsync(principalId, ct).ConfigureAwait(false);
        using var client = _http.CreateClient();
        using var req = new HttpRequestMessage(HttpMethod.Post, "https://graph.microsoft.com/v1.0/me/onlineMeetings");
        // Times are sent in UTC with a Z suffix at whole-second precision; a blank subject becomes
        // "Besprechung".
        req.Content = JsonContent.Create(new
        {
            startDateTime = start.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
            endDateTime = end.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
            subject = string.IsNullOrWhiteSpace(subject) ? "Besprechung" : subject
        });
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
        using var res = await client.SendAsync(req, ct).ConfigureAwait(false);
        var json = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
        {
            // The logged response body is cut to 500 characters.
            _logger.LogWarning("Teams meeting creation failed ({Status}): {Body}", (int)res.StatusCode,
                json.Length > 500 ? json[..500] : json);
            // A 403 maps to the license message; every other failure status is quoted in the
            // exception text.
            throw new TeamsException((int)res.StatusCode == 403
                ? "Microsoft erlaubt diesem Konto keine Teams-Besprechungen (nur Microsoft-365-Geschäftskonten mit Teams-Lizenz)."
                : $"Teams-Besprechung konnte nicht angelegt werden (Microsoft-Antwort {(int)res.StatusCode}).");
        }

        using var doc = JsonDocument.Parse(json);
        var m = doc.RootElement;
        // joinWebUrl is preferred and joinUrl is the fallback; if both are missing, JoinUrl is "".
        var url = JsonString(m, "joinWebUrl");
        if (url.Length == 0)
        {
            url = JsonString(m, "joinUrl");
        }

        // Any missing nested field becomes "", which JoinBlock treats as "not present".
        return new TeamsMeeting(
            JsonString(m, "id"),
            url,
            JsonString(m, "joinMeetingIdSettings", "joinMeetingId"),
            JsonString(m, "joinMeetingIdSettings", "passcode"),
            JsonString(m, "audioConferencing", "tollNumber"),
            JsonString(m, "audioConferencing", "conferenceId"));
    }

    /// <summary>Localized plain-text join section for an invitation body.</summary>
    public static string JoinBlock(TeamsMeeting m, string lang)
    {
        // The heading and join URL lines are always written; meeting ID, passcode and dial-in
        // lines appear only when non-empty, and a conference ID selects the richer dial-in
        // template.
        var sb = new StringBuilder();
        sb.AppendLine(I18n.T(lang, "server.teams.meeting", null));
        sb.AppendLine(I18n.T(lang, "server.teams.joinNow", new { url = m.JoinUrl }));
        if (m.MeetingCode.Length > 0)
        {
            sb.AppendLine(I18n.T(lang, "server.teams.meetingId", new { id = FormatMeetingId(m.MeetingCode) }));
        }

        if (m.Passcode.Length > 0)
        {
            sb.AppendLine(I18n.T(lang, "server.teams.passcode", new { passcode = m.Passcode }));
        }

        if (m.DialInNumber.Length > 0)
        {
            sb.AppendLine(m.ConferenceId.Length > 0
                ? I18n.T(lang, "server.teams.dialInConference",
                    new { number = m.DialInNumber, conferenceId = m.ConferenceId })
                : I18n.T(lang, "server.teams.dialIn", new { dialIn = m.DialInNumber }));
        }

        // TrimEnd drops the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    /// <summary>Groups longer meeting IDs in blocks of three for readability.</summary>
    private static string FormatMeetingId(string id)
    {
        // IDs of up to six characters stay unchanged, e.g. "123456".
        if (id.Length <= 6)
        {
            return id;
        }

        // Example: "123456789012" becomes "123 456 789 012", and "1234567" becomes "123 456 7".
        return string.Join(' ', id.Chunk(3).Select(c => new string(c)));
    }

    /// <summary>Valid (refreshed) delegated access token for a principal.</summary>
    private async Task<string> AccessTokenAsync(Guid principalId, CancellationToken ct)
    {
        var conn = GetConnection(principalId)
                   ?? throw new TeamsException(
                       "Kein Microsoft-Konto verbunden. Bitte in den Einstellungen unter Verbundene Konten verbinden.");
        // The keyring returning null for the stored token is reported as an invalid connection.
        var refresh = await _keyring.UnprotectAsync(TokenPurpose, conn.RefreshTokenProtected, ct).ConfigureAwait(false)
                      ?? throw new TeamsException("Die Microsoft-Verbindung ist ungültig. Bitte neu verbinden.");
        var (access, rotated) = await TokenRequestAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refresh,
            ["scope"] = Scopes
        }, ct).ConfigureAwait(false);
        // The token endpoint may rotate the refresh token. A new, different one is sealed and
        // saved; an empty one keeps the stored token.
        if (rotated.Length > 0 && rotated != refresh)
        {
            await SaveAsync(principalId, conn with
            {
                RefreshTokenProtected = await _keyring.ProtectAsync(TokenPurpose, rotated, ct).ConfigureAwait(false)
            }, ct).ConfigureAwait(false);
        }

        return access;
    }

    private async Task<(string AccessToken, string RefreshToken)> TokenRequestAsync(
        Dictionary<string, string> form, CancellationToken ct)
    {
        // The secret and client id are read from the current settings on each request, so changed
        // settings apply to the next grant.
        var secret = await _keyring.UnprotectAsync(SecretPurpose, _settings.Current.Microsoft.ClientSecretProtected, ct)
            .ConfigureAwait(false);
        if (string.IsNullOrEmpty(secret) || _settings.Current.Microsoft.ClientId.Length == 0)
        {
            throw new TeamsException("Microsoft Teams ist auf diesem Server nicht eingerichtet.");
        }

        // Adds the client credentials to the caller's dictionary in place.
        form["client_id"] = _settings.Current.Microsoft.ClientId.Trim();
        form["client_secret"] = secret;
        using var client = _http.CreateClient();
        using var res = await client
            .PostAsync(Authority + "/token", new FormUrlEncodedContent(form), ct).ConfigureAwait(false);
        var json = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // A response body that is not JSON throws JsonException here rather than TeamsException.
        using var doc = JsonDocument.Parse(json);
        // Success needs both a success status and an access_token property.
        if (!res.IsSuccessStatusCode || !doc.RootElement.TryGetProperty("access_token", out var at))
        {
            var error = doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() ?? "" : "";
            var desc = doc.RootElement.TryGetProperty("error_description", out var d) ? d.GetString() ?? "" : "";
            _logger.LogWarning("Microsoft token request failed: {Error} {Description}", error,
                desc.Length > 300 ? desc[..300] : desc);
            // Known OAuth error codes map to specific user messages; any other code is appended in
            // parentheses, and a missing code ends the generic message with a full stop.
            var message = error switch
            {
                "invalid_grant" => "Die Microsoft-Anmeldung ist abgelaufen oder wurde widerrufen. Bitte neu verbinden.",
                "invalid_client" =>
                    "Client-ID oder Geheimnis der Microsoft-App sind ungültig (Admin, Teams, Räume & Ressourcen).",
                "consent_required" or "interaction_required" =>
                    "Die Berechtigung für Teams-Besprechungen fehlt. Bitte neu verbinden oder vom Microsoft-365-Admin freigeben lassen.",
                _ => "Microsoft-Anmeldung fehlgeschlagen" + (error.Length > 0 ? " (" + error + ")." : ".")
            };
            throw new TeamsException(message);
        }

        // A response without refresh_token returns "", which AccessTokenAsync treats as "no
        // rotation".
        return (at.GetString() ?? "",
            doc.RootElement.TryGetProperty("refresh_token", out var rt) ? rt.GetString() ?? "" : "");
    }

    private async Task SaveAsync(Guid principalId, MicrosoftConnection? conn, CancellationToken ct)
    {
        // If the wait is cancelled, the exception is thrown before the try block, so Release is
        // not reached for a semaphore that was never taken.
        await _mutex.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (conn is null)
            {
                _connections.TryRemove(principalId, out _);
            }
            else
            {
                _connections[principalId] = conn;
            }

            // Copies into a plain Dictionary so the file keeps the same JSON shape the constructor
            // deserializes.
            await File.WriteAllTextAsync(_path + ".tmp", JsonSerializer.Serialize(_connections.ToDictionary(k =>
                k.Key, k => k.Value)), ct).ConfigureAwait(false);
            // Writing to ".tmp" first and then moving it over the target keeps the previous file
            // whole if the write fails part-way.
            File.Move(_path + ".tmp", _path, overwrite: true);
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>Nested string property, "" when anything along the path is
    ///     missing or not a string (graph nests some fields in objects).</summary>
    internal static string JsonString(JsonElement e, params string[] path)
    {
        // e is replaced by the child at each step. Example: the path ("audioConferencing",
        // "tollNumber") returns "" when audioConferencing is missing or is not an object.
        foreach (var step in path)
        {
            if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(step, out e))
            {
                return "";
            }
        }

        return e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
    }

    /// <summary>
    /// Built in BuildAuthorizeUrlAsync with P as the principal id, V the PKCE verifier, B the
    /// trimmed base URL, E the expiry in Unix seconds and N the browser nonce.
    /// </summary>
    private sealed record OAuthState(Guid P, string V, string B, long E, string N);
}
