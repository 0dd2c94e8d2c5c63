/*
 * Issues LiveKit join tokens and join links, and checks whether a LiveKit server's RoomService API
 * can be reached. CreateRoomAsync and CreateJoinTokenAsync work the same way. Each reads the
 * current settings snapshot, loads the decrypted API key and secret, and mints an HS256 JWT
 * through MintAccessToken and SignHs256Jwt. Each then builds the join and WebSocket URLs from the
 * configured server and public URLs. CreateRoomAsync sends no request to LiveKit; it only makes up
 * a unique room name locally. TestConnectionAsync is the only method that makes an HTTP call, and
 * it authenticates with a short-lived token that is only allowed to list rooms.
 */
using System.Buffers.Text;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Server.Services.MeetingProviders;

/// <summary>
/// LiveKit OSS adapter — sovereign WebRTC room with browser join links and signed JWT tokens.
/// </summary>
public sealed class LiveKitMeetingProvider : IMeetingProvider
{
    /// <summary>
    /// Name of the HttpClient that TestConnectionAsync requests from the factory; the client
    /// registration must use this same name.
    /// </summary>
    public const string HttpClientName = "evribex-meetings-livekit";

    /// <summary>
    /// One static options instance, used to serialize every JWT header and payload in SignHs256Jwt.
    /// </summary>
    private static readonly JsonSerializerOptions JwtJson = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Settings are read through Current on each call, so every call sees the latest snapshot.
    /// Secrets come separately from GetLiveKitSecretsAsync.
    /// </summary>
    private MeetingProviderSettingsService settings;
    private IHttpClientFactory httpClientFactory;
    private ILogger<LiveKitMeetingProvider> logger;

    /// <summary>
    /// DI constructor.
    /// </summary>
    public LiveKitMeetingProvider(
        MeetingProviderSettingsService settings,
        IHttpClientFactory httpClientFactory,
        ILogger<LiveKitMeetingProvider> logger)
    {
        this.settings = settings;
        this.httpClientFactory = httpClientFactory;
        this.logger = logger;
    }

    /// <inheritdoc />
    public MeetingProviderKind Kind => MeetingProviderKind.LiveKit;

    /// <inheritdoc />
    public string Id => MeetingProviderKinds.ToWireId(MeetingProviderKind.LiveKit);

    /// <inheritdoc />
    public string DisplayName => "LiveKit (WebRTC)";

    /// <inheritdoc />
    public bool SupportsEmbed => this.settings.Current.LiveKit.EnableEmbed;

    /// <inheritdoc />
    public bool SupportsJoinTokens => true;

    /// <inheritdoc />
    public bool IsSovereign => true;

    /// <inheritdoc />
    public bool IsEnabled(Guid? tenantId = null)
    {
        // tenantId is ignored; the answer comes from the single LiveKit settings snapshot.
        return this.settings.Current.LiveKit.Enabled;
    }

    /// <inheritdoc />
    public bool IsConfigured(Guid? tenantId = null)
    {
        return this.settings.Current.LiveKit.IsConfigured;
    }

    /// <inheritdoc />
    public bool IsAvailable(Guid? tenantId = null)
    {
        // The provider counts as available only when it is both enabled and configured.
        return IsEnabled(tenantId) && IsConfigured(tenantId);
    }

    /// <inheritdoc />
    public string? GetPublicEndpoint()
    {
        // Prefers PublicWebUrl, then ServerUrl, and returns null when both are blank. The value is
        // returned untrimmed, unlike ResolveWebBaseUrl.
        var cfg = this.settings.Current.LiveKit;
        if (!string.IsNullOrWhiteSpace(cfg.PublicWebUrl))
            return cfg.PublicWebUrl;
        if (!string.IsNullOrWhiteSpace(cfg.ServerUrl))
            return cfg.ServerUrl;
        return null;
    }

    /// <inheritdoc />
    public async Task<MeetingRoomResult> CreateRoomAsync(MeetingRoomRequest request, CancellationToken ct = default)
    {
        var cfg = this.settings.Current.LiveKit;
        // Both flags must pass before any secrets are loaded.
        if (!cfg.Enabled || !cfg.IsConfigured)
        {
            throw new MeetingProviderException(
                "LIVEKIT_NOT_CONFIGURED",
                "LiveKit is not enabled or configured on this server.",
                400);
        }

        (string ApiKey, string ApiSecret) secrets = await this.settings.GetLiveKitSecretsAsync(ct).ConfigureAwait(false);
        // A blank key or secret is treated as a decryption failure and reported as a 400 error.
        string apiKey = secrets.ApiKey;
        string apiSecret = secrets.ApiSecret;
        if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(apiSecret))
        {
            throw new MeetingProviderException(
                "LIVEKIT_SECRETS_INVALID",
                "LiveKit API key or secret could not be decrypted.",
                400);
        }

