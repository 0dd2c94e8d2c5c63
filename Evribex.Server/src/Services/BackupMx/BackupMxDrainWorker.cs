/*
 * Drains held Backup-MX queue items to the EOP target, using one shared canary and maintenance
 * loop plus a clamped pool of drain loops that all start from ExecuteAsync. The store's persisted
 * circuit state ("healthy", "draining", "degraded") decides which loop handles a domain. A
 * per-domain DomainRuntime in _runtimes holds the in-memory view: connection slots, AIMD rate,
 * token bucket, failure count, next canary time and pooled idle sessions. Delivery outcomes are
 * finalized, rejected, expired or deferred, and repeated transient failures open the circuit. A
 * successful canary moves the domain to paced draining, which turns healthy once nothing is
 * pending or deferred.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Delivery;
using Evribex.Protocols.Smtp;
using Evribex.Storage.BackupMx;
using MimeKit;
using MimeKit.Utils;

namespace Evribex.Server.Services.BackupMx;

/// <summary>
/// Background worker that drains held Backup-MX queue items to Microsoft 365 EOP
/// with AIMD Smart Drain rate governance, circuit protection, Canary availability probes,
/// and message trace events.
/// </summary>
public sealed partial class BackupMxDrainWorker : BackgroundService
{
    private readonly IBackupMxStore _store;
    private readonly BackupMxSpoolCrypto _spoolCrypto;
    private readonly BackupMxEopTransport _transport;
    private readonly BackupMxTargetValidator _targetValidator;
    private readonly ServerSecretKeyring _keyring;
    private readonly IMailEventBus _eventBus;
    private readonly System.Net.Http.IHttpClientFactory _httpClientFactory;
    private readonly BackupMxOptions _options;
    private readonly SmtpOptions _smtpOptions;
    /// <summary>
    /// The mail store, blob store, delivery pipeline and service provider are optional. Without
    /// both stores, email alerts are skipped and DSN bounces fall back to the pipeline, or are
    /// dropped if it is also absent.
    /// </summary>
    private readonly IMailStore? _mailStore;
    private readonly IBlobStore? _blobStore;
    private readonly Evribex.Protocols.Delivery.MailDeliveryPipeline? _deliveryPipeline;
    private readonly IServiceProvider? _services;
    /// <summary>
    /// Clock used for claim times, retry schedules, canary scheduling and AIMD windows; falls back
    /// to the system clock when no provider is injected.
    /// </summary>
    private readonly TimeProvider _time;
    private readonly ILogger<BackupMxDrainWorker> _logger;

    // Thread-safe per-domain runtime state (AIMD bucket, active connections, idle session pool)
    private readonly ConcurrentDictionary<Guid, DomainRuntime> _runtimes = new();

    // Wake-up gates
    private readonly SemaphoreSlim _workSignal = new(0, 16);
    /// <summary>
    /// The canary signal holds at most one count, so repeated manual triggers collapse into a
    /// single early wake-up of the canary loop. The work signal above is capped at 16, matching the
    /// worker-count clamp.
    /// </summary>
    private readonly SemaphoreSlim _canarySignal = new(0, 1);

    /// <summary>
    /// Web defaults give the webhook payload camelCase property names, so the signed JSON is
    /// exactly this serializer's output.
    /// </summary>
    private static readonly JsonSerializerOptions WebhookJsonOpts = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Optional dependencies default to null and the clock defaults to the system clock. Option
    /// values are read once here and stay fixed for the worker's lifetime.
    /// </summary>
    public BackupMxDrainWorker(
        IBackupMxStore store,
        BackupMxSpoolCrypto spoolCrypto,
        BackupMxEopTransport transport,
        BackupMxTargetValidator targetValidator,
        ServerSecretKeyring keyring,
        IMailEventBus eventBus,
        System.Net.Http.IHttpClientFactory httpClientFactory,
        IOptions<BackupMxOptions> options,
        IOptions<SmtpOptions> smtpOptions,
        ILogger<BackupMxDrainWorker> logger,
        IMailStore? mailStore = null,
        IBlobStore? blobStore = null,
        Evribex.Protocols.Delivery.MailDeliveryPipeline? deliveryPipeline = null,
        IServiceProvider? services = null,
        TimeProvider? timeProvider = null)
    {
        _store = store;
        _spoolCrypto = spoolCrypto;
        _transport = transport;
        _targetValidator = targetValidator;
        _keyring = keyring;
        _eventBus = eventBus;
        _httpClientFactory = httpClientFactory;
        _options = options.Value;
        _smtpOptions = smtpOptions.Value;
        _mailStore = mailStore;
        _blobStore = blobStore;
        _deliveryPipeline = deliveryPipeline;
        _services = services;
        _time = timeProvider ?? TimeProvider.System;
        _logger = logger;
    }

    /// <summary>Wakes drain workers when new Backup-MX items are queued.</summary>
    public void NotifyNewWork(Guid domainId)
    {
        // Tops the work signal up to the worker cap so that every waiting drain loop wakes.
        // Example: cap 4 with a current count of 1 releases 3 permits; a count already at the cap
        // releases nothing.
        var cap = Math.Clamp(_options.BackupMxMaxWorkers, 1, 16);
        var availableCapacity = Math.Max(0, cap - _workSignal.CurrentCount);
        if (availableCapacity > 0)
        {
            // Another caller can release between the count read and this release, pushing past the
            // semaphore maximum; the resulting SemaphoreFullException is ignored because the
            // workers are already signalled.
            try { _workSignal.Release(availableCapacity); }
            catch (SemaphoreFullException) { }
        }
    }

    /// <summary>
    /// Reports the live AIMD rate, allowed and active connections, and next canary time. A domain
    /// with no runtime yet reports the configured initial rate, one connection, zero active and no
    /// canary time.
    /// </summary>
    public BackupMxDrainRuntimeSnapshot GetDomainRuntimeSnapshot(Guid domainId)
    {
        if (_runtimes.TryGetValue(domainId, out var rt))
        {
            // ActiveConnections is changed under the runtime's lock but read here without it, so
            // Volatile.Read gives an up-to-date value for the snapshot.
            return new BackupMxDrainRuntimeSnapshot(
                rt.CurrentRatePerMin,
                rt.AllowedConnections,
                Volatile.Read(ref rt.ActiveConnections),
                rt.NextCanaryAtUtc);
        }

        return new BackupMxDrainRuntimeSnapshot(
            _options.InitialDrainRatePerMin,
            1,
            0,
            null);
    }

    /// <summary>
    /// Manually force drain or Canary probe immediately for a domain (Force Drain Now admin trigger).
    /// </summary>
    public async Task TriggerManualDrainOrCanaryAsync(Guid domainId, CancellationToken ct = default)
    {
        // An unknown domain id is ignored without error.
        var dbDomain = await _store.GetDomainByIdAsync(domainId, ct).ConfigureAwait(false);
        if (dbDomain is null)
        {
            return;
        }

        var rt = GetOrCreateRuntime(dbDomain);

        // A degraded domain gets an inline canary with its due time pulled to now; any other state
        // only wakes the drain workers.
        if (string.Equals(dbDomain.CircuitState, "degraded", StringComparison.OrdinalIgnoreCase))
        {
            rt.ForceCanaryDueNow(_time.GetUtcNow());
            // Releases only when the count is zero so the single-slot semaphore is not overfilled;
            // the catch covers a concurrent release in between.
            if (_canarySignal.CurrentCount == 0)
            {
                try { _canarySignal.Release(); }
                catch (SemaphoreFullException) { }
            }

            // Runs on the caller's task. If the canary loop already holds this domain's
            // CanaryGate, the call returns at once and no second probe is made.
            await ExecuteCanaryForDomainAsync(dbDomain, rt, ct).ConfigureAwait(false);
        }
        else
        {
            NotifyNewWork(domainId);
        }
    }

    /// <summary>
    /// The base StopAsync cancels the stopping token and waits for ExecuteAsync. Pooled sessions
    /// are disposed afterwards, once the loops have ended.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await base.StopAsync(cancellationToken).ConfigureAwait(false);

        // Clean up all idle open EOP sessions on shutdown
        foreach (var rt in _runtimes.Values)
        {
            await rt.DisposeAllIdleSessionsAsync().ConfigureAwait(false);
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // When Backup-MX is disabled no loops start, and ExecuteAsync completes immediately.
        if (!_options.Enabled)
        {
            return;
        }

        // Ensure Schema Migration check runs before initializing worker queue state
        try
        {
            // A schema check failure is logged and the loops start anyway; cancellation is not
            // caught and ends startup.
            await _store.InitializeAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "BackupMxDrainWorker initial schema check failed; continuing.");
        }

        // Uses the same clamp as NotifyNewWork, so the number of loops matches the signal's top-up
        // target.
        var workerCount = Math.Clamp(_options.BackupMxMaxWorkers, 1, 16);
        var tasks = new List<Task>(workerCount + 1);

        // Shared maintenance/canary loop
        tasks.Add(RunCanaryAndMaintenanceLoopAsync(stoppingToken));

        // Bounded worker pool (up to 16 concurrent backup-mx workers)
        for (int i = 0; i < workerCount; i++)
        {
            var workerIndex = i;
            tasks.Add(RunDrainWorkerLoopAsync(workerIndex, stoppingToken));
        }

        // Completes once the canary loop and every drain loop have exited after cancellation.
        await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    /// <summary>
    /// Each drain loop sweeps all domains and keeps sweeping while work is found. When a sweep
    /// finds nothing, it sleeps until signalled or for two seconds.
    /// </summary>
    private async Task RunDrainWorkerLoopAsync(int workerIndex, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // All drain loops sweep the same domain list. Per-domain connection slots limit
                // how many of them work one domain at the same time.
                var processed = await SweepHealthyAndDrainingDomainsOnceAsync(ct: ct).ConfigureAwait(false);
                if (processed)
                {
                    // Skips the wait so a backlog is worked through without pausing between
                    // sweeps.
                    continue; // Process queue burst directly without waiting
                }

                // A timeout returns false and a signal returns true, but both lead to another
                // sweep. The store is therefore polled at least every two seconds without any
                // signal.
                await _workSignal.WaitAsync(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of this loop's own token ends it; other
                // OperationCanceledExceptions fall through to the general handler below.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Backup-MX drain worker encountered an unexpected error.");
                // The half-second pause stops a repeating error from spinning. A cancellation
                // during this delay ends the loop by exception instead of through the break.
                await Task.Delay(500, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Wakes every two seconds, or earlier on a manual trigger. Each pass prunes pooled sessions
    /// for every enabled, verified domain and runs the canary for degraded domains whose probe is
    /// due.
    /// </summary>
    private async Task RunCanaryAndMaintenanceLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The wait result is ignored. A timeout and a signal both lead into the same
                // maintenance pass.
                await _canarySignal.WaitAsync(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }

            try
            {
                // The domain list is re-read on every pass, so domains added, enabled or verified
                // since the last pass are picked up.
                var domains = await _store.ListDomainsAsync(ct: ct).ConfigureAwait(false);
                var nowUtc = _time.GetUtcNow();

                foreach (var domain in domains)
                {
                    if (!domain.Enabled || !domain.VerifiedAtUtc.HasValue)
                    {
                        continue;
                    }

                    var rt = GetOrCreateRuntime(domain);

                    // Prune expired pooled sessions
                    await PruneExpiredIdleSessionsAsync(rt, nowUtc).ConfigureAwait(false);

                    // A probe needs both the persisted state "degraded" and a due runtime. A
                    // runtime with no next-canary time counts as due.
                    if (string.Equals(domain.CircuitState, "degraded", StringComparison.OrdinalIgnoreCase) && rt.IsCanaryDue(nowUtc))
                    {
                        await ExecuteCanaryForDomainAsync(domain, rt, ct).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // Errors are logged and the loop continues; the two-second wait at the top paces
                // any retry.
                _logger.LogWarning(ex, "Backup-MX canary loop encountered an error.");
            }
        }
    }

    /// <summary>
    /// Returns true when at least one domain batch claimed items. Disabled, unverified and degraded
    /// domains are skipped, because degraded domains are handled only by the canary path.
    /// </summary>
    public async Task<bool> SweepHealthyAndDrainingDomainsOnceAsync(CancellationToken ct = default)
    {
        var domains = await _store.ListDomainsAsync(ct: ct).ConfigureAwait(false);
        bool anyProcessed = false;

        foreach (var domain in domains)
        {
            // Cancellation is checked between domains so a long domain list does not delay
            // shutdown.
            ct.ThrowIfCancellationRequested();

            if (!domain.Enabled || !domain.VerifiedAtUtc.HasValue)
            {
                continue;
            }

            if (string.Equals(domain.CircuitState, "degraded", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var batchProcessed = await DrainDomainBatchAsync(domain, ct).ConfigureAwait(false);
            if (batchProcessed)
            {
                anyProcessed = true;
            }
        }

        return anyProcessed;
    }

    /// <summary>
    /// Runs one claim-and-send batch for a domain while holding a connection slot. Returns true
    /// whenever items were claimed, even if all of them were deferred or expired, so the worker
    /// loops again straight away.
    /// </summary>
    private async Task<bool> DrainDomainBatchAsync(BackupMxDomain domain, CancellationToken ct)
    {
        var rt = GetOrCreateRuntime(domain);
        // The draining flag comes from the domain list snapshot. It is refreshed from the store
        // once items have been claimed.
        var isDraining = string.Equals(domain.CircuitState, "draining", StringComparison.OrdinalIgnoreCase);

        // The slot is taken before claiming, so nothing is claimed that this call cannot send. A
        // full domain returns false without touching the queue.
        if (!rt.TryAcquireConnectionSlot(isDraining, domain.MaxConcurrentConnections))
        {
            return false;
        }

        try
        {
            var nowUtc = _time.GetUtcNow();
            // While draining, one item is claimed at a time so each send passes through the token
            // pacing; healthy domains claim up to five.
            var claimBatchSize = isDraining ? 1 : 5;

            // Claims up to claimBatchSize items due at nowUtc for this domain. The store receives
            // a three-minute span with the claim, while the canary claims its single probe item
            // with two minutes.
            var claimed = await _store.ClaimDueItemsAsync(
                domain.DomainId,
                claimBatchSize,
                nowUtc,
                TimeSpan.FromMinutes(3),
                ct).ConfigureAwait(false);

            // An empty claim during draining may mean the backlog is finished, so completion is
            // checked before returning false.
            if (claimed.Count == 0)
            {
                if (isDraining)
                {
                    await CheckDrainingCompletionAsync(domain, rt, nowUtc, ct).ConfigureAwait(false);
                }
                return false;
            }

            // Priority ordering: VIP messages first, then FIFO
            var ordered = claimed
                .OrderByDescending(i => i.IsVip)
                .ThenBy(i => i.CreatedAtUtc)
                .ToArray();

            // Refresh domain snapshot inside batch to check if draining or breached
            var dbDomain = await _store.GetDomainByIdAsync(domain.DomainId, ct).ConfigureAwait(false);
            // If the refresh returns null, the earlier snapshot is kept so the batch can still
            // run.
            domain = dbDomain ?? domain;
            // The state can change between listing and claiming; for example, a canary may have
            // moved the domain to draining, which turns on pacing for this batch.
            isDraining = string.Equals(domain.CircuitState, "draining", StringComparison.OrdinalIgnoreCase);

            foreach (var item in ordered)
            {
                ct.ThrowIfCancellationRequested();

                // Each item takes a fresh time, because earlier sends and pacing waits advance the
                // clock.
                nowUtc = _time.GetUtcNow();

                // If circuit opened mid-batch, stop sending and defer remaining
                if (rt.IsDegraded || string.Equals(domain.CircuitState, "degraded", StringComparison.OrdinalIgnoreCase))
                {
                    // This item is pushed back by 30 seconds with a 451 and no TLS verification,
                    // and the loop then leaves the batch.
                    await _store.CompleteOrDeferItemAsync(
                        item.QueueId,
                        "deferred",
                        nowUtc.AddSeconds(30),
                        451,
                        "451 4.4.1 Deferred: Microsoft 365 EOP circuit is open (waiting for Canary recovery)",
                        domain.TargetHost,
                        false,
                        nowUtc,
                        ct).ConfigureAwait(false);
                    break;
                }

                // Check hold window expiration
                if (nowUtc >= item.HoldUntilUtc)
                {
                    // Expiry is checked before any pacing or send, so an expired item never
                    // reaches the wire.
                    await HandleExpiredItemAsync(domain, item, nowUtc, ct).ConfigureAwait(false);
                    continue;
                }

                // If draining, reserve and wait for matching token
                if (isDraining)
                {
                    // Takes one token from the runtime's bucket. Example: at 20 msgs/min with an
                    // empty bucket, the wait is 3 seconds.
                    var delay = rt.ReserveDrainTokenDelay(nowUtc);
                    if (delay > TimeSpan.Zero)
                    {
                        await Task.Delay(delay, ct).ConfigureAwait(false);
                        // The clock is re-read after sleeping so the delivery outcome is stamped
                        // with the time of the actual send.
                        nowUtc = _time.GetUtcNow();
                    }
                }

                // Attempt delivery
                var degradedTriggered = await DeliverSingleClaimedItemAsync(domain, rt, item, isDraining, ct).ConfigureAwait(false);
                // True when the circuit opened, or when throttling hit during draining; either one
                // ends the batch.
                if (degradedTriggered)
                {
                    break; // Circuit opened, stop batch
                }
            }

            // Re-check draining completion after the batch
            if (isDraining)
            {
                // Re-reads the state so that completion is checked only while the store still says
                // draining.
                var refreshed = await _store.GetDomainByIdAsync(domain.DomainId, ct).ConfigureAwait(false);
                if (refreshed is not null && string.Equals(refreshed.CircuitState, "draining", StringComparison.OrdinalIgnoreCase))
                {
                    await CheckDrainingCompletionAsync(refreshed, rt, _time.GetUtcNow(), ct).ConfigureAwait(false);
                }
            }

            // Signals that work was found, even if every item was deferred or expired.
            return true;
        }
        finally
        {
            // The slot is returned on every path, including exceptions and cancellation, so
            // AllowedConnections limits cannot leak.
            rt.ReleaseConnectionSlot();
        }
    }

    /// <summary>
    /// Probes a degraded domain once and uses the result to move it to draining or to schedule the
    /// next probe.
    /// </summary>
    private async Task ExecuteCanaryForDomainAsync(BackupMxDomain domain, DomainRuntime rt, CancellationToken ct)
    {
        // The zero timeout makes the gate non-blocking: if a manual trigger and the canary loop
        // race, the second caller returns at once instead of probing twice.
        var acquired = await rt.CanaryGate.WaitAsync(0, ct).ConfigureAwait(false);
        if (!acquired)
        {
            return;
        }

        try
        {
            // The state is re-read inside the gate; a domain that changed state, was disabled or
            // lost verification since it was scheduled is left untouched.
            var dbDomain = await _store.GetDomainByIdAsync(domain.DomainId, ct).ConfigureAwait(false);
            if (dbDomain is null || !dbDomain.Enabled || !dbDomain.VerifiedAtUtc.HasValue ||
                !string.Equals(dbDomain.CircuitState, "degraded", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            domain = dbDomain;
            var nowUtc = _time.GetUtcNow();

            // 1. Check if there is a pending item to use as probe data
            var probeItems = await _store.ClaimDueItemsAsync(domain.DomainId, 1, nowUtc, TimeSpan.FromMinutes(2), ct).ConfigureAwait(false);

            bool isSuccess = false;
            string? canaryError = null;

            // A real due item serves as the probe message, so a successful probe also delivers
            // mail.
            if (probeItems.Count > 0)
            {
                var item = probeItems[0];

                // An expired probe item is finalized as expired, and a message-less probe then
                // decides EOP availability instead.
                if (nowUtc >= item.HoldUntilUtc)
                {
                    await HandleExpiredItemAsync(domain, item, nowUtc, ct).ConfigureAwait(false);
                    var (probeSuccess, probeDiag, _) = await _transport.ProbeCanaryOnlyAsync(domain, ct).ConfigureAwait(false);
                    isSuccess = probeSuccess;
                    canaryError = probeSuccess ? null : probeDiag;
                }
                else
                {
                    // Pooled sessions are not used here, so the probe proves that a fresh
                    // connection can be opened.
                    var outcome = await AttemptWireDeliveryAsync(domain, rt, item, allowPooledSession: false, ct).ConfigureAwait(false);
                    nowUtc = _time.GetUtcNow();

                    if (outcome.Kind == BackupMxDeliveryOutcomeKind.Delivered)
                    {
                        await FinalizeDeliveredItemAsync(domain, item, outcome, nowUtc, ct).ConfigureAwait(false);
                        isSuccess = true;
                    }
                    else if (outcome.Kind == BackupMxDeliveryOutcomeKind.PermanentFailure5xx)
                    {
                        await HandlePermanentRejectedItemAsync(domain, item, outcome, nowUtc, ct).ConfigureAwait(false);
                        // A 5xx rejection counts as recovery only when TLS was verified, which
                        // shows the target answered over a verified channel; without TLS
                        // verification it counts as a failed probe.
                        isSuccess = outcome.TlsVerified;
                        if (!isSuccess)
                        {
                            canaryError = outcome.Diagnostic;
                        }
                    }
                    else
                    {
                        // Any other outcome defers the probe item with its own backoff and keeps
                        // the circuit degraded.
                        await DeferClaimedItemAsync(domain, item, outcome.SmtpCode, outcome.Diagnostic, outcome.TlsVerified, nowUtc, ct).ConfigureAwait(false);
                        isSuccess = false;
                        canaryError = outcome.Diagnostic;
                    }
                }
            }
            else
            {
                // 2. No pending item: run a probe without a message
                var (probeSuccess, probeDiag, _) = await _transport.ProbeCanaryOnlyAsync(domain, ct).ConfigureAwait(false);
                nowUtc = _time.GetUtcNow();
                isSuccess = probeSuccess;
                canaryError = probeSuccess ? null : probeDiag;
            }

            if (isSuccess)
            {
                // The initial drain rate stays between 1 and the domain's own drain rate. Example:
                // an initial 20 with a domain rate of 10 gives 10; a domain rate of 0 gives 1.
                var initialRate = Math.Clamp(_options.InitialDrainRatePerMin, 1, Math.Max(1, domain.DrainRatePerMin));
                // The runtime is reset before the store update so that a drain sweep reading the
                // new state finds matching pacing.
                rt.EnterDraining(initialRate, nowUtc);

                // Stores the draining state with zero failures and no error. nowUtc fills the
                // argument that the other calls fill with domain.LastCanaryAtUtc, which stamps
                // this probe time.
                await _store.UpdateCircuitStateAsync(domain.DomainId, "draining", 0, null, nowUtc, ct).ConfigureAwait(false);

                _eventBus.Publish(new MailServerEvent(
                    nowUtc,
                    "BackupMxCanaryRecovered",
                    $"Microsoft 365 EOP Canary succeeded for {domain.DomainName}; entering AIMD Smart Drain at {initialRate} msgs/min (1 connection).",
                    domain.TenantId));

                // Wake worker loop
                NotifyNewWork(domain.DomainId);
            }
            else
            {
                // The failure count grows from the persisted value, so it keeps rising across
                // probes and restarts.
                var nextFailures = domain.ConsecutiveFailures + 1;
                // Each failed probe schedules the next one at the jittered canary interval from
                // now.
                var nextCanaryDelay = ComputeJitteredCanaryDelay();
                var nextCanaryAtUtc = nowUtc + nextCanaryDelay;
                rt.EnterDegraded(nextFailures, nextCanaryAtUtc);

                // Stores the probe diagnostic, or a fixed text when none was produced.
                await _store.UpdateCircuitStateAsync(domain.DomainId, "degraded", nextFailures, canaryError ?? "Canary probe failed", nowUtc, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            // The gate is released on every path so later probes for this domain can run.
            rt.CanaryGate.Release();
        }
    }

    /// <summary>
    /// Delivers one claimed item and applies its outcome. Returns true when the calling batch must
    /// stop.
    /// </summary>
    private async Task<bool> DeliverSingleClaimedItemAsync(BackupMxDomain domain, DomainRuntime rt, BackupMxQueueItem item, bool isDraining, CancellationToken ct)
    {
        var outcome = await AttemptWireDeliveryAsync(domain, rt, item, allowPooledSession: true, ct).ConfigureAwait(false);
        var nowUtc = _time.GetUtcNow();

        switch (outcome.Kind)
        {
            case BackupMxDeliveryOutcomeKind.Delivered:
                await FinalizeDeliveredItemAsync(domain, item, outcome, nowUtc, ct).ConfigureAwait(false);
                // During draining this may raise the rate additively. On a healthy domain it only
                // resets failures and restores the configured connection limit.
                rt.RecordSuccess(isDraining, domain.DrainRatePerMin, domain.MaxConcurrentConnections, _options.DrainAdditiveStepPerMin, _options.DrainIncreaseWindow, nowUtc);
                // A healthy domain that had persisted failures below the threshold is reset to
                // zero by its first success, and LastCanaryAtUtc is kept.
                if (!isDraining && domain.ConsecutiveFailures > 0)
                {
                    await _store.UpdateCircuitStateAsync(domain.DomainId, "healthy", 0, null, domain.LastCanaryAtUtc, ct).ConfigureAwait(false);
                }
                return false;

            case BackupMxDeliveryOutcomeKind.PermanentFailure5xx:
                await HandlePermanentRejectedItemAsync(domain, item, outcome, nowUtc, ct).ConfigureAwait(false);
                // A permanent rejection is about the message rather than target availability, so
                // it does not count toward opening the circuit.
                return false;

            case BackupMxDeliveryOutcomeKind.RateLimited421Or451:
                if (isDraining)
                {
                    // The multiplicative decrease applies only while draining. Example: 40
                    // msgs/min becomes 20, but never falls below the configured minimum (at least
                    // 1).
                    var minRate = _options.MinDrainRatePerMin;
                    var throttledRate = rt.ApplyMultiplicativeDecrease(minRate, nowUtc);
                    _eventBus.Publish(new MailServerEvent(
                        nowUtc,
                        "BackupMxSmartDrainThrottled",
                        $"EOP returned {outcome.SmtpCode} during Smart Drain for {domain.DomainName}; AIMD halved rate to {throttledRate} msgs/min.",
                        domain.TenantId));
                }
                // The throttled item is deferred and still counts as a transient failure, so
                // persistent throttling can reopen the circuit.
                await DeferClaimedItemAsync(domain, item, outcome.SmtpCode, outcome.Diagnostic, outcome.TlsVerified, nowUtc, ct).ConfigureAwait(false);
                var isOpened = await RecordFailureAndMaybeOpenCircuitAsync(domain, rt, outcome.Diagnostic, false, nowUtc, ct).ConfigureAwait(false);
                // During draining the batch stops even when the circuit stays closed, so the next
                // send waits for the reduced pacing.
                return isOpened || isDraining; // If throttled during draining, stop this batch

            case BackupMxDeliveryOutcomeKind.TlsOrCertificateFailure:
                // TLS failures are always recorded as not verified, whatever the outcome reported.
                await DeferClaimedItemAsync(domain, item, outcome.SmtpCode, outcome.Diagnostic, false, nowUtc, ct).ConfigureAwait(false);
                // At most one TLS alert per domain every 15 minutes. LastTlsAlertUtc starts at
                // MinValue, so the first failure always alerts.
                if (nowUtc - rt.LastTlsAlertUtc >= TimeSpan.FromMinutes(15))
                {
                    rt.LastTlsAlertUtc = nowUtc;
                    // Sent without awaiting and with CancellationToken.None so shutdown does not
                    // cut it short; the alert method catches its own errors.
                    _ = SendDomainAlertSafeAsync(domain, "tls_validation_failed", outcome.Diagnostic, CancellationToken.None);
                }
                return await RecordFailureAndMaybeOpenCircuitAsync(domain, rt, outcome.Diagnostic, true, nowUtc, ct).ConfigureAwait(false);

            default:
                // All other outcome kinds are deferred and count as transient failures.
                await DeferClaimedItemAsync(domain, item, outcome.SmtpCode, outcome.Diagnostic, outcome.TlsVerified, nowUtc, ct).ConfigureAwait(false);
                return await RecordFailureAndMaybeOpenCircuitAsync(domain, rt, outcome.Diagnostic, false, nowUtc, ct).ConfigureAwait(false);
        }
    }

    private async Task FinalizeDeliveredItemAsync(BackupMxDomain domain, BackupMxQueueItem item, BackupMxDeliveryResult outcome, DateTimeOffset nowUtc, CancellationToken ct)
    {
        // Delete spool blob from disk immediately
        _spoolCrypto.DeleteSpoolBlob(item.EncryptedBlobPath);

        // Marks the item delivered with no next retry, and records the reply code, diagnostic,
        // host used and TLS result.
        await _store.CompleteOrDeferItemAsync(
            item.QueueId,
            "delivered",
            null,
            outcome.SmtpCode,
            outcome.Diagnostic,
            outcome.TargetHostUsed,
            outcome.TlsVerified,
            nowUtc,
            ct).ConfigureAwait(false);

        // Queue-to-delivery latency in whole seconds. Example: created at 10:00:00 and delivered
        // at 10:02:30 gives 150; clock skew below zero gives 0.
        var latencySeconds = Math.Max(0, (int)(nowUtc - item.CreatedAtUtc).TotalSeconds);
        // Adds one to the fourth counter; deferrals add to the fifth counter instead, and both
        // record latency.
        await _store.RecordHourlyStatAsync(
            domain.DomainId,
            nowUtc,
            0,
            0,
            0,
            1,
            0,
            latencySeconds,
            ct).ConfigureAwait(false);

        // Publish events for each original recipient in the queue item
        foreach (var r in item.Recipients)
        {
            // One trace event per recipient in item.Recipients, each with status Delivered and the
            // same outcome details.
            _eventBus.Publish(new MessageTraceRecordedEvent(
                Guid.CreateVersion7(),
                nowUtc,
                domain.TenantId,
                "Outbound",
                "Delivered",
                item.EnvelopeFrom,
                r,
                item.Subject ?? string.Empty,
                item.MessageIdHeader,
                item.SizeBytes,
                outcome.TargetHostUsed,
                outcome.TlsSummary,
                outcome.SmtpCode,
                outcome.Diagnostic,
                null,
                null,
                null));
        }

        // Split DSN bounce reporting for partial recipient failures (authenticated senders only)
        if (outcome.PermanentFailedRecipients.Count > 0)
        {
            // Partial failures bounce only for authenticated senders with a real envelope sender.
            // The null sender "<>" never receives a bounce, so bounces cannot loop.
            if (item.HeaderFromAuthenticated && !string.IsNullOrWhiteSpace(item.EnvelopeFrom) && item.EnvelopeFrom != "<>")
            {
                await SendAuthenticatedDsnBounceAsync(item, outcome.PermanentFailedRecipients, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Finalizes a 5xx rejection: deletes the spool blob, stores the rejected_eop status, traces
    /// every recipient and bounces authenticated senders.
    /// </summary>
    private async Task HandlePermanentRejectedItemAsync(BackupMxDomain domain, BackupMxQueueItem item, BackupMxDeliveryResult outcome, DateTimeOffset nowUtc, CancellationToken ct)
    {
        _spoolCrypto.DeleteSpoolBlob(item.EncryptedBlobPath);

        await _store.CompleteOrDeferItemAsync(
            item.QueueId,
            "rejected_eop",
            null,
            outcome.SmtpCode,
            outcome.Diagnostic,
            outcome.TargetHostUsed,
            outcome.TlsVerified,
            nowUtc,
            ct).ConfigureAwait(false);

        // Publish split trace events for all recipients
        foreach (var r in item.Recipients)
        {
            _eventBus.Publish(new MessageTraceRecordedEvent(
                Guid.CreateVersion7(),
                nowUtc,
                domain.TenantId,
                "Outbound",
                "RejectedEop",
                item.EnvelopeFrom,
                r,
                item.Subject ?? string.Empty,
                item.MessageIdHeader,
                item.SizeBytes,
                outcome.TargetHostUsed,
                outcome.TlsSummary,
                outcome.SmtpCode,
                outcome.Diagnostic,
                null,
                null,
                null));
        }

        // Generate NDR DSN bounce if authenticated
        if (item.HeaderFromAuthenticated && !string.IsNullOrWhiteSpace(item.EnvelopeFrom) && item.EnvelopeFrom != "<>")
        {
            // When the transport listed no per-recipient failures, every recipient is reported
            // with the shared diagnostic.
            var failedList = outcome.PermanentFailedRecipients.Count > 0
                ? outcome.PermanentFailedRecipients
                : item.Recipients.Select(r => (r, outcome.Diagnostic)).ToArray();

            await SendAuthenticatedDsnBounceAsync(item, failedList, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Finalizes an item whose hold window has passed: deletes the spool blob, stores the expired
    /// status with a 451, and bounces authenticated senders for every recipient.
    /// </summary>
    private async Task HandleExpiredItemAsync(BackupMxDomain domain, BackupMxQueueItem item, DateTimeOffset nowUtc, CancellationToken ct)
    {
        _spoolCrypto.DeleteSpoolBlob(item.EncryptedBlobPath);

        // Example: HoldDays 5 gives "Hold window (5 day(s)) expired while Microsoft 365 EOP
        // remained unavailable" after the 451 4.4.7 prefix.
        var diag = $"451 4.4.7 Hold window ({domain.HoldDays} day(s)) expired while Microsoft 365 EOP remained unavailable";

        await _store.CompleteOrDeferItemAsync(
            item.QueueId,
            "expired",
            null,
            451,
            diag,
            domain.TargetHost,
            false,
            nowUtc,
            ct).ConfigureAwait(false);

        // All recipients are reported with the same expiry diagnostic.
        if (item.HeaderFromAuthenticated && !string.IsNullOrWhiteSpace(item.EnvelopeFrom) && item.EnvelopeFrom != "<>")
        {
            var failedList = item.Recipients.Select(r => (r, diag)).ToArray();
            await SendAuthenticatedDsnBounceAsync(item, failedList, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Schedules the next retry from the attempt count, without going past the hold deadline, and
    /// expires the item when that deadline has already passed.
    /// </summary>
    private async Task DeferClaimedItemAsync(BackupMxDomain domain, BackupMxQueueItem item, int smtpCode, string? diagnostic, bool tlsVerified, DateTimeOffset nowUtc, CancellationToken ct)
    {
        // The backoff grows with item.Attempts; see ComputeNextRetryUtc for the steps.
        var nextRetryAt = ComputeNextRetryUtc(item.Attempts, nowUtc);
        // The item expires only when the deadline has actually passed; a retry landing after the
        // deadline while time remains is clamped below instead.
        if (nextRetryAt >= item.HoldUntilUtc && nowUtc >= item.HoldUntilUtc)
        {
            await HandleExpiredItemAsync(domain, item, nowUtc, ct).ConfigureAwait(false);
            return;
        }

        if (nextRetryAt > item.HoldUntilUtc)
        {
            // Example: hold ends at 12:00, now is 11:59, backoff gives 12:05; the retry is set to
            // 12:00, when the drain loop's own hold check expires the item.
            nextRetryAt = item.HoldUntilUtc;
        }

        await _store.CompleteOrDeferItemAsync(
            item.QueueId,
            "deferred",
            nextRetryAt,
            smtpCode,
            diagnostic,
            domain.TargetHost,
            tlsVerified,
            nowUtc,
            ct).ConfigureAwait(false);

        // Deferral latency is measured from queue entry, like delivery latency.
        var latencySeconds = Math.Max(0, (int)(nowUtc - item.CreatedAtUtc).TotalSeconds);
        await _store.RecordHourlyStatAsync(
            domain.DomainId,
            nowUtc,
            0,
            0,
            0,
            0,
            1,
            latencySeconds,
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Counts a transient failure and opens the circuit when the threshold is reached. Returns true
    /// only when this call opened it.
    /// </summary>
    private async Task<bool> RecordFailureAndMaybeOpenCircuitAsync(BackupMxDomain domain, DomainRuntime rt, string errorDiagnostic, bool isTlsFailure, DateTimeOffset nowUtc, CancellationToken ct)
    {
        // The runtime takes the larger of its own and the persisted count before adding one.
        // Example with a threshold of 3: persisted 2 and runtime 1 give 3, which opens the
        // circuit.
        var failures = rt.RecordTransientFailure(domain.ConsecutiveFailures);
        // A threshold of zero or less is treated as 1, so a single failure opens the circuit.
        var threshold = Math.Max(1, _options.ConsecutiveFailuresToOpenCircuit);

        if (failures >= threshold)
        {
            // Circuit breaker opened
            var nextCanaryDelay = ComputeJitteredCanaryDelay();
            var nextCanaryAtUtc = nowUtc + nextCanaryDelay;
            // Switches the runtime first, so other items in flight see IsDegraded and defer.
            rt.EnterDegraded(failures, nextCanaryAtUtc);

            // Pooled sessions to the failing target are closed, so canaries and later drains start
            // with fresh connections.
            await rt.DisposeAllIdleSessionsAsync().ConfigureAwait(false);

            await _store.UpdateCircuitStateAsync(domain.DomainId, "degraded", failures, errorDiagnostic, domain.LastCanaryAtUtc, ct).ConfigureAwait(false);

            _eventBus.Publish(new MailServerEvent(
                nowUtc,
                "BackupMxCircuitOpened",
                $"Backup-MX circuit OPEN (Degraded) for {domain.DomainName} after {failures} consecutive EOP failures: {errorDiagnostic}",
                domain.TenantId));

            // The circuit-open alert runs in the background, like the TLS alert.
            _ = SendDomainAlertSafeAsync(domain, "circuit_open", errorDiagnostic, CancellationToken.None);
            return true;
        }

        // Below the threshold the persisted state stays unchanged, while the new count and last
        // error are stored.
        await _store.UpdateCircuitStateAsync(domain.DomainId, domain.CircuitState, failures, errorDiagnostic, domain.LastCanaryAtUtc, ct).ConfigureAwait(false);
        return false;
    }

    /// <summary>
    /// Switches draining to healthy once nothing is pending or deferred. A runtime with recent
    /// failures blocks the switch.
    /// </summary>
    private async Task CheckDrainingCompletionAsync(BackupMxDomain domain, DomainRuntime rt, DateTimeOffset nowUtc, CancellationToken ct)
    {
        if (rt.ConsecutiveFailures > 0)
        {
            return;
        }

        var summary = await _store.GetQueueSummaryAsync(domain.DomainId, nowUtc, ct).ConfigureAwait(false);
        // Both pending and deferred counts must be zero; deferred items still await redelivery.
        if (summary.PendingCount == 0 && summary.DeferredCount == 0)
        {
            await TransitionDrainingToHealthyAsync(domain, rt, nowUtc, ct).ConfigureAwait(false);
        }
    }

    private async Task TransitionDrainingToHealthyAsync(BackupMxDomain domain, DomainRuntime rt, DateTimeOffset nowUtc, CancellationToken ct)
    {
        // Restores the configured connection limit and clears failure flags; the drain rate and
        // token bucket are left as they are.
        rt.InitializeHealthy(domain.MaxConcurrentConnections);

        await _store.UpdateCircuitStateAsync(domain.DomainId, "healthy", 0, null, domain.LastCanaryAtUtc, ct).ConfigureAwait(false);

        var msg = $"Microsoft 365 EOP for {domain.DomainName} is healthy again; Smart Drain completed with 0 pending messages.";
        _eventBus.Publish(new MailServerEvent(
            nowUtc,
            "BackupMxCircuitRecovered",
            msg,
            domain.TenantId));

        _ = SendDomainAlertSafeAsync(domain, "circuit_recovered", msg, CancellationToken.None);
    }

    /// <summary>
    /// Builds and enqueues a DSN bounce for the authenticated sender. Any failure other than
    /// cancellation is logged and swallowed.
    /// </summary>
    private async Task SendAuthenticatedDsnBounceAsync(BackupMxQueueItem item, IReadOnlyList<(string Address, string Diagnostic)> failedRecipients, CancellationToken ct)
    {
        // The guards repeat the callers' checks, so a direct call cannot bounce to "<>" or send an
        // empty report.
        if (!item.HeaderFromAuthenticated || string.IsNullOrWhiteSpace(item.EnvelopeFrom) || item.EnvelopeFrom == "<>" || failedRecipients.Count == 0)
        {
            return;
        }

        var bareSender = MailDeliveryPipeline.ExtractBareEmail(item.EnvelopeFrom);
        // The sender must pass the pipeline's envelope check and MimeKit parsing; otherwise no
        // bounce is produced.
        if (!MailDeliveryPipeline.IsValidEnvelopeAddress(bareSender) || !MailboxAddress.TryParse(bareSender, out var senderMailboxAddr))
        {
            return;
        }

        try
        {
            // The reporting host comes first from the diagnostics service, then from the HELO
            // name, and finally "localhost".
            var serverHost = _services?.GetService<ServerNetworkDiagnosticsService>()?.CurrentServerHostName ?? _smtpOptions.EffectiveHeloHostname;
            if (string.IsNullOrWhiteSpace(serverHost))
            {
                serverHost = "localhost";
            }

            // Without both stores no message can be queued here; the pipeline's own DSN delivery
            // is used if present, and otherwise nothing is sent.
            if (_mailStore is null || _blobStore is null)
            {
                if (_deliveryPipeline is not null)
                {
                    await _deliveryPipeline.DeliverDsnBounceAsync(bareSender, failedRecipients, serverHost, ct).ConfigureAwait(false);
                }
                return;
            }

            var msg = new MimeMessage
            {
                MessageId = MimeUtils.GenerateMessageId(serverHost),
                Date = Evribex.Security.Outbound.OutboundMimeNormalizer.ResolveSenderDate(),
                Subject = "Undelivered Mail Returned to Sender"
            };

            msg.From.Add(new MailboxAddress("Mail Delivery Subsystem", $"MAILER-DAEMON@{serverHost}"));
            msg.To.Add(senderMailboxAddr);
            // The Auto-Submitted value "auto-replied" marks the bounce as automatic, so other
            // systems do not answer it automatically.
            msg.Headers.Add("Auto-Submitted", "auto-replied");

            if (!string.IsNullOrWhiteSpace(item.MessageIdHeader))
            {
                msg.InReplyTo = item.MessageIdHeader;
            }

            var sb = new StringBuilder();
            sb.AppendLine("This is the evribex Backup-MX continuity system.");
            sb.AppendLine();
            sb.AppendLine($"Your authenticated message to {item.DomainName} could not be delivered to Microsoft 365:");
            sb.AppendLine();

            foreach (var (recipient, diag) in failedRecipients)
            {
                // Recipients and diagnostics pass through the pipeline's sanitizer before entering
                // the human-readable part.
                sb.AppendLine($"  <{MailDeliveryPipeline.SanitizeRejectReason(recipient)}>: {MailDeliveryPipeline.SanitizeRejectReason(diag)}");
            }

            var deliveryStatusSb = new StringBuilder();
            // The machine-readable part uses explicit CRLF line endings and a blank line after
            // each field group, as the delivery-status format requires.
            deliveryStatusSb.Append($"Reporting-MTA: dns; {serverHost}\r\n");
            deliveryStatusSb.Append($"Arrival-Date: {DateUtils.FormatDate(item.CreatedAtUtc)}\r\n\r\n");

            foreach (var (recipient, diag) in failedRecipients)
            {
                deliveryStatusSb.Append($"Final-Recipient: rfc822; {MailDeliveryPipeline.SanitizeRejectReason(recipient)}\r\n");
                deliveryStatusSb.Append($"Action: failed\r\n");
                // Every failed recipient is reported with the generic permanent status 5.0.0,
                // whatever the SMTP code was.
                deliveryStatusSb.Append($"Status: 5.0.0\r\n");
                deliveryStatusSb.Append($"Diagnostic-Code: smtp; {MailDeliveryPipeline.SanitizeRejectReason(diag)}\r\n\r\n");
            }

            // A multipart/report holds the readable text first, then the delivery-status part.
            var report = new MultipartReport("delivery-status");
            report.Add(new TextPart("plain") { Text = sb.ToString() });
            report.Add(new MessageDeliveryStatus
            {
                Content = new MimeContent(new MemoryStream(Encoding.ASCII.GetBytes(deliveryStatusSb.ToString())), ContentEncoding.Default)
            });

            msg.Body = report;

            Evribex.Security.Outbound.OutboundMimeNormalizer.NormalizeComposedMessage(msg);

            using var rawMs = new MemoryStream();
            await msg.WriteToAsync(rawMs, ct).ConfigureAwait(false);
            var rawBytes = rawMs.ToArray();

            if (_deliveryPipeline is not null)
            {
                // If the sender resolves to local users, the pipeline's DSN delivery is used
                // instead and the composed message is not enqueued.
                var localCheck = await _deliveryPipeline.ResolveRecipientAddressAsync(bareSender, "<>", 0, ct).ConfigureAwait(false);
                if (localCheck.LocalUsers.Count > 0)
                {
                    await _deliveryPipeline.DeliverDsnBounceAsync(bareSender, failedRecipients, serverHost, ct).ConfigureAwait(false);
                    return;
                }
            }

            // The raw message is stored as a blob and its reference recorded, so the queue item
            // can point to it by SHA-256.
            var blob = await _blobStore.PutAsync(new MemoryStream(rawBytes, writable: false), null, ct).ConfigureAwait(false);
            await _mailStore.UpsertBlobRefAsync(blob, ct).ConfigureAwait(false);

            var queueItemId = Guid.CreateVersion7();
            // The bounce is queued at priority 1 with the null sender "<>", so a failure of the
            // bounce itself cannot produce another bounce.
            var queueItem = new SmtpQueueItem
            {
                Id = queueItemId,
                TenantId = item.TenantId,
                Priority = 1,
                Status = QueueItemStatus.Pending,
                SenderAddress = "<>",
                BlobSha256Hex = blob.Sha256Hex,
                SizeBytes = rawBytes.LongLength,
                Recipients =
                [
                    new SmtpQueueRecipient
                    {
                        QueueItemId = queueItemId,
                        RecipientAddress = bareSender,
                        OriginalAddress = bareSender,
                        Status = QueueItemStatus.Pending
                    }
                ]
            };

            await _mailStore.EnqueueSmtpAsync(queueItem, ct).ConfigureAwait(false);
            // Other components learn of the new pending item through the event bus.
            _eventBus.Publish(new QueueChangedEvent(queueItemId, QueueItemStatus.Pending, "Backup-MX authenticated S1 DSN"));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Bounce failures never affect the Backup-MX item, which was already finalized before
            // this call.
            _logger.LogWarning(ex, "Could not enqueue authenticated Backup-MX DSN bounce for queue item {QueueId}.", item.QueueId);
        }
    }

    /// <summary>
    /// Sends an outage or recovery alert by email and by webhook. Each channel runs only when
    /// configured, and any error other than cancellation is logged.
    /// </summary>
    private async Task SendDomainAlertSafeAsync(BackupMxDomain domain, string eventKind, string detail, CancellationToken ct)
    {
        try
        {
            var nowUtc = _time.GetUtcNow();

            // 1. Native Email Alerts
            if (domain.AlertEmails is { Length: > 0 } && _mailStore is not null && _blobStore is not null)
            {
                var isOutage = eventKind != "circuit_recovered";
                var targets = domain.AlertEmails
                    .Select(MailDeliveryPipeline.ExtractBareEmail)
                    .Where(MailDeliveryPipeline.IsValidEnvelopeAddress)
                    .Where(e => !isOutage || !e.EndsWith("@" + domain.DomainName, StringComparison.OrdinalIgnoreCase))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                // When no valid target remains, the email part is skipped and the webhook still
                // runs.
                if (targets.Length > 0)
                {
                    var serverHost = _services?.GetService<ServerNetworkDiagnosticsService>()?.CurrentServerHostName ?? _smtpOptions.EffectiveHeloHostname;
                    if (string.IsNullOrWhiteSpace(serverHost))
                    {
                        serverHost = "localhost";
                    }

                    var msg = new MimeMessage
                    {
                        MessageId = MimeUtils.GenerateMessageId(serverHost),
                        Date = Evribex.Security.Outbound.OutboundMimeNormalizer.ResolveSenderDate(),
                        Subject = $"[evribex Backup-MX] {domain.DomainName}: {eventKind}"
                    };
                    msg.From.Add(new MailboxAddress("evribex Continuity Monitor", $"postmaster@{serverHost}"));
                    foreach (var target in targets)
                    {
                        if (MailboxAddress.TryParse(target, out var mbox))
                        {
                            msg.To.Add(mbox);
                        }
                    }
                    msg.Headers.Add("Auto-Submitted", "auto-generated");
                    msg.Body = new TextPart("plain")
                    {
                        Text = $"Domain: {domain.DomainName}\r\n" +
                               $"Event: {eventKind}\r\n" +
                               $"Target EOP Host: {domain.TargetHost}:{domain.TargetPort}\r\n" +
                               $"Timestamp (UTC): {nowUtc:O}\r\n" +
                               $"Detail: {detail}\r\n"
                    };

                    Evribex.Security.Outbound.OutboundMimeNormalizer.NormalizeComposedMessage(msg);

                    using var ms = new MemoryStream();
                    await msg.WriteToAsync(ms, ct).ConfigureAwait(false);
                    var raw = ms.ToArray();

                    var blob = await _blobStore.PutAsync(new MemoryStream(raw, writable: false), null, ct).ConfigureAwait(false);
                    await _mailStore.UpsertBlobRefAsync(blob, ct).ConfigureAwait(false);

                    var qid = Guid.CreateVersion7();
                    // Alerts are queued at priority 2 with the null sender, with one queue
                    // recipient for each target address.
                    await _mailStore.EnqueueSmtpAsync(new SmtpQueueItem
                    {
                        Id = qid,
                        TenantId = domain.TenantId,
                        Priority = 2,
                        Status = QueueItemStatus.Pending,
                        SenderAddress = "<>",
                        BlobSha256Hex = blob.Sha256Hex,
                        SizeBytes = raw.LongLength,
                        Recipients = targets.Select(t => new SmtpQueueRecipient
                        {
                            QueueItemId = qid,
                            RecipientAddress = t,
                            OriginalAddress = t,
                            Status = QueueItemStatus.Pending
                        }).ToArray()
                    }, ct).ConfigureAwait(false);

                    _eventBus.Publish(new QueueChangedEvent(qid, QueueItemStatus.Pending, $"Backup-MX alert {eventKind}"));
                }
            }

            // 2. Outbound HTTP Webhook Alerts
            if (!string.IsNullOrWhiteSpace(domain.AlertWebhookUrl) && Uri.TryCreate(domain.AlertWebhookUrl.Trim(), UriKind.Absolute, out var webhookUri))
            {
                // Validation runs before any payload is built; if it throws, the catch below logs
                // the error and no request is sent.
                await _targetValidator.ValidateWebhookUriAsync(webhookUri, ct).ConfigureAwait(false);

                // The reported circuit state follows the event where it is known. Example:
                // circuit_open reports degraded, circuit_recovered reports healthy, and
                // tls_validation_failed reports the domain's current state.
                var payload = new
                {
                    Event = eventKind,
                    DomainId = domain.DomainId,
                    Domain = domain.DomainName,
                    TargetHost = domain.TargetHost,
                    CircuitState = eventKind == "circuit_open" ? "degraded" : (eventKind == "circuit_recovered" ? "healthy" : domain.CircuitState),
                    Detail = detail,
                    TimestampUtc = nowUtc
                };

                var payloadJson = JsonSerializer.Serialize(payload, WebhookJsonOpts);

                string? secret = null;
                // A stored per-domain secret is unprotected under a purpose string that includes
                // the domain id.
                if (!string.IsNullOrWhiteSpace(domain.AlertWebhookSecretProtected))
                {
                    secret = await _keyring.UnprotectAsync($"backup-mx-webhook:{domain.DomainId:N}", domain.AlertWebhookSecretProtected, ct).ConfigureAwait(false);
                }

                byte[] keyBytes;
                // The secret's UTF-8 bytes become the HMAC key; without a secret, a key derived
                // from the keyring for this domain is used.
                if (!string.IsNullOrEmpty(secret))
                {
                    keyBytes = Encoding.UTF8.GetBytes(secret);
                }
                else
                {
                    keyBytes = await _keyring.DeriveKeyAsync($"backup-mx-webhook-mac:{domain.DomainId:N}", ct).ConfigureAwait(false);
                }

                var unixSeconds = nowUtc.ToUnixTimeSeconds();
                // The MAC covers "timestamp.json". For example, "1700000000.{...}" is signed, and
                // the receiver must rebuild it from the X-Evribex-Timestamp header and the body.
                var macPayload = Encoding.UTF8.GetBytes($"{unixSeconds}.{payloadJson}");
                // The signature is lowercase hex and is sent as "sha256=<hex>".
                var signatureHex = Convert.ToHexStringLower(HMACSHA256.HashData(keyBytes, macPayload));

                // The named client lets handlers and settings for webhook traffic be configured
                // apart from other HTTP use.
                using var http = _httpClientFactory.CreateClient("evribex-backup-mx-webhook");
                using var req = new HttpRequestMessage(HttpMethod.Post, webhookUri);
                req.Content = new StringContent(payloadJson, Encoding.UTF8, "application/json");
                // Headers are added without validation so the event, timestamp and signature
                // values are sent exactly as built.
                req.Headers.TryAddWithoutValidation("X-Evribex-Event", eventKind);
                req.Headers.TryAddWithoutValidation("X-Evribex-Timestamp", unixSeconds.ToString(CultureInfo.InvariantCulture));
                req.Headers.TryAddWithoutValidation("X-Evribex-Signature", $"sha256={signatureHex}");

                // The linked source adds a ten-second timeout on top of the caller's token.
                using var webhookCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                webhookCts.CancelAfter(TimeSpan.FromSeconds(10));

                // The response is disposed once it arrives.
                using var resp = await http.SendAsync(req, webhookCts.Token).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Backup-MX alert dispatch ({EventKind}) for {Domain} encountered an error.", eventKind, domain.DomainName);
        }
    }

    /// <summary>
    /// Returns the runtime for a domain, creating it from the persisted circuit state the first
    /// time. Later calls return the same instance, whatever state is then stored.
    /// </summary>
    private DomainRuntime GetOrCreateRuntime(BackupMxDomain domain)
    {
        // Under contention the factory can run more than once, but ConcurrentDictionary keeps one
        // result for every caller.
        return _runtimes.GetOrAdd(domain.DomainId, _ =>
        {
            var rt = new DomainRuntime();
            if (string.Equals(domain.CircuitState, "degraded", StringComparison.OrdinalIgnoreCase))
            {
                // The first canary after a restart is scheduled one jittered interval after the
                // last canary, or after the circuit change when there was none; if that time has
                // passed, the probe is due at once.
                var nextAt = domain.LastCanaryAtUtc ?? domain.CircuitChangedAtUtc;
                // At least one failure is recorded, so a degraded runtime never starts with a zero
                // count.
                rt.EnterDegraded(Math.Max(1, domain.ConsecutiveFailures), nextAt + ComputeJitteredCanaryDelay());
            }
            else if (string.Equals(domain.CircuitState, "draining", StringComparison.OrdinalIgnoreCase))
            {
                // A draining domain resumes at the initial rate with a fresh token bucket, not at
                // the rate it had reached before.
                rt.EnterDraining(Math.Clamp(_options.InitialDrainRatePerMin, 1, Math.Max(1, domain.DrainRatePerMin)), _time.GetUtcNow());
            }
            else
            {
                rt.InitializeHealthy(domain.MaxConcurrentConnections);
            }
            return rt;
        });
    }

    /// <summary>
    /// Returns the canary interval (60 seconds if unset) shifted by a uniform random amount within
    /// plus or minus the configured jitter, never below 100 ms.
    /// </summary>
    private TimeSpan ComputeJitteredCanaryDelay()
    {
        var baseMs = _options.CanaryInterval > TimeSpan.Zero ? _options.CanaryInterval : TimeSpan.FromSeconds(60);
        var jitterMs = Math.Max(0, _options.CanaryJitter.TotalMilliseconds);

        if (jitterMs <= 0)
        {
            return baseMs;
        }

        // Apply random jitter between -100% and +100% of the configured jitter
        var rand = RandomNumberGenerator.GetInt32(0, 20001) - 10000; // -10000 to 10000
        // Example: base 60 s, jitter 10 s, random value 5000 gives +5 s, so 65 s; -10000 gives 50
        // s.
        var jitterMs2 = (rand / 10000.0) * jitterMs;

        // Ensure minimum 100ms
        var finalDelay = baseMs + TimeSpan.FromMilliseconds(jitterMs2);
        // A large jitter could drive the delay to zero or below, so it is floored at 100 ms.
        return finalDelay < TimeSpan.FromMilliseconds(100) ? TimeSpan.FromMilliseconds(100) : finalDelay;
    }

    /// <summary>
    /// Step backoff from the initial retry delay (15 seconds if unset), doubling per attempt up to
    /// 16 times base, with per-step caps of 1, 3, 5 and 15 minutes.
    /// </summary>
    private DateTimeOffset ComputeNextRetryUtc(int attemptsAlreadyMade, DateTimeOffset nowUtc)
    {
        var baseDelay = _options.InitialRetryDelay > TimeSpan.Zero ? _options.InitialRetryDelay : TimeSpan.FromSeconds(15);
        // Example with a 15 s base: attempts 0 or 1 wait 15 s, 2 wait 30 s, 3 wait 60 s, 4 wait
        // 120 s, 5 or more wait 240 s. With a 60 s base, attempt 2 is capped at 1 minute.
        var delay = attemptsAlreadyMade switch
        {
            <= 1 => baseDelay,
            2 => TimeSpan.FromTicks(Math.Min(TimeSpan.FromMinutes(1).Ticks, baseDelay.Ticks * 2)),
            3 => TimeSpan.FromTicks(Math.Min(TimeSpan.FromMinutes(3).Ticks, baseDelay.Ticks * 4)),
            4 => TimeSpan.FromTicks(Math.Min(TimeSpan.FromMinutes(5).Ticks, baseDelay.Ticks * 8)),
            _ => TimeSpan.FromTicks(Math.Min(TimeSpan.FromMinutes(15).Ticks, baseDelay.Ticks * 16))
        };

        return nowUtc + delay;
    }

    /// <summary>
    /// Cycles through the idle pool once, disposing sessions that can no longer be reused and
    /// putting the rest back in order.
    /// </summary>
    private static async Task PruneExpiredIdleSessionsAsync(DomainRuntime rt, DateTimeOffset nowUtc)
    {
        // The count is read first because reusable sessions are re-enqueued; without the bound,
        // the loop would visit them again forever.
        var count = rt.IdleSessions.Count;
        for (int i = 0; i < count; i++)
        {
            if (!rt.IdleSessions.TryDequeue(out var session))
            {
                // Another thread may have taken the remaining sessions, so an empty queue ends the
                // pass early.
                break;
            }

            if (session.CanReuse(nowUtc))
            {
                rt.IdleSessions.Enqueue(session); // Return healthy session to the back of the queue
            }
            else
            {
                await session.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Mutable per-domain state shared by drain workers and the canary path; every changing member
    /// except the idle pool, the canary gate and LastTlsAlertUtc is updated under _sync.
    /// </summary>
    private sealed class DomainRuntime
    {
        /// <summary>
        /// One lock guards rate, connections, failures, canary time and token bucket together, so
        /// each method sees them in a consistent state.
        /// </summary>
        private readonly Lock _sync = new();
        /// <summary>
        /// Reusable EOP sessions; the pruning pass and circuit opening empty or trim this pool.
        /// </summary>
        public readonly ConcurrentQueue<BackupMxEopSession> IdleSessions = new();
        /// <summary>
        /// Single-permit gate that limits each domain to one canary at a time.
        /// </summary>
        public readonly SemaphoreSlim CanaryGate = new(1, 1);

        /// <summary>
        /// The rate and connection defaults hold only until GetOrCreateRuntime applies the
        /// persisted state.
        /// </summary>
        public int CurrentRatePerMin { get; private set; } = 20;
        public int AllowedConnections { get; private set; } = 3;
        /// <summary>
        /// A public field rather than a property, so snapshots can pass it by ref to Volatile.Read.
        /// </summary>
        public int ActiveConnections;

        public int ConsecutiveFailures { get; private set; }
        public bool IsDegraded { get; private set; }
        public DateTimeOffset? NextCanaryAtUtc { get; private set; }

        /// <summary>
        /// Start of the current AIMD window, moved on each rate increase, each multiplicative
        /// decrease and each cleared error window.
        /// </summary>
        public DateTimeOffset LastRateIncreaseOrErrorUtc { get; private set; } = DateTimeOffset.UtcNow;
        /// <summary>
        /// Set only by the TLS failure path, which uses it to limit TLS alerts to one per 15
        /// minutes.
        /// </summary>
        public DateTimeOffset LastTlsAlertUtc { get; set; } = DateTimeOffset.MinValue;

        /// <summary>
        /// Set by any failure; while it is set, the next window passes without a rate increase.
        /// </summary>
        private bool _hadWindowError;
        /// <summary>
        /// Fractional send tokens; EnterDraining starts the bucket at one so the first drained send
        /// goes out without waiting.
        /// </summary>
        private double _tokens = 1.0;
        private DateTimeOffset _lastTokenRefillUtc = DateTimeOffset.UtcNow;

        /// <summary>
        /// Clamps the connection limit to 1 through 10 and clears the failure state; rate and
        /// canary time are not changed.
        /// </summary>
        public void InitializeHealthy(int maxConnections)
        {
            lock (_sync)
            {
                AllowedConnections = Math.Clamp(maxConnections, 1, 10);
                ConsecutiveFailures = 0;
                IsDegraded = false;
                _hadWindowError = false;
            }
        }

        /// <summary>
        /// Degraded allows one connection and records when the next canary is due.
        /// </summary>
        public void EnterDegraded(int failures, DateTimeOffset nextCanaryUtc)
        {
            lock (_sync)
            {
                ConsecutiveFailures = failures;
                IsDegraded = true;
                NextCanaryAtUtc = nextCanaryUtc;
                AllowedConnections = 1;
            }
        }

        public void ForceCanaryDueNow(DateTimeOffset nowUtc)
        {
            lock (_sync)
            {
                NextCanaryAtUtc = nowUtc;
            }
        }

        /// <summary>
        /// A missing canary time counts as due, so a runtime never waits forever for its first
        /// probe.
        /// </summary>
        public bool IsCanaryDue(DateTimeOffset nowUtc)
        {
            lock (_sync)
            {
                return !NextCanaryAtUtc.HasValue || nowUtc >= NextCanaryAtUtc.Value;
            }
        }

        /// <summary>
        /// Resets rate, connections, failures, window and bucket together, so draining starts from
        /// a known pace.
        /// </summary>
        public void EnterDraining(int initialRatePerMin, DateTimeOffset nowUtc)
        {
            lock (_sync)
            {
                CurrentRatePerMin = Math.Max(1, initialRatePerMin);
                AllowedConnections = 1;
                ConsecutiveFailures = 0;
                IsDegraded = false;
                NextCanaryAtUtc = null;
                LastRateIncreaseOrErrorUtc = nowUtc;
                _hadWindowError = false;
                _tokens = 1.0;
                _lastTokenRefillUtc = nowUtc;
            }
        }

        /// <summary>
        /// Resets failures. When healthy it restores the configured connection limit; when draining
        /// it applies the additive increase at most once per window.
        /// </summary>
        public void RecordSuccess(bool isDraining, int maxRatePerMin, int maxConnections, int additiveStep, TimeSpan increaseWindow, DateTimeOffset nowUtc)
        {
            lock (_sync)
            {
                ConsecutiveFailures = 0;

                if (!isDraining)
                {
                    AllowedConnections = Math.Clamp(maxConnections, 1, 10);
                    return;
                }

                // Smart Drain active
                if (_hadWindowError)
                {
                    // After an error, a full quiet window must pass before the flag clears, and
                    // the increase comes one window later. Example with 60 s: error at t=0,
                    // success at t=70 clears, increase possible from t=130.
                    if (nowUtc - LastRateIncreaseOrErrorUtc >= increaseWindow)
                    {
                        _hadWindowError = false; // clean up error flag
                        LastRateIncreaseOrErrorUtc = nowUtc;
                    }
                    return;
                }

                if (nowUtc - LastRateIncreaseOrErrorUtc >= increaseWindow)
                {
                    // The ceiling is the domain's drain rate but never below 10. Example: rate 20,
                    // step 5, max 100 gives 25.
                    var hardMax = Math.Max(10, maxRatePerMin);
                    CurrentRatePerMin = Math.Min(hardMax, CurrentRatePerMin + Math.Max(1, additiveStep));

                    var connectionCap = Math.Clamp(maxConnections, 1, 10);
                    // Connections follow the rate in tiers: up to 20/min one connection, up to
                    // 60/min at most two, above that the configured cap. Example: 25/min allows 2.
                    AllowedConnections = CurrentRatePerMin <= 20 ? 1 : CurrentRatePerMin <= 60 ? Math.Min(connectionCap, 2) : connectionCap;
                    LastRateIncreaseOrErrorUtc = nowUtc;
                }
            }
        }

        public int RecordTransientFailure(int persistedFailures)
        {
            lock (_sync)
            {
                // The larger of the local and persisted counts plus one, so concurrent workers and
                // restarts never lower the count.
                ConsecutiveFailures = Math.Max(ConsecutiveFailures, persistedFailures) + 1;
                _hadWindowError = true;
                return ConsecutiveFailures;
            }
        }

        public int ApplyMultiplicativeDecrease(int minRatePerMin, DateTimeOffset nowUtc)
        {
            lock (_sync)
            {
                var floor = Math.Max(1, minRatePerMin);
                // Integer halving with a floor. Example: 25 becomes 12, and 3 with a floor of 2
                // becomes 2.
                CurrentRatePerMin = Math.Max(floor, CurrentRatePerMin / 2);
                AllowedConnections = 1;
                _hadWindowError = true;
                LastRateIncreaseOrErrorUtc = nowUtc;
                // Emptying the bucket makes the next drained send wait for a full token at the new
                // rate.
                _tokens = 0.0; // force immediate pacing delay
                _lastTokenRefillUtc = nowUtc;
                return CurrentRatePerMin;
            }
        }

        public bool TryAcquireConnectionSlot(bool isDraining, int configuredMaxConns)
        {
            lock (_sync)
            {
                // Draining uses the AIMD connection limit; healthy uses the configured maximum
                // clamped to 1 through 10.
                var allowed = isDraining ? Math.Max(1, AllowedConnections) : Math.Clamp(configuredMaxConns, 1, 10);
                if (ActiveConnections >= allowed)
                {
                    return false;
                }

                ActiveConnections++;
                return true;
            }
        }

        public void ReleaseConnectionSlot()
        {
            lock (_sync)
            {
                // The guard keeps the count from going negative if a release ever runs without a
                // matching acquire.
                if (ActiveConnections > 0)
                {
                    ActiveConnections--;
                }
            }
        }

        /// <summary>
        /// Token bucket refilled at rate/60 tokens per second. Returns zero when a token is
        /// available, otherwise the wait needed to earn one.
        /// </summary>
        public TimeSpan ReserveDrainTokenDelay(DateTimeOffset nowUtc)
        {
            lock (_sync)
            {
                var rate = Math.Max(1, CurrentRatePerMin);
                var tokensPerSec = rate / 60.0;

                var elapsedSec = Math.Max(0.0, (nowUtc - _lastTokenRefillUtc).TotalSeconds);
                // The burst size is a tenth of the per-minute rate, kept between 1 and 10.
                // Example: 20/min allows 2, 5/min allows 1, 300/min allows 10.
                var capacity = Math.Clamp(rate / 10.0, 1.0, 10.0);

                // Allow a small burst capacity to accumulate between sends
                _tokens = Math.Min(capacity, _tokens + (elapsedSec * tokensPerSec));
                // The refill time only moves forward, because a reservation may have set it past
                // nowUtc.
                if (nowUtc > _lastTokenRefillUtc)
                {
                    _lastTokenRefillUtc = nowUtc;
                }

                if (_tokens >= 1.0)
                {
                    _tokens -= 1.0;
                    return TimeSpan.Zero;
                }

                // Shortfall to one full token, which sets the wait below.
                var requiredTokens = 1.0 - _tokens;
                // The missing fraction is reserved for this caller by zeroing the bucket and
                // stamping the refill time at the end of its wait. The next caller then measures
                // its own wait from that point and does not share the same token. Example at 30/min with 0.2 tokens: the
                // shortfall is 0.8, so the wait is 0.8 / 0.5 = 1.6 s.
                _tokens = 0.0;

                var waitSec = requiredTokens / tokensPerSec;
                // The wait is bounded to 50 ms through 30 s. Example: at 1/min an empty bucket
                // needs 60 s but waits 30 s.
                var wait = TimeSpan.FromSeconds(Math.Clamp(waitSec, 0.05, 30.0));
                // Stamping the refill time at the end of the wait makes the next caller's elapsed
                // time start there.
                _lastTokenRefillUtc = nowUtc + wait;
                return wait;
            }
        }

        /// <summary>
        /// Drains the idle pool and disposes each session; sessions currently in use are not in the
        /// queue and are not affected.
        /// </summary>
        public async Task DisposeAllIdleSessionsAsync()
        {
            while (IdleSessions.TryDequeue(out var s))
            {
                await s.DisposeAsync().ConfigureAwait(false);
            }
        }
    }
}
