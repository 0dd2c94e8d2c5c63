/*
 * Holds the live anti-spam and antivirus settings, lets an admin read and change them, and keeps
 * them on disk and across a cluster. At construction, the settings object from configuration is
 * overlaid with spamguard-settings.json from the data directory, if that file exists.
 * UpdateSettingsAsync applies a partial request under a lock and clamps or normalizes each value.
 * It then writes the whole state back to that file, mirrors a subset into
 * appsettings.Production.json and, when clustering is active, publishes the same JSON under a
 * shared key for other nodes to pull through SyncFromClusterAsync. The remaining public methods
 * are admin probes: snapshots, ClamAV and multi-engine self-tests, and a dry-run analysis of a
 * sample message.
 */
using System.Linq;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Protocols.Delivery;
using Evribex.Security.EmailAuth;
using Evribex.Security.Inbound;
using Evribex.Security.Spam;
using Evribex.Storage;
using MimeKit;

namespace Evribex.Server.Services;

/// <summary>Optional SpamGuard integrations wired at runtime — not persisted as StorageOptions fields.</summary>
public sealed class SpamGuardSettingsService
{
    /// <summary>
    /// UpdateSettingsAsync stores the persisted JSON under this shared cluster key, and
    /// SyncFromClusterAsync reads it back from the same key, so both sides depend on this one
    /// string.
    /// </summary>
    public const string ClusterSpamGuardKvKey = "spamguard_settings";

    /// <summary>Well-known secret keys for AI cloud + MaxMind.</summary>
    public const string SecretAiPrimary = "aiPrimaryApiKey";
    /// <summary>
    /// Together with SecretAiPrimary, these keys name entries in the update request's Secrets map
    /// and in the persisted ProtectedSecrets map. A key outside these three matches no field and is
    /// dropped when applied.
    /// </summary>
    public const string SecretAiEscalation = "aiEscalationApiKey";
    public const string SecretMaxMind = "maxMindLicenseKey";

    /// <summary>
    /// The live options object. Every setter in this class writes into it in place, and the
    /// snapshot, persistence and probe methods all read from it.
    /// </summary>
    private readonly AntiSpamAndAvOptions _opts;
    private readonly IOptions<StorageOptions> _storageOpts;
    private readonly CompositeInboundMailInspector _inspector;
    private readonly OnlineFtrlSpamClassifier _classifier;
    private readonly SmartGreylistTracker _greylist;
    private readonly ClamAvInstreamScanner _clamScanner;
    private readonly ServerNetworkDiagnosticsService _networkSvc;
    private readonly IClusterCoordinator _cluster;
    private readonly IMailEventBus _eventBus;
    private readonly IHostEnvironment _hostEnv;
    private readonly ILogger<SpamGuardSettingsService> _logger;

    // ── Spam extensions (set once, at construction) ─────────────────────
    private SpamPipelineExtensions? _ext;
    /// <summary>
    /// Null when no protector is supplied. In that case any non-blank secret in an update throws
    /// instead of being stored.
    /// </summary>
    private ISpamSecretProtector? _secrets;
    private SpamGeoIpUpdateService? _geoUpdater;
    private AiSieveRuleResolver? _aiRules;

    /// <summary>
    /// Serializes UpdateSettingsAsync, so one update's field changes, file write and cluster
    /// publish finish before the next update starts.
    /// </summary>
    private readonly SemaphoreSlim _saveLock = new SemaphoreSlim(1, 1);

    public SpamGuardSettingsService(
        IOptions<AntiSpamAndAvOptions> options,
        IOptions<StorageOptions> storageOptions,
        CompositeInboundMailInspector inspector,
        OnlineFtrlSpamClassifier classifier,
        SmartGreylistTracker greylist,
        ClamAvInstreamScanner clamScanner,
        ServerNetworkDiagnosticsService networkSvc,
        IClusterCoordinator cluster,
        IMailEventBus eventBus,
        IHostEnvironment hostEnvironment,
        ILogger<SpamGuardSettingsService> logger,
        SpamPipelineExtensions? spamExtensions = null,
        ISpamSecretProtector? secretProtector = null,
        SpamGeoIpUpdateService? geoIpUpdater = null,
        AiSieveRuleResolver? aiRules = null)
    {
        // Keeps the object returned by options.Value; all later changes are made on that object
        // directly.
        _opts = options.Value;
        _storageOpts = storageOptions;
        _inspector = inspector;
        _classifier = classifier;
        _greylist = greylist;
        _clamScanner = clamScanner;
        _networkSvc = networkSvc;
        _cluster = cluster;
        _eventBus = eventBus;
        _hostEnv = hostEnvironment;
        _logger = logger;
        InitExtensions(spamExtensions, secretProtector, geoIpUpdater, aiRules);
        // Runs after the extensions are stored, so a saved file replaces configured values before
        // any caller can use the service.
        LoadPersistedFromDiskIfPresent();
    }

    /// <summary>
    /// Only stores the optional collaborators. Any of them may be null, and every use below guards
    /// against that with null-conditional access or an explicit branch.
    /// </summary>
    private void InitExtensions(SpamPipelineExtensions? ext, ISpamSecretProtector? secrets, SpamGeoIpUpdateService? geoUpdater, AiSieveRuleResolver? aiRules)
    {
        _ext = ext;
        _secrets = secrets;
        _geoUpdater = geoUpdater;
        _aiRules = aiRules;
    }

    // ── Apply / build persisted extensions ──────────────────────────────

