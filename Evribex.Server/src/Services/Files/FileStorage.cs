/*
 * Resolves a file-storage policy for each account from one shared state that holds server-wide
 * settings plus domain and account override maps. FileStoragePolicyService runs as a background
 * service: on start it loads the state from the cluster, then hands the event bus to the store's
 * ListenAsync until shutdown. Reads go through _state.Current. Updates rewrite the settings or an
 * override map inside the store's UpdateAsync and then publish a "Files" event. GetEffective
 * layers the domain override, then the account override, over normalized settings and converts
 * megabytes to bytes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Storage;

namespace Evribex.Server.Services.Files;

/// <summary>Effective file-storage policy for one account.</summary>
public sealed record FileEffectivePolicy(
    bool Enabled,
    bool WebDavEnabled,
    long QuotaBytes,
    long MaxUploadBytes,
    int VersionsKept,
    int TrashRetentionDays,
    bool FilterAppleDouble,
    bool ScanWithClamAv,
    string[] BlockedExtensions,
    bool LegalHold);

/// <summary>
/// Cluster-wide file-storage policy: server-wide settings plus per-domain and
/// per-account overrides (any account may override; NULL fields inherit up
/// the chain). Stored under the data directory and synchronized through the
/// cluster.
/// </summary>
public sealed class FileStoragePolicyService : BackgroundService
{
    /// <summary>
    /// Property names match ignoring case and enums are written as strings; these options are
    /// passed to the state store for the policy file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public sealed class PolicyState
    {
        public int Version { get; set; } = 1;

        /// <summary>
        /// The same literal defaults are repeated in Settings and UpdateSettingsAsync for a null
        /// Settings, so a change here must be made there too or the fallbacks will disagree.
        /// </summary>
        public FileStorageSettingsDto Settings { get; set; } =
            new(true, true, 5_120, 2_048, 5, 30, true, true, null);

        public Dictionary<string, FileStorageOverrideDto> Domains { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// SetOverrideAsync stores keys already trimmed and lowercased, so lookups match with or
        /// without this comparer.
        /// </summary>
        public Dictionary<string, FileStorageOverrideDto> Accounts { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);
    }

    private readonly ClusterJsonStateStore<PolicyState> _state;
    private readonly IMailEventBus _eventBus;

    public FileStoragePolicyService(
        Microsoft.Extensions.Options.IOptions<Storage.StorageOptions> storage,
        IClusterCoordinator cluster,
        IMailEventBus eventBus,
        Microsoft.Extensions.Logging.ILogger<FileStoragePolicyService> logger)
    {
        _eventBus = eventBus;
        _state = new ClusterJsonStateStore<PolicyState>(
            Path.Combine(storage.Value.DataDirectory, "file-storage-policy.json"),
            "files:policy:v1", "files-policy", cluster, logger, Json);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // The cluster state is loaded before listening starts.
            await _state.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            // Cancellation at shutdown ends quietly; any other exception propagates.
            await _state.ListenAsync(_eventBus, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Normalization runs on every read, so stored values outside range are still clamped for
    /// callers.
    /// </summary>
    public FileStorageSettingsDto Settings =>
        Normalize(_state.Current.Settings ?? new FileStorageSettingsDto(true, true, 5_120, 2_048, 5, 30, true, true, null));

    public IReadOnlyDictionary<string, FileStorageOverrideDto> DomainOverrides =>
        _state.Current.Domains ?? new Dictionary<string, FileStorageOverrideDto>();

    public IReadOnlyDictionary<string, FileStorageOverrideDto> AccountOverrides =>
        _state.Current.Accounts ?? new Dictionary<string, FileStorageOverrideDto>();

    /// <summary>
    /// Zero or negative upload and retention values fall back to defaults before clamping, so
    /// MaxUploadMb -5 becomes 2048 and TrashRetentionDays 0 becomes 30. Other values are only
    /// clamped: DefaultQuotaMb -1 becomes 0 and VersionsKept 150 becomes 100.
    /// </summary>
    private static FileStorageSettingsDto Normalize(FileStorageSettingsDto s) => s with
    {
        DefaultQuotaMb = Math.Clamp(s.DefaultQuotaMb, 0, 100 * 1024 * 1024),
        MaxUploadMb = Math.Clamp(s.MaxUploadMb <= 0 ? 2_048 : s.MaxUploadMb, 1, 1024 * 1024),
        VersionsKept = Math.Clamp(s.VersionsKept, 0, 100),
        TrashRetentionDays = Math.Clamp(s.TrashRetentionDays <= 0 ? 30 : s.TrashRetentionDays, 1, 3_650),
        BlockedExtensions = NormalizeExtensions(s.BlockedExtensions ?? []),
    };

    /// <summary>Lowercase, dot-prefixed, distinct extension list.</summary>
    private static string[] NormalizeExtensions(IEnumerable<string> exts) =>
        exts.Select(x => (x ?? string.Empty).Trim().ToLowerInvariant())
            .Where(x => x.Length > 0)
            .Select(x => x.StartsWith('.') ? x : "." + x)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

    public async Task<FileStorageSettingsDto> UpdateSettingsAsync(
        UpdateFileStorageSettingsDto u, CancellationToken ct = default)
    {
        // Each null field in the update keeps its current value. BlockedExtensions is replaced
        // wholesale, so an empty array clears the list while null leaves it unchanged.
        var state = await _state.UpdateAsync(state =>
        {
            var current = state.Settings ?? new FileStorageSettingsDto(true, true, 5_120, 2_048, 5, 30, true, true, null);
            state.Settings = Normalize(current with
            {
                Enabled = u.Enabled ?? current.Enabled,
                WebDavEnabled = u.WebDavEnabled ?? current.WebDavEnabled,
                DefaultQuotaMb = u.DefaultQuotaMb ?? current.DefaultQuotaMb,
                MaxUploadMb = u.MaxUploadMb ?? current.MaxUploadMb,
                VersionsKept = u.VersionsKept ?? current.VersionsKept,
                TrashRetentionDays = u.TrashRetentionDays ?? current.TrashRetentionDays,
                FilterAppleDouble = u.FilterAppleDouble ?? current.FilterAppleDouble,
                ScanWithClamAv = u.ScanWithClamAv ?? current.ScanWithClamAv,
                BlockedExtensions = u.BlockedExtensions ?? current.BlockedExtensions,
            });
            return state;
        }, ct).ConfigureAwait(false);

        _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "Files",
            "File storage settings updated."));
        // Settings was assigned inside the update, so it is not null here.
        return Normalize(state.Settings!);
    }

    public async Task SetOverrideAsync(bool isAccount, string key, FileStorageOverrideDto o,
        CancellationToken ct = default)
    {
        // Keys are trimmed and lowercased, so " Example.COM" and "example.com" are the same entry.
        // A blank key returns without changing state or publishing an event.
        var k = (key ?? string.Empty).Trim().ToLowerInvariant();
        if (k.Length == 0)
        {
            return;
        }

        // An override whose four fields are all null would change nothing, so it removes the entry
        // instead of being stored.
        var empty = o is null ||
                    (o.Enabled is null && o.QuotaMb is null && o.LegalHold is null && o.WebDavEnabled is null);

        await _state.UpdateAsync(state =>
        {
            var map = isAccount
                ? (state.Accounts ?? new Dictionary<string, FileStorageOverrideDto>())
                : (state.Domains ?? new Dictionary<string, FileStorageOverrideDto>());
            // The map is copied and then replaced rather than changed in place, and the copy uses
            // a case-insensitive comparer.
            var dict = new Dictionary<string, FileStorageOverrideDto>(map, StringComparer.OrdinalIgnoreCase);

            if (empty)
            {
                dict.Remove(k);
            }
            else
            {
                dict[k] = o! with
                {
                    // The quota is clamped to the same range as DefaultQuotaMb. A null quota stays
                    // null, so it inherits from the level above.
                    QuotaMb = o.QuotaMb is { } q ? Math.Clamp(q, 0, 100 * 1024 * 1024) : null,
                };
            }

            if (isAccount)
            {
                state.Accounts = dict;
            }
            else
            {
                state.Domains = dict;
            }
            return state;
        }, ct).ConfigureAwait(false);

        _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "Files",
            $"File storage {(isAccount ? "account" : "domain")} override {(empty ? "removed" : "updated")}: {k}"));
    }

    /// <summary>
    /// Resolve the effective policy for an account address: settings layered
    /// with the account's domain override then the account override.
    /// </summary>
    public FileEffectivePolicy GetEffective(string accountAddress)
    {
        var s = Settings;
        var enabled = s.Enabled;
        var webDav = s.WebDavEnabled;
        var legalHold = false;
        long quotaMb = s.DefaultQuotaMb;

        var addr = (accountAddress ?? string.Empty).Trim().ToLowerInvariant();
        var at = addr.LastIndexOf('@');
        var domain = at >= 0 ? addr[(at + 1)..] : string.Empty;

        // The domain override is applied first and the account override second, so the account's
        // non-null fields win.
        foreach (var ov in new FileStorageOverrideDto?[]
        {
            domain.Length > 0 && DomainOverrides.TryGetValue(domain, out var d) ? d : null,
            addr.Length > 0 && AccountOverrides.TryGetValue(addr, out var a) ? a : null,
        })
        {
            if (ov is null)
            {
                continue;
            }

            // A null field leaves the value from the level above in place.
            enabled = ov.Enabled ?? enabled;
            webDav = ov.WebDavEnabled ?? webDav;
            quotaMb = ov.QuotaMb ?? quotaMb;
            legalHold = ov.LegalHold ?? legalHold;
        }

        // WebDAV is reported on only when storage is enabled. A quota of zero or less yields 0
        // bytes, and 5120 MB yields 5,368,709,120 bytes. Upload size, versions, retention,
        // filtering, scanning and blocked extensions come from settings alone.
        return new FileEffectivePolicy(
            Enabled: enabled,
            WebDavEnabled: enabled && webDav,
            QuotaBytes: quotaMb <= 0 ? 0 : quotaMb * 1024L * 1024L,
            MaxUploadBytes: s.MaxUploadMb * 1024L * 1024L,
            VersionsKept: s.VersionsKept,
            TrashRetentionDays: s.TrashRetentionDays,
            FilterAppleDouble: s.FilterAppleDouble,
            ScanWithClamAv: s.ScanWithClamAv,
            BlockedExtensions: s.BlockedExtensions ?? [],
            LegalHold: legalHold);
    }
}
