using System.Diagnostics;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;

namespace Evribex.Server.Services.MeetingProviders;

public sealed class JitsiMeetingProvider : IMeetingProvider
{
    private readonly MeetingProviderSettingsService _settings;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<JitsiMeetingProvider> _logger;
    public const string HttpClientName = "evribex-meetings-jitsi";

    public JitsiMeetingProvider(MeetingProviderSettingsService settings, IHttpClientFactory httpClientFactory, ILogger<JitsiMeetingProvider> logger)
    {
        _settings = settings;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public MeetingProviderKind Kind => MeetingProviderKind.Jitsi;
    public string Id => MeetingProviderKinds.ToWireId(Kind);
    public string DisplayName => "Jitsi Meet";
    public bool SupportsEmbed => _settings.Current.Jitsi.EnableEmbed;
    public bool SupportsJoinTokens => _settings.Current.Jitsi.JwtEnabled;
    public bool IsSovereign => true;

    public bool IsEnabled(Guid? tenantId = null) => _settings.Current.Jitsi.Enabled;
    public bool IsConfigured(Guid? tenantId = null) => _settings.Current.Jitsi.IsConfigured;
    public bool IsAvailable(Guid? tenantId = null) => IsEnabled(tenantId) && IsConfigured(tenantId);

    public string? GetPublicEndpoint()
    {
        var cfg = _settings.Current.Jitsi;
        return string.IsNullOrWhiteSpace(cfg.BaseUrl) ? null : cfg.BaseUrl;
    }

    public async Task<MeetingRoomResult> CreateRoomAsync(MeetingRoomRequest request, CancellationToken ct = default)
    {
        var cfg = _settings.Current.Jitsi;
        if (!cfg.Enabled || !cfg.IsConfigured)
        {
            throw new MeetingProviderException("JITSI_NOT_CONFIGURED", "Jitsi Meet is not enabled or configured on this server.", 400);
        }

        var now = DateTimeOffset.UtcNow;
        // Trailing slashes are removed so joining with "/" + room never yields a double slash.
        var baseUrl = cfg.BaseUrl.Trim().TrimEnd('/');
        // The room name comes from the hint, or the subject when no hint is given, combined with
        // the configured prefix.
        var roomName = LiveKitMeetingProvider.BuildRoomName(cfg.RoomPrefix, request.RoomNameHint ?? request.Subject);
        var lobby = request.EnableLobby ?? cfg.DefaultLobbyEnabled;
        var fragment = BuildConfigFragment(lobby, cfg.StartAudioMuted, cfg.StartVideoMuted);
        // The public URL carries no token, so it can be shared with anyone; the token-bearing URL
        // is kept separately in openUrl.
        var publicRoomUrl = baseUrl + "/" + Uri.EscapeDataString(roomName) + fragment;

        string? joinJwt = null;
        var openUrl = publicRoomUrl;
        DateTimeOffset? expiresAt = null;

        if (cfg.JwtEnabled)
        {
            var secret = await _settings.GetJitsiJwtSecretAsync(ct).ConfigureAwait(false);
            // Both the app id and the secret are required to sign, so a missing one fails the
            // request instead of issuing an unsigned link.
            if (string.IsNullOrWhiteSpace(secret) || string.IsNullOrWhiteSpace(cfg.JwtAppId))
            {
                throw new MeetingProviderException("JITSI_JWT_INVALID", "Jitsi JWT app_id or secret is missing or could not be decrypted.", 400);
            }

            // Zero or negative config falls back to one hour, then any value is held to 1
            // minute..12 hours; e.g. 0 -> 3600, 30 -> 60, 86400 -> 43200.
            var ttl = Math.Clamp(cfg.TokenTtlSeconds <= 0 ? 3600 : cfg.TokenTtlSeconds, 60, 43_200);
            var domain = ExtractDomainHost(baseUrl);
            // Organizer identity prefers the lower-cased trimmed email so the same person maps to
            // one id; without an email the principal Guid in "N" format (32 hex digits, no dashes)
            // is used.
            var participantId = string.IsNullOrWhiteSpace(request.OrganizerEmail)
                ? request.OrganizerPrincipalId.ToString("N")
                : request.OrganizerEmail.Trim().ToLowerInvariant();
            var participantName = string.IsNullOrWhiteSpace(request.OrganizerName)
                ? participantId
                : request.OrganizerName.Trim();

            joinJwt = MintJitsiJwt(
                appId: cfg.JwtAppId.Trim(),
                secret: secret,
                audience: string.IsNullOrWhiteSpace(cfg.JwtAudience) ? "jitsi" : cfg.JwtAudience.Trim(),
                subjectDomain: domain,
                roomName: roomName,
                participantId: participantId,
                participantName: participantName,
                participantEmail: request.OrganizerEmail?.Trim().ToLowerInvariant(),
                isModerator: true,
                lobbyEnabled: lobby,
                recordingEnabled: request.AllowRecording ?? false,
                ttl: TimeSpan.FromSeconds(ttl),
                nowUtc: now);

            // The jwt query parameter must come before the fragment, since everything after '#' is
            // read by the browser as client config and never reaches the server.
            openUrl = $"{baseUrl}/{Uri.EscapeDataString(roomName)}?jwt={Uri.EscapeDataString(joinJwt)}{fragment}";
            expiresAt = now.AddSeconds(ttl);
        }

        // When embedding is on, the embed URL is the same as openUrl, so it carries the
        // organizer's moderator token whenever JWT is enabled.
        var embedUrl = cfg.EnableEmbed ? openUrl : null;

        return new MeetingRoomResult(
            Kind,
            Id,
            DisplayName,
            roomName,
            roomName,
            publicRoomUrl,
            openUrl,
            embedUrl,
            baseUrl,
            roomName,
            null,
            null,
            null,
            joinJwt,
            cfg.EnableEmbed,
            expiresAt,
            null,
            null,
            now);
    }

    public async Task<MeetingJoinTokenResult> CreateJoinTokenAsync(MeetingJoinTokenRequest request, CancellationToken ct = default)
    {
        var cfg = _settings.Current.Jitsi;
        if (!cfg.Enabled || !cfg.IsConfigured)
        {
            throw new MeetingProviderException("JITSI_NOT_CONFIGURED", "Jitsi Meet is not enabled or configured on this server.", 400);
        }

        var roomName = LiveKitMeetingProvider.SanitizeRoomName(request.RoomName);
        if (roomName.Length == 0)
        {
            throw new MeetingProviderException("INVALID_ROOM_NAME", "Room name is required.", 400);
        }

        var baseUrl = cfg.BaseUrl.Trim().TrimEnd('/');
        // Join links always use the configured lobby default, not the per-room choice made when
        // the room was created.
        var fragment = BuildConfigFragment(cfg.DefaultLobbyEnabled, cfg.StartAudioMuted, cfg.StartVideoMuted);
        var now = DateTimeOffset.UtcNow;

        // Without JWT there is no token to expire, so the result reports an empty token and a
        // nominal four-hour expiry.
        if (!cfg.JwtEnabled)
        {
            return new MeetingJoinTokenResult(
                Provider: Kind,
                RoomName: roomName,
                Token: string.Empty,
                ServerUrl: baseUrl,
                JoinUrl: $"{baseUrl}/{Uri.EscapeDataString(roomName)}{fragment}",
                IsModerator: request.IsModerator,
                ExpiresAtUtc: now.AddHours(4));
        }

        var secret = await _settings.GetJitsiJwtSecretAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(secret) || string.IsNullOrWhiteSpace(cfg.JwtAppId))
        {
            throw new MeetingProviderException("JITSI_JWT_INVALID", "Jitsi JWT secret could not be decrypted.", 400);
        }

        var defaultTtl = Math.Clamp(cfg.TokenTtlSeconds <= 0 ? 3600 : cfg.TokenTtlSeconds, 60, 43_200);
        // A caller-supplied TTL is clamped to the same 60..43200 second range as the configured
        // default, so a request cannot lengthen a token past 12 hours.
        var ttl = Math.Clamp(request.TtlSeconds ?? defaultTtl, 60, 43_200);
        var participantId = string.IsNullOrWhiteSpace(request.ParticipantIdentity)
            ? request.PrincipalId.ToString("N")
            : request.ParticipantIdentity.Trim().ToLowerInvariant();
        var participantName = string.IsNullOrWhiteSpace(request.ParticipantName) ? participantId : request.ParticipantName.Trim();

        var jwt = MintJitsiJwt(
            appId: cfg.JwtAppId.Trim(),
            secret: secret,
            audience: string.IsNullOrWhiteSpace(cfg.JwtAudience) ? "jitsi" : cfg.JwtAudience.Trim(),
            subjectDomain: ExtractDomainHost(baseUrl),
            roomName: roomName,
            participantId: participantId,
            participantName: participantName,
            participantEmail: participantId.Contains('@') ? participantId : null,
            isModerator: request.IsModerator,
            lobbyEnabled: cfg.DefaultLobbyEnabled,
            recordingEnabled: false,
            ttl: TimeSpan.FromSeconds(ttl),
            nowUtc: now);

        var openUrl = $"{baseUrl}/{Uri.EscapeDataString(roomName)}?jwt={Uri.EscapeDataString(jwt)}{fragment}";

        return new MeetingJoinTokenResult(
            Provider: Kind,
            RoomName: roomName,
            Token: jwt,
            ServerUrl: baseUrl,
            JoinUrl: openUrl,
            IsModerator: request.IsModerator,
            ExpiresAtUtc: now.AddSeconds(ttl));
    }

