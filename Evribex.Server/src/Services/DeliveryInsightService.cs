using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Delivery;
using Evribex.Storage.Delivery;

namespace Evribex.Server.Services;

/// <summary>
/// The delivery feedback loop (<c>mailserver/spec/deliverability/DELIVERABILITY.md</c>
/// §19.5–19.6). Subscribed to the event bus (not the public event stream, so an internal sweep that
/// found a row already gone does not look like a customer cancellation), it:
///
/// <list type="bullet">
/// <item>derives the state of every recipient from the delivery outcomes the pipeline attaches to
///   each mail event — the delivery loop itself has no completion notification to enrich;</item>
/// <item>records one event per attempt, in the loop, so the event order is the order attempts
///   resolved in — the sweep completes rows long after their attempt and would sort them wrongly by
///   time;</item>
/// </list>
///
/// and, from a polling loop:
///
/// <list type="bullet">
/// <item>aggregates the append-only event log into 10-minute provider buckets for the dashboard;
///   </item>
/// <item>raises bounce/complaint rates into provider pauses;</item>
/// <item>promotes repeated hard bounces into caller-scoped, time-bounded suppression, and
///   repeated soft bounces into a quarantine notice (§19.5, §27.11);</item>
/// <item>dispatches <c>delivery.*</c> webhook events (§20.1) best-effort: a webhook outage queues
///   until the outbox drops it and never slows a send;</item>
/// <item>expires per-key stream quotas (§19.10) and retains old event rows (§22.1), both bounded per
///   pass.</item>
/// </list>
/// </summary>
public sealed partial class DeliveryInsightService : BackgroundService, IDeliveryOutcomeSink
{
    private readonly DeliveryInsightStore _store;
    private readonly IMailEventBus _bus;
    private readonly WebhookService _webhooks;
    private readonly TransactionalSendPolicyService _txPolicy;
    private readonly ILogger<DeliveryInsightService> _logger;

    /// <summary>Stream writes per API key per minute (§19.10.8). A fixed window; resets each minute.</summary>
    private readonly ConcurrentDictionary<string, (long Window, int Count)> _rate = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, int> _streams = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<Guid, (IReadOnlyList<string>, string?, string?)> _sendInfo = new();
    /// <summary>
    /// When the channel is full, the oldest cancellations are dropped without notice, so those
    /// items are never recorded as cancelled.
    /// </summary>
    private readonly Channel<Guid> _cancelled = Channel.CreateBounded<Guid>(
        new BoundedChannelOptions(4096) { FullMode = BoundedChannelFullMode.DropOldest });
    private readonly Channel<WebhookWork> _webhookWork = Channel.CreateBounded<WebhookWork>(
        new BoundedChannelOptions(MaxQueuedWebhookBatches) { FullMode = BoundedChannelFullMode.Wait, SingleReader = true });
    private long _webhookWorkDropped;
    public const int MaxQueuedWebhookBatches = 10000;
    private readonly ConcurrentDictionary<Guid, byte> _trackedItems = new();
    public const int MaxTrackedItems = 200000;
    private volatile bool _trackedLoaded;
    private volatile bool _trackedOverflow;
    private readonly IClusterCoordinator? _cluster;
    private volatile ClusterTrackedSnapshot? _clusterSnapshot;
    private readonly ServerSecretKeyring? _keyring;
    private volatile byte[]? _verpKey;
    private long _verpKeyFailedTicks = long.MinValue / 2;
    private const string VerpPurpose = "delivery-verp-return-path";
    private readonly ConcurrentDictionary<string, DateTimeOffset> _recentSenders = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<Guid, DateTimeOffset> _inFlight = new();
    private readonly TimeSpan _streamWindow;
    private readonly TimeSpan _retention;
    private readonly int _requestsPerMinute;
    private readonly int _maxStreamsPerKey;

    /// <summary>The widget's per-API-key cap on concurrently-followed batch streams (§7.3).</summary>
    public int MaxWidgetStreamsPerKey { get; }