    private void ApplyPersistedExtensions(PersistedSpamExtensions? p)
    {
        // A file without an Extensions section leaves every extension option and stored key as
        // configured.
        if (p == null) return;
        if (p.Pyzor != null) _opts.Pyzor = p.Pyzor.Normalized();
        if (p.SpamTraps != null) _opts.SpamTraps = p.SpamTraps.Normalized();
        if (p.GeoIp != null) _opts.GeoIp = p.GeoIp.Normalized();
        if (p.AiClassifier != null) _opts.AiClassifier = p.AiClassifier.Normalized();
        if (p.AiRules != null) _opts.AiRules = p.AiRules.Normalized();

        // Stored keys are replaced as a set. A key missing from the map sets its field to null, so
        // a file saved without a key clears a key that came from configuration.
        var s = p.ProtectedSecrets ?? new Dictionary<string, string>();
        _opts.AiClassifier.Primary.ApiKeyProtected = s.GetValueOrDefault(SecretAiPrimary);
        _opts.AiClassifier.Escalation.ApiKeyProtected = s.GetValueOrDefault(SecretAiEscalation);
        _opts.GeoIp.MaxMindLicenseKeyProtected = s.GetValueOrDefault(SecretMaxMind);
    }

    private PersistedSpamExtensions BuildPersistedExtensions()
    {
        // Only non-empty protected keys are written. An absent entry reads back as null in
        // ApplyPersistedExtensions, so the map round-trips.
        var secrets = new Dictionary<string, string>();
        var ap = _opts.AiClassifier.Primary.ApiKeyProtected;
        if (!string.IsNullOrEmpty(ap)) secrets[SecretAiPrimary] = ap;
        var ae = _opts.AiClassifier.Escalation.ApiKeyProtected;
        if (!string.IsNullOrEmpty(ae)) secrets[SecretAiEscalation] = ae;
        var mmk = _opts.GeoIp.MaxMindLicenseKeyProtected;
        if (!string.IsNullOrEmpty(mmk)) secrets[SecretMaxMind] = mmk;

        return new PersistedSpamExtensions(
            _opts.Pyzor, _opts.SpamTraps, _opts.GeoIp,
            _opts.AiClassifier, secrets, _opts.AiRules);
    }

    // ── Extension update ─────────────────────────────────────────────────

    private async Task ApplyExtensionsUpdateAsync(SpamExtensionsUpdateDto u, CancellationToken ct)
    {
        // Each section is replaced as a whole when present and left untouched when null.
        if (u.Pyzor != null) _opts.Pyzor = u.Pyzor.Normalized();
        if (u.SpamTraps != null) _opts.SpamTraps = u.SpamTraps.Normalized();
        if (u.AiRules != null) _opts.AiRules = u.AiRules.Normalized();
        if (u.GeoIp != null)
        {
            // The protected license key is copied from the current settings, not taken from the
            // request, so replacing the GeoIP section keeps it. A new key can only arrive through
            // the Secrets loop below, which runs after this.
            var merged = u.GeoIp.Normalized();
            merged.MaxMindLicenseKeyProtected = _opts.GeoIp.MaxMindLicenseKeyProtected;
            _opts.GeoIp = merged;
        }

        if (u.AiClassifier != null)
        {
            var existing = _opts.AiClassifier;
            var merged = u.AiClassifier.Normalized();
            // The protected API keys are carried over in the same way as the GeoIP key, so
            // changing AI endpoints or models keeps the stored keys.
            merged.Primary.ApiKeyProtected = existing.Primary.ApiKeyProtected;
            merged.Escalation.ApiKeyProtected = existing.Escalation.ApiKeyProtected;
            // Suppose consent was already on with timestamp T and is still on: T is kept. If
            // consent goes from off to on, the current UTC time is stored in round-trip "O"
            // format. If consent is off, the timestamp becomes null.
            merged.CloudConsentAtUtc = merged.CloudConsent
                ? (existing.CloudConsent && existing.CloudConsentAtUtc != null
                    ? existing.CloudConsentAtUtc : DateTimeOffset.UtcNow.ToString("O"))
                : null;
            _opts.AiClassifier = merged;
        }

        // Runs after the sections above, so a key sent in the same request overrides the
        // carried-over value. An empty or whitespace value leaves protectedVal null, which clears
        // that key.
        foreach (var (key, value) in u.Secrets ?? new Dictionary<string, string>())
        {
            string? protectedVal = null;
            if (!string.IsNullOrWhiteSpace(value))
            {
                // The exception leaves UpdateSettingsAsync before the settings file is written.
                // Fields changed earlier in the same call remain in memory.
                if (_secrets == null)
                    throw new InvalidOperationException("No secret protector available; secrets cannot be stored.");
                // Values are trimmed before protection, so " abc " and "abc" store the same
                // secret.
                protectedVal = await _secrets.ProtectAsync(value.Trim(), ct).ConfigureAwait(false);
            }

            // A key that matches none of the three constants is still protected above, but no
            // field receives the result.
            switch (key)
            {
                case SecretAiPrimary:
                    _opts.AiClassifier.Primary.ApiKeyProtected = protectedVal;
                    break;
                case SecretAiEscalation:
                    _opts.AiClassifier.Escalation.ApiKeyProtected = protectedVal;
                    break;
                case SecretMaxMind:
                    _opts.GeoIp.MaxMindLicenseKeyProtected = protectedVal;
                    break;
            }
        }
    }

    // ── Snapshot ─────────────────────────────────────────────────────────

    private SpamExtensionsSnapshotDto BuildExtensionsSnapshot()
    {
        // The status reports whether each protected key is present and whether each AI endpoint
        // counts as cloud. Counters fall back to 0 and statistics to null when the extension
        // pipeline or the AI rule resolver is absent.
        var ai = _opts.AiClassifier;
        var status = new SpamExtensionsStatusDto(
            AiPrimaryHasApiKey: !string.IsNullOrEmpty(ai.Primary.ApiKeyProtected),
            AiEscalationHasApiKey: !string.IsNullOrEmpty(ai.Escalation.ApiKeyProtected),
            AiPrimaryIsCloud: AiSpamClassifier.IsCloud(ai.Primary.Normalized()),
            AiEscalationIsCloud: AiSpamClassifier.IsCloud(ai.Escalation.Normalized()),
            AiUsage: _ext?.Ai?.GetUsage(),
            GeoIpHasMaxMindLicenseKey: !string.IsNullOrEmpty(_opts.GeoIp.MaxMindLicenseKeyProtected),
            GeoIpDatabase: _ext?.GeoIp.GetStatus(),
            Traps: _ext?.Traps.GetStats(),
            PyzorCacheEntries: _ext?.Pyzor.CacheEntries ?? 0,
            PyzorQueries: _ext?.Pyzor.Queries ?? 0,
            PyzorFailures: _ext?.Pyzor.Failures ?? 0,
            AiRulesCachedAnswers: _aiRules?.CachedAnswers ?? 0);

        // A missing AiRules section is reported as a default AiRulesOptions rather than null.
        return new SpamExtensionsSnapshotDto(_opts.Pyzor, _opts.SpamTraps, _opts.GeoIp,
            ai, status, _opts.AiRules ?? new AiRulesOptions());
    }