    public async Task<MeetingProviderHealthResult> TestConnectionAsync(Guid? tenantId = null, CancellationToken ct = default)
    {
        var cfg = _settings.Current.Jitsi;
        // Health is checked regardless of the Enabled flag so an administrator can test settings
        // before switching the provider on.
        if (!cfg.IsConfigured)
        {
            return new MeetingProviderHealthResult(Kind, Id, false, "Jitsi Meet base URL (and JWT app_id/secret if JWT is enabled) must be configured.", null, 0L, null);
        }

        if (cfg.JwtEnabled)
        {
            var secret = await _settings.GetJitsiJwtSecretAsync(ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(secret))
            {
                return new MeetingProviderHealthResult(Kind, Id, false, "Jitsi JWT secret could not be decrypted.", null, 0L, null);
            }
        }

        var baseUrl = cfg.BaseUrl.Trim().TrimEnd('/');
        var sw = Stopwatch.StartNew();
        try
        {
            using var client = _httpClientFactory.CreateClient(HttpClientName);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source adds an 8-second cap on both probe requests together while still
            // honouring the caller's cancellation.
            cts.CancelAfter(TimeSpan.FromSeconds(8));

            // The external API script is probed first as the stronger sign of a conferencing
            // server; if it fails, a plain GET of the base URL still counts as reachable.
            using var res = await client.GetAsync(baseUrl + "/external_api.js", cts.Token).ConfigureAwait(false);
            if (res.IsSuccessStatusCode)
            {
                sw.Stop();
                return new MeetingProviderHealthResult(Kind, Id, true, "Jitsi Meet server reachable (external_api.js verified).", (int)res.StatusCode, sw.ElapsedMilliseconds, null);
            }

            using var baseRes = await client.GetAsync(baseUrl + "/", cts.Token).ConfigureAwait(false);
            sw.Stop();
            if (baseRes.IsSuccessStatusCode)
            {
                return new MeetingProviderHealthResult(Kind, Id, true, "Jitsi Meet base URL is reachable.", (int)baseRes.StatusCode, sw.ElapsedMilliseconds, null);
            }

            return new MeetingProviderHealthResult(Kind, Id, false, $"Jitsi Meet returned HTTP {(int)baseRes.StatusCode}.", (int)baseRes.StatusCode, sw.ElapsedMilliseconds, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            sw.Stop();
            _logger.LogDebug(ex, "Jitsi health check failed for {Url}.", baseUrl);
            return new MeetingProviderHealthResult(Kind, Id, false, "Connection to Jitsi Meet failed: " + ex.Message, null, sw.ElapsedMilliseconds, null);
        }
    }

    /// <summary>
    /// Produces a URL fragment of config overrides, e.g. lobby and audio muted gives
    /// "#config.prejoinPageEnabled=true&amp;config.enableLobbyChat=true&amp;config.startWithAudioMuted=true";
    /// nothing selected gives an empty string so no bare '#' is appended.
    /// </summary>
    public static string BuildConfigFragment(bool lobbyEnabled, bool startAudioMuted, bool startVideoMuted)
    {
        var parts = new List<string>(4);
        if (lobbyEnabled)
        {
            parts.Add("config.prejoinPageEnabled=true");
            parts.Add("config.enableLobbyChat=true");
        }

        if (startAudioMuted)
        {
            parts.Add("config.startWithAudioMuted=true");
        }

        if (startVideoMuted)
        {
            parts.Add("config.startWithVideoMuted=true");
        }

        return parts.Count == 0 ? string.Empty : "#" + string.Join('&', parts);
    }

    /// <summary>
    /// Builds an HS256-signed token whose claims name the app (iss), audience, domain (sub) and
    /// room; the token is valid from issue time until now plus ttl, so e.g. iat 1000 with a 3600 s
    /// ttl gives exp 4600.
    /// </summary>
    public static string MintJitsiJwt(
        string appId,
        string secret,
        string audience,
        string subjectDomain,
        string roomName,
        string participantId,
        string participantName,
        string? participantEmail,
        bool isModerator,
        bool lobbyEnabled,
        bool recordingEnabled,
        TimeSpan ttl,
        DateTimeOffset? nowUtc = null)
    {
        var now = nowUtc ?? DateTimeOffset.UtcNow;
        var iat = now.ToUnixTimeSeconds();
        var exp = now.Add(ttl).ToUnixTimeSeconds();

        var header = new Dictionary<string, object?>
        {
            ["alg"] = "HS256",
            ["typ"] = "JWT",
        };

        var userContext = new Dictionary<string, object?>
        {
            ["id"] = participantId,
            ["name"] = participantName,
            ["affiliation"] = isModerator ? "owner" : "member",
        };
        if (!string.IsNullOrWhiteSpace(participantEmail))
        {
            userContext["email"] = participantEmail;
        }

        var payload = new Dictionary<string, object?>
        {
            ["iss"] = appId,
            ["aud"] = audience,
            ["sub"] = subjectDomain,
            ["room"] = roomName,
            ["nbf"] = iat,
            ["iat"] = iat,
            ["exp"] = exp,
            ["moderator"] = isModerator,
            ["context"] = new Dictionary<string, object?>
            {
                ["user"] = userContext,
                ["features"] = new Dictionary<string, object?>
                {
                    ["lobby"] = lobbyEnabled,
                    ["recording"] = recordingEnabled,
                },
            },
        };

        return LiveKitMeetingProvider.SignHs256Jwt(header, payload, secret);
    }

    /// <summary>
    /// Returns the lower-cased host of the base URL for the sub claim, or "meet.local" when the URL
    /// cannot be parsed as absolute.
    /// </summary>
    public static string ExtractDomainHost(string baseUrl)
    {
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) || string.IsNullOrWhiteSpace(uri.Host))
        {
            return "meet.local";
        }

        return uri.Host.ToLowerInvariant();
    }
}
