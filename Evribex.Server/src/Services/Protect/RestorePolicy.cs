using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Storage;

namespace Evribex.Server.Services.Protect;

/// <summary>
/// Server-wide defaults match a fresh install: self-service on, a SelfServiceDays of 0, and a
/// 14-day recovery window.
/// </summary>
public sealed record RestorePolicySettings(bool SelfServiceEnabled = true, int SelfServiceDays = 0, int RecoverableItemsDays = 14);
/// <summary>
/// A null field means the domain takes the server-wide value for that field.
/// </summary>
public sealed record RestoreDomainOverride(bool? SelfServiceEnabled = null, int? SelfServiceDays = null);
public sealed record SelfRestorePolicy(bool Enabled, int Days);

/// <summary>
/// The recovery policy: what an account may restore itself, and how far back
/// recovery reaches. Kept server-wide, with an optional override per
/// domain. An unset override field takes the server-wide value, and an
/// account with no domain takes the server-wide values.
/// </summary>
public sealed class RestorePolicyService : BackgroundService
{
    public const int DefaultSelfServiceDays = 0;
    public const int DefaultRecoverableItemsDays = 14;
    public const int LegacyRecoverableItemsDays = 30;
    public const int MaxDays = 3650;

    /// <summary>
    /// The persisted shape, shared across the cluster; Version 0 means no versioned policy was ever
    /// stored.
    /// </summary>
    public sealed class PolicyState
    {
        public RestorePolicySettings Settings { get; set; } = new();
        /// <summary>
        /// Domain keys compare case-insensitively, so "Example.org" and "example.org" share one
        /// entry.
        /// </summary>
        public Dictionary<string, RestoreDomainOverride> Domains { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public int Version { get; set; }
    }

    public const int CurrentVersion = 2;

    /// <summary>
    /// Settings equal to these are treated as stored v1 defaults rather than an administrator's
    /// choice, unless the audit log shows a save.
    /// </summary>
    public static readonly RestorePolicySettings V1Defaults = new(SelfServiceEnabled: false, SelfServiceDays: DefaultRecoverableItemsDays, RecoverableItemsDays: LegacyRecoverableItemsDays);

    private static readonly JsonSerializerOptions Json;

    private readonly ClusterJsonStateStore<PolicyState> _state;
    private readonly IMailEventBus _eventBus;
    private readonly ILogger<RestorePolicyService> _logger;
    private readonly bool _existingInstall;
    private readonly bool _settingsSavedByAdmin;

    public RestorePolicyService(IOptions<StorageOptions> storage, IClusterCoordinator cluster, IMailEventBus eventBus, ILogger<RestorePolicyService> logger, SecurityAuditLogService? audit = null)
    {
        _eventBus = eventBus;
        _logger = logger;
        var root = storage.Value.DataDirectory;
        // The policy file itself is ignored, so only other data decides whether this is an
        // existing install.
        _existingInstall = DataFromEarlierRun(root, Path.Combine(root, "restore-policy.json"));
        // Only the 500 most recent audit entries are searched, so an older save is not seen;
        // without an audit log this is false.
        _settingsSavedByAdmin = audit?.ListRecent(500).Any(e => e.Action == "Protect.RestorePolicy" && e.Target == "server") == true;
        _state = new ClusterJsonStateStore<PolicyState>(
            Path.Combine(root, "restore-policy.json"),
            "protect:restore-policy:v1",
            "restore-policy",
            cluster,
            logger,
            Json);
    }