    public async Task<GeoIpUpdateResult> UpdateGeoIpNowAsync(CancellationToken ct = default)
    {
        // Without an updater, a failed result is returned. It carries the current database status,
        // or the status of a newly created SpamGeoIpDatabase when no extension pipeline exists.
        if (_geoUpdater == null)
            return new GeoIpUpdateResult(false, "GeoIP updater not available.", _ext?.GeoIp.GetStatus() ?? new SpamGeoIpDatabase().GetStatus());
        return await _geoUpdater.UpdateNowAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Does nothing when no extension pipeline is present.
    /// </summary>
    public void ClearSpamTrapReputation() => _ext?.Traps.ClearReputation();

    // ─── Persistence paths / load ────────────────────────────────────────

    private string GetSettingsFilePath() =>
        Path.Combine(_storageOpts.Value.DataDirectory, "spamguard-settings.json");

    /// <summary>
    /// Runs once from the constructor. A missing file returns silently, and any read or parse error
    /// is logged as a warning, leaving the configured values in place.
    /// </summary>
    private void LoadPersistedFromDiskIfPresent()
    {
        try
        {
            var path = GetSettingsFilePath();
            if (!File.Exists(path)) return;
            var json = File.ReadAllText(path, Encoding.UTF8);
            var p = JsonSerializer.Deserialize<PersistedSpamGuardFile>(json, JsonOpts);
            if (p != null) ApplyPersistedInMemory(p);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not load spamguard-settings.json; continuing with configured defaults.");
        }
    }

    /// <summary>
    /// Shared by the startup load and by cluster sync. It changes memory only and writes no file.
    /// </summary>
    private void ApplyPersistedInMemory(PersistedSpamGuardFile p)
    {
        // Fields down to TrustedRelayCidrs always overwrite the current value; a missing list such
        // as DnsblZones arrives as null and becomes empty. The nullable fields further down are
        // applied only when present, so a file without them keeps the configured values.
        _opts.EnableEmailAuthChecks = p.EnableEmailAuthChecks;
        _opts.EnableGreylisting = p.EnableGreylisting;
        // For example, 5 becomes 10 and 100000 becomes 86400.
        _opts.GreylistRetryDelaySeconds = Math.Clamp(p.GreylistRetryDelaySeconds, 10, 86_400);
        _opts.JunkScoreThreshold = Math.Clamp(p.JunkScoreThreshold, 0.5d, 50d);
        // Keeps reject at least 0.5 above junk. With junk 60 and reject 30, junk clamps to 50,
        // reject stays 30 after its clamp, and Max(50.5, 30) gives 50.5.
        _opts.RejectScoreThreshold = Math.Max(_opts.JunkScoreThreshold + 0.5,
            Math.Clamp(p.RejectScoreThreshold, 1d, 100d));
        _opts.TagSubjectOnJunk = p.TagSubjectOnJunk;
        // A blank prefix falls back to "[SPAM] ". A non-blank prefix is kept untrimmed, including
        // any trailing space.
        _opts.SubjectTagPrefix = string.IsNullOrWhiteSpace(p.SubjectTagPrefix) ? "[SPAM] " : p.SubjectTagPrefix;
        _opts.EnableStructuralHeuristics = p.EnableStructuralHeuristics;
        _opts.DnsblZones = NormalizeStringArray(p.DnsblZones);
        _opts.DnsblHitScore = Math.Clamp(p.DnsblHitScore, 0.5d, 25d);
        _opts.AllowedSendersOrDomains = NormalizeStringArray(p.AllowedSendersOrDomains);
        _opts.BlockedSendersOrDomains = NormalizeStringArray(p.BlockedSendersOrDomains);
        _opts.ClamAvEnabled = p.ClamAvEnabled;
        _opts.ClamAvHost = string.IsNullOrWhiteSpace(p.ClamAvHost) ? "127.0.0.1" : p.ClamAvHost.Trim();
        // A port outside 1–65535, such as 0 when the value is missing, falls back to 3310.
        _opts.ClamAvPort = p.ClamAvPort is >= 1 and <= 65535 ? p.ClamAvPort : 3310;
        // Null keeps the configured list, while an empty array clears it.
        if (p.TrustedRelayCidrs != null)
            _opts.TrustedRelayCidrs = NormalizeRelayCidrs(p.TrustedRelayCidrs);

        if (p.EnablePhishingHeuristics.HasValue)
            _opts.EnablePhishingHeuristics = p.EnablePhishingHeuristics.Value;
        if (p.PhishingBrandScore.HasValue)
            _opts.PhishingBrandScore = Math.Clamp(p.PhishingBrandScore.Value, 0.5d, 8d);
        if (p.SuspiciousLinkHostSuffixes != null)
            _opts.SuspiciousLinkHostSuffixes = NormalizeStringArray(p.SuspiciousLinkHostSuffixes);
        if (p.UrlDnsblZones != null)
            _opts.UrlDnsblZones = NormalizeStringArray(p.UrlDnsblZones);
        if (p.UrlDnsblHitScore.HasValue)
            _opts.UrlDnsblHitScore = Math.Clamp(p.UrlDnsblHitScore.Value, 0.5d, 20d);
        if (p.EnableDomainAgeCheck.HasValue)
            _opts.EnableDomainAgeCheck = p.EnableDomainAgeCheck.Value;
        if (p.EnableReverseDnsCheck.HasValue)
            _opts.EnableReverseDnsCheck = p.EnableReverseDnsCheck.Value;
        if (p.ActiveDefense != null)
            _opts.ActiveDefense = p.ActiveDefense.Normalized();
        if (p.Antivirus != null)
            _opts.Antivirus = p.Antivirus.Normalized();

        if (p.CustomSenderServices != null)
            _opts.CustomSenderServices = NormalizeCustomServiceLines(p.CustomSenderServices);
        // Called even when no custom list was stored, so the detector always receives the current
        // list.
        SenderServiceDetector.SetCustomServiceLines(_opts.CustomSenderServices);

        // Applied last, so its stored-key reset acts on the AI and GeoIP sections that are current
        // at this point.
        ApplyPersistedExtensions(p.Extensions);
    }

    /// <summary>
    /// Null lists are reported as empty arrays, and missing ActiveDefense or Antivirus sections as
    /// normalized defaults. Classifier, greylist and reputation counters are read live on each
    /// call.
    /// </summary>
    public SpamGuardSettingsSnapshotDto GetSnapshot() => new SpamGuardSettingsSnapshotDto(
        _opts.EnableEmailAuthChecks,
        _opts.EnableGreylisting,
        GreylistRetryDelaySeconds: _opts.GreylistRetryDelaySeconds,
        JunkScoreThreshold: _opts.JunkScoreThreshold,
        RejectScoreThreshold: _opts.RejectScoreThreshold,
        TagSubjectOnJunk: _opts.TagSubjectOnJunk,
        SubjectTagPrefix: _opts.SubjectTagPrefix,
        EnableStructuralHeuristics: _opts.EnableStructuralHeuristics,
        DnsblZones: _opts.DnsblZones ?? Array.Empty<string>(),
        DnsblHitScore: _opts.DnsblHitScore,
        AllowedSendersOrDomains: _opts.AllowedSendersOrDomains ?? Array.Empty<string>(),
        BlockedSendersOrDomains: _opts.BlockedSendersOrDomains ?? Array.Empty<string>(),
        ClamAvEnabled: _opts.ClamAvEnabled,
        ClamAvHost: _opts.ClamAvHost,
        ClamAvPort: _opts.ClamAvPort,
        TrainedSpamCount: _classifier.TrainedSpamCount,
        TrainedHamCount: _classifier.TrainedHamCount,
        TrackedGreylistTriplets: _greylist.TrackedTripletCount,
        TrustedRelayCidrs: _opts.TrustedRelayCidrs ?? Array.Empty<string>(),
        Extensions: BuildExtensionsSnapshot(),
        EnablePhishingHeuristics: _opts.EnablePhishingHeuristics,
        PhishingBrandScore: _opts.PhishingBrandScore,
        SuspiciousLinkHostSuffixes: _opts.SuspiciousLinkHostSuffixes ?? Array.Empty<string>(),
        UrlDnsblZones: _opts.UrlDnsblZones ?? Array.Empty<string>(),
        UrlDnsblHitScore: _opts.UrlDnsblHitScore,
        EnableDomainAgeCheck: _opts.EnableDomainAgeCheck,
        EnableReverseDnsCheck: _opts.EnableReverseDnsCheck,
        ReportedReputation: _ext?.ReportedReputation?.GetStats(),
        ActiveDefense: (_opts.ActiveDefense ?? new ActiveSpamDefenseOptions()).Normalized(),
        Antivirus: (_opts.Antivirus ?? new MultiEngineAntivirusOptions()).Normalized(),
        CustomSenderServices: _opts.CustomSenderServices ?? Array.Empty<string>());

    /// <summary>
    /// Delegates entirely to the classifier; no setting held here changes.
    /// </summary>
    public void ResetFtrlModel() => _classifier.Reset();

    public void ClearReportedReputation() => _ext?.ReportedReputation?.Clear();

    /// <summary>Adds one normalized blocklist line (exact address or <c>domain.tld</c>); no-op if empty, duplicate, or invalid shape.</summary>
    public async Task<(bool added, string normalized, SpamGuardSettingsSnapshotDto snapshot)> AddBlocklistEntryAsync(
        string rawEntry,
        CancellationToken ct = default)
    {
        // Input that does not normalize returns (false, "", current snapshot) without taking the
        // lock or writing anything.
        var norm = MailboxManagementService.NormalizeEntry(rawEntry);
        if (norm is null)
            return (false, string.Empty, GetSnapshot());

        var list = (_opts.BlockedSendersOrDomains ?? Array.Empty<string>()).ToList();
        var added = false;
        if (!list.Contains(norm, StringComparer.OrdinalIgnoreCase))
        {
            list.Add(norm);
            added = true;
        }

        // Runs even when the entry was already listed, so the file is rewritten and a reload event
        // is published while added stays false. The whole list passes through NormalizeStringArray
        // there, which drops entries over 255 characters and caps the list at 2048.
        var updated = await UpdateSettingsAsync(
            new UpdateSpamGuardSettingsDto(
                BlockedSendersOrDomains: list.ToArray()),
            ct).ConfigureAwait(false);
        return (added, norm, updated);
    }

    public async Task<SpamGuardSettingsSnapshotDto> UpdateSettingsAsync(UpdateSpamGuardSettingsDto req, CancellationToken ct = default)
    {
        // If ct is cancelled while waiting, the exception is thrown before the try block, so
        // Release is correctly not called.
        await _saveLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A partial update: every null or absent field leaves its setting unchanged.
            if (req.EnableEmailAuthChecks.HasValue)
                _opts.EnableEmailAuthChecks = req.EnableEmailAuthChecks.Value;
            if (req.EnableGreylisting.HasValue)
                _opts.EnableGreylisting = req.EnableGreylisting.Value;
            if (req.GreylistRetryDelaySeconds.HasValue)
                _opts.GreylistRetryDelaySeconds = Math.Clamp(req.GreylistRetryDelaySeconds.Value, 10, 86_400);
            if (req.JunkScoreThreshold.HasValue)
                _opts.JunkScoreThreshold = Math.Clamp(req.JunkScoreThreshold.Value, 0.5d, 50d);
            // Recomputed when either threshold is sent, because raising junk alone can close the
            // gap. With junk sent as 8 and a current reject of 6, the result is Max(8.5, Clamp(6,
            // 1, 100)) = 8.5.
            if (req.RejectScoreThreshold.HasValue || req.JunkScoreThreshold.HasValue)
                _opts.RejectScoreThreshold = Math.Max(_opts.JunkScoreThreshold + 0.5, Math.Clamp(req.RejectScoreThreshold ?? _opts.RejectScoreThreshold, 1d, 100d));
            if (req.TagSubjectOnJunk.HasValue)
                _opts.TagSubjectOnJunk = req.TagSubjectOnJunk.Value;
            // Null leaves the prefix unchanged, but an empty or whitespace string resets it to
            // "[SPAM] ".
            if (req.SubjectTagPrefix != null)
                _opts.SubjectTagPrefix = string.IsNullOrWhiteSpace(req.SubjectTagPrefix) ? "[SPAM] " : req.SubjectTagPrefix;
            if (req.EnableStructuralHeuristics.HasValue)
                _opts.EnableStructuralHeuristics = req.EnableStructuralHeuristics.Value;
            if (req.DnsblZones != null)
                _opts.DnsblZones = NormalizeStringArray(req.DnsblZones);
            if (req.DnsblHitScore.HasValue)
                _opts.DnsblHitScore = Math.Clamp(req.DnsblHitScore.Value, 0.5d, 25d);
            if (req.AllowedSendersOrDomains != null)
                _opts.AllowedSendersOrDomains = NormalizeStringArray(req.AllowedSendersOrDomains);
            if (req.BlockedSendersOrDomains != null)
                _opts.BlockedSendersOrDomains = NormalizeStringArray(req.BlockedSendersOrDomains);
            if (req.ClamAvEnabled.HasValue)
                _opts.ClamAvEnabled = req.ClamAvEnabled.Value;
            if (req.ClamAvHost != null)
                _opts.ClamAvHost = string.IsNullOrWhiteSpace(req.ClamAvHost) ? "127.0.0.1" : req.ClamAvHost.Trim();
            // An out-of-range value such as 70000 is not ignored; it resets the port to 3310.
            if (req.ClamAvPort.HasValue)
                _opts.ClamAvPort = req.ClamAvPort.Value is >= 1 and <= 65_535 ? req.ClamAvPort.Value : 3310;
            if (req.TrustedRelayCidrs != null)
                _opts.TrustedRelayCidrs = NormalizeRelayCidrs(req.TrustedRelayCidrs);
            if (req.EnablePhishingHeuristics.HasValue)
                _opts.EnablePhishingHeuristics = req.EnablePhishingHeuristics.Value;
            if (req.PhishingBrandScore.HasValue)
                _opts.PhishingBrandScore = Math.Clamp(req.PhishingBrandScore.Value, 0.5d, 8d);
            if (req.SuspiciousLinkHostSuffixes != null)
                _opts.SuspiciousLinkHostSuffixes = NormalizeStringArray(req.SuspiciousLinkHostSuffixes);
            if (req.UrlDnsblZones != null)
                _opts.UrlDnsblZones = NormalizeStringArray(req.UrlDnsblZones);
            if (req.UrlDnsblHitScore.HasValue)
                _opts.UrlDnsblHitScore = Math.Clamp(req.UrlDnsblHitScore.Value, 0.5d, 20d);
            if (req.EnableDomainAgeCheck.HasValue)
                _opts.EnableDomainAgeCheck = req.EnableDomainAgeCheck.Value;
            if (req.EnableReverseDnsCheck.HasValue)
                _opts.EnableReverseDnsCheck = req.EnableReverseDnsCheck.Value;
            if (req.ActiveDefense != null)
                _opts.ActiveDefense = req.ActiveDefense.Normalized();
            if (req.Antivirus != null)
                _opts.Antivirus = req.Antivirus.Normalized();
            if (req.CustomSenderServices != null)
                _opts.CustomSenderServices = NormalizeCustomServiceLines(req.CustomSenderServices);
            // Pushed after every update, whether or not the list changed.
            SenderServiceDetector.SetCustomServiceLines(_opts.CustomSenderServices);

            if (req.Extensions != null)
                await ApplyExtensionsUpdateAsync(req.Extensions, ct).ConfigureAwait(false);

            // Writes the complete current state, not only the changed fields. UpdatedAtUtc is
            // stamped here, but ApplyPersistedInMemory never reads it back.
            var persisted = new PersistedSpamGuardFile(
                _opts.EnableEmailAuthChecks,
                _opts.EnableGreylisting,
                _opts.GreylistRetryDelaySeconds,
                _opts.JunkScoreThreshold,
                _opts.RejectScoreThreshold,
                _opts.TagSubjectOnJunk,
                _opts.SubjectTagPrefix,
                _opts.EnableStructuralHeuristics,
                _opts.DnsblZones ?? Array.Empty<string>(),
                _opts.DnsblHitScore,
                _opts.AllowedSendersOrDomains ?? Array.Empty<string>(),
                _opts.BlockedSendersOrDomains ?? Array.Empty<string>(),
                _opts.ClamAvEnabled,
                _opts.ClamAvHost,
                _opts.ClamAvPort,
                DateTimeOffset.UtcNow,
                _opts.TrustedRelayCidrs ?? Array.Empty<string>(),
                BuildPersistedExtensions(),
                EnablePhishingHeuristics: _opts.EnablePhishingHeuristics,
                PhishingBrandScore: _opts.PhishingBrandScore,
                SuspiciousLinkHostSuffixes: _opts.SuspiciousLinkHostSuffixes ?? Array.Empty<string>(),
                UrlDnsblZones: _opts.UrlDnsblZones ?? Array.Empty<string>(),
                UrlDnsblHitScore: _opts.UrlDnsblHitScore,
                EnableDomainAgeCheck: _opts.EnableDomainAgeCheck,
                EnableReverseDnsCheck: _opts.EnableReverseDnsCheck,
                ActiveDefense: (_opts.ActiveDefense ?? new ActiveSpamDefenseOptions()).Normalized(),
                Antivirus: (_opts.Antivirus ?? new MultiEngineAntivirusOptions()).Normalized(),
                CustomSenderServices: _opts.CustomSenderServices ?? Array.Empty<string>());

            // Creates the data directory if needed, then overwrites the whole file.
            Directory.CreateDirectory(_storageOpts.Value.DataDirectory);
            var path = GetSettingsFilePath();
            var json = JsonSerializer.Serialize(persisted, JsonOpts);
            await File.WriteAllTextAsync(path, json, Encoding.UTF8, ct).ConfigureAwait(false);
            // Runs after the main file is written; its own failures are logged and swallowed, so
            // they never fail the update.
            SyncAppsettingsProductionOnDisk();

            if (_cluster.IsClusterActive)
            {
                // Other nodes receive exactly the JSON just written to disk, followed by a
                // "spamguard" invalidation broadcast.
                await _cluster.SetSharedValueAsync(ClusterSpamGuardKvKey, json, ct).ConfigureAwait(false);
                await _cluster.BroadcastInvalidationAsync("spamguard", ct).ConfigureAwait(false);
            }

            // Thresholds are formatted with one decimal, for example "Junk >= 5.0".
            _eventBus.Publish(new MailServerEvent(
                DateTimeOffset.UtcNow,
                "SpamGuard",
                $"SpamGuard settings hot-reloaded (Junk >= {_opts.JunkScoreThreshold:F1}, Reject >= {_opts.RejectScoreThreshold:F1}, Phishing={_opts.EnablePhishingHeuristics}, Greylist={_opts.EnableGreylisting}, ClamAV={_opts.ClamAvEnabled})"));

            // Built while the lock is still held, so the snapshot reflects this update and no
            // later one.
            return GetSnapshot();
        }
        finally
        {
            _saveLock.Release();
        }
    }

