/*
 * Keeps the meeting-provider configuration as one document in a cluster JSON state store that is
 * backed by a local file under the data directory. As a hosted background service, it first loads
 * that document from the cluster and then listens on the event bus until the host stops. Reads go
 * straight to the store's current document. Admin views only report whether each secret is
 * present, while the secret getters unprotect the stored values with per-field purpose strings.
 * Writes parse, validate and protect their input before taking a single-writer lock, mutate the
 * document through the store, and record an audit entry after the lock is released.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;

namespace Evribex.Server.Services.MeetingProviders;

/// <summary>
/// Vendor-agnostic meetings-provider settings. Global config for the
/// LiveKit / Jitsi / Big Blue Button adapters and the Teams toggle lives in a
/// cluster-synced JSON state document (<see cref="ClusterKvKey"/>): every node
/// listens on the mail-event bus, so a row saved on one node shows up on the others.
/// Secrets are protected through <see cref="ServerSecretKeyring"/> before they are
/// stored; the admin view only returns masked secrets.
///
/// The per-tenant default override lives in the same document so it replicates
/// cluster-wide on the same rail.
/// </summary>
public sealed class MeetingProviderSettingsService : BackgroundService
{
    /// <summary>
    /// Both values are handed to the state store; the invalidate scope also serves as the audit
    /// target of global updates.
    /// </summary>
    public const string ClusterKvKey = "meeting_providers:state:v1";
    public const string ClusterInvalidateScope = "meeting-providers";
    /// <summary>
    /// The mask is sent out in place of any stored secret. MaybeProtectAsync also recognises it on
    /// input, so a form that echoes it back leaves the stored secret unchanged.
    /// </summary>
    public const string SecretMask = "********";

    /// <summary>
    /// Each secret field has its own purpose string, and each getter passes the same purpose that
    /// UpdateGlobalAsync used when protecting that field, so the two must stay matched.
    /// </summary>
    public const string LiveKitApiKeyPurpose = "meeting-livekit-api-key";
    public const string LiveKitApiSecretPurpose = "meeting-livekit-api-secret";
    public const string JitsiJwtSecretPurpose = "meeting-jitsi-jwt-secret";
    public const string BbbSharedSecretPurpose = "meeting-bbb-shared-secret";

    /// <summary>
    /// The persisted document uses camelCase property names and writes enums as their names rather
    /// than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly ServerSecretKeyring _keyring;
    private readonly IMailEventBus _eventBus;
    private readonly ILogger<MeetingProviderSettingsService> _logger;
    private readonly SecurityAuditLogService? _audit;
    private readonly ClusterJsonStateStore<MeetingProviderStoreDocument> _state;
    /// <summary>
    /// This lock serialises the read-modify-write updates made on this node only; a SemaphoreSlim
    /// has no effect across processes.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    /// <summary>
    /// The attribute makes ActivatorUtilities choose this constructor. When no audit service is
    /// supplied, updates are applied without audit records.
    /// </summary>
    [Microsoft.Extensions.DependencyInjection.ActivatorUtilitiesConstructor]
    public MeetingProviderSettingsService(
        ServerSecretKeyring keyring,
        IClusterCoordinator cluster,
        IMailEventBus eventBus,
        IOptions<Evribex.Storage.StorageOptions> storageOptions,
        ILogger<MeetingProviderSettingsService> logger,
        SecurityAuditLogService? audit = null)
    {
        _keyring = keyring;
        _eventBus = eventBus;
        _logger = logger;
        _audit = audit;
        // The local copy lives in meeting-providers.json inside the configured data directory and
        // is paired with the cluster KV key and invalidate scope.
        _state = new ClusterJsonStateStore<MeetingProviderStoreDocument>(
            Path.Combine(storageOptions.Value.DataDirectory, "meeting-providers.json"),
            ClusterKvKey, ClusterInvalidateScope, cluster, logger, Json);
    }

    /// <summary>
    /// This returns the store's document as it stands, with no null-filling of missing sections,
    /// unlike GetAdminView.
    /// </summary>
    public MeetingProviderStoreDocument Current => _state.Current;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // The cluster copy is loaded before listening starts, so replicated changes are
            // applied on top of the latest shared state rather than the file alone.
            await _state.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            await _state.ListenAsync(_eventBus, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    public override void Dispose()
    {
        // The base disposal runs first and the semaphore is released afterwards.
        base.Dispose();
        _writeLock.Dispose();
    }

    /// <summary>Per-tenant override of the global <see cref="MeetingProviderStoreDocument.DefaultProvider"/>, or
    /// <c>null</c> when the tenant has no override (inherit global).</summary>
    public MeetingProviderKind? GetTenantDefaultOverride(Guid? tenantId)
    {
        // A null tenant short-circuits to null without touching the document.
        if (tenantId is not { } tid) return null;
        return _state.Current.TenantDefaultProviders.TryGetValue(tid, out var kind) ? kind : null;
    }

    // ---------------------------------------------------------------- views

    public MeetingProvidersAdminViewDto GetAdminView(Guid? tenantId, bool canEditGlobal, bool teamsConfigured,
        MeetingProviderKind? effectiveDefault = null)
    {
        // The document is read once so every field in the view comes from the same instance, and
        // absent sections are replaced by fresh default configs so each section of the DTO is
        // always populated.
        var doc = _state.Current;
        var lk = doc.LiveKit ?? new LiveKitProviderConfig();
        var jitsi = doc.Jitsi ?? new JitsiProviderConfig();
        var bbb = doc.BigBlueButton ?? new BigBlueButtonProviderConfig();
        var teams = doc.Teams ?? new TeamsProviderToggleConfig();
        var tenantOverride = GetTenantDefaultOverride(tenantId);

        // Provider kinds go out as wire ids, and a null default means auto. For each secret, a
        // non-blank protected value yields Has = true with the mask; a blank one yields false with
        // an empty string. The protected text itself is never copied into the view.
        return new MeetingProvidersAdminViewDto(
            DefaultProvider: doc.DefaultProvider is { } gd ? MeetingProviderKinds.ToWireId(gd) : null,
            TenantDefaultProvider: tenantOverride is { } td ? MeetingProviderKinds.ToWireId(td) : null,
            EffectiveDefaultProvider: effectiveDefault is { } ed ? MeetingProviderKinds.ToWireId(ed) : null,
            CanEditGlobal: canEditGlobal,
            LiveKit: new LiveKitAdminViewDto(
                lk.Enabled, lk.IsConfigured, lk.ServerUrl, lk.PublicWebUrl,
                HasApiKey: !string.IsNullOrWhiteSpace(lk.ApiKeyProtected),
                MaskedApiKey: string.IsNullOrWhiteSpace(lk.ApiKeyProtected) ? string.Empty : SecretMask,
                HasApiSecret: !string.IsNullOrWhiteSpace(lk.ApiSecretProtected),
                MaskedApiSecret: string.IsNullOrWhiteSpace(lk.ApiSecretProtected) ? string.Empty : SecretMask,
                lk.RoomPrefix, lk.TokenTtlSeconds, lk.EnableEmbed),
            Jitsi: new JitsiAdminViewDto(
                jitsi.Enabled, jitsi.IsConfigured, jitsi.BaseUrl, jitsi.RoomPrefix,
                jitsi.JwtEnabled, jitsi.JwtAppId,
                HasJwtSecret: !string.IsNullOrWhiteSpace(jitsi.JwtSecretProtected),
                MaskedJwtSecret: string.IsNullOrWhiteSpace(jitsi.JwtSecretProtected) ? string.Empty : SecretMask,
                jitsi.JwtAudience, jitsi.TokenTtlSeconds,
                jitsi.DefaultLobbyEnabled, jitsi.StartAudioMuted, jitsi.StartVideoMuted, jitsi.EnableEmbed),
            BigBlueButton: new BigBlueButtonAdminViewDto(
                bbb.Enabled, bbb.IsConfigured, bbb.ServerUrl,
                HasSharedSecret: !string.IsNullOrWhiteSpace(bbb.SharedSecretProtected),
                MaskedSharedSecret: string.IsNullOrWhiteSpace(bbb.SharedSecretProtected) ? string.Empty : SecretMask,
                bbb.RoomPrefix,
                bbb.DefaultLobbyEnabled, bbb.AllowRecording, bbb.MuteOnStart, bbb.WelcomeMessage),
            Teams: new TeamsAdminViewDto(teams.Enabled, teamsConfigured),
            UpdatedAtUtc: doc.UpdatedAtUtc);
    }

    /// <summary>Decrypts the stored LiveKit secrets for meeting token signing.</summary>
    public async Task<(string? ApiKey, string? ApiSecret)> GetLiveKitSecretsAsync(CancellationToken ct = default)
    {
        // A missing LiveKit section returns (null, null). The key and the secret are unprotected
        // independently, so either one can be null while the other has a value.
        var lk = _state.Current.LiveKit;
        if (lk is null) return (null, null);
        var key = string.IsNullOrWhiteSpace(lk.ApiKeyProtected) ? null
            : await _keyring.UnprotectAsync(LiveKitApiKeyPurpose, lk.ApiKeyProtected, ct).ConfigureAwait(false);
        var secret = string.IsNullOrWhiteSpace(lk.ApiSecretProtected) ? null
            : await _keyring.UnprotectAsync(LiveKitApiSecretPurpose, lk.ApiSecretProtected, ct).ConfigureAwait(false);
        return (key, secret);
    }

    /// <summary>Decrypts the stored Jitsi JWT secret.</summary>
    public async Task<string?> GetJitsiJwtSecretAsync(CancellationToken ct = default)
    {
        var jitsi = _state.Current.Jitsi;
        // A missing section and a blank stored value both return null without calling the keyring.
        if (jitsi is null || string.IsNullOrWhiteSpace(jitsi.JwtSecretProtected)) return null;
        return await _keyring.UnprotectAsync(JitsiJwtSecretPurpose, jitsi.JwtSecretProtected, ct).ConfigureAwait(false);
    }

    /// <summary>Decrypts the stored BigBlueButton shared secret.</summary>
    public async Task<string?> GetBigBlueButtonSharedSecretAsync(CancellationToken ct = default)
    {
        var bbb = _state.Current.BigBlueButton;
        // This follows the same rule as the Jitsi getter: no section or a blank value gives null.
        if (bbb is null || string.IsNullOrWhiteSpace(bbb.SharedSecretProtected)) return null;
        return await _keyring.UnprotectAsync(BbbSharedSecretPurpose, bbb.SharedSecretProtected, ct).ConfigureAwait(false);
    }

    // ---------------------------------------------------------------- updates

    /// <summary>Applies a global config update. Partial: only present sections are touched.
    /// A secret is cleared through its clear flag; a blank or masked value keeps the stored one.
    /// Validates default + endpoint URLs before writing.</summary>
    public async Task<(bool Ok, string? Code, string? Message)> UpdateGlobalAsync(
        MeetingProvidersUpdateRequestDto req, Principal actor, string? remoteIp = null, CancellationToken ct = default)
    {
        // A null DefaultProvider leaves the global default untouched. Blank or "auto" sets
        // hasDefaultUpdate while parsedDefault stays null, which clears the default. For example,
        // "auto" stores null, "jitsi" stores the parsed kind, and an unknown string fails before
        // anything is written.
        MeetingProviderKind? parsedDefault = null;
        var hasDefaultUpdate = req.DefaultProvider is not null;
        if (hasDefaultUpdate && !string.IsNullOrWhiteSpace(req.DefaultProvider)
            && !req.DefaultProvider.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            if (!MeetingProviderKinds.TryParse(req.DefaultProvider, out var k))
                return (false, "INVALID_PROVIDER", "Default provider must be auto, livekit, jitsi, bbb, or teams.");
            parsedDefault = k;
        }

        // The tenant default is only considered when UpdateTenantDefault is set. As with the
        // global default, blank or "auto" leaves parsedTenantDefault null, which later removes the
        // override.
        MeetingProviderKind? parsedTenantDefault = null;
        if (req.UpdateTenantDefault
            && !string.IsNullOrWhiteSpace(req.TenantDefaultProvider)
            && !req.TenantDefaultProvider.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            if (!MeetingProviderKinds.TryParse(req.TenantDefaultProvider, out var k))
                return (false, "INVALID_PROVIDER", "Tenant default provider must be auto, livekit, jitsi, bbb, or teams.");
            parsedTenantDefault = k;
        }

        var lkWire = req.LiveKit;
        if (lkWire is not null)
        {
            // Blank URLs skip validation here, but because they are not null they are still
            // written below as empty strings, which clears the stored URL.
            if (!string.IsNullOrWhiteSpace(lkWire.ServerUrl) && !IsValidEndpointUrl(lkWire.ServerUrl, allowWebSocket: true))
                return (false, "INVALID_LIVEKIT_URL", "LiveKit server URL must be a valid wss:// or https:// URL without embedded credentials.");
            if (!string.IsNullOrWhiteSpace(lkWire.PublicWebUrl) && !IsValidEndpointUrl(lkWire.PublicWebUrl, allowWebSocket: false))
                return (false, "INVALID_LIVEKIT_WEB_URL", "LiveKit public web URL must be a valid https:// URL without embedded credentials.");
        }
        var jitsiWire = req.Jitsi;
        if (jitsiWire is not null && !string.IsNullOrWhiteSpace(jitsiWire.BaseUrl) && !IsValidEndpointUrl(jitsiWire.BaseUrl, allowWebSocket: false))
            return (false, "INVALID_JITSI_URL", "Jitsi base URL must be a valid https:// URL without embedded credentials.");
        var bbbWire = req.BigBlueButton;
        if (bbbWire is not null && !string.IsNullOrWhiteSpace(bbbWire.ServerUrl) && !IsValidEndpointUrl(bbbWire.ServerUrl, allowWebSocket: false))
            return (false, "INVALID_BBB_URL", "BigBlueButton server URL must be a valid https:// URL without embedded credentials.");

        // Secrets are protected before the lock is taken, so keyring calls never hold it. A null
        // result means the field is blank or masked, and the stored value should be kept.
        var newLkKeyEnc = await MaybeProtectAsync(LiveKitApiKeyPurpose, req.LiveKit?.ApiKey, ct).ConfigureAwait(false);
        var newLkSecretEnc = await MaybeProtectAsync(LiveKitApiSecretPurpose, req.LiveKit?.ApiSecret, ct).ConfigureAwait(false);
        var newJitsiSecretEnc = await MaybeProtectAsync(JitsiJwtSecretPurpose, req.Jitsi?.JwtSecret, ct).ConfigureAwait(false);
        var newBbbSecretEnc = await MaybeProtectAsync(BbbSharedSecretPurpose, req.BigBlueButton?.SharedSecret, ct).ConfigureAwait(false);

        // The lock is held only around the store update; validation failures return earlier
        // without ever taking it.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _state.UpdateAsync(doc =>
            {
                // This assigns null too, so an explicit "auto" clears the stored global default.
                if (hasDefaultUpdate) doc.DefaultProvider = parsedDefault;

                if (req.UpdateTenantDefault)
                {
                    // The override is keyed by the caller's own tenant, not by any tenant id in
                    // the request.
                    if (parsedTenantDefault is { } tp) doc.TenantDefaultProviders[actor.TenantId] = tp;
                    else doc.TenantDefaultProviders.Remove(actor.TenantId);
                }

                // ------ LiveKit ------
                var lk = req.LiveKit;
                if (lk is not null)
                {
                    // A missing section is created on first write. Enabled is assigned whenever
                    // the section is sent, while the nullable fields below change only when
                    // present.
                    doc.LiveKit ??= new LiveKitProviderConfig();
                    doc.LiveKit.Enabled = lk.Enabled;
                    // Surrounding whitespace is trimmed first, then every trailing slash is
                    // removed, so a value ending in "//" keeps neither slash.
                    if (lk.ServerUrl is not null) doc.LiveKit.ServerUrl = lk.ServerUrl.Trim().TrimEnd('/');
                    if (lk.PublicWebUrl is not null) doc.LiveKit.PublicWebUrl = lk.PublicWebUrl.Trim().TrimEnd('/');
                    // The clear flag wins over a newly supplied secret. With neither, the stored
                    // value is kept.
                    if (lk.ClearApiKey) doc.LiveKit.ApiKeyProtected = string.Empty;
                    else if (newLkKeyEnc is not null) doc.LiveKit.ApiKeyProtected = newLkKeyEnc;
                    if (lk.ClearApiSecret) doc.LiveKit.ApiSecretProtected = string.Empty;
                    else if (newLkSecretEnc is not null) doc.LiveKit.ApiSecretProtected = newLkSecretEnc;
                    // This is the same sanitizer as the other providers, but with its own fallback
                    // when nothing survives filtering.
                    if (lk.RoomPrefix is not null) doc.LiveKit.RoomPrefix = SanitizePrefix(lk.RoomPrefix, "nx-");
                    // The TTL is clamped to between one minute and twelve hours: 30 becomes 60,
                    // 86400 becomes 43200, and 600 is kept.
                    if (lk.TokenTtlSeconds is { } lkTtl) doc.LiveKit.TokenTtlSeconds = Math.Clamp(lkTtl, 60, 43200);
                    if (lk.EnableEmbed is { } lkEmbed) doc.LiveKit.EnableEmbed = lkEmbed;
                }

                // ------ Jitsi ------
                var jitsi = req.Jitsi;
                if (jitsi is not null)
                {
                    doc.Jitsi ??= new JitsiProviderConfig();
                    doc.Jitsi.Enabled = jitsi.Enabled;
                    if (jitsi.BaseUrl is not null) doc.Jitsi.BaseUrl = jitsi.BaseUrl.Trim().TrimEnd('/');
                    if (jitsi.RoomPrefix is not null) doc.Jitsi.RoomPrefix = SanitizePrefix(jitsi.RoomPrefix, "evribex-");
                    // Like Enabled, JwtEnabled is overwritten whenever the Jitsi section is
                    // present.
                    doc.Jitsi.JwtEnabled = jitsi.JwtEnabled;
                    // The app id is trimmed and then cut to 128 characters.
                    if (jitsi.JwtAppId is not null) doc.Jitsi.JwtAppId = Clip(jitsi.JwtAppId.Trim(), 128);
                    if (jitsi.ClearJwtSecret) doc.Jitsi.JwtSecretProtected = string.Empty;
                    else if (newJitsiSecretEnc is not null) doc.Jitsi.JwtSecretProtected = newJitsiSecretEnc;
                    // An empty or whitespace audience falls back to "jitsi" instead of being
                    // stored blank; a null one leaves the stored audience alone.
                    if (jitsi.JwtAudience is not null) doc.Jitsi.JwtAudience = Clip(string.IsNullOrWhiteSpace(jitsi.JwtAudience) ? "jitsi" : jitsi.JwtAudience.Trim(), 128);
                    if (jitsi.TokenTtlSeconds is { } jitsiTtl) doc.Jitsi.TokenTtlSeconds = Math.Clamp(jitsiTtl, 60, 43200);
                    if (jitsi.DefaultLobbyEnabled is { } jLobby) doc.Jitsi.DefaultLobbyEnabled = jLobby;
                    if (jitsi.StartAudioMuted is { } jMuteA) doc.Jitsi.StartAudioMuted = jMuteA;
                    if (jitsi.StartVideoMuted is { } jMuteV) doc.Jitsi.StartVideoMuted = jMuteV;
                    if (jitsi.EnableEmbed is { } jEmbed) doc.Jitsi.EnableEmbed = jEmbed;
                }

                // ------ Big Blue Button ------
                var bbb = req.BigBlueButton;
                if (bbb is not null)
                {
                    doc.BigBlueButton ??= new BigBlueButtonProviderConfig();
                    // Enabled is applied whenever the section is sent, and the URL is normalised
                    // the same way as the other providers.
                    doc.BigBlueButton.Enabled = bbb.Enabled;
                    if (bbb.ServerUrl is not null) doc.BigBlueButton.ServerUrl = bbb.ServerUrl.Trim().TrimEnd('/');
                    if (bbb.ClearSharedSecret) doc.BigBlueButton.SharedSecretProtected = string.Empty;
                    else if (newBbbSecretEnc is not null) doc.BigBlueButton.SharedSecretProtected = newBbbSecretEnc;
                    if (bbb.RoomPrefix is not null) doc.BigBlueButton.RoomPrefix = SanitizePrefix(bbb.RoomPrefix, "nx-");
                    if (bbb.DefaultLobbyEnabled is { } bLobby) doc.BigBlueButton.DefaultLobbyEnabled = bLobby;
                    if (bbb.AllowRecording is { } bRec) doc.BigBlueButton.AllowRecording = bRec;
                    if (bbb.MuteOnStart is { } bMute) doc.BigBlueButton.MuteOnStart = bMute;
                    // The welcome message is trimmed and cut to 500 characters; an empty string
                    // clears it.
                    if (bbb.WelcomeMessage is not null) doc.BigBlueButton.WelcomeMessage = Clip(bbb.WelcomeMessage.Trim(), 500);
                }

                // ------ Teams kill switch ------
                var teams = req.Teams;
                if (teams is not null)
                {
                    doc.Teams ??= new TeamsProviderToggleConfig();
                    // Only the on/off flag is stored here; whether Teams is configured comes from
                    // the caller of GetAdminView.
                    doc.Teams.Enabled = teams.Enabled;
                }

                // The timestamp is refreshed on every accepted update, even when no field actually
                // changed.
                doc.UpdatedAtUtc = DateTimeOffset.UtcNow;
                return doc;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }

        // The audit summary reads _state.Current after the lock is released, so it reflects the
        // document at that moment. Absent sections are reported as disabled and a null default as
        // auto.
        _audit?.Record(actor.Name, "MeetingProviders.UpdateGlobal", ClusterInvalidateScope,
            remoteIp, $"Default={_state.Current.DefaultProvider?.ToString() ?? "auto"}, " +
                      $"LiveKit={_state.Current.LiveKit?.Enabled ?? false}, Jitsi={_state.Current.Jitsi?.Enabled ?? false}, " +
                      $"BBB={_state.Current.BigBlueButton?.Enabled ?? false}, Teams={_state.Current.Teams?.Enabled ?? false}",
            actor.TenantId);
        return (true, null, null);
    }

    /// <summary>Updates the per-tenant provider override. Pass <c>"auto"</c> or empty to clear.</summary>
    public async Task<(bool Ok, string? Code, string? Message)> UpdateTenantDefaultAsync(Guid tenantId, string? rawProvider,
        Principal actor, string? remoteIp = null, CancellationToken ct = default)
    {
        // This uses the same parsing as the tenant part of UpdateGlobalAsync, except that the
        // tenant comes from the tenantId argument rather than from the actor.
        MeetingProviderKind? parsed = null;
        if (!string.IsNullOrWhiteSpace(rawProvider) && !rawProvider.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            if (!MeetingProviderKinds.TryParse(rawProvider, out var k))
                return (false, "INVALID_PROVIDER", "Tenant default provider must be auto, livekit, jitsi, bbb, or teams.");
            parsed = k;
        }

        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _state.UpdateAsync(doc =>
            {
                // Removing a key that is not present is a no-op, so clearing an absent override
                // still succeeds and refreshes the timestamp.
                if (parsed is { } kind) doc.TenantDefaultProviders[tenantId] = kind;
                else doc.TenantDefaultProviders.Remove(tenantId);
                doc.UpdatedAtUtc = DateTimeOffset.UtcNow;
                return doc;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }

        // The audit entry targets the tenant id in its "D" format, and the recorded value is the
        // parsed kind or auto.
        _audit?.Record(actor.Name, "MeetingProviders.UpdateTenantDefault", tenantId.ToString("D"),
            remoteIp, $"TenantDefault={(parsed?.ToString() ?? "auto")}", tenantId);
        return (true, null, null);
    }

    private async Task<string?> MaybeProtectAsync(string purpose, string? raw, CancellationToken ct)
    {
        // A null return tells UpdateGlobalAsync to keep the stored secret, unless the clear flag
        // is set.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var value = raw.Trim();
        // The comparison happens after trimming, so "  ********  " counts as the mask and is
        // ignored rather than stored as a new secret.
        if (value == SecretMask) return null;
        return await _keyring.ProtectAsync(purpose, value, ct).ConfigureAwait(false);
    }

    // ---------------------------------------------------------------- validation helpers

    /// <summary>Validate an operator-supplied endpoint URL. Rejects embedded
    /// credentials and requires a scheme appropriate for the field.</summary>
    public static bool IsValidEndpointUrl(string? raw, bool allowWebSocket)
    {
        // Empty input and input longer than 1024 characters after trimming are rejected before any
        // parsing.
        var value = (raw ?? string.Empty).Trim();
        if (value.Length == 0 || value.Length > 1024) return false;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)) return false;
        // Any user-info part, such as a user and password before the host, makes the URL invalid.
        if (!string.IsNullOrEmpty(uri.UserInfo)) return false;

        // https is accepted for every field, while wss is accepted only when allowWebSocket is
        // true.
        var https = uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        var wss = allowWebSocket && uri.Scheme.Equals("wss", StringComparison.OrdinalIgnoreCase);
        if (!https && !wss)
        {
            var http = uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase);
            var ws = allowWebSocket && uri.Scheme.Equals("ws", StringComparison.OrdinalIgnoreCase);
            if (!http && !ws) return false;
            // Plain http/ws is acceptable for self-hosted internal origins (loopback,
            // *.local / *.internal / *.test host suffixes).
            var host = uri.IdnHost.ToLowerInvariant();
            var isLocal =
                host is "localhost" or "127.0.0.1" or "::1"
                || host.EndsWith(".local", StringComparison.Ordinal)
                || host.EndsWith(".internal", StringComparison.Ordinal)
                || host.EndsWith(".test", StringComparison.Ordinal)
                || (System.Net.IPAddress.TryParse(host, out var ip)
                    && (System.Net.IPAddress.IsLoopback(ip)));
            if (!isLocal) return false;
        }
        // Even a URL whose scheme passed still needs a non-blank host.
        return !string.IsNullOrWhiteSpace(uri.Host);
    }

    /// <summary>Strip anything outside <c>[a-z0-9-_]</c> for user-chosen meeting
    /// room prefixes and keep at most 24 characters. Empty input falls through to the default.</summary>
    public static string SanitizePrefix(string? raw, string fallback)
    {
        // Lowercasing happens before filtering, so uppercase letters survive as lowercase. For
        // example, "My Room!" becomes "myroom", and "!!!" leaves nothing, so the fallback is
        // returned as given without being checked.
        var v = (raw ?? string.Empty).Trim().ToLowerInvariant();
        // Characters are filtered first and then the first 24 are kept, so discarded characters do
        // not count toward the limit.
        var cleaned = new string(v.Where(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_').Take(24).ToArray());
        return cleaned.Length > 0 ? cleaned : fallback;
    }

    /// <summary>
    /// The value is cut to at most max characters; shorter values are returned unchanged.
    /// </summary>
    private static string Clip(string value, int max) => value.Length > max ? value[..max] : value;
}
