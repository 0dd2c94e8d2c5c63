/*
 * Creates BigBlueButton rooms and hands out join links by signing every API call with the server's
 * shared secret. CreateRoomAsync generates moderator and attendee passwords, sends a signed create
 * request, parses the XML reply and stores the passwords in _rooms under the meeting id.
 * CreateJoinTokenAsync can only build links for rooms still held in that in-memory cache.
 * TestConnectionAsync first calls the unsigned version endpoint, then a signed getMeetings.
 * Settings are read from _settings.Current on each call, and every URL is composed through the
 * static helpers NormalizeApiBaseUrl, BuildQueryString, ComputeChecksum, BuildSignedApiUrl and
 * BuildJoinUrl.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Evribex.Core.Abstractions;

namespace Evribex.Server.Services.MeetingProviders;

/// <summary>
/// BigBlueButton meetings provider — <b>self-hosted / sovereign</b>. Creates a room on a
/// caller-controlled BBB instance via the BBB HTTP API (shared-secret checksummed requests with an XML
/// response) and hands the caller a checksummed <c>join</c> URL.
/// <para>
/// Stateless on the wire: BBB owns the room; there is no shared token mint, so all authorization is
/// carried in the per-participant moderator/attendee passwords generated on create. The server caches
/// those passwords keyed by room id so a later <see cref="CreateJoinTokenAsync"/> (owner "rejoin" flow)
/// can build a fresh join link for the original side.
/// </para>
/// </summary>
public sealed class BigBlueButtonMeetingProvider : IMeetingProvider
{
    /// <summary>
    /// Factory name used for every outbound BigBlueButton request made by this provider, both room
    /// creation and the health probe.
    /// </summary>
    public const string HttpClientName = "evribex-meetings-bbb";
    /// <summary>
    /// Upper bound on _rooms; once it is exceeded, RememberRoomPasswords trims the cache back to
    /// 100 below this value, e.g. 2001 entries become 1900.
    /// </summary>
    private const int MaxCachedRooms = 2_000;

    private readonly MeetingProviderSettingsService _settings;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<BigBlueButtonMeetingProvider> _logger;
    /// <summary>
    /// Meeting id to passwords, with case-insensitive keys; it lives only in this process, so
    /// entries vanish on restart or eviction and rejoin then answers BBB_ROOM_NOT_FOUND.
    /// </summary>
    private readonly ConcurrentDictionary<string, BbbRoomPasswords> _rooms = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Creates a BBB meetings provider.</summary>
    public BigBlueButtonMeetingProvider(
        MeetingProviderSettingsService settings,
        IHttpClientFactory httpClientFactory,
        ILogger<BigBlueButtonMeetingProvider> logger)
    {
        _settings = settings;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <inheritdoc />
    public MeetingProviderKind Kind => MeetingProviderKind.BigBlueButton;

    /// <inheritdoc />
    public string Id => MeetingProviderKinds.ToWireId(Kind);

    /// <inheritdoc />
    public string DisplayName => "BigBlueButton";

    /// <inheritdoc />
    public bool SupportsEmbed => false;

    /// <inheritdoc />
    public bool SupportsJoinTokens => true;

    /// <inheritdoc />
    public bool IsSovereign => true;

    /// <inheritdoc />
    public bool IsEnabled(Guid? tenantId = null)
    {
        // tenantId is not consulted here or in the next two checks; every tenant sees the same
        // server-wide settings.
        return _settings.Current.BigBlueButton.Enabled;
    }

    /// <inheritdoc />
    public bool IsConfigured(Guid? tenantId = null)
    {
        return _settings.Current.BigBlueButton.IsConfigured;
    }

    /// <inheritdoc />
    public bool IsAvailable(Guid? tenantId = null)
    {
        return IsEnabled(tenantId) && IsConfigured(tenantId);
    }

    /// <inheritdoc />
    public string? GetPublicEndpoint()
    {
        var cfg = _settings.Current.BigBlueButton;
        // Returning null matters because NormalizeApiBaseUrl on an empty value would still yield
        // the relative path "/bigbluebutton/api".
        if (string.IsNullOrWhiteSpace(cfg.ServerUrl))
        {
            return null;
        }

        return NormalizeApiBaseUrl(cfg.ServerUrl);
    }

    /// <inheritdoc />
    public async Task<MeetingRoomResult> CreateRoomAsync(MeetingRoomRequest request, CancellationToken ct = default)
    {
        var cfg = _settings.Current.BigBlueButton;
        if (!cfg.Enabled || !cfg.IsConfigured)
        {
            throw new MeetingProviderException("BBB_NOT_CONFIGURED",
                "BigBlueButton is not enabled or configured on this server.", 400);
        }

        // The secret is fetched on each call, and a null or whitespace-only result counts as a
        // decryption failure.
        var sharedSecret = await _settings.GetBigBlueButtonSharedSecretAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(sharedSecret))
        {
            throw new MeetingProviderException("BBB_SECRET_INVALID",
                "BigBlueButton shared secret could not be decrypted.", 400);
        }

        var now = DateTimeOffset.UtcNow;
        var apiBase = NormalizeApiBaseUrl(cfg.ServerUrl);
        // The same prefix and hint produce the same id on a repeat call, which is what makes BBB
        // answer idNotUnique and what keys _rooms.
        var meetingId = LiveKitMeetingProvider.BuildRoomName(cfg.RoomPrefix, request.RoomNameHint ?? request.Subject);
        var name = string.IsNullOrWhiteSpace(request.Subject) ? "evribex Meeting" : request.Subject.Trim();
        // A blank subject becomes the default name, and any longer name is cut to its first 120
        // characters.
        if (name.Length > 120)
        {
            name = name[..120];
        }

        // Per-meeting participant passwords — the only authorization BBB honours. Server-generated.
        var moderatorPw = "mod_" + RandomHex(10);
        // RandomHex(10) yields 20 hex characters, so each password is a 4-character prefix plus
        // 20, i.e. 24 characters.
        var attendeePw = "att_" + RandomHex(10);
        // A non-null request value overrides the configured default; lobby mode maps to the
        // guestPolicy value below.
        var lobbyEnabled = request.EnableLobby ?? cfg.DefaultLobbyEnabled;
        var allowRecording = request.AllowRecording ?? cfg.AllowRecording;

        // The list order is the order the query is both signed and sent, because the checksum
        // covers the escaped query string exactly as built.
        var createParams = new List<KeyValuePair<string, string>>
        {
            new("name", name),
            new("meetingID", meetingId),
            new("attendeePW", attendeePw),
            new("moderatorPW", moderatorPw),
            new("record", allowRecording ? "true" : "false"),
            new("allowStartStopRecording", allowRecording ? "true" : "false"),
            new("muteOnStart", cfg.MuteOnStart ? "true" : "false"),
            new("guestPolicy", lobbyEnabled ? "ASK_MODERATOR" : "ALWAYS_ACCEPT")
        };
        if (!string.IsNullOrWhiteSpace(cfg.WelcomeMessage))
        {
            createParams.Add(new("welcome", cfg.WelcomeMessage.Trim()));
        }

        var createUrl = BuildSignedApiUrl(apiBase, "create", createParams, sharedSecret);
        string body;
        BbbRoomPasswords? existing = null;
        try
        {
            using var client = _httpClientFactory.CreateClient(HttpClientName);
            // The linked source cancels on either the caller's token or a 10-second timeout
            // covering both the request and the body read.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(10));
            using var res = await client.GetAsync(createUrl, cts.Token).ConfigureAwait(false);
            body = await res.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode)
            {
                _logger.LogWarning("BigBlueButton create failed with HTTP {Status}.", (int)res.StatusCode);
                throw new MeetingProviderException("BBB_CREATE_FAILED",
                    $"BigBlueButton server returned HTTP {(int)res.StatusCode}.", 502);
            }

            var parsed = ParseBbbXmlResponse(body);
            // idNotUnique is treated as success only when this node still holds the passwords of
            // the existing room; those cached passwords are then signed into the URLs.
            var ok = string.Equals(parsed.ReturnCode, "SUCCESS", StringComparison.OrdinalIgnoreCase)
                     || (string.Equals(parsed.MessageKey, "idNotUnique", StringComparison.OrdinalIgnoreCase)
                         && _rooms.TryGetValue(meetingId, out existing));
            if (!ok)
            {
                // The human-readable message is preferred, the message key is used otherwise, and
                // a generic text is used when both are blank.
                var msg = string.IsNullOrWhiteSpace(parsed.Message) ? parsed.MessageKey : parsed.Message;
                throw new MeetingProviderException("BBB_CREATE_FAILED",
                    string.IsNullOrWhiteSpace(msg) ? "BigBlueButton rejected room creation." : "BigBlueButton rejected room creation: " + msg, 502);
            }
        }
        catch (MeetingProviderException)
        {
            // Rethrown unchanged so the specific codes above are not rewrapped as BBB_UNREACHABLE
            // by the next handler.
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "BigBlueButton room creation request failed.");
            throw new MeetingProviderException("BBB_UNREACHABLE",
                "Could not reach BigBlueButton server: " + ex.Message, 502);
        }

        // For a reused room the freshly generated passwords are discarded, because BBB still
        // checks joins against the originals.
        if (existing != null)
        {
            moderatorPw = existing.ModeratorPassword;
            attendeePw = existing.AttendeePassword;
        }

        // This also resets the entry's timestamp to now, so a reused room moves to the back of the
        // eviction order.
        RememberRoomPasswords(meetingId, moderatorPw, attendeePw, now);

        // Falls back from the trimmed organizer name to the email as given, then to "Moderator".
        var organizerName = string.IsNullOrWhiteSpace(request.OrganizerName)
            ? string.IsNullOrWhiteSpace(request.OrganizerEmail) ? "Moderator" : request.OrganizerEmail!
            : request.OrganizerName!.Trim();
        // Any language starting with "de", e.g. "de-AT", gives "Teilnehmer"; null or any other
        // value gives "Participant".
        var attendeeName = (request.Language ?? string.Empty).StartsWith("de", StringComparison.OrdinalIgnoreCase)
            ? "Teilnehmer"
            : "Participant";

        // ServerUrl = the normalized API base; RoomUrl / WebviewUrl = per-participant
        // checksummed join URLs (attendee / moderator).
        var joinUrlModerator = BuildJoinUrl(apiBase, meetingId, organizerName, moderatorPw, sharedSecret,
            request.OrganizerPrincipalId.ToString("N"));
        var joinUrlAttendee = BuildJoinUrl(apiBase, meetingId, attendeeName, attendeePw, sharedSecret);

        return new MeetingRoomResult(
            Kind,
            Id,
            DisplayName,
            meetingId,
            meetingId,
            joinUrlAttendee,
            joinUrlModerator,
            null,
            apiBase,
            meetingId,
            attendeePw,
            null,
            null,
            null,
            false,
            null,
            null,
            null,
            now);
    }

    /// <inheritdoc />
    public async Task<MeetingJoinTokenResult> CreateJoinTokenAsync(MeetingJoinTokenRequest request, CancellationToken ct = default)
    {
        var cfg = _settings.Current.BigBlueButton;
        if (!cfg.Enabled || !cfg.IsConfigured)
        {
            throw new MeetingProviderException("BBB_NOT_CONFIGURED",
                "BigBlueButton is not enabled or configured on this server.", 400);
        }

        // Sanitized with the same LiveKit helper family used to build ids, then looked up
        // case-insensitively; an empty result or a cache miss gives a 404.
        var roomId = LiveKitMeetingProvider.SanitizeRoomName(request.RoomName);
        if (roomId.Length == 0 || !_rooms.TryGetValue(roomId, out var passwords))
        {
            throw new MeetingProviderException("BBB_ROOM_NOT_FOUND",
                "BigBlueButton room metadata is not available on this node.", 404);
        }

        // The secret is fetched only after the cache check, so unknown rooms fail without touching
        // settings storage.
        var sharedSecret = await _settings.GetBigBlueButtonSharedSecretAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(sharedSecret))
        {
            throw new MeetingProviderException("BBB_SECRET_INVALID",
                "BigBlueButton shared secret could not be decrypted.", 400);
        }

        var apiBase = NormalizeApiBaseUrl(cfg.ServerUrl);
        // A blank display name falls back to the raw participant identity.
        var name = string.IsNullOrWhiteSpace(request.ParticipantName)
            ? request.ParticipantIdentity
            : request.ParticipantName.Trim();
        // BBB decides the participant's role from which password is presented, so IsModerator
        // picks between the two cached passwords.
        var password = request.IsModerator ? passwords.ModeratorPassword : passwords.AttendeePassword;
        var joinUrl = BuildJoinUrl(apiBase, roomId, name, password, sharedSecret, request.PrincipalId.ToString("N"));

        // The four-hour expiry is only reported back; the signed join URL itself carries no time
        // value.
        return new MeetingJoinTokenResult(
            Kind, roomId, password, apiBase, joinUrl, request.IsModerator,
            DateTimeOffset.UtcNow.AddHours(4));
    }

    /// <inheritdoc />
    public async Task<MeetingProviderHealthResult> TestConnectionAsync(Guid? tenantId = null, CancellationToken ct = default)
    {
        var cfg = _settings.Current.BigBlueButton;
        // Only IsConfigured is checked, so a configured but disabled provider can still be tested.
        if (!cfg.IsConfigured)
        {
            return new MeetingProviderHealthResult(Kind, Id, false,
                "BigBlueButton server URL and shared secret must be configured.", null, 0);
        }

        var sharedSecret = await _settings.GetBigBlueButtonSharedSecretAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(sharedSecret))
        {
            return new MeetingProviderHealthResult(Kind, Id, false,
                "BigBlueButton shared secret could not be decrypted.", null, 0);
        }

        var apiBase = NormalizeApiBaseUrl(cfg.ServerUrl);
        var sw = Stopwatch.StartNew();
        try
        {
            using var client = _httpClientFactory.CreateClient(HttpClientName);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 8-second budget is shared by both requests and their body reads.
            cts.CancelAfter(TimeSpan.FromSeconds(8));

            // getApiVersion is intentionally unchecksummed, so an HTTP 200 with returncode=SUCCESS
            // confirms network + URL but NOT the shared secret. Follow up with a checksummed read of
            // server state (getMeetings is a safe read): FAILED checksum → administrator mismatch.
            using var verRes = await client.GetAsync(apiBase + "/", cts.Token).ConfigureAwait(false);
            var verXml = await verRes.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            if (!verRes.IsSuccessStatusCode)
            {
                sw.Stop();
                return new MeetingProviderHealthResult(Kind, Id, false,
                    $"BigBlueButton getApiVersion returned HTTP {(int)verRes.StatusCode}.", (int)verRes.StatusCode, sw.ElapsedMilliseconds);
            }

            var verParsed = ParseBbbXmlResponse(verXml);
            if (!string.Equals(verParsed.ReturnCode, "SUCCESS", StringComparison.OrdinalIgnoreCase))
            {
                sw.Stop();
                return new MeetingProviderHealthResult(Kind, Id, false,
                    "BigBlueButton getApiVersion failed: " + (verParsed.Message ?? verParsed.ReturnCode) + ".",
                    (int)verRes.StatusCode, sw.ElapsedMilliseconds);
            }

            // With no parameters the checksum covers "getMeetings" plus the secret, and the URL
            // ends in "/getMeetings?checksum=" followed by the hex digest.
            var checksumProbe = BuildSignedApiUrl(apiBase, "getMeetings", Array.Empty<KeyValuePair<string, string>>(), sharedSecret);
            using var meetingsRes = await client.GetAsync(checksumProbe, cts.Token).ConfigureAwait(false);
            // Timing stops once getMeetings responds, so the latency excludes reading its body.
            sw.Stop();
            // Only a returncode of FAILED inside a successful HTTP response marks the check
            // unhealthy; every other outcome falls through to the healthy result.
            if (meetingsRes.IsSuccessStatusCode)
            {
                var meetingsXml = await meetingsRes.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
                var meetingsParsed = ParseBbbXmlResponse(meetingsXml);
                if (string.Equals(meetingsParsed.ReturnCode, "FAILED", StringComparison.OrdinalIgnoreCase))
                {
                    return new MeetingProviderHealthResult(Kind, Id, false,
                        "BigBlueButton shared secret verification failed (" + meetingsParsed.MessageKey + "): " + meetingsParsed.Message,
                        (int)meetingsRes.StatusCode, sw.ElapsedMilliseconds, verParsed.Version);
                }
            }

            // A missing version is shown as "unknown" in the message, while the raw (possibly
            // empty) value is returned as the version field.
            var versionLabel = string.IsNullOrWhiteSpace(verParsed.Version) ? "unknown" : verParsed.Version;
            return new MeetingProviderHealthResult(Kind, Id, true,
                "BigBlueButton API reachable (version " + versionLabel + ").", (int)verRes.StatusCode, sw.ElapsedMilliseconds, verParsed.Version);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            sw.Stop();
            _logger.LogDebug(ex, "BigBlueButton health check failed for {Url}.", apiBase);
            return new MeetingProviderHealthResult(Kind, Id, false,
                "Connection to BigBlueButton failed: " + ex.Message, null, sw.ElapsedMilliseconds);
        }
    }

    private void RememberRoomPasswords(string meetingId, string modPw, string attPw, DateTimeOffset now)
    {
        // An existing key is overwritten, so the latest passwords and timestamp win.
        _rooms[meetingId] = new BbbRoomPasswords(modPw, attPw, now);
        if (_rooms.Count <= MaxCachedRooms)
        {
            return;
        }

        // Bounded memory: evict the oldest entries rather than growing without limit.
        var stale = _rooms.OrderBy(kv => kv.Value.CreatedAtUtc).Take(_rooms.Count - MaxCachedRooms + 100).ToList();
        foreach (var kv in stale)
        {
            _rooms.TryRemove(kv.Key, out _);
        }
    }

    /// <summary>
    /// BBB HTTP API checksum: <c>SHA-256(apiCall + queryString + sharedSecret)</c> in lowercase hex.
    /// </summary>
    public static string ComputeChecksum(string apiCall, string queryString, string sharedSecret)
    {
        // Null parts become empty strings, so ComputeChecksum("getMeetings", null, secret) hashes
        // "getMeetings" followed by the secret.
        var input = (apiCall ?? string.Empty) + (queryString ?? string.Empty) + (sharedSecret ?? string.Empty);
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        // SHA-256 gives 32 bytes, rendered as 64 lowercase hex characters.
        return Convert.ToHexStringLower(bytes);
    }

    /// <summary>Builds a percent-encoded query string from key/value pairs (values escaped once).</summary>
    public static string BuildQueryString(IEnumerable<KeyValuePair<string, string>> parameters)
    {
        // Keys and values are escaped with Uri.EscapeDataString, so "Ann Lee" becomes "Ann%20Lee";
        // an empty sequence yields an empty string.
        return string.Join('&', parameters.Select(kv =>
            Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
    }

    /// <summary>
    /// Builds a signed API URL: returns <c>{base}/{apiCall}?{query}&amp;checksum=…</c> where the
    /// checksum is computed over <c>apiCall + queryString + sharedSecret</c> using the escaped query
    /// string as sent. An empty parameter set yields a checksum over the bare call name.
    /// </summary>
    public static string BuildSignedApiUrl(string apiBaseUrl, string apiCall, IEnumerable<KeyValuePair<string, string>> parameters, string sharedSecret)
    {
        // Trailing slashes are removed so that joining with "/" never produces a double slash.
        var baseUrl = apiBaseUrl.Trim().TrimEnd('/');
        var query = BuildQueryString(parameters);
        // The checksum is taken over the same escaped query that is placed in the URL, so any
        // change to escaping must keep the two identical.
        var checksum = ComputeChecksum(apiCall, query, sharedSecret);
        return string.IsNullOrEmpty(query)
            ? $"{baseUrl}/{apiCall}?checksum={checksum}"
            : $"{baseUrl}/{apiCall}?{query}&checksum={checksum}";
    }

    /// <summary>Builds a checksummed <c>join</c> URL that logs a participant straight into a BBB room.</summary>
    public static string BuildJoinUrl(string apiBaseUrl, string meetingId, string fullName, string password, string sharedSecret, string? userId = null)
    {
        // redirect=true is always sent, and userID is appended last and only when it is non-blank,
        // so it is included in the signed query only in that case.
        var parameters = new List<KeyValuePair<string, string>>
        {
            new("fullName", fullName),
            new("meetingID", meetingId),
            new("password", password),
            new("redirect", "true")
        };
        if (!string.IsNullOrWhiteSpace(userId))
        {
            parameters.Add(new("userID", userId));
        }

        return BuildSignedApiUrl(apiBaseUrl, "join", parameters, sharedSecret);
    }

    /// <summary>
    /// Normalizes an operator-entered server URL to the BBB API base. Accepts a server base
    /// (<c>https://meet.example.com</c> → <c>https://meet.example.com/bigbluebutton/api</c>), a server root
    /// (<c>…/bigbluebutton</c>), or a full API base (<c>…/bigbluebutton/api</c>). The scheme is kept
    /// as entered.
    /// </summary>
    public static string NormalizeApiBaseUrl(string? rawServerUrl)
    {
        var url = (rawServerUrl ?? string.Empty).Trim().TrimEnd('/');
        if (url.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
        {
            return url;
        }

        if (url.EndsWith("/bigbluebutton", StringComparison.OrdinalIgnoreCase))
        {
            return url + "/api";
        }

        return url + "/bigbluebutton/api";
    }

    private static BbbXmlResponse ParseBbbXmlResponse(string xml)
    {
        // An empty ReturnCode fails every comparison with "SUCCESS" and also never matches
        // "FAILED".
        if (string.IsNullOrWhiteSpace(xml))
        {
            return new BbbXmlResponse(string.Empty, string.Empty, string.Empty, "Empty response.");
        }

        // DTD disabled outright — BBB never needs entity expansion, and this blocks XML bombs.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersFromEntities = 1024,
            MaxCharactersInDocument = 256 * 1024
        };

        // A document over 256K characters, or one with a DTD, throws while loading and lands in
        // the catch below.
        try
        {
            using var sr = new StringReader(xml);
            using var reader = XmlReader.Create(sr, settings);
            var doc = System.Xml.Linq.XDocument.Load(reader);
            var root = doc.Root;
            // Reads only direct children of the root element, trimmed; a missing element, or a
            // missing root, yields an empty string.
            string Val(string name) => root?.Element(name)?.Value.Trim() ?? string.Empty;
            var apiVersion = Val("apiVersion");
            // Falls back to a "version" element when "apiVersion" is absent or empty.
            if (apiVersion.Length == 0)
            {
                apiVersion = Val("version");
            }

            return new BbbXmlResponse(Val("returncode"), apiVersion, Val("messageKey"), Val("message"));
        }
        catch (Exception ex)
        {
            // Any parse failure is mapped to FAILED with key invalidXml, so creation reports the
            // parser message and the health probe reports a secret verification failure.
            return new BbbXmlResponse("FAILED", string.Empty, "invalidXml", ex.Message);
        }
    }

    private static string RandomHex(int byteCount)
    {
        // Up to 64 bytes are allocated on the stack; larger requests use a heap array.
        Span<byte> bytes = byteCount <= 64 ? stackalloc byte[byteCount] : new byte[byteCount];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToHexStringLower(bytes);
    }

    /// <summary>Minimal parsed view of a BBB XML response envelope.</summary>
    private sealed record BbbXmlResponse(string ReturnCode, string Version, string MessageKey, string Message);

    /// <summary>
    /// CreatedAtUtc is what RememberRoomPasswords sorts by when it evicts entries.
    /// </summary>
    private sealed record BbbRoomPasswords(string ModeratorPassword, string AttendeePassword, DateTimeOffset CreatedAtUtc);
}
