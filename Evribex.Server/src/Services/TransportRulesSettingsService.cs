/*
 * Holds the outbound disclaimer, the server-wide inbound Sieve script and the auto-ban limits,
 * reading them from a JSON file in the data directory when constructed. Disclaimer and Sieve
 * values live in volatile fields that callers read through ResolveOutboundDisclaimer and
 * GetInboundSystemSieveScript. The ban threshold and duration are stored directly on the shared
 * ProtocolAuthenticator. UpdateAsync validates any new Sieve script, applies only the supplied
 * fields under a lock and writes the merged snapshot back to the file. In an active cluster it
 * then stores the same JSON under a shared key and broadcasts an invalidation, and finally it
 * publishes an event.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Core;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Protocols.Auth;
using Evribex.Sieve;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>
/// Runtime + persistent state for outbound disclaimer / inbound system-Sieve (A.8.8) and
/// auto-IP-ban thresholds (A.8.3). Backed by
/// <c>transport-security-settings.json</c> in the data directory; also replicated to a cluster KV key and applied
/// live to the running <see cref="ProtocolAuthenticator"/>.
/// </summary>
public sealed class TransportRulesSettingsService : ITransportRulesProvider
{
    /// <summary>Cluster KV key for the transport-rules snapshot — peers apply it into this
    /// node's authenticator and disclaimer settings.</summary>
    public const string ClusterTransportRulesKvKey = "transport_security_rules";
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Written into every saved file, while files lacking the property deserialize with revision 0,
    /// which makes ApplyInMemory raise low thresholds to 20.
    /// </summary>
    private const int CurrentAutoBanPolicyRevision = 1;

    private readonly IOptions<StorageOptions> _storageOpts;
    private readonly ISieveAiResolver? _sieveAi;
    /// <summary>
    /// Serializes UpdateAsync so that the field changes, file write and cluster publish of one
    /// update finish before the next update starts.
    /// </summary>
    private readonly SemaphoreSlim _saveLock = new(1, 1);
    private readonly ProtocolAuthenticator _authenticator;
    private readonly IClusterCoordinator _cluster;
    private readonly IMailEventBus _eventBus;
    private readonly ILogger<TransportRulesSettingsService> _logger;
    private volatile bool _disclaimerEnabled;
    /// <summary>
    /// Defaults to true, so when no file exists an enabled disclaimer is skipped for mail whose
    /// recipients are all internal.
    /// </summary>
    private volatile bool _disclaimerExternalOnly = true;
    private volatile string _disclaimerText = string.Empty;
    private volatile string _disclaimerHtml = string.Empty;
    private volatile string _inboundSystemSieve = string.Empty;

    public TransportRulesSettingsService(
        IOptions<StorageOptions> storageOptions,
        ProtocolAuthenticator authenticator,
        IClusterCoordinator cluster,
        IMailEventBus eventBus,
        ILogger<TransportRulesSettingsService> logger,
        ISieveAiResolver? sieveAi = null)
    {
        this._sieveAi = sieveAi;
        this._storageOpts = storageOptions;
        this._authenticator = authenticator;
        this._cluster = cluster;
        this._eventBus = eventBus;
        this._logger = logger;
        // Runs synchronously in the constructor, so the authenticator receives the persisted ban
        // limits before the service is handed out.
        this.LoadPersistedIfPresent();
    }

    private string GetFilePath() =>
        Path.Combine(this._storageOpts.Value.DataDirectory, "transport-security-settings.json");

    private void LoadPersistedIfPresent()
    {
        try
        {
            var path = this.GetFilePath();
            // With no file, the field defaults above and the authenticator's own ban values stay
            // in place.
            if (!File.Exists(path)) return;
            var json = File.ReadAllText(path, System.Text.Encoding.UTF8);
            var persisted = JsonSerializer.Deserialize<PersistedTransportRulesFile>(json, JsonOpts);
            // A JSON "null" literal deserializes to null and is ignored like a missing file.
            if (persisted != null) this.ApplyInMemory(persisted);
        }
        catch (Exception ex)
        {
            // Missing/corrupt settings must not block startup — fall back to the built-in
            // defaults instead.
            this._logger.LogWarning(ex, "Could not load transport-security-settings.json; continuing with defaults.");
        }
    }

    private void ApplyInMemory(PersistedTransportRulesFile p)
    {
        this._disclaimerEnabled = p.OutboundDisclaimerEnabled;
        this._disclaimerExternalOnly = p.OutboundDisclaimerExternalOnly;
        this._disclaimerText = p.OutboundDisclaimerText ?? string.Empty;
        this._disclaimerHtml = p.OutboundDisclaimerHtml ?? string.Empty;
        // Null strings from a partial file become empty, which the getters treat as not
        // configured.
        this._inboundSystemSieve = p.InboundSystemSieve ?? string.Empty;

        // Policy upgrade: when the persisted revision is older than the current policy,
        // a threshold below the default is treated as stale and raised to the default.
        var autoBanThreshold = p.AutoBanThreshold <= 0 ? 20
            : p.AutoBanPolicyRevision < CurrentAutoBanPolicyRevision ? Math.Max(p.AutoBanThreshold, 20)
            : p.AutoBanThreshold;
        // Example: threshold 10 at revision 0 becomes 20; threshold 10 at revision 1 stays 10; 0
        // or negative becomes 20; 1000 is clamped to 500.
        this._authenticator.AutoBanThreshold = Math.Clamp(autoBanThreshold, 5, 500);
        // Non-positive durations fall back to 30 minutes, and the upper bound of 10080 minutes is
        // seven days, so 20000 is stored as one week.
        this._authenticator.AutoBanDuration = TimeSpan.FromMinutes(Math.Clamp(
            p.AutoBanDurationMinutes <= 0 ? 30 : p.AutoBanDurationMinutes, 1, 10080));
    }

    /// <summary>Returns the resolved disclaimer text/HTML for this message, or empty strings
    /// with <c>inject = false</c> if none is configured / applicable. Text and HTML may differ.</summary>
    public (bool inject, string text, string html) ResolveOutboundDisclaimer(
        string? senderDomain, bool allRecipientsInternal)
    {
        // Checks run in order: disabled, then external-only with all-internal recipients, then
        // both bodies blank; the sender domain is never consulted.
        if (!this._disclaimerEnabled)
            return (false, string.Empty, string.Empty);
        if (this._disclaimerExternalOnly && allRecipientsInternal)
            return (false, string.Empty, string.Empty);
        // If only one of text or HTML is blank, the other still triggers injection and the blank
        // one is returned as it is.
        if (string.IsNullOrWhiteSpace(this._disclaimerText) && string.IsNullOrWhiteSpace(this._disclaimerHtml))
            return (false, string.Empty, string.Empty);
        return (true, this._disclaimerText, this._disclaimerHtml);
    }

    /// <summary>Returns the server-wide (all-domains) inbound system Sieve script, or null
    /// if none is configured.</summary>
    public string? GetInboundSystemSieveScript()
    {
        var script = this._inboundSystemSieve;
        // Whitespace-only scripts, which UpdateAsync stores without validation, are reported as no
        // script.
        return string.IsNullOrWhiteSpace(script) ? null : script;
    }

    /// <summary>
    /// Ban values are read back from the authenticator, and the duration is rounded to whole
    /// minutes with a floor of 1, so 24 seconds reports as 1.
    /// </summary>
    public TransportRulesSnapshotDto GetSnapshot() => new(
        OutboundDisclaimerEnabled: this._disclaimerEnabled,
        OutboundDisclaimerExternalOnly: this._disclaimerExternalOnly,
        OutboundDisclaimerText: this._disclaimerText,
        OutboundDisclaimerHtml: this._disclaimerHtml,
        InboundSystemSieve: this._inboundSystemSieve,
        AutoBanThreshold: this._authenticator.AutoBanThreshold,
        AutoBanDurationMinutes: Math.Max(1, (int)Math.Round(this._authenticator.AutoBanDuration.TotalMinutes)));

    public async Task<(bool ok, string? error, TransportRulesSnapshotDto snapshot)> UpdateAsync(
        UpdateTransportRulesDto req, CancellationToken ct = default)
    {
        // A.8.8 — never persist a system-Sieve that doesn't compile.
        if (req.InboundSystemSieve is not null && !string.IsNullOrWhiteSpace(req.InboundSystemSieve))
        {
            // Validation runs before the lock is taken, so a rejected script leaves every setting
            // untouched and the current snapshot is returned.
            var (ok, message) = SieveEngine.Validate(req.InboundSystemSieve);
            if (!ok)
                return (false, "Sieve-Syntaxfehler im System-Skript: " + message, this.GetSnapshot());

            // System scripts go through the same deny guard as user scripts, scoped as a
            // system script with no owning user.
            var denyError = await this._sieveAi.UploadDenyReasonAsync(
                req.InboundSystemSieve, new SieveAiScope(null, string.Empty, true), ct)
                .ConfigureAwait(false);
            // A deny reason rejects the whole request, including the disclaimer and ban fields
            // sent with it.
            if (denyError is not null)
                return (false, "System-Skript: " + denyError, this.GetSnapshot());
        }

        await this._saveLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A null field in the request means leave unchanged, whereas an empty string clears
            // the text, HTML or script.
            if (req.OutboundDisclaimerEnabled is not null) this._disclaimerEnabled = req.OutboundDisclaimerEnabled.Value;
            if (req.OutboundDisclaimerExternalOnly is not null) this._disclaimerExternalOnly = req.OutboundDisclaimerExternalOnly.Value;
            if (req.OutboundDisclaimerText is not null) this._disclaimerText = req.OutboundDisclaimerText;
            if (req.OutboundDisclaimerHtml is not null) this._disclaimerHtml = req.OutboundDisclaimerHtml;
            if (req.InboundSystemSieve is not null) this._inboundSystemSieve = req.InboundSystemSieve;
            // Out-of-range values are clamped rather than rejected: threshold 2 becomes 5, and
            // duration 0 becomes 1 minute here, unlike the 30-minute fallback on load.
            if (req.AutoBanThreshold is not null)
                this._authenticator.AutoBanThreshold = Math.Clamp(req.AutoBanThreshold.Value, 5, 500);
            if (req.AutoBanDurationMinutes is not null)
                this._authenticator.AutoBanDuration = TimeSpan.FromMinutes(Math.Clamp(req.AutoBanDurationMinutes.Value, 1, 10080));

            // Taken after all changes, so the file holds the complete merged state rather than
            // only the fields in the request.
            var snap = this.GetSnapshot();
            // Stamping the current revision stops the next load from raising a deliberately low
            // threshold back to 20.
            var persisted = new PersistedTransportRulesFile(
                OutboundDisclaimerEnabled: snap.OutboundDisclaimerEnabled,
                OutboundDisclaimerExternalOnly: snap.OutboundDisclaimerExternalOnly,
                OutboundDisclaimerText: snap.OutboundDisclaimerText,
                OutboundDisclaimerHtml: snap.OutboundDisclaimerHtml,
                InboundSystemSieve: snap.InboundSystemSieve,
                AutoBanThreshold: snap.AutoBanThreshold,
                AutoBanDurationMinutes: snap.AutoBanDurationMinutes,
                UpdatedAtUtc: DateTimeOffset.UtcNow,
                AutoBanPolicyRevision: CurrentAutoBanPolicyRevision);

            // Ensures the directory exists before the write below.
            Directory.CreateDirectory(this._storageOpts.Value.DataDirectory);
            var json = JsonSerializer.Serialize(persisted, JsonOpts);
            var path = this.GetFilePath();
            // The file is overwritten in place; if this throws, the cluster share and event are
            // skipped, but the in-memory changes already applied remain.
            await File.WriteAllTextAsync(path, json, System.Text.Encoding.UTF8, ct).ConfigureAwait(false);

            // A.8.8 — share the snapshot so all cluster nodes inject the same disclaimer /
            // inbound system Sieve, then notify peers to apply it into their own
            // authenticator/disclaimer state.
            if (this._cluster.IsClusterActive)
            {
                // Peers receive exactly the JSON written to disk, including the revision and
                // timestamp.
                await this._cluster.SetSharedValueAsync(
                    ClusterTransportRulesKvKey, json, ct).ConfigureAwait(false);
                await this._cluster.BroadcastInvalidationAsync("transportrules", ct).ConfigureAwait(false);
            }

            this._eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "Security",
                $"Transport & Auto-Ban settings updated (Disclaimer={snap.OutboundDisclaimerEnabled}, AutoBan={snap.AutoBanThreshold} fails / {snap.AutoBanDurationMinutes}m)"));
            // The returned snapshot shows the clamped values, which can differ from what the
            // caller sent.
            return (true, null, snap);
        }
        finally
        {
            // Released in finally so that a failed write or a cancelled cluster call does not
            // block later updates.
            this._saveLock.Release();
        }
    }

    /// <summary>
    /// The revision defaults to 0 so that files written without that property still deserialize.
    /// </summary>
    private sealed record PersistedTransportRulesFile(
        bool OutboundDisclaimerEnabled,
        bool OutboundDisclaimerExternalOnly,
        string? OutboundDisclaimerText,
        string? OutboundDisclaimerHtml,
        string? InboundSystemSieve,
        int AutoBanThreshold,
        int AutoBanDurationMinutes,
        DateTimeOffset UpdatedAtUtc,
        int AutoBanPolicyRevision = 0);
}
