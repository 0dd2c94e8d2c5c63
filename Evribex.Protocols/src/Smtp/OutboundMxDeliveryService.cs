/*
 * Runs outbound SMTP delivery. A fixed pool of background workers claims due items from the mail
 * store, loads each message blob and groups the recipients that are still open by their domain.
 * Hosted domains are stored locally through the delivery pipeline. Every other domain is routed to
 * a custom route, a smart host or its MX hosts, and the candidate hops are tried through an SMTP
 * client session that handles implicit TLS, STARTTLS, REQUIRETLS, AUTH PLAIN, DSN parameters and
 * dot-stuffed DATA. The collected per-recipient outcomes decide whether the item is completed,
 * deferred with backoff or failed, and then bounces and other delivery notices are sent. Workers
 * share per-domain concurrency semaphores, a large-transfer gate and the MTA-STS and DANE caches.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Pipelines;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Diagnostics;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Delivery;
using Evribex.Protocols.Transport;
using Evribex.Security.EmailAuth;
using Evribex.Security.Transport;
using Evribex.Storage;
using Evribex.Storage.Caching;
using DnsClient;
using DnsClient.Protocol;

namespace Evribex.Protocols.Smtp;

/// <summary>
/// Outbound SMTP relay engine. Dequeues due items from the SMTP queue, routes them to custom routes, a smart host
/// or the recipient MX hosts with STARTTLS/implicit TLS, MTA-STS and DANE, streams DATA with dot-stuffing,
/// and schedules retries with backoff.
/// </summary>
public sealed partial class OutboundMxDeliveryService : BackgroundService
{
    private readonly SmtpOptions _opts;
    private readonly IMailStore _mailStore;
    private readonly IBlobStore _blobStore;
    private readonly DkimSignerService _dkimSigner;
    private readonly MailDeliveryPipeline _deliveryPipeline;
    private readonly IMailEventBus _eventBus;
    private readonly ILogger<OutboundMxDeliveryService> _logger;
    private readonly IExceptionRecorder _exceptions;
    private readonly IReputationShield? _reputationShield;
    /// <summary>
    /// Optional. When null, stopped-recipient lookup and attempt reporting are both skipped, so no
    /// recipient is treated as stopped.
    /// </summary>
    private readonly IDeliveryOutcomeSink? _deliverySink;
    private readonly HotPathCache? _hotPathCache;
    /// <summary>
    /// Optional. When null, no per-sender source address or HELO name is chosen, and every
    /// connection uses the global bind address and HELO host.
    /// </summary>
    private readonly IOutboundEndpointSelector? _endpointSelector;
    /// <summary>
    /// Optional. When null, a recipient in a hosted domain is stored locally and is never
    /// considered for split-domain relaying.
    /// </summary>
    private readonly ISplitDomainRouter? _splitRouter;
    /// <summary>
    /// A message whose DKIM-signed size is above 2 MiB (2,097,152 bytes) must also hold one of the
    /// three permits of _largeOutboundGate while it is transmitted.
    /// </summary>
    private const long LargeOutboundBlobThresholdBytes = 2L * 1024 * 1024;
    private readonly SemaphoreSlim _largeOutboundGate;

    /// <summary>
    /// Upper bound on each reply line read from a remote server. A longer line raises
    /// InvalidDataException, which ends the session and moves delivery to the next hop.
    /// </summary>
    internal const int MaxSmtpResponseLineChars = 4096;
    /// <summary>
    /// MTA-STS policy body limit of 64 KiB. It is checked against the declared Content-Length and
    /// again while the body is read.
    /// </summary>
    internal const int MaxMtaStsPolicyBytes = 65536;

    // Shared, long-lived HttpClient used to query MTA-STS policy endpoints
    // (https://mta-sts.<domain>/.well-known/mta-sts.txt). Reuses connections so each
    // message does not pay a fresh TCP + TLS handshake to the policy host.
    private readonly System.Net.Http.HttpClient _mtaStsHttp;

    // Background MX worker: a small pool pulls from the shared queue; each remote domain gets an independent
    // concurrency gate; empty dequeues lean on queue-change wake events and a bounded fallback poll (see ExecuteAsync).

    private readonly ConcurrentDictionary<string, (string PolicyId, MtaStsPolicy? Policy, DateTimeOffset ExpiresAt)> _mtaStsCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// DANE TLSA results keyed by lowercase "host:port" and cached for 10 minutes. Empty results
    /// are cached as well, so a host without TLSA records is not queried again during that time.
    /// </summary>
    private readonly ConcurrentDictionary<string, (IReadOnlyList<DaneTlsaRecord> Records, DateTimeOffset ExpiresAt)> _daneCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Concurrency gates for each destination domain, created on first use. Their number is capped
    /// near MaxDomainSemaphores through idle eviction.
    /// </summary>
    private readonly ConcurrentDictionary<string, DomainSemaphoreEntry> _domainSemaphores = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A 0/1 flag taken with Interlocked.Exchange, so only one thread scans and evicts at a time
    /// and other callers skip the scan.
    /// </summary>
    private int _domainSemEvicting;
    private const int MaxDomainSemaphores = 4096;
    /// <summary>
    /// Handed out when the dictionary stays full after eviction. Every overflow domain then shares
    /// its permits.
    /// </summary>
    private readonly SemaphoreSlim _fallbackDomainSemaphore;
    /// <summary>
    /// PolicyId stored for a domain that has no MTA-STS TXT record. A real entry uses the TXT text
    /// itself as its id, so the two kinds of entry cannot be confused.
    /// </summary>
    private const string MtaStsNegativePolicyId = "none";
    /// <summary>
    /// Size cap for both TLS caches. Pruning happens in EvictTlsCacheIfFull before each insert.
    /// </summary>
    private const int MaxTlsPolicyCacheEntries = 4096;

    public OutboundMxDeliveryService(
        IOptions<SmtpOptions> options,
        IMailStore mailStore,
        IBlobStore blobStore,
        DkimSignerService dkimSigner,
        MailDeliveryPipeline deliveryPipeline,
        IMailEventBus eventBus,
        ILogger<OutboundMxDeliveryService> logger,
        IExceptionRecorder? exceptionRecorder = null,
        IReputationShield? reputationShield = null,
        IDeliveryOutcomeSink? deliverySink = null,
        HotPathCache? hotPathCache = null,
        IOutboundEndpointSelector? endpointSelector = null,
        ISplitDomainRouter? splitRouter = null)
    {
        _opts = options.Value;
        _mailStore = mailStore;
        _blobStore = blobStore;
        _dkimSigner = dkimSigner;
        _deliveryPipeline = deliveryPipeline;
        _eventBus = eventBus;
        _logger = logger;
        _exceptions = exceptionRecorder ?? NullExceptionRecorder.Instance;
        _reputationShield = reputationShield;
        _deliverySink = deliverySink;
        _hotPathCache = hotPathCache;
        _endpointSelector = endpointSelector;
        _splitRouter = splitRouter;
        // Capacity of the overflow gate. It matches the ordinary per-domain limit, with a minimum
        // of one.
        _fallbackDomainSemaphore = new SemaphoreSlim(Math.Max(1, options.Value.MaxConcurrentConnectionsPerMxDomain));
        _largeOutboundGate = new SemaphoreSlim(3, 3);
        // Starts at zero and holds at most 64 wake tokens. Each token lets one idle worker leave
        // its wait early and try to dequeue.
        _wakeSignal = new SemaphoreSlim(0, 64);

        // Redirects are disabled. Connect is limited to 2.5 s and each request to 3 s overall, and
        // pooled connections to policy hosts are replaced after 10 minutes.
        _mtaStsHttp = new System.Net.Http.HttpClient(new System.Net.Http.SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(2.5),
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        })
        {
            Timeout = TimeSpan.FromSeconds(3),
        };
    }

    /// <summary>Lazily-initialized pooled DNS client shared by every outbound resolve call.</summary>
    private static DnsClient.LookupClient _dns => SharedDnsLookup.Outbound;

    /// <summary>Wakes complete dequeue sweeps immediately (or until the worker pool is saturated).</summary>
    public void TriggerImmediateSweep()
    {
        // Tops up wake tokens to one per configured worker instead of adding more. For example,
        // with concurrency 4 and one token left, 3 are released; with 4 already waiting, nothing
        // is released. A concurrent release that would pass the 64 maximum throws
        // SemaphoreFullException, which is ignored.
        var clamped = Math.Clamp(_opts.OutboundWorkerConcurrency, 1, 32);
        var freeSlots = Math.Max(0, clamped - _wakeSignal.CurrentCount);
        if (freeSlots <= 0) return;
        try { _wakeSignal.Release(freeSlots); } catch (SemaphoreFullException) { }
    }

    /// <summary>
    /// Drops memoized per-MX-domain concurrency limits (see <see cref="GetDomainSemaphore"/>). Call only when no outbound
    /// attempts are in flight — e.g. during live SMTP limit edits — so permits never split across old and new limits.
    /// </summary>
    public void ResetDomainConcurrencyLimits() => _domainSemaphores.Clear();

    private SemaphoreSlim GetDomainSemaphore(string destDomain)
    {
        // Fast path. An existing gate gets a fresh last-used stamp, which eviction uses to rank
        // idle entries.
        if (_domainSemaphores.TryGetValue(destDomain, out var existing))
        {
            Volatile.Write(ref existing.LastUsedTicks, Environment.TickCount64);
            return existing.Semaphore;
        }
        // Eviction is tried only once the cap is reached. A failed eviction leaves the count
        // unchanged and the check below sends the caller to the shared fallback gate.
        if (_domainSemaphores.Count >= MaxDomainSemaphores)
        {
            EvictIdleDomainSemaphores();
        }

        if (_domainSemaphores.Count < MaxDomainSemaphores)
        {
            // The permit limit is fixed when the gate is created. Domains listed for strict
            // throttling use StrictThrottleMaxConcurrency, others use
            // MaxConcurrentConnectionsPerMxDomain, and a later option change only applies after
            // ResetDomainConcurrencyLimits. Under a race the factory may run more than once, but a
            // single entry is kept.
            var entry = _domainSemaphores.GetOrAdd(destDomain, d =>
            {
                int max = IsStrictThrottleDomain(d)
                    ? Math.Max(1, _opts.StrictThrottleMaxConcurrency)
                    : Math.Max(1, _opts.MaxConcurrentConnectionsPerMxDomain);
                return new DomainSemaphoreEntry(new SemaphoreSlim(max, max), max);
            });
            Volatile.Write(ref entry.LastUsedTicks, Environment.TickCount64);
            return entry.Semaphore;
        }

        return _fallbackDomainSemaphore;
    }

    // Note: never dispose semaphores eagerly or blindly evict. Only evict ones that we know are not currently in use.
    private void EvictIdleDomainSemaphores()
    {
        // Returns at once when another thread already holds the flag. The finally block clears the
        // flag again.
        if (Interlocked.Exchange(ref _domainSemEvicting, 1) != 0) return;
        try
        {
            var candidates = new List<(string Key, long LastUsedTicks)>();
            foreach (var kv in _domainSemaphores)
            {
                // A gate whose free count equals its maximum has no permit taken at the moment of
                // the check, so only such gates are candidates for removal.
                if (kv.Value.Semaphore.CurrentCount == kv.Value.MaxCount)
                {
                    candidates.Add((kv.Key, Volatile.Read(in kv.Value.LastUsedTicks)));
                }
            }

            if (candidates.Count == 0) return;

            // Sorted by last use, oldest first, so the least recently used idle domains are
            // dropped first.
            candidates.Sort((a, b) => a.LastUsedTicks.CompareTo(b.LastUsedTicks));
            // Removes at least one eighth of the cap (512), or enough to get down to three
            // quarters (3,072), whichever is larger, and never more than the idle candidates. With
            // 4,096 entries this is max(512, 1,024) = 1,024.
            int removeCount = Math.Min(candidates.Count, Math.Max(MaxDomainSemaphores / 8, _domainSemaphores.Count - (MaxDomainSemaphores * 3 / 4)));
            for (int i = 0; i < removeCount; i++)
            {
                // Removed semaphores are not disposed. A caller that fetched one just before
                // removal can still wait on it and release it, and the next lookup for that domain
                // creates a new gate.
                _domainSemaphores.TryRemove(candidates[i].Key, out _);
            }
        }
        finally
        {
            Volatile.Write(ref _domainSemEvicting, 0);
        }
    }

    /// <summary>
    /// Pairs a domain gate with its creation-time limit, so eviction can tell when every permit has
    /// been returned.
    /// </summary>
    private sealed class DomainSemaphoreEntry
    {
        public DomainSemaphoreEntry(SemaphoreSlim semaphore, int maxCount)
        {
            Semaphore = semaphore;
            MaxCount = maxCount;
            LastUsedTicks = Environment.TickCount64;
        }

        public SemaphoreSlim Semaphore { get; }
        public int MaxCount { get; }
        /// <summary>
        /// A public field, not a property, so Volatile.Read and Volatile.Write can take it by
        /// reference from several workers.
        /// </summary>
        public long LastUsedTicks;
    }

    /// <summary>
    /// Releases the gate on dispose only when one was given. It is built after WaitAsync has
    /// completed, so a cancelled wait never produces a release.
    /// </summary>
    private readonly struct OptionalSemaphoreLease(SemaphoreSlim? gate) : IDisposable
    {
        public void Dispose() => gate?.Release();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // When the worker is disabled the method returns at once, and no worker, listener or purge
        // loop is started.
        if (!_opts.OutboundWorkerEnabled) return;

        // All 16 workers are started whatever the configured concurrency. Workers above the
        // configured count stay idle and re-check the setting every loop, so a change takes effect
        // without a restart.
        const int maxPoolWorkers = 16;
        const int workerSlotCount = 18; // + wake listener + queue retention purge.
        var tasks = new List<Task>(workerSlotCount)
        {
            ListenForQueueWakeupsAsync(stoppingToken),
            RunQueueRetentionPurgeLoopAsync(stoppingToken),
        };
        for (int i = 0; i < maxPoolWorkers; i++)
        {
            var workerId = i;
            tasks.Add(RunWorkerLoopAsync(workerId, stoppingToken));
        }

        // Completes only when every task has ended, which each loop does once stoppingToken is
        // cancelled.
        await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    private readonly SemaphoreSlim _wakeSignal;

    private async Task RunQueueRetentionPurgeLoopAsync(CancellationToken ct)
    {
        // Runs only when the mail store also implements the retention interface; otherwise this
        // task finishes at once.
        if (_mailStore is not ISmtpQueueRetentionStore retentionStore) return;
        try
        {
            // The first purge runs 5 minutes after start and later purges every 6 hours. A
            // cancelled delay or tick falls through to the shutdown catch.
            await Task.Delay(TimeSpan.FromMinutes(5), ct).ConfigureAwait(false);
            using var timer = new PeriodicTimer(TimeSpan.FromHours(6));
            do
            {
                try
                {
                    var cutoff = DateTimeOffset.UtcNow.AddDays(-14);
                    int purged = 0;
                    // Deletes items completed more than 14 days ago, in batches of 1,000 and at
                    // most 50 batches (50,000 items) per tick. A short batch means nothing older
                    // is left, and full batches are 100 ms apart.
                    for (int b = 0; b < 50; b++)
                    {
                        var n = await retentionStore.PurgeCompletedSmtpQueueAsync(cutoff, 1000, ct).ConfigureAwait(false);
                        purged += n;
                        if (n < 1000) break;
                        await Task.Delay(100, ct).ConfigureAwait(false);
                    }

                    if (purged > 0)
                        _logger.LogInformation("Purged {Count} completed SMTP queue items older than 14 days.", purged);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failed purge is only logged. The loop keeps its timer and tries again at
                    // the next tick.
                    _logger.LogWarning(ex, "Completed SMTP queue retention purge failed.");
                }
            }
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // normal shutdown
        }
    }

    /// <summary>Coalesces queue insert/release notifications into immediate worker sweeps.</summary>
    private async Task ListenForQueueWakeupsAsync(CancellationToken ct)
    {
        // Reacts only to queue changes whose status is Queued. A burst of events collapses because
        // TriggerImmediateSweep only tops permits up to the worker count.
        await foreach (var ev in _eventBus.SubscribeAsync(
            static e => e is QueueChangedEvent { Status: QueueItemStatus.Queued }, ct).ConfigureAwait(false))
        {
            _ = ev;
            TriggerImmediateSweep();
        }
    }

    private async Task RunWorkerLoopAsync(int workerIndex, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Read again on every pass, so changes to the concurrency setting and to the pause
                // flag apply within one wait period.
                var poolConcurrency = Math.Clamp(_opts.OutboundWorkerConcurrency, 1, 16);
                // Paused workers and workers whose index is at or above the configured concurrency
                // wait for a wake token or for 3 seconds, then check again.
                if (_opts.OutboundQueuePaused || workerIndex >= poolConcurrency)
                {
                    await _wakeSignal.WaitAsync(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);
                    continue;
                }

                // Claims the next due item, passing the store a 3-minute span with the claim.
                var item = await _mailStore.DequeueNextSmtpAsync(TimeSpan.FromMinutes(3), ct).ConfigureAwait(false);
                if (item is not null)
                {
                    // After an item is processed, the worker dequeues again immediately, so a
                    // backlog drains without waits between items.
                    await ProcessQueueItemAsync(item, ct).ConfigureAwait(false);
                    continue;
                }

                // On an empty queue the worker waits for a wake token or for the 3-second fallback
                // poll, whichever comes first.
                await _wakeSignal.WaitAsync(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // Unexpected errors are recorded and logged, and the 500 ms pause keeps a failing
                // store from being retried in a tight loop.
                _exceptions.Record(ex, "OutboundMX", "WorkerLoop", ExceptionSeverity.Warning);
                _logger.LogWarning(ex, "Outbound MX worker encountered transient error.");
                await Task.Delay(500, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Adds up the backoff from the current attempt to the last. For example, attempt 2 of 5 with
    /// the default schedule is 5+15+60 minutes, so now plus 80 minutes. With no attempts left, one
    /// hour is used.
    /// </summary>
    /// <summary>
    /// Delivers one claimed queue item: loads its message, groups the recipients still open by
    /// domain, stores local domains' copies directly and signs and sends the rest through the
    /// route the sender and domain select. The item is then completed, deferred with backoff, or
    /// failed, and recipients refused for good (or still failing after the last attempt) are
    /// bounced to the sender; delay, delivery and relay notices follow the submitter's DSN request.
    /// </summary>
    private async Task ProcessQueueItemAsync(SmtpQueueItem item, CancellationToken ct)
    {
        // The store counts the attempt when it leases the item, so Attempts already includes this one.
        var attempt = Math.Max(1, item.Attempts);
        // At least one, so a zero or negative setting still allows the first attempt and expires
        // on it.
        var maxAttempts = Math.Max(1, _opts.MaxDeliveryAttempts);

        byte[] rawBytes;
        try
        {
            // The whole blob is read into memory, because it is later stripped of markers, signed
            // and possibly parsed as MIME.
            await using var blob = await _blobStore.OpenReadAsync(item.BlobSha256Hex, ct).ConfigureAwait(false);
            using var buffer = new MemoryStream();
            await blob.CopyToAsync(buffer, ct).ConfigureAwait(false);
            rawBytes = buffer.ToArray();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _exceptions.Record(ex, "OutboundMX", "LoadQueuedMessage", ExceptionSeverity.Warning);
            // Missing or unreadable content fails the item at once. No bounce is sent, because the
            // notice would need the message bytes.
            await _mailStore.CompleteOrDeferQueueItemAsync(item.Id, QueueItemStatus.Failed, null,
                "Queued message content is missing: " + ex.Message, ct).ConfigureAwait(false);
            return;
        }

        // Recipients an operator stopped through Delivery Insight are left out of this and every
        // later attempt.
        IReadOnlyCollection<string> stopped = _deliverySink is null ? [] : await GetStoppedAsync(item.Id, ct).ConfigureAwait(false);
        // Leaves out recipients that already have a final status (Delivered, Failed or Cancelled)
        // and those stopped by an operator. Addresses are deduplicated case-insensitively, so a
        // repeated address is tried once.
        var open = item.Recipients
            .Where(r => r.Status is not (QueueItemStatus.Delivered or QueueItemStatus.Failed or QueueItemStatus.Cancelled))
            .Select(r => r.RecipientAddress)
            .Where(r => !stopped.Contains(r, StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (open.Count == 0)
        {
            // With nothing left open, the item closes as Cancelled, and every recipient of the
            // item is reported with the same reason.
            await ReportCancelledAsync(item, "Stopped by operator", ct).ConfigureAwait(false);
            await _mailStore.CompleteOrDeferQueueItemAsync(item.Id, QueueItemStatus.Cancelled, null,
                "All recipients stopped", ct).ConfigureAwait(false);
            return;
        }

        // The spooled copy carries the submitter's REQUIRETLS and DSN requests as marker headers;
        // they are taken off before the message goes anywhere.
        var requireTls = OutboundSmtpExtensions.TryStripRequireTls(rawBytes, out var unmarked);
        // The DSN marker is taken from the bytes that were already stripped of the REQUIRETLS
        // marker, and dsnPolicy is null when the submitter asked for no DSN.
        rawBytes = OutboundDsnRequest.TakeHeader(unmarked ?? rawBytes, out var dsnPolicy);
        // A "TLS-Required: No" header later turns StartTlsRequired into StartTlsOptional and turns
        // off MTA-STS and DANE enforcement for this message.
        var tlsRequiredNo = OutboundSmtpExtensions.HasTlsRequiredNoHeader(rawBytes);

        var (traceMsgId, traceSubject) = ExtractHeaderMetaForTrace(rawBytes);
        var senderDomainName = ExtractDomain(item.SenderAddress);
        // The sender domain is looked up in the hot-path cache first and then in the store. An
        // address without a domain gives null, and the signer receives no domain.
        var senderDomain = senderDomainName.Length == 0
            ? null
            : _hotPathCache?.GetDomain(senderDomainName)
              ?? await _mailStore.GetDomainByNameAsync(senderDomainName, ct).ConfigureAwait(false);
        // Only remote sends use the signed bytes. Local storage and notices use rawBytes, which
        // are stripped of markers but unsigned.
        var signedBytes = _dkimSigner.SignIfConfigured(rawBytes, senderDomain);

        var permanentFailures = new List<(string RcptAddr, string Error)>();
        var transientErrors = new List<string>();
        // transientErrors holds display text for lastError, and transientRecipients holds the
        // address and reply pairs used for expiry and delay notices.
        var transientRecipients = new List<(string RcptAddr, string Error)>();
        var outcomes = new List<DeliveryRecipientOutcome>();
        var localDeliveredDsn = new List<DsnRecipientStatus>();
        var relayedDsn = new List<DsnRecipientStatus>();

        // Groups by the part after the last '@'. All addresses without a domain fall into a single
        // group whose key is empty.
        foreach (var group in open.GroupBy(ExtractDomain, StringComparer.OrdinalIgnoreCase))
        {
            var destDomain = group.Key;
            var rcpts = group.ToList();
            if (destDomain.Length == 0)
            {
                foreach (var rcpt in rcpts)
                {
                    // An address without a domain cannot be routed, so it fails permanently
                    // without any network attempt.
                    const string line = "553 5.1.3 Recipient address has no domain";
                    permanentFailures.Add((rcpt, line));
                    outcomes.Add(new DeliveryRecipientOutcome(rcpt, DeliveryOutcomeKind.Permanent, 553, line, null, null, "smtp"));
                }
                continue;
            }

            // A domain this server hosts is stored directly, unless the split router relays it.
            var hosted = await _mailStore.GetDomainByNameAsync(destDomain, ct).ConfigureAwait(false);
            // A hosted domain is delivered locally unless a split router is present and at least
            // one recipient of the group resolves to a remote relay. In that case the whole group
            // takes the remote path below.
            if (hosted is not null && (_splitRouter is null || !rcpts.Any(ReachesSplitRelay)))
            {
                var transientBefore = transientErrors.Count;
                await DeliverScheduledLocalDomainGroupAsync(item, item.SenderAddress, destDomain, rcpts, rawBytes,
                    traceSubject ?? string.Empty, traceMsgId ?? string.Empty, permanentFailures, transientErrors,
                    outcomes, dsnPolicy, localDeliveredDsn, ct, requireTls).ConfigureAwait(false);
                foreach (var error in transientErrors.Skip(transientBefore))
                    transientRecipients.AddRange(rcpts.Where(r => error.Contains(r, StringComparison.OrdinalIgnoreCase)).Select(r => (r, error)));
                continue;
            }

            // May supply a source address and HELO name for this tenant, sender and destination.
            // Null leaves the global settings in force.
            var binding = _endpointSelector?.SelectBinding(item.TenantId, item.SenderAddress, destDomain, item.Id);
            var obs = new HopObservation();
            var domainGate = GetDomainSemaphore(destDomain);
            // The domain permit is held across every hop tried for this group and is released in
            // finally, even when delivery throws.
            await domainGate.WaitAsync(ct).ConfigureAwait(false);
            (RemoteDeliveryStatus Status, string Text) result;
            try
            {
                // Large messages also take one of the few large-transfer slots.
                var largeGate = signedBytes.Length > LargeOutboundBlobThresholdBytes ? _largeOutboundGate : null;
                if (largeGate is not null) await largeGate.WaitAsync(ct).ConfigureAwait(false);
                using var largeLease = new OptionalSemaphoreLease(largeGate);
                result = await DeliverToDomainOrSmartHostAsync(destDomain, item.SenderAddress, rcpts, signedBytes, ct,
                    dsnPolicy, obs, binding, requireTls, tlsRequiredNo).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _exceptions.Record(ex, "OutboundMX", "DeliverDomain", ExceptionSeverity.Warning);
                // Errors other than the hop-level ones caught inside delivery, such as a failed MX
                // lookup, become a transient 451 for the whole group.
                result = (RemoteDeliveryStatus.TransientFailure, "451 4.4.0 " + ex.Message);
            }
            finally
            {
                domainGate.Release();
            }

            // A reply code is three digits followed by a space, a dash or the end ("127.0.0.1:9 -> ..." has none).
            var traceCode = result.Text.Length >= 3 && (result.Text.Length == 3 || result.Text[3] is ' ' or '-') && int.TryParse(result.Text.AsSpan(0, 3), out var parsedCode)
                ? parsedCode
                : result.Status == RemoteDeliveryStatus.Delivered ? 250 : 451;
            foreach (var rcpt in rcpts)
            {
                // Each recipient gets its own outcome, because an accepted session can still
                // contain refused RCPT commands.
                var outcome = BuildOutcome(rcpt, result.Status, traceCode, result.Text, obs);
                outcomes.Add(outcome);
                // RFC 3461 §4.1: a success notice asked for but not passed on to a hop without DSN
                // support is answered here as "relayed".
                if (outcome.Kind == DeliveryOutcomeKind.Delivered && dsnPolicy is not null && dsnPolicy.WantsSuccess(rcpt) && !obs.RemoteSupportsDsn)
                    relayedDsn.Add(new DsnRecipientStatus(rcpt, DsnAction.Relayed, "2.0.0", outcome.Response, obs.Host,
                        dsnPolicy.GetOriginalRecipient(rcpt)));
                // A permanent outcome goes to the bounce list. A transient outcome is recorded
                // both as sanitized display text and as a pair for the expiry and delay handling.
                if (outcome.Kind == DeliveryOutcomeKind.Permanent)
                    permanentFailures.Add((rcpt, outcome.Response ?? result.Text));
                else if (outcome.Kind == DeliveryOutcomeKind.Transient)
                {
                    transientErrors.Add($"{SanitizeAddressForDiagnostic(rcpt)}: {outcome.Response ?? result.Text}");
                    transientRecipients.Add((rcpt, outcome.Response ?? result.Text));
                }
            }
        }

        // Past the last attempt, what still fails transiently fails for good.
        var expired = transientErrors.Count > 0 && attempt >= maxAttempts;
        // On the final attempt every transient recipient becomes permanent, with the last reply
        // prefixed by "Delivery time expired: ".
        if (expired)
            permanentFailures.AddRange(transientRecipients.Select(t => (t.RcptAddr, "Delivery time expired: " + t.Error)));

        QueueItemStatus finalStatus;
        DateTimeOffset? nextAttempt = null;
        string? lastError;
        // Any transient recipient defers the whole item. Permanent failures from this same attempt
        // are still bounced below.
        if (transientErrors.Count > 0 && !expired)
        {
            finalStatus = QueueItemStatus.Deferred;
            // The delay is based on the current attempt. With the default schedule attempt 2 waits
            // 5 minutes and attempt 4 waits one hour.
            nextAttempt = DateTimeOffset.UtcNow.Add(ComputeBackoff(attempt));
            lastError = string.Join("; ", transientErrors);
        }
        else if (permanentFailures.Count > 0 && permanentFailures.Count >= open.Count)
        {
            finalStatus = QueueItemStatus.Failed;
            lastError = string.Join("; ", permanentFailures.Select(f => $"{SanitizeAddressForDiagnostic(f.RcptAddr)}: {f.Error}"));
        }
        else
        {
            finalStatus = QueueItemStatus.Delivered;
            lastError = permanentFailures.Count > 0
                ? string.Join("; ", permanentFailures.Select(f => $"{SanitizeAddressForDiagnostic(f.RcptAddr)}: {f.Error}"))
                : null;
        }

        // The queue state is saved before reporting and notices, so a failing notice cannot leave
        // the item leased.
        await _mailStore.CompleteOrDeferQueueItemAsync(item.Id, finalStatus, nextAttempt, lastError, ct).ConfigureAwait(false);
        await ReportAsync(new DeliveryAttemptReport(item.Id, attempt, finalStatus, nextAttempt, expired, outcomes), ct).ConfigureAwait(false);

        // Notices go only to recipients whose NOTIFY asks for them; without a DSN request every
        // permanent failure is bounced.
        var failed = permanentFailures
            .Where(f => dsnPolicy is null || dsnPolicy.WantsFailure(f.RcptAddr))
            .Select(f => new DsnRecipientStatus(f.RcptAddr, DsnAction.Failed,
                MailDeliveryPipeline.ExtractEnhancedStatusCode(f.Error, "5.0.0"), f.Error, null, dsnPolicy?.GetOriginalRecipient(f.RcptAddr)))
            .ToList();
        // Delay notices are sent only when the item is deferred and the submitter's NOTIFY asks
        // for DELAY explicitly.
        var delayed = finalStatus == QueueItemStatus.Deferred && dsnPolicy is not null
            ? transientRecipients.Where(t => dsnPolicy.WantsExplicitDelay(t.RcptAddr))
                .Select(t => new DsnRecipientStatus(t.RcptAddr, DsnAction.Delayed,
                    MailDeliveryPipeline.ExtractEnhancedStatusCode(t.Error, "4.0.0"), t.Error, null, dsnPolicy.GetOriginalRecipient(t.RcptAddr)))
                .ToList()
            : [];
        // Each call returns early when its list is empty, so one attempt can produce up to four
        // separate notices.
        await SendDsnAsync(DsnAction.Failed, failed).ConfigureAwait(false);
        await SendDsnAsync(DsnAction.Delayed, delayed).ConfigureAwait(false);
        await SendDsnAsync(DsnAction.Delivered, localDeliveredDsn).ConfigureAwait(false);
        await SendDsnAsync(DsnAction.Relayed, relayedDsn).ConfigureAwait(false);

        // Notice failures are recorded and logged and do not change the queue result. Delay
        // notices carry the estimated last-retry time, and the return mode defaults to headers
        // only.
        async Task SendDsnAsync(DsnAction action, IReadOnlyList<DsnRecipientStatus> recipients)
        {
            if (recipients.Count == 0) return;
            try
            {
                await _deliveryPipeline.DeliverDsnNotificationAsync(action, item.SenderAddress, recipients, _opts.ServerHostName,
                    rawBytes, dsnPolicy?.EnvId, dsnPolicy?.ReturnMode ?? DsnReturnMode.Hdrs,
                    action == DsnAction.Delayed ? EstimateRetryHorizonUtc(attempt, maxAttempts) : null,
                    item.TenantId, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _exceptions.Record(ex, "OutboundMX", "Dsn", ExceptionSeverity.Warning);
                _logger.LogWarning(ex, "Delivery notice for queue item {QueueItemId} could not be delivered.", item.Id);
            }
        }
    }

    /// <summary>
    /// Sums the backoff for each remaining attempt after this one. For example, attempt 1 of 3 with
    /// the default schedule is 1 + 5 minutes, so now plus 6 minutes.
    /// </summary>
    private DateTimeOffset EstimateRetryHorizonUtc(int currentAttempt, int maxAttempts)
    {
        var total = TimeSpan.Zero;
        for (var a = Math.Max(1, currentAttempt); a < maxAttempts; a++)
            total += ComputeBackoff(a);
        return DateTimeOffset.UtcNow.Add(total > TimeSpan.Zero ? total : TimeSpan.FromHours(1));
    }

    private static DeliveryRecipientOutcome BuildOutcome(string rcpt, RemoteDeliveryStatus status, int traceCode, string diagnostic, HopObservation obs)
    {
        // Replies were stored under the bare address in TransmitSmtpAsync, so the same form is
        // used to find them here.
        var bare = MailDeliveryPipeline.ExtractBareEmail(rcpt);
        var hasReply = obs.RcptReplies.TryGetValue(bare, out var remoteReply);

        // `status` is the connection-level verdict (STARTTLS / AUTH / MAIL FROM); when it is green but one
        // specific RCPT TO inside the hop was refused, the message carries the *recipient's* rejection and
        // must be counted as such.
        if (status == RemoteDeliveryStatus.Delivered && hasReply && remoteReply.Code is not (250 or 251))
        {
            return new DeliveryRecipientOutcome(
                rcpt, DeliveryOutcomeKind.Permanent, remoteReply.Code, remoteReply.Text, obs.Host, obs.Tls, "smtp");
        }

        // Without a refused RCPT reply, the session verdict maps directly onto the outcome kind.
        var kind = status switch
        {
            RemoteDeliveryStatus.Delivered => DeliveryOutcomeKind.Delivered,
            RemoteDeliveryStatus.PermanentFailure => DeliveryOutcomeKind.Permanent,
            _ => DeliveryOutcomeKind.Transient,
        };

        // Even when the session failed, a refused RCPT reply supplies the code and text. For
        // example, if every RCPT was refused and the last one got 450, the status is transient,
        // but a recipient refused with 550 shows 550 and its own text.
        var perRcptRefusal = hasReply && remoteReply.Code is not (250 or 251);
        var code = perRcptRefusal ? remoteReply.Code : traceCode;
        var diag = perRcptRefusal ? remoteReply.Text : diagnostic;

        // When no greeting was received, TLS is reported as unknown and the transport as
        // "connection", which tells network failures apart from SMTP refusals.
        return new DeliveryRecipientOutcome(rcpt, kind, code, diag, obs.Host, obs.Connected ? obs.Tls : null, obs.Connected ? "smtp" : "connection");
    }

    private async Task ReportAsync(DeliveryAttemptReport report, CancellationToken ct)
    {
        if (_deliverySink is null) return;
        // Reporting errors are logged and swallowed, so Delivery Insight problems never change a
        // queue outcome.
        try { await _deliverySink.RecordAttemptAsync(report, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Delivery Insight could not record the outcome of queue item {QueueItemId}.", report.QueueItemId);
        }
    }

    private async Task<IReadOnlyCollection<string>> GetStoppedAsync(Guid queueItemId, CancellationToken ct)
    {
        // Called only when _deliverySink is set. A lookup failure returns an empty set, so
        // delivery goes on as if nobody had been stopped.
        try { return await _deliverySink!.GetStoppedRecipientsAsync(queueItemId, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Delivery Insight could not list stopped recipients of queue item {QueueItemId}.", queueItemId);
            return [];
        }
    }

    /// <summary>
    /// Without a sink nothing is reported. With one, every recipient of the item is listed as
    /// Cancelled with the given reason.
    /// </summary>
    private Task ReportCancelledAsync(SmtpQueueItem item, string reason, CancellationToken ct)
        => _deliverySink is null
            ? Task.CompletedTask
            : ReportAsync(new DeliveryAttemptReport(
                item.Id, item.Attempts, QueueItemStatus.Cancelled, null, false,
                item.Recipients.Select(r => new DeliveryRecipientOutcome(r.RecipientAddress, DeliveryOutcomeKind.Cancelled, null, reason, null, null, "smtp")).ToArray()), ct);

    public static bool IsAutoMxTargetHost(string? targetHost)
    {
        // Null, blank, "*", "auto", "mx" or "dns-mx" mean "resolve the destination's MX records"
        // rather than a fixed relay host.
        if (string.IsNullOrWhiteSpace(targetHost)) return true;
        var t = targetHost.Trim();
        return t.Equals("*", StringComparison.OrdinalIgnoreCase)
               || t.Equals("auto", StringComparison.OrdinalIgnoreCase)
               || t.Equals("mx", StringComparison.OrdinalIgnoreCase)
               || t.Equals("dns-mx", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Custom route for the destination domain, ignoring the envelope sender.</summary>
    public static SmtpCustomRouteOption? MatchCustomRoute(SmtpOptions opts, string destDomain)
        => SelectRoute(opts.OutboundCustomRoutes, string.Empty, destDomain);

    /// <summary>
    /// Picks the <c>Route</c> relay route for an envelope (deterministic): routes with an explicit destination and
    /// a matching envelope-sender pattern first, then lowest <c>Priority</c>, then the most specific patterns. Patterns
    /// support <c>*</c> wildcards. Returns null when no route matches — callers fall through to the smart host / direct MX.
    /// </summary>
    public static SmtpCustomRouteOption? SelectRoute(IReadOnlyList<SmtpCustomRouteOption> routes, string? senderAddress, string destDomain)
    {
        // No routes, or a blank destination, gives null, so the caller falls back to the smart
        // host or direct MX.
        if (routes is null || routes.Count == 0 || string.IsNullOrWhiteSpace(destDomain)) return null;
        var dest = destDomain.Trim().TrimEnd('.').ToLowerInvariant();
        // The sender is reduced to its bare address with any VERP tag removed, and a null sender
        // "<>" becomes empty. An empty sender then matches only routes that have no sender
        // patterns.
        var sender = MailDeliveryPipeline.WithoutVerpTag(MailDeliveryPipeline.ExtractBareEmail(senderAddress ?? string.Empty));
        if (sender == "<>") sender = string.Empty;
        // The sender domain is the text after the last '@', and only when that '@' is neither
        // first nor last.
        var senderDomain = sender.LastIndexOf('@') is var at and > 0 && at < sender.Length - 1
            ? sender[(at + 1)..]
            : string.Empty;

        SmtpCustomRouteOption? best = null;
        var bestKey = (int.MaxValue, int.MaxValue, int.MaxValue, int.MaxValue);
        for (var i = 0; i < routes.Count; i++)
        {
            var r = routes[i];
            if (r is null || !r.Enabled) continue;
            // A blank Domain is treated as "*", the catch-all destination.
            var prefix = (r.Domain ?? string.Empty).Trim().ToLowerInvariant();
            if (prefix.Length == 0) prefix = "*";
            if (!WildcardMatch(prefix, dest)) continue;

            var senderPatterns = (r.SenderDomains ?? new List<string>())
                .Select(s => (s ?? string.Empty).Trim().ToLowerInvariant())
                .Where(s => s.Length > 0)
                .ToArray();
            // 0 = sender pattern on an explicit destination, 1 = explicit destination without sender restriction,
            // 2 = sender pattern on the catch-all destination, 3 = catch-all. Lower wins in the comparison below.
            int specificity;
            var senderSpec = 0;
            if (senderPatterns.Length > 0)
            {
                // A route restricted to senders can never match a null or empty envelope sender.
                if (sender.Length == 0) continue;
                int senderSpecificity = -1;
                foreach (var pattern in senderPatterns)
                {
                    // A pattern that contains '@' is matched against the whole address; other
                    // patterns are matched against the sender domain.
                    bool matches = pattern.Contains('@')
                        ? WildcardMatch(pattern, sender)
                        : senderDomain.Length > 0 && WildcardMatch(pattern, senderDomain);
                    // Full-address patterns other than "*@…" get 10,000 extra points, so a named
                    // mailbox beats any domain pattern within the same class.
                    if (matches) senderSpecificity = Math.Max(senderSpecificity, PatternSpecificity(pattern) + (pattern.Contains('@') && !pattern.StartsWith("*@", StringComparison.Ordinal) ? 10_000 : 0));
                }

                if (senderSpecificity < 0) continue;
                senderSpec = senderSpecificity;
            }

            var destIsCatchAll = prefix == "*";
            // The class is the first key field, so a route with a sender pattern and an explicit
            // destination beats any catch-all route, even one with a lower Priority value.
            specificity = (senderPatterns.Length > 0, destIsCatchAll) switch
            {
                (true, false) => 0,
                (false, false) => 1,
                (true, true) => 2,
                (false, true) => 3,
            };
            // Ties on class and priority go to the more explicit destination / sender pattern, then to list order.
            var key = (specificity, r.Priority, -(PatternSpecificity(prefix) * 100_000 + senderSpec), i);
            if (best is null || key.CompareTo(bestKey) < 0)
            {
                best = r;
                bestKey = key;
            }
        }

        return best;
    }

    /// <summary>
    /// A wildcard pattern scores its count of literal characters, so "*" scores 0. An exact pattern
    /// scores 1,000 plus its length, which puts it above any ordinary wildcard pattern.
    /// </summary>
    private static int PatternSpecificity(string pattern) => pattern.Contains('*') ? pattern.Count(c => c != '*') : 1_000 + pattern.Length;

    public static bool WildcardMatch(string pattern, string value)
    {
        if (pattern == "*") return true;
        // Without '*' the match is exact and case-insensitive.
        if (!pattern.Contains('*')) return string.Equals(pattern, value, StringComparison.OrdinalIgnoreCase);
        // The pattern is split at '*'. The first piece must start the value, the last piece must
        // end it without overlapping text already matched, and middle pieces are found left to
        // right. For example, "a*b*c" against "axbyc" matches "a" at 0, "b" at 2, then "c" at the
        // end.
        var parts = pattern.Split('*');
        var pos = 0;
        for (var i = 0; i < parts.Length; i++)
        {
            var part = parts[i];
            if (part.Length == 0) continue;
            if (i == 0)
            {
                if (!value.StartsWith(part, StringComparison.OrdinalIgnoreCase)) return false;
                pos = part.Length;
            }
            else if (i == parts.Length - 1)
            {
                return value.Length - pos >= part.Length && value.EndsWith(part, StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                var found = value.IndexOf(part, pos, StringComparison.OrdinalIgnoreCase);
                if (found < 0) return false;
                pos = found + part.Length;
            }
        }

        // A pattern ending in '*' has an empty last piece, which is skipped, so any remaining tail
        // is accepted.
        return true;
    }

    /// <summary>
    /// Parses a configured smart-host / custom-route host[:port] specification into an
    /// ordered list of candidate (host, port) pairs for failover delivery.
    /// Accepts a list separated by commas, semicolons or whitespace (defaultPort fallback when a token omits ":port"),
    /// IPv4, hostname, or bracketed IPv6 ([2001:db8::1]:587) forms. Duplicate resolved pairs are dropped.
    /// </summary>
    public static IReadOnlyList<(string Host, int Port)> ParseRelayTargets(string targetHost, int defaultPort)
    {
        var targets = new List<(string Host, int Port)>();
        // An automatic-MX spec gives an empty list, and callers then decide how to go on without
        // fixed targets.
        if (IsAutoMxTargetHost(targetHost)) return targets;

        // A missing or out-of-range default port falls back to 25.
        var fallbackPort = defaultPort is > 0 and <= 65535 ? defaultPort : 25;

        foreach (var rawToken in targetHost.Split([',', ';', ' ', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var host = rawToken;
            var port = fallbackPort;

            // Brackets hold an IPv6 literal. For example, "[2001:db8::1]:587" gives host
            // "2001:db8::1" and port 587; a missing or bad port after the bracket keeps the
            // fallback.
            if (rawToken.StartsWith('['))
            {
                var closeBracket = rawToken.IndexOf(']');
                // A token with '[' but no ']' is skipped.
                if (closeBracket < 0) continue;
                host = rawToken[1..closeBracket];
                if (closeBracket + 2 <= rawToken.Length - 1 && rawToken[closeBracket + 1] == ':'
                    && int.TryParse(rawToken[(closeBracket + 2)..], out var explicitPort) && explicitPort is > 0 and <= 65535)
                {
                    port = explicitPort;
                }
            }
            else if (rawToken.Count(c => c == ':') == 1)
            {
                var colon = rawToken.IndexOf(':');
                host = rawToken[..colon];
                if (int.TryParse(rawToken[(colon + 1)..], out var explicitPort) && explicitPort is > 0 and <= 65535)
                {
                    port = explicitPort;
                }
            }
            // More than one colon without brackets (bare IPv6) keeps the whole token with fallback port.

            if (host.Length == 0) continue;
            // Host and port pairs already listed are skipped, so failover never tries the same
            // endpoint twice in one pass.
            if (targets.Any(t => t.Host.Equals(host, StringComparison.OrdinalIgnoreCase) && t.Port == port)) continue;
            targets.Add((host, port));
        }

        return targets;
    }

    public static (string Mode, SmtpCustomRouteOption? CustomRoute) ResolveRouting(SmtpOptions opts, string senderAddress, string destDomain)
    {
        // A custom route with a fixed target wins. A route with an automatic target is still
        // returned with the other modes, so direct MX delivery can use its TLS mode, port and
        // credentials, and the route can turn off the smart host through BypassSmartHost.
        var customRoute = SelectRoute(opts.OutboundCustomRoutes, senderAddress, destDomain);
        if (customRoute is not null && !IsAutoMxTargetHost(customRoute.TargetHost))
        {
            return ("Route", customRoute);
        }

        if (!string.IsNullOrWhiteSpace(opts.OutboundSmartHost)
            && (customRoute is null || !customRoute.BypassSmartHost))
        {
            return ("SmartHost", customRoute);
        }

        return ("DirectMx", customRoute);
    }

    /// <summary>
    /// Delivers a scheduled message to recipients of a local domain: stores the payload once, resolves every
    /// recipient, hands it to each local principal and re-enqueues external addresses for outbound delivery.
    /// </summary>
    private async Task DeliverScheduledLocalDomainGroupAsync(
        SmtpQueueItem item,
        string senderKey,
        string destDomain,
        IReadOnlyList<string> rcptAddresses,
        byte[] rawBytes,
        string traceSubject,
        string traceMsgId,
        List<(string RcptAddr, string Error)> permanentFailures,
        List<string> transientErrors,
        List<DeliveryRecipientOutcome>? outcomes,
        OutboundDsnPolicy? dsnPolicy,
        List<DsnRecipientStatus> localDeliveredDsn,
        CancellationToken ct,
        bool requireTls = false)
    {
        // The message is parsed once per domain group, because local principals receive both the
        // parsed message and the raw bytes.
        MimeMessage mimeMessage;
        try
        {
            using var mimeStream = new MemoryStream(rawBytes, writable: false);
            mimeMessage = await MimeMessage.LoadAsync(mimeStream, ct).ConfigureAwait(false);
        }
        catch (FormatException ex)
        {
            // Only a MIME format error fails the group permanently with 550. Other parse errors
            // propagate to the worker loop.
            foreach (var rcpt in rcptAddresses)
            {
                var line = "550 5.6.0 Scheduled local message MIME invalid: " + ex.Message;
                permanentFailures.Add((rcpt, line));
                outcomes?.Add(new DeliveryRecipientOutcome(rcpt, DeliveryOutcomeKind.Permanent, 550, line, "local", null, "smtp"));
            }

            return;
        }

        var domain = await _mailStore.GetDomainByNameAsync(destDomain, ct).ConfigureAwait(false);
        var lockMode = domain?.RetentionLockMode ?? BlobLockMode.None;
        // The retention deadline is set only when a lock mode is configured and RetentionDays is
        // positive. For example, 30 days with a lock gives now plus 30 days.
        DateTimeOffset? retainUntil = lockMode == BlobLockMode.None || domain is null || domain.RetentionDays <= 0
            ? null
            : DateTimeOffset.UtcNow.AddDays(domain.RetentionDays);
        // The payload is stored once per group, and that one descriptor is shared by every local
        // principal of every recipient in the group.
        var descriptor = await _blobStore.PutAsync(
            new MemoryStream(rawBytes, writable: false),
            new BlobWriteRequest { LockMode = lockMode, RetainUntilUtc = retainUntil },
            ct).ConfigureAwait(false);

        foreach (var rcpt in rcptAddresses)
        {
            // Resolves the address into local principals and external forwarding addresses, or
            // into a rejection line.
            var resolved = await _deliveryPipeline.ResolveRecipientAddressAsync(rcpt, senderKey, 0, ct).ConfigureAwait(false);
            if (resolved.RejectionSmtpLine is not null)
            {
                // A rejection is counted as permanent with code 550, whatever code the rejection
                // line itself carries.
                permanentFailures.Add((rcpt, resolved.RejectionSmtpLine));
                outcomes?.Add(new DeliveryRecipientOutcome(rcpt, DeliveryOutcomeKind.Permanent, 550, resolved.RejectionSmtpLine, "local", null, "smtp"));
                continue;
            }

            var localFailed = false;
            foreach (var localUser in resolved.LocalUsers)
            {
                try
                {
                    // Each local principal is delivered separately. A failure for one principal
                    // marks the recipient transient, but the others still receive the message.
                    await _deliveryPipeline.DeliverToLocalPrincipalAsync(
                            localUser,
                            senderKey,
                            rcpt,
                            mimeMessage,
                            rawBytes,
                            descriptor,
                            retainUntil,
                            false,
                            0,
                            ct,
                            true,
                            0d,
                            null,
                            requireTls)
                        .ConfigureAwait(false);
                    // A trace event is published for each principal that was actually delivered
                    // to.
                    _eventBus.Publish(new MessageTraceRecordedEvent(
                        Guid.CreateVersion7(),
                        DateTimeOffset.UtcNow,
                        localUser.TenantId,
                        "Internal",
                        "Delivered",
                        senderKey,
                        localUser.Name,
                        traceSubject,
                        traceMsgId,
                        rawBytes.Length,
                        "Scheduled Queue",
                        "Internal",
                        250,
                        "250 2.0.0 Delivered locally",
                        0d,
                        1,
                        null));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    localFailed = true;
                    // The entry starts with the recipient address, which lets
                    // ProcessQueueItemAsync map it back to a recipient for retry and expiry.
                    transientErrors.Add($"{rcpt}: 451 4.3.0 Local delivery failed ({ex.GetType().Name})");
                    outcomes?.Add(new DeliveryRecipientOutcome(rcpt, DeliveryOutcomeKind.Transient, 451, "451 4.3.0 Local delivery failed", "local", null, "smtp"));
                }
            }

            // External addresses behind a local recipient are re-enqueued for outbound delivery — never dropped.
            if (resolved.ExternalAddresses.Count > 0)
            {
                var externalDescriptor = descriptor;
                // With REQUIRETLS, the forwarded copy is stored again with the marker prepended,
                // so the new queue item keeps the requirement; this copy has no retention lock.
                if (requireTls)
                {
                    var marked = OutboundSmtpExtensions.PrependRequireTls(rawBytes);
                    externalDescriptor = await _blobStore.PutAsync(
                        new MemoryStream(marked, writable: false),
                        new BlobWriteRequest { LockMode = BlobLockMode.None },
                        ct).ConfigureAwait(false);
                }

                // Forwarded addresses are enqueued as a new outbound item with the original
                // priority, even when local delivery to a principal failed.
                await _deliveryPipeline.EnqueueExternalAsync(
                        item.TenantId,
                        senderKey,
                        resolved.ExternalAddresses,
                        externalDescriptor,
                        item.Priority,
                        ct)
                    .ConfigureAwait(false);
            }

            // A recipient counts as delivered when no local principal failed, including a
            // recipient that only forwards externally. A success notice, however, needs at least
            // one local principal.
            if (!localFailed)
            {
                outcomes?.Add(new DeliveryRecipientOutcome(rcpt, DeliveryOutcomeKind.Delivered, 250, "250 2.0.0 Delivered locally", "local", null, "smtp"));
                if (resolved.LocalUsers.Count > 0 && dsnPolicy is not null && dsnPolicy.WantsSuccess(rcpt))
                {
                    localDeliveredDsn.Add(new DsnRecipientStatus(
                        rcpt, DsnAction.Delivered, "2.0.0",
                        "250 2.0.0 Delivered locally", null, dsnPolicy.GetOriginalRecipient(rcpt)));
                }
            }
        }
    }

    /// <summary>
    /// Implicit TLS modes become plain "ImplicitTls", which drops the IgnoreCert variant. Every
    /// other mode, including "None", "StartTlsOptional" and "StartTlsIgnoreCert", becomes
    /// "StartTlsRequired".
    /// </summary>
    private static string ForceRequireTlsMode(string? configuredMode)
    {
        var mode = (configuredMode ?? string.Empty).Trim();
        if (mode.Equals("ImplicitTls", StringComparison.OrdinalIgnoreCase)
            || mode.Equals("ImplicitTlsIgnoreCert", StringComparison.OrdinalIgnoreCase))
        {
            return "ImplicitTls";
        }

        return "StartTlsRequired";
    }

    /// <summary>
    /// Builds the candidate hops (split-domain relay, custom route, smart host or direct MX with MTA-STS/DANE)
    /// and tries them in order until one yields an SMTP verdict.
    /// </summary>
    private async Task<(RemoteDeliveryStatus Status, string Text)> DeliverToDomainOrSmartHostAsync(string destDomain, string envelopeFrom, IReadOnlyList<string> recipients, byte[] signedMimeBytes, CancellationToken ct, OutboundDsnPolicy? dsnPolicy = null, HopObservation? obs = null, OutboundIpBinding? poolBind = null, bool requireTls = false, bool tlsRequiredNo = false, SplitDomainRouteDecision? splitRouteOverride = null)
    {
        var (mode, customRoute) = ResolveRouting(_opts, envelopeFrom, destDomain);
        IReadOnlyList<OutboundHopTarget> hops;

        // A split-router decision takes precedence over normal routing when it names a remote
        // host.
        if (splitRouteOverride is not null && splitRouteOverride.ShouldRelayToRemote && splitRouteOverride.RemoteHost is { Length: > 0 } splitHost)
        {
            var configuredSplitTls = string.IsNullOrWhiteSpace(splitRouteOverride.TlsMode) ? "StartTlsRequired" : splitRouteOverride.TlsMode.Trim();
            // REQUIRETLS forces encryption with certificate checks. "TLS-Required: No" only
            // downgrades StartTlsRequired to StartTlsOptional and leaves other modes as they are.
            var splitTls = requireTls
                ? ForceRequireTlsMode(configuredSplitTls)
                : tlsRequiredNo && string.Equals(configuredSplitTls, "StartTlsRequired", StringComparison.OrdinalIgnoreCase)
                    ? "StartTlsOptional"
                    : configuredSplitTls;
            var splitPort = splitRouteOverride.RemotePort is > 0 and <= 65535 ? splitRouteOverride.RemotePort : 25;
            var parsed = ParseRelayTargets(splitHost, splitPort)
                .Select(t => new OutboundHopTarget(t.Host, t.Port, splitTls, splitRouteOverride.Username, splitRouteOverride.Password))
                .ToArray();
            // When the host spec yields no targets, for example "auto", the raw trimmed host is
            // used as one single hop.
            hops = parsed.Length != 0
                ? parsed
                : new[] { new OutboundHopTarget(splitHost.Trim(), splitPort, splitTls, splitRouteOverride.Username, splitRouteOverride.Password) };
        }
        else if (mode == "Route" && customRoute is not null)
        {
            // A route without a TLS mode defaults to opportunistic STARTTLS.
            var routeTls = requireTls
                ? ForceRequireTlsMode(customRoute.TlsMode)
                : tlsRequiredNo && string.Equals(customRoute.TlsMode, "StartTlsRequired", StringComparison.OrdinalIgnoreCase)
                    ? "StartTlsOptional"
                    : customRoute.TlsMode ?? "StartTlsOptional";
            hops = ParseRelayTargets(customRoute.TargetHost, customRoute.TargetPort)
                .Select(t => new OutboundHopTarget(t.Host, t.Port, routeTls, customRoute.Username, customRoute.Password))
                .ToArray();
        }
        else if (mode == "SmartHost")
        {
            // Without an explicit smart-host TLS mode, OutboundUseStartTls chooses between
            // opportunistic STARTTLS and plaintext.
            var configuredSmartTls = _opts.OutboundSmartHostTlsMode ?? (_opts.OutboundUseStartTls ? "StartTlsOptional" : "None");
            var smartTls = requireTls
                ? ForceRequireTlsMode(configuredSmartTls)
                : tlsRequiredNo && string.Equals(configuredSmartTls, "StartTlsRequired", StringComparison.OrdinalIgnoreCase)
                    ? "StartTlsOptional"
                    : configuredSmartTls;
            hops = ParseRelayTargets(_opts.OutboundSmartHost, _opts.OutboundSmartPort)
                .Select(t => new OutboundHopTarget(t.Host, t.Port, smartTls, _opts.OutboundSmartHostUsername, _opts.OutboundSmartHostPassword))
                .ToArray();
        }
        else
        {
            var (nullMx, mxHosts) = await ResolveMxHostsAsync(destDomain, ct).ConfigureAwait(false);
            // A null MX is a permanent refusal. A domain with no MX, A or AAAA records also fails
            // permanently with 550.
            if (nullMx)
                return (RemoteDeliveryStatus.PermanentFailure, "556 5.1.10 Domain '" + destDomain + "' publishes Null MX (RFC 7505) and accepts no mail.");
            if (mxHosts.Count == 0)
                return (RemoteDeliveryStatus.PermanentFailure, "550 5.1.2 Host or domain '" + destDomain + "' not found in DNS.");

            // TLS mode order: the custom route's mode, then RequireOutboundTls, then
            // OutboundUseStartTls, otherwise plaintext.
            var mxTls = customRoute is not null && !string.IsNullOrWhiteSpace(customRoute.TlsMode)
                ? customRoute.TlsMode.Trim()
                : _opts.RequireOutboundTls
                    ? "StartTlsRequired"
                    : _opts.OutboundUseStartTls ? "StartTlsOptional" : "None";
            if (requireTls)
                mxTls = ForceRequireTlsMode(mxTls);
            else if (tlsRequiredNo && mxTls.Equals("StartTlsRequired", StringComparison.OrdinalIgnoreCase))
                mxTls = "StartTlsOptional";

            // Port 25 unless a matched custom route gives a valid port.
            var mxPort = customRoute is not null && customRoute.TargetPort is > 0 and <= 65535 ? customRoute.TargetPort : 25;
            var ignoreCertGlobally = !requireTls
                && (_opts.OutboundAcceptInvalidRemoteCertInDev
                    || string.Equals(_opts.OutboundTlsCertValidation, "IgnoreErrors", StringComparison.OrdinalIgnoreCase));
            var ignoreCertByMode = !requireTls
                && (mxTls.Equals("StartTlsIgnoreCert", StringComparison.OrdinalIgnoreCase)
                    || mxTls.Equals("ImplicitTlsIgnoreCert", StringComparison.OrdinalIgnoreCase)
                    || mxTls.Equals("None", StringComparison.OrdinalIgnoreCase));
            // MTA-STS and DANE are enforced only when they are enabled, the message does not opt
            // out with "TLS-Required: No", and certificate checks are not turned off globally or
            // by the TLS mode.
            var enforceMtaStsAndDane = !tlsRequiredNo && _opts.EnableOutboundMtaStsAndDane && !ignoreCertGlobally && !ignoreCertByMode;

            IReadOnlyList<string> candidateHosts = mxHosts;
            if (enforceMtaStsAndDane)
            {
                var policy = await ResolveMtaStsPolicyAsync(destDomain, ct).ConfigureAwait(false);
                // Only "enforce" mode filters hosts. Testing mode or a missing policy leaves the
                // MX list and TLS mode unchanged.
                if (policy is not null && string.Equals(policy.Mode, "enforce", StringComparison.OrdinalIgnoreCase))
                {
                    var authorized = candidateHosts.Where(policy.MatchesMxHost).ToArray();
                    // If the policy authorizes none of the MX hosts, delivery is deferred rather
                    // than sent to an unlisted host.
                    if (authorized.Length == 0)
                        return (RemoteDeliveryStatus.TransientFailure, "451 4.7.5 MTA-STS policy (mode=enforce) rejected unauthenticated MX hosts for '" + destDomain + "'.");
                    candidateHosts = authorized;
                    mxTls = "StartTlsRequired";
                }
            }

            var mxHops = new List<OutboundHopTarget>(candidateHosts.Count);
            foreach (var mxHost in candidateHosts)
            {
                IReadOnlyList<DaneTlsaRecord>? daneRecords = null;
                var hopTls = mxTls;
                if (enforceMtaStsAndDane)
                {
                    // TLSA records are looked up for every candidate host, one after another,
                    // before any connection is made. Records found make STARTTLS mandatory on that
                    // hop and pin the validator to them.
                    daneRecords = await ResolveAuthenticatedDaneAsync(mxHost, mxPort, ct).ConfigureAwait(false);
                    if (daneRecords is { Count: > 0 }) hopTls = "StartTlsRequired";
                }

                mxHops.Add(new OutboundHopTarget(mxHost, mxPort, hopTls, customRoute?.Username, customRoute?.Password, daneRecords));
            }

            hops = mxHops;
        }

        // Returned only when every hop failed at the network or TLS level, for example
        // "mx1.example.net:25 -> Connection refused".
        var lastError = "Connection failed";
        foreach (var hop in hops)
        {
            try
            {
                // The first hop that produces any SMTP verdict ends the loop, including a 4xx or
                // 5xx reply. Only the listed exception types move on to the next hop.
                return await TransmitSmtpAsync(hop, envelopeFrom, recipients, signedMimeBytes, ct, dsnPolicy, obs, poolBind, requireTls, tlsRequiredNo).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is SocketException or IOException or TimeoutException or AuthenticationException or InvalidDataException or OperationCanceledException)
            {
                // A timeout of a hop's own session token moves on to the next hop. Cancellation of
                // the outer token stops all hops.
                if (ct.IsCancellationRequested) throw;
                _exceptions.Record(ex, "OutboundMX", $"Transmit:{hop.Host}:{hop.Port}", ExceptionSeverity.Info, null, envelopeFrom);
                lastError = $"{hop.Host}:{hop.Port} -> {ex.Message}";
            }
        }

        return (RemoteDeliveryStatus.TransientFailure, lastError);
    }

    private static TcpClient CreateTcpClient(string? localBindIp)
    {
        // Binds to the given local address with port 0, so the system picks the source port. An
        // unparseable or blank address uses the default binding.
        if (!string.IsNullOrWhiteSpace(localBindIp) && IPAddress.TryParse(localBindIp.Trim(), out var bindAddress))
        {
            return new TcpClient(new IPEndPoint(bindAddress, 0));
        }

        return new TcpClient();
    }

    private async Task<(bool IsPermanentRefusal, IReadOnlyList<string> HostsByPrecedence)> ResolveMxHostsAsync(string domain, CancellationToken ct)
    {
        // Records are ordered by preference. OrderBy is stable, so hosts with equal preference
        // keep the order of the DNS answer.
        var mxRecords = (await _dns.QueryAsync(domain, QueryType.MX, cancellationToken: ct).ConfigureAwait(false)).Answers.MxRecords().OrderBy(m => m.Preference).ToArray();

        // A single MX whose exchange is the root "." or empty is a null MX: the domain accepts no
        // mail.
        if (mxRecords.Length == 1)
        {
            var exchange = mxRecords[0].Exchange.Value;
            if (exchange == "." || exchange == "") return (true, []);
        }

        if (mxRecords.Length > 0)
        {
            // The trailing root dot is trimmed from each exchange name, and empty names are
            // dropped.
            return (false, mxRecords.Select(m => m.Exchange.Value.TrimEnd('.')).Where(h => !string.IsNullOrEmpty(h)).ToArray());
        }

        // Fall back to A / AAAA for the bare domain when it publishes no MX records at all:
        // RFC 5321 §5.1 treats the domain itself as its own MX (implicit MX).
        var aAnswers = await _dns.QueryAsync(domain, QueryType.A, cancellationToken: ct).ConfigureAwait(false);
        // With no MX records, an A record and then an AAAA record for the domain itself make the
        // domain its own single hop.
        if (aAnswers.Answers.ARecords().Any())
            return (false, new[] { domain });

        var aaaaAnswers = await _dns.QueryAsync(domain, QueryType.AAAA, cancellationToken: ct).ConfigureAwait(false);
        if (aaaaAnswers.Answers.AaaaRecords().Any())
            return (false, new[] { domain });

        return (false, Array.Empty<string>());
    }

    internal static async Task WriteDotStuffedDataAsync(Stream rawMime, Stream networkOut, CancellationToken ct)
    {
        // SMTP requires a clean CRLF line end on every data line. Bare LF and bare CR in the body are
        // repaired to CRLF, a leading dot is doubled (RFC 5321 §4.5.2), and the data ends with CRLF "." CRLF.
        var inBuf = ArrayPool<byte>.Shared.Rent(32 * 1024);
        // The output buffer is twice the input buffer, so one chunk fits even if every byte grows
        // to two.
        var outBuf = ArrayPool<byte>.Shared.Rent(64 * 1024);
        try
        {
            int outPos = 0;
            var atLineStart = true;
            // prevCr carries across reads, so a CRLF split between two chunks is not written as
            // two line ends. For example, "a\r" then "\nb" gives "a\r\nb".
            var prevCr = false;

            while (true)
            {
                int n = await rawMime.ReadAsync(inBuf.AsMemory(0, inBuf.Length), ct).ConfigureAwait(false);
                if (n == 0) break;

                int idx = 0;
                while (idx < n)
                {
                    if (prevCr)
                    {
                        prevCr = false;
                        if (inBuf[idx] == '\n') { idx++; continue; } // CR+LF already inserted; drop the trailing LF.
                    }

                    // Mid-line: copy the run up to the next CR/LF in bulk instead of byte-at-a-time.
                    if (!atLineStart)
                    {
                        // Between line ends, plain bytes are copied in bulk and left untouched.
                        // Only CR, LF and a dot at the start of a line need byte-by-byte handling.
                        var tail = inBuf.AsSpan(idx, n - idx);
                        var term = tail.IndexOfAny((byte)'\r', (byte)'\n');
                        var plainLen = term < 0 ? tail.Length : term;
                        while (plainLen > 0)
                        {
                            // Eight bytes are kept free, enough for the two-byte line end and the
                            // five-byte final terminator, so single-byte writes and the final
                            // lines never overflow.
                            if (outPos >= outBuf.Length - 8)
                            {
                                await networkOut.WriteAsync(outBuf.AsMemory(0, outPos), ct).ConfigureAwait(false);
                                outPos = 0;
                            }
                            var take = Math.Min(plainLen, outBuf.Length - 8 - outPos);
                            inBuf.AsSpan(idx, take).CopyTo(outBuf.AsSpan(outPos));
                            idx += take;
                            outPos += take;
                            plainLen -= take;
                        }
                        // The whole chunk was plain text, so the next read is fetched.
                        if (idx >= n) continue;
                    }

                    if (outPos >= outBuf.Length - 8)
                    {
                        await networkOut.WriteAsync(outBuf.AsMemory(0, outPos), ct).ConfigureAwait(false);
                        outPos = 0;
                    }

                    var b = inBuf[idx++];
                    // A lone CR becomes CRLF. For example, "a\rb" is sent as "a\r\nb".
                    if (b == (byte)'\r')
                    {
                        outBuf[outPos++] = (byte)'\r';
                        outBuf[outPos++] = (byte)'\n';
                        atLineStart = true;
                        prevCr = true; // next chunk may start with the matching LF; don't double it.
                    }
                    else if (b == (byte)'\n')
                    {
                        // Bare LF: repair to CRLF.
                        outBuf[outPos++] = (byte)'\r';
                        outBuf[outPos++] = (byte)'\n';
                        atLineStart = true;
                    }
                    else
                    {
                        // A dot at the start of a line is doubled. For example, a body line "." is
                        // sent as "..", so the receiver does not take it as the end of data.
                        if (atLineStart && b == (byte)'.')
                            outBuf[outPos++] = (byte)'.'; // dot-stuff a leading dot (RFC 5321 §4.5.2)
                        outBuf[outPos++] = b;
                        atLineStart = false;
                    }
                }
            }

            // An unterminated last line is closed first, so the terminating dot stands on its own
            // line.
            if (!atLineStart)
            {
                outBuf[outPos++] = (byte)'\r';
                outBuf[outPos++] = (byte)'\n';
            }

            outBuf[outPos++] = (byte)'.';
            outBuf[outPos++] = (byte)'\r';
            outBuf[outPos++] = (byte)'\n';
            // The whole tail is written in one call and flushed, so the server receives the
            // end-of-data marker before its reply is read.
            await networkOut.WriteAsync(outBuf.AsMemory(0, outPos), ct).ConfigureAwait(false);
            await networkOut.FlushAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(inBuf);
            ArrayPool<byte>.Shared.Return(outBuf);
        }
    }

    private async Task<(RemoteDeliveryStatus Status, string Text)> TransmitSmtpAsync(OutboundHopTarget hop, string envelopeFrom, IReadOnlyList<string> recipients, byte[] signedMimeBytes, CancellationToken ct, OutboundDsnPolicy? dsnPolicy = null, HopObservation? obs = null, OutboundIpBinding? poolBind = null, bool requireTls = false, bool tlsRequiredNo = false)
    {
        // The observation is reset at the start of each hop, so the recorded outcome describes the
        // last hop that was tried.
        if (obs is not null) { obs.Host = hop.Host; obs.Connected = false; obs.Tls = false; obs.RemoteSupportsDsn = false; obs.RcptReplies.Clear(); }
        // This token bounds the whole session, not just the connect. It covers TLS handshakes,
        // every reply read and the DATA stream, within 5 to 300 seconds.
        using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var connectTimeoutSec = Math.Clamp(_opts.OutboundConnectTimeoutSeconds, 5, 300);
        connectCts.CancelAfter(TimeSpan.FromSeconds(connectTimeoutSec));

        // A pool worker binding overrides the global OutboundBindAddress / HeloHost for THIS connection only.
        // Both fields are optional; an empty binding falls back to globals.
        var localBindIp = !string.IsNullOrWhiteSpace(poolBind?.LocalBindAddress)
            ? poolBind!.LocalBindAddress!.Trim()
            : _opts.OutboundBindAddress;
        // A HELO name from the pool binding applies to this connection only.
        var effectiveHeloHostname = !string.IsNullOrWhiteSpace(poolBind?.HeloHost)
            ? poolBind!.HeloHost!.Trim()
            : _opts.EffectiveHeloHostname;

        string sessionTls;

        // Tries resolved addresses in turn as Happy Eyeballs, from the chosen local address. The
        // client is disposed when the method returns.
        using var tcp = await DualStackTcpListenerHelper.ConnectHappyEyeballsAsync(hop.Host, hop.Port, localBindIp, connectCts.Token).ConfigureAwait(false);

        Stream stream = tcp.GetStream();

        sessionTls = requireTls
            ? ForceRequireTlsMode(hop.TlsMode)
            : hop.TlsMode ?? "StartTlsOptional";

        // Accept invalid / self-signed certificates when the operator has either (a) turned the
        // dev convenience flag on, (b) set the cert-validation mode to IgnoreErrors or (c) picked an
        // "IgnoreCert" TLS mode for the route. REQUIRETLS never relaxes certificate checks.
        var ignoreCertGlobally = !requireTls
            && (_opts.OutboundAcceptInvalidRemoteCertInDev
                || string.Equals(_opts.OutboundTlsCertValidation, "IgnoreErrors", StringComparison.OrdinalIgnoreCase));
        // Strict global validation is ignored for messages carrying "TLS-Required: No".
        var strictCertGlobally = !tlsRequiredNo
            && string.Equals(_opts.OutboundTlsCertValidation, "Strict", StringComparison.OrdinalIgnoreCase);
        var implicitIgnoreCert = !requireTls && sessionTls.Equals("ImplicitTlsIgnoreCert", StringComparison.OrdinalIgnoreCase);
        bool isImplicitTls = implicitIgnoreCert || sessionTls.Equals("ImplicitTls", StringComparison.OrdinalIgnoreCase);
        var startTlsIgnoreCert = !requireTls && sessionTls.Equals("StartTlsIgnoreCert", StringComparison.OrdinalIgnoreCase);
        // With REQUIRETLS, STARTTLS is required unless the hop already uses implicit TLS.
        var requireStartTls = requireTls
            ? !isImplicitTls
            : sessionTls.Equals("StartTlsRequired", StringComparison.OrdinalIgnoreCase);
        // "None" and both implicit modes never try STARTTLS. Only the three STARTTLS modes do.
        var allowStartTls = requireStartTls
            || startTlsIgnoreCert
            || sessionTls.Equals("StartTlsOptional", StringComparison.OrdinalIgnoreCase);

        bool ignoreCertForHop = !requireTls && (ignoreCertGlobally || implicitIgnoreCert || startTlsIgnoreCert);

        // Example: "StartTlsOptional" with default validation gives false here, so the validator
        // accepts any presented certificate. "StartTlsRequired" gives true, so the platform
        // validation or a DANE match decides.
        var strictCertForHop = requireTls
            || (!tlsRequiredNo
                && !ignoreCertForHop
                && (requireStartTls || isImplicitTls || strictCertGlobally));

            // Implicit TLS completes its handshake before the greeting is read.
            if (isImplicitTls)
            {
                // The callback records the policy errors it saw, so an accepted handshake with
                // certificate errors can be logged afterwards.
                var observedPolicyErrors = SslPolicyErrors.None;
                var implicitSsl = new SslStream(stream, leaveInnerStreamOpen: true);
                await implicitSsl.AuthenticateAsClientAsync(
                    new SslClientAuthenticationOptions
                    {
                        TargetHost = hop.Host,
                        EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                        RemoteCertificateValidationCallback = BuildRemoteCertValidatorCore(
                            _opts.OutboundAcceptInvalidRemoteCertInDev,
                            hop.DaneTlsaRecords,
                            strictCertValidation: strictCertForHop,
                            onPolicyObserved: errs => observedPolicyErrors = errs,
                            ignoreCertErrors: ignoreCertForHop),
                    },
                    connectCts.Token).ConfigureAwait(false);
                if (observedPolicyErrors != SslPolicyErrors.None)
                {
                    _logger.LogInformation(
                        "Outbound Implicit TLS to {Host}:{Port} succeeded with accepted certificate status ({PolicyErrors}, Mode={TlsMode}, GlobalPolicy={GlobalPolicy}).",
                        hop.Host,
                        hop.Port,
                        observedPolicyErrors,
                        sessionTls,
                        _opts.OutboundTlsCertValidation);
                }
                stream = implicitSsl;
            }

        var traceSession = "out-" + Guid.NewGuid().ToString("N")[..10];
        // The writer flushes automatically, so each command is sent as soon as it is written.
        var reader = new SmtpLineReader(stream);
        var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), 4096, leaveOpen: true)
        {
            NewLine = "\r\n",
            AutoFlush = true,
        };

        try
        {
            var (greetingCode, greetingText, _) = await ReadTracedAsync(reader, connectCts.Token, hop.Host, traceSession).ConfigureAwait(false);
            // A host counts as connected only after a greeting was read. TLS here reflects
            // implicit TLS only and is updated after STARTTLS.
            if (obs is not null) { obs.Connected = true; obs.Tls = stream is SslStream; }

            // Any greeting other than 220 ends the session. Codes below 500 are transient and the
            // rest are permanent.
            if (greetingCode != 220)
            {
                return ClassifyCode(greetingCode, greetingText);
            }

            // Only EHLO is sent. A server that does not answer 250 fails the hop with its reply.
            await SendTracedAsync(writer, "EHLO " + effectiveHeloHostname, hop.Host, traceSession).ConfigureAwait(false);
            var (ehloCode, ehloText, capabilities) = await ReadTracedAsync(reader, connectCts.Token, hop.Host, traceSession).ConfigureAwait(false);
            if (ehloCode != 250)
            {
                return ClassifyCode(ehloCode, ehloText);
            }

            // Implicit TLS already completed the handshake above; this block only handles upgrading a cleartext hop.
            if (!isImplicitTls && allowStartTls)
            {
                // Capabilities are the reply lines with the code removed, so "STARTTLS" is matched
                // at the start of a line.
                var advertisesStartTls = capabilities.Any(c => c.StartsWith("STARTTLS", StringComparison.OrdinalIgnoreCase));

                // Required TLS but no STARTTLS offered: REQUIRETLS messages fail permanently, and
                // other messages are deferred so a later retry may reach a host that offers it.
                if (!advertisesStartTls && requireStartTls)
                {
                    if (requireTls)
                    {
                        try { await SendTracedAsync(writer, "QUIT", hop.Host, traceSession).ConfigureAwait(false); } catch { }
                        return (RemoteDeliveryStatus.PermanentFailure, "554 5.7.30 REQUIRETLS requested (RFC 8689), but remote server does not support TLS");
                    }

                    return (RemoteDeliveryStatus.TransientFailure, $"454 4.7.0 Outbound TLS required by policy, but {hop.Host}:{hop.Port} did not advertise STARTTLS.");
                }

                if (advertisesStartTls)
                {
                    await SendTracedAsync(writer, "STARTTLS", hop.Host, traceSession).ConfigureAwait(false);
                    var (startCode, startText, _) = await ReadTracedAsync(reader, connectCts.Token, hop.Host, traceSession).ConfigureAwait(false);
                    // The plaintext reader and writer are dropped before the handshake, together
                    // with any bytes already buffered. Both were opened with leaveOpen, so the
                    // socket stream stays usable.
                    if (startCode == 220)
                    {
                        reader.Dispose();
                        await writer.DisposeAsync().ConfigureAwait(false);

                        var observedPolicyErrors = SslPolicyErrors.None;
                        var implicitSsl = new SslStream(stream, leaveInnerStreamOpen: true);
                        var startTlsCallback = BuildRemoteCertValidatorCore(
                            _opts.OutboundAcceptInvalidRemoteCertInDev,
                            hop.DaneTlsaRecords,
                            strictCertValidation: strictCertForHop,
                            onPolicyObserved: errs => observedPolicyErrors = errs,
                            ignoreCertErrors: ignoreCertForHop);
                        var startTlsOptions = new SslClientAuthenticationOptions
                        {
                            TargetHost = hop.Host,
                            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                            RemoteCertificateValidationCallback = startTlsCallback,
                        };
                        await implicitSsl.AuthenticateAsClientAsync(startTlsOptions, connectCts.Token).ConfigureAwait(false);
                        if (observedPolicyErrors != SslPolicyErrors.None)
                        {
                            _logger.LogInformation(
                                "Outbound STARTTLS to {Host}:{Port} succeeded with accepted certificate status ({PolicyErrors}, Mode={TlsMode}, GlobalPolicy={GlobalPolicy}).",
                                hop.Host,
                                hop.Port,
                                observedPolicyErrors,
                                sessionTls,
                                _opts.OutboundTlsCertValidation);
                        }
                        stream = implicitSsl;
                        // New reader and writer instances run over the encrypted stream.
                        reader = new SmtpLineReader(stream);
                        writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), 4096, leaveOpen: true)
                        {
                            NewLine = "\r\n",
                            AutoFlush = true,
                        };

                        // The server is greeted again after the upgrade and the earlier
                        // capabilities are replaced, because they can change once TLS is active.
                        await SendTracedAsync(writer, "EHLO " + effectiveHeloHostname, hop.Host, traceSession).ConfigureAwait(false);
                        var (ehloAfterCode, ehloAfterText, capAfter) = await ReadTracedAsync(reader, connectCts.Token, hop.Host, traceSession).ConfigureAwait(false);
                        if (ehloAfterCode != 250) return ClassifyCode(ehloAfterCode, ehloAfterText);
                        capabilities = capAfter;
                    }
                    else if (requireStartTls)
                    {
                        // With REQUIRETLS, a permanent refusal becomes the 5.7.30 failure. A 4xx
                        // refusal is classified as transient.
                        if (requireTls && startCode >= 500)
                        {
                            try { await SendTracedAsync(writer, "QUIT", hop.Host, traceSession).ConfigureAwait(false); } catch { }
                            return (RemoteDeliveryStatus.PermanentFailure, "554 5.7.30 REQUIRETLS requested (RFC 8689), but remote server does not support TLS");
                        }

                        return ClassifyCode(startCode, startText);
                    }
                }
            }

            // Records whether the stream is encrypted at this point, after any STARTTLS upgrade.
            if (obs is not null) obs.Tls = stream is SslStream;

            // RFC 8689 §2.2 — REQUIRETLS fails closed on any hop that doesn't actually negotiate TLS:
            // the stream must be encrypted and the server must advertise REQUIRETLS.
            if (requireTls)
            {
                if (stream is not SslStream)
                {
                    try { await SendTracedAsync(writer, "QUIT", hop.Host, traceSession).ConfigureAwait(false); } catch { }
                    return (RemoteDeliveryStatus.PermanentFailure, "554 5.7.30 REQUIRETLS requested (RFC 8689), but remote server does not support TLS");
                }

                if (!OutboundSmtpExtensions.ServerSupportsRequireTls(capabilities))
                {
                    try { await SendTracedAsync(writer, "QUIT", hop.Host, traceSession).ConfigureAwait(false); } catch { }
                    return (RemoteDeliveryStatus.PermanentFailure, "554 5.7.30 REQUIRETLS requested (RFC 8689), but remote server " + hop.Host + " does not advertise REQUIRETLS");
                }
            }

            // AUTH is sent only when both a username and a password are configured.
            if (!string.IsNullOrWhiteSpace(hop.Username) && !string.IsNullOrEmpty(hop.Password))
            {
                // Never put SMTP AUTH credentials on a plaintext hop — enforce before building the
                // AUTH line so the password cannot escape to the network.
                if (stream is not SslStream)
                {
                    _logger.LogWarning(
                        "Relay {Host}:{Port} offers no TLS; login refused to protect the relay password.",
                        hop.Host,
                        hop.Port);
                    return ClassifyCode(454, "4.7.0 Relay login requires TLS (STARTTLS or implicit TLS); credentials were not sent");
                }

                // PLAIN with an empty authorization identity: NUL, username, NUL, password,
                // Base64-encoded. The trace shows this command masked.
                var plain = Encoding.UTF8.GetBytes("\0" + hop.Username.Trim() + "\0" + hop.Password);
                await SendTracedAsync(writer, "AUTH PLAIN " + Convert.ToBase64String(plain), hop.Host, traceSession).ConfigureAwait(false);
                var (authCode, authText, _) = await ReadTracedAsync(reader, connectCts.Token, hop.Host, traceSession).ConfigureAwait(false);
                // Any reply other than 235 ends the hop with the server's text, prefixed so it
                // reads as an authentication failure.
                if (authCode != 235)
                    return ClassifyCode(authCode, "Relay AUTH failed: " + authText);
            }

            // A blank or "<>" sender is sent as the null reverse path. Any other sender is reduced
            // to its bare address and checked for syntax.
            var fromPath = string.IsNullOrWhiteSpace(envelopeFrom) || envelopeFrom == "<>" ? "<>" : "<" + MailDeliveryPipeline.ExtractBareEmail(envelopeFrom) + ">";
            if (fromPath != "<>")
            {
                var inner = fromPath[1..^1];
                if (!MailDeliveryPipeline.IsValidEnvelopeAddress(inner))
                    return (RemoteDeliveryStatus.PermanentFailure, "553 5.1.7 Invalid envelope sender address syntax, not sent");
            }

            var remoteSupportsDsn = OutboundDsnRequest.ServerSupportsDsn(capabilities);
            if (obs is not null) obs.RemoteSupportsDsn = remoteSupportsDsn;
            // DSN parameters are sent only when the submitter asked for them, the sender is not
            // null and the server advertises DSN. If the server lacks DSN, success notices are
            // answered locally as relayed.
            var useDsn = dsnPolicy is not null && dsnPolicy.HasAnyWireParameters && fromPath != "<>" && remoteSupportsDsn;
            var dsnMail = useDsn ? dsnPolicy!.FormatMailFromParams() : string.Empty;
            var extraMail = requireTls ? " REQUIRETLS" : string.Empty;
            await SendTracedAsync(writer, "MAIL FROM:" + fromPath + dsnMail + extraMail, hop.Host, traceSession).ConfigureAwait(false);
            var (fromCode, fromText, _) = await ReadTracedAsync(reader, connectCts.Token, hop.Host, traceSession).ConfigureAwait(false);
            if (fromCode != 250) return ClassifyCode(fromCode, fromText);

            // Per-recipient classification instead of failing the whole envelope on the first rejection:
            // only recipients the server actually accepts are streamed; the others keep their per-recipient
            // reply for the outcome matrix.
            int acceptedRcpts = 0;
            var lastRcptErr = string.Empty;
            var lastRcptCode = 550;
            // Every recipient gets its own RCPT, and refused ones do not stop the rest.
            foreach (var rs in recipients)
            {
                var rcpt = MailDeliveryPipeline.ExtractBareEmail(rs);
                // An address with invalid syntax is never sent. It leaves no stored reply and only
                // counts as the last error if nothing else fails later.
                if (!MailDeliveryPipeline.IsValidEnvelopeAddress(rcpt))
                {
                    lastRcptCode = 553;
                    lastRcptErr = "553 5.1.3 Invalid recipient address syntax, not sent";
                    continue;
                }

                var rcptDsn = useDsn ? dsnPolicy!.FormatRcptToParams(rcpt) : string.Empty;
                await SendTracedAsync(writer, "RCPT TO:<" + rcpt + ">" + rcptDsn, hop.Host, traceSession).ConfigureAwait(false);
                var (to2Code, to2Text, _) = await ReadTracedAsync(reader, connectCts.Token, hop.Host, traceSession).ConfigureAwait(false);
                // Stored under the bare address so BuildOutcome can find the reply for this exact
                // recipient.
                if (obs is not null) obs.RcptReplies[rcpt] = (to2Code, to2Text);

                // 251 User not local, will forward — still accepted.
                if (to2Code == 250 || to2Code == 251) { acceptedRcpts++; }
                else { lastRcptCode = to2Code; lastRcptErr = to2Text; }
            }

            // With no accepted recipient, DATA is not sent and the last refusal decides. For
            // example, 550 then 450 gives a transient result.
            if (acceptedRcpts == 0)
            {
                return ClassifyCode(lastRcptCode, lastRcptErr);
            }

            await SendTracedAsync(writer, "DATA", hop.Host, traceSession).ConfigureAwait(false);
            var (dataCode, dataText, _) = await ReadTracedAsync(reader, connectCts.Token, hop.Host, traceSession).ConfigureAwait(false);
            if (dataCode != 354)
            {
                return ClassifyCode(dataCode, dataText);
            }

            // Flushes the writer before raw bytes go to the same stream, so the DATA command is
            // sent before any message bytes.
            await writer.FlushAsync(connectCts.Token).ConfigureAwait(false);
            using var rawMimeStream = new MemoryStream(signedMimeBytes, writable: false);
            // The message bypasses the text writer and is written as raw bytes, keeping 8-bit
            // content byte-exact.
            await WriteDotStuffedDataAsync(rawMimeStream, stream, connectCts.Token).ConfigureAwait(false);
            _eventBus.Publish(new LiveProtocolTraceEvent(
                Protocol: "SMTP-OUT",
                RemoteIp: hop.Host,
                SessionId: traceSession,
                Direction: "C:",
                Line: "<message data> ."));

            // The final reply applies to all accepted recipients together. A refused RCPT still
            // keeps its own reply through BuildOutcome.
            var (doneCode, doneText, _) = await ReadTracedAsync(reader, connectCts.Token, hop.Host, traceSession).ConfigureAwait(false);
            // QUIT is sent without reading its reply, and errors from it are ignored because the
            // result is already known.
            try { await SendTracedAsync(writer, "QUIT", hop.Host, traceSession).ConfigureAwait(false); } catch { }
            return doneCode == 250 ? (RemoteDeliveryStatus.Delivered, doneText) : ClassifyCode(doneCode, doneText);
        }
        finally
        {
            // Whatever the exit path, the current reader and writer are released, and the TLS
            // stream if one was created.
            reader.Dispose();
            await writer.DisposeAsync().ConfigureAwait(false);
            if (stream is SslStream ssl) await ssl.DisposeAsync().ConfigureAwait(false);
        }
    }

    private async Task<(int Code, string Text, List<string> Lines)> ReadTracedAsync(SmtpLineReader reader, CancellationToken ct, string host, string session)
    {
        // Each reply line is published as a live trace event after it has been read and bounded.
        var r = await ReadSmtpResponseAsync(reader, ct).ConfigureAwait(false);
        foreach (var line in r.Lines)
            _eventBus.Publish(new LiveProtocolTraceEvent(
                Protocol: "SMTP-OUT",
                RemoteIp: host,
                SessionId: session,
                Direction: "S:",
                Line: line));
        return r;
    }

    private Task SendTracedAsync(StreamWriter writer, string line, string host, string session)
    {
        // A line starting with "AUTH " is masked in the trace. The real line still goes to the
        // server.
        _eventBus.Publish(new LiveProtocolTraceEvent(
            Protocol: "SMTP-OUT",
            RemoteIp: host,
            SessionId: session,
            Direction: "C:",
            Line: line.StartsWith("AUTH ", StringComparison.OrdinalIgnoreCase) ? "AUTH [REDACTED]" : line));
        return writer.WriteLineAsync(line);
    }

    private static async Task<(int Code, string Text, List<string> Lines)> ReadSmtpResponseAsync(SmtpLineReader reader, CancellationToken ct)
    {
        var lines = new List<string>();
        // Stays 500 when no line starts with a number, so such a reply is classified as permanent.
        int code = 500;
        string? line;
        do
        {
            line = await reader.ReadBoundedLineAsync(MaxSmtpResponseLineChars, ct).ConfigureAwait(false);
            // Connection loss becomes IOException, which the hop loop treats as a reason to try
            // the next host.
            if (line is null) throw new IOException("Remote SMTP server closed connection unexpectedly.");

            if (line.Length >= 3 && int.TryParse(line.AsSpan(0, 3), out var parsedCode))
            {
                code = parsedCode;
            }

            // The first four characters (code and separator) are dropped from each line. A line of
            // four characters or fewer is kept whole.
            var text = line.Length > 4 ? line[4..] : line;
            lines.Add(text);

            // A reply with more than 128 lines ends the session as invalid data.
            if (lines.Count > 128)
            {
                throw new InvalidDataException("Remote SMTP server sent excessive multiline banner/response (> 128 lines).");
            }
        }
        while (line.Length >= 4 && line[3] == '-');

        // Example: "250-mx.example.net" then "250 SIZE 1000" gives code 250 and text "250
        // mx.example.net | SIZE 1000".
        return (code, $"{code} {string.Join(" | ", lines)}", lines);
    }

    /// <summary>
    /// Reads one CRLF-terminated line, failing closed once reading exceeds maxChars (no unbounded
    /// ReadLineAsync on the internet-facing client response path). EOF returns null.
    /// A final unterminated fragment is returned as a line (historical StreamReader behavior).
    /// </summary>
    internal static async Task<string?> ReadBoundedLineAsync(StreamReader reader, int maxChars, CancellationToken ct)
    {
        // Reads one char at a time and checks the length before each append. A CR before the LF is
        // appended first and counts toward maxChars, then removed once the LF arrives.
        var sb = new StringBuilder();
        var one = new char[1];
        while (true)
        {
            var n = await reader.ReadAsync(one.AsMemory(), ct).ConfigureAwait(false);
            if (n == 0)
                return sb.Length == 0 ? null : sb.ToString();
            var c = one[0];
            if (c == '\n')
            {
                if (sb.Length > 0 && sb[^1] == '\r')
                    sb.Length--;
                return sb.ToString();
            }
            if (sb.Length >= maxChars)
                throw new InvalidDataException($"Remote SMTP response line exceeded {maxChars} characters.");
            sb.Append(c);
        }
    }

    /// <summary>Reads MTA-STS text/plain policy body without exceeding maxBytes.</summary>
    internal static async Task<string> ReadBoundedPolicyTextAsync(Stream body, int maxBytes, CancellationToken ct)
    {
        // The size is checked before each write, so a body of exactly maxBytes is accepted and one
        // byte more throws.
        using var ms = new MemoryStream();
        var buf = new byte[8192];
        while (true)
        {
            var n = await body.ReadAsync(buf, ct).ConfigureAwait(false);
            if (n == 0) break;
            if (ms.Length + n > maxBytes)
                throw new InvalidDataException($"MTA-STS policy exceeds {maxBytes} bytes.");
            ms.Write(buf, 0, n);
        }
        // Decodes from the stream's internal buffer up to its length, without copying it first.
        return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
    }

    private static string SanitizeAddressForDiagnostic(string address)
    {
        // Control characters become '?' and the text stops at 256 characters, so an address cannot
        // break a log line or error text.
        var sb = new StringBuilder(Math.Min(address.Length, 256));
        foreach (var ch in address)
        {
            if (sb.Length >= 256) break;
            sb.Append(char.IsControl(ch) ? '?' : ch);
        }
        return sb.ToString();
    }

    private static (RemoteDeliveryStatus Status, string Text) ClassifyCode(int code, string text)
    {
        // Any code below 500, including an unexpected 2xx or 3xx at the wrong step, is transient;
        // 500 and above is permanent. For example, 421 defers and 554 fails.
        if (code < 500) return (RemoteDeliveryStatus.TransientFailure, text);
        return (RemoteDeliveryStatus.PermanentFailure, text);
    }

    private bool IsStrictThrottleDomain(string domain)
    {
        var list = _opts.StrictThrottleDomains;
        // Matching is exact and case-insensitive after trimming the configured entries. Wildcards
        // are not supported.
        if (list is null || list.Length == 0 || string.IsNullOrWhiteSpace(domain)) return false;
        for (int i = 0; i < list.Length; i++)
        {
            if (string.Equals(list[i]?.Trim(), domain, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    private TimeSpan ComputeBackoff(int attemptCount)
    {
        // A configured schedule is indexed by attempt minus one and sticks at its last entry, with
        // each value clamped to 1 to 10,080 minutes. For example, with [10, 30] attempt 5 waits 30
        // minutes.
        var custom = _opts.RetryScheduleMinutes;
        if (custom != null && custom.Length > 0)
        {
            int idx = Math.Clamp(Math.Max(0, attemptCount - 1), 0, custom.Length - 1);
            return TimeSpan.FromMinutes(Math.Clamp(custom[idx], 1, 10080));
        }

        // Standard progressive backoff capped at 4 hours: 1m, 5m, 15m, 60m, 240m
        return attemptCount switch
        {
            <= 1 => TimeSpan.FromMinutes(1),
            2 => TimeSpan.FromMinutes(5),
            3 => TimeSpan.FromMinutes(15),
            4 => TimeSpan.FromHours(1),
            _ => TimeSpan.FromHours(4),
        };
    }

    /// <summary>
    /// The public form adds the global IgnoreErrors setting to the caller's ignore flag before
    /// building the validator.
    /// </summary>
    public RemoteCertificateValidationCallback? BuildRemoteCertValidator(
        IReadOnlyList<DaneTlsaRecord>? daneRecords,
        bool strictCertValidation = true,
        Action<SslPolicyErrors>? onPolicyObserved = null,
        bool ignoreCertErrors = false)
        => BuildRemoteCertValidatorCore(
            _opts.OutboundAcceptInvalidRemoteCertInDev,
            daneRecords,
            strictCertValidation,
            onPolicyObserved,
            ignoreCertErrors || string.Equals(_opts.OutboundTlsCertValidation, "IgnoreErrors", StringComparison.OrdinalIgnoreCase));

    public static RemoteCertificateValidationCallback? BuildRemoteCertValidatorCore(bool acceptInvalidRemoteCertInDev, IReadOnlyList<DaneTlsaRecord>? daneRecords, bool strictCertValidation = true, Action<SslPolicyErrors>? onPolicyObserved = null, bool ignoreCertErrors = false)
    {
        // The development flag accepts every certificate, even none at all, and reports nothing to
        // onPolicyObserved.
        if (acceptInvalidRemoteCertInDev)
        {
            return (_, _, _, _) => true;
        }

        // Ignore mode still requires a certificate to be presented.
        if (ignoreCertErrors)
        {
            // Operator opted out of certificate validation: report the policy errors, accept any presented certificate.
            return (_, cert, _, policyErrors) =>
            {
                onPolicyObserved?.Invoke(policyErrors);
                return cert is not null;
            };
        }

        if (daneRecords is null || daneRecords.Count == 0)
        {
            // Without DANE and without strict validation, any presented certificate is accepted.
            // This is opportunistic TLS that still encrypts the session.
            if (!strictCertValidation)
            {
                return (_, cert, _, policyErrors) =>
                {
                    onPolicyObserved?.Invoke(policyErrors);
                    return cert is not null;
                };
            }
            // Returning null leaves validation to the platform's default chain and host-name
            // checks.
            return null; // Default OS validation applies
        }

        return (_, cert, chain, policyErrors) =>
        {
            onPolicyObserved?.Invoke(policyErrors);
            if (cert is null) return false;

            // A copy is made only when the certificate is not already an X509Certificate2, and
            // only that copy is disposed afterwards.
            var endEntityCert = cert as X509Certificate2 ?? new X509Certificate2(cert);
            bool ownsCert = !ReferenceEquals(endEntityCert, cert);

            try
            {
                if (!MtaStsAndDaneValidator.VerifyDaneTlsa(endEntityCert, daneRecords, out var matchedUsage)) return false;

                // DANE-EE(3) pins the end-entity certificate itself, so platform chain errors do not matter.
                // Every other usage requires the platform chain to validate as well.
                return matchedUsage == 3 || policyErrors == SslPolicyErrors.None;
            }
            finally
            {
                if (ownsCert) endEntityCert.Dispose();
            }
        };
    }

    private async Task<MtaStsPolicy?> ResolveMtaStsPolicyAsync(string destDomain, CancellationToken ct)
    {
        // Blank names and localhost are never looked up.
        if (string.IsNullOrWhiteSpace(destDomain) || destDomain.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return null;
        var now = DateTimeOffset.UtcNow;
        // A negative entry that has not expired returns null with no DNS query. Such entries last
        // 15 minutes.
        if (_mtaStsCache.TryGetValue(destDomain, out var cached) && cached.ExpiresAt > now && string.Equals(cached.PolicyId, MtaStsNegativePolicyId, StringComparison.Ordinal))
        {
            return null; // negative cache: the domain publishes no MTA-STS record
        }

        try
        {
            var stsAnswer = await _dns.QueryAsync("_mta-sts." + destDomain, QueryType.TXT, cancellationToken: ct).ConfigureAwait(false);
            // Multi-part TXT strings are joined, and the first one starting with "v=STSv1" is
            // used.
            var stsTxt = stsAnswer.Answers.TxtRecords().Select(r => string.Concat(r.Text)).FirstOrDefault(t => t.StartsWith("v=STSv1", StringComparison.OrdinalIgnoreCase));

            if (string.IsNullOrWhiteSpace(stsTxt))
            {
                EvictTlsCacheIfFull(_mtaStsCache, now, v => v.ExpiresAt);
                _mtaStsCache[destDomain] = (MtaStsNegativePolicyId, null, now.AddMinutes(15));
                return null;
            }

            // The full TXT text acts as the policy id, so a changed record forces the policy to be
            // fetched again even before the cached entry expires.
            if (_mtaStsCache.TryGetValue(destDomain, out var hit) && hit.ExpiresAt > now && string.Equals(hit.PolicyId, stsTxt, StringComparison.Ordinal))
            {
                return hit.Policy;
            }

            using var policyCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The fetch has its own 2.5-second budget, linked to the caller's token.
            policyCts.CancelAfter(TimeSpan.FromMilliseconds(2500));
            using var policyResponse = await _mtaStsHttp.GetAsync("https://mta-sts." + destDomain + "/.well-known/mta-sts.txt", System.Net.Http.HttpCompletionOption.ResponseHeadersRead, policyCts.Token).ConfigureAwait(false);
            // A non-success status throws and lands in the catch below.
            policyResponse.EnsureSuccessStatusCode();

            var declaredLength = policyResponse.Content.Headers.ContentLength;
            if (declaredLength is > 65_536) throw new InvalidDataException($"MTA-STS policy of {destDomain} exceeds 65536 bytes.");
            await using var policyBody = await policyResponse.Content.ReadAsStreamAsync(policyCts.Token).ConfigureAwait(false);
            var policyText = await ReadBoundedPolicyTextAsync(
                policyBody,
                MaxMtaStsPolicyBytes,
                policyCts.Token).ConfigureAwait(false);
            var parsedPolicy = MtaStsAndDaneValidator.TryParseMtaStsPolicy(policyText);
            // A parsed policy is cached for its max_age, clamped to 300 to 86,400 seconds. An
            // unparseable body is cached as null for 600 seconds.
            var ttlSeconds = parsedPolicy is null ? 600 : Math.Clamp(parsedPolicy.MaxAgeSeconds, 300, 86_400);
            EvictTlsCacheIfFull(_mtaStsCache, now, v => v.ExpiresAt);
            _mtaStsCache[destDomain] = (stsTxt, parsedPolicy, now.AddSeconds(ttlSeconds));
            return parsedPolicy;
        }
        catch
        {
            // On any error, an unexpired cached policy is still used. Otherwise null is returned
            // and delivery goes on without MTA-STS.
            if (_mtaStsCache.TryGetValue(destDomain, out var stale) && stale.ExpiresAt > now)
            {
                return stale.Policy;
            }

            return null;
        }
    }

    private async Task<IReadOnlyList<DaneTlsaRecord>> ResolveAuthenticatedDaneAsync(string mxHost, int port, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(mxHost) || mxHost.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            return Array.Empty<DaneTlsaRecord>();

        // The cache key includes the port, because TLSA records are published per port.
        var cacheKey = $"{mxHost.ToLowerInvariant()}:{port}";
        var now = DateTimeOffset.UtcNow;
        if (_daneCache.TryGetValue(cacheKey, out var cached) && cached.ExpiresAt > now)
        {
            return cached.Records;
        }

        var (present, records) = await MtaStsAndDaneValidator.QueryAuthenticatedDaneTlsaAsync(mxHost, port, ct).ConfigureAwait(false);
        // A missing or unauthenticated answer becomes an empty list. That list is cached like a
        // real result, so the host is not queried again for 10 minutes.
        var result = present ? records : Array.Empty<DaneTlsaRecord>();

        EvictTlsCacheIfFull(_daneCache, now, v => v.ExpiresAt);
        _daneCache[cacheKey] = (result, now.AddMinutes(10));
        return result;
    }

    private static void EvictTlsCacheIfFull<TValue>(ConcurrentDictionary<string, TValue> dict, DateTimeOffset now, Func<TValue, DateTimeOffset> getExpires)
    {
        // Below the cap nothing is done. At the cap, expired entries go first.
        if (dict.Count < MaxTlsPolicyCacheEntries)
        {
            return;
        }

        foreach (var kv in dict)
        {
            if (getExpires(kv.Value) <= now)
            {
                dict.TryRemove(kv.Key, out _);
            }
        }

        if (dict.Count < MaxTlsPolicyCacheEntries)
        {
            return;
        }

        // Still full after that, a quarter of the entries with the earliest expiry are removed.
        // With 4,096 entries that is 1,024.
        int evict = Math.Max(1, dict.Count / 4);
        foreach (var kv in dict.OrderBy(kv => getExpires(kv.Value)).Take(evict))
        {
            dict.TryRemove(kv.Key, out _);
        }
    }

    private static (string? MessageId, string? Subject) ExtractHeaderMetaForTrace(byte[] rawBytes)
    {
        try
        {
            // Only the first 16 KiB are parsed, enough for ordinary header blocks, and the whole
            // message is not copied.
            var window = Math.Min(rawBytes.Length, 16 * 1024);
            using var buf = new MemoryStream(rawBytes, 0, window, writable: false);
            var headers = HeaderList.Load(buf);
            // A missing Message-ID becomes an empty string, and the Subject stays null when
            // absent. Any parse failure gives the same empty result.
            return (headers[HeaderId.MessageId] ?? string.Empty, headers[HeaderId.Subject]);
        }
        catch
        {
            return (string.Empty, null);
        }
    }

    private static string ExtractDomain(string email)
    {
        var bare = MailDeliveryPipeline.ExtractBareEmail(email);
        var at = bare.LastIndexOf('@');
        if (at <= 0 || at >= bare.Length - 1) return string.Empty;
        return bare[(at + 1)..];
    }

    public override void Dispose()
    {
        // Frees the pooled connections of the policy client before the base class stops the
        // service.
        _mtaStsHttp.Dispose();
        base.Dispose();
    }

    /// <summary>True when <paramref name="r"/> resolves to a non-empty split-router relay target.</summary>
    private bool ReachesSplitRelay(string r)
    {
        // Used only after the caller has checked that a split router exists.
        var decision = _splitRouter!.TryResolveSplitRoute(r, null);
        return decision is not null
               && decision.ShouldRelayToRemote
               && !string.IsNullOrEmpty(decision.RemoteHost);
    }

    /// <summary>
    /// One candidate endpoint for a session. A non-empty DaneTlsaRecords list pins certificate
    /// validation to those records.
    /// </summary>
    private sealed record OutboundHopTarget(
        string Host,
        int Port,
        string? TlsMode,
        string? Username,
        string? Password,
        IReadOnlyList<DaneTlsaRecord>? DaneTlsaRecords = null);

    /// <summary>
    /// Filled in by TransmitSmtpAsync for one hop and read afterwards by BuildOutcome and the
    /// relayed-notice check.
    /// </summary>
    private sealed class HopObservation
    {
        public string Host { get; set; } = string.Empty;
        public bool Tls { get; set; }
        public bool Connected { get; set; }
        public bool RemoteSupportsDsn { get; set; }
        public Dictionary<string, (int Code, string Text)> RcptReplies { get; } = new(StringComparer.OrdinalIgnoreCase); // per-RCPT remote reply
    }

    private enum RemoteDeliveryStatus
    {
        Delivered = 0,
        TransientFailure = 1,
        PermanentFailure = 2,
    }

    /// <summary>
    /// Reads reply lines from a pooled 4 KiB buffer. Bytes that arrive after a line end stay
    /// buffered for the next call, and disposing the reader drops them.
    /// </summary>
    private sealed class SmtpLineReader : IDisposable
    {
        private Stream _stream;
        private const int BufferSize = 4096;

        private byte[]? _buf;
        private int _pos;
        private int _len;

        public SmtpLineReader(Stream stream)
        {
            _stream = stream;
            _buf = ArrayPool<byte>.Shared.Rent(BufferSize);
        }

        /// <summary>
        /// Reads one LF-terminated line as a single string, bounded like
        /// <see cref="OutboundMxDeliveryService.ReadBoundedLineAsync"/>. Bytes are decoded as UTF-8 so
        /// non-ASCII banner traffic is preserved verbatim. EOF without data returns null.
        /// </summary>
        public async ValueTask<string?> ReadBoundedLineAsync(int maxChars, CancellationToken ct)
        {
            // A disposed reader throws ObjectDisposedException instead of reading into a returned
            // buffer.
            var buf = _buf ?? throw new ObjectDisposedException(nameof(SmtpLineReader));
            // We can run out of room in the read buffer while still accumulating bytes toward the SMTP ceiling;
            // those bytes go to a separate rented accumulator instead of being truncated with the old buffer.
            byte[]? accum = null;
            // accumLen counts the bytes of a line split across reads. A line that fits in the
            // current buffer never touches the accumulator.
            var accumLen = 0;
            try
            {
                while (true)
                {
                    // The buffer is refilled only once every buffered byte has been consumed.
                    if (_pos >= _len)
                    {
                        _pos = 0;
                        _len = await _stream.ReadAsync(buf.AsMemory(0, BufferSize), ct).ConfigureAwait(false);
                        if (_len == 0)
                        {
                            // End-of-stream without LF.
                            if (accumLen == 0) return null;
                            // At end of stream a partial line without LF is still returned, after
                            // the length check.
                            var tail = Encoding.UTF8.GetString(accum!, 0, accumLen);
                            if (tail.Length > maxChars)
                                throw new InvalidDataException($"Remote SMTP response line exceeded {maxChars} characters.");
                            return tail;
                        }
                    }

                    var view = buf.AsSpan(_pos, _len - _pos);
                    var lfIdx = view.IndexOf((byte)'\n');
                    // Fast path: the whole line is in the buffer and is decoded directly, with a
                    // trailing CR removed.
                    if (lfIdx >= 0)
                    {
                        _pos += lfIdx + 1; // consume through LF

                        if (accumLen == 0)
                        {
                            var slice = view[..lfIdx];
                            if (!slice.IsEmpty && slice[^1] == '\r') slice = slice[..^1];
                            var fast = Encoding.UTF8.GetString(slice);
                            if (fast.Length > maxChars)
                                throw new InvalidDataException($"Remote SMTP response line exceeded {maxChars} characters.");
                            return fast;
                        }

                        // Slow path: the rest of the line is appended to the bytes gathered from
                        // earlier reads.
                        EnsureAccumCapacity(ref accum, accumLen, lfIdx, maxChars);
                        view[..lfIdx].CopyTo(accum.AsSpan(accumLen));
                        accumLen += lfIdx;
                        // The CR is checked after joining, because it may have arrived in the
                        // previous chunk.
                        if (accumLen > 0 && accum![accumLen - 1] == (byte)'\r') accumLen--;

                        var joined = Encoding.UTF8.GetString(accum!, 0, accumLen);
                        if (joined.Length > maxChars)
                            throw new InvalidDataException($"Remote SMTP response line exceeded {maxChars} characters.");
                        return joined;
                    }
                    else
                    {
                        // No LF in this chunk; accumulate (bounded) and keep reading.
                        EnsureAccumCapacity(ref accum, accumLen, view.Length, maxChars);
                        view.CopyTo(accum.AsSpan(accumLen));
                        accumLen += view.Length;
                        _pos = _len;
                    }
                }
            }
            finally
            {
                // The accumulator is returned to the pool on every exit path, including
                // exceptions.
                if (accum is not null)
                    ArrayPool<byte>.Shared.Return(accum);
            }
        }

        private static void EnsureAccumCapacity(ref byte[]? accum, int accumLen, int addBytes, int maxChars)
        {
            // Hard ceiling mirrors the caller's maxChars assumption (4 bytes/char UTF-8 worst case).
            var hardCeiling = maxChars * 4 + 4;
            // The byte ceiling is four bytes per char plus four. With maxChars 4096 that is 16,388
            // bytes, and anything past it throws before any copy.
            if (accumLen + addBytes > hardCeiling)
                throw new InvalidDataException($"Remote SMTP response line exceeded {maxChars} characters.");

            if (accum is null)
            {
                // The first accumulator is at least BufferSize. Later growth at least doubles it,
                // and the old bytes are copied before the old array goes back to the pool.
                accum = ArrayPool<byte>.Shared.Rent(Math.Max(BufferSize, accumLen + addBytes));
                return;
            }
            if (accumLen + addBytes <= accum.Length) return;

            var grown = ArrayPool<byte>.Shared.Rent(Math.Max(accum.Length * 2, accumLen + addBytes));
            accum.AsSpan(0, accumLen).CopyTo(grown);
            ArrayPool<byte>.Shared.Return(accum);
            accum = grown;
        }

        public void Dispose()
        {
            // The field is cleared before the buffer is returned, so a second Dispose is harmless
            // and later reads throw.
            var buf = _buf;
            _buf = null;
            if (buf is not null) ArrayPool<byte>.Shared.Return(buf);
        }
    }
}