    public TimeSpan StreamWindow => _streamWindow;
    public TimeSpan Retention => _retention;
    public int RequestsPerMinute => _requestsPerMinute;
    public int MaxStreamsPerKey => _maxStreamsPerKey;

    public DeliveryInsightStore Store => _store;

    public DeliveryInsightService(
        DeliveryInsightStore store,
        IMailEventBus bus,
        WebhookService webhooks,
        TransactionalSendPolicyService txPolicy,
        IConfiguration config,
        ILogger<DeliveryInsightService> logger,
        IClusterCoordinator? cluster = null,
        ServerSecretKeyring? keyring = null)
    {
        _store = store;
        _bus = bus;
        _webhooks = webhooks;
        _txPolicy = txPolicy;
        _logger = logger;
        _cluster = cluster;
        _keyring = keyring;
        VerpEnabled = config.GetValue("DeliveryInsight:Verp", true);
        string[]? reporters = config
            .GetSection("DeliveryInsight:FblReporters").Get<string[]>();
        // When the setting is not an array, it falls back to a single string split on commas,
        // semicolons or spaces. The empty pieces this produces are dropped by the filter below.
        reporters ??= (config["DeliveryInsight:FblReporters"] ?? string.Empty)
            .Split(new[] { ',', ';', ' ' });
        FblReporters = reporters
            .Select(d => d.Trim().Trim('.').ToLowerInvariant())
            .Where(d => d.Length > 0).Distinct().ToList();
        _streamWindow = TimeSpan.FromHours(Math.Clamp(config.GetValue("DeliveryInsight:StreamRetentionHours", 72), 1, 720));
        _retention = TimeSpan.FromDays(Math.Clamp(config.GetValue("DeliveryInsight:RetentionDays", 30), 1, 365));
        // Retention is raised to at least the stream window. For example, 1 day of retention with
        // the default 72-hour window becomes 72 hours, so event rows are never retained for less
        // time than a stream.
        if (_retention < _streamWindow) _retention = _streamWindow;
        _requestsPerMinute = Math.Clamp(config.GetValue("DeliveryInsight:RequestsPerMinute", 300), 10, 100_000);
        _maxStreamsPerKey = Math.Clamp(config.GetValue("DeliveryInsight:MaxStreamsPerKey", 5), 1, 100);
        PolicyRepeatThreshold = Math.Clamp(config.GetValue("DeliveryInsight:PolicyBounceSuppressAfter", 2), 1, 100);
        BounceSuppressionDays = Math.Clamp(config.GetValue("DeliveryInsight:BounceSuppressionDays", 0), 0, 3650);
        // When this setting is absent it inherits BounceSuppressionDays if that is above 0,
        // otherwise 365.
        HardBounceSuppressionDays = Math.Clamp(config.GetValue(
            "DeliveryInsight:HardBounceSuppressionDays", BounceSuppressionDays > 0 ? BounceSuppressionDays : 365), 0, 3650);
        PolicySuppressionDays = Math.Clamp(config.GetValue("DeliveryInsight:PolicySuppressionDays", 30), 0, 3650);
        MaxWidgetStreamsPerKey = Math.Clamp(config.GetValue("DeliveryInsight:MaxWidgetStreamsPerKey", 200), 1, MaxQueuedWebhookBatches);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Load the open queue's ids BEFORE subscribing to events, so a mark-sent that slips between
        // the two is neither missed by the bootstrap read nor by the bus subscription. Capped one
        // past MaxTrackedItems — an instance meeting the cap tracks as many as it has rather than
        // betting the whole queue fits in memory.
        await LoadTrackedItemsAsync(stoppingToken).ConfigureAwait(false);
        var busPump = Task.Run(async () =>
        {
            await foreach (var e in _bus.SubscribeAsync(ct: stoppingToken).ConfigureAwait(false)) OnLocalEvent(e);
        }, CancellationToken.None);
        var fanout = RunWebhookFanOutAsync(stoppingToken);
        while (!stoppingToken.IsCancellationRequested)
        {
            try { await _store.AggregateAsync(stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _logger.LogWarning(ex, "Delivery Insight aggregation failed."); }

            // Cancellations, in the loop — after mark-sent and before the sweep, so the stream reads
            // attempt, sending, cancelled rather than the reverse.
            while (_cancelled.Reader.TryRead(out var cancelledId))
            {
                await RecordCancelledAsync(cancelledId, stoppingToken).ConfigureAwait(false);
            }

            // Automation: detect potentially fraudulent sending and pause the offending provider for
            // all tenants until an administrator releases it (§19.9.7). Runs after aggregation so the
            // latest window is in view, and before the sweep so a fresh pause is respected at once.
            try
            {
                foreach (var (provider, reason) in await _store.PauseProvidersBreachingAsync(stoppingToken).ConfigureAwait(false))
                {
                    _logger.LogWarning("Provider pool '{Provider}' paused by delivery monitoring: {Reason}", provider, reason);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _logger.LogWarning(ex, "Provider sending monitor failed."); }

            try { await ApplyPolicySuppressionsAsync(stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _logger.LogWarning(ex, "Delivery suppression promotion failed."); }

            // Promote completed work before expiring attempts, so a restart does not wait for the
            // attempt deadline — which the outcome notification has already stopped feeding.
            try
            {
                var promoted = await _store.PromoteResolvedAttemptsAsync(stoppingToken).ConfigureAwait(false);
                if (promoted > 0) _logger.LogDebug("Delivery sweep promoted {Rows} completed attempt rows.", promoted);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _logger.LogWarning(ex, "Delivery resolve sweep failed."); }

            // Expired attempts, next to the resolve sweep: the attempt rows, the per-recipient state
            // above, the dashboard counters and the event stream must all restart together or the
            // backlog is never seen as stuck while the event stream insists nothing happened.
            try
            {
                var expired = await _store.ExpireStaleAttemptsAsync(stoppingToken).ConfigureAwait(false);
                if (expired.Recipients > 0) _logger.LogDebug(
                    "Delivery sweep expired {Attempts} attempts and requeued {Recipients} recipients.",
                    expired.Attempts, expired.Recipients);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _logger.LogWarning(ex, "Delivery attempt-expiry sweep failed."); }

            try { await _store.ExpireStreamsAsync(DateTimeOffset.UtcNow - _streamWindow, 500, stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _logger.LogWarning(ex, "Delivery stream expiry failed."); }

            try
            {
                int raw = await _store.RetainRecipientsAsync(DateTimeOffset.UtcNow - _retention,
                    TimeSpan.FromDays(30), 5000, stoppingToken).ConfigureAwait(false);
                if (raw > 0) _logger.LogInformation("Delivery retention removed {Rows} outcome rows.", raw);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _logger.LogWarning(ex, "Delivery retention failed."); }

            // A cancellation here throws out of the loop instead of breaking. In that case the
            // Observe calls below do not run.
            await Task.Delay(TimeSpan.FromMinutes(10), stoppingToken).ConfigureAwait(false);
        }
        busPump.Observe();
        fanout.Observe();
    }

    /// <summary>
    /// Loads the open queue's ids as the tracked set, one past <see cref="MaxTrackedItems"/> so an
    /// overflowing queue is detected. On failure the set stays unloaded and outcomes are looked up
    /// in the database.
    /// </summary>
    private async Task LoadTrackedItemsAsync(CancellationToken ct)
    {
        try
        {
            // One id more than the cap is read so that a queue of exactly MaxTrackedItems can be
            // told apart from a larger one.
            var ids = await _store.ListOpenQueueItemIdsAsync(MaxTrackedItems + 1, ct).ConfigureAwait(false);
            foreach (var id in ids)
            {
                _trackedItems.TryAdd(id, 0);
            }
            // When the set overflows it becomes only a lower bound. MayTrack then answers true for
            // everything and leaves the decision to the database.
            if (ids.Count > MaxTrackedItems) _trackedOverflow = true;
            // This flag is set only after all ids have been added. Until then MayTrack treats
            // every item as possibly tracked, so nothing is missed during the load.
            _trackedLoaded = true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Delivery Insight could not load the tracked queue items; outcomes are looked up in the database.");
        }
    }

    /// <summary>Whether <paramref name="queueItemId"/> is an item this instance is following (§19.4).</summary>
    /// <remarks>
    /// In default mode this is the process-local early gate: there is nothing to follow in another
    /// process. In cluster mode it is only a positive fast path before falling through to the
    /// shared snapshot check, because the item may have been claimed elsewhere after this
    /// instance restarted. Between restarts, the persisted snapshot is shared by the whole cluster;
    /// items enqueued after it are the only ones checked individually.
    /// </remarks>
    public bool MayTrack(Guid queueItemId)
    {
        if (_trackedItems.ContainsKey(queueItemId)) return true;
        // Until the bootstrap load completes, every outcome is checked against the catalogue (§19.4).
        if (!_trackedLoaded) return true;

        // On overflow the set is no longer authoritative; defer and let the database decide.
        if (_trackedOverflow) return true;
        // Outside cluster mode, a loaded set that has not overflowed is authoritative, so an id
        // missing from it is not tracked.
        if (_cluster?.IsClusterActive != true) return false;

        // The immutable snapshot isn't ready yet but won't block the outcome path.
        var s = _clusterSnapshot;
        if (s is null || s.Overflow) return true;
        if (s.Ids.Contains(queueItemId)) return true;
        // Not in the snapshot: an item enqueued after the snapshot started (less a margin) may
        // still be tracked, and an id without a known creation time is given the benefit of the doubt.
        return CreatedAtOf(queueItemId) is not { } created || created > s.StartedAtUtc - ClusterSnapshotMargin;
    }

    /// <summary>
    /// When a queue item was enqueued, recovered from its UUIDv7 id — the queue assigns v7 ids
    /// (schema.sql) and v7 embeds its construction time, so "did this item exist when the snapshot
    /// started" needs no schema change. Null for any other id version.
    /// </summary>
    public static DateTimeOffset? CreatedAtOf(Guid id)
    {
        // Only a version 7 id carries its creation time, so any other version returns null and
        // MayTrack then treats the item as possibly tracked rather than rejecting it.
        if (id.Version != 7) return null;
        Span<byte> bytes = stackalloc byte[16];
        id.TryWriteBytes(bytes, bigEndian: true, out _);
        // The first 48 bits of a v7 id, read big-endian, are Unix milliseconds: bytes 00 00 01 8F
        // 00 00 give 0x18F00000000. That is why the id is written with bigEndian: true and not in
        // the default mixed-endian layout.
        long millis = ((long)bytes[0] << 40) | ((long)bytes[1] << 32) | ((long)bytes[2] << 24)
                    | ((long)bytes[3] << 16) | ((long)bytes[4] << 8) | bytes[5];
        return DateTimeOffset.FromUnixTimeMilliseconds(millis);
    }

    /// <summary>
    /// Reads the open-queue ids and installs them as the cluster-wide tracked filter, so an item
    /// enqueued on any node is recognised.
    /// </summary>
    public async Task RefreshClusterSnapshotAsync(CancellationToken ct)
    {
        // The start time is taken before the read, so anything enqueued while the query runs falls
        // on the "newer than the snapshot" side in MayTrack.
        var started = DateTimeOffset.UtcNow;
        // One probe past the cap detects overflow: a filter larger than MaxTrackedItems stops protecting memory.
        var ids = await _store.ListOpenQueueItemIdsAsync(MaxTrackedItems + 1, ct).ConfigureAwait(false);
        SetClusterSnapshot(ids, started, ids.Count > MaxTrackedItems);
    }

    /// <summary>Installs a fetched cluster snapshot. Exposed for tests; production calls <see cref="RefreshClusterSnapshotAsync"/>.</summary>
    public void SetClusterSnapshot(IEnumerable<Guid> ids, DateTimeOffset startedAtUtc, bool overflow) =>
        _clusterSnapshot = new ClusterTrackedSnapshot(ids.ToHashSet(), startedAtUtc, overflow);

    public void MarkTrackedLoaded() => _trackedLoaded = true;

    private void Track(Guid queueItemId)
    {
        // Once the cap is reached, the id is not added and the overflow flag is set instead. The
        // flag is never cleared here, so from then on every item defers to the database.
        if (_trackedItems.Count >= MaxTrackedItems)
        {
            _trackedOverflow = true;
            return;
        }
        _trackedItems.TryAdd(queueItemId, 0);
    }

    public bool TrackedItemsLoaded => _trackedLoaded;

    /// <summary>
    /// Dispatches the webhooks queued by <see cref="IDeliveryOutcomeSink.OutcomesResolved"/> (§20.1).
    /// Separate from the aggregation loop: a backlog of due payloads can take minutes to deliver, and
    /// that must not hold event rows past retention.
    /// </summary>
    private async Task RunWebhookFanOutAsync(CancellationToken ct)
    {
        try
        {
            // Batches are delivered one at a time, in the order they were queued.
            await foreach (var w in _webhookWork.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                await FanOutWebhooksAsync(w, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    private async Task FanOutWebhooksAsync(WebhookWork w, CancellationToken ct)
    {
        foreach (var e in w.Events)
        {
            var data = EventData(e.DataJson, w.Tags, w.Metadata, w.MessageId);
            // An event with no owner is published with an empty owner list.
            var ownerIds = e.OwnerPrincipalId is { } owner ? new[] { owner } : [];
            try
            {
                await _webhooks.PublishAsync(new WebhookEvent(
                    e.EventId, e.Type, e.CreatedAtUtc, e.TenantId, ownerIds, data, apiKeyId: e.ApiKeyId), ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Delivery webhook for event {EventId} could not be queued.", e.EventId);
            }
        }
    }

    /// <summary>How many message webhooks are waiting to be queued (§20.1), and how many were dropped.</summary>
    public (int Waiting, long Dropped) WebhookBacklog =>
        (_webhookWork.Reader.Count, Interlocked.Read(ref _webhookWorkDropped));

    private void OnLocalEvent(ServerEvent e)
    {
        // Internal MailEventBus subscriber — this instance only: a cancelled queue item is handed
        // to the loop, which records it.
        if (e is QueueChangedEvent q && q.Status == QueueItemStatus.Cancelled)
        {
            // If the channel is full, TryWrite on a DropOldest channel still succeeds by evicting
            // the oldest id, so the event handler never blocks.
            _cancelled.Writer.TryWrite(q.QueueItemId);
        }
    }

    /// <summary>Records a queue item's cancellation as an attempt; a failure is logged and otherwise ignored.</summary>
    private async Task RecordCancelledAsync(Guid queueItemId, CancellationToken ct)
    {
        try
        {
            await RecordAttemptAsync(new DeliveryAttemptReport(
                queueItemId, 0, QueueItemStatus.Cancelled, null, false,
                Array.Empty<DeliveryRecipientOutcome>()), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Delivery Insight could not record the cancellation of queue item {QueueItemId}.", queueItemId);
        }
    }

    #region Return path — VERP (§19.2.1, §27.11)

    public bool VerpEnabled { get; }
    public IReadOnlyList<string> FblReporters { get; }

    private async Task<byte[]?> EnsureVerpKeyAsync(CancellationToken ct)
    {
        var key = _verpKey;
        // Off, and without a keyring nothing to sign with (the lean bundled server): stamping nothing
        // is the safe answer and costs a bounce nobody could correlate anyway.
        if (key is not null || !VerpEnabled || _keyring is null) return _verpKey;
        try
        {
            _verpKey = await _keyring.DeriveKeyAsync(VerpPurpose, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cooled down, not cached: choosing not to correlate is never remembered for the process.
            Interlocked.Exchange(ref _verpKeyFailedTicks, Environment.TickCount64);
            _logger.LogWarning(ex, "Delivery Insight could not derive the return path key; sends keep their envelope sender.");
        }
        return _verpKey;
    }

    // RFC 4648 base32 (A-Z2-7), lowercase and unpadded — an email address's local part is
    // case-insensitive, so base64's case is unusable.
    private const string Base32Alphabet = "abcdefghijklmnopqrstuvwxyz234567";

    private static string Base32(ReadOnlySpan<byte> data)
    {
        // (n*8+4)/5 is ceil(n*8/5): 16 bytes give 26 characters and 5 bytes give 8.
        var sb = new StringBuilder((data.Length * 8 + 4) / 5);
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5) { sb.Append(Base32Alphabet[(buffer >> (bits - 5)) & 31]); bits -= 5; }
        }
        // Leftover bits are shifted left to fill a final 5-bit group. For example, 16 bytes (128
        // bits) leave 3 bits, which become the 26th character.
        if (bits > 0) sb.Append(Base32Alphabet[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }

    private static byte[]? FromBase32(string s, int byteCount)
    {
        var output = new byte[byteCount];
        int buffer = 0, bits = 0, written = 0;
        foreach (char c in s)
        {
            // Decoding accepts upper-case letters as well, since mail systems may change the case
            // of the local part.
            int v = Base32Alphabet.IndexOf(char.ToLowerInvariant(c));
            if (v < 0) return null;
            buffer = (buffer << 5) | v;
            bits += 5;
            if (bits < 8) continue;
            // Any bits left over after the last full byte must not form another byte. Otherwise a
            // longer string would still decode and would be accepted by the caller's length split.
            if (written == byteCount) return null; // trailing bits beyond the last byte
            output[written++] = (byte)(buffer >> (bits - 8));
            bits -= 8;
        }
        // Too few characters leave the output unfilled and return null. With 26 characters for 16
        // bytes, the last 2 bits are dropped and never form a byte.
        return written == byteCount ? output : null;
    }

    private static byte[] VerpMac(byte[] key, ReadOnlySpan<byte> id) =>
        HMACSHA256.HashData(key, id)[..5];

    /// <summary>The local-part token for a recipient — 26 chars of id, then the 8-char MAC.</summary>
    public static string VerpToken(byte[] key, Guid recipientId)
    {
        // The id is encoded big-endian on both sides so that ParseVerpRecipient can rebuild the
        // same Guid with new Guid(decoded, bigEndian: true). The MAC covers these exact 16 bytes.
        var id = recipientId.ToByteArray(bigEndian: true);
        // 16 bytes are 128 bits, which base32 turns into 26 characters (25 full groups plus one
        // padded group). The 5-byte MAC is exactly 40 bits, which gives 8 characters. That makes
        // 34 characters in all, the figure VerpSenderForAsync reserves.
        return Base32(id) + Base32(VerpMac(key, id));
    }

    /// <summary>The recipient a bounce was stamped for — verified, so a spoofed
    /// <c>mailserver+nxb-&lt;id&gt;@</c> proves nothing and names nobody (§19.5.1).</summary>
    public static Guid? ParseVerpRecipient(byte[]? key, string address)
    {
        if (key is null) return null;
        string normalized = Normalize(address);
        int at = normalized.LastIndexOf('@');
        if (at <= 0 || !MailDeliveryPipeline.TryStripVerpTag(normalized[..at], out string stripped)) return null;
        // This assumes TryStripVerpTag returns the local part with the "+nxb-" tag and everything
        // after it removed, so the token starts right after the stripped prefix and the tag text.
        int start = stripped.Length + "+nxb-".Length;
        string recipient = normalized[start..at];
        // A well-formed token has exactly 26 id characters followed by 8 MAC characters.
        // FromBase32 rejects a wrong length or a stray character by returning null.
        var decoded = FromBase32(recipient[..26], 16);
        var mac = decoded is null ? null : FromBase32(recipient[26..], 5);
        if (decoded is null || mac is null) return null;
        // The comparison takes fixed time, so its timing does not reveal how many leading MAC
        // bytes matched.
        return CryptographicOperations.FixedTimeEquals(mac, VerpMac(key, decoded)) ? new Guid(decoded, bigEndian: true) : null;
    }

    /// <summary>Derives the return path key before the background loop starts.</summary>
    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        // The key is derived before base.StartAsync runs ExecuteAsync, so sends after startup can
        // already stamp the return path.
        await EnsureVerpKeyAsync(cancellationToken).ConfigureAwait(false);
        await base.StartAsync(cancellationToken).ConfigureAwait(false);
    }

    #endregion

    public static string WithoutVerp(string address)
    {
        string normalized = Normalize(address);
        int at = normalized.LastIndexOf('@');
        if (at <= 0 || !MailDeliveryPipeline.TryStripVerpTag(normalized[..at], out string stripped)) return normalized;
        return stripped + normalized[at..];
    }

    /// <summary><paramref name="envelopeSender"/> retagged for <paramref name="recipientId"/>: its
    /// existing tag is replaced. Null without a key, or when the sender carries no tag (§19.5.2).</summary>
    public string? RetagVerp(string? envelopeSender, Guid recipientId)
    {
        // Only a key already derived is used; this method never derives one. Before StartAsync has
        // run, or after a failed derivation, it returns null.
        if (envelopeSender is null || _verpKey is not { } key) return null;
        string normalized = Normalize(envelopeSender);
        int at = normalized.LastIndexOf('@');
        if (at <= 0 || !MailDeliveryPipeline.TryStripVerpTag(normalized[..at], out string stripped)) return null;
        return stripped + "+nxb-" + VerpToken(key, recipientId) + normalized[at..];
    }

    /// <summary>
    /// Where a send's bounces are to be sent: the tagged reverse-path generator for the pipeline, or
    /// null to leave the message's own <c>MAIL FROM</c> in charge — without a key, without a local
    /// sender domain, or when the local part is too long to carry the token (§27.3.2).
    /// </summary>
    public async Task<Func<string, string?>?> VerpSenderForAsync(
        DeliverySendContext ctx, MailDeliveryPipeline pipeline, CancellationToken ct)
    {
        byte[]? key;
        string local, domain;
        try
        {
            key = await EnsureVerpKeyAsync(ct).ConfigureAwait(false);
            if (key is null) return null;
            string normalized = Normalize(ctx.Sender);
            int at = normalized.LastIndexOf('@');
            // Both an address with no local part and one with nothing after the '@' are rejected
            // here, before slicing.
            if (at <= 0 || at == normalized.Length - 1) return null;
            local = normalized[..at];
            domain = normalized[(at + 1)..];
            // An SMTP local part is limited to 64 octets. The tag adds "+nxb-" (5) plus a
            // 34-character token, so a local part longer than 25 characters cannot be tagged, and
            // the plain MAIL FROM is used instead.
            if (local.Length + "+nxb-".Length + 34 > 64) return null;
            if (!await pipeline.IsLocalDomainAsync(domain, ct).ConfigureAwait(false)) return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Delivery Insight return path not available for send {SendId}.", ctx.SendId);
            return null; // the plain MAIL FROM stands
        }
        return recipient =>
            ctx.RecipientIds.TryGetValue(Normalize(recipient), out var id)
                ? local + "+nxb-" + VerpToken(key, id) + "@" + domain
                : null;
    }

    /// <summary>Whether a message to <paramref name="envelopeRecipients"/> may be a bounce of mail sent
    /// from here: a verified return path tag, or an envelope sender used recently (§19.6.1).</summary>
    public async Task<bool> IsBounceCandidateAsync(IReadOnlyList<string> envelopeRecipients, CancellationToken ct)
    {
        var key = await EnsureVerpKeyAsync(ct).ConfigureAwait(false);

        var bare = new List<string>();
        // Only recently sent mail may still bounce.
        var horizon = DateTimeOffset.UtcNow - LateReportWindow;
        foreach (var recipient in envelopeRecipients)
        {
            // A single verified tag is enough to make this a candidate. An unverified tag falls
            // through to the recent-sender check on its untagged address.
            if (ParseVerpRecipient(key, recipient) is not null) return true;
            var stripped = WithoutVerp(recipient);
            // The cache is checked against the horizon when read, so a stale entry stops counting
            // even though it is never removed here.
            if (_recentSenders.TryGetValue(stripped, out var at) && at >= horizon) return true;
            bare.Add(stripped);
        }
        // With an empty recipient list the store is never queried.
        if (bare.Count == 0) return false;
        bool candidate = await _store
            .HasRecentEnvelopeSenderAsync(bare, horizon, ct).ConfigureAwait(false);
        // Cache only a positive answer for a single address.
        if (candidate && bare.Count == 1) _recentSenders.TryAdd(bare[0], DateTimeOffset.UtcNow);
        return candidate;
    }

    // ------------------------------------------------------------ recording

    /// <summary>
    /// The batch id a send shares its attempts, sends and recipient rows by. Minted once per send (or
    /// carried from an idempotent replay) so <see cref="BeginSend"/> and the aggregation loop agree
    /// on it (§19.4.1).
    /// </summary>
    public static string NewBatchId() => "bat_" + Guid.CreateVersion7().ToString("N");

    /// <summary>
    /// Builds the context for a send: its batch id and one recipient id per distinct address.
    /// </summary>
    public DeliverySendContext BeginSend(
        Guid tenantId, Guid? ownerPrincipalId, Guid? apiKeyId, string? batchId,
        IReadOnlyList<string> tags, string? metadataJson, string? sender, string? category,
        IEnumerable<string> requestedRecipients)
    {
        var ctx = new DeliverySendContext
        {
            TenantId = tenantId, OwnerPrincipalId = ownerPrincipalId, ApiKeyId = apiKeyId,
            BatchId = batchId ?? NewBatchId(),
            Tags = tags, MetadataJson = metadataJson, Sender = sender, Category = category,
        };
        foreach (var raw in requestedRecipients)
        {
            var addr = Normalize(raw);
            // Inputs without an '@' are skipped, and duplicate addresses after normalization share
            // one id. As a result, RecipientCount counts distinct valid addresses.
            if (addr.Contains('@') && !ctx.RecipientIds.ContainsKey(addr))
                ctx.RecipientIds[addr] = Guid.CreateVersion7();
        }
        return ctx;
    }

    private static string Normalize(string address)
    {
        // A null address is treated as empty instead of throwing.
        string bare = MailDeliveryPipeline.ExtractBareEmail((address ?? string.Empty).Trim());
        return bare.ToLowerInvariant();
    }

    private static string DomainOf(string address)
    {
        int at = address.LastIndexOf('@');
        // An address with no domain, or ending in '@', gives an empty domain.
        return at < 0 || at == address.Length - 1 ? string.Empty : address[(at + 1)..];
    }

    private DeliverySendRecord SendRecord(DeliverySendContext ctx, string? messageId) => new()
    {
        SendId = ctx.SendId, TenantId = ctx.TenantId, OwnerPrincipalId = ctx.OwnerPrincipalId,
        ApiKeyId = ctx.ApiKeyId, BatchId = ctx.BatchId, Tags = ctx.Tags,
        MetadataJson = ctx.MetadataJson, MessageId = messageId, Sender = ctx.Sender,
        Category = ctx.Category, RecipientCount = ctx.RecipientIds.Count,
        CreatedAtUtc = ctx.CreatedAtUtc,
    };

    private DeliveryRecipientRecord NewRecipient(DeliverySendContext ctx, string address, Guid id, string state) => new()
    {
        RecipientId = id, SendId = ctx.SendId, TenantId = ctx.TenantId, OwnerPrincipalId = ctx.OwnerPrincipalId,
        ApiKeyId = ctx.ApiKeyId, BatchId = ctx.BatchId, Address = address,
        Provider = _txPolicy.ProviderLabelOf(DomainOf(address)), State = state,
        CreatedAtUtc = DateTimeOffset.UtcNow, UpdatedAtUtc = DateTimeOffset.UtcNow,
    };
}
