/*
 * Keeps an in-memory snapshot of backup-MX domains and answers recipient checks from it without
 * locks. The snapshot holds each domain's allowed, blocked and VIP recipients, plus the domains
 * still pending verification and the continuity journal tokens. RefreshAsync rebuilds it from the
 * store under a single lock and swaps it in atomically. As a hosted service it runs three loops: a
 * periodic refresh, a listener that turns other nodes' invalidation events into early refreshes,
 * and a flush loop. CheckRecipient records each rejection in a per-IP sliding window, which drives
 * tarpit flags and queued abuse reports; the flush loop persists rejection counters and turns
 * those reports into reputation hits, events and a temporary deny rule.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Net;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Core.Net;
using Evribex.Security.Spam;
using Evribex.Storage.BackupMx;
using Evribex.Storage.Caching;

namespace Evribex.Server.Services.BackupMx;

public sealed class BackupMxDirectoryCache : BackgroundService
{
    /// <summary>
    /// The same scope string filters incoming invalidation events and labels outgoing ones, so
    /// every node must use the same value.
    /// </summary>
    public const string ClusterScope = "backup-mx";
    /// <summary>
    /// Returned for unknown journal tokens and for unknown or blocked recipients alike, so the
    /// reply never shows whether an address exists.
    /// </summary>
    public const string ConstantRejectReply = "550 5.1.1 Recipient address rejected";
    /// <summary>
    /// A 4xx temporary code, so senders retry later instead of bouncing while the domain is
    /// unverified.
    /// </summary>
    public const string PendingVerificationReply = "451 4.7.1 Domain pending verification";
    /// <summary>
    /// Size at which a new IP first triggers a prune of _invalidByIp; the new IP is still added
    /// even if pruning frees nothing.
    /// </summary>
    private const int MaxTrackedHarvestingIps = 16_384;

    private readonly IBackupMxStore _store;
    private readonly IMailEventBus _eventBus;
    private readonly IClusterCoordinator? _cluster;
    private readonly BackupMxOptions _options;
    private readonly ActiveSpamDefenseRuntimeService? _activeSpamDefense;
    private readonly ReportedSpamReputationService? _reportedReputation;
    private readonly SpamTrapService? _spamTrapService;
    private readonly IMailStore? _mailStore;
    private readonly HotPathCache? _hotPathCache;
    private readonly TimeProvider _time;
    private readonly ILogger<BackupMxDirectoryCache> _logger;
    /// <summary>
    /// Becomes true only after a full refresh succeeds; volatile so hot-path readers see it without
    /// taking the lock.
    /// </summary>
    private volatile bool _loaded;

    /// <summary>
    /// These three snapshots are never changed in place: RefreshAsync replaces them with
    /// Interlocked.Exchange, and readers take them with Volatile.Read. Domain keys are lowercase
    /// with no trailing dot.
    /// </summary>
    private FrozenDictionary<string, CachedDomainDirectory> _activeDomains = FrozenDictionary<string, CachedDomainDirectory>.Empty;
    private FrozenDictionary<string, Guid> _pendingVerificationDomains = FrozenDictionary<string, Guid>.Empty;
    /// <summary>
    /// Keys are trimmed, lowercased tokens. The flag says whether the client IP must fall in the
    /// embedded cloud range set.
    /// </summary>
    private FrozenDictionary<string, (Guid DomainId, bool RequireMicrosoftIp)> _journalTokens = FrozenDictionary<string, (Guid DomainId, bool RequireMicrosoftIp)>.Empty;
    /// <summary>
    /// Keys pass through NormalizeIp, so an IPv4-mapped IPv6 address shares an entry with its IPv4
    /// form.
    /// </summary>
    private readonly ConcurrentDictionary<IPAddress, IpInvalidWindow> _invalidByIp = new();
    /// <summary>
    /// Rejected-unknown-recipient counts not yet written to the store. The hot path increments
    /// them, and a flush swaps them back to zero.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, CounterCell> _pendingRejectedUnknownByDomain = new();
    private readonly ConcurrentQueue<AbuseQueueEntry> _pendingAbuseReports = new();
    /// <summary>
    /// Lets only one rebuild run at a time; callers that arrive meanwhile wait, then run their own
    /// full rebuild.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    /// <summary>
    /// Maximum count 1, so a burst of signals collapses into a single early wake-up; _flushSignal
    /// works the same way.
    /// </summary>
    private readonly SemaphoreSlim _wakeSignal = new(0, 1);
    private readonly SemaphoreSlim _flushSignal = new(0, 1);

    public BackupMxDirectoryCache(
        IBackupMxStore store,
        IMailEventBus eventBus,
        IOptions<BackupMxOptions> options,
        ILogger<BackupMxDirectoryCache> logger,
        IClusterCoordinator? cluster = null,
        ActiveSpamDefenseRuntimeService? activeSpamDefense = null,
        ReportedSpamReputationService? reportedReputation = null,
        SpamTrapService? spamTrapService = null,
        IMailStore? mailStore = null,
        HotPathCache? hotPathCache = null,
        TimeProvider? timeProvider = null)
    {
        _store = store;
        _eventBus = eventBus;
        _cluster = cluster;
        _options = options.Value;
        _activeSpamDefense = activeSpamDefense;
        _reportedReputation = reportedReputation;
        _spamTrapService = spamTrapService;
        _mailStore = mailStore;
        _hotPathCache = hotPathCache;
        _time = timeProvider ?? TimeProvider.System;
        _logger = logger;
    }

    public bool IsLoaded => _loaded;

    public FrozenDictionary<string, CachedDomainDirectory> CurrentSnapshot =>
        Volatile.Read(ref _activeDomains);

    /// <summary>
    /// Tries the first load before the base start, so the cache is usually warm before any loop
    /// runs. A failure is only logged and does not fail startup. The refresh loop retries after one
    /// interval, and EnsureLoadedSync retries on the first read.
    /// </summary>
    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _store.InitializeAsync(cancellationToken).ConfigureAwait(false);
            await RefreshAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Initial Backup-MX directory cache load failed; will retry in background.");
        }

        await base.StartAsync(cancellationToken).ConfigureAwait(false);
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // The base stop cancels the loops first, so this last flush runs after the background
        // flush loop has been stopped.
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await FlushPendingStatsAndAbuseAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Final Backup-MX stat flush during shutdown failed.");
        }
    }

    /// <summary>
    /// All three loops stop on cancellation. The listener also ends if the event subscription
    /// completes.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        return Task.WhenAll(
            RunRefreshLoopAsync(stoppingToken),
            ListenClusterInvalidationsAsync(stoppingToken),
            RunBackgroundFlushLoopAsync(stoppingToken));
    }

    private async Task RunRefreshLoopAsync(CancellationToken ct)
    {
        // A zero or negative configured interval falls back to 60 seconds.
        var interval = _options.DirectoryRefreshInterval > TimeSpan.Zero
            ? _options.DirectoryRefreshInterval
            : TimeSpan.FromSeconds(60);

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Returns on a signal or on timeout; a refresh follows either way, so the result
                // is ignored.
                await _wakeSignal.WaitAsync(interval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }

            try
            {
                await RefreshAsync(ct).ConfigureAwait(false);
                // Pruning runs at the refresh cadence, which removes idle IPs even when the size
                // cap is never reached.
                PruneStaleIpWindows(_time.GetUtcNow());
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Periodic Backup-MX directory cache refresh failed.");
            }
        }
    }

    private async Task ListenClusterInvalidationsAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var evt in _eventBus.SubscribeAsync(e => e is ClusterInvalidationEvent { Scope: ClusterScope }, ct).ConfigureAwait(false))
            {
                // Skips events this node raised itself, since InvalidateAndRefreshAsync already
                // refreshed locally. With no coordinator there is no NodeId to compare, so every
                // matching event signals a refresh.
                if (evt is ClusterInvalidationEvent inv && _cluster is not null &&
                    string.Equals(inv.OriginNodeId, _cluster.NodeId, StringComparison.Ordinal))
                {
                    continue;
                }

                SignalRefresh();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    private async Task RunBackgroundFlushLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Wakes on a flush signal, or every 2 seconds anyway. The extra 150 ms pause lets
                // a burst of rejections collect into one flush.
                await _flushSignal.WaitAsync(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
                await Task.Delay(150, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }

            try
            {
                await FlushPendingStatsAndAbuseAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogDebug(ex, "Background Backup-MX stat/abuse flush encountered transient error.");
            }
        }
    }

    /// <summary>
    /// The count check avoids most needless Release calls; the catch covers two callers both seeing
    /// zero and releasing at once.
    /// </summary>
    public void SignalRefresh()
    {
        if (_wakeSignal.CurrentCount == 0)
        {
            try
            {
                _wakeSignal.Release();
            }
            catch (SemaphoreFullException)
            {
            }
        }
    }

    /// <summary>
    /// Rebuilds locally first, then tells the other nodes. A failed broadcast is only logged,
    /// because the local cache is already current.
    /// </summary>
    public async Task InvalidateAndRefreshAsync(CancellationToken ct = default)
    {
        await RefreshAsync(ct).ConfigureAwait(false);

        if (_cluster is not null && _cluster.IsClusterActive)
        {
            try
            {
                await _cluster.BroadcastInvalidationAsync(ClusterScope, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogDebug(ex, "Could not broadcast Backup-MX cluster invalidation.");
            }
        }
        else
        {
            // Without an active cluster the event goes on the local bus. When no coordinator
            // exists, the origin is the machine name and the listener does not filter it, so this
            // node signals one more refresh.
            _eventBus.Publish(new ClusterInvalidationEvent(ClusterScope, _cluster?.NodeId ?? Environment.MachineName));
        }
    }

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        await _refreshLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _store.InitializeAsync(ct).ConfigureAwait(false);
            var nowUtc = _time.GetUtcNow();
            var domains = await _store.ListDomainsAsync(tenantId: null, ct: ct).ConfigureAwait(false);

            // Builds fresh dictionaries and publishes them only at the end. An exception part-way
            // through leaves the previous snapshots and _loaded unchanged.
            var nextActive = new Dictionary<string, CachedDomainDirectory>(StringComparer.OrdinalIgnoreCase);
            var nextPending = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            var nextJournal = new Dictionary<string, (Guid, bool)>(StringComparer.OrdinalIgnoreCase);

            foreach (var domain in domains)
            {
                // Uses the same normalization as the lookups in GetCachedDomain and
                // CheckRecipient; for example " Corp.Test. " becomes "corp.test".
                var domName = domain.DomainName.Trim().TrimEnd('.').ToLowerInvariant();
                if (string.IsNullOrEmpty(domName) || !domain.Enabled)
                {
                    continue;
                }

                // An unverified domain goes into the pending map only if neither the hot-path
                // cache nor the mail store reports it active. If it is active it lands in neither
                // map, and CheckRecipient returns NotBackupDomain for it.
                if (domain.VerifiedAtUtc is null)
                {
                    var local = _hotPathCache?.GetDomain(domName);
                    var active = local is { IsActive: true };
                    // The mail store is queried only when the hot-path cache did not already
                    // report the domain active.
                    if (!active && _mailStore is not null)
                    {
                        var store = await _mailStore.GetDomainByNameAsync(domName, ct).ConfigureAwait(false);
                        active = store is { IsActive: true };
                    }

                    if (!active)
                    {
                        nextPending[domName] = domain.DomainId;
                    }

                    continue;
                }

                // A journal token is registered only for continuity-mode domains with a non-blank
                // token. A later domain with the same token overwrites the earlier entry.
                if (string.Equals(domain.Mode, "continuity", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(domain.ContinuityJournalToken))
                {
                    nextJournal[domain.ContinuityJournalToken!.Trim().ToLowerInvariant()] =
                        (domain.DomainId, domain.ContinuityRequireMicrosoftIp);
                }

                var recipients = await _store.ListRecipientsAsync(domain.DomainId, includeExpiredSoftDeleted: false, ct).ConfigureAwait(false);
                var allow = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var block = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var vip = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                if (domain.VipAddresses is { Length: > 0 })
                {
                    foreach (var raw in domain.VipAddresses)
                    {
                        var cleaned = NormalizeBareAddress(raw);
                        if (cleaned.Length > 0)
                        {
                            vip.Add(cleaned);
                        }
                    }
                }

                foreach (var r in recipients)
                {
                    // Skips entries whose soft-delete time has already passed. An entry with a
                    // future time stays allowed until that moment.
                    if (r.SoftDeletedUntilUtc is { } del && del <= nowUtc)
                    {
                        continue;
                    }

                    var normalized = NormalizeBareAddress(r.Address);
                    if (normalized.Length == 0)
                    {
                        continue;
                    }

                    // A manual_block entry only ever goes into the block set, even when it is
                    // marked VIP.
                    if (string.Equals(r.Source, "manual_block", StringComparison.OrdinalIgnoreCase))
                    {
                        block.Add(normalized);
                        continue;
                    }

                    allow.Add(normalized);
                    if (r.IsVip)
                    {
                        vip.Add(normalized);
                    }
                }

                // Blocking wins over both sets, including VIP addresses taken from the
                // domain-level VipAddresses list.
                allow.ExceptWith(block);
                vip.ExceptWith(block);

                // HoldDays is clamped to the range 1 to 14: a stored 0 becomes 1, and 30 becomes
                // 14.
                nextActive[domName] = new CachedDomainDirectory(
                    domain.DomainId,
                    domain.TenantId,
                    domName,
                    domain.Mode,
                    Math.Clamp(domain.HoldDays, 1, 14),
                    domain.AllowPlusAddressing,
                    allow.ToFrozenSet(StringComparer.OrdinalIgnoreCase),
                    block.ToFrozenSet(StringComparer.OrdinalIgnoreCase),
                    vip.ToFrozenSet(StringComparer.OrdinalIgnoreCase));
            }

            // Published only after every domain is processed, so readers see either the whole old
            // snapshot or the whole new one for each map.
            Interlocked.Exchange(ref _pendingVerificationDomains, nextPending.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase));
            Interlocked.Exchange(ref _activeDomains, nextActive.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase));
            Interlocked.Exchange(ref _journalTokens, nextJournal.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase));
            _loaded = true;
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Returns null for blank names and for domains that are pending or unknown; only active
    /// domains are returned.
    /// </summary>
    public CachedDomainDirectory? GetCachedDomain(string? domainName)
    {
        EnsureLoadedSync();
        if (string.IsNullOrWhiteSpace(domainName))
        {
            return null;
        }

        return Volatile.Read(ref _activeDomains).GetValueOrDefault(domainName.Trim().TrimEnd('.').ToLowerInvariant());
    }

    /// <summary>
    /// Finds the domain by scanning the active snapshot for its DomainId. It returns true as soon
    /// as any one recipient is a VIP, either directly or after plus-stripping.
    /// </summary>
    public bool IsVipRecipient(Guid domainId, IEnumerable<string> recipients)
    {
        EnsureLoadedSync();
        var active = Volatile.Read(ref _activeDomains);
        CachedDomainDirectory? domain = null;
        foreach (var kv in active)
        {
            if (kv.Value.DomainId == domainId)
            {
                domain = kv.Value;
                break;
            }
        }

        if (domain is null || domain.VipAddresses.Count == 0)
        {
            return false;
        }

        foreach (var raw in recipients)
        {
            var n = NormalizeBareAddress(raw);
            if (n.Length == 0)
            {
                continue;
            }

            if (domain.VipAddresses.Contains(n))
            {
                return true;
            }

            if (domain.AllowPlusAddressing)
            {
                var at = n.LastIndexOf('@');
                if (at > 0)
                {
                    var plus = n.IndexOf('+', 0, at);
                    if (plus > 0)
                    {
                        var baseLocal = n[..plus] + n[at..];
                        if (domain.VipAddresses.Contains(baseLocal))
                        {
                            return true;
                        }
                    }
                }
            }
        }

        return false;
    }

    public BackupMxRecipientCheck CheckRecipient(string address, IPAddress remoteIp, bool isTls, string envelopeFrom)
    {
        EnsureLoadedSync();
        var normalized = NormalizeBareAddress(address);
        var at = normalized.LastIndexOf('@');
        // Needs an '@' with a non-empty local part and domain; "@corp.test" and "ops@" both return
        // NotBackupDomain.
        if (at <= 0 || at >= normalized.Length - 1)
        {
            return BackupMxRecipientCheck.NotBackupDomain;
        }

        // Journal-token addresses are decided before any domain lookup. An unknown token gets the
        // constant reject with an empty domain id, and does not touch the per-IP counters.
        if (BackupMxContinuityService.TryExtractJournalToken(normalized, out var token))
        {
            var journals = Volatile.Read(ref _journalTokens);
            if (journals.TryGetValue(token!, out var continuityJournal))
            {
                // A mapped address is unwrapped, so the loopback test and the range check see the
                // IPv4 form.
                var effectiveIp = remoteIp.IsIPv4MappedToIPv6 ? remoteIp.MapToIPv4() : remoteIp;
                // The loopback exemption applies only when the testing option is on, and it skips
                // both the TLS check and the range check.
                var allowLoopback = _options.AllowLoopbackTargetsForTesting && IPAddress.IsLoopback(effectiveIp);
                if (!isTls && !allowLoopback)
                {
                    return new BackupMxRecipientCheck(
                        BackupMxRecipientDecision.RejectedUnknownRecipient,
                        continuityJournal.DomainId,
                        "530 5.7.0 Must issue a STARTTLS command first");
                }

                if (continuityJournal.RequireMicrosoftIp && !allowLoopback &&
                    !MicrosoftCloudRanges.Embedded.Contains(effectiveIp))
                {
                    return new BackupMxRecipientCheck(
                        BackupMxRecipientDecision.RejectedUnknownRecipient,
                        continuityJournal.DomainId,
                        "550 5.7.1 Client IP is not authorized for Microsoft 365 Continuity journal delivery");
                }

                return new BackupMxRecipientCheck(BackupMxRecipientDecision.Accepted, continuityJournal.DomainId, null, false);
            }

            return new BackupMxRecipientCheck(BackupMxRecipientDecision.RejectedUnknownRecipient, Guid.Empty, ConstantRejectReply);
        }

        var domain = normalized[(at + 1)..];

        var active = Volatile.Read(ref _activeDomains);
        if (!active.TryGetValue(domain, out var info))
        {
            var pending = Volatile.Read(ref _pendingVerificationDomains);
            if (pending.TryGetValue(domain, out var pendingDomainId))
            {
                return new BackupMxRecipientCheck(
                    BackupMxRecipientDecision.RejectedUnknownRecipient,
                    pendingDomainId,
                    PendingVerificationReply);
            }

            return BackupMxRecipientCheck.NotBackupDomain;
        }

        // A blocked address skips every acceptance check and falls through to the rejection path,
        // so it counts toward harvesting the same as an unknown one.
        if (!info.BlockedAddresses.Contains(normalized))
        {
            if (info.AllowedAddresses.Contains(normalized))
            {
                return new BackupMxRecipientCheck(BackupMxRecipientDecision.Accepted, info.DomainId, null, false);
            }

            if (info.AllowPlusAddressing)
            {
                // Plus-addressing accepts only when the base address is allowed and is not itself
                // blocked.
                var plus = normalized.IndexOf('+', 0, at);
                if (plus > 0)
                {
                    var baseLocal = normalized[..plus] + normalized[at..];
                    if (!info.BlockedAddresses.Contains(baseLocal) && info.AllowedAddresses.Contains(baseLocal))
                    {
                        return new BackupMxRecipientCheck(BackupMxRecipientDecision.Accepted, info.DomainId, null, false);
                    }
                }
            }
        }

        var ip = NormalizeIp(remoteIp);
        var nowUtc = _time.GetUtcNow();
        // The tarpit threshold is at least 1, so any configured value below 1 tarpits from the
        // first invalid recipient.
        var tarpitThreshold = Math.Max(1, _options.InvalidRcptTarpitThreshold);

        // Only a new IP arriving at the cap triggers a prune; IPs already tracked never do.
        if (_invalidByIp.Count >= MaxTrackedHarvestingIps && !_invalidByIp.ContainsKey(ip))
        {
            PruneStaleIpWindows(nowUtc);
        }

        var window = _invalidByIp.GetOrAdd(ip, static _ => new IpInvalidWindow());
        // The abuse threshold is never below the tarpit threshold: with tarpit 5 and abuse 3
        // configured, abuse is reported at 5. The window defaults to 10 minutes.
        var (invalidCount, shouldReportAbuse, _) = window.RecordAndCount(
            nowUtc,
            _options.InvalidRcptWindow > TimeSpan.Zero ? _options.InvalidRcptWindow : TimeSpan.FromMinutes(10),
            Math.Max(tarpitThreshold, _options.InvalidRcptAbuseThreshold));

        // With a threshold of 3, the third invalid recipient inside the window sets the tarpit
        // flag, and so does every later one.
        var tooQuickTarpit = invalidCount >= tarpitThreshold;

        var pendingRejections = _pendingRejectedUnknownByDomain.GetOrAdd(info.DomainId, static _ => new CounterCell());
        Interlocked.Increment(ref pendingRejections.Value);

        // RecordAndCount allows at most one report per IP per window, so the queue cannot flood
        // from a single source.
        if (shouldReportAbuse)
        {
            _pendingAbuseReports.Enqueue(new AbuseQueueEntry(ip, envelopeFrom ?? string.Empty, invalidCount, info.DomainId, info.DomainName));
        }

        SignalFlush();

        return new BackupMxRecipientCheck(
            BackupMxRecipientDecision.RejectedUnknownRecipient,
            info.DomainId,
            ConstantRejectReply,
            TriggerTarpit: tooQuickTarpit);
    }

    /// <summary>
    /// Returns 0 for an untracked IP. Reading the count also drops timestamps that have expired.
    /// </summary>
    public int GetInvalidRecipientCountForIp(IPAddress remoteIp)
    {
        var ip = NormalizeIp(remoteIp);
        if (!_invalidByIp.TryGetValue(ip, out var window))
        {
            return 0;
        }

        var window2 = _options.InvalidRcptWindow > TimeSpan.Zero ? _options.InvalidRcptWindow : TimeSpan.FromMinutes(10);
        return window.PeekCount(_time.GetUtcNow(), window2);
    }

    /// <summary>
    /// True while the last abuse report for this IP is still younger than one window.
    /// </summary>
    public bool IsIpAbuseRecorded(IPAddress remoteIp)
    {
        var ip = NormalizeIp(remoteIp);
        if (!_invalidByIp.TryGetValue(ip, out var window))
        {
            return false;
        }

        var window2 = _options.InvalidRcptWindow > TimeSpan.Zero ? _options.InvalidRcptWindow : TimeSpan.FromMinutes(10);
        return window.IsAbuseActive(_time.GetUtcNow(), window2);
    }

    /// <summary>
    /// Also called by StopAsync and available to other callers. Each counter is swapped to zero
    /// before writing, so increments that happen during the write are kept for the next flush.
    /// </summary>
    public async Task FlushPendingStatsAndAbuseAsync(CancellationToken ct = default)
    {
        var nowUtc = _time.GetUtcNow();

        foreach (var kv in _pendingRejectedUnknownByDomain)
        {
            var delta = Interlocked.Exchange(ref kv.Value.Value, 0L);
            if (delta <= 0)
            {
                continue;
            }

            try
            {
                // The delta goes into the one non-zero count argument, and all the other counts
                // are written as zero.
                await _store.RecordHourlyStatAsync(kv.Key, nowUtc, 0, delta, 0, 0, 0, 0, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed write adds the delta back, so the counts are retried on the next flush
                // instead of being lost.
                Interlocked.Add(ref kv.Value.Value, delta);
                _logger.LogDebug(ex, "Deferred flushing {Delta} rejectedUnknownRcpt stat(s) for domain {DomainId}.", delta, kv.Key);
            }
        }

        // Drains the whole queue. Errors in an entry are logged inside the handler and the entry
        // is not re-queued.
        while (_pendingAbuseReports.TryDequeue(out var abuse))
        {
            await RecordDirectoryHarvestingAbuseAsync(abuse, nowUtc, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Calls each optional service only when it is present, then publishes an event. For a
    /// non-loopback IP with a mail store, it adds a deny rule for that single address (/32 or /128)
    /// that expires after 30 minutes. The hot-path cache is then refreshed so the rule is picked
    /// up.
    /// </summary>
    private async Task RecordDirectoryHarvestingAbuseAsync(AbuseQueueEntry abuse, DateTimeOffset nowUtc, CancellationToken ct)
    {
        try
        {
            _activeSpamDefense?.ResolveForRecipients(["postmaster@" + abuse.DomainName]);
            _reportedReputation?.RecordSpamReport(abuse.EnvelopeFrom, abuse.Ip, isPhishing: false, reporterIdentity: null);
            _spamTrapService?.RecordHit(abuse.Ip, abuse.EnvelopeFrom);

            _eventBus.Publish(new MailServerEvent(
                nowUtc,
                "BackupMxAntiHarvesting",
                $"Directory harvesting threshold reached from {abuse.Ip} on Backup-MX domain {abuse.DomainName} ({abuse.InvalidCount} invalid RCPT TO in 10m)."));

            if (!IPAddress.IsLoopback(abuse.Ip) && _mailStore is not null)
            {
                var suffix = abuse.Ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? "/128" : "/32";
                await _mailStore.UpsertSecurityRuleAsync(new SecurityRule
                {
                    Priority = 5,
                    Name = $"AutoBan Backup-MX Harvesting {abuse.Ip}",
                    CidrNetwork = $"{abuse.Ip}{suffix}",
                    Action = SecurityAction.Deny,
                    Permissions = SecurityPermissionFlags.None,
                    IsAutoBan = true,
                    ExpiresAtUtc = nowUtc.AddMinutes(30),
                    Comment = $"Auto-banned after {abuse.InvalidCount} invalid Backup-MX RCPT TO probes on {abuse.DomainName}."
                }, ct).ConfigureAwait(false);

                if (_hotPathCache is not null)
                {
                    await _hotPathCache.RefreshAsync(ct).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Could not persist Backup-MX anti-harvesting ban for IP {Ip}.", abuse.Ip);
        }
    }

    /// <summary>
    /// Blocks on the async refresh when a read happens before any load. A failure is swallowed, so
    /// the caller works with the empty snapshots, and each later call tries again until a load
    /// succeeds.
    /// </summary>
    private void EnsureLoadedSync()
    {
        if (_loaded)
        {
            return;
        }

        try
        {
            RefreshAsync(CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "On-demand Backup-MX directory cache load failed.");
        }
    }

    private void SignalFlush()
    {
        if (_flushSignal.CurrentCount == 0)
        {
            try
            {
                _flushSignal.Release();
            }
            catch (SemaphoreFullException)
            {
            }
        }
    }

    /// <summary>
    /// Removes IPs that have no timestamps inside the window and no active abuse report.
    /// ConcurrentDictionary allows removal while it is being enumerated.
    /// </summary>
    private void PruneStaleIpWindows(DateTimeOffset nowUtc)
    {
        var window = _options.InvalidRcptWindow > TimeSpan.Zero ? _options.InvalidRcptWindow : TimeSpan.FromMinutes(10);
        foreach (var kv in _invalidByIp)
        {
            if (kv.Value.PeekCount(nowUtc, window) == 0 && !kv.Value.IsAbuseActive(nowUtc, window))
            {
                _invalidByIp.TryRemove(kv.Key, out _);
            }
        }
    }

    public static string NormalizeBareAddress(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var span = raw.AsSpan().Trim();
        var lt = span.IndexOf('<');
        var gt = span.LastIndexOf('>');
        if (lt >= 0 && gt > lt)
        {
            span = span.Slice(lt + 1, gt - lt - 1).Trim();
        }

        if (span.IsEmpty || span.Length > 320)
        {
            return string.Empty;
        }

        return span.ToString().ToLowerInvariant().TrimEnd('.');
    }

    /// <summary>
    /// Unwraps mapped IPv4 addresses and strips the IPv6 scope id, so fe80::1%3 and fe80::1%4 share
    /// one window.
    /// </summary>
    private static IPAddress NormalizeIp(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6)
        {
            return ip.MapToIPv4();
        }

        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && ip.ScopeId != 0)
        {
            return new IPAddress(ip.GetAddressBytes());
        }

        return ip;
    }

    /// <summary>
    /// A reference type holding a plain field, so Interlocked can work on the value by ref while it
    /// sits inside the ConcurrentDictionary.
    /// </summary>
    private sealed class CounterCell
    {
        public long Value;
    }

    private sealed record AbuseQueueEntry(IPAddress Ip, string EnvelopeFrom, int InvalidCount, Guid DomainId, string DomainName);

    /// <summary>
    /// A queue of rejection timestamps for one IP. The lock on the queue also guards
    /// _lastAbuseReportedUtc.
    /// </summary>
    private sealed class IpInvalidWindow
    {
        private readonly Queue<DateTimeOffset> _timestamps = new();
        private DateTimeOffset _lastAbuseReportedUtc = DateTimeOffset.MinValue;

        public (int Count, bool ReportAbuse, DateTimeOffset Now) RecordAndCount(DateTimeOffset nowUtc, TimeSpan window, int abuseThreshold)
        {
            lock (_timestamps)
            {
                var cutoff = nowUtc - window;
                // A timestamp exactly one window old counts as expired and is dropped.
                while (_timestamps.Count > 0 && _timestamps.Peek() <= cutoff)
                {
                    _timestamps.Dequeue();
                }

                _timestamps.Enqueue(nowUtc);
                var count = _timestamps.Count;

                var report = false;
                // With a threshold of 20 and a 10-minute window, the 20th invalid recipient at t=0
                // reports; none after it report until t=10m, even if the count stays high.
                // MinValue as the start value lets the first crossing report.
                if (count >= abuseThreshold && (nowUtc - _lastAbuseReportedUtc) >= window)
                {
                    _lastAbuseReportedUtc = nowUtc;
                    report = true;
                }

                return (count, report, nowUtc);
            }
        }

        public int PeekCount(DateTimeOffset nowUtc, TimeSpan window)
        {
            lock (_timestamps)
            {
                var cutoff = nowUtc - window;
                while (_timestamps.Count > 0 && _timestamps.Peek() <= cutoff)
                {
                    _timestamps.Dequeue();
                }

                return _timestamps.Count;
            }
        }

        public bool IsAbuseActive(DateTimeOffset nowUtc, TimeSpan window)
        {
            lock (_timestamps)
            {
                // MinValue means this IP was never reported.
                return _lastAbuseReportedUtc != DateTimeOffset.MinValue && (nowUtc - _lastAbuseReportedUtc) < window;
            }
        }
    }
}