    /// <summary>
    /// True when <paramref name="dataDirectory"/> already holds an entry,
    /// other than <paramref name="ignore"/>, that is older than one minute
    /// before this process started, or when the folder cannot be read.
    /// </summary>
    internal static bool DataFromEarlierRun(string dataDirectory, string? ignore = null)
    {
        try
        {
            if (!Directory.Exists(dataDirectory))
            {
                return false;
            }
            // One minute of slack means that files created while this process starts up do not
            // count as earlier data.
            var started = System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime()
                         - TimeSpan.FromMinutes(1);
            foreach (var item in new DirectoryInfo(dataDirectory).EnumerateFileSystemInfos())
            {
                if (ignore is not null && string.Equals(item.FullName, Path.GetFullPath(ignore), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // A file counts from the earlier of its creation and last write time, since a
                // copied file can carry a creation time later than its content.
                var when = item is DirectoryInfo
                    ? item.CreationTimeUtc
                    : item.CreationTimeUtc < item.LastWriteTimeUtc ? item.CreationTimeUtc : item.LastWriteTimeUtc;
                if (when < started)
                {
                    return true;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // An unreadable folder counts as an existing install, which keeps the longer legacy
            // recovery window rather than shrinking it.
            return true;
        }
        return false;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // The cluster state must be loaded before its Version is checked, or a fresh default
            // state would be upgraded over the stored one.
            await _state.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            if (_state.Current.Version < CurrentVersion)
            {
                try
                {
                    // Writing the upgrade once lets the other nodes pick up the same result
                    // instead of each one deciding from its own folder and audit log.
                    await _state.UpdateAsync(s => Upgrade(s), stoppingToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Reads still upgrade the policy in memory.
                    _logger.LogWarning(ex, "Could not write the upgraded restore policy; it is applied in memory.");
                }
            }
            // This keeps running until shutdown, applying policy changes that other nodes publish.
            await _state.ListenAsync(_eventBus, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // normal shutdown
        }
    }

    private PolicyState Upgrade(PolicyState state) => Upgrade(state, _existingInstall, _settingsSavedByAdmin);

    /// <summary>
    /// Move a pre-versioning policy onto the current defaults.
    /// <paramref name="existingInstall"/> is whether the data folder was not
    /// just created, and <paramref name="settingsSavedByAdmin"/> whether an
    /// administrator has ever saved these settings.
    /// </summary>
    public static PolicyState Upgrade(PolicyState state, bool existingInstall = false, bool settingsSavedByAdmin = false)
    {
        if (state.Version >= CurrentVersion)
        {
            return state;
        }
        // Already-current state is returned unchanged, so calling Upgrade on every read and update
        // is cheap and repeats nothing.
        var old = state.Settings ?? new RestorePolicySettings();
        RestorePolicySettings upgraded;
        if (state.Version <= 0)
        {
            // Nothing was ever saved, so there is no choice to respect. An
            // existing install keeps the legacy recovery window so its items
            // stay restorable. A fresh install takes the new default.
            upgraded = new RestorePolicySettings(
                SelfServiceEnabled: true,
                SelfServiceDays: DefaultSelfServiceDays,
                RecoverableItemsDays: existingInstall ? LegacyRecoverableItemsDays : DefaultRecoverableItemsDays);
        }
        else
        {
            // A v1 server stored its defaults even when nothing was chosen, so
            // settings equal to those defaults that no administrator saved take
            // the new self-service defaults.
            var neverSaved = !settingsSavedByAdmin && old == V1Defaults;
            // Only self-service changes here; the recovery window a v1 server stored is kept as it
            // was.
            upgraded = neverSaved
                ? old with { SelfServiceEnabled = true, SelfServiceDays = DefaultSelfServiceDays }
                : old;
        }
        // Domains carry over as stored, so overrides saved under v1 still apply.
        return new PolicyState { Version = CurrentVersion, Settings = upgraded, Domains = state.Domains };
    }

    public RestorePolicySettings Settings
    {
        get
        {
            // The upgrade is applied on each read, so callers get current-version values even if
            // the upgraded state was never written.
            var state = Upgrade(_state.Current);
            return Normalize(state.Settings ?? new RestorePolicySettings());
        }
    }

    public IReadOnlyDictionary<string, RestoreDomainOverride> DomainOverrides => _state.Current.Domains ?? new Dictionary<string, RestoreDomainOverride>();

    /// <summary>
    /// Self-service days of 0 or less become 0, and anything above is capped at 3650; for example
    /// 5000 gives 3650.
    /// </summary>
    private static int ClampSelfDays(int days) => days <= 0 ? 0 : Math.Min(days, MaxDays);
    /// <summary>
    /// Recovery days are never 0: 0 or less takes the fallback, so 0 gives 14, and 9999 gives 3650.
    /// </summary>
    private static int ClampDays(int days, int fallback) => Math.Clamp(days <= 0 ? fallback : days, 1, MaxDays);

    private static RestorePolicySettings Normalize(RestorePolicySettings s) =>
        s with { SelfServiceDays = ClampSelfDays(s.SelfServiceDays), RecoverableItemsDays = ClampDays(s.RecoverableItemsDays, DefaultRecoverableItemsDays) };

    public async Task<RestorePolicySettings> UpdateSettingsAsync(bool? selfServiceEnabled, int? selfServiceDays, int? recoverableItemsDays, CancellationToken ct = default)
    {
        var state = await _state.UpdateAsync(state =>
        {
            // Upgrading inside the update keeps an edit from writing a new Version over fields
            // still in their pre-upgrade shape.
            state = Upgrade(state);
            var current = state.Settings ?? new RestorePolicySettings();
            state.Settings = Normalize(current with
            {
                SelfServiceEnabled = selfServiceEnabled ?? current.SelfServiceEnabled,
                SelfServiceDays = selfServiceDays ?? current.SelfServiceDays,
                RecoverableItemsDays = recoverableItemsDays ?? current.RecoverableItemsDays
            });
            return state;
        }, ct).ConfigureAwait(false);
        // Settings are always set by the update above, so the null-forgiving operator holds here.
        return Normalize(state.Settings!);
    }

    /// <summary>
    /// <paramref name="o"/> holds only the set fields; an empty
    /// override removes the domain's entry.
    /// </summary>
    public async Task SetDomainOverrideAsync(string domain, RestoreDomainOverride? o, CancellationToken ct = default)
    {
        // Keys are trimmed and lower-cased, so " Example.ORG " is stored as "example.org"; a blank
        // domain is ignored.
        var key = (domain ?? string.Empty).Trim().ToLowerInvariant();
        if (key.Length == 0)
        {
            return;
        }
        var empty = o is null || (o.SelfServiceEnabled is null && o.SelfServiceDays is null);
        await _state.UpdateAsync(state =>
        {
            state = Upgrade(state);
            var next = new Dictionary<string, RestoreDomainOverride>(state.Domains ?? new(), StringComparer.OrdinalIgnoreCase);
            if (empty)
            {
                next.Remove(key);
            }
            else
            {
                // Only SelfServiceDays is clamped here; an enabled flag is stored as given.
                next[key] = o! with { SelfServiceDays = o!.SelfServiceDays is int d ? ClampSelfDays(d) : null };
            }
            state.Domains = next;
            return state;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The policy that applies to an account's own recovery: its domain's
    /// override where one exists, otherwise the server-wide settings. An account
    /// with no domain takes the server-wide values.
    /// </summary>
    public SelfRestorePolicy GetEffective(string? accountAddress)
    {
        var settings = Settings;
        var enabled = settings.SelfServiceEnabled;
        var days = settings.SelfServiceDays;
        var domain = AdminRoles.DomainOf(accountAddress);
        // Each set override field replaces its server-wide value separately, so an override
        // holding only Days keeps the server's enabled flag.
        if (domain.Length > 0 && DomainOverrides.GetValueOrDefault(domain) is { } over)
        {
            enabled = over.SelfServiceEnabled ?? enabled;
            days = over.SelfServiceDays ?? days;
        }
        // Clamped again because the server-wide value or a stored override may hold days from
        // outside this service's setters.
        return new SelfRestorePolicy(enabled, ClampSelfDays(days));
    }

    static RestorePolicyService()
    {
        // Case-insensitive names let stored JSON whose names differ only in case still load.
        Json = new JsonSerializerOptions { WriteIndented = true, PropertyNameCaseInsensitive = true };
        Json.Converters.Add(new JsonStringEnumConverter());
    }
}