        DateTimeOffset now = DateTimeOffset.UtcNow;
        // The subject is used when no hint is given. The random suffix means two rooms with the
        // same subject still get different names.
        string roomName = BuildRoomName(cfg.RoomPrefix, request.RoomNameHint ?? request.Subject);
        // A TTL of zero or less falls back to 3600, and the result is then clamped to 60–43200
        // seconds. For example, 30 becomes 60 and 100000 becomes 43200.
        int ttlSeconds = Math.Clamp(cfg.TokenTtlSeconds <= 0 ? 3600 : cfg.TokenTtlSeconds, 60, 43200);
        // The identity is the trimmed, lowercased organizer email, or the principal Guid as 32 hex
        // digits when no email is given.
        string identity = string.IsNullOrWhiteSpace(request.OrganizerEmail)
            ? request.OrganizerPrincipalId.ToString("N")
            : request.OrganizerEmail.Trim().ToLowerInvariant();
        string displayName = string.IsNullOrWhiteSpace(request.OrganizerName)
            ? identity
            : request.OrganizerName.Trim();

        // The organizer always gets moderator grants (roomAdmin and roomCreate). The token carries
        // the same "now" as the result's timestamps.
        string accessToken = MintAccessToken(apiKey, apiSecret, identity, displayName, roomName, true, TimeSpan.FromSeconds(ttlSeconds), now);
        string webBase = ResolveWebBaseUrl(cfg);
        // Clients get the ws/wss form of ServerUrl, while the HTTP join link uses the web base.
        string wsUrl = NormalizeWebSocketUrl(cfg.ServerUrl);
        // The join link is the web base plus "/rooms/" plus the URL-escaped room name.
        string joinUrl = webBase + "/rooms/" + Uri.EscapeDataString(roomName);
        // When embedding is enabled, the embed URL is the same as the join link; otherwise it is
        // null.
        string? embedUrl = cfg.EnableEmbed ? joinUrl : null;

