/*
 * Picks the message stream, outbound IP pool and source address for each outgoing message, and
 * enforces monthly send quotas per tenant and per API key across a cluster. Streams, pools, quota
 * rules and usage counters live in one EspStreamsState document held by a ClusterJsonStateStore.
 * That document is loaded at start, changed only through UpdateAsync lambdas, and adopted again
 * whenever the listener reports a newer snapshot. Quota checks run against in-memory counters
 * under a single lock and only mark them dirty; a ten-second background tick writes this node's
 * counters into its own bucket of the shared document and folds the other nodes' buckets back in.
 * Queue items can carry a stream and category hint so that SelectBinding, called at delivery time,
 * can choose a pinned, domain-matched or category-matched pool and then spread sends over its
 * endpoints by weight.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Evribex.Core;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Delivery;
using Evribex.Protocols.Smtp;
using Evribex.Server.Services;
using Evribex.Storage;
using Microsoft.Extensions.Options;

namespace Evribex.Server.Services;

/// <summary>
/// Gerencia message streams, IP Pools e cotas de envio mensais por tenant e API Key (LWE ESP Automation).
/// </summary>
public sealed partial class EspStreamsAndIpPoolService : BackgroundService, IOutboundEndpointSelector
{
    /// <summary>
    /// These two slugs also serve as the only accepted stream kinds, and "transactional" doubles as
    /// the default category of transactional streams.
    /// </summary>
    public const string TransactionalStreamSlug = "transactional";
    public const string BroadcastStreamSlug = "broadcast";

    /// <summary>
    /// Accepts 1 to 64 characters: a letter or digit first, then letters, digits, '_' or '-'.
    /// Callers lowercase the slug before matching, so the IgnoreCase flag never widens what gets
    /// stored.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9][a-z0-9_\-]{0,63}$", RegexOptions.IgnoreCase)]
    private static partial Regex SlugRegex();

    /// <summary>
    /// Single source of truth for configuration and persisted usage. Reads use Current without
    /// locking, and every write goes through UpdateAsync with a lambda that mutates and returns the
    /// document.
    /// </summary>
    private readonly ClusterJsonStateStore<EspStreamsState> _state;
    private readonly IClusterCoordinator _cluster;
    private readonly IMailEventBus _eventBus;
    private readonly WebhookService _webhooks;
    /// <summary>
    /// Optional; UpdateStreamsAsync falls back to it when its caller passes no store.
    /// </summary>
    private readonly IMailStore? _mailStore;
    private readonly ILogger<EspStreamsAndIpPoolService> _logger;
    /// <summary>
    /// Property names are matched case-insensitively when the state document is read back, and it
    /// is written without indentation.
    /// </summary>
    private static readonly JsonSerializerOptions StateJson = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
    };

    /// <summary>
    /// Per-node hints keyed by queue item id. They are neither persisted nor shared, and each one
    /// expires 72 hours after it was last registered.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, QueueStreamHint> _queueItemStreams = new();
    /// <summary>
    /// Tracked separately from the dictionary and changed with Interlocked in step with every
    /// successful add or remove, so the sweep and register paths can check the size cheaply.
    /// </summary>
    private int _queueItemStreamCount;
    /// <summary>
    /// One ever-growing cursor per pool slug, compared case-insensitively, that drives weighted
    /// rotation across the pool's endpoints.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _poolRoundRobin = new(StringComparer.OrdinalIgnoreCase);

    // =========================================================================
    // LIVE MONTHLY COUNTERS (in memory).
    //
    // This node keeps its own counters locally. Every time a usage counter changes, the dirty flag
    // is set and the background loop flushes a per-node snapshot into ESP state data. Counters of
    // the other nodes are summed on this node whenever a state snapshot is adopted.
    // =========================================================================

    private readonly object _quotaSync = new();
    // Counters THIS node observes.
    private readonly Dictionary<string, long> _localNodeUsage = new(StringComparer.OrdinalIgnoreCase);
    // COMBINED usage of every OTHER node, rebuilt from node snapshots received on state sync.
    private readonly Dictionary<string, long> _otherNodesUsage = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Warning keys already fired this month, which ensures each threshold webhook is published
    /// once. The set is only cleared on month rollover and is unioned with the persisted set on
    /// every adoption.
    /// </summary>
    private readonly HashSet<string> _liveWarnings = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// UTC "yyyy-MM" month that every live counter belongs to. When the current month differs, all
    /// counters and warnings are wiped.
    /// </summary>
    private string _liveMonth;
    /// <summary>
    /// Volatile so the timer and StopAsync can test it without taking the lock. It is set under
    /// _quotaSync by every counter change and cleared under the lock by FlushUsageCountersAsync.
    /// </summary>
    private volatile bool _usageDirty;

    public EspStreamsAndIpPoolService(
        IClusterCoordinator cluster,
        IMailEventBus eventBus,
        WebhookService webhooks,
        IOptions<StorageOptions> storage,
        ILogger<EspStreamsAndIpPoolService> logger,
        IMailStore? mailStore = null)
    {
        _cluster = cluster;
        _eventBus = eventBus;
        _webhooks = webhooks;
        _mailStore = mailStore;
        _logger = logger;
        // The document is stored in esp-streams-pools.json under the configured data directory.
        // The two following names and the serializer options are handed to the store together with
        // the cluster coordinator.
        _state = new ClusterJsonStateStore<EspStreamsState>(
            Path.Combine(storage.Value.DataDirectory, "esp-streams-pools.json"),
            "esp:streams-pools:v1",
            "esp_streams_pools",
            cluster,
            logger,
            StateJson);
        // Seeding the month and adopting the constructor-time snapshot lets quota checks that run
        // before ExecuteAsync starts see usage that was already persisted.
        _liveMonth = DateTimeOffset.UtcNow.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        AdoptStateCounters(_state.Current);
    }

    // =========================================================================
    // STARTUP
    // =========================================================================

    public static List<EspMessageStreamDto> BuildDefaultGlobalStreams() =>
    [
        new EspMessageStreamDto
        {
            // Fixed ids make every node build identical defaults, so duplicates do not appear when
            // nodes merge state. Both defaults are global (TenantId null) and pinned to no pool;
            // only Broadcast defaults to the "marketing" category and allows the unsubscribe
            // header.
            Id = Guid.Parse("01950000-0000-7000-8000-000000000001"),
            TenantId = null,
            Slug = TransactionalStreamSlug,
            Name = "Transactional",
            Kind = TransactionalStreamSlug,
            PoolId = null,
            DefaultCategory = TransactionalStreamSlug,
            DefaultTrackOpens = false,
            DefaultTrackClicks = "none",
            AllowUnsubscribeHeader = false,
            Description = "Default message stream for critical, transactional and system notification emails.",
            Enabled = true,
        },
        new EspMessageStreamDto
        {
            Id = Guid.Parse("01950000-0000-7000-8000-000000000002"),
            TenantId = null,
            Slug = BroadcastStreamSlug,
            Name = "Broadcast",
            Kind = BroadcastStreamSlug,
            PoolId = null,
            DefaultCategory = "marketing",
            DefaultTrackOpens = false,
            DefaultTrackClicks = "none",
            AllowUnsubscribeHeader = true,
            Description = "Message stream for newsletters, product announcements and marketing campaigns.",
            Enabled = true,
        },
    ];

    /// <summary>
    /// Order matters here: load the cluster copy, add any missing defaults, adopt counters, then
    /// run the change listener and the maintenance timer side by side until shutdown.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Loading the cluster copy first means defaults are only added when they are missing
            // cluster-wide, not just in the local file.
            await _state.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            await EnsureDefaultStreamsInMemoryAsync(stoppingToken).ConfigureAwait(false);
            // The cluster load may have replaced the snapshot adopted in the constructor, so
            // counters are rebuilt from the fresh one.
            AdoptStateCounters(_state.Current);

            // Every snapshot the listener applies triggers a counter adoption, which is how other
            // nodes' usage and fired warnings reach this node between flushes.
            var listen = _state.ListenAsync(_eventBus, stoppingToken, () => AdoptStateCounters(_state.Current));
            var periodic = RunPeriodicMaintenanceAsync(stoppingToken);
            await Task.WhenAll(listen, periodic).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // OK on shutdown.
        }
        catch (Exception ex)
        {
            // Faults are logged rather than rethrown, so a failure in the listener or the timer
            // does not propagate to the host.
            _logger.LogWarning(ex, "EspStreamsAndIpPoolService background loop stopped unexpectedly.");
        }
    }

    /// <summary>Flush live counters on a clean shutdown so the last interval is not lost.</summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Runs before base.StopAsync cancels the loop, so any reservations made since the last
        // ten-second tick are still written. Errors are swallowed so that shutdown continues.
        if (_usageDirty)
        {
            try { await FlushUsageCountersAsync(cancellationToken).ConfigureAwait(false); }
            catch { /* best effort during shutdown */ }
        }
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
    }

    // =========================================================================
    // PERIODIC MAINTENANCE (hint sweep + live counter flush)
    // =========================================================================

    private async Task RunPeriodicMaintenanceAsync(CancellationToken ct)
    {
        // Ten seconds bounds how stale this node's persisted usage can be, and therefore how long
        // other nodes count it as lower than it is.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
        {
            try
            {
                // Expired hints are swept on every tick, even when no counters changed.
                SweepExpiredQueueItemHints();
                if (_usageDirty)
                    await FlushUsageCountersAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed tick is logged at debug level and the loop keeps running; only
                // cancellation leaves the loop.
                _logger.LogDebug(ex, "ESP streams/quotas maintenance tick failed.");
            }
        }
    }

    /// <summary>
    /// Fast path: if both global defaults already exist, the state is left untouched and no cluster
    /// write happens.
    /// </summary>
    private async Task EnsureDefaultStreamsInMemoryAsync(CancellationToken ct)
    {
        var snap = _state.Current;
        if (snap.Streams.Any(s => s.TenantId is null && s.Slug.Equals(TransactionalStreamSlug, StringComparison.OrdinalIgnoreCase)) &&
            snap.Streams.Any(s => s.TenantId is null && s.Slug.Equals(BroadcastStreamSlug, StringComparison.OrdinalIgnoreCase)))
            return;

        try
        {
            // If the write fails it is only logged; ResolveStream and TryFindExplicitStream still
            // fall back to the built-in defaults for these two slugs.
            await _state.UpdateAsync(s =>
            {
                EnsureGlobalDefaults(s.Streams);
                return s;
            }, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Could not persist default global ESP streams.");
        }
    }

    /// <summary>
    /// Adds only the global defaults that are missing by slug. Existing globals keep their edits,
    /// including Enabled = false. For example, a list holding only an edited global "broadcast"
    /// gains just the default "transactional".
    /// </summary>
    private static void EnsureGlobalDefaults(List<EspMessageStreamDto> streams)
    {
        foreach (var def in BuildDefaultGlobalStreams())
        {
            var exists = streams.Any(x => x.TenantId is null && x.Slug.Equals(def.Slug, StringComparison.OrdinalIgnoreCase));
            if (!exists)
                streams.Add(def);
        }
    }

    // =========================================================================
    // CLUSTER USAGE ACCESSORS
    // =========================================================================

    private string CurrentNodeBucketId
        => string.IsNullOrWhiteSpace(_cluster.NodeId) ? "node-local" : _cluster.NodeId.Trim();

    /// <summary>
    /// Snapshot of the effective cluster monthly usage (sum of local + others) per counter key.
    /// </summary>
    private long GetClusterUsageNoLock(string scopeKey)
        => _localNodeUsage.GetValueOrDefault(scopeKey) + _otherNodesUsage.GetValueOrDefault(scopeKey);

    /// <summary>
    /// Called after the local state store adopts a fresh snapshot (initial load, gossip, or event).
    /// Rebuilds counters from the node usage map and cluster-wide warnings.
    /// </summary>
    private void AdoptStateCounters(EspStreamsState snap)
    {
        // Rebuilds the live counters from a snapshot: roll the month over if needed, skip
        // snapshots from another month, take this node's own bucket by maximum, and sum all other
        // buckets.
        var nowMonth = DateTimeOffset.UtcNow.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        var myNode = CurrentNodeBucketId;

        lock (_quotaSync)
        {
            // On a month change all live state is dropped before anything from the snapshot is
            // applied.
            if (!string.Equals(_liveMonth, nowMonth, StringComparison.Ordinal))
            {
                _liveMonth = nowMonth;
                _localNodeUsage.Clear();
                _otherNodesUsage.Clear();
                _liveWarnings.Clear();
            }

            // A snapshot still labelled with a different month contributes no counters and no
            // warnings.
            if (!string.Equals(snap.UsageMonth, _liveMonth, StringComparison.Ordinal))
                return;

            // Per-node buckets take precedence; the flat MonthlyUsage map is only consulted when
            // no bucket exists.
            if (snap.MonthlyUsageByNode is { Count: > 0 })
            {
                // Other nodes' totals are rebuilt from scratch on each adoption, so adopting the
                // same snapshot twice does not double them.
                _otherNodesUsage.Clear();
                foreach (var (nodeId, counters) in snap.MonthlyUsageByNode)
                {
                    if (counters is null) continue;
                    // This node's own bucket is merged by maximum. After a restart, a persisted
                    // 100 restores the count; while running, a local 120 that is not yet flushed
                    // is not lowered back to a persisted 100.
                    if (nodeId.Equals(myNode, StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (var (key, remote) in counters)
                        {
                            if (!_localNodeUsage.TryGetValue(key, out var local) || remote > local)
                                _localNodeUsage[key] = remote;
                        }
                        continue;
                    }
                    foreach (var (key, val) in counters)
                    {
                        // Zero and negative values in other nodes' buckets are skipped.
                        if (val <= 0) continue;
                        _otherNodesUsage[key] = _otherNodesUsage.GetValueOrDefault(key) + val;
                    }
                }
            }
            else if (snap.MonthlyUsage is { Count: > 0 })
            {
                // Legacy layout without node buckets: the flat map is treated as this node's own
                // usage and merged by maximum, the same way.
                foreach (var (key, remote) in snap.MonthlyUsage)
                {
                    if (!_localNodeUsage.TryGetValue(key, out var local) || remote > local)
                        _localNodeUsage[key] = remote;
                }
            }

            // Warnings are only ever added here, so a warning fired by any node suppresses the
            // same warning on this node.
            foreach (var warn in snap.FiredQuotaWarnings)
                _liveWarnings.Add(warn);
        }
    }

    /// <summary>
    /// Flush this node's live monthly counters into ESP state data.
    /// </summary>
    private async Task FlushUsageCountersAsync(CancellationToken ct)
    {
        // Copies are taken under the lock and the write happens outside it, because UpdateAsync is
        // awaited and the lock cannot be held across an await.
        string monthCopy; Dictionary<string, long> localCopy; HashSet<string> warnCopy;
        var myNode = CurrentNodeBucketId;
        lock (_quotaSync)
        {
            // StopAsync and the timer can both reach this point, so the flag is checked again
            // under the lock and only one caller proceeds to write.
            if (!_usageDirty) return;
            _usageDirty = false;
            monthCopy = _liveMonth;
            localCopy = new Dictionary<string, long>(_localNodeUsage, StringComparer.OrdinalIgnoreCase);
            warnCopy = new HashSet<string>(_liveWarnings, StringComparer.OrdinalIgnoreCase);
        }

        // Persist this node's map; MonthlyUsage aggregates ALL nodes for correct cluster state.
        var snap = await _state.UpdateAsync(s =>
        {
            // The stored document belongs to another month, so its usage, buckets and warnings are
            // discarded before this node's counters are written.
            if (!string.Equals(s.UsageMonth, monthCopy, StringComparison.Ordinal))
            {
                s.UsageMonth = monthCopy;
                s.MonthlyUsage.Clear();
                s.MonthlyUsageByNode.Clear();
                s.FiredQuotaWarnings.Clear();
            }
            // Guards against a document whose node map was deserialized as null.
            s.MonthlyUsageByNode ??= new Dictionary<string, Dictionary<string, long>>(StringComparer.OrdinalIgnoreCase);
            // Migration step: when only the flat map exists, it becomes this node's bucket, so
            // that usage is kept rather than lost on the first flush.
            if (s.MonthlyUsageByNode.Count == 0 && s.MonthlyUsage.Count > 0)
                s.MonthlyUsageByNode[myNode] = new Dictionary<string, long>(s.MonthlyUsage, StringComparer.OrdinalIgnoreCase);

            if (!s.MonthlyUsageByNode.TryGetValue(myNode, out var mine) || mine is null)
            {
                mine = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                s.MonthlyUsageByNode[myNode] = mine;
            }
            // This node's values overwrite the matching keys in its bucket; keys absent from the
            // local copy keep their stored values.
            foreach (var (k, v) in localCopy)
                mine[k] = v;

            // MonthlyUsage is recomputed as the sum of positive values across all buckets. For
            // example, node A holding 40 and node B holding 25 for one key store 65.
            var combined = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (var nodeCounters in s.MonthlyUsageByNode.Values)
            {
                if (nodeCounters is null) continue;
                foreach (var (k, v) in nodeCounters)
                {
                    if (v > 0)
                        combined[k] = combined.GetValueOrDefault(k) + v;
                }
            }
            s.MonthlyUsage = combined;

            foreach (var w in warnCopy)
                s.FiredQuotaWarnings.Add(w);
            return s;
        }, ct).ConfigureAwait(false);

        // Adopting the written document pulls in the other nodes' buckets that the update just
        // read.
        AdoptStateCounters(snap);
    }

    // =========================================================================
    // HINTS (queue item id -> stream/category/tenant) — in memory, per-node.
    // =========================================================================

    private void SweepExpiredQueueItemHints()
    {
        // Cheap exit when no hints are registered.
        if (Volatile.Read(ref _queueItemStreamCount) == 0) return;
        var now = DateTimeOffset.UtcNow;
        foreach (var kv in _queueItemStreams)
        {
            var meta = kv.Value;
            // Only expired entries are removed. TryRemove succeeds once per key, so the counter is
            // decremented once even if another thread removes the same hint.
            if (meta.ExpiresAtUtc <= now && _queueItemStreams.TryRemove(kv.Key, out meta))
                Interlocked.Decrement(ref _queueItemStreamCount);
        }
        var current = Volatile.Read(ref _queueItemStreamCount);
        // After expiry, a map above 100,000 entries is trimmed to 80,000 by dropping the
        // soonest-expiring first. For example, 100,500 entries lose 20,500.
        if (current > 100_000)
        {
            foreach (var kv in _queueItemStreams.OrderBy(x => x.Value.ExpiresAtUtc).Take(current - 80_000))
            {
                if (_queueItemStreams.TryRemove(kv.Key, out _))
                    Interlocked.Decrement(ref _queueItemStreamCount);
            }
        }
    }

    /// <summary>
    /// Called before a queue item is delivered, so SelectBinding can later recover its stream,
    /// category and tenant from the item id alone. An empty id is ignored.
    /// </summary>
    public void RegisterQueueItemStream(Guid queueItemId, string? streamSlug, string? category, Guid? tenantId = null)
    {
        if (queueItemId == Guid.Empty) return;
        // Sweeps inline above 120,000 entries, so the map stays bounded even if registrations
        // outpace the ten-second timer.
        if (Volatile.Read(ref _queueItemStreamCount) > 120_000)
            SweepExpiredQueueItemHints();
        // Slug and category are trimmed and lowercased, and blank values become null so that
        // SelectBinding treats them as absent.
        var meta = new QueueStreamHint(
            tenantId,
            string.IsNullOrWhiteSpace(streamSlug) ? null : streamSlug.Trim().ToLowerInvariant(),
            string.IsNullOrWhiteSpace(category) ? null : category.Trim().ToLowerInvariant(),
            DateTimeOffset.UtcNow.AddHours(72));
        // Registering the same id again replaces the hint and refreshes its 72-hour expiry without
        // counting it twice.
        if (_queueItemStreams.TryAdd(queueItemId, meta))
            Interlocked.Increment(ref _queueItemStreamCount);
        else
            _queueItemStreams[queueItemId] = meta;
    }

    // =========================================================================
    // RESOLUTION
    // =========================================================================

    public EspMessageStreamDto ResolveStream(Guid? tenantId, string? requestedStreamSlug, string? requestedCategory)
    {
        // Resolution order: the caller's enabled stream with the requested slug, then an enabled
        // global with that slug, then the "outbound" alias, then a fallback chosen from the
        // category. The method never returns null.
        var snap = _state.Current;
        if (!string.IsNullOrWhiteSpace(requestedStreamSlug))
        {
            var cleanSlug = requestedStreamSlug.Trim().ToLowerInvariant();
            var perTenant = tenantId is { } tid
                ? snap.Streams.FirstOrDefault(s => s.Enabled && s.TenantId == tid && s.Slug.Equals(cleanSlug, StringComparison.OrdinalIgnoreCase))
                : null;
            if (perTenant is not null)
                return perTenant;
            var global = snap.Streams.FirstOrDefault(s => s.Enabled && s.TenantId is null && s.Slug.Equals(cleanSlug, StringComparison.OrdinalIgnoreCase));
            if (global is not null)
                return global;

            // "outbound" is an alias for the transactional stream, used only when no enabled
            // stream is actually named "outbound".
            if (cleanSlug == "outbound")
                return ResolveStream(tenantId, TransactionalStreamSlug, requestedCategory);
        }

        // Only the category "marketing" selects the broadcast fallback; any other category, or
        // none, selects transactional.
        var cat = (requestedCategory ?? string.Empty).Trim().ToLowerInvariant();
        var fallbackSlug = cat == "marketing" ? BroadcastStreamSlug : TransactionalStreamSlug;

        if (tenantId is { } tid2)
        {
            // A tenant's own stream with the fallback slug wins over the global one.
            var perTenant = snap.Streams.FirstOrDefault(s => s.Enabled && s.TenantId == tid2 && s.Slug.Equals(fallbackSlug, StringComparison.OrdinalIgnoreCase));
            if (perTenant is not null)
                return perTenant;
        }

        var fallback = snap.Streams.FirstOrDefault(s => s.Enabled && s.TenantId is null && s.Slug.Equals(fallbackSlug, StringComparison.OrdinalIgnoreCase));
        if (fallback is not null)
            return fallback;

        // Last resort when the global default is disabled or missing: a fresh built-in default.
        // For example, a disabled global "broadcast" still yields a broadcast stream for a
        // marketing send.
        return BuildDefaultGlobalStreams().First(s => s.Slug == fallbackSlug);
    }

    /// <summary>
    /// Unlike ResolveStream, this has no category fallback: an unknown slug returns false, while
    /// "outbound" maps to transactional.
    /// </summary>
    public bool TryFindExplicitStream(Guid? tenantId, string? streamSlug, out EspMessageStreamDto? stream)
    {
        stream = null;
        if (string.IsNullOrWhiteSpace(streamSlug)) return false;
        var clean = streamSlug.Trim().ToLowerInvariant();
        if (clean == "outbound")
            clean = TransactionalStreamSlug;

        var snap = _state.Current;
        var perTenant = tenantId is { } tid
            ? snap.Streams.FirstOrDefault(s => s.Enabled && s.TenantId == tid && s.Slug.Equals(clean, StringComparison.OrdinalIgnoreCase))
            : null;
        stream = perTenant ?? snap.Streams.FirstOrDefault(s => s.Enabled && s.TenantId is null && s.Slug.Equals(clean, StringComparison.OrdinalIgnoreCase));

        // The two standard slugs always resolve, using the built-in default when no enabled stream
        // exists.
        if (stream is null && (clean == TransactionalStreamSlug || clean == BroadcastStreamSlug))
        {
            stream = BuildDefaultGlobalStreams().First(s => s.Slug == clean);
        }
        return stream is not null;
    }

    /// <summary>
    /// Used to check a pool pinned by a stream. A tenant-owned pool only serves that tenant, and a
    /// domain-restricted pool only serves senders whose domain matches one of its patterns.
    /// </summary>
    private static bool IsPoolAllowedForSend(EspIpPoolDto pool, Guid? effectiveTenantId, string senderDomain)
    {
        if (pool.TenantId is { } pt
            && (effectiveTenantId is null || pt != effectiveTenantId.Value))
            return false;

        // A sender with no parsable domain can never use a domain-restricted pool.
        if (pool.SenderDomains is { Count: > 0 }
            && (senderDomain.Length == 0
                || !pool.SenderDomains.Any(pat => !string.IsNullOrWhiteSpace(pat)
                    && OutboundMxDeliveryService.WildcardMatch(pat.Trim().ToLowerInvariant(), senderDomain))))
            return false;

        return true;
    }

    /// <summary>
    /// A pattern counts as owned if it matches one of the tenant's domains, or if it is "*.x" and
    /// the tenant owns x itself. An empty pattern or a bare "*" is never owned.
    /// </summary>
    private static bool PoolDomainPatternOwnedByTenant(string pattern, IReadOnlySet<string> tenantDomains)
    {
        var clean = pattern.Trim().ToLowerInvariant();
        if (clean.Length == 0 || clean == "*")
            return false;

        foreach (var dom in tenantDomains)
        {
            if (OutboundMxDeliveryService.WildcardMatch(clean, dom))
                return true;
            if (clean.StartsWith("*.", StringComparison.Ordinal)
                && dom.Equals(clean[2..], StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// A tenant-owned pool is visible only to its owner. A shared pool with no sender domains is
    /// visible to everyone. A shared domain-restricted pool is visible only when every one of its
    /// patterns is owned by the tenant's domains; with no domains known, it is hidden.
    /// </summary>
    internal static bool IsPoolAccessibleToTenant(EspIpPoolDto pool, Guid tenantId, IReadOnlySet<string>? tenantDomains)
    {
        if (pool.TenantId is { } pt)
            return pt == tenantId;

        if (pool.SenderDomains is not { Count: > 0 })
            return true;

        if (tenantDomains is null || tenantDomains.Count == 0)
            return false;

        return pool.SenderDomains.All(pat => PoolDomainPatternOwnedByTenant(pat, tenantDomains));
    }

    /// <summary>
    /// Returns the source IP, HELO host, pool slug and stream slug for one delivery. Tiers are
    /// tried in order: the pool pinned by the resolved stream, then the first domain-matched pool,
    /// then a category-only pool. An unset IP means the caller sends with its default address.
    /// </summary>
    public OutboundIpBinding SelectBinding(Guid? tenantId, string? senderAddress, string? destDomain, Guid? queueItemId = null)
    {
        string? streamSlug = null;
        string? category = null;
        Guid? effectiveTenantId = tenantId;

        // The hint supplies stream and category; its tenant is used only when the caller passed
        // none.
        if (queueItemId is { } qid && _queueItemStreams.TryGetValue(qid, out var queueMeta))
        {
            streamSlug = queueMeta.StreamSlug;
            category = queueMeta.Category;
            effectiveTenantId ??= queueMeta.TenantId;
        }

        var snap = _state.Current;
        // With no pools configured there is nothing to bind, but the hinted stream slug is still
        // reported.
        if (snap.Pools.Count == 0)
            return new OutboundIpBinding(null, null, null, streamSlug);

        // The sender domain is the text after the last '@' of the bare address, lowercased. An
        // address with no '@', or one that starts or ends with '@', gives an empty domain and
        // disables domain matching.
        var senderBare = MailDeliveryPipeline.WithoutVerpTag(
            MailDeliveryPipeline.ExtractBareEmail(senderAddress ?? string.Empty));
        var at = senderBare.LastIndexOf('@');
        var senderDomain = at > 0 && at < senderBare.Length - 1
            ? senderBare[(at + 1)..].ToLowerInvariant()
            : string.Empty;

        EspIpPoolDto? selected = null;

        // The stream tier only runs when a stream or category is known from the hint, so sends
        // without a hint skip pinned pools entirely.
        if (!string.IsNullOrWhiteSpace(streamSlug) || !string.IsNullOrWhiteSpace(category))
        {
            var stream = ResolveStream(effectiveTenantId, streamSlug, category);
            // Missing values are filled from the resolved stream; for example, a hint with only
            // category "marketing" ends up reporting stream slug "broadcast".
            streamSlug ??= stream.Slug;
            category ??= stream.DefaultCategory;

            // The pin may name a pool by id or slug. A disabled pool, or one the sender may not
            // use, is ignored and selection falls through to the other tiers.
            if (!string.IsNullOrWhiteSpace(stream.PoolId))
            {
                var pid = stream.PoolId!.Trim();
                var pinned = snap.Pools.FirstOrDefault(p =>
                    p.Enabled
                    && (p.Id.Equals(pid, StringComparison.OrdinalIgnoreCase)
                        || p.Slug.Equals(pid, StringComparison.OrdinalIgnoreCase)));
                if (pinned is not null && IsPoolAllowedForSend(pinned, effectiveTenantId, senderDomain))
                    selected = pinned;
            }
        }

        if (selected is null)
        {
            if (senderDomain.Length > 0)
            {
                // First match in stored pool order. A pool with categories accepts only a send
                // with a matching category; a pool without categories accepts any send from a
                // matching domain.
                selected = snap.Pools
                    .Where(p =>
                        p.Enabled
                        && (p.TenantId is null || (effectiveTenantId is not null && p.TenantId == effectiveTenantId))
                        && p.SenderDomains is { Count: > 0 }
                        && p.SenderDomains.Any(pat => !string.IsNullOrWhiteSpace(pat) && OutboundMxDeliveryService.WildcardMatch(pat.Trim().ToLowerInvariant(), senderDomain))
                        && (p.Categories is not { Count: > 0 } || (!string.IsNullOrWhiteSpace(category) && p.Categories.Any(c => c.Equals(category, StringComparison.OrdinalIgnoreCase)))))
                    .FirstOrDefault();
            }

            if (selected is null && !string.IsNullOrWhiteSpace(category))
            {
                // Only pools without domain restrictions are considered here. Tenant-owned pools
                // sort ahead of shared ones, and the ordering keeps stored order within each
                // group.
                selected = snap.Pools
                    .Where(p =>
                        p.Enabled
                        && (p.TenantId is null || (effectiveTenantId is not null && p.TenantId == effectiveTenantId))
                        && (p.SenderDomains is not { Count: > 0 })
                        && p.Categories is { Count: > 0 } && p.Categories.Any(c => c.Equals(category, StringComparison.OrdinalIgnoreCase)))
                    .OrderByDescending(p => p.TenantId is not null)
                    .FirstOrDefault();
            }
        }

        if (selected is null)
            return new OutboundIpBinding(null, null, null, streamSlug);

        // Endpoints that are disabled or whose address, with brackets removed, does not parse as
        // an IP are skipped.
        var endpoints = selected.Endpoints
            .Where(e => e.Enabled && !string.IsNullOrWhiteSpace(e.IpAddress) && IPAddress.TryParse(e.IpAddress.Trim().Trim('[', ']'), out _))
            .ToArray();
        // A chosen pool with no usable endpoint still reports its slug, but no IP or HELO host.
        if (endpoints.Length == 0)
            return new OutboundIpBinding(null, null, selected.Slug, streamSlug);
        if (endpoints.Length == 1)
        {
            var only = endpoints[0];
            return new OutboundIpBinding(
                only.IpAddress.Trim().Trim('[', ']'),
                string.IsNullOrWhiteSpace(only.HeloHost) ? null : only.HeloHost.Trim(),
                selected.Slug,
                streamSlug);
        }

        // Weighted rotation: each weight is clamped to 1–1000 and the cursor picks a slot in the
        // total. With weights 3 and 1 (total 4), cursors 0, 1 and 2 pick the first endpoint, 3
        // picks the second, and 4 starts over.
        var totalWeight = 0L;
        foreach (var endpoint in endpoints)
            totalWeight += Math.Clamp(endpoint.Weight, 1, 1000);
        // A new slug starts at 0; each later call adds one. The cursor is shared by every send
        // through the pool, whatever endpoints are currently enabled.
        var cursor = _poolRoundRobin.AddOrUpdate(selected.Slug, 0L, (_, prev) => prev + 1L);
        // Unsigned modulo keeps the slot in the range 0 to totalWeight − 1.
        var slot = (long)((ulong)cursor % (ulong)Math.Max(1L, totalWeight));
        long acc = 0;
        EspIpPoolEndpointDto chosen = endpoints[0];
        foreach (var endpoint in endpoints)
        {
            acc += Math.Clamp(endpoint.Weight, 1, 1000);
            if (slot < acc)
            {
                chosen = endpoint;
                break;
            }
        }

        return new OutboundIpBinding(
            chosen.IpAddress.Trim().Trim('[', ']'),
            string.IsNullOrWhiteSpace(chosen.HeloHost) ? null : chosen.HeloHost.Trim(),
            selected.Slug,
            streamSlug);
    }

    // =========================================================================
    // QUOTAS
    // =========================================================================

    public long? GetTenantMonthlyLimit(Guid tenantId)
    {
        // Rules are keyed by the id in "N" hex form. A stored limit of zero or less is reported as
        // no limit.
        if (!_state.Current.TenantQuotas.TryGetValue(tenantId.ToString("N"), out var rule))
            return null;
        return rule.MonthlyLimit > 0 ? rule.MonthlyLimit : null;
    }

    public long? GetApiKeyMonthlyLimit(Guid apiKeyId)
    {
        if (!_state.Current.ApiKeyQuotas.TryGetValue(apiKeyId.ToString("N"), out var rule))
            return null;
        return rule.MonthlyLimit > 0 ? rule.MonthlyLimit : null;
    }

    /// <summary>
    /// Checks the API key limit first, then the tenant limit, against live cluster usage, and
    /// reserves recipientCount on both counters only when neither would be exceeded. Threshold
    /// warnings are decided under the lock and published as webhooks after it is released.
    /// </summary>
    public async Task<MonthlyQuotaCheckResult> CheckAndReserveMonthlyQuotaAsync(Guid tenantId, Guid? apiKeyId, int recipientCount, CancellationToken ct = default)
    {
        // A non-positive count is always allowed and reserves nothing.
        if (recipientCount <= 0)
            return new MonthlyQuotaCheckResult(true, 0, 0, 0, null);

        var snap = _state.Current;
        var tenantHex = tenantId.ToString("N");
        // Guid.Empty is treated the same as having no API key.
        var apiHex = apiKeyId is { } kid && kid != Guid.Empty ? kid.ToString("N") : null;

        snap.TenantQuotas.TryGetValue(tenantHex, out var tenantRule);
        EspMonthlyQuotaRuleDto? keyRule = null;
        if (apiHex is not null) snap.ApiKeyQuotas.TryGetValue(apiHex, out keyRule);

        var tenantLimited = tenantRule is { MonthlyLimit: > 0 };
        var keyLimited = keyRule is { MonthlyLimit: > 0 };
        var now = DateTimeOffset.UtcNow;
        var monthKey = now.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        var nextMonthStart = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, TimeSpan.Zero).AddMonths(1);
        // Seconds until the next UTC month begins, with a minimum of 60; thirty seconds before the
        // month ends still gives 60.
        var retrySeconds = Math.Max(60, (int)Math.Ceiling((nextMonthStart - now).TotalSeconds));

        // Counter keys embed the month, so usage from different months can never share a key.
        var tenantKey = $"t:{monthKey}:{tenantId:N}";
        var keyKey = apiHex is not null ? $"k:{monthKey}:{apiHex}" : null;
        List<(string Key, string Scope, Guid? ApiKeyId, long Current, long Limit, int Percent)>? warningsToFire = null;

        MonthlyQuotaCheckResult outcome;

        lock (_quotaSync)
        {
            // Rollover inside the check clears stale counters, and marks them dirty so the next
            // flush moves the stored month forward too.
            if (!string.Equals(_liveMonth, monthKey, StringComparison.Ordinal))
            {
                _liveMonth = monthKey;
                _localNodeUsage.Clear();
                _otherNodesUsage.Clear();
                _liveWarnings.Clear();
                _usageDirty = true;
            }

            var tenantUsed = GetClusterUsageNoLock(tenantKey);
            var keyUsed = keyKey is not null ? GetClusterUsageNoLock(keyKey) : 0L;

            // Reaching the limit exactly is allowed: with limit 100 and 95 used, 5 recipients pass
            // and 6 are rejected. A rejection reserves nothing and fires the 100% warning once.
            if (keyLimited && keyUsed + recipientCount > keyRule!.MonthlyLimit)
            {
                var warnKey = $"k:{monthKey}:{apiHex}:100";
                if (_liveWarnings.Add(warnKey))
                {
                    _usageDirty = true;
                    warningsToFire ??= [];
                    warningsToFire.Add((warnKey, "apiKey", apiKeyId, keyUsed, keyRule.MonthlyLimit, 100));
                }
                outcome = new MonthlyQuotaCheckResult(false, retrySeconds, keyUsed, keyRule.MonthlyLimit, "apiKey");
            }
            else if (tenantLimited && tenantUsed + recipientCount > tenantRule!.MonthlyLimit)
            {
                var warnKey = $"t:{monthKey}:{tenantHex}:100";
                if (_liveWarnings.Add(warnKey))
                {
                    _usageDirty = true;
                    warningsToFire ??= [];
                    warningsToFire.Add((warnKey, "tenant", apiKeyId, tenantUsed, tenantRule.MonthlyLimit, 100));
                }
                outcome = new MonthlyQuotaCheckResult(false, retrySeconds, tenantUsed, tenantRule.MonthlyLimit, "tenant");
            }
            else
            {
                // The reservation lands in the local counters only; other nodes see it after the
                // next flush and their adoption of it.
                _localNodeUsage[tenantKey] = _localNodeUsage.GetValueOrDefault(tenantKey) + recipientCount;
                var tenantAfter = tenantUsed + recipientCount;
                var keyAfter = keyUsed;
                if (keyKey is not null)
                {
                    _localNodeUsage[keyKey] = _localNodeUsage.GetValueOrDefault(keyKey) + recipientCount;
                    keyAfter = keyUsed + recipientCount;
                }
                _usageDirty = true;

                if (tenantLimited)
                {
                    // Warn percent defaults to 80 and is clamped to 50–99. The test uses integer
                    // math: with limit 1000 at 80%, it fires once usage after reservation reaches
                    // 800.
                    var warnPct = Math.Clamp(tenantRule!.WarnAtPercent <= 0 ? 80 : tenantRule.WarnAtPercent, 50, 99);
                    if (tenantAfter * 100 >= tenantRule.MonthlyLimit * warnPct)
                    {
                        var wk = $"t:{monthKey}:{tenantHex}:{warnPct}";
                        if (_liveWarnings.Add(wk))
                        {
                            warningsToFire ??= [];
                            warningsToFire.Add((wk, "tenant", apiKeyId, tenantAfter, tenantRule.MonthlyLimit, warnPct));
                        }
                    }
                    // Landing exactly on the limit also fires the 100% warning, separate from the
                    // percentage warning.
                    if (tenantAfter >= tenantRule.MonthlyLimit)
                    {
                        var wk = $"t:{monthKey}:{tenantHex}:100";
                        if (_liveWarnings.Add(wk))
                        {
                            warningsToFire ??= [];
                            warningsToFire.Add((wk, "tenant", apiKeyId, tenantAfter, tenantRule.MonthlyLimit, 100));
                        }
                    }
                }
                if (keyLimited)
                {
                    var warnPct = Math.Clamp(keyRule!.WarnAtPercent <= 0 ? 80 : keyRule.WarnAtPercent, 50, 99);
                    if (keyAfter * 100 >= keyRule.MonthlyLimit * warnPct)
                    {
                        var wk = $"k:{monthKey}:{apiHex}:{warnPct}";
                        if (_liveWarnings.Add(wk))
                        {
                            warningsToFire ??= [];
                            warningsToFire.Add((wk, "apiKey", apiKeyId, keyAfter, keyRule.MonthlyLimit, warnPct));
                        }
                    }
                    if (keyAfter >= keyRule.MonthlyLimit)
                    {
                        var wk = $"k:{monthKey}:{apiHex}:100";
                        if (_liveWarnings.Add(wk))
                        {
                            warningsToFire ??= [];
                            warningsToFire.Add((wk, "apiKey", apiKeyId, keyAfter, keyRule.MonthlyLimit, 100));
                        }
                    }
                }

                // The response reports API key numbers when a key limit applies, otherwise tenant
                // numbers; the limit is 0 when neither is limited.
                var currentForResponse = keyLimited ? keyAfter : tenantAfter;
                var limitForResponse = keyLimited ? keyRule!.MonthlyLimit : tenantLimited ? tenantRule!.MonthlyLimit : 0;
                outcome = new MonthlyQuotaCheckResult(true, 0, currentForResponse, limitForResponse, null);
            }
        }

        // Publishing happens outside the lock because it is awaited. A publish failure is logged
        // and does not change the quota decision.
        if (warningsToFire is { Count: > 0 })
        {
            foreach (var w in warningsToFire)
            {
                try
                {
                    var data = new
                    {
                        scope = w.Scope,
                        tenantId,
                        apiKeyId = w.ApiKeyId,
                        monthKey,
                        current = w.Current,
                        limit = w.Limit,
                        percent = w.Limit > 0 ? Math.Round(w.Current * 100.0 / w.Limit, 1) : 100.0,
                        thresholdPercent = w.Percent,
                        resetAtUtc = nextMonthStart,
                    };
                    // The event id is built from the warning key, so each threshold of each month
                    // maps to one id.
                    await _webhooks.PublishAsync(
                        new WebhookEvent(
                            WebhookService.EventId("quota.warning|" + w.Key),
                            "quota.warning", now, tenantId, Array.Empty<Guid>(), data, w.ApiKeyId),
                        ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Could not enqueue quota.warning webhook for tenant {TenantId}.", tenantId);
                }
            }
        }
        return outcome;
    }

    /// <summary>
    /// Returns reserved units to this node's counters only, never below zero. Nothing happens if
    /// the month has changed since the reservation or if the key has no local counter.
    /// </summary>
    public void RefundMonthlyQuota(Guid tenantId, Guid? apiKeyId, int count)
    {
        if (count <= 0) return;
        var monthKey = DateTimeOffset.UtcNow.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        var tenantHex = tenantId.ToString("N");
        var tenantKey = $"t:{monthKey}:{tenantHex}";
        var apiHex = apiKeyId is { } kid && kid != Guid.Empty ? kid.ToString("N") : null;
        var keyKey = apiHex is not null ? $"k:{monthKey}:{apiHex}" : null;

        lock (_quotaSync)
        {
            if (!string.Equals(_liveMonth, monthKey, StringComparison.Ordinal))
                return;
            if (_localNodeUsage.TryGetValue(tenantKey, out var t))
                _localNodeUsage[tenantKey] = Math.Max(0, t - count);
            if (keyKey is not null && _localNodeUsage.TryGetValue(keyKey, out var k))
                _localNodeUsage[keyKey] = Math.Max(0, k - count);
            _usageDirty = true;
        }
    }

    // =========================================================================
    // ADMIN UPDATE PAYLOADS
    // =========================================================================

    public async Task SetApiKeyMonthlyQuotaAsync(Guid apiKeyId, Guid tenantId, long monthlyLimit, int warnAtPercent, CancellationToken ct)
    {
        // Stores or removes a single key rule; unlike UpdateMonthlyQuotasAsync, this does not
        // check the limit against the tenant's limit. Warn percent defaults to 80 and is clamped
        // to 50–99.
        var keyHex = apiKeyId.ToString("N");
        var cleanWarn = Math.Clamp(warnAtPercent <= 0 ? 80 : warnAtPercent, 50, 99);

        await _state.UpdateAsync(s =>
        {
            if (monthlyLimit <= 0)
                s.ApiKeyQuotas.Remove(keyHex);
            else
            {
                s.ApiKeyQuotas[keyHex] = new EspMonthlyQuotaRuleDto
                {
                    TenantId = tenantId,
                    ApiKeyId = apiKeyId,
                    MonthlyLimit = monthlyLimit,
                    WarnAtPercent = cleanWarn,
                    UpdatedAtUtc = DateTimeOffset.UtcNow,
                };
            }
            return s;
        }, ct).ConfigureAwait(false);
    }

    public async Task<object> GetAdminSnapshotAsync(Principal admin, IMailStore mailStore, CancellationToken ct = default)
    {
        IReadOnlySet<string>? callerTenantDomains = null;
        // Only tenant admins need their active domains, which decide which shared
        // domain-restricted pools they may see.
        if (!AdminRoles.IsServerAdmin(admin))
        {
            var domains = await mailStore.ListDomainsAsync(admin.TenantId, ct).ConfigureAwait(false);
            callerTenantDomains = domains
                .Where(d => d.IsActive)
                .Select(d => d.Name.Trim().ToLowerInvariant())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        return GetAdminSnapshot(admin, callerTenantDomains);
    }

    public object GetAdminSnapshot(Principal admin, IReadOnlyCollection<string>? callerTenantDomains = null)
    {
        var isServerAdmin = AdminRoles.IsServerAdmin(admin);
        var snap = _state.Current;
        // Live usage is included only when the in-memory month matches the current month;
        // otherwise every count reads zero.
        var monthKey = DateTimeOffset.UtcNow.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        var usageSnap = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        lock (_quotaSync)
        {
            if (string.Equals(_liveMonth, monthKey, StringComparison.Ordinal))
            {
                foreach (var (k, v) in _localNodeUsage)
                    usageSnap[k] = v;
                foreach (var (k, v) in _otherNodesUsage)
                    usageSnap[k] = usageSnap.GetValueOrDefault(k) + v;
            }
        }

        // Server admins see every stream; others see global streams and their own tenant's.
        // Globals are listed first, then each group is sorted by slug.
        var streams = snap.Streams
            .Where(s => isServerAdmin || s.TenantId is null || s.TenantId == admin.TenantId)
            .OrderBy(s => s.TenantId is not null).ThenBy(s => s.Slug, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var domainSet = callerTenantDomains is not null
            ? new HashSet<string>(callerTenantDomains, StringComparer.OrdinalIgnoreCase)
            : null;
        // Server admins receive full pool records, including endpoint addresses. Tenant admins get
        // a projection that exposes only the number of enabled endpoints.
        object pools = isServerAdmin
            ? snap.Pools
            : snap.Pools.Where(p => IsPoolAccessibleToTenant(p, admin.TenantId, domainSet))
                .Select(p => new
                {
                    p.Id,
                    p.TenantId,
                    p.Slug,
                    p.Name,
                    p.Enabled,
                    Endpoints = p.Endpoints.Count(e => e.Enabled),
                    SenderDomains = p.SenderDomains,
                    Categories = p.Categories,
                })
                .ToList();
        // Each quota is paired with this month's combined live count from all nodes.
        var quotas = snap.TenantQuotas.Values
            .Where(q => q.TenantId is not null && (isServerAdmin || q.TenantId == admin.TenantId))
            .Select(q =>
            {
                var key = $"t:{monthKey}:{q.TenantId!.Value:N}";
                var current = usageSnap.GetValueOrDefault(key);
                return new
                {
                    tenantId = q.TenantId,
                    monthlyLimit = q.MonthlyLimit,
                    warnAtPercent = q.WarnAtPercent,
                    currentMonthCount = current,
                    updatedAtUtc = q.UpdatedAtUtc,
                };
            })
            .ToList();
        var keyQuotas = snap.ApiKeyQuotas.Values
            .Where(q => q.ApiKeyId is not null && (isServerAdmin || q.TenantId == admin.TenantId))
            .Select(q =>
            {
                var key = $"k:{monthKey}:{q.ApiKeyId!.Value:N}";
                var current = usageSnap.GetValueOrDefault(key);
                return new
                {
                    apiKeyId = q.ApiKeyId,
                    tenantId = q.TenantId,
                    monthlyLimit = q.MonthlyLimit,
                    warnAtPercent = q.WarnAtPercent,
                    currentMonthCount = current,
                    updatedAtUtc = q.UpdatedAtUtc,
                };
            })
            .ToList();
        return new
        {
            monthKey,
            tenantId = admin.TenantId,
            currentTenantMonthCount = usageSnap.GetValueOrDefault($"t:{monthKey}:{admin.TenantId:N}"),
            streams,
            pools,
            tenantQuotas = quotas,
            apiKeyQuotas = keyQuotas,
        };
    }

    /// <summary>
    /// Validates and normalizes every incoming stream before anything is written, so one bad item
    /// rejects the whole request with an error code and no change.
    /// </summary>
    public async Task<(bool Success, string? ErrorCode, string? ErrorMessage)> UpdateStreamsAsync(Principal admin, UpdateEspStreamsRequestDto req, CancellationToken ct, IMailStore? mailStore = null)
    {
        var isServerAdmin = AdminRoles.IsServerAdmin(admin);
        // A "streams" list replaces a scope; a lone "stream" is an upsert that leaves other
        // streams alone.
        var incoming = req.Streams is { Count: > 0 }
            ? req.Streams
            : req.Stream is { } single
                ? [single]
                : null;
        if (incoming is null || incoming.Count == 0)
            return (false, "EMPTY_STREAMS", "At least one message stream definition is required.");
        if (incoming.Count > 100)
            return (false, "TOO_MANY_STREAMS", "At most 100 message streams can be updated at once.");

        HashSet<string>? callerTenantDomains = null;
        if (!isServerAdmin)
        {
            // Domains are only loaded when a tenant admin references a pool, since they matter
            // only for the pool access check.
            var hasPoolRef = incoming.Any(x => !string.IsNullOrWhiteSpace(x.PoolId));
            if (hasPoolRef)
            {
                // Without any store the domain set is empty, so only pools owned by the tenant, or
                // shared pools without domain restrictions, pass the access check.
                var store = mailStore ?? _mailStore;
                if (store is not null)
                {
                    var domains = await store.ListDomainsAsync(admin.TenantId, ct).ConfigureAwait(false);
                    callerTenantDomains = domains
                        .Where(d => d.IsActive)
                        .Select(d => d.Name.Trim().ToLowerInvariant())
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                }
                else
                    callerTenantDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        var pools = _state.Current.Pools;
        var normalizedList = new List<EspMessageStreamDto>(incoming.Count);
        foreach (var s in incoming)
        {
            // The slug is normalized before validation, so " Promo " is stored as "promo".
            var cleanSlug = (s.Slug ?? string.Empty).Trim().ToLowerInvariant();
            if (!SlugRegex().IsMatch(cleanSlug))
                return (false, "INVALID_STREAM_SLUG", $"Invalid stream slug '{s.Slug}': use 1-64 lowercase letters, digits, '-' or '_'.");

            // A missing kind defaults to transactional; anything other than the two standard kinds
            // is rejected.
            var kind = (s.Kind ?? TransactionalStreamSlug).Trim().ToLowerInvariant();
            if (kind != TransactionalStreamSlug && kind != BroadcastStreamSlug)
                return (false, "INVALID_STREAM_KIND", $"Stream '{cleanSlug}': kind must be 'transactional' or 'broadcast'.");

            var trackClicksMode = NormalizeTrackClicksMode(s.DefaultTrackClicks);
            // Without an explicit category, broadcast streams default to "marketing" and
            // transactional ones to "transactional".
            var defaultCategory = !string.IsNullOrWhiteSpace(s.DefaultCategory)
                ? s.DefaultCategory!.Trim().ToLowerInvariant()
                : kind == BroadcastStreamSlug ? "marketing" : TransactionalStreamSlug;

            // Server admins may target any tenant, or global scope when both tenant ids are null;
            // tenant admins always write into their own tenant.
            var effectiveTenantId = isServerAdmin
                ? (s.TenantId ?? req.TenantId)
                : admin.TenantId;

            if (!isServerAdmin && s.TenantId is not null && s.TenantId != admin.TenantId)
                return (false, "FORBIDDEN_TENANT", "Tenant administrators can only manage streams of their own tenant.");

            string? poolId = string.IsNullOrWhiteSpace(s.PoolId) ? null : s.PoolId!.Trim();
            // Pool references are only checked for tenant admins; a server admin may name any pool
            // id or slug, even one that does not exist yet.
            if (!isServerAdmin && poolId is not null)
            {
                var pool = pools.FirstOrDefault(p =>
                    p.Id.Equals(poolId, StringComparison.OrdinalIgnoreCase)
                    || p.Slug.Equals(poolId, StringComparison.OrdinalIgnoreCase));
                if (pool is null)
                    return (false, "POOL_NOT_FOUND", $"Outbound IP pool '{poolId}' does not exist.");
                if (!IsPoolAccessibleToTenant(pool, admin.TenantId, callerTenantDomains))
                    return (false, "FORBIDDEN_POOL", "You may only bind streams to shared IP pools or pools owned by your tenant.");
            }

            // An empty id gets a new version 7 GUID. The name is cut to 80 characters and falls
            // back to the slug; the description is cut to 240.
            normalizedList.Add(new EspMessageStreamDto
            {
                Id = s.Id == Guid.Empty ? Guid.CreateVersion7() : s.Id,
                TenantId = effectiveTenantId,
                Slug = cleanSlug,
                Name = string.IsNullOrWhiteSpace(s.Name) ? cleanSlug : s.Name.Trim()[..Math.Min(s.Name.Trim().Length, 80)],
                Kind = kind,
                PoolId = poolId,
                DefaultCategory = defaultCategory,
                DefaultTrackOpens = s.DefaultTrackOpens,
                DefaultTrackClicks = trackClicksMode,
                AllowUnsubscribeHeader = s.AllowUnsubscribeHeader,
                Description = (s.Description ?? string.Empty).Trim()[..Math.Min((s.Description ?? string.Empty).Trim().Length, 240)],
                Enabled = s.Enabled,
                UpdatedAtUtc = DateTimeOffset.UtcNow,
            });
        }

        // Replacement only applies when the "streams" list was sent.
        var replaceScope = req.Streams is not null;
        var scopedTenant = isServerAdmin ? req.TenantId : admin.TenantId;

        string? errCode = null;
        string? errMsg = null;
        await _state.UpdateAsync(s =>
        {
            foreach (var item in normalizedList)
            {
                // A stream id already owned by a different tenant stops the update before any
                // stream is removed or added, and the error is returned after the call completes.
                var conflict = s.Streams.Any(x => x.Id == item.Id && x.TenantId != item.TenantId);
                if (conflict)
                {
                    errCode = "STREAM_ID_CONFLICT";
                    errMsg = "Stream ID is already in use by another tenant.";
                    return s;
                }
            }
            if (replaceScope)
            {
                // The global list is replaced only when a server admin sends no request tenant and
                // every item is global. Otherwise the scoped tenant's streams are replaced; with
                // no scoped tenant, nothing is removed beforehand.
                if (isServerAdmin && req.TenantId is null && incoming.All(x => x.TenantId is null))
                {
                    s.Streams.RemoveAll(x => x.TenantId is null);
                }
                else if (scopedTenant is { } tid)
                {
                    s.Streams.RemoveAll(x => x.TenantId == tid);
                }
            }
            foreach (var item in normalizedList)
            {
                // Upsert by tenant and slug: any stream in the same scope with the same slug is
                // replaced by the new item.
                s.Streams.RemoveAll(x => x.TenantId == item.TenantId
                                         && x.Slug.Equals(item.Slug, StringComparison.OrdinalIgnoreCase));
                s.Streams.Add(item);
            }
            // The global defaults are put back afterwards, so replacing the global list can never
            // drop them.
            EnsureGlobalDefaults(s.Streams);
            return s;
        }, ct).ConfigureAwait(false);

        return errCode is not null
            ? (false, errCode, errMsg)
            : (true, null, null);
    }

    /// <summary>
    /// Replaces or upserts outbound IP pools after validating every pool and endpoint. It performs
    /// no role checks itself.
    /// </summary>
    public async Task<(bool Success, string? ErrorCode, string? ErrorMessage)> UpdatePoolsAsync(UpdateEspPoolsRequestDto req, CancellationToken ct)
    {
        var incoming = req.Pools is { Count: > 0 }
            ? req.Pools
            : req.Pool is { } single
                ? [single]
                : null;
        // A request needs either a non-empty "pools" list or a single "pool"; an empty list is
        // treated as neither.
        if (incoming is null)
            return (false, "INVALID_POOLS", "Provide 'pools' array or 'pool' object.");
        if (incoming.Count > 100)
            return (false, "TOO_MANY_POOLS", "At most 100 outbound IP pools are supported.");

        var normalizedPools = new List<EspIpPoolDto>(incoming.Count);
        var globalSlugs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in incoming)
        {
            var slug = (p.Slug ?? string.Empty).Trim().ToLowerInvariant();
            if (!SlugRegex().IsMatch(slug))
                return (false, "INVALID_POOL_SLUG", $"Invalid pool slug '{p.Slug}': use 1-64 lowercase letters, digits, '-' or '_'.");
            // Duplicate slugs within one request are rejected; clashes with stored pools are
            // resolved later by the upsert.
            if (!globalSlugs.Add(slug))
                return (false, "DUPLICATE_POOL_SLUG", $"Duplicate pool slug '{slug}'.");

            var endpoints = new List<EspIpPoolEndpointDto>();
            foreach (var e in p.Endpoints ?? [])
            {
                var ip = (e.IpAddress ?? string.Empty).Trim().Trim('[', ']');
                if (!IPAddress.TryParse(ip, out var parsed) || parsed.Equals(IPAddress.Any) || parsed.Equals(IPAddress.IPv6Any))
                    return (false, "INVALID_POOL_IP", $"Pool '{slug}': '{e.IpAddress}' is not a valid concrete source IP address.");
                var helo = string.IsNullOrWhiteSpace(e.HeloHost) ? null : e.HeloHost.Trim();
                // A HELO host may be at most 253 characters and must contain no whitespace or
                // control characters.
                if (helo is not null
                    && (helo.Length > 253 || helo.Any(c => char.IsWhiteSpace(c) || char.IsControl(c))))
                    return (false, "INVALID_HELO_HOST", $"Pool '{slug}': HELO hostname '{helo}' is invalid.");

                endpoints.Add(new EspIpPoolEndpointDto
                {
                    IpAddress = parsed.ToString(),
                    HeloHost = helo,
                    Weight = Math.Clamp(e.Weight <= 0 ? 1 : e.Weight, 1, 1000),
                    Enabled = e.Enabled,
                });
            }

            // Without an id, the pool gets "pool_" plus its slug, which SelectBinding and stream
            // pins can then match by either value.
            var cleanId = !string.IsNullOrWhiteSpace(p.Id) ? p.Id!.Trim() : $"pool_{slug}";
            normalizedPools.Add(new EspIpPoolDto
            {
                Id = cleanId,
                TenantId = p.TenantId is { } tid && tid != Guid.Empty ? tid : null,
                Slug = slug,
                Name = !string.IsNullOrWhiteSpace(p.Name) ? p.Name!.Trim()[..Math.Min(p.Name!.Trim().Length, 80)] : slug,
                Endpoints = endpoints,
                SenderDomains = [.. (p.SenderDomains ?? []).Select(d => (d ?? string.Empty).Trim().ToLowerInvariant())
                    .Where(d => d.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)],
                Categories = [.. (p.Categories ?? []).Select(c => (c ?? string.Empty).Trim().ToLowerInvariant())
                    .Where(c => c.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)],
                Enabled = p.Enabled,
                UpdatedAtUtc = DateTimeOffset.UtcNow,
            });
        }

        // A "pools" list replaces every pool; a single "pool" is upserted.
        var replaceAll = req.Pools is not null;
        await _state.UpdateAsync(s =>
        {
            if (replaceAll)
                s.Pools = normalizedPools;
            else
            {
                foreach (var np in normalizedPools)
                {
                    // The upsert removes any stored pool that shares the new pool's slug or its id
                    // before adding it.
                    s.Pools.RemoveAll(x =>
                        x.Slug.Equals(np.Slug, StringComparison.OrdinalIgnoreCase)
                        || x.Id.Equals(np.Id, StringComparison.OrdinalIgnoreCase));
                    s.Pools.Add(np);
                }
            }

            return s;
        }, ct).ConfigureAwait(false);
        return (true, null, null);
    }

    /// <summary>
    /// Applies tenant and API key quota rules in one write after validating all of them. The status
    /// code in the result distinguishes 400, 403 and 404 failures.
    /// </summary>
    public async Task<(bool Success, int StatusCode, string? ErrorCode, string? ErrorMessage)> UpdateMonthlyQuotasAsync(
        Principal admin,
        UpdateEspMonthlyQuotasRequestDto req,
        IMailStore mailStore,
        CancellationToken ct)
    {
        var isServerAdmin = AdminRoles.IsServerAdmin(admin);

        var tenantItems = req.TenantQuotas is not null
            ? req.TenantQuotas.ToList()
            : [];
        var keyItems = req.ApiKeyQuotas is not null
            ? req.ApiKeyQuotas.ToList()
            : [];

        // Shorthand form: one limit applies to the API key if one is given, otherwise to the
        // tenant. A missing warn percent becomes 80.
        if (req.MonthlyLimit is { } singleLimit)
        {
            var warn = req.WarnAtPercent ?? 80;
            if (req.ApiKeyId is { } kid && kid != Guid.Empty)
                keyItems.Add(new ApiKeyQuotaUpdateItemDto(kid, req.TenantId, singleLimit, warn));
            else if (req.TenantId is { } tid && tid != Guid.Empty)
                tenantItems.Add(new TenantQuotaUpdateItemDto(tid, singleLimit, warn));
        }

        // Tenant limits may only be changed by server admins; tenant admins can only set quotas on
        // their own keys.
        if (tenantItems.Count > 0 && !isServerAdmin)
            return (false, 403, "SERVER_ADMIN_REQUIRED", "Only a server administrator may change tenant monthly quotas.");

        // Effective tenant limits after processing this request's tenant updates.
        var effectiveTenantLimits = new Dictionary<Guid, long>();
        // Key limits are checked against the tenant limits as they will be after this request. For
        // example, raising a tenant limit to 5000 in the same request lets a key limit of 4000
        // pass, even if the stored tenant limit is 1000.
        foreach (var rule in _state.Current.TenantQuotas.Values)
        {
            if (rule.TenantId is { } tid0 && rule.MonthlyLimit > 0)
                effectiveTenantLimits[tid0] = rule.MonthlyLimit;
        }
        foreach (var tq in tenantItems)
        {
            if (tq.TenantId == Guid.Empty)
                return (false, 400, "INVALID_TENANT_ID", "tenantId must not be empty.");
            if (tq.MonthlyLimit <= 0)
                effectiveTenantLimits.Remove(tq.TenantId);
            else
                effectiveTenantLimits[tq.TenantId] = tq.MonthlyLimit;
        }

        var validatedKeyUpdates = new List<(Guid ApiKeyId, Guid TenantId, long Limit, int WarnAtPercent)>(keyItems.Count);
        foreach (var kq in keyItems)
        {
            // Each key must exist, be an API key principal and not be deleted; the first failure
            // aborts the request before any write.
            var key = await mailStore.GetPrincipalByIdAsync(kq.ApiKeyId, ct).ConfigureAwait(false);
            if (key is null || key.Type != PrincipalType.ApiKey || key.DeletedAtUtc is not null)
                return (false, 404, "API_KEY_NOT_FOUND", $"API key '{kq.ApiKeyId}' was not found.");
            if (!isServerAdmin && key.TenantId != admin.TenantId)
                return (false, 403, "FORBIDDEN_TENANT", "You may only configure monthly quotas for API keys of your own tenant.");

            // A key limit above its tenant's limit is rejected: with a tenant limit of 1000, a key
            // limit of 1001 fails. Removing a key limit (zero or less) is never blocked.
            if (kq.MonthlyLimit > 0
                && effectiveTenantLimits.TryGetValue(key.TenantId, out var tenantLimit)
                && tenantLimit > 0
                && kq.MonthlyLimit > tenantLimit)
            {
                return (false, 400, "QUOTA_EXCEEDS_TENANT_LIMIT",
                    $"API key monthly quota ({kq.MonthlyLimit}) must not exceed the tenant monthly limit ({tenantLimit}).");
            }

            // The rule records the key's own tenant, not the tenant named in the request.
            validatedKeyUpdates.Add((kq.ApiKeyId, key.TenantId, kq.MonthlyLimit, Math.Clamp(kq.WarnAtPercent <= 0 ? 80 : kq.WarnAtPercent, 50, 99)));
        }

        // Validation is complete before this single write, so either every item is applied or none
        // is.
        await _state.UpdateAsync(s =>
        {
            foreach (var tq in tenantItems)
            {
                var tHex = tq.TenantId.ToString("N");
                if (tq.MonthlyLimit <= 0)
                    s.TenantQuotas.Remove(tHex);
                else
                {
                    s.TenantQuotas[tHex] = new EspMonthlyQuotaRuleDto
                    {
                        TenantId = tq.TenantId,
                        MonthlyLimit = tq.MonthlyLimit,
                        WarnAtPercent = Math.Clamp(tq.WarnAtPercent <= 0 ? 80 : tq.WarnAtPercent, 50, 99),
                        UpdatedAtUtc = DateTimeOffset.UtcNow,
                    };
                }
            }
            foreach (var upd in validatedKeyUpdates)
            {
                var kHex = upd.ApiKeyId.ToString("N");
                if (upd.Limit <= 0)
                    s.ApiKeyQuotas.Remove(kHex);
                else
                {
                    s.ApiKeyQuotas[kHex] = new EspMonthlyQuotaRuleDto
                    {
                        TenantId = upd.TenantId,
                        ApiKeyId = upd.ApiKeyId,
                        MonthlyLimit = upd.Limit,
                        WarnAtPercent = upd.WarnAtPercent,
                        UpdatedAtUtc = DateTimeOffset.UtcNow,
                    };
                }
            }
            return s;
        }, ct).ConfigureAwait(false);

        return (true, 200, null, null);
    }

    // =========================================================================
    // CLUSTER STATE DATA
    // =========================================================================

    public sealed class EspStreamsState
    {
        /// <summary>
        /// The shared document. The defaults below let a document with missing properties still
        /// have both global streams and empty collections.
        /// </summary>
        public int Version { get; set; } = 1;
        public List<EspMessageStreamDto> Streams { get; set; } = BuildDefaultGlobalStreams();
        public List<EspIpPoolDto> Pools { get; set; } = [];
        public Dictionary<string, EspMonthlyQuotaRuleDto> TenantQuotas { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, EspMonthlyQuotaRuleDto> ApiKeyQuotas { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Month the usage maps belong to; flushes reset the maps when it differs from the live
        /// month.
        /// </summary>
        public string UsageMonth { get; set; } = DateTimeOffset.UtcNow.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        /// <summary>
        /// Sum of positive values across all node buckets, recomputed on every flush; it is only
        /// read directly when no node buckets exist.
        /// </summary>
        public Dictionary<string, long> MonthlyUsage { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Counters per node id, written only by that node's own flush; the outer keys are compared
        /// case-insensitively.
        /// </summary>
        public Dictionary<string, Dictionary<string, long>> MonthlyUsageByNode { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Warning keys that include the month, so keys from other months never block a new
        /// warning.
        /// </summary>
        public HashSet<string> FiredQuotaWarnings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// What RegisterQueueItemStream remembers for one queue item until ExpiresAtUtc; slug and
    /// category are already lowercased or null.
    /// </summary>
    private readonly record struct QueueStreamHint(
        Guid? TenantId,
        string? StreamSlug,
        string? Category,
        DateTimeOffset ExpiresAtUtc);

    /// <summary>
    /// Normaliza um booleano legado ou string na nova matriz de texto do legado ('none' / 'all' / 'htmlOnly')
    /// </summary>
    public static string NormalizeTrackClicksMode(string? rawMode)
    {
        // Blank input means "none". Matching is case-insensitive after trimming, so " TRUE " gives
        // "all" and "HTML" gives "htmlOnly"; any unrecognized value falls back to "none".
        if (string.IsNullOrWhiteSpace(rawMode)) return "none";
        return rawMode.Trim().ToLowerInvariant() switch
        {
            "all" or "yes" or "htmlandtext" or "textonly" or "true" or "1" => "all",
            "htmlonly" or "html" or "html_only" => "htmlOnly",
            _ => "none",
        };
    }
}