    /// <summary>
    /// Reads the shared JSON and applies it in memory with the same clamps as the startup load. It
    /// neither writes the local file nor takes _saveLock. Off-cluster, or with an empty shared
    /// value, it does nothing.
    /// </summary>
    public async Task SyncFromClusterAsync(CancellationToken ct = default)
    {
        if (!_cluster.IsClusterActive)
            return;
        try
        {
            var json = await _cluster.GetSharedValueAsync(ClusterSpamGuardKvKey, ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(json))
                return;
            var persisted = JsonSerializer.Deserialize<PersistedSpamGuardFile>(json, JsonOpts);
            if (persisted != null)
                ApplyPersistedInMemory(persisted);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation propagates. Any other failure, such as bad JSON or a coordinator error,
            // is logged at debug level, and the current settings stay.
            _logger.LogDebug(ex, "Cluster SpamGuard sync skipped.");
        }
    }

    public async Task<ClamAvSelfTestResultDto> TestClamAvAsync(string? hostOverride = null, int? portOverride = null, CancellationToken ct = default)
    {
        // Overrides apply to this test only. A missing or out-of-range port override, such as 0,
        // falls back to the configured port.
        var host = !string.IsNullOrWhiteSpace(hostOverride) ? hostOverride.Trim() : _opts.ClamAvHost;
        var port = portOverride is >= 1 and <= 65_535 ? portOverride.Value : _opts.ClamAvPort;

        var (pong, latMs, pingErr) = await _clamScanner.PingAsync(host, port, ct).ConfigureAwait(false);
        // When the daemon does not answer, both flags are false and the ping error is returned as
        // the message.
        if (!pong)
            return new ClamAvSelfTestResultDto(false, false, latMs, host, port, pingErr);

        // The standard EICAR antivirus test string; a working scanner reports it as a detection
        // without any real malware being involved.
        byte[] eicar = Encoding.ASCII.GetBytes(
            "X5O!P%@AP[4\\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");
        try
        {
            // The scan ends after 3 seconds or when the caller cancels, whichever comes first.
            using var scanCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            scanCts.CancelAfter(TimeSpan.FromSeconds(3));
            // scanOk true means the scanner reported a detection, with sig holding the signature
            // name used in the message.
            var (scanOk, sig) = await _clamScanner.ScanBytesAsync(eicar, host, port, scanCts.Token).ConfigureAwait(false);
            return new ClamAvSelfTestResultDto(
                true,
                scanOk,
                latMs,
                host,
                port,
                scanOk
                    ? $"ClamAV aktiv ({latMs} ms) · zINSTREAM Selbsttest erkannte '{sig}' erfolgreich."
                    : $"ClamAV antwortete mit PONG ({latMs} ms), meldete beim EICAR-Stream jedoch kein FOUND.");
        }
        catch (Exception scanEx)
        {
            // Any scan exception, including the 3-second timeout or caller cancellation, yields
            // reachable-but-failed rather than propagating, with the exception text in the
            // message.
            return new ClamAvSelfTestResultDto(
                true,
                false,
                latMs,
                host,
                port,
                $"PONG OK ({latMs} ms), zINSTREAM Fehler: {scanEx.Message}");
        }
    }