        // The expiry given here is now plus ttlSeconds, which matches the exp claim in the token.
        return new MeetingRoomResult(
            Kind,
            Id,
            DisplayName,
            roomName,
            roomName,
            joinUrl,
            joinUrl,
            embedUrl,
            wsUrl,
            roomName,
            null,
            null,
            null,
            accessToken,
            cfg.EnableEmbed,
            now.AddSeconds(ttlSeconds),
            null,
            null,
            now);
    }

    /// <inheritdoc />
    public async Task<MeetingJoinTokenResult> CreateJoinTokenAsync(MeetingJoinTokenRequest request, CancellationToken ct = default)
    {
        var cfg = this.settings.Current.LiveKit;
        if (!cfg.Enabled || !cfg.IsConfigured)
        {
            throw new MeetingProviderException(
                "LIVEKIT_NOT_CONFIGURED",
                "LiveKit is not enabled or configured on this server.",
                400);
        }

        // Characters that are not allowed are dropped rather than rejected. A name with nothing
        // left after sanitizing, such as "!!!", fails with INVALID_ROOM_NAME.
        string roomName = SanitizeRoomName(request.RoomName);
        if (roomName.Length == 0)
        {
            throw new MeetingProviderException(
                "INVALID_ROOM_NAME",
                "Room name is required.",
                400);
        }

        (string ApiKey, string ApiSecret) secrets = await this.settings.GetLiveKitSecretsAsync(ct).ConfigureAwait(false);
        string apiKey = secrets.ApiKey;
        string apiSecret = secrets.ApiSecret;
        if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(apiSecret))
        {
            throw new MeetingProviderException(
                "LIVEKIT_SECRETS_INVALID",
                "LiveKit API key or secret could not be decrypted.",
                400);
        }

        DateTimeOffset now = DateTimeOffset.UtcNow;
        // The configured default is normalized first, and the caller's TTL replaces it. Both are
        // held to 60–43200 seconds: a request of 30 gives 60, and a null request uses the
        // normalized default.
        int ttlSeconds = Math.Clamp(cfg.TokenTtlSeconds <= 0 ? 3600 : cfg.TokenTtlSeconds, 60, 43200);
        int requested = request.TtlSeconds ?? ttlSeconds;
        int effectiveTtl = Math.Clamp(requested, 60, 43200);

        // Same rule as for the organizer: a trimmed, lowercased participant identity, or the
        // principal Guid in "N" form.
        string identity = string.IsNullOrWhiteSpace(request.ParticipantIdentity)
            ? request.PrincipalId.ToString("N")
            : request.ParticipantIdentity.Trim().ToLowerInvariant();
        string displayName = string.IsNullOrWhiteSpace(request.ParticipantName)
            ? identity
            : request.ParticipantName.Trim();

        // Moderator grants come only from request.IsModerator.
        string accessToken = MintAccessToken(
            apiKey,
            apiSecret,
            identity,
            displayName,
            roomName,
            request.IsModerator,
            TimeSpan.FromSeconds(effectiveTtl),
            now);

        string webBase = ResolveWebBaseUrl(cfg);
        string wsUrl = NormalizeWebSocketUrl(cfg.ServerUrl);
        string joinUrl = webBase + "/rooms/" + Uri.EscapeDataString(roomName);

        return new MeetingJoinTokenResult(
            Kind,
            roomName,
            accessToken,
            wsUrl,
            joinUrl,
            request.IsModerator,
            now.AddSeconds(effectiveTtl));
    }

    /// <inheritdoc />
    public async Task<MeetingProviderHealthResult> TestConnectionAsync(Guid? tenantId = null, CancellationToken ct = default)
    {
        var cfg = this.settings.Current.LiveKit;
        // Only IsConfigured is checked, so a server that is configured but disabled can still be
        // tested.
        if (!cfg.IsConfigured)
        {
            return new MeetingProviderHealthResult(
                Kind,
                Id,
                false,
                "LiveKit server URL, API key, and API secret must be configured.",
                null,
                0,
                null);
        }

        (string ApiKey, string ApiSecret) secrets = await this.settings.GetLiveKitSecretsAsync(ct).ConfigureAwait(false);
        string apiKey = secrets.ApiKey;
        string apiSecret = secrets.ApiSecret;
        if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(apiSecret))
        {
            return new MeetingProviderHealthResult(
                Kind,
                Id,
                false,
                "LiveKit credentials could not be decrypted.",
                null,
                0,
                null);
        }

        // The Twirp API is HTTP, so a ws/wss ServerUrl is converted to http/https.
        string httpBase = ToHttpApiBaseUrl(cfg.ServerUrl);
        // This token carries only the roomList grant and expires 60 seconds after it is issued.
        string adminToken = MintRoomListAdminToken(apiKey, apiSecret, DateTimeOffset.UtcNow);
        Stopwatch stopwatch = Stopwatch.StartNew();

        // The catch filter below lets the exception propagate when the caller's own token cancels.
        // The 8-second timeout and every other failure become a failed result instead.
        try
        {
            using HttpClient client = this.httpClientFactory.CreateClient(HttpClientName);
            using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source stops the request after 8 seconds and also honours the caller's
            // token.
            cts.CancelAfter(TimeSpan.FromSeconds(8));

            using HttpRequestMessage req = new(HttpMethod.Post, httpBase + "/twirp/livekit.RoomService/ListRooms");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", adminToken);
            req.Content = new StringContent("{}", Encoding.UTF8, "application/json");

            using HttpResponseMessage resp = await client.SendAsync(req, cts.Token).ConfigureAwait(false);
            stopwatch.Stop();

            // Any 2xx response counts as healthy and records the status code and the elapsed time.
            if (resp.IsSuccessStatusCode)
            {
                return new MeetingProviderHealthResult(
                    Kind,
                    Id,
                    true,
                    "LiveKit RoomService API reachable and credentials verified.",
                    (int)resp.StatusCode,
                    stopwatch.ElapsedMilliseconds,
                    null);
            }

            int code = (int)resp.StatusCode;
            // A 401 or 403 response gets its own message, which points at the credentials rather
            // than connectivity.
            if (code == 401 || code == 403)
            {
                return new MeetingProviderHealthResult(
                    Kind,
                    Id,
                    false,
                    "LiveKit rejected API credentials (HTTP " + (int)resp.StatusCode + ").",
                    (int)resp.StatusCode,
                    stopwatch.ElapsedMilliseconds,
                    null);
            }

            return new MeetingProviderHealthResult(
                Kind,
                Id,
                false,
                "LiveKit endpoint returned HTTP " + (int)resp.StatusCode + ".",
                (int)resp.StatusCode,
                stopwatch.ElapsedMilliseconds,
                null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            stopwatch.Stop();
            // The failure is logged at Debug level, and the caller sees the exception message in
            // the result.
            this.logger.LogDebug(ex, "LiveKit health check failed for {Url}.", httpBase);
            return new MeetingProviderHealthResult(
                Kind,
                Id,
                false,
                "Connection to LiveKit failed: " + ex.Message,
                null,
                stopwatch.ElapsedMilliseconds,
                null);
        }
    }

    /// <summary>
    /// Mints a LiveKit LiveKit-compatible HS256 join JWT.
    /// </summary>
    public static string MintAccessToken(
        string apiKey,
        string apiSecret,
        string identity,
        string displayName,
        string roomName,
        bool isModerator,
        TimeSpan ttl,
        DateTimeOffset? nowUtc = null)
    {
        // nbf and iat are both "now" in Unix seconds, and exp is now plus ttl. For example,
        // now=1000 with a one-hour ttl gives exp=4600.
        DateTimeOffset now = nowUtc ?? DateTimeOffset.UtcNow;
        long nbf = now.ToUnixTimeSeconds();
        long exp = now.Add(ttl).ToUnixTimeSeconds();

        Dictionary<string, object?> header = new()
        {
            ["alg"] = "HS256",
            ["typ"] = "JWT",
        };

        // Every participant can join, publish, subscribe and send data in this single room; only
        // moderators get admin and create rights.
        Dictionary<string, object?> video = new()
        {
            ["roomJoin"] = true,
            ["room"] = roomName,
            ["canPublish"] = true,
            ["canSubscribe"] = true,
            ["canPublishData"] = true,
            ["roomAdmin"] = isModerator,
            ["roomCreate"] = isModerator,
        };

        // iss holds the API key so the server can find the matching secret. jti is a fresh
        // version-7 Guid for each token.
        Dictionary<string, object?> payload = new()
        {
            ["iss"] = apiKey,
            ["sub"] = identity,
            ["name"] = displayName,
            ["nbf"] = nbf,
            ["iat"] = nbf,
            ["exp"] = exp,
            ["jti"] = Guid.CreateVersion7().ToString("N"),
            ["video"] = video,
        };

        return SignHs256Jwt(header, payload, apiSecret);
    }

    /// <summary>
    /// Builds the token used only by TestConnectionAsync. It has a fixed subject, a 60-second
    /// lifetime and no room-scoped grants.
    /// </summary>
    private static string MintRoomListAdminToken(string apiKey, string apiSecret, DateTimeOffset nowUtc)
    {
        long nbf = nowUtc.ToUnixTimeSeconds();
        Dictionary<string, object?> header = new()
        {
            ["alg"] = "HS256",
            ["typ"] = "JWT",
        };
        Dictionary<string, object?> payload = new()
        {
            ["iss"] = apiKey,
            ["sub"] = "evribex-healthcheck",
            ["nbf"] = nbf,
            ["iat"] = nbf,
            ["exp"] = nbf + 60,
            ["jti"] = Guid.CreateVersion7().ToString("N"),
            ["video"] = new Dictionary<string, object?>
            {
                ["roomList"] = true,
            },
        };
        return SignHs256Jwt(header, payload, apiSecret);
    }

    /// <summary>
    /// Produces header.payload.signature. Each part is unpadded base64url, and the signature is
    /// HMAC-SHA256 over the first two parts with the UTF-8 bytes of the secret as key.
    /// </summary>
    public static string SignHs256Jwt(
        IDictionary<string, object?> header,
        IDictionary<string, object?> payload,
        string secret)
    {
        byte[] headerBytes = JsonSerializer.SerializeToUtf8Bytes(header, JwtJson);
        byte[] payloadBytes = JsonSerializer.SerializeToUtf8Bytes(payload, JwtJson);
        string signingInput = Base64Url.EncodeToString(headerBytes) + "." + Base64Url.EncodeToString(payloadBytes);

        byte[] key = Encoding.UTF8.GetBytes(secret);
        // The signing input holds only base64url characters and a dot, so encoding it as ASCII
        // loses nothing.
        byte[] signature = HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(signingInput));
        string sigB64 = Base64Url.EncodeToString(signature);

        return signingInput + "." + sigB64;
    }

    /// <summary>
    /// Checks only the HMAC signature; exp, nbf and the claims are not inspected. It returns false
    /// for blank input, a part count other than three, or a signature that is not valid base64url.
    /// </summary>
    public static bool VerifyTokenSignature(string jwt, string secret)
    {
        if (string.IsNullOrWhiteSpace(jwt) || string.IsNullOrEmpty(secret)) return false;
        string[] parts = jwt.Split('.');
        if (parts.Length != 3) return false;
        try
        {
            string signingInput = parts[0] + "." + parts[1];
            byte[] sig = Base64Url.DecodeFromChars(parts[2].AsSpan());
            byte[] key = Encoding.UTF8.GetBytes(secret);
            byte[] expected = HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(signingInput));
            // The comparison runs in constant time, and signatures of different lengths compare as
            // not equal.
            return CryptographicOperations.FixedTimeEquals(sig, expected);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// The name is the sanitized prefix, then a slug of at most 36 characters from the hint and a
    /// dash, then 8 lowercase hex digits from 4 random bytes. For example, the hint "Team Sync!"
    /// gives the prefix plus "team-sync-" plus 8 hex digits. With no usable hint, the name is just
    /// the prefix plus the hex digits.
    /// </summary>
    public static string BuildRoomName(string prefix, string? hint)
    {
        string pre = MeetingProviderSettingsService.SanitizePrefix(prefix, "nx-");
        string slug = SanitizeSlug(hint, 36);
        byte[] rnd = new byte[4];
        RandomNumberGenerator.Fill(rnd);
        string suffix = Convert.ToHexStringLower(rnd);
        if (!string.IsNullOrEmpty(slug))
            return pre + slug + "-" + suffix;
        return pre + suffix;
    }

    /// <summary>
    /// Keeps ASCII letters, digits, '-' and '_' in their original case, up to 96 characters. For
    /// example, " Room 42! " becomes "Room42".
    /// </summary>
    public static string SanitizeRoomName(string? raw)
    {
        return new string((raw ?? string.Empty).Trim().
            Where(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_').
            Take(96).
            ToArray());
    }

    /// <summary>
    /// Lowercases the text and keeps a–z and 0–9. Each run of other characters becomes a single
    /// dash, and a dash is never added at the start. Non-ASCII letters also count as separators.
    /// </summary>
    private static string SanitizeSlug(string? raw, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        StringBuilder sb = new(maxLength);
        bool lastDash = false;
        string lower = raw.Trim().ToLowerInvariant();
        foreach (char c in lower)
        {
            // Length is checked before each append, so the slug never exceeds maxLength.
            if (sb.Length >= maxLength) break;
            if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
            {
                sb.Append(c);
                lastDash = false;
            }
            else if (!lastDash && sb.Length > 0)
            {
                sb.Append('-');
                lastDash = true;
            }
        }
        // Removes a trailing dash left by a final separator, as in "team sync!", which gives
        // "team-sync".
        return sb.ToString().Trim('-');
    }

    /// <summary>
    /// Maps https to wss and http to ws after removing a trailing '/'. Any other scheme is returned
    /// unchanged.
    /// </summary>
    private static string NormalizeWebSocketUrl(string raw)
    {
        string t = raw.Trim().TrimEnd('/');
        if (t.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return "wss://" + t["https://".Length..];
        if (t.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            return "ws://" + t["http://".Length..];
        return t;
    }

    /// <summary>
    /// The reverse of NormalizeWebSocketUrl: wss becomes https and ws becomes http. Any other value
    /// is only trimmed.
    /// </summary>
    private static string ToHttpApiBaseUrl(string raw)
    {
        string t = raw.Trim().TrimEnd('/');
        if (t.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
            return "https://" + t["wss://".Length..];
        if (t.StartsWith("ws://", StringComparison.OrdinalIgnoreCase))
            return "http://" + t["ws://".Length..];
        return t;
    }

    /// <summary>
    /// Uses the trimmed PublicWebUrl without a trailing slash when it is set; otherwise it uses the
    /// HTTP form of ServerUrl.
    /// </summary>
    private static string ResolveWebBaseUrl(LiveKitProviderConfig cfg)
    {
        if (!string.IsNullOrWhiteSpace(cfg.PublicWebUrl))
            return cfg.PublicWebUrl.Trim().TrimEnd('/');
        return ToHttpApiBaseUrl(cfg.ServerUrl);
    }
}
