/*
 * Enforces per-provider, per-category send quotas on API-submitted mail, with an optional
 * day-by-day warming ramp, and builds live usage snapshots. Policy state is loaded from a JSON
 * file at construction and can be replaced from the cluster's shared store by
 * SyncFromClusterAsync. After each admin change it is written back to disk and to the cluster.
 * EvaluateAndReserveAsync groups recipients by provider bucket and fits them into the current hour
 * or later hourly windows. It commits counter increments only when every group fits. Counters live
 * in memory and are written to disk by a background loop every three seconds and on host shutdown;
 * changes to policy state and counters take _gate.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Evribex.Server.Services;

public sealed partial class TransactionalSendPolicyService : IDisposable
{
    /// <summary>
    /// Key under which the serialized policy JSON is stored in the cluster's shared store; the same
    /// text is used as the invalidation scope broadcast after each write.
    /// </summary>
    public const string ClusterKvKey = "transactional_send_policy";
    public const string ClusterInvalidateScope = "transactional_send_policy";

    private readonly IOptions<StorageOptions> _storageOpts;
    private readonly IClusterCoordinator _cluster;
    private readonly IMailEventBus _eventBus;
    private readonly ILogger<TransactionalSendPolicyService> _logger;
    /// <summary>
    /// Single-holder lock that serializes changes to _state and _counters, policy persistence and
    /// snapshot building. Methods with the NoLock suffix take no lock themselves; the locked paths
    /// call them from inside it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Usage counts keyed as "d:&lt;yyyy-MM-dd&gt;|&lt;bucket&gt;|&lt;slug or *&gt;" for days and
    /// "h:&lt;yyyy-MM-ddTHH&gt;|&lt;bucket&gt;|&lt;slug or *&gt;" for hours. The bucket is
    /// provider:&lt;id&gt; or domain:&lt;host&gt;, and * holds the provider-wide total. The field
    /// is not readonly because loading replaces the whole dictionary.
    /// </summary>
    private Dictionary<string, int> _counters = new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenRegistration _shutdownReg;
    /// <summary>
    /// Minimum gap between prune passes triggered from EvaluateAndReserveAsync.
    /// </summary>
    private static readonly TimeSpan CounterPruneInterval = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Tick of the background loop that writes dirty counters to disk.
    /// </summary>
    private static readonly TimeSpan CounterFlushInterval = TimeSpan.FromSeconds(3);

    // _state is replaced by reference on updates; _cachedSnapshot and _lastKnownSnapshot
    // serve snapshot reads without waiting on _gate; _countersDirty marks in-memory
    // counters for the background flush task.
    private PersistedPolicyState _state;
    /// <summary>
    /// Its token is handed to the flush loop; cancelling it ends the loop through the loop's
    /// OperationCanceledException catch.
    /// </summary>
    private readonly CancellationTokenSource _flushCts = new();
    private readonly Task _flushTask;
    /// <summary>
    /// Set when in-memory counters differ from the last written file; volatile because the flush
    /// loop and the shutdown hook read it outside _gate.
    /// </summary>
    private volatile bool _countersDirty;
    /// <summary>
    /// _cachedSnapshot is cleared when a reservation changes counters, so the next read rebuilds
    /// it. _lastKnownSnapshot is only ever overwritten with a newer snapshot, never cleared, and
    /// serves reads that find the gate busy.
    /// </summary>
    private volatile TransactionalSendPolicySnapshotDto? _cachedSnapshot;
    private volatile TransactionalSendPolicySnapshotDto? _lastKnownSnapshot;
    /// <summary>
    /// Environment.TickCount64 value at the last cache store; read and written through Volatile,
    /// which makes each 64-bit access atomic.
    /// </summary>
    private long _cachedSnapshotTickMs;
    /// <summary>
    /// MinValue makes the first reservation prune at once.
    /// </summary>
    private DateTimeOffset _lastPruneUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// FlushCountersAsync skips writing when this is nonzero.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Indented options for the policy file and the cluster value. Property names match
    /// case-insensitively, and relaxed escaping writes non-ASCII characters, such as the umlauts in
    /// display names, unescaped.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    // Compact (unindented) variant for the counters file, which is written far more
    // often than the policy file.
    private static readonly JsonSerializerOptions CompactJsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Loads persisted policy and counters before building the first snapshot, so _cachedSnapshot
    /// and _lastKnownSnapshot are non-null before any read. The lifetime parameter is optional;
    /// without it no shutdown flush is registered.
    /// </summary>
    public TransactionalSendPolicyService(
        IOptions<StorageOptions> storageOptions,
        IClusterCoordinator cluster,
        IMailEventBus eventBus,
        ILogger<TransactionalSendPolicyService> logger,
        IHostApplicationLifetime? appLifetime = null)
    {
        _storageOpts = storageOptions;
        _cluster = cluster;
        _eventBus = eventBus;
        _logger = logger;
        _state = new PersistedPolicyState();
        LoadFromDiskIfPresent();
        // Built without the gate because no other thread can reach the instance yet.
        var initialSnap = BuildSnapshotNoLock(DateTimeOffset.UtcNow);
        _cachedSnapshot = initialSnap;
        _lastKnownSnapshot = initialSnap;
        _cachedSnapshotTickMs = Environment.TickCount64;

        // Persist any pending counter increments on host shutdown.
        _shutdownReg = appLifetime?.ApplicationStopping.Register(FlushCountersSyncBestEffort)
                       ?? default;

        // Background task that persists dirty in-memory counters periodically;
        // counters stay authoritative in memory.
        _flushTask = Task.Run(() => RunCounterFlushLoopAsync(_flushCts.Token), CancellationToken.None);
    }

    /// <summary>
    /// Wakes every CounterFlushInterval and writes only when counters are marked dirty.
    /// FlushCountersAsync re-checks under the gate, and a failed write re-marks dirty so the next
    /// tick retries.
    /// </summary>
    private async Task RunCounterFlushLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(CounterFlushInterval);
        try
        {
            // WaitForNextTickAsync throws OperationCanceledException once ct is cancelled, which
            // is caught below. Otherwise the loop ends only when the timer returns false.
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                if (!_countersDirty)
                {
                    continue;
                }
                await FlushCountersAsync(ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancelled -> exit quietly.
        }
    }

    /// <summary>
    /// Copies the counters under _gate and writes the copy after releasing it, so reservations are
    /// not held up by file I/O. The dirty flag is cleared before the write. Increments committed
    /// during the write set it again, and a failed write restores it.
    /// </summary>
    public async Task FlushCountersAsync(CancellationToken ct = default)
    {
        // Unlocked fast exit. The flag is read again under the gate because another flush may have
        // written in between.
        if (!_countersDirty || Volatile.Read(ref _disposed) != 0)
        {
            return;
        }
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        Dictionary<string, int>? snapshot;
        try
        {
            if (!_countersDirty)
            {
                return;
            }
            snapshot = new Dictionary<string, int>(_counters, StringComparer.OrdinalIgnoreCase);
            _countersDirty = false;
        }
        finally
        {
            _gate.Release();
        }
        if (snapshot is not null)
        {
            var ok = await PersistCountersSnapshotAsync(snapshot, DateTimeOffset.UtcNow, ct).ConfigureAwait(false);
            if (!ok)
            {
                _countersDirty = true;
            }
        }
    }

    /// <summary>
    /// Synchronous flush for the ApplicationStopping callback. It waits at most two seconds for the
    /// gate, writes the live dictionary while holding it, and swallows every exception so shutdown
    /// proceeds.
    /// </summary>
    private void FlushCountersSyncBestEffort()
    {
        if (!_countersDirty)
        {
            return;
        }
        try
        {
            // If a reservation or flush holds the gate past the timeout, this returns without
            // writing and the latest increments stay unwritten.
            if (!_gate.Wait(TimeSpan.FromSeconds(2)))
            {
                return;
            }
            try
            {
                if (_countersDirty)
                {
                    PersistCountersNoLock(DateTimeOffset.UtcNow);
                    _countersDirty = false;
                }
            }
            finally
            {
                _gate.Release();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Policy and counters go to separate files in StorageOptions.DataDirectory, so frequent
    /// counter writes never rewrite the policy file.
    /// </summary>
    private string GetPolicyFilePath() =>
        Path.Combine(_storageOpts.Value.DataDirectory, "transactional-send-policy.json");

    private string GetCountersFilePath() =>
        Path.Combine(_storageOpts.Value.DataDirectory, "transactional-send-counters.json");

    /// <summary>
    /// Warming percent per calendar day: element n-1 applies on warming day n, and days past the
    /// end keep the last value. This ramp reaches 100 on day 27.
    /// </summary>
    public static int[] BuildDefault28DayRamp() =>
        [5, 7, 10, 13, 16, 20, 24, 28, 33, 38, 43, 48, 53, 58, 63, 68, 72, 76, 80, 84, 88, 91, 94, 96, 98, 99, 100, 100];

    /// <summary>
    /// Shorter ramp used by the warming_14d preset; it reaches 100 on day 14.
    /// </summary>
    public static int[] BuildFast14DayRamp() =>
        [10, 15, 22, 30, 38, 46, 55, 64, 72, 80, 86, 92, 96, 100];

    /// <summary>
    /// Four starter categories with priorities 10, 5, 0 and -5. Only "critical" bypasses warming
    /// and rejects when full; the others defer and take 75, 40 and 20 percent of the provider
    /// quota.
    /// </summary>
    public static List<TransactionalCategoryPolicyDto> BuildDefaultCategories() =>
    [
        new TransactionalCategoryPolicyDto(
            "critical",
            "Kritisch / 2FA & Auth",
            10,
            BypassWarming: true,
            MinWarmingHourlyFloor: 1,
            MinWarmingDailyFloor: 1,
            ShareOfProviderQuotaPercent: 100,
            OverflowAction: "Reject429"),
        new TransactionalCategoryPolicyDto(
            "transactional",
            "Transaktional (Auftrag & Rechnung)",
            5,
            BypassWarming: false,
            MinWarmingHourlyFloor: 1,
            MinWarmingDailyFloor: 1,
            ShareOfProviderQuotaPercent: 75,
            OverflowAction: "DeferQueue"),
        new TransactionalCategoryPolicyDto(
            "notification",
            "System-Benachrichtigungen & Hinweise",
            0,
            BypassWarming: false,
            MinWarmingHourlyFloor: 1,
            MinWarmingDailyFloor: 1,
            ShareOfProviderQuotaPercent: 40,
            OverflowAction: "DeferQueue"),
        new TransactionalCategoryPolicyDto(
            "marketing",
            "Marketing, Newsletter & Produkt-Updates",
            -5,
            BypassWarming: false,
            MinWarmingHourlyFloor: 1,
            MinWarmingDailyFloor: 1,
            ShareOfProviderQuotaPercent: 20,
            OverflowAction: "DeferQueue"),
    ];

    /// <summary>
    /// Starter provider rules, each pairing hourly and daily limits with per-category overrides.
    /// The last entry is the wildcard "*" rule; NormalizeStateInPlace appends it via Last() when a
    /// state has no wildcard, so it must stay last.
    /// </summary>
    public static List<TransactionalProviderQuotaDto> BuildDefaultProviders() =>
    [
        new TransactionalProviderQuotaDto(
            "google",
            "Google (Gmail & Googlemail)",
            ["gmail.com", "googlemail.com"],
            HourlyLimit: 1000,
            DailyLimit: 10000,
            CategoryOverrides: new Dictionary<string, CategoryLimitPairDto>(StringComparer.OrdinalIgnoreCase)
            {
                ["critical"] = new(1000, 10000),
                ["transactional"] = new(750, 7500),
                ["notification"] = new(400, 4000),
                ["marketing"] = new(200, 2000),
            },
            Enabled: true),
        new TransactionalProviderQuotaDto(
            "microsoft",
            "Microsoft (Outlook, Hotmail, Live, MSN)",
            ["outlook.com", "outlook.de", "hotmail.com", "hotmail.de", "hotmail.co.uk", "live.com", "live.de", "msn.com"],
            HourlyLimit: 600,
            DailyLimit: 6000,
            CategoryOverrides: new Dictionary<string, CategoryLimitPairDto>(StringComparer.OrdinalIgnoreCase)
            {
                ["critical"] = new(600, 6000),
                ["transactional"] = new(450, 4500),
                ["notification"] = new(240, 2400),
                ["marketing"] = new(100, 1000),
            },
            Enabled: true),
        new TransactionalProviderQuotaDto(
            "yahoo_aol",
            "Yahoo & AOL",
            ["yahoo.com", "yahoo.de", "yahoo.co.uk", "yahoo.fr", "ymail.com", "rocketmail.com", "aol.com", "aol.de", "aim.com"],
            HourlyLimit: 400,
            DailyLimit: 4000,
            CategoryOverrides: new Dictionary<string, CategoryLimitPairDto>(StringComparer.OrdinalIgnoreCase)
            {
                ["critical"] = new(400, 4000),
                ["transactional"] = new(300, 3000),
                ["notification"] = new(150, 1500),
                ["marketing"] = new(80, 800),
            },
            Enabled: true),
        new TransactionalProviderQuotaDto(
            "german_isp",
            "T-Online, GMX & WEB.DE",
            ["t-online.de", "magenta.de", "gmx.de", "gmx.net", "gmx.at", "gmx.ch", "web.de", "mail.de", "freenet.de", "1und1.de"],
            HourlyLimit: 400,
            DailyLimit: 4000,
            CategoryOverrides: new Dictionary<string, CategoryLimitPairDto>(StringComparer.OrdinalIgnoreCase)
            {
                ["critical"] = new(400, 4000),
                ["transactional"] = new(300, 3000),
                ["notification"] = new(150, 1500),
                ["marketing"] = new(80, 800),
            },
            Enabled: true),
        new TransactionalProviderQuotaDto(
            "apple",
            "Apple (iCloud, me.com, mac.com)",
            ["icloud.com", "me.com", "mac.com"],
            HourlyLimit: 400,
            DailyLimit: 4000,
            CategoryOverrides: new Dictionary<string, CategoryLimitPairDto>(StringComparer.OrdinalIgnoreCase)
            {
                ["critical"] = new(400, 4000),
                ["transactional"] = new(300, 3000),
                ["notification"] = new(160, 1600),
                ["marketing"] = new(80, 800),
            },
            Enabled: true),
        new TransactionalProviderQuotaDto(
            "default",
            "Standard pro Einzel-Empfängerdomain (*)",
            ["*"],
            HourlyLimit: 500,
            DailyLimit: 5000,
            CategoryOverrides: new Dictionary<string, CategoryLimitPairDto>(StringComparer.OrdinalIgnoreCase)
            {
                ["critical"] = new(500, 5000),
                ["transactional"] = new(400, 4000),
                ["notification"] = new(200, 2000),
                ["marketing"] = new(100, 1000),
            },
            Enabled: true),
    ];

    /// <summary>
    /// Reads the policy file and then the counters file, each only if present. A read or parse
    /// error is logged once and keeps defaults only for what had not loaded yet, so a bad counters
    /// file still leaves a loaded policy in place.
    /// </summary>
    private void LoadFromDiskIfPresent()
    {
        try
        {
            var policyPath = GetPolicyFilePath();
            if (File.Exists(policyPath))
            {
                var json = File.ReadAllText(policyPath, Encoding.UTF8);
                var loaded = JsonSerializer.Deserialize<PersistedPolicyState>(json, JsonOpts);
                if (loaded is not null)
                {
                    // Loaded state goes through the same normalization as admin updates, filling
                    // empty lists and clamping ranges before it becomes current.
                    NormalizeStateInPlace(loaded);
                    _state = loaded;
                }
            }

            var countersPath = GetCountersFilePath();
            if (File.Exists(countersPath))
            {
                var json = File.ReadAllText(countersPath, Encoding.UTF8);
                var cf = JsonSerializer.Deserialize<PersistedCountersFile>(json, JsonOpts);
                if (cf?.Counters is not null)
                {
                    // Rebuilt with the case-insensitive comparer used for all counter lookups,
                    // then trimmed of day and hour keys past the prune horizon.
                    _counters = new Dictionary<string, int>(cf.Counters, StringComparer.OrdinalIgnoreCase);
                    PruneStaleCountersNoLock(DateTimeOffset.UtcNow);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not load transactional-send-policy/counters; using defaults.");
        }
    }

    /// <summary>
    /// Replaces local policy with the cluster's shared copy. It does nothing outside a cluster or
    /// when the stored value is blank. It neither writes the policy file nor broadcasts, so a sync
    /// does not cause another invalidation; counters are not in the shared value and stay local.
    /// </summary>
    public async Task SyncFromClusterAsync(CancellationToken ct = default)
    {
        if (!_cluster.IsClusterActive)
        {
            return;
        }

        try
        {
            var bytes = await _cluster.GetSharedValueAsync(ClusterKvKey, ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(bytes))
            {
                return;
            }

            // Parsed before taking the gate, so parsing never holds up reservations. A parse error
            // is logged at debug level and the current state stays.
            var loaded = JsonSerializer.Deserialize<PersistedPolicyState>(bytes, JsonOpts);
            if (loaded is null)
            {
                return;
            }

            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                NormalizeStateInPlace(loaded);
                _state = loaded; // atomic by-reference replacement
                // Refreshing the cache here lets GetSnapshot return the new limits at once,
                // instead of serving the old cached snapshot for up to a second.
                CacheSnapshotNoLock(BuildSnapshotNoLock(DateTimeOffset.UtcNow));
            }
            finally
            {
                _gate.Release();
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Cluster transactional send policy sync skipped.");
        }
    }

    /// <summary>
    /// Keys use the 32-digit "N" Guid format, and a blank stored slug counts as no default. Reads
    /// _state without the gate, so it sees whichever state reference is current.
    /// </summary>
    public string? GetApiKeyDefaultCategory(Guid principalId)
    {
        var k = principalId.ToString("N");
        return _state.ApiKeyDefaultCategories.TryGetValue(k, out var slug) && !string.IsNullOrWhiteSpace(slug)
            ? slug
            : null;
    }

    /// <summary>
    /// A blank or null slug removes the principal's default; any other value is normalized first,
    /// so "Marketing!" is stored as "marketing". The change is written to disk and the cluster
    /// before the snapshot cache is refreshed.
    /// </summary>
    public async Task SetApiKeyDefaultCategoryAsync(Guid principalId, string? categorySlug, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var k = principalId.ToString("N");
            if (string.IsNullOrWhiteSpace(categorySlug))
            {
                _state.ApiKeyDefaultCategories.Remove(k);
            }
            else
            {
                _state.ApiKeyDefaultCategories[k] = NormalizeSlug(categorySlug);
            }

            _state.UpdatedAtUtc = DateTimeOffset.UtcNow;
            await PersistPolicyNoLockAsync(ct).ConfigureAwait(false);
            CacheSnapshotNoLock(BuildSnapshotNoLock(DateTimeOffset.UtcNow));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Derives the effective category using following precedence:
    /// 1. Explicitly requested category.
    /// 2. API-Key master default from <see cref="PersistedPolicyState.ApiKeyDefaultCategories"/>.
    /// 3. Fallback to <see cref="PersistedPolicyState.DefaultCategory"/>.
    /// </summary>
    public string ResolveEffectiveCategorySlug(string? requestedCategory, Guid? senderPrincipalId)
    {
        if (!string.IsNullOrWhiteSpace(requestedCategory))
        {
            // Normalization turns "Billing Notice" into "billingnotice", which may match no
            // configured category.
            return NormalizeSlug(requestedCategory);
        }

        if (senderPrincipalId.HasValue)
        {
            var masterDefault = GetApiKeyDefaultCategory(senderPrincipalId.Value);
            if (!string.IsNullOrWhiteSpace(masterDefault))
            {
                return NormalizeSlug(masterDefault);
            }
        }

        // The result is not checked against configured categories; FindCategoryNoLock falls back
        // when no category matches.
        return NormalizeSlug(_state.DefaultCategory);
    }

    /// <summary>
    /// Serves a cached snapshot younger than one second; otherwise it tries the gate without
    /// waiting. A snapshot for an explicit time is always built fresh and never cached, since it
    /// does not describe the present.
    /// </summary>
    public TransactionalSendPolicySnapshotDto GetSnapshot(DateTimeOffset? nowOverride = null)
    {
        if (nowOverride is null)
        {
            var cached = _cachedSnapshot;
            // Example: a snapshot cached at tick 10_000 and read at 10_800 is returned; read at
            // 11_000 it is rebuilt. A null cache, left by a reservation that changed counters,
            // also forces a rebuild.
            if (cached is not null
                && Environment.TickCount64 - Volatile.Read(ref _cachedSnapshotTickMs) < 1_000)
            {
                return cached;
            }
        }

        var effective = nowOverride ?? DateTimeOffset.UtcNow;

        // Try the gate without blocking first.
        if (_gate.Wait(0))
        {
            try
            {
                var snap = BuildSnapshotNoLock(effective);
                if (nowOverride is null)
                {
                    CacheSnapshotNoLock(snap);
                }
                return snap;
            }
            finally
            {
                _gate.Release();
            }
        }

        // Gate held: default polls serve the last cached materialization (possibly
        // marginally stale under contention). An explicit `now` is never cached, so
        // it waits for the gate.
        if (nowOverride is null)
        {
            // Non-null because the constructor seeds it, but it may predate recent reservations.
            return _lastKnownSnapshot!;
        }

        // Waits without a timeout; this is the only blocking path in GetSnapshot.
        _gate.Wait();
        try
        {
            return BuildSnapshotNoLock(effective);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Always waits for the gate and builds a fresh snapshot, unlike GetSnapshot, which may return
    /// a cached or last-known one. Results for the current time also refresh the cache.
    /// </summary>
    public async Task<TransactionalSendPolicySnapshotDto> GetSnapshotAsync(DateTimeOffset? nowOverride = null, CancellationToken ct = default)
    {
        var now = nowOverride ?? DateTimeOffset.UtcNow;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var snap = BuildSnapshotNoLock(now);
            if (nowOverride is null)
            {
                CacheSnapshotNoLock(snap);
            }
            return snap;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Called with _gate held, so these writes never interleave with another cache store.
    /// </summary>
    private void CacheSnapshotNoLock(TransactionalSendPolicySnapshotDto snap)
    {
        _cachedSnapshot = snap;
        // Kept separately so a contended gate can return it instantly.
        _lastKnownSnapshot = snap;
        Volatile.Write(ref _cachedSnapshotTickMs, Environment.TickCount64);
    }

    /// <summary>
    /// Applies a partial update: each null field leaves its setting unchanged and empty collections
    /// are ignored. Values are clamped, lists are de-duplicated and the whole state is normalized.
    /// The state is then written to disk and the cluster and announced on the event bus. The only
    /// return path in this method reports success with no error text.
    /// </summary>
    public async Task<(bool Ok, string? ErrorMessage, TransactionalSendPolicySnapshotDto Snapshot)> UpdatePolicyAsync(
        UpdateTransactionalSendPolicyDto req,
        CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var now = DateTimeOffset.UtcNow;

            if (req.Enabled is { } enabled)
            {
                _state.Enabled = enabled;
            }

            if (req.WarmingEnabled is { } warmingEnabled)
            {
                // The start time is set only on an off-to-on switch with no start recorded, so
                // re-enabling keeps the earlier ramp position.
                var wasOff = !_state.WarmingEnabled;
                _state.WarmingEnabled = warmingEnabled;
                if (wasOff && warmingEnabled && _state.WarmingStartedAtUtc is null)
                {
                    _state.WarmingStartedAtUtc = now;
                }
            }

            // StartAtWarmingDay wins over an explicit start time. Example: day 5 sets the start
            // four days before now, so ComputeWarmingForTimeNoLock yields day 5; 400 is clamped to
            // 365. A value below 1 falls through to WarmingStartedAtUtc.
            if (req.StartAtWarmingDay is { } day && day >= 1)
            {
                var clamped = Math.Clamp(day, 1, 365);
                _state.WarmingStartedAtUtc = now.AddDays(-(clamped - 1));
            }
            else if (req.WarmingStartedAtUtc is { } ws)
            {
                _state.WarmingStartedAtUtc = ws;
            }

            if (req.WarmingDailyRampPercents is { Length: > 0 } ramp)
            {
                // Each entry is clamped to 1..100, so 0 becomes 1 and 150 becomes 100.
                _state.WarmingDailyRampPercents = ramp.Select(v => Math.Clamp(v, 1, 100)).ToArray();
            }

            if (req.MaxDeferHours is { } mdh)
            {
                // Bounds the deferral search to between one hour and 168 hours.
                _state.MaxDeferHours = Math.Clamp(mdh, 1, 168);
            }

            if (req.Categories is { Count: > 0 } cats)
            {
                // Blank slugs are dropped and the rest are sanitized before grouping, so
                // "Critical" and "critical " collapse into one entry and the first occurrence
                // wins.
                _state.Categories = cats
                    .Where(c => !string.IsNullOrWhiteSpace(c.Slug))
                    .Select(SanitizeCategory)
                    .GroupBy(c => c.Slug, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .ToList();
            }

            if (!string.IsNullOrWhiteSpace(req.DefaultCategory))
            {
                // Stored normalized; NormalizeStateInPlace below resets it to the first category's
                // slug if no category carries it.
                _state.DefaultCategory = NormalizeSlug(req.DefaultCategory!);
            }

            if (req.Providers is { Count: > 0 } provs)
            {
                // Same rule as categories: blank ids are dropped, ids are normalized, and the
                // first entry per id, ignoring case, is kept.
                _state.Providers = provs
                    .Where(p => !string.IsNullOrWhiteSpace(p.Id))
                    .Select(SanitizeProvider)
                    .GroupBy(p => p.Id, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .ToList();
            }

            // Also re-sanitizes lists this request left untouched, and appends the wildcard
            // provider if none remains.
            NormalizeStateInPlace(_state);
            _state.UpdatedAtUtc = now;

            // Persisted before the event and the snapshot. A disk failure is only logged, so the
            // in-memory update still stands.
            await PersistPolicyNoLockAsync(ct).ConfigureAwait(false);

            _eventBus.Publish(new MailServerEvent(
                now,
                "TransactionalSendPolicyUpdated",
                $"Transactional Send API policy updated (Enabled={_state.Enabled}, Warming={_state.WarmingEnabled}, Providers={_state.Providers.Count}, Categories={_state.Categories.Count})."));

            var snap = BuildSnapshotNoLock(now);
            CacheSnapshotNoLock(snap);
            return (true, null, snap);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Resets warming for a named preset: "warming_14d", "production" or "production_100"; null or
    /// any other name gives the 28-day ramp. It enables the policy and fills empty category or
    /// provider lists with defaults, keeping non-empty ones.
    /// </summary>
    public async Task<TransactionalSendPolicySnapshotDto> ApplyPresetAsync(string? preset, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var now = DateTimeOffset.UtcNow;
            // Trimmed and lower-cased before matching, so " Warming_14D " selects the 14-day ramp.
            var p = (preset ?? "warming_28d").Trim().ToLowerInvariant();

            _state.Enabled = true;
            if (_state.Categories.Count == 0)
            {
                _state.Categories = BuildDefaultCategories();
            }

            if (_state.Providers.Count == 0)
            {
                _state.Providers = BuildDefaultProviders();
            }

            switch (p)
            {
                case "warming_14d":
                    _state.WarmingEnabled = true;
                    _state.WarmingStartedAtUtc = now;
                    _state.WarmingDailyRampPercents = BuildFast14DayRamp();
                    break;
                case "production_100":
                case "production":
                    // Production presets only switch warming off; the stored start time and ramp
                    // remain for a later re-enable.
                    _state.WarmingEnabled = false;
                    break;
                default:
                    _state.WarmingEnabled = true;
                    _state.WarmingStartedAtUtc = now;
                    _state.WarmingDailyRampPercents = BuildDefault28DayRamp();
                    break;
            }

            NormalizeStateInPlace(_state);
            _state.UpdatedAtUtc = now;

            await PersistPolicyNoLockAsync(ct).ConfigureAwait(false);

            _eventBus.Publish(new MailServerEvent(
                now,
                "TransactionalSendPresetApplied",
                $"Transactional Send API preset '{p}' applied (WarmingEnabled={_state.WarmingEnabled})."));

            var snap = BuildSnapshotNoLock(now);
            CacheSnapshotNoLock(snap);
            return snap;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Null or blank input clears all counters; otherwise it removes keys whose bucket equals the
    /// trimmed argument, given bare or with a provider:/domain: prefix. Removal happens under the
    /// gate, and a copy is written after release; a failed write re-marks the counters dirty.
    /// </summary>
    public async Task<TransactionalSendPolicySnapshotDto> ResetCountersAsync(
        string? providerOrBucketKey,
        CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        TransactionalSendPolicySnapshotDto snap;
        Dictionary<string, int> persistClone;
        try
        {
            if (string.IsNullOrWhiteSpace(providerOrBucketKey))
            {
                _counters.Clear();
            }
            else
            {
                var needle = providerOrBucketKey.Trim();
                // Buckets sit between two pipes, so "foo" removes "d:<day>|provider:foo|*"
                // together with its hourly and per-category keys. Category slugs end a key with no
                // trailing pipe, so they are never matched.
                var toRemove = _counters.Keys
                    .Where(k =>
                        k.Contains("|" + needle + "|", StringComparison.OrdinalIgnoreCase)
                        || k.Contains("|provider:" + needle + "|", StringComparison.OrdinalIgnoreCase)
                        || k.Contains("|domain:" + needle + "|", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                foreach (var k in toRemove)
                {
                    _counters.Remove(k);
                }
            }

            persistClone = new Dictionary<string, int>(_counters, StringComparer.OrdinalIgnoreCase);
            // Cleared because the copy taken above is written below, which leaves a pending
            // background flush nothing to do.
            _countersDirty = false;

            snap = BuildSnapshotNoLock(now);
            CacheSnapshotNoLock(snap);
        }
        finally
        {
            _gate.Release();
        }

        var persisted = await PersistCountersSnapshotAsync(persistClone, now, ct).ConfigureAwait(false);
        if (!persisted)
        {
            _countersDirty = true;
        }
        return snap;
    }

    /// <summary>
    /// Decides, under the gate, how each recipient is released: at once, deferred into a later
    /// hourly window, or not at all. Recipients are grouped by provider bucket, and each group is
    /// placed window by window against four limits: provider and category, hourly and daily. If any
    /// group cannot be fully placed, the call is rejected and no counter changes. Otherwise staged
    /// increments are committed, and the result holds one immediate batch plus per-minute deferred
    /// batches.
    /// </summary>
    public async Task<TransactionalQuotaReservationResult> EvaluateAndReserveAsync(
        IReadOnlyList<string> externalRecipients,
        string? requestedCategory,
        Guid? senderPrincipalId,
        string? overflowModeOverride = null,
        DateTimeOffset? nowOverride = null,
        CancellationToken ct = default)
    {
        var now = nowOverride ?? DateTimeOffset.UtcNow;

        // Distinct, non-blank addresses containing '@'.
        var cleanRecipients = externalRecipients
            .Where(r => !string.IsNullOrWhiteSpace(r) && r.Contains('@'))
            .Select(r => r.Trim().ToLowerInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Resolved inside the gate, so a concurrent policy update cannot replace the
            // categories between resolution and lookup.
            var effectiveSlug = ResolveEffectiveCategorySlug(requestedCategory, senderPrincipalId);
            var category = FindCategoryNoLock(effectiveSlug);
            // Claim order follows the category priority.
            var claimPriority = category.Priority;

            // With the policy off, recipients pass as one pending batch and nothing is counted;
            // with no usable recipient, an empty success is returned.
            if (!_state.Enabled || cleanRecipients.Length == 0)
            {
                var bypass = cleanRecipients.Length == 0
                    ? Array.Empty<TransactionalEnqueueBatch>()
                    : new[] { new TransactionalEnqueueBatch(cleanRecipients, claimPriority, QueueItemStatus.Pending, now, string.Empty) };
                return new TransactionalQuotaReservationResult(
                    true,
                    category.Slug,
                    claimPriority,
                    cleanRecipients.Length,
                    0,
                    null,
                    bypass,
                    Array.Empty<TransactionalProviderAllocationDto>(),
                    null);
            }

            // Prunes at most once per CounterPruneInterval, which keeps the dictionary bounded
            // without scanning it on every call.
            if (now - _lastPruneUtc >= CounterPruneInterval)
            {
                PruneStaleCountersNoLock(now);
                _lastPruneUtc = now;
            }

            // A per-call override takes precedence over the category's own action; both collapse
            // to Reject429 or DeferQueue.
            var overflowAction = NormalizeOverflowAction(
                string.IsNullOrWhiteSpace(overflowModeOverride)
                    ? category.OverflowAction
                    : overflowModeOverride);

            // Stage counter increments in a delta dictionary so any rejection path leaves
            // the persistent counters untouched.
            var stagedDeltas = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Reads combine committed counts with this call's staged deltas. Later hourly windows
            // on the same day therefore see daily counts placed in earlier windows; for example,
            // committed 40 plus staged 10 reads as 50.
            int ReadCounter(string key) =>
                (_counters.TryGetValue(key, out var existing) ? existing : 0)
                + (stagedDeltas.TryGetValue(key, out var pending) ? pending : 0);
            void AddDelta(string key, int add)
            {
                stagedDeltas[key] = (stagedDeltas.TryGetValue(key, out var current) ? current : 0) + add;
            }

            // A matched provider maps to provider:<id>. Hosts that fall to the wildcard rule map
            // to domain:<host>, so each such host gets its own quota.
            var grouped = cleanRecipients
                .Select(rcpt =>
                {
                    var dom = ExtractDomain(rcpt);
                    var (key, provider, display) = MatchProviderRuleNoLock(dom);
                    return new
                    {
                        Recipient = rcpt,
                        Domain = dom,
                        ProviderBucketKey = key,
                        Provider = provider,
                        ProviderLabel = display,
                    };
                })
                .GroupBy(x => x.ProviderBucketKey, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var allocations = new List<TransactionalProviderAllocationDto>(grouped.Count);
            var deferRows = new List<(string Recipient, DateTimeOffset DeferUntilUtc, bool Deferred, string? Reason)>(cleanRecipients.Length);

            foreach (var group in grouped)
            {
                var firstRecipient = group.First();
                var providerRule = firstRecipient.Provider;
                var providerBucket = firstRecipient.ProviderBucketKey;
                var domainKey = firstRecipient.Domain;
                var pairs = group.Select(g => g.Recipient).ToArray();

                // Recipients of a disabled provider rule are released immediately, and are neither
                // counted nor listed in the allocations.
                if (!providerRule.Enabled)
                {
                    deferRows.AddRange(pairs.Select(r => (r, now, false, (string?)null)));

                    continue;
                }

                // Place every recipient that fits the current window ceilings immediately;
                // any surplus defers to the first future hourly window with capacity
                // (<= MaxDeferHours), spaced by the pacing slot. Reject429 allows no deferral.
                var placedCount = 0;
                var immediateCount = 0;
                var deferCount = 0;
                DateTimeOffset? firstDeferredUntil = null;
                TransactionalQuotaRejection? immediateRejection = null;
                // Reject429 allows only window 0, the request instant. DeferQueue may search up to
                // MaxDeferHours further hourly windows; for example, 48 scans offsets 0 through
                // 48.
                var maxHorizonHours = overflowAction == "Reject429" ? 0 : Math.Clamp(_state.MaxDeferHours, 1, 168);

                // Stops once every recipient is placed or the horizon is passed. The
                // daily-exhaustion branch below may advance hourOffset to skip the rest of the
                // day.
                for (var hourOffset = 0; hourOffset <= maxHorizonHours && placedCount < pairs.Length; hourOffset++)
                {
                    // Offset 0 is the request instant; offset n is the top of the current hour
                    // plus n hours, so offset 1 starts at the next full hour.
                    var winT = hourOffset == 0
                        ? now
                        : new DateTimeOffset(now.Year, now.Month, now.Day, now.Hour, 0, 0, TimeSpan.Zero).AddHours(hourOffset);
                    // Warming and limits are evaluated for the window's own time, so a window past
                    // midnight uses the next ramp day's percent.
                    var (winDay, winPct) = ComputeWarmingForTimeNoLock(winT);
                    var (catHourlyCap, catDailyCap, effHourly, effDaily, catWarmedHourly, catWarmedDaily) = ComputeEffectiveLimitsNoLock(providerRule, category, winPct);

                    // Provider totals end in |* and category counts in |<slug>, for both the
                    // window's day and its hour.
                    var winDayKey = $"d:{winT:yyyy-MM-dd}|{providerBucket}";
                    var winHourKey = $"h:{winT:yyyy-MM-ddTHH}|{providerBucket}";
                    var provDayStarKey = winDayKey + "|*";
                    var provHourStarKey = winHourKey + "|*";
                    var catDayKey = winDayKey + "|" + category.Slug;
                    var catHourKey = winHourKey + "|" + category.Slug;

                    var prDay = ReadCounter(provDayStarKey);
                    var prHour = ReadCounter(provHourStarKey);
                    var prCDay = ReadCounter(catDayKey);
                    var prCHour = ReadCounter(catHourKey);

                    // Remaining room per limit, never negative: an effective hourly limit of 100
                    // with 97 used leaves 3.
                    var avHour = Math.Max(0, effHourly - prHour);
                    var avDay = Math.Max(0, effDaily - prDay);
                    var avCatHour = Math.Max(0, catWarmedHourly - prCHour);
                    var avCatDay = Math.Max(0, catWarmedDaily - prCDay);

                    // A window takes only as many recipients as the tightest of the four limits
                    // allows; 3 free on the provider hour but 1 free on the category day gives 1.
                    var slots = Math.Min(Math.Min(avHour, avDay), Math.Min(avCatDay, avCatHour));
                    var remaining = pairs.Length - placedCount;
                    if (slots <= 0)
                    {
                        // Only a full window 0 builds the detailed rejection, reporting the limit
                        // the request hit right now; later full windows are just skipped.
                        if (hourOffset == 0)
                        {
                            // Daily exhaustion is reported before hourly, and within each the
                            // category limit before the provider limit. Example: 0 free on the
                            // provider day and 5 free on the category day gives a daily,
                            // provider-level report against effDaily, with the retry set at the
                            // next midnight.
                            var dailyExceeded = avCatDay <= 0 || avDay <= 0;
                            var categoryExceeded = dailyExceeded ? avCatDay <= 0 : avCatHour <= 0;

                            var usedCount = dailyExceeded ? (categoryExceeded ? prCDay : prDay) : (categoryExceeded ? prCHour : prHour);
                            var limitCount = dailyExceeded ? (categoryExceeded ? catWarmedDaily : effDaily) : (categoryExceeded ? catWarmedHourly : effHourly);
                            var categoryLimitCount = dailyExceeded ? (categoryExceeded ? catDailyCap : providerRule.DailyLimit) : (categoryExceeded ? catHourlyCap : providerRule.HourlyLimit);
                            var nextWindowUtc = dailyExceeded
                                ? new DateTimeOffset(now.Year, now.Month, now.Day, 0, 0, 0, TimeSpan.Zero).AddDays(1)
                                : new DateTimeOffset(now.Year, now.Month, now.Day, now.Hour, 0, 0, TimeSpan.Zero).AddHours(1);
                            // Seconds until the next window, at least 1, with part-seconds rounded
                            // up; at 14:59:30 an hourly limit gives 30.
                            var retryAfterSeconds = Math.Max(1, (int)Math.Ceiling((nextWindowUtc - now).TotalSeconds));

                            var windowLabel = dailyExceeded ? "pro Tag" : "pro Stunde";
                            // The warming detail appears only when the category is actually
                            // warmed.
                            var warmBreakdown = _state.WarmingEnabled && !category.BypassWarming
                                ? $" (Warming-Tag {winDay} · {winPct} % von Ziel {categoryLimitCount})"
                                : string.Empty;

                            immediateRejection = new TransactionalQuotaRejection(
                                category.Slug,
                                providerRule.Id,
                                firstRecipient.ProviderLabel,
                                domainKey,
                                dailyExceeded ? "daily" : "hourly",
                                Used: usedCount,
                                EffectiveLimit: limitCount,
                                TargetLimit: categoryLimitCount,
                                WarmingEnabled: _state.WarmingEnabled && !category.BypassWarming,
                                WarmingDay: winDay,
                                WarmingPercent: winPct,
                                RetryAfterSeconds: retryAfterSeconds,
                                Message:
                                    $"API-Kontingent für '{firstRecipient.ProviderLabel}' in Kategorie '{category.Slug}' ausgeschöpft "
                                    + $"({usedCount}/{limitCount} {windowLabel}{warmBreakdown}).");

                            // Example: at 21:30 the day ends three whole hours after 21:00, so
                            // hourOffset becomes 2 and the loop increment moves to offset 3, the
                            // window starting at 00:00.
                            if (dailyExceeded && maxHorizonHours > 0)
                            {
                                // Skip straight to tomorrow's first hour: the remaining hours of
                                // today have no daily capacity left.
                                var nextDayHour = new DateTimeOffset(now.Year, now.Month, now.Day, 0, 0, 0, TimeSpan.Zero).AddDays(1);
                                var nowHour = new DateTimeOffset(now.Year, now.Month, now.Day, now.Hour, 0, 0, TimeSpan.Zero);
                                var toDayRollHours = Math.Max(1, (int)Math.Round((nextDayHour - nowHour).TotalHours));
                                if (toDayRollHours - 1 > hourOffset)
                                {
                                    hourOffset = toDayRollHours - 1;
                                }
                            }
                        }

                        continue;
                    }

                    // Recipients are placed in list order, so earlier addresses in the trimmed,
                    // de-duplicated list are released first.
                    var placed = Math.Min(remaining, slots);
                    for (var i = 0; i < placed; i++)
                    {
                        var r = pairs[placedCount + i];
                        if (hourOffset == 0)
                        {
                            // Immediate: window-0 ceilings are the effective (warmed) ones.
                            deferRows.Add((r, now, false, (string?)null));
                            immediateCount++;
                        }
                        else
                        {
                            // Deferred onto a future window: evenly spaced
                            // pacing slots across that window (~3400 s usable)
                            // so a backlog is released as a smooth ramp instead
                            // of pouring out the instant the window rolls over.
                            var usedBefore = prCHour + i;
                            // Example: with a category hourly ceiling of 75 and none used,
                            // recipient 0 goes at +0 s, recipient 30 at 30*3300/75 = 1320 s, and
                            // recipient 74 at 3256 s into the window.
                            var denominator = Math.Max(1, catWarmedHourly);
                            var slotSec = Math.Clamp((int)Math.Floor((usedBefore * 3300d) / denominator), 0, 3420);
                            var scheduledUtc = winT.AddSeconds(slotSec);
                            var reasonText =
                                $"API Warming/Quota Pacing ({firstRecipient.ProviderLabel} · {category.Slug})"
                                + $" -> {scheduledUtc:yyyy-MM-dd HH:mm} UTC";
                            deferRows.Add((r, scheduledUtc, true, reasonText));
                            deferCount++;

                            // Tracks the earliest deferred time for this group's allocation row.
                            if (firstDeferredUntil is null || scheduledUtc < firstDeferredUntil.Value)
                            {
                                firstDeferredUntil = scheduledUtc;
                            }
                        }
                    }

                    // Staged rather than committed, so a rejection of a later group discards these
                    // increments.
                    AddDelta(provDayStarKey, placed);
                    AddDelta(provHourStarKey, placed);
                    AddDelta(catDayKey, placed);
                    AddDelta(catHourKey, placed);
                    placedCount += placed;
                }

                // Any unplaced recipient rejects the whole request, including groups that already
                // fitted. Returning before the commit loop drops all staged deltas.
                if (placedCount < pairs.Length)
                {
                    // Fallback rejection details derive from the request time.
                    var (nowWarmingDay, nowWarmingPct) = ComputeWarmingForTimeNoLock(now);

                    var (nowCatHourlyCap, _, _, _, nowCatWarmedHourly, _) = ComputeEffectiveLimitsNoLock(providerRule, category, nowWarmingPct);
                    // When window 0 had some room but later windows ran out, there is no window-0
                    // rejection. A generic hourly rejection is then built from current limits,
                    // with Used equal to the limit and a one-hour retry.
                    var rejection = immediateRejection ?? new TransactionalQuotaRejection(
                        category.Slug,
                        providerRule.Id,
                        firstRecipient.ProviderLabel,
                        domainKey,
                        "hourly",
                        Used: nowCatWarmedHourly,
                        EffectiveLimit: nowCatWarmedHourly,
                        TargetLimit: nowCatHourlyCap,
                        WarmingEnabled: _state.WarmingEnabled && !category.BypassWarming,
                        WarmingDay: nowWarmingDay,
                        WarmingPercent: nowWarmingPct,
                        RetryAfterSeconds: 3600,
                        Message: $"API-Kontingent für '{firstRecipient.ProviderLabel}' in Kategorie '{category.Slug}' erreicht.");

                    _eventBus.Publish(new MailServerEvent(
                        now,
                        "TransactionalQuotaRejected",
                        rejection.Message));

                    return new TransactionalQuotaReservationResult(
                        false,
                        category.Slug,
                        claimPriority,
                        0,
                        0,
                        null,
                        Array.Empty<TransactionalEnqueueBatch>(),
                        Array.Empty<TransactionalProviderAllocationDto>(),
                        rejection);
                }

                // The allocation row compares this hour's and today's category usage, including
                // staged placements, with today's warmed category limits.
                var (_, todayWarmingPct) = ComputeWarmingForTimeNoLock(now);
                var (_, _, _, _, hourLimitAfter, dayLimitAfter) = ComputeEffectiveLimitsNoLock(providerRule, category, todayWarmingPct);

                var dayKeyAfter = $"d:{now:yyyy-MM-dd}|{providerBucket}";
                var hourKeyAfter = $"h:{now:yyyy-MM-ddTHH}|{providerBucket}";

                allocations.Add(new TransactionalProviderAllocationDto(
                    providerRule.Id,
                    firstRecipient.ProviderLabel,
                    providerBucket,
                    category.Slug,
                    immediateCount,
                    deferCount,
                    firstDeferredUntil,
                    ReadCounter(hourKeyAfter + "|" + category.Slug),
                    hourLimitAfter,
                    ReadCounter(dayKeyAfter + "|" + category.Slug),
                    dayLimitAfter));
            }

            // Commit staged increments; the in-memory counters remain authoritative for
            // the running process.
            foreach (var kv in stagedDeltas)
            {
                // Reached only when every group fitted, so either all of a call's increments land
                // or none do.
                _counters[kv.Key] = (_counters.TryGetValue(kv.Key, out var current) ? current : 0) + kv.Value;
            }

            // No deltas exist when every group's provider is disabled; counters and cache are then
            // left alone.
            if (stagedDeltas.Count > 0)
            {
                // No file rewrite here — the background flush task persists
                // the in-memory counters lazily (and on shutdown).
                _countersDirty = true;
                // Invalidate the cached snapshot so the next read recomputes it
                // from the updated counters.
                _cachedSnapshot = null;
            }

            var materializableBatches = new List<TransactionalEnqueueBatch>();

            // Immediate recipients go into one pending batch.
            var immediateRecipients = deferRows
                .Where(x => !x.Deferred)
                .Select(x => x.Recipient)
                .ToArray();
            // Immediate recipients from all groups, including those of disabled providers, share
            // one Pending batch stamped now.
            if (immediateRecipients.Length > 0)
            {
                materializableBatches.Add(new TransactionalEnqueueBatch(
                    immediateRecipients,
                    claimPriority,
                    QueueItemStatus.Pending,
                    now,
                    string.Empty));
            }

            // Deferred: split per scheduled minute so each batch is released when its
            // quota window reopens.
            var deferredByMinute = deferRows
                .Where(x => x.Deferred)
                .GroupBy(x => new DateTimeOffset(
                    x.DeferUntilUtc.Year,
                    x.DeferUntilUtc.Month,
                    x.DeferUntilUtc.Day,
                    x.DeferUntilUtc.Hour,
                    x.DeferUntilUtc.Minute,
                    0,
                    TimeSpan.Zero))
                .OrderBy(g => g.Key);

            // Batches are ordered by minute, and each carries the exact time and reason of its
            // first row.
            foreach (var g in deferredByMinute)
            {
                materializableBatches.Add(new TransactionalEnqueueBatch(
                    g.Select(x => x.Recipient).ToArray(),
                    claimPriority,
                    QueueItemStatus.Deferred,
                    g.First().DeferUntilUtc,
                    g.First().Reason));
            }

            // Counted from deferRows, so recipients of disabled providers count as immediate.
            var pacedCount = deferRows.Count(x => x.Deferred);
            var defaultAllocatedCount = deferRows.Count(x => !x.Deferred);
            var earliestDeferredUtc = pacedCount > 0
                ? deferRows.Where(x => x.Deferred).Min(x => x.DeferUntilUtc)
                : (DateTimeOffset?)null;

            if (pacedCount > 0)
            {
                _eventBus.Publish(new MailServerEvent(
                    now,
                    "TransactionalSendPaced",
                    $"API send in category '{category.Slug}' paced {pacedCount} recipient(s) into future warming window (earliest {earliestDeferredUtc:HH:mm} UTC)."));
            }

            return new TransactionalQuotaReservationResult(
                true,
                category.Slug,
                claimPriority,
                defaultAllocatedCount,
                pacedCount,
                earliestDeferredUtc,
                materializableBatches,
                allocations,
                null);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Builds the read model from current state and counters. It has one row per configured
    /// provider, then up to ten rows for today's busiest wildcard-domain buckets. Each row carries
    /// per-category usage and warmed limits for the current hour and day.
    /// </summary>
    private TransactionalSendPolicySnapshotDto BuildSnapshotNoLock(DateTimeOffset now)
    {
        var (warmingDay, warmPct) = ComputeWarmingForTimeNoLock(now);
        // Percent that applies one day later, shown alongside today's.
        var warmingDayTomorrow = ComputeWarmingForTimeNoLock(now.AddDays(1)).Percent;
        var dayPrefix = $"d:{now:yyyy-MM-dd}|";
        var hourPrefix = $"h:{now:yyyy-MM-ddTHH}|";

        var liveRows = new List<TransactionalProviderLiveStatusDto>(_state.Providers.Count + 4);

        foreach (var provider in _state.Providers)
        {
            // The wildcard rule has no bucket of its own, so its row sums every domain:<host>
            // bucket in the window.
            var isWildcard = IsWildcardDefaultProvider(provider);
            var bucket = isWildcard ? "provider:default" : "provider:" + provider.Id;

            var providerHourCounter = isWildcard
                ? SumDomainBucketsNoLock(hourPrefix, "*")
                : GetCounterNoLock(hourPrefix + bucket + "|*");
            var providerDayCounter = isWildcard
                ? SumDomainBucketsNoLock(dayPrefix, "*")
                : GetCounterNoLock(dayPrefix + bucket + "|*");

            // Provider-level warmed limit: ceil(limit × percent), at least 1; 600 at 13 % gives
            // 78.
            var hourLimit = _state.WarmingEnabled
                ? Math.Max(1, (int)Math.Ceiling(provider.HourlyLimit * (warmPct / 100.0)))
                : provider.HourlyLimit;
            var dayLimit = _state.WarmingEnabled
                ? Math.Max(1, (int)Math.Ceiling(provider.DailyLimit * (warmPct / 100.0)))
                : provider.DailyLimit;

            var categorySlice = new List<TransactionalProviderCategoryUsageDto>(_state.Categories.Count);

            foreach (var cat in _state.Categories)
            {
                var (catHr, catDay, _, _, warmedHr, warmedDay) = ComputeEffectiveLimitsNoLock(provider, cat, warmPct);
                var hrUsed = isWildcard
                    ? SumDomainBucketsNoLock(hourPrefix, cat.Slug)
                    : GetCounterNoLock(hourPrefix + bucket + "|" + cat.Slug);
                var dyUsed = isWildcard
                    ? SumDomainBucketsNoLock(dayPrefix, cat.Slug)
                    : GetCounterNoLock(dayPrefix + bucket + "|" + cat.Slug);

                categorySlice.Add(new TransactionalProviderCategoryUsageDto(
                    cat.Slug,
                    hrUsed,
                    warmedHr,
                    catHr,
                    dyUsed,
                    warmedDay,
                    catDay));
            }

            liveRows.Add(new TransactionalProviderLiveStatusDto(
                bucket,
                provider.Id,
                provider.DisplayName,
                provider.Domains,
                provider.Enabled,
                providerHourCounter,
                hourLimit,
                provider.HourlyLimit,
                providerDayCounter,
                dayLimit,
                provider.DailyLimit,
                categorySlice));
        }

        // Add per-domain rows for the top active recipient domains that fall under the
        // wildcard default provider (`*`).
        var defaultRule = _state.Providers.FirstOrDefault(IsWildcardDefaultProvider);
        if (defaultRule is not null)
        {
            // Ranked by today's provider-wide total per host; keys must start with the day prefix
            // plus domain: and end with |*.
            var topDefaultDomains = _counters
                .Where(kv => kv.Value > 0
                             && kv.Key.StartsWith(dayPrefix + "domain:", StringComparison.OrdinalIgnoreCase)
                             && kv.Key.EndsWith("|*", StringComparison.Ordinal))
                .OrderByDescending(kv => kv.Value)
                .Take(10)
                .ToList();

            foreach (var kv in topDefaultDomains)
            {
                // Takes the bucket between the first two pipes: "d:<day>|domain:<host>|*" yields
                // "domain:<host>" and then the host.
                var firstPipe = kv.Key.IndexOf('|');
                var secondPipe = kv.Key.IndexOf('|', firstPipe + 1);
                if (firstPipe < 0 || secondPipe <= firstPipe)
                {
                    continue;
                }

                var domBucket = kv.Key[(firstPipe + 1)..secondPipe];
                var domainLabel = domBucket["domain:".Length..];

                var hourLimit = _state.WarmingEnabled
                    ? Math.Max(1, (int)Math.Ceiling(defaultRule.HourlyLimit * (warmPct / 100.0)))
                    : defaultRule.HourlyLimit;
                var dayLimit = _state.WarmingEnabled
                    ? Math.Max(1, (int)Math.Ceiling(defaultRule.DailyLimit * (warmPct / 100.0)))
                    : defaultRule.DailyLimit;

                var catSlice = _state.Categories
                    .Select(c =>
                    {
                        var (catHr, catDay, _, _, warmedHr, warmedDay) = ComputeEffectiveLimitsNoLock(defaultRule, c, warmPct);
                        return new TransactionalProviderCategoryUsageDto(
                            c.Slug,
                            GetCounterNoLock(hourPrefix + domBucket + "|" + c.Slug),
                            warmedHr,
                            catHr,
                            GetCounterNoLock(dayPrefix + domBucket + "|" + c.Slug),
                            warmedDay,
                            catDay);
                    })
                    .ToList();

                liveRows.Add(new TransactionalProviderLiveStatusDto(
                    domBucket,
                    "domain:" + domainLabel,
                    "@" + domainLabel,
                    [domainLabel],
                    defaultRule.Enabled,
                    GetCounterNoLock(hourPrefix + domBucket + "|*"),
                    hourLimit,
                    defaultRule.HourlyLimit,
                    kv.Value,
                    dayLimit,
                    defaultRule.DailyLimit,
                    catSlice));
            }
        }

        // Category and provider lists go out as new arrays and the API-key map as a new
        // dictionary, so later edits to state lists do not change an issued snapshot's
        // collections.
        return new TransactionalSendPolicySnapshotDto(
            _state.Enabled,
            _state.WarmingEnabled,
            _state.WarmingStartedAtUtc,
            warmingDay,
            warmPct,
            warmingDayTomorrow,
            _state.WarmingDailyRampPercents,
            _state.MaxDeferHours,
            _state.DefaultCategory,
            _state.Categories.ToArray(),
            _state.Providers.ToArray(),
            liveRows,
            new Dictionary<string, string>(_state.ApiKeyDefaultCategories, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Missing keys count as zero.
    /// </summary>
    private int GetCounterNoLock(string key) =>
        _counters.TryGetValue(key, out var hit) ? hit : 0;

    /// <summary>
    /// Adds up every domain bucket for one window and one column; "*" gives provider-wide totals.
    /// Example: two hosts with 4 and 6 under |* sum to 10.
    /// </summary>
    private int SumDomainBucketsNoLock(string timePrefix, string categoryOrStar)
    {
        var domainPrefix = timePrefix + "domain:";
        var suffixMatch = "|" + categoryOrStar;
        var sum = 0;
        foreach (var kv in _counters)
        {
            if (kv.Key.StartsWith(domainPrefix, StringComparison.OrdinalIgnoreCase)
                && kv.Key.EndsWith(suffixMatch, StringComparison.OrdinalIgnoreCase))
            {
                sum += kv.Value;
            }
        }

        return sum;
    }

    /// <summary>
    /// Maps a time to (warming day, percent); with warming off it returns (1, 100). The day is
    /// floor(days since start) + 1, at least 1, and a missing start counts as day 1. Example: 2.5
    /// days in gives day 3, which is 10 in the default ramp. Day 40 of a 28-entry ramp uses the
    /// last entry.
    /// </summary>
    private (int CalendarDay, int Percent) ComputeWarmingForTimeNoLock(DateTimeOffset atUtc)
    {
        if (!_state.WarmingEnabled)
        {
            return (1, 100);
        }

        var start = _state.WarmingStartedAtUtc ?? atUtc;
        var elapsedDays = (atUtc - start).TotalDays;
        var calendarDay = Math.Max(1, (int)Math.Floor(Math.Max(0, elapsedDays)) + 1);
        var ramp = _state.WarmingDailyRampPercents is { Length: > 0 }
            ? _state.WarmingDailyRampPercents
            : BuildDefault28DayRamp();
        var idx = calendarDay <= ramp.Length ? ramp[calendarDay - 1] : ramp[^1];
        return (calendarDay, Math.Clamp(idx, 1, 100));
    }

    /// <summary>
    /// Returns six limits for one provider and category: the category's hourly and daily targets,
    /// the effective provider ceilings, and the category's warmed ceilings. Reservations check the
    /// last four; snapshots show targets beside warmed values.
    /// </summary>
    private (int hourlyCapArg, int dailyCapArg, int effectiveHour, int effectiveDay, int categoryHour, int categoryDay) ComputeEffectiveLimitsNoLock(
        TransactionalProviderQuotaDto provider,
        TransactionalCategoryPolicyDto category,
        int warmPct)
    {
        var hr = Math.Max(1, provider.HourlyLimit);
        var dy = Math.Max(1, provider.DailyLimit);

        CategoryLimitPairDto? ov = null;
        if (provider.CategoryOverrides is not null)
        {
            foreach (var pair in provider.CategoryOverrides)
            {
                if (string.Equals(pair.Key, category.Slug, StringComparison.OrdinalIgnoreCase))
                {
                    ov = pair.Value;
                    break;
                }
            }
        }

        // Share of the provider limit, rounded up and at least 1: hourly 1000 with share 75 gives
        // 750.
        var shareHour = Math.Max(1, (int)Math.Ceiling(hr * (Math.Clamp(category.ShareOfProviderQuotaPercent, 1, 100) / 100.0)));
        var shareDay = Math.Max(1, (int)Math.Ceiling(dy * (Math.Clamp(category.ShareOfProviderQuotaPercent, 1, 100) / 100.0)));

        // An override replaces the share but is capped at the provider limit, so an override of
        // 1200 on a 1000 provider yields 1000.
        var catHr = ov?.HourlyLimit is > 0 ? Math.Min(hr, ov.HourlyLimit.Value) : shareHour;
        var catDy = ov?.DailyLimit is > 0 ? Math.Min(dy, ov.DailyLimit.Value) : shareDay;

        // No warming reduction applies, so the category gets its full targets. With warming on and
        // the category bypassing it, provider ceilings are the larger of the target and the warmed
        // provider limit. With warming off, or on and the ramp at 100 % for a category that does
        // not bypass it, provider ceilings are the raw limits.
        if (!_state.WarmingEnabled || category.BypassWarming || warmPct >= 100)
        {
            var brHr = _state.WarmingEnabled && category.BypassWarming ? Math.Max(catHr, (int)Math.Ceiling(hr * (warmPct / 100.0))) : hr;
            var brDy = _state.WarmingEnabled && category.BypassWarming ? Math.Max(catDy, (int)Math.Ceiling(dy * (warmPct / 100.0))) : dy;
            return (catHr, catDy, brHr, brDy, catHr, catDy);
        }

        // Example: provider 1000/10000, override 750/7500, ramp at 10 %. The provider is warmed to
        // 100/1000 and the category to 75/750. The effective ceilings are max(100, 75) = 100 and
        // 1000, giving (750, 7500, 100, 1000, 75, 750).
        var frac = Math.Clamp(warmPct, 1, 100) / 100.0;
        var providerWarmedHourly = Math.Max(1, (int)Math.Ceiling(hr * frac));
        var providerWarmedDaily = Math.Max(1, (int)Math.Ceiling(dy * frac));
        var floorHour = Math.Max(1, category.MinWarmingHourlyFloor);
        var floorDay = Math.Max(1, category.MinWarmingDailyFloor);
        // The category floor lifts tiny warmed values but never above the category target.
        var catWarmedHourly = Math.Min(catHr, Math.Max(floorHour, (int)Math.Ceiling(catHr * frac)));
        var catWarmedDaily = Math.Min(catDy, Math.Max(floorDay, (int)Math.Ceiling(catDy * frac)));
        var effHourly = Math.Max(providerWarmedHourly, catWarmedHourly);
        var effDaily = Math.Max(providerWarmedDaily, catWarmedDaily);
        return (catHr, catDy, effHourly, effDaily, catWarmedHourly, catWarmedDaily);
    }

    /// <summary>
    /// Returns the matched provider's display name, or the bare domain when the host falls to the
    /// wildcard rule. It runs without the gate, and an InvalidOperationException during matching
    /// also yields the bare domain.
    /// </summary>
    public string ProviderLabelOf(string recipientDomain)
    {
        var dom = (recipientDomain ?? string.Empty).Trim().ToLowerInvariant();
        try
        {
            var (key, rule, _) = MatchProviderRuleNoLock(dom);
            return key.StartsWith("domain:", StringComparison.Ordinal) ? dom : rule.DisplayName;
        }
        catch (InvalidOperationException)
        {
            return dom;
        }
    }

    /// <summary>
    /// Resolves a domain in three passes: exact host, then *.suffix patterns, then the wildcard
    /// rule. Exact and suffix matches share the provider's bucket, while fallbacks get a per-host
    /// bucket.
    /// </summary>
    private (string Key, TransactionalProviderQuotaDto Rule, string Display) MatchProviderRuleNoLock(string recipientDomain)
    {
        var dom = recipientDomain.Trim().ToLowerInvariant();
        // 1) Exact host match, preferring the narrowest provider (fewest domains).
        foreach (var p in _state.Providers
                     .Where(p => !IsWildcardDefaultProvider(p))
                     .OrderBy(p => p.Domains.Length))
        {
            // Providers with fewer domains are tried first, so if two list the same host, the
            // narrower one claims it.
            foreach (var raw in p.Domains)
            {
                var d = raw.Trim().TrimStart('@').ToLowerInvariant();
                // Wildcard entries are left to the later passes.
                if (d == "*" || d.StartsWith("*.", StringComparison.Ordinal))
                {
                    continue;
                }

                if (string.Equals(dom, d, StringComparison.OrdinalIgnoreCase))
                {
                    return ("provider:" + p.Id.ToLowerInvariant(), p, p.DisplayName);
                }
            }
        }

        // 2) Subdomain match — a `*.parent` pattern matches the parent itself plus any
        // dot-boundary subdomain. Run only after every exact host across providers has
        // missed, so an explicit host always outscores a subdomain wildcard regardless
        // of configuration order.
        foreach (var p in _state.Providers.Where(p => !IsWildcardDefaultProvider(p)))
        {
            foreach (var raw in p.Domains)
            {
                var d = raw.Trim().TrimStart('@').ToLowerInvariant();
                if (!d.StartsWith("*.", StringComparison.Ordinal))
                {
                    continue;
                }

                // Example: "*.a.b" gives the suffix "a.b", which matches "a.b" and "x.a.b" but not
                // "xa.b", because a dot must precede the suffix.
                var suffix = d[2..];
                if (suffix.Length > 0
                    && (string.Equals(dom, suffix, StringComparison.OrdinalIgnoreCase)
                        || dom.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase)))
                {
                    return ("provider:" + p.Id.ToLowerInvariant(), p, p.DisplayName);
                }
            }
        }

        // With no wildcard provider configured, a built-in rule with 500 hourly, 5000 daily and no
        // overrides applies.
        var wildcard = _state.Providers.FirstOrDefault(IsWildcardDefaultProvider)
                       ?? new TransactionalProviderQuotaDto("default", "Standard", ["*"], 500, 5000, null, true);
        var displayDom = $"@{dom} ({wildcard.DisplayName})";
        // The display reads "@<host> (<wildcard display name>)".
        return ("domain:" + dom, wildcard, displayDom);
    }

    /// <summary>
    /// Returns the category with the given slug, else the default category, else the first
    /// configured one, else a built-in transactional category with share 50 and DeferQueue.
    /// </summary>
    private TransactionalCategoryPolicyDto FindCategoryNoLock(string slug)
    {
        var hit = _state.Categories.FirstOrDefault(c => string.Equals(c.Slug, slug, StringComparison.OrdinalIgnoreCase));
        if (hit is not null)
        {
            return hit;
        }

        var def = _state.Categories.FirstOrDefault(c => string.Equals(c.Slug, _state.DefaultCategory, StringComparison.OrdinalIgnoreCase))
                  ?? _state.Categories.FirstOrDefault()
                  ?? new TransactionalCategoryPolicyDto("transactional", "Transaktional", 5, false, 1, 1, 50, "DeferQueue");
        return def;
    }

    /// <summary>
    /// A provider counts as the wildcard rule when its id is "default" or its only domain is "*".
    /// </summary>
    private static bool IsWildcardDefaultProvider(TransactionalProviderQuotaDto p) =>
        string.Equals(p.Id, "default", StringComparison.OrdinalIgnoreCase)
        || (p.Domains.Length == 1 && p.Domains[0].Trim() == "*");

    /// <summary>
    /// Puts any state into the shape the service relies on: a non-empty clamped ramp and a defer
    /// horizon of 1..168, with 48 when unset. It also sanitizes categories and providers, using
    /// defaults for empty lists. It guarantees an existing default category, at least one wildcard
    /// provider and a non-null API-key map. Unlike UpdatePolicyAsync, it does not drop duplicate
    /// slugs or ids.
    /// </summary>
    private static void NormalizeStateInPlace(PersistedPolicyState s)
    {
        s.WarmingDailyRampPercents = s.WarmingDailyRampPercents is { Length: > 0 }
            ? s.WarmingDailyRampPercents.Select(v => Math.Clamp(v, 1, 100)).ToArray()
            : BuildDefault28DayRamp();

        s.MaxDeferHours = Math.Clamp(s.MaxDeferHours <= 0 ? 48 : s.MaxDeferHours, 1, 168);
        s.Categories = s.Categories is { Count: > 0 }
            ? s.Categories.Select(SanitizeCategory).ToList()
            : BuildDefaultCategories();
        s.DefaultCategory = NormalizeSlug(s.DefaultCategory);
        if (!s.Categories.Any(c => string.Equals(c.Slug, s.DefaultCategory, StringComparison.OrdinalIgnoreCase)))
        {
            // Example: DefaultCategory "billing" with no such category becomes the first
            // category's slug.
            s.DefaultCategory = s.Categories[0].Slug;
        }

        s.Providers = s.Providers is { Count: > 0 }
            ? s.Providers.Select(SanitizeProvider).ToList()
            : BuildDefaultProviders();
        if (!s.Providers.Any(IsWildcardDefaultProvider))
        {
            // Relies on the wildcard rule being the last default provider.
            s.Providers.Add(BuildDefaultProviders().Last());
        }

        s.ApiKeyDefaultCategories ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns a new record with a normalized slug and a display name that falls back to the slug.
    /// Priority is clamped to -20..20 and the floors to at least 1. Share becomes 50 when
    /// non-positive and is otherwise clamped to 1..100. The overflow action ends up Reject429 or
    /// DeferQueue.
    /// </summary>
    private static TransactionalCategoryPolicyDto SanitizeCategory(TransactionalCategoryPolicyDto c)
    {
        var slug = NormalizeSlug(c.Slug);
        return new TransactionalCategoryPolicyDto(
            slug,
            string.IsNullOrWhiteSpace(c.DisplayName) ? slug : c.DisplayName.Trim(),
            Math.Clamp(c.Priority, -20, 20),
            c.BypassWarming,
            Math.Clamp(c.MinWarmingHourlyFloor, 1, 100_000),
            Math.Clamp(c.MinWarmingDailyFloor, 1, 1_000_000),
            Math.Clamp(c.ShareOfProviderQuotaPercent <= 0 ? 50 : c.ShareOfProviderQuotaPercent, 1, 100),
            NormalizeOverflowAction(c.OverflowAction));
    }

    private static TransactionalProviderQuotaDto SanitizeProvider(TransactionalProviderQuotaDto p)
    {
        var id = NormalizeProviderId(p.Id);
        // Trimmed, stripped of a leading '@', lower-cased and de-duplicated, so "@Host" and "host"
        // collapse.
        var doms = (p.Domains ?? [])
            .Select(d => (d ?? string.Empty).Trim().TrimStart('@').ToLowerInvariant())
            .Where(d => d.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (doms.Length == 0)
        {
            // An empty list becomes "*" for the default id, otherwise the id itself as the only
            // domain.
            doms = string.Equals(id, "default", StringComparison.OrdinalIgnoreCase) ? ["*"] : [id];
        }

        var hr = Math.Clamp(p.HourlyLimit <= 0 ? 100 : p.HourlyLimit, 1, 10_000_000);
        // Daily never falls below hourly. Examples: 0/0 gives 100/1000, and 500/200 gives 500/500.
        var dy = Math.Max(hr, Math.Clamp(p.DailyLimit <= 0 ? hr * 10 : p.DailyLimit, 1, 50_000_000));
        var overrides = new Dictionary<string, CategoryLimitPairDto>(StringComparer.OrdinalIgnoreCase);
        if (p.CategoryOverrides is not null)
        {
            foreach (var pair in p.CategoryOverrides)
            {
                var key = NormalizeSlug(pair.Key);
                if (string.IsNullOrEmpty(key) || pair.Value is null)
                {
                    continue;
                }

                // Override values are clamped to 1..provider limit, non-positive ones are dropped,
                // and a pair with neither value left is omitted.
                var hOv = pair.Value.HourlyLimit is > 0 ? Math.Clamp(pair.Value.HourlyLimit.Value, 1, hr) : (int?)null;
                var dOv = pair.Value.DailyLimit is > 0 ? Math.Clamp(pair.Value.DailyLimit.Value, 1, dy) : (int?)null;
                if (hOv is not null || dOv is not null)
                {
                    overrides[key] = new CategoryLimitPairDto(hOv, dOv);
                }
            }
        }

        return new TransactionalProviderQuotaDto(
            id,
            string.IsNullOrWhiteSpace(p.DisplayName) ? id : p.DisplayName.Trim(),
            doms,
            hr,
            dy,
            overrides,
            p.Enabled);
    }

    /// <summary>
    /// Keeps only a-z, 0-9, '-' and '_' after lower-casing; blank or fully filtered input becomes
    /// "transactional". Example: " Order Mail! " gives "ordermail".
    /// </summary>
    private static string NormalizeSlug(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "transactional";
        }

        var sb = new StringBuilder(raw.Length);
        foreach (var c in raw.Trim().ToLowerInvariant())
        {
            if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_')
            {
                sb.Append(c);
            }
        }

        return sb.Length > 0 ? sb.ToString() : "transactional";
    }

    /// <summary>
    /// Same filter as NormalizeSlug, but it also keeps '.' and ':' and falls back to "custom".
    /// </summary>
    private static string NormalizeProviderId(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "custom";
        }

        var sb = new StringBuilder(raw.Length);
        foreach (var c in raw.Trim().ToLowerInvariant())
        {
            if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '.' || c == ':' || c == '_')
            {
                sb.Append(c);
            }
        }

        return sb.Length > 0 ? sb.ToString() : "custom";
    }

    /// <summary>
    /// Only Reject429, in any casing, survives; anything else, including null, becomes DeferQueue.
    /// </summary>
    private static string NormalizeOverflowAction(string? raw)
    {
        var act = raw?.Trim() ?? string.Empty;
        return string.Equals(act, "Reject429", StringComparison.OrdinalIgnoreCase)
            ? "Reject429"
            : "DeferQueue";
    }

    private static string ExtractDomain(string email)
    {
        var idx = email.LastIndexOf('@');
        return idx < 0 || idx + 1 >= email.Length ? "unknown" : email[(idx + 1)..].Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Removes day keys older than ten days and hour keys older than 72 hours. The time part is
    /// zero-padded, so ordinal comparison of the text before the first pipe matches chronological
    /// order. Keys exactly at the cutoff stay.
    /// </summary>
    private void PruneStaleCountersNoLock(DateTimeOffset now)
    {
        var minDayStr = $"d:{now.AddDays(-10):yyyy-MM-dd}";
        var minHourStr = $"h:{now.AddHours(-72):yyyy-MM-ddTHH}";
        List<string>? remove = null;
        foreach (var kv in _counters)
        {
            if (kv.Key.StartsWith("d:", StringComparison.Ordinal))
            {
                var pipe = kv.Key.IndexOf('|');
                // pipe > 2 requires a non-empty time part after the prefix; keys without one are
                // kept.
                if (pipe > 2 && string.CompareOrdinal(kv.Key[..pipe], minDayStr) < 0)
                {
                    (remove ??= []).Add(kv.Key);
                }
            }
            else if (kv.Key.StartsWith("h:", StringComparison.Ordinal))
            {
                var pipe = kv.Key.IndexOf('|');
                if (pipe > 2 && string.CompareOrdinal(kv.Key[..pipe], minHourStr) < 0)
                {
                    (remove ??= []).Add(kv.Key);
                }
            }
        }

        if (remove is not null)
        {
            foreach (var k in remove)
            {
                _counters.Remove(k);
            }
        }
    }

    /// <summary>
    /// Writes the policy to a temp file and moves it over the target with overwrite. Serialization
    /// runs before the try, so its errors propagate, while disk errors, including cancellation, are
    /// only logged. In a cluster the same JSON is then stored and an invalidation is broadcast.
    /// </summary>
    private async Task PersistPolicyNoLockAsync(CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(_state, JsonOpts);
        try
        {
            var path = GetPolicyFilePath();
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var tmp = path + ".tmp";
            await File.WriteAllTextAsync(tmp, json, Encoding.UTF8, ct).ConfigureAwait(false);
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not persist transactional-send-policy.json to disk.");
        }

        if (_cluster.IsClusterActive)
        {
            try
            {
                await _cluster.SetSharedValueAsync(ClusterKvKey, json, ct).ConfigureAwait(false);
                // Broadcast after the store, so the shared value is already updated when the
                // invalidation goes out.
                await _cluster.BroadcastInvalidationAsync(ClusterInvalidateScope, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogDebug(ex, "Cluster broadcast for transactional-send-policy skipped.");
            }
        }
    }

    /// <summary>
    /// Writes a caller-owned counter copy asynchronously through a temp file and reports success.
    /// Cancellation and I/O errors return false, so callers re-mark the counters dirty.
    /// </summary>
    private async Task<bool> PersistCountersSnapshotAsync(Dictionary<string, int> countersSnapshot, DateTimeOffset now, CancellationToken ct)
    {
        try
        {
            var path = GetCountersFilePath();
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var tmp = path + ".tmp";
            // Serialize the caller-captured snapshot (not the live dictionary), so
            // concurrent reset/prune mutations under _gate cannot race this write.
            await using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true))
            {
                await JsonSerializer.SerializeAsync(fs, new PersistedCountersFile { Counters = countersSnapshot, UpdatedAtUtc = now }, CompactJsonOpts, ct).ConfigureAwait(false);
                await fs.FlushAsync(ct).ConfigureAwait(false);
            }

            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not persist transactional-send-counters.json asynchronously.");
            return false;
        }
    }

    /// <summary>
    /// Synchronous counterpart used by the shutdown hook. It serializes the live dictionary, so the
    /// caller holds _gate, and errors are only logged.
    /// </summary>
    private void PersistCountersNoLock(DateTimeOffset now)
    {
        try
        {
            var path = GetCountersFilePath();
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var tmp = path + ".tmp";
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096))
            {
                JsonSerializer.Serialize(fs, new PersistedCountersFile { Counters = _counters, UpdatedAtUtc = now }, CompactJsonOpts);
            }

            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not persist transactional-send-counters.json.");
        }
    }

    /// <summary>
    /// Persisted policy shape. Property initializers supply the defaults for a fresh instance:
    /// enabled, warming off, and the starter categories and providers.
    /// </summary>
    private sealed class PersistedPolicyState
    {
        public bool Enabled { get; set; } = true;
        public bool WarmingEnabled { get; set; }

        public DateTimeOffset? WarmingStartedAtUtc { get; set; }

        public int[] WarmingDailyRampPercents { get; set; } = BuildDefault28DayRamp();

        /// <summary>
        /// Hours ahead that deferral may search; normalization replaces non-positive values with
        /// 48.
        /// </summary>
        public int MaxDeferHours { get; set; } = 48;

        public string DefaultCategory { get; set; } = "transactional";

        public List<TransactionalCategoryPolicyDto> Categories { get; set; } = BuildDefaultCategories();

        public List<TransactionalProviderQuotaDto> Providers { get; set; } = BuildDefaultProviders();

        /// <summary>API-key principal id (32-hex, no hyphens) → category slug. Missing keys fall back to DefaultCategory.</summary>
        public Dictionary<string, string> ApiKeyDefaultCategories { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set on each admin change.
        /// </summary>
        public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Counters file shape; the timestamp is the time passed in by the writer.
    /// </summary>
    private sealed class PersistedCountersFile
    {
        public Dictionary<string, int> Counters { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    }
}