    /// <summary>Admin probe: run each enabled antivirus engine against a local EICAR test canary.</summary>
    public async Task<IReadOnlyList<AntivirusEngineVerdict>> TestMultiEngineAntivirusAsync(
        MultiEngineAntivirusOptions? overrideAv = null,
        string? clamHostOverride = null,
        int? clamPortOverride = null,
        CancellationToken ct = default)
    {
        // A fresh scanner is built for each call, sharing the ClamAV client.
        var scanner = new MultiEngineAntivirusScanner(_clamScanner, null);
        // A separate options object, so overrides never touch _opts. Only the ClamAV and Antivirus
        // fields are set; everything else keeps its type defaults.
        var probe = new AntiSpamAndAvOptions
        {
            ClamAvEnabled = _opts.ClamAvEnabled,
            ClamAvHost = !string.IsNullOrWhiteSpace(clamHostOverride) ? clamHostOverride.Trim() : _opts.ClamAvHost,
            ClamAvPort = clamPortOverride is >= 1 and <= 65_535 ? clamPortOverride.Value : _opts.ClamAvPort,
            Antivirus = (overrideAv ?? _opts.Antivirus ?? new MultiEngineAntivirusOptions()).Normalized()
        };

        return await scanner.RunSelfTestSuiteAsync(probe, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds a message either from raw EML or from loose fields, then runs the inspector on it as
    /// a dry run and returns a flat result object.
    /// </summary>
    public async Task<object> AnalyzeSampleAsync(AnalyzeSpamSampleRequestDto req, CancellationToken ct = default)
    {
        MimeMessage mime;
        byte[] rawBytes;
        // Raw EML takes precedence; From, Subject and Body in the request are then ignored.
        if (!string.IsNullOrWhiteSpace(req.RawEml))
        {
            rawBytes = Encoding.UTF8.GetBytes(req.RawEml);
            using var ms = new MemoryStream(rawBytes, false);
            mime = await MimeMessage.LoadAsync(ms, ct).ConfigureAwait(false);
        }
        else
        {
            mime = new MimeMessage();
            var fromAddr = string.IsNullOrWhiteSpace(req.From) ? "sender@example.org" : req.From.Trim();
            if (MailboxAddress.TryParse(fromAddr, out var mailbox))
                mime.From.Add(mailbox);
            else
                mime.From.Add(new MailboxAddress(fromAddr, "sender@example.org"));

            mime.To.Add(new MailboxAddress("Admin Test", $"postmaster@{_networkSvc.CurrentServerHostName}"));
            mime.Date = DateTimeOffset.UtcNow;
            mime.MessageId = $"{Guid.NewGuid():N}@{mime.From.Mailboxes.FirstOrDefault()?.Domain ?? "example.org"}";
            mime.Subject = req.Subject ?? string.Empty;

            var textBody = req.Body ?? string.Empty;
            TextPart bodyPart;
            // A crude check for HTML content. "Click <a href=x>" becomes an html part, while "a <
            // b" stays plain.
            if (textBody.Contains("<a ", StringComparison.OrdinalIgnoreCase) || textBody.Contains("<html", StringComparison.OrdinalIgnoreCase))
                bodyPart = new TextPart("html") { Text = textBody };
            else
                bodyPart = new TextPart("plain") { Text = textBody };

            mime.Body = bodyPart;

            // The synthesized message is serialized so the inspector receives raw bytes that match
            // the MIME object.
            using var ms = new MemoryStream();
            await mime.WriteToAsync(ms, ct).ConfigureAwait(false);
            rawBytes = ms.ToArray();
        }

        // A blank or unparsable address falls back to loopback.
        var remoteIp = !string.IsNullOrWhiteSpace(req.RemoteIp) && System.Net.IPAddress.TryParse(req.RemoteIp.Trim(), out var parsedIp)
            ? parsedIp
            : System.Net.IPAddress.Loopback;

        var mailFrom = mime.From.Mailboxes.FirstOrDefault()?.Address ?? "sender@example.org";
        var domain = mailFrom.Contains('@') ? mailFrom[(mailFrom.LastIndexOf('@') + 1)..] : "mail.example.org";
        // A recipient is used only if it contains '@', and it is lowercased; otherwise postmaster
        // at the server host is used.
        var recipient = !string.IsNullOrWhiteSpace(req.Recipient) && req.Recipient.Contains('@')
            ? req.Recipient.Trim().ToLowerInvariant()
            : $"postmaster@{_networkSvc.CurrentServerHostName}";

        // Marked as unauthenticated, so the sample is inspected as ordinary inbound mail from the
        // given IP.
        var inspectionContext = new InboundInspectionContext(
            RemoteIp: remoteIp,
            HeloHost: domain,
            EnvelopeFrom: mailFrom,
            EnvelopeRecipients: new[] { recipient },
            IsAuthenticatedSubmission: false,
            ServerHostName: _networkSvc.CurrentServerHostName,
            Message: mime,
            RawMessageBytes: rawBytes);

        var breakdown = await _inspector.AnalyzeDetailedAsync(inspectionContext, dryRun: true, ct).ConfigureAwait(false);

        // The spam score is rounded to 2 decimals and the FTRL probability to 4. The thresholds
        // shown are the current settings, not values taken from the request.
        return new
        {
            Verdict = breakdown.Result.Disposition.ToString(),
            breakdown.Result.SmtpStatusCode,
            breakdown.Result.SmtpMessage,
            ScoreTotal = Math.Round(breakdown.Result.SpamScore, 2),
            Threshold = _opts.JunkScoreThreshold,
            RejectThreshold = _opts.RejectScoreThreshold,
            FtrlSpamProbability = Math.Round(breakdown.FtrlProbability, 4),
            TrainedSpamCount = breakdown.TrainedSpamCount,
            TrainedHamCount = breakdown.TrainedHamCount,
            breakdown.Result.AuthenticationResultsHeaderValue,
            breakdown.Hits
        };
    }

    /// <summary>Best-effort merge so disk-authoritative settings are mirrored into optional production overlay JSON for operators reading files.</summary>
    private void SyncAppsettingsProductionOnDisk()
    {
        // Does nothing unless the overlay file exists and its root is a JSON object. An AntiSpam
        // section is created when it is missing or is not an object.
        try
        {
            var prodPath = Path.Combine(_hostEnv.ContentRootPath, "appsettings.Production.json");
            if (!File.Exists(prodPath)) return;
            var json = File.ReadAllText(prodPath, Encoding.UTF8);
            // By default, JsonNode.Parse rejects comments and trailing commas, so such a file
            // throws and the sync is skipped.
            var root = JsonNode.Parse(json) as JsonObject;
            if (root == null) return;
            if (root["AntiSpam"] is not JsonObject anti)
            {
                anti = new JsonObject();
                root["AntiSpam"] = anti;
            }

            // Only these scalar fields and the relay list are mirrored. Sender lists, DNSBL zones,
            // custom services and extensions stay only in spamguard-settings.json.
            anti["EnableEmailAuthChecks"] = _opts.EnableEmailAuthChecks;
            anti["EnableGreylisting"] = _opts.EnableGreylisting;
            anti["GreylistRetryDelaySeconds"] = _opts.GreylistRetryDelaySeconds;
            anti["JunkScoreThreshold"] = _opts.JunkScoreThreshold;
            anti["RejectScoreThreshold"] = _opts.RejectScoreThreshold;
            anti["TagSubjectOnJunk"] = _opts.TagSubjectOnJunk;
            anti["SubjectTagPrefix"] = _opts.SubjectTagPrefix;
            anti["EnablePhishingHeuristics"] = _opts.EnablePhishingHeuristics;
            anti["PhishingBrandScore"] = _opts.PhishingBrandScore;
            anti["EnableDomainAgeCheck"] = _opts.EnableDomainAgeCheck;
            anti["EnableReverseDnsCheck"] = _opts.EnableReverseDnsCheck;
            anti["ClamAvEnabled"] = _opts.ClamAvEnabled;
            anti["ClamAvHost"] = _opts.ClamAvHost;
            anti["ClamAvPort"] = _opts.ClamAvPort;
            // Each CIDR string is wrapped as its own JSON value node inside a new array that
            // replaces any existing one.
            anti["TrustedRelayCidrs"] = new JsonArray((_opts.TrustedRelayCidrs ?? Array.Empty<string>()).Select(c => (JsonNode)JsonValue.Create(c)!).ToArray());

            // Rewrites the whole file, indented; other sections are kept as they were parsed.
            File.WriteAllText(prodPath, root.ToJsonString(JsonOpts), Encoding.UTF8);
        }
        catch (Exception ex)
        {
            // Logged at debug level only; the update has already succeeded by this point.
            _logger.LogDebug(ex, "Optional appsettings.Production.json AntiSpam sync skipped.");
        }
    }

    /// <summary>
    /// After trimming and case-insensitive deduplication, only entries that parse as exactly one
    /// network are kept, capped at the first 64.
    /// </summary>
    private static string[] NormalizeRelayCidrs(string[] items) =>
        NormalizeStringArray(items)
            .Where(x => TrustedRelayResolver.ParseNetworks([x]).Count == 1)
            .Take(64)
            .ToArray();

    /// <summary>
    /// Trims each entry, drops empty ones and those over 255 characters, removes case-insensitive
    /// duplicates keeping the first, and caps the result at 2048. For example, [" a.org ", "A.ORG",
    /// ""] becomes ["a.org"]. Null or empty input gives an empty array.
    /// </summary>
    private static string[] NormalizeStringArray(string[] items)
    {
        if (items == null || items.Length == 0) return Array.Empty<string>();
        return items
            .Select(x => (x ?? string.Empty).Trim())
            .Where(x => x.Length > 0 && x.Length <= 255)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(2048)
            .ToArray();
    }

    /// <summary>Custom title-only sender provider matchers — keep generous (full lines), still guard abuse.</summary>
    private static string[] NormalizeCustomServiceLines(string[] items)
    {
        // Same steps as NormalizeStringArray, but lines may be up to 512 characters and at most
        // 512 are kept.
        if (items == null || items.Length == 0) return Array.Empty<string>();
        return items
            .Select(x => (x ?? string.Empty).Trim())
            .Where(x => x.Length > 0 && x.Length <= 512)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(512)
            .ToArray();
    }

    /// <summary>
    /// Used for both reading and writing: names match case-insensitively on load, output is
    /// indented, and relaxed escaping leaves characters such as '+' and non-ASCII text unescaped.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// The on-disk and cluster shape. The trailing parameters have defaults, so JSON lacking them
    /// still deserializes; their nulls mean "not stored", and ApplyPersistedInMemory then keeps the
    /// current value.
    /// </summary>
    private sealed record PersistedSpamGuardFile(
        bool EnableEmailAuthChecks,
        bool EnableGreylisting,
        int GreylistRetryDelaySeconds,
        double JunkScoreThreshold,
        double RejectScoreThreshold,
        bool TagSubjectOnJunk,
        string SubjectTagPrefix,
        bool EnableStructuralHeuristics,
        string[] DnsblZones,
        double DnsblHitScore,
        string[] AllowedSendersOrDomains,
        string[] BlockedSendersOrDomains,
        bool ClamAvEnabled,
        string ClamAvHost,
        int ClamAvPort,
        DateTimeOffset UpdatedAtUtc,
        string[] TrustedRelayCidrs = null!,
        PersistedSpamExtensions? Extensions = null,
        bool? EnablePhishingHeuristics = null,
        double? PhishingBrandScore = null,
        string[] SuspiciousLinkHostSuffixes = null!,
        string[] UrlDnsblZones = null!,
        double? UrlDnsblHitScore = null,
        bool? EnableDomainAgeCheck = null,
        bool? EnableReverseDnsCheck = null,
        ActiveSpamDefenseOptions? ActiveDefense = null,
        MultiEngineAntivirusOptions? Antivirus = null,
        string[] CustomSenderServices = null!
    );
}
