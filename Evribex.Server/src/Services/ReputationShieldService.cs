/*
 * Guards outbound mail reputation with a case-insensitive table of suppressed addresses, fed by
 * hard bounces, escalated soft bounces, verified ARF complaints, one-click unsubscribes and manual
 * entries, and checks API and SMTP-relay recipients against it. Delivery outcomes are counted into
 * hourly buckets whose rolling 24-hour rates can trip a circuit breaker, and rate-limit answers
 * put a cooldown on the destination domain. Policy and suppressions load from JSON files at
 * construction; every rewrite takes _saveLock, writes through a temp file, and in cluster mode
 * pushes to a shared key-value store and broadcasts an invalidation. Bounces on the hot path only
 * mark suppressions dirty, and a 3-second loop started by StartAsync persists them, while a second
 * task drains a bounded channel of HMAC-signed webhook events. It also issues and checks signed
 * unsubscribe tokens and looks up an IPv4 address in DNS blocklists.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Channels;
using DnsClient;
using DnsClient.Protocol;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Protocols.Delivery;
using Evribex.Protocols.Smtp;
using Evribex.Security.EmailAuth;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>
/// Enterprise Reputation Shield &amp; Feedback Loop Guard implementation of <see cref="IReputationShield"/>.
/// </summary>
public sealed partial class ReputationShieldService : IReputationShield, IHostedService, IDisposable
{
    /// <summary>
    /// Shared key-value key holding the serialized policy; SaveAndBroadcastPolicyAsync writes it
    /// and SyncFromClusterAsync reads it.
    /// </summary>
    public const string ClusterPolicyKvKey = "reputation_shield_policy";
    /// <summary>
    /// Shared key-value key holding the compact JSON suppression list, capped at the 25,000 newest
    /// entries by SaveAndBroadcastSuppressionsAsync.
    /// </summary>
    public const string ClusterSuppressionsKvKey = "reputation_shield_suppressions";
    /// <summary>
    /// Scope name sent with BroadcastInvalidationAsync after either shared key is written, so peers
    /// know to call SyncFromClusterAsync.
    /// </summary>
    public const string ClusterInvalidateScope = "reputation_shield";
    /// <summary>
    /// Lifetime in days of a suppression created from a verified inbound ARF complaint; it is also
    /// passed as the character cap when the ISP cooldown reason is stored in
    /// RecordOutboundWireOutcomeAsync.
    /// </summary>
    public const int ArfSuppressionDays = 180;

    private readonly IOptions<StorageOptions> _storageOpts;
    private readonly IOptions<SmtpOptions> _smtpOpts;
    private readonly IClusterCoordinator _cluster;
    private readonly IMailEventBus _eventBus;
    private readonly ILogger<ReputationShieldService> _logger;
    private readonly IHostApplicationLifetime? _appLifetime;

    /// <summary>
    /// Single-permit semaphore that serializes every policy rewrite and every suppression save; it
    /// is not reentrant, so methods that already hold it call the SaveAndBroadcast and Persist
    /// helpers directly and those helpers never take it themselves.
    /// </summary>
    private readonly SemaphoreSlim _saveLock;
    /// <summary>
    /// Immutable snapshot replaced as a whole on every change; readers copy it into a local once
    /// per call so all checks within one call see the same policy version.
    /// </summary>
    private volatile PolicyState _policy;
    /// <summary>
    /// Volatile because SyncFromClusterAsync swaps in a whole new dictionary; keys are normalized
    /// lowercase addresses, and code that read the field before a swap keeps working on the old
    /// table until it reads the field again.
    /// </summary>
    private volatile ConcurrentDictionary<string, MutableSuppressionEntry> _suppressions;

    /// <summary>
    /// Consecutive transient failures per normalized recipient; a successful delivery, a manual
    /// removal or an escalation removes the entry, and IncrementSoftBounce keeps the count near
    /// MaxConsecutiveSoftBounceEntries.
    /// </summary>
    private readonly ConcurrentDictionary<string, SoftBounceCounter> _consecutiveSoftBounces; 
    /// <summary>
    /// Keyed by whole hours since the Unix epoch (Unix seconds divided by 3600), so one bucket
    /// covers one UTC hour.
    /// </summary>
    private readonly ConcurrentDictionary<long, HourlyTelemetryBucket> _hourlyBuckets; 
    /// <summary>
    /// Keyed by the trimmed lowercase destination domain; expired records stay until a read in
    /// GetActiveIspCooldown removes them or ClearIspCooldowns is called.
    /// </summary>
    private readonly ConcurrentDictionary<string, IspCooldownRecord> _ispCooldowns; 
    /// <summary>
    /// Recent webhook attempts shown in the snapshot; _recentWebhookCount is kept beside it with
    /// Interlocked so RecordWebhookAttempt can trim without counting the queue.
    /// </summary>
    private readonly ConcurrentQueue<WebhookDeliveryAttemptDto> _recentWebhooks;
    private int _recentWebhookCount;

    /// <summary>
    /// Hand-off between request threads that raise events and the single PumpWebhooksAsync reader,
    /// so HTTP calls never run on the mail path.
    /// </summary>
    private readonly Channel<ReputationWebhookPayloadDto> _webhookChannel;
    /// <summary>
    /// Token source shared by both background loops; swapped atomically by StartAsync, StopAsync
    /// and Dispose so each source is cancelled and disposed once.
    /// </summary>
    private CancellationTokenSource? _bgCts;
    private Task? _bgWebhookTask;
    private Task? _bgSuppressionFlushTask;

    /// <summary>
    /// Set when a suppression mutation changed in-memory state but the disk snapshot,
    /// cluster KV push and peer invalidation were deferred to the background flush loop
    /// (hot path). Reset to false after a successful flush.
    /// Volatile because it is written from both the request path (lock held) and the
    /// background loop (<see cref="_saveLock"/> held), and read once per loop tick.
    /// </summary>
    private volatile bool _suppressionsDirty;

    /// <summary>When the last suppression snapshot was taken; entries upserted since then are
    /// unflushed. Guarded by <see cref="_saveLock"/>.</summary>
    private DateTimeOffset _suppressionsSavedAtUtc = DateTimeOffset.UtcNow;

    /// <summary>
    /// Indented options for the policy file and policy key, and for reading the suppression file;
    /// reading is case-insensitive, so hand-edited files with other property casing still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Compact options for suppression snapshots on disk and in the cluster key, where the list can
    /// hold many thousands of entries.
    /// </summary>
    private static readonly JsonSerializerOptions SuppressionJsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Used for webhook bodies and unsubscribe token payloads; both are signed over the exact bytes
    /// these options produce, so changing them changes what receivers and
    /// TryInspectUnsubscribeToken see.
    /// </summary>
    private static readonly JsonSerializerOptions WebhookJsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Reusable webhook clients. Do NOT build a new <see cref="HttpClient"/> per payload
    /// (Socket/port exhaustion under high-volume outbound mail). Per-request timeouts are
    /// applied via linked <see cref="CancellationTokenSource"/>; the external and
    /// internal-allowed clients have separate policies (no TCP connect to loopback when blocked).
    /// </summary>
    private static readonly Lazy<HttpClient> ExternalWebhookHttpClient = new(
        () => new HttpClient(WebhookService.CreateHandler(allowPrivate: false))
        {
            Timeout = Timeout.InfiniteTimeSpan
        });

    /// <summary>
    /// Chosen by DeliverWebhookHttpAsync only when the policy allows internal webhook URLs; both
    /// clients disable the built-in timeout because a 6-second linked token sets the limit per
    /// request.
    /// </summary>
    private static readonly Lazy<HttpClient> InternalAllowedWebhookHttpClient = new(
        () => new HttpClient(WebhookService.CreateHandler(allowPrivate: true))
        {
            Timeout = Timeout.InfiniteTimeSpan
        });

    /// <summary>
    /// A counter not touched for longer than this restarts at 1 on the next transient failure and
    /// may be pruned when the table grows past its cap.
    /// </summary>
    private static readonly TimeSpan SoftBounceEntryTtl = TimeSpan.FromDays(7);
    /// <summary>
    /// Soft cap for _consecutiveSoftBounces; once exceeded, IncrementSoftBounce prunes stale
    /// entries and, if still over, the least recently seen ones.
    /// </summary>
    private const int MaxConsecutiveSoftBounceEntries = 50_000;

    /// <summary>
    /// Maximum token age checked in TryInspectUnsubscribeToken against the issued-at seconds inside
    /// the payload.
    /// </summary>
    public static readonly TimeSpan UnsubscribeTokenLifetime = TimeSpan.FromDays(365);

    /// <summary>
    /// ARF reports are small; cap scan to avoid buffering a huge MIME client-side when we
    /// only need the subject header. Routing already decides abuse@ vs category keys.
    /// </summary>
    private const int MaxFblHeaderScanBytes = 32_768;

    /// <summary>
    /// Returns the shared lookup client on every access; CheckOutboundIpDnsblAsync uses it both to
    /// resolve a host name and to query each blocklist zone.
    /// </summary>
    private static DnsClient.LookupClient _dns => SharedDnsLookup.NoCache;
    /// <summary>
    /// Blocklist zones queried in parallel by CheckOutboundIpDnsblAsync; each query name is the
    /// reversed IPv4 octets followed by the zone suffix.
    /// </summary>
    private static readonly (string ZoneSuffix, string ProviderName)[] StandardDnsblZones =
    {
        ("zen.spamhaus.org", "Spamhaus ZEN (SBL/XBL/PBL)"),
        ("bl.spamcop.net", "Cisco SpamCop Blocking List"),
        ("b.barracudacentral.org", "Barracuda Reputation Block List"),
        ("ix.dnsbl.manitu.net", "NiX Spam (Heise / Manitu DE)"),
        ("psbl.surriel.com", "Passive Spam Block List (PSBL)")
    };

    /// <summary>
    /// Builds empty in-memory state and then loads the persisted files synchronously, so the policy
    /// is in place before StartAsync runs or any request arrives.
    /// </summary>
    public ReputationShieldService(
        IOptions<StorageOptions> storageOpts,
        IOptions<SmtpOptions> smtpOpts,
        IClusterCoordinator cluster,
        IMailEventBus eventBus,
        IHttpClientFactory httpClientFactory,
        ILogger<ReputationShieldService> logger,
        IHostApplicationLifetime? appLifetime = null)
    {
        _saveLock = new SemaphoreSlim(1, 1);
        _policy = new PolicyState();
        // Keys are already lowercased by NormalizeEmail; the case-insensitive comparer makes
        // lookups tolerant anyway.
        _suppressions = new ConcurrentDictionary<string, MutableSuppressionEntry>(StringComparer.OrdinalIgnoreCase);
        _consecutiveSoftBounces = new ConcurrentDictionary<string, SoftBounceCounter>(StringComparer.OrdinalIgnoreCase);
        _hourlyBuckets = new ConcurrentDictionary<long, HourlyTelemetryBucket>();
        _ispCooldowns = new ConcurrentDictionary<string, IspCooldownRecord>(StringComparer.OrdinalIgnoreCase);
        _recentWebhooks = new ConcurrentQueue<WebhookDeliveryAttemptDto>();

        // Holds up to 1024 pending events; with DropOldest a full channel discards the oldest
        // queued event and accepts the new one, so TryWrite in EnqueueWebhookIfEnabled never
        // blocks the mail path.
        _webhookChannel = Channel.CreateBounded<ReputationWebhookPayloadDto>(
            new BoundedChannelOptions(1024)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.DropOldest
            });

        _storageOpts = storageOpts;
        _smtpOpts = smtpOpts;
        _cluster = cluster;
        _eventBus = eventBus;
        _logger = logger;
        _appLifetime = appLifetime;

        // Any read or parse failure is logged and swallowed, leaving defaults or whatever part was
        // already loaded.
        LoadPersistedIfPresent();
    }

    /// <summary>
    /// Starts the webhook pump and the suppression flush loop on the thread pool and returns at
    /// once.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Linked to ApplicationStopping when a host lifetime is given, so the loops also end when
        // the host begins shutting down even if StopAsync is not reached.
        var cts = _appLifetime is null
            ? new CancellationTokenSource()
            : CancellationTokenSource.CreateLinkedTokenSource(_appLifetime.ApplicationStopping);

        // A repeated StartAsync cancels the previous loops through their old token; the old tasks
        // are not awaited, and the task fields are overwritten with the new ones.
        var previous = Interlocked.Exchange(ref _bgCts, cts);
        if (previous is not null)
        {
            try { previous.Cancel(); } catch (ObjectDisposedException) { }
            try { previous.Dispose(); } catch (ObjectDisposedException) { }
        }

        // CancellationToken.None makes sure Task.Run always schedules the loop; stopping goes
        // through cts.Token, which the loop observes itself.
        _bgWebhookTask = Task.Run(() => PumpWebhooksAsync(cts.Token), CancellationToken.None);
        // Debounced background flush for high-volume suppression mutations.
        _bgSuppressionFlushTask = Task.Run(() => RunSuppressionFlushLoopAsync(cts.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Debounced background flush loop: while there are pending suppression mutations
    /// (<see cref="_suppressionsDirty"/>), writes the snapshot to disk and (in cluster mode)
    /// the cluster KV + invalidation, at most once per interval. Keeps the SMTP relay hot
    /// path free of synchronous disk I/O on every bounce.
    /// </summary>
    private async Task RunSuppressionFlushLoopAsync(CancellationToken ct)
    {
        // A burst of, say, 1,000 hard bounces within one 3-second tick produces a single disk
        // write and a single cluster push instead of 1,000.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(3));
        try
        {
            // WaitForNextTickAsync throws OperationCanceledException on cancellation, which ends
            // the loop through the catch below.
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                // Lock-free check so idle ticks cost nothing.
                if (!_suppressionsDirty)
                    continue;

                await FlushDirtySuppressionsAsync(ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Graceful shutdown.
        }
    }

    /// <summary>Flushes pending suppression changes to disk/cluster if still dirty.</summary>
    private async Task FlushDirtySuppressionsAsync(CancellationToken ct)
    {
        // Checked before and again after taking the lock, because an explicit save on another path
        // may have written a fresh snapshot while this call waited.
        if (!_suppressionsDirty)
            return;

        await _saveLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!_suppressionsDirty)
                return;
            // Cleared before the save starts, so a mutation that sets the flag during the save is
            // picked up by the next tick instead of being lost.
            _suppressionsDirty = false;
            await SaveAndBroadcastSuppressionsAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Setting the flag again makes the next tick retry the interrupted flush.
            _suppressionsDirty = true; // re-queue for next tick
        }
        catch (Exception ex)
        {
            _suppressionsDirty = true;
            _logger.LogDebug(ex, "Deferred ReputationShield suppression flush failed; will retry.");
        }
        finally { _saveLock.Release(); }
    }

    /// <summary>
    /// Cancels the loops, gives each up to 3 seconds to finish, then runs one last flush so changes
    /// marked dirty shortly before shutdown still reach disk and the cluster.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        var previous = Interlocked.Exchange(ref _bgCts, null);
        if (previous is not null)
        {
            try { await previous.CancelAsync().ConfigureAwait(false); }
            catch (ObjectDisposedException) { }
            finally
            {
                try { previous.Dispose(); } catch (ObjectDisposedException) { }
            }
        }

        if (_bgWebhookTask is not null)
        {
            // Timeouts and loop exceptions are ignored; shutdown continues regardless.
            try { await _bgWebhookTask.WaitAsync(TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false); }
            catch { }
        }

        // Give the background flush loop a bounded window to persist any final pending mutations
        // before the process exits.
        if (_bgSuppressionFlushTask is not null)
        {
            try { await _bgSuppressionFlushTask.WaitAsync(TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false); }
            catch { }
        }

        // After Dispose the semaphore is disposed, so a final flush would throw; it is skipped
        // instead.
        if (Volatile.Read(ref _disposed) != 0)
            return;

        try { await FlushDirtySuppressionsAsync(cancellationToken).ConfigureAwait(false); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// 0 while live, 1 once Dispose has run; changed only through Interlocked.Exchange.
    /// </summary>
    private int _disposed;

    public void Dispose()
    {
        // Only the first call proceeds, so a second Dispose does nothing.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        var cts = Interlocked.Exchange(ref _bgCts, null);
        if (cts is not null)
        {
            try { cts.Cancel(); } catch (ObjectDisposedException) { }
            try { cts.Dispose(); } catch (ObjectDisposedException) { }
        }

        // Any later call that waits on _saveLock throws ObjectDisposedException.
        _saveLock.Dispose();
    }

    #region Serialization DTOs & Persistence Files

    /// <summary>
    /// Init-only policy; the initializer defaults apply whenever JSON or a rewrite leaves a
    /// property out, and the two secret defaults draw fresh random bytes each time, so every
    /// rewrite copies the existing secrets explicitly to keep issued tokens and webhook receivers
    /// working.
    /// </summary>
    private sealed class PolicyState
    {
        public bool EnableSuppressionPreCheck { get; init; }
        public bool EnforceSuppressionOnSmtpRelay { get; init; }
        /// <summary>
        /// NormalizePolicy keeps only "accept_noop" or "reject_422"; any other text becomes
        /// "reject_422".
        /// </summary>
        public string AllSuppressedBehavior { get; init; } = "reject_422";

        public bool AutoSuppressHardBounces { get; init; }
        /// <summary>
        /// A value of 0 makes hard-bounce suppressions permanent (no expiry).
        /// </summary>
        public int HardBounceSuppressionDays { get; init; } = 30;

        public bool AutoSuppressConsecutiveSoftBounces { get; init; }
        public int SoftBounceEscalationThreshold { get; init; } = 5;
        public int SoftBounceSuppressionDays { get; init; } = 7;

        public bool AutoSuppressFblComplaints { get; init; }

        public bool EnableOneClickUnsubscribe { get; init; }
        public string[] OneClickUnsubscribeCategories { get; init; } = new[] { "marketing", "notification" };
        public string PublicBaseUrl { get; init; } = string.Empty;
        /// <summary>
        /// 32 random bytes as 64 lowercase hex characters; it is decoded with Convert.FromHexString
        /// to key the unsubscribe HMAC.
        /// </summary>
        public string UnsubscribeHmacSecretHex { get; init; } = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

        public bool EnableBounceCircuitBreaker { get; init; }
        public int CircuitBreakerMinSample { get; init; } = 50;
        public double MaxHardBouncePercent { get; init; } = 5.0;
        public double MaxComplaintPercent { get; init; } = 0.2;
        public bool AllowCriticalWhenTripped { get; init; } = true;

        public bool EnableAdaptiveIspBackoff { get; init; }
        public int IspCooldownMinutes { get; init; } = 10;

        public bool RequireDkimConfiguredForApiSend { get; init; }

        public bool EnableSandboxSinkDomain { get; init; } = true;
        public string SandboxSinkDomain { get; init; } = "sink.evribex.local";

        public bool WebhookEnabled { get; init; }
        public string WebhookUrl { get; init; } = string.Empty;
        /// <summary>
        /// Webhook signing secret; DeliverWebhookHttpAsync uses its UTF-8 text as the key, not a
        /// hex decoding.
        /// </summary>
        public string WebhookSecret { get; init; } = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(20));
        public bool AllowInternalWebhookUrls { get; init; }

        /// <summary>
        /// The trip state is stored with the policy, so a tripped breaker stays tripped across
        /// restarts and is shared by all cluster nodes.
        /// </summary>
        public bool CircuitBreakerTripped { get; init; }
        public string? CircuitBreakerReason { get; init; }
        public DateTimeOffset? CircuitBreakerTrippedAtUtc { get; init; }
        public DateTimeOffset UpdatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Entry whose fields UpsertSuppressionInMemory changes in place on re-suppression;
    /// CreatedAtUtc is reset on every upsert and serves both for list ordering and for
    /// KeepUnflushed in SyncFromClusterAsync.
    /// </summary>
    private sealed class MutableSuppressionEntry
    {
        public required string Email { get; init; }
        public required string Reason { get; set; }
        public required string Diagnostic { get; set; }
        public string? SenderDomain { get; set; }
        public DateTimeOffset CreatedAtUtc { get; set; }
        public DateTimeOffset? ExpiresAtUtc { get; set; }
        /// <summary>Tracked lock-free via Interlocked.</summary>
        public int HitCount;
    }

    /// <summary>
    /// Counters for one UTC hour, kept as fields so Interlocked can take references to them.
    /// </summary>
    private sealed class HourlyTelemetryBucket
    {
        public long HourEpoch;
        public long Delivered;
        public long HardBounced;
        public long SoftBounced;
        public long Complained;
        public long Unsubscribed;
        public long SuppressedPreSend;
    }

    /// <summary>
    /// Cooldown on one destination domain, with the SMTP code and a shortened reply text that
    /// triggered it.
    /// </summary>
    private sealed record IspCooldownRecord(
        string Domain,
        DateTimeOffset TriggeredAtUtc,
        DateTimeOffset UntilUtc,
        int SmtpCode,
        string Reason);

    /// <summary>
    /// Consecutive failure count plus last time seen, used for the 7-day reset in
    /// IncrementSoftBounce.
    /// </summary>
    private readonly record struct SoftBounceCounter(int Count, DateTimeOffset LastSeenUtc);

    private string GetPolicyFilePath() => Path.Combine(_storageOpts.Value.DataDirectory, "reputation-shield.json");

    private string GetSuppressionsFilePath() => Path.Combine(_storageOpts.Value.DataDirectory, "reputation-suppressions.json");

    /// <summary>
    /// Runs once from the constructor, without the lock, because no other thread can reach the
    /// instance yet.
    /// </summary>
    private void LoadPersistedIfPresent()
    {
        try
        {
            var policyFile = GetPolicyFilePath();
            if (File.Exists(policyFile))
            {
                var json = File.ReadAllText(policyFile, Encoding.UTF8);
                var model = JsonSerializer.Deserialize<PolicyState>(json, JsonOpts);
                if (model != null)
                    _policy = NormalizePolicy(model);
            }

            var suppFile = GetSuppressionsFilePath();
            if (File.Exists(suppFile))
            {
                var json = File.ReadAllText(suppFile, Encoding.UTF8);
                var list = JsonSerializer.Deserialize<List<SuppressionEntryDto>>(json, JsonOpts);
                if (list != null)
                {
                    var now = DateTimeOffset.UtcNow;
                    foreach (var e in list)
                    {
                        if (string.IsNullOrWhiteSpace(e.Email))
                            continue;
                        // Entries already expired are dropped at load, so they never enter memory.
                        if (e.ExpiresAtUtc.HasValue && e.ExpiresAtUtc.Value <= now)
                            continue;

                        var bare = NormalizeEmail(e.Email);
                        if (bare.Length == 0)
                            continue;

                        // Duplicate addresses in the file resolve to the last one read; missing
                        // reason becomes "Manual", missing creation time becomes now, and a
                        // negative hit count becomes 0.
                        _suppressions[bare] = new MutableSuppressionEntry
                        {
                            Email = bare,
                            Reason = string.IsNullOrWhiteSpace(e.Reason) ? "Manual" : e.Reason,
                            Diagnostic = e.Diagnostic ?? string.Empty,
                            SenderDomain = e.SenderDomain,
                            CreatedAtUtc = e.CreatedAtUtc == default ? now : e.CreatedAtUtc,
                            ExpiresAtUtc = e.ExpiresAtUtc,
                            HitCount = Math.Max(0, e.HitCount)
                        };
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not load persisted ReputationShield files; continuing with safe defaults.");
        }
    }

    /// <summary>
    /// Returns a copy with every field brought into range; all stored policies pass through here,
    /// both when loaded and when saved.
    /// </summary>
    private static PolicyState NormalizePolicy(PolicyState p)
    {
        var allowed = string.Equals(p.AllSuppressedBehavior, "accept_noop", StringComparison.OrdinalIgnoreCase)
            ? "accept_noop"
            : "reject_422";

        // Categories are trimmed, lowercased, emptied ones dropped and duplicates removed; a null
        // list falls back to the two defaults, while an empty list stays empty and means no
        // category gets unsubscribe headers.
        var cats = (p.OneClickUnsubscribeCategories ?? new[] { "marketing", "notification" })
            .Select(c => (c ?? string.Empty).Trim().ToLowerInvariant())
            .Where(c => c.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Leading '@', '.' and '*' characters are stripped in any mix, so "@*.Example.com" becomes
        // "example.com".
        var sink = string.IsNullOrWhiteSpace(p.SandboxSinkDomain)
            ? "sink.evribex.local"
            : p.SandboxSinkDomain.Trim().TrimStart('@', '.', '*').ToLowerInvariant();

        // A secret shorter than 32 characters is replaced by a new random one, which makes every
        // token issued under the old secret fail verification.
        var secret = !string.IsNullOrWhiteSpace(p.UnsubscribeHmacSecretHex) && p.UnsubscribeHmacSecretHex.Length >= 32
            ? p.UnsubscribeHmacSecretHex
            : Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

        // Any non-blank webhook secret is accepted; only a blank one is regenerated.
        var webhookSecret = !string.IsNullOrWhiteSpace(p.WebhookSecret)
            ? p.WebhookSecret.Trim()
            : Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(20));

        // Clamp examples: SoftBounceEscalationThreshold 0 becomes 5 and 1 becomes 2;
        // MaxHardBouncePercent 0.1 becomes 0.2; IspCooldownMinutes 5000 becomes 1440.
        return new PolicyState
        {
            EnableSuppressionPreCheck = p.EnableSuppressionPreCheck,
            EnforceSuppressionOnSmtpRelay = p.EnforceSuppressionOnSmtpRelay,
            AllSuppressedBehavior = allowed,
            AutoSuppressHardBounces = p.AutoSuppressHardBounces,
            HardBounceSuppressionDays = Math.Clamp(p.HardBounceSuppressionDays, 0, 3650),
            AutoSuppressConsecutiveSoftBounces = p.AutoSuppressConsecutiveSoftBounces,
            SoftBounceEscalationThreshold = Math.Clamp(p.SoftBounceEscalationThreshold <= 0 ? 5 : p.SoftBounceEscalationThreshold, 2, 50),
            SoftBounceSuppressionDays = Math.Clamp(p.SoftBounceSuppressionDays <= 0 ? 7 : p.SoftBounceSuppressionDays, 1, 365),
            AutoSuppressFblComplaints = p.AutoSuppressFblComplaints,
            EnableOneClickUnsubscribe = p.EnableOneClickUnsubscribe,
            OneClickUnsubscribeCategories = cats,
            PublicBaseUrl = (p.PublicBaseUrl ?? string.Empty).Trim().TrimEnd('/'),
            UnsubscribeHmacSecretHex = secret,
            EnableBounceCircuitBreaker = p.EnableBounceCircuitBreaker,
            CircuitBreakerMinSample = Math.Clamp(p.CircuitBreakerMinSample <= 0 ? 50 : p.CircuitBreakerMinSample, 5, 100_000),
            MaxHardBouncePercent = Math.Clamp(p.MaxHardBouncePercent <= 0 ? 5.0 : p.MaxHardBouncePercent, 0.2, 50.0),
            MaxComplaintPercent = Math.Clamp(p.MaxComplaintPercent <= 0 ? 0.2 : p.MaxComplaintPercent, 0.01, 10.0),
            AllowCriticalWhenTripped = p.AllowCriticalWhenTripped,
            EnableAdaptiveIspBackoff = p.EnableAdaptiveIspBackoff,
            IspCooldownMinutes = Math.Clamp(p.IspCooldownMinutes <= 0 ? 10 : p.IspCooldownMinutes, 1, 1440),
            RequireDkimConfiguredForApiSend = p.RequireDkimConfiguredForApiSend,
            EnableSandboxSinkDomain = p.EnableSandboxSinkDomain,
            SandboxSinkDomain = sink,
            WebhookEnabled = p.WebhookEnabled,
            WebhookUrl = (p.WebhookUrl ?? string.Empty).Trim(),
            WebhookSecret = webhookSecret,
            AllowInternalWebhookUrls = p.AllowInternalWebhookUrls,
            CircuitBreakerTripped = p.CircuitBreakerTripped,
            CircuitBreakerReason = p.CircuitBreakerReason,
            CircuitBreakerTrippedAtUtc = p.CircuitBreakerTrippedAtUtc,
            UpdatedAtUtc = p.UpdatedAtUtc == default ? DateTimeOffset.UtcNow : p.UpdatedAtUtc
        };
    }

    #endregion

    #region Cluster Sync & Disk Write Operations

    /// <summary>
    /// Pulls policy and suppressions from the shared store, replaces local state and mirrors it to
    /// disk; it broadcasts nothing, so a received invalidation cannot cause another round.
    /// </summary>
    public async Task SyncFromClusterAsync(CancellationToken ct = default)
    {
        if (!_cluster.IsClusterActive)
            return;

        await _saveLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var policyRaw = await _cluster.GetSharedValueAsync(ClusterPolicyKvKey, ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(policyRaw))
            {
                var model = JsonSerializer.Deserialize<PolicyState>(policyRaw, JsonOpts);
                if (model != null)
                {
                    _policy = NormalizePolicy(model);
                    // The local file mirrors the cluster value, so a restart without cluster
                    // access starts from the last synced policy.
                    PersistPolicyToDiskUnsafe(_policy);
                }
            }

            var suppRaw = await _cluster.GetSharedValueAsync(ClusterSuppressionsKvKey, ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(suppRaw))
            {
                // Read with the compact options that SaveAndBroadcastSuppressionsAsync wrote with.
                var list = JsonSerializer.Deserialize<List<SuppressionEntryDto>>(suppRaw, SuppressionJsonOpts);
                if (list != null)
                {
                    var newDict = new ConcurrentDictionary<string, MutableSuppressionEntry>(StringComparer.OrdinalIgnoreCase);
                    var now = DateTimeOffset.UtcNow;
                    foreach (var e in list)
                    {
                        if (e.ExpiresAtUtc.HasValue && e.ExpiresAtUtc.Value <= now)
                            continue;
                        var bare = NormalizeEmail(e.Email);
                        if (bare.Length == 0)
                            continue;

                        newDict[bare] = new MutableSuppressionEntry
                        {
                            Email = bare,
                            Reason = e.Reason,
                            Diagnostic = e.Diagnostic,
                            SenderDomain = e.SenderDomain,
                            CreatedAtUtc = e.CreatedAtUtc,
                            ExpiresAtUtc = e.ExpiresAtUtc,
                            HitCount = e.HitCount
                        };
                    }

                    // Local changes that have not been flushed yet (upserted since the last
                    // snapshot) are kept when they are missing from the peer table or newer than
                    // the peer's entry, so the next flush carries them to the cluster.
                    var previous = _suppressions;
                    // Entries with CreatedAtUtc at or after the last snapshot time are local
                    // changes not yet flushed; for example, with the last save at 10:00:00 an
                    // entry upserted at 10:00:02 is kept unless the peer has the same address
                    // created later.
                    void KeepUnflushed()
                    {
                        if (!_suppressionsDirty)
                            return;
                        foreach (var kvp in previous)
                        {
                            if (kvp.Value.CreatedAtUtc < _suppressionsSavedAtUtc)
                                continue;
                            if (!newDict.TryGetValue(kvp.Key, out var peer) || peer.CreatedAtUtc < kvp.Value.CreatedAtUtc)
                                newDict[kvp.Key] = kvp.Value;
                        }
                    }

                    // Removals need no merging here because RemoveSuppressionAsync saves under the
                    // lock at once; _suppressionsDirty stays set, so the merged entries are pushed
                    // on the next flush.
                    KeepUnflushed();
                    _suppressions = newDict;
                    // Upserts that landed in the old table while it was being swapped are carried
                    // over as well.
                    KeepUnflushed();
                    // The merged table becomes the new disk snapshot.
                    PersistSuppressionsToDiskUnsafe();
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cluster sync for ReputationShield failed.");
        }
        finally { _saveLock.Release(); }
    }

    /// <summary>
    /// Caller must hold _saveLock; writing a temp file and moving it over the target means a crash
    /// never leaves a half-written policy file.
    /// </summary>
    private void PersistPolicyToDiskUnsafe(PolicyState state)
    {
        Directory.CreateDirectory(_storageOpts.Value.DataDirectory);
        var path = GetPolicyFilePath();
        var tmp = path + ".tmp";
        var json = JsonSerializer.Serialize(state, JsonOpts);
        File.WriteAllText(tmp, json, Encoding.UTF8);
        File.Move(tmp, path, overwrite: true);
    }

    private void PersistSuppressionsToDiskUnsafe()
    {
        Directory.CreateDirectory(_storageOpts.Value.DataDirectory);
        var now = DateTimeOffset.UtcNow;
        // Expired entries are left out and the rest are ordered newest first.
        var list = _suppressions.Values
            .Where(x => !x.ExpiresAtUtc.HasValue || x.ExpiresAtUtc.Value > now)
            .OrderByDescending(x => x.CreatedAtUtc)
            .Select(ToDto)
            .ToArray();

        var path = GetSuppressionsFilePath();
        var tmp = path + ".tmp";
        // Serialized straight to the file stream, so a large table is never built as one string.
        using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 8192))
            JsonSerializer.Serialize(stream, list, SuppressionJsonOpts);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Caller must hold _saveLock; the policy is normalized again so direct rewrites also respect
    /// every clamp.
    /// </summary>
    private async Task SaveAndBroadcastPolicyAsync(PolicyState next, CancellationToken ct)
    {
        var normalized = NormalizePolicy(next);
        _policy = normalized;
        PersistPolicyToDiskUnsafe(normalized);

        if (_cluster.IsClusterActive)
        {
            await _cluster.SetSharedValueAsync(ClusterPolicyKvKey, JsonSerializer.Serialize(normalized, JsonOpts), ct).ConfigureAwait(false);
            await _cluster.BroadcastInvalidationAsync(ClusterInvalidateScope, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Caller must hold _saveLock; writes the disk snapshot and, in cluster mode, the shared key
    /// and an invalidation.
    /// </summary>
    private async Task SaveAndBroadcastSuppressionsAsync(CancellationToken ct)
    {
        // Explicit saves/broadcasts always create a fresh, authoritative snapshot and
        // therefore supersede any deferred background flush.
        _suppressionsDirty = false;
        // Set before the snapshot is taken, so an upsert that lands during the write has a
        // CreatedAtUtc at or after this time and still counts as unflushed for KeepUnflushed.
        _suppressionsSavedAtUtc = DateTimeOffset.UtcNow;
        PersistSuppressionsToDiskUnsafe();

        if (_cluster.IsClusterActive)
        {
            // Peers receive at most the 25,000 newest entries; expired ones are not filtered here,
            // but SyncFromClusterAsync drops them on the receiving side.
            var list = _suppressions.Values
                .OrderByDescending(x => x.CreatedAtUtc)
                .Take(25_000)
                .Select(ToDto)
                .ToArray();

            await _cluster.SetSharedValueAsync(ClusterSuppressionsKvKey, JsonSerializer.Serialize(list, SuppressionJsonOpts), ct).ConfigureAwait(false);
            await _cluster.BroadcastInvalidationAsync(ClusterInvalidateScope, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// HitCount is read with Volatile.Read because hot paths increment it with Interlocked.
    /// </summary>
    private static SuppressionEntryDto ToDto(MutableSuppressionEntry e) =>
        new(e.Email, e.Reason, e.Diagnostic, e.SenderDomain, e.CreatedAtUtc, e.ExpiresAtUtc, Volatile.Read(ref e.HitCount));

    #endregion

    #region Public API Methods

    /// <summary>
    /// Sweeps expired suppressions first, then gathers policy fields, rolling stats, counts per
    /// reason, active cooldowns and the last 20 webhook attempts.
    /// </summary>
    public ReputationShieldSnapshotDto GetSnapshot(bool includeSecret = false)
    {
        var pol = _policy;
        var now = DateTimeOffset.UtcNow;
        SweepExpiredInMemory(now);

        var stats24 = ComputeRolling24hStats(now);

        var byReason = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var suppressedCount = 0;
        foreach (var s in _suppressions.Values)
        {
            if (s.ExpiresAtUtc.HasValue && s.ExpiresAtUtc.Value <= now)
                continue;
            suppressedCount++;
            byReason[s.Reason] = byReason.GetValueOrDefault(s.Reason) + 1;
        }

        // Remaining seconds are rounded up with a minimum of 1, so a cooldown 0.2 seconds from
        // ending still shows 1.
        var activeCooldowns = _ispCooldowns.Values
            .Where(c => c.UntilUtc > now)
            .OrderBy(c => c.UntilUtc)
            .Select(c => new ActiveIspCooldownDto(c.Domain, c.TriggeredAtUtc, c.UntilUtc, Math.Max(1, (int)Math.Ceiling((c.UntilUtc - now).TotalSeconds)), c.SmtpCode, c.Reason))
            .ToArray();

        // Enumerating the queue takes a snapshot in oldest-first order; reversing it puts the
        // newest 20 attempts first.
        var recentWebhooks = _recentWebhooks.Reverse().Take(20).ToArray();

        return new ReputationShieldSnapshotDto(
            pol.EnableSuppressionPreCheck,
            pol.EnforceSuppressionOnSmtpRelay,
            pol.AllSuppressedBehavior,
            pol.AutoSuppressHardBounces,
            pol.HardBounceSuppressionDays,
            pol.AutoSuppressConsecutiveSoftBounces,
            pol.SoftBounceEscalationThreshold,
            pol.SoftBounceSuppressionDays,
            pol.AutoSuppressFblComplaints,
            pol.EnableOneClickUnsubscribe,
            pol.OneClickUnsubscribeCategories,
            pol.PublicBaseUrl,
            pol.EnableBounceCircuitBreaker,
            pol.CircuitBreakerMinSample,
            pol.MaxHardBouncePercent,
            pol.MaxComplaintPercent,
            pol.AllowCriticalWhenTripped,
            pol.EnableAdaptiveIspBackoff,
            pol.IspCooldownMinutes,
            pol.RequireDkimConfiguredForApiSend,
            pol.EnableSandboxSinkDomain,
            pol.SandboxSinkDomain,
            pol.WebhookEnabled,
            pol.WebhookUrl,
            !string.IsNullOrWhiteSpace(pol.WebhookSecret),
            includeSecret ? pol.WebhookSecret : null,
            pol.AllowInternalWebhookUrls,
            pol.CircuitBreakerTripped,
            pol.CircuitBreakerReason,
            pol.CircuitBreakerTrippedAtUtc,
            stats24,
            suppressedCount,
            byReason,
            activeCooldowns,
            recentWebhooks);
    }

    /// <summary>
    /// Merges a partial update: each null request field keeps its current value. The URL check runs
    /// before the lock, and the German error text is returned with the current snapshot.
    /// </summary>
    public async Task<(bool Ok, string? Error, ReputationShieldSnapshotDto Snapshot)> UpdatePolicyAsync(
        UpdateReputationShieldDto req,
        bool includeSecretInSnapshot = false,
        CancellationToken ct = default)
    {
        if (!string.IsNullOrWhiteSpace(req.WebhookUrl) &&
            (!Uri.TryCreate(req.WebhookUrl.Trim(), UriKind.Absolute, out var u) || (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp)))
        {
            return (false, "Bitte eine gültige HTTP(S) Webhook-URL angeben.", GetSnapshot(includeSecretInSnapshot));
        }

        await _saveLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var p = _policy;

            // Preserve stored HMAC secret when panel submits mask or empty
            var resolvedSecret = p.WebhookSecret;
            // The masked value "********" and blank input both keep the stored secret, so a panel
            // that echoes the mask does not overwrite it.
            if (req.WebhookSecret != null && !string.IsNullOrWhiteSpace(req.WebhookSecret) && req.WebhookSecret != "********")
                resolvedSecret = req.WebhookSecret.Trim();

            // UnsubscribeHmacSecretHex is always copied from the current policy, so this method
            // never rotates the token key; turning the breaker off also clears its tripped flag,
            // reason and time.
            var next = new PolicyState
            {
                EnableSuppressionPreCheck = req.EnableSuppressionPreCheck ?? p.EnableSuppressionPreCheck,
                EnforceSuppressionOnSmtpRelay = req.EnforceSuppressionOnSmtpRelay ?? p.EnforceSuppressionOnSmtpRelay,
                AllSuppressedBehavior = req.AllSuppressedBehavior ?? p.AllSuppressedBehavior,
                AutoSuppressHardBounces = req.AutoSuppressHardBounces ?? p.AutoSuppressHardBounces,
                HardBounceSuppressionDays = req.HardBounceSuppressionDays ?? p.HardBounceSuppressionDays,
                AutoSuppressConsecutiveSoftBounces = req.AutoSuppressConsecutiveSoftBounces ?? p.AutoSuppressConsecutiveSoftBounces,
                SoftBounceEscalationThreshold = req.SoftBounceEscalationThreshold ?? p.SoftBounceEscalationThreshold,
                SoftBounceSuppressionDays = req.SoftBounceSuppressionDays ?? p.SoftBounceSuppressionDays,
                AutoSuppressFblComplaints = req.AutoSuppressFblComplaints ?? p.AutoSuppressFblComplaints,
                EnableOneClickUnsubscribe = req.EnableOneClickUnsubscribe ?? p.EnableOneClickUnsubscribe,
                OneClickUnsubscribeCategories = req.OneClickUnsubscribeCategories?.ToArray() ?? p.OneClickUnsubscribeCategories,
                PublicBaseUrl = req.PublicBaseUrl ?? p.PublicBaseUrl,
                UnsubscribeHmacSecretHex = p.UnsubscribeHmacSecretHex,
                EnableBounceCircuitBreaker = req.EnableBounceCircuitBreaker ?? p.EnableBounceCircuitBreaker,
                CircuitBreakerMinSample = req.CircuitBreakerMinSample ?? p.CircuitBreakerMinSample,
                MaxHardBouncePercent = req.MaxHardBouncePercent ?? p.MaxHardBouncePercent,
                MaxComplaintPercent = req.MaxComplaintPercent ?? p.MaxComplaintPercent,
                AllowCriticalWhenTripped = req.AllowCriticalWhenTripped ?? p.AllowCriticalWhenTripped,
                EnableAdaptiveIspBackoff = req.EnableAdaptiveIspBackoff ?? p.EnableAdaptiveIspBackoff,
                IspCooldownMinutes = req.IspCooldownMinutes ?? p.IspCooldownMinutes,
                RequireDkimConfiguredForApiSend = req.RequireDkimConfiguredForApiSend ?? p.RequireDkimConfiguredForApiSend,
                EnableSandboxSinkDomain = req.EnableSandboxSinkDomain ?? p.EnableSandboxSinkDomain,
                SandboxSinkDomain = req.SandboxSinkDomain ?? p.SandboxSinkDomain,
                WebhookEnabled = req.WebhookEnabled ?? p.WebhookEnabled,
                WebhookUrl = req.WebhookUrl ?? p.WebhookUrl,
                WebhookSecret = resolvedSecret,
                AllowInternalWebhookUrls = req.AllowInternalWebhookUrls ?? p.AllowInternalWebhookUrls,
                CircuitBreakerTripped = (req.EnableBounceCircuitBreaker ?? p.EnableBounceCircuitBreaker) && p.CircuitBreakerTripped,
                CircuitBreakerReason = (req.EnableBounceCircuitBreaker ?? p.EnableBounceCircuitBreaker) ? p.CircuitBreakerReason : null,
                CircuitBreakerTrippedAtUtc = !(req.EnableBounceCircuitBreaker ?? p.EnableBounceCircuitBreaker) ? null : p.CircuitBreakerTrippedAtUtc,
                UpdatedAtUtc = DateTimeOffset.UtcNow
            };

            // Saved and broadcast while still holding the lock, so concurrent updates apply one
            // after another.
            await SaveAndBroadcastPolicyAsync(next, ct).ConfigureAwait(false);
            return (true, null, GetSnapshot(includeSecretInSnapshot));
        }
        finally { _saveLock.Release(); }
    }

    /// <summary>
    /// Replaces most switches with a named profile, while base URL, secrets, sink domain and
    /// webhook settings are carried over from the current policy.
    /// </summary>
    public async Task<ReputationShieldSnapshotDto> ApplyPresetAsync(string preset, bool includeSecret = false, CancellationToken ct = default)
    {
        await _saveLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var p = _policy;
            // "off"/"disabled" turns every guard off and clears the trip; "strict"/"strict_bulk"
            // makes hard-bounce suppression permanent and lowers limits; any other value,
            // including empty, yields the balanced default profile.
            var next = (preset ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "off" or "disabled" => new PolicyState
                {
                    EnableSuppressionPreCheck = false,
                    EnforceSuppressionOnSmtpRelay = false,
                    AllSuppressedBehavior = p.AllSuppressedBehavior,
                    AutoSuppressHardBounces = false,
                    HardBounceSuppressionDays = p.HardBounceSuppressionDays,
                    AutoSuppressConsecutiveSoftBounces = false,
                    SoftBounceEscalationThreshold = p.SoftBounceEscalationThreshold,
                    SoftBounceSuppressionDays = p.SoftBounceSuppressionDays,
                    AutoSuppressFblComplaints = false,
                    EnableOneClickUnsubscribe = false,
                    OneClickUnsubscribeCategories = p.OneClickUnsubscribeCategories,
                    PublicBaseUrl = p.PublicBaseUrl,
                    UnsubscribeHmacSecretHex = p.UnsubscribeHmacSecretHex,
                    EnableBounceCircuitBreaker = false,
                    CircuitBreakerMinSample = p.CircuitBreakerMinSample,
                    MaxHardBouncePercent = p.MaxHardBouncePercent,
                    MaxComplaintPercent = p.MaxComplaintPercent,
                    AllowCriticalWhenTripped = p.AllowCriticalWhenTripped,
                    EnableAdaptiveIspBackoff = false,
                    IspCooldownMinutes = p.IspCooldownMinutes,
                    RequireDkimConfiguredForApiSend = false,
                    EnableSandboxSinkDomain = p.EnableSandboxSinkDomain,
                    SandboxSinkDomain = p.SandboxSinkDomain,
                    WebhookEnabled = p.WebhookEnabled,
                    WebhookUrl = p.WebhookUrl,
                    WebhookSecret = p.WebhookSecret,
                    AllowInternalWebhookUrls = p.AllowInternalWebhookUrls,
                    CircuitBreakerTripped = false,
                    UpdatedAtUtc = DateTimeOffset.UtcNow
                },
                "strict_bulk" or "strict" => new PolicyState
                {
                    EnableSuppressionPreCheck = true,
                    EnforceSuppressionOnSmtpRelay = true,
                    AllSuppressedBehavior = "reject_422",
                    AutoSuppressHardBounces = true,
                    HardBounceSuppressionDays = 0,
                    AutoSuppressConsecutiveSoftBounces = true,
                    SoftBounceEscalationThreshold = 4,
                    SoftBounceSuppressionDays = 14,
                    AutoSuppressFblComplaints = true,
                    EnableOneClickUnsubscribe = true,
                    OneClickUnsubscribeCategories = new[] { "marketing", "notification" },
                    PublicBaseUrl = p.PublicBaseUrl,
                    UnsubscribeHmacSecretHex = p.UnsubscribeHmacSecretHex,
                    EnableBounceCircuitBreaker = true,
                    CircuitBreakerMinSample = 40,
                    MaxHardBouncePercent = 3.0,
                    MaxComplaintPercent = 0.1,
                    AllowCriticalWhenTripped = true,
                    EnableAdaptiveIspBackoff = true,
                    IspCooldownMinutes = 15,
                    RequireDkimConfiguredForApiSend = true,
                    EnableSandboxSinkDomain = true,
                    SandboxSinkDomain = p.SandboxSinkDomain,
                    WebhookEnabled = p.WebhookEnabled,
                    WebhookUrl = p.WebhookUrl,
                    WebhookSecret = p.WebhookSecret,
                    AllowInternalWebhookUrls = p.AllowInternalWebhookUrls,
                    CircuitBreakerTripped = p.CircuitBreakerTripped,
                    CircuitBreakerReason = p.CircuitBreakerReason,
                    CircuitBreakerTrippedAtUtc = p.CircuitBreakerTrippedAtUtc,
                    UpdatedAtUtc = DateTimeOffset.UtcNow
                },
                _ => new PolicyState
                {
                    EnableSuppressionPreCheck = true,
                    EnforceSuppressionOnSmtpRelay = false,
                    AllSuppressedBehavior = "reject_422",
                    AutoSuppressHardBounces = true,
                    HardBounceSuppressionDays = 30,
                    AutoSuppressConsecutiveSoftBounces = true,
                    SoftBounceEscalationThreshold = 5,
                    SoftBounceSuppressionDays = 7,
                    AutoSuppressFblComplaints = true,
                    EnableOneClickUnsubscribe = true,
                    OneClickUnsubscribeCategories = new[] { "marketing", "notification" },
                    PublicBaseUrl = p.PublicBaseUrl,
                    UnsubscribeHmacSecretHex = p.UnsubscribeHmacSecretHex,
                    EnableBounceCircuitBreaker = true,
                    CircuitBreakerMinSample = 50,
                    MaxHardBouncePercent = 5.0,
                    MaxComplaintPercent = 0.2,
                    AllowCriticalWhenTripped = true,
                    EnableAdaptiveIspBackoff = true,
                    IspCooldownMinutes = 10,
                    RequireDkimConfiguredForApiSend = false,
                    EnableSandboxSinkDomain = true,
                    SandboxSinkDomain = p.SandboxSinkDomain,
                    WebhookEnabled = p.WebhookEnabled,
                    WebhookUrl = p.WebhookUrl,
                    WebhookSecret = p.WebhookSecret,
                    AllowInternalWebhookUrls = p.AllowInternalWebhookUrls,
                    CircuitBreakerTripped = p.CircuitBreakerTripped,
                    CircuitBreakerReason = p.CircuitBreakerReason,
                    CircuitBreakerTrippedAtUtc = p.CircuitBreakerTrippedAtUtc,
                    UpdatedAtUtc = DateTimeOffset.UtcNow
                }
            };

            // The preset still passes through NormalizePolicy, so its numbers are clamped the same
            // way as manual input.
            await SaveAndBroadcastPolicyAsync(next, ct).ConfigureAwait(false);
            return GetSnapshot(includeSecret);
        }
        finally { _saveLock.Release(); }
    }

    /// <summary>
    /// Query text matches as a substring of the address or the diagnostic; a reason filter must
    /// equal the stored reason ignoring case; the limit is clamped to 1..2000, newest first.
    /// </summary>
    public IReadOnlyList<SuppressionEntryDto> ListSuppressions(string? query = null, string? reason = null, int limit = 250)
    {
        var now = DateTimeOffset.UtcNow;
        SweepExpiredInMemory(now);

        var q = (query ?? string.Empty).Trim().ToLowerInvariant();
        var r = (reason ?? string.Empty).Trim();

        var take = Math.Clamp(limit, 1, 2000);

        return _suppressions.Values
            .Where(e => (!e.ExpiresAtUtc.HasValue || e.ExpiresAtUtc.Value > now) &&
                        (r.Length == 0 || e.Reason.Equals(r, StringComparison.OrdinalIgnoreCase)) &&
                        (q.Length == 0 || e.Email.Contains(q, StringComparison.OrdinalIgnoreCase) || e.Diagnostic.Contains(q, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(e => e.CreatedAtUtc)
            .Take(take)
            .Select(ToDto)
            .ToArray();
    }

    public async Task<int> AddManualSuppressionsAsync(AddSuppressionsRequestDto req, CancellationToken ct = default)
    {
        var candidates = new List<string>();
        if (req.Emails is { Count: > 0 })
            candidates.AddRange(req.Emails);
        if (!string.IsNullOrWhiteSpace(req.EmailsRaw))
            candidates.AddRange(req.EmailsRaw.Split(new[] { ',', ';', '\n', '\r', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

        // Unknown reasons collapse to "Manual", keeping the reason counts in the snapshot to a
        // fixed set.
        var reason = NormalizeReason(req.Reason);
        var explicitDiag = string.IsNullOrWhiteSpace(req.Diagnostic)
            ? "Manually added via Admin / API"
            : req.Diagnostic.Trim();

        // Zero or negative means permanent; anything above 3650 days is capped there.
        var durationDays = Math.Clamp(req.DurationDays ?? 0, 0, 3650);
        var now = DateTimeOffset.UtcNow;
        var expires = durationDays > 0 ? now.AddDays(durationDays) : (DateTimeOffset?)null;

        var added = 0;
        await _saveLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            foreach (var raw in candidates)
            {
                var bare = NormalizeEmail(raw);
                if (bare.Length == 0)
                    continue;

                // An existing entry is overwritten: its reason, diagnostic, expiry and creation
                // time take the new values, while its hit count stays.
                UpsertSuppressionInMemory(bare, reason, explicitDiag, null, now, expires);
                added++;
            }

            // Admin changes are saved at once rather than left to the background flush.
            if (added > 0)
                await SaveAndBroadcastSuppressionsAsync(ct).ConfigureAwait(false);
        }
        finally { _saveLock.Release(); }
        return added;
    }

    /// <summary>
    /// Removing an address also drops its consecutive soft-bounce counter, so it starts from zero
    /// if it bounces again.
    /// </summary>
    public async Task<bool> RemoveSuppressionAsync(string rawEmail, CancellationToken ct = default)
    {
        var email = NormalizeEmail(rawEmail);
        if (email.Length == 0)
            return false;

        await _saveLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var removed = _suppressions.TryRemove(email, out _);
            _consecutiveSoftBounces.TryRemove(email, out _);
            if (removed)
                await SaveAndBroadcastSuppressionsAsync(ct).ConfigureAwait(false);
            return removed;
        }
        finally { _saveLock.Release(); }
    }

    /// <summary>
    /// Read-only check that drops an expired entry it finds; unlike the send filters, it does not
    /// raise the hit count.
    /// </summary>
    public bool IsSuppressed(string? rawEmail, out SuppressionEntryDto? entry)
    {
        entry = null;
        var bare = NormalizeEmail(rawEmail);
        if (bare.Length == 0)
            return false;

        if (!_suppressions.TryGetValue(bare, out var row))
            return false;

        if (row.ExpiresAtUtc.HasValue && row.ExpiresAtUtc.Value <= DateTimeOffset.UtcNow)
        {
            _suppressions.TryRemove(bare, out _);
            return false;
        }

        entry = ToDto(row);
        return true;
    }

    public (IReadOnlyList<string> AllowedTo, IReadOnlyList<string> AllowedCc, IReadOnlyList<string> AllowedBcc, IReadOnlyList<SuppressionEntryDto> Suppressed) PartitionApiRecipientsIfEnabled(
        string senderAddress,
        IReadOnlyList<string> to,
        IReadOnlyList<string> cc,
        IReadOnlyList<string> bcc)
    {
        // With pre-check off, the lists are returned as given (null Cc/Bcc become empty) and
        // nothing is counted.
        var pol = _policy;
        if (!pol.EnableSuppressionPreCheck)
            return (to, cc ?? Array.Empty<string>(), bcc ?? Array.Empty<string>(), Array.Empty<SuppressionEntryDto>());

        var suppressed = new List<SuppressionEntryDto>();
        var seenSuppressed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        IReadOnlyList<string> Split(IReadOnlyList<string>? input)
        {
            if (input is null || input.Count == 0)
                return Array.Empty<string>();

            var allowed = new List<string>(input.Count);
            foreach (var raw in input)
            {
                var bare = NormalizeEmail(raw);
                // Addresses that do not normalize are passed through unchanged as allowed.
                if (bare.Length == 0 || !_suppressions.TryGetValue(bare, out var row))
                {
                    allowed.Add(raw);
                    continue;
                }

                var now = DateTimeOffset.UtcNow;
                if (row.ExpiresAtUtc.HasValue && row.ExpiresAtUtc.Value <= now)
                {
                    // Expired entries are removed lazily here and the recipient is allowed.
                    _suppressions.TryRemove(bare, out _);
                    allowed.Add(raw);
                    continue;
                }

                // The hit count rises per occurrence while the bucket, list and webhook rise once
                // per address: an address in both To and Bcc adds 2 hits but 1 suppressed-pre-send
                // count.
                Interlocked.Increment(ref row.HitCount);

                // Count suppressed intent ONCE per envelope and emit ONE webhook per recipient,
                // instead of once per To/Cc/Bcc occurrence (the same address commonly appears in all three).
                if (seenSuppressed.Add(bare))
                {
                    RecordBucketIncrement(static b => Interlocked.Increment(ref b.SuppressedPreSend));
                    suppressed.Add(ToDto(row));
                    EnqueueWebhookIfEnabled("suppressed", bare, senderAddress, ExtractDomain(bare), null, 250, row.Diagnostic, row.Reason);
                }
            }

            return allowed;
        }

        // To, Cc, Bcc are split in this order, so the suppressed list follows each address's first
        // appearance.
        var allow = Split(to);
        var ccAllow = Split(cc);
        var bccAllow = Split(bcc);
        return (allow, ccAllow, bccAllow, suppressed);
    }

    /// <summary>
    /// Pre-send circuit-breaker gate. <paramref name="effectiveCategory"/> allows a
    /// <c>critical</c> bypass when configured.
    /// </summary>
    public (bool Allowed, string? Reason, ReputationRollingStatsDto Stats) EvaluateCircuitBreaker(string? effectiveCategory)
    {
        // Stats are computed even when sending is allowed, so callers always receive current
        // rates.
        var pol = _policy;
        var stats = ComputeRolling24hStats(DateTimeOffset.UtcNow);

        if (!pol.EnableBounceCircuitBreaker || !pol.CircuitBreakerTripped)
            return (true, null, stats);

        // The bypass only applies to category "critical", compared ignoring case.
        if (pol.AllowCriticalWhenTripped &&
            string.Equals(effectiveCategory, "critical", StringComparison.OrdinalIgnoreCase))
        {
            return (true, null, stats);
        }

        // The stored trip reason is preferred; the German fallback inserts the current rates with
        // two decimals.
        var reason = pol.CircuitBreakerReason
                     ?? $"Reputation Circuit Breaker hat den nicht-kritischen Versand pausiert (Hard-Bounce: {stats.HardBounceRatePercent:F2}%, Beschwerden: {stats.ComplaintRatePercent:F2}%).";
        return (false, reason, stats);
    }

    /// <summary>
    /// Clears the trip flag but keeps all settings. Without resetRollingStats the old counts stay,
    /// so if rates are still over the limit the next recorded outcome trips the breaker again.
    /// </summary>
    public async Task<ReputationShieldSnapshotDto> UnlockCircuitBreakerAsync(bool resetRollingStats = false, bool includeSecret = false, CancellationToken ct = default)
    {
        // Buckets are cleared before the lock and only in this node's memory; they are not part of
        // any saved state.
        if (resetRollingStats)
            _hourlyBuckets.Clear();

        await _saveLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var pol = _policy;
            var cleared = new PolicyState
            {
                EnableSuppressionPreCheck = pol.EnableSuppressionPreCheck,
                EnforceSuppressionOnSmtpRelay = pol.EnforceSuppressionOnSmtpRelay,
                AllSuppressedBehavior = pol.AllSuppressedBehavior,
                AutoSuppressHardBounces = pol.AutoSuppressHardBounces,
                HardBounceSuppressionDays = pol.HardBounceSuppressionDays,
                AutoSuppressConsecutiveSoftBounces = pol.AutoSuppressConsecutiveSoftBounces,
                SoftBounceEscalationThreshold = pol.SoftBounceEscalationThreshold,
                SoftBounceSuppressionDays = pol.SoftBounceSuppressionDays,
                AutoSuppressFblComplaints = pol.AutoSuppressFblComplaints,
                EnableOneClickUnsubscribe = pol.EnableOneClickUnsubscribe,
                OneClickUnsubscribeCategories = pol.OneClickUnsubscribeCategories,
                PublicBaseUrl = pol.PublicBaseUrl,
                UnsubscribeHmacSecretHex = pol.UnsubscribeHmacSecretHex,
                EnableBounceCircuitBreaker = pol.EnableBounceCircuitBreaker,
                CircuitBreakerMinSample = pol.CircuitBreakerMinSample,
                MaxHardBouncePercent = pol.MaxHardBouncePercent,
                MaxComplaintPercent = pol.MaxComplaintPercent,
                AllowCriticalWhenTripped = pol.AllowCriticalWhenTripped,
                EnableAdaptiveIspBackoff = pol.EnableAdaptiveIspBackoff,
                IspCooldownMinutes = pol.IspCooldownMinutes,
                RequireDkimConfiguredForApiSend = pol.RequireDkimConfiguredForApiSend,
                EnableSandboxSinkDomain = pol.EnableSandboxSinkDomain,
                SandboxSinkDomain = pol.SandboxSinkDomain,
                WebhookEnabled = pol.WebhookEnabled,
                WebhookUrl = pol.WebhookUrl,
                WebhookSecret = pol.WebhookSecret,
                AllowInternalWebhookUrls = pol.AllowInternalWebhookUrls,
                CircuitBreakerTripped = false,
                CircuitBreakerReason = null,
                CircuitBreakerTrippedAtUtc = null,
                UpdatedAtUtc = DateTimeOffset.UtcNow
            };
            await SaveAndBroadcastPolicyAsync(cleared, ct).ConfigureAwait(false);
            return GetSnapshot(includeSecret);
        }
        finally { _saveLock.Release(); }
    }

    /// <summary>
    /// With a domain, removes that one lowercase key and returns 1 or 0; without one, clears all
    /// and returns the count read just before clearing.
    /// </summary>
    public int ClearIspCooldowns(string? domain = null)
    {
        if (!string.IsNullOrWhiteSpace(domain))
        {
            var bare = domain.Trim().ToLowerInvariant();
            return _ispCooldowns.TryRemove(bare, out _) ? 1 : 0;
        }

        var cleared = _ispCooldowns.Count;
        _ispCooldowns.Clear();
        return cleared;
    }

    /// <inheritdoc />
    public bool ShouldInjectOneClickUnsubscribe(string? effectiveCategory)
    {
        // Categories are stored non-empty, so a null or empty category never matches.
        var pol = _policy;
        if (!pol.EnableOneClickUnsubscribe)
            return false;
        return pol.OneClickUnsubscribeCategories.Any(c => c.Equals(effectiveCategory, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds the two RFC 8058 headers; the recipient goes into the token only when one single
    /// external recipient is given.
    /// </summary>
    public IReadOnlyDictionary<string, string> BuildOneClickUnsubscribeHeaders(
        string? singleExternalRecipient,
        string senderAddress,
        string effectiveCategory,
        string? fallbackServerHost = null,
        Guid? sendId = null)
    {
        var pol = _policy;
        var senderDomain = ExtractDomain(senderAddress);
        if (string.IsNullOrEmpty(senderDomain))
            senderDomain = "evribex.local";

        // Base URL order: policy PublicBaseUrl, then fallbackServerHost, then the SMTP server host
        // name, then "localhost", the last three with https.
        var baseUrl = string.IsNullOrWhiteSpace(pol.PublicBaseUrl)
            ? $"https://{(!string.IsNullOrWhiteSpace(fallbackServerHost) ? fallbackServerHost.Trim() : _smtpOpts.Value.ServerHostName ?? "localhost")}"
            : pol.PublicBaseUrl;

        var targetBare = string.IsNullOrWhiteSpace(singleExternalRecipient)
            ? (string?)null
            : NormalizeEmail(singleExternalRecipient);

        // The token is signed with the policy secret read in this call, matching the key
        // TryInspectUnsubscribeToken uses unless the policy changes in between.
        var token = CreateUnsubscribeToken(
            recipientEmail: targetBare,
            senderDomain: senderDomain,
            category: effectiveCategory,
            secretHexOverride: pol.UnsubscribeHmacSecretHex,
            sendId: sendId);

        var url = baseUrl.TrimEnd('/') + "/api/v1/unsubscribe/" + token;

        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["List-Unsubscribe"] = $"<{url}>",
            ["List-Unsubscribe-Post"] = "List-Unsubscribe=One-Click"
        };
    }

    public string CreateUnsubscribeToken(
        string? recipientEmail,
        string senderDomain,
        string category,
        string? secretHexOverride = null,
        Guid? sendId = null)
    {
        // Sender domain and category are lowercased and the send id is written as 32 hex digits
        // without dashes, so the signed bytes do not depend on input formatting.
        var payload = new UnsubscribeTokenPayload(
            string.IsNullOrWhiteSpace(recipientEmail) ? null : NormalizeEmail(recipientEmail),
            senderDomain.Trim().ToLowerInvariant(),
            category.Trim().ToLowerInvariant(),
            DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            sendId.HasValue ? sendId.Value.ToString("N") : null);

        // The token carries the JSON in readable base64url; the MAC protects it from change but
        // does not hide it.
        var json = JsonSerializer.SerializeToUtf8Bytes(payload, WebhookJsonOpts);
        // A key that is not valid hex makes Convert.FromHexString throw FormatException.
        var rawKey = Convert.FromHexString(secretHexOverride ?? _policy.UnsubscribeHmacSecretHex);
        var mac = HMACSHA256.HashData(rawKey, json);
        // Format is base64url(payload) + "." + base64url(32-byte HMAC-SHA256).
        return Base64UrlEncode(json) + "." + Base64UrlEncode(mac);
    }

    /// <summary>
    /// Checks a token made by <see cref="CreateUnsubscribeToken"/>: the MAC must match the payload
    /// under the policy secret and the token must be younger than <see cref="UnsubscribeTokenLifetime"/>.
    /// </summary>
    public bool TryInspectUnsubscribeToken(string? token, out UnsubscribeTokenPayload? payload)
    {
        payload = null;
        // Exactly one dot with non-empty parts on both sides; anything else fails before any
        // decoding.
        var parts = (token ?? string.Empty).Trim().Split('.');
        if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0)
            return false;
        try
        {
            var json = Base64UrlDecode(parts[0]);
            var mac = Base64UrlDecode(parts[1]);
            // Always verified with the current policy secret, so a rotated secret invalidates
            // every token issued before.
            var expected = HMACSHA256.HashData(Convert.FromHexString(_policy.UnsubscribeHmacSecretHex), json);
            // Constant-time comparison; a MAC of the wrong length also returns false.
            if (!CryptographicOperations.FixedTimeEquals(mac, expected))
                return false;
            var inspected = JsonSerializer.Deserialize<UnsubscribeTokenPayload>(json, WebhookJsonOpts);
            // Age is measured from the issued-at seconds in the payload, so a token older than 365
            // days fails even with a valid MAC.
            if (inspected is null ||
                DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(inspected.IssuedAtUnixSeconds) > UnsubscribeTokenLifetime)
                return false;
            payload = inspected;
            return true;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Verifies the token, suppresses its recipient permanently with reason "Unsubscribed", then
    /// records the count, publishes an event and queues a webhook.
    /// </summary>
    public async Task<(bool Ok, string? TargetEmail, string? Error)> ProcessOneClickUnsubscribeAsync(
        string token,
        string? submittedEmail = null,
        string? remoteIp = null,
        CancellationToken ct = default)
    {
        if (!TryInspectUnsubscribeToken(token, out var payload) || payload is null)
            return (false, null, "Invalid or tampered unsubscribe token.");

        // A token made without a recipient yields an empty address here and the call fails with a
        // prompt for the address.
        var targetEmail = NormalizeEmail(payload.RecipientEmail ?? string.Empty);
        if (string.IsNullOrWhiteSpace(targetEmail))
            return (false, null, "Please enter the email address to unsubscribe.");

        var now = DateTimeOffset.UtcNow;
        var diag = $"RFC 8058 One-Click Unsubscribe (category={payload.Category}, senderDomain={payload.SenderDomain}, ip={remoteIp ?? "-"})";

        await _saveLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // No expiry, and any existing entry for the address is overwritten, whatever its
            // reason.
            UpsertSuppressionInMemory(targetEmail, "Unsubscribed", diag, payload.SenderDomain, now, null);
            await SaveAndBroadcastSuppressionsAsync(ct).ConfigureAwait(false);
        }
        finally { _saveLock.Release(); }

        // Counters, events and webhooks run after the lock is released so they do not hold up
        // other saves.
        RecordBucketIncrement(static b => Interlocked.Increment(ref b.Unsubscribed));
        _eventBus.Publish(new MailServerEvent(
            now,
            "RecipientUnsubscribed",
            $"Recipient <{targetEmail}> unsubscribed via RFC 8058 One-Click ({payload.SenderDomain} / {payload.Category}).",
            null));

        // The sender field carries only "@" and the sender domain, because the token does not hold
        // the sending address.
        EnqueueWebhookIfEnabled("unsubscribed", targetEmail, $"@{payload.SenderDomain}", ExtractDomain(targetEmail), null, 200, diag, "Unsubscribed");
        return (true, targetEmail, null);
    }

    public SandboxSinkBehavior ResolveSandboxRecipient(string recipientAddress)
    {
        // Returns None when the sink is off, so sink-domain recipients are then treated as
        // ordinary addresses.
        var pol = _policy;
        if (!pol.EnableSandboxSinkDomain || string.IsNullOrWhiteSpace(pol.SandboxSinkDomain))
            return SandboxSinkBehavior.None;

        var bare = NormalizeEmail(recipientAddress);
        var at = bare.LastIndexOf('@');
        // An address needs a non-empty local part and domain to be tested.
        if (at <= 0 || at >= bare.Length - 1)
            return SandboxSinkBehavior.None;

        var local = bare[..at];
        var dom = bare[(at + 1)..];

        // Matches the sink domain itself or any subdomain, for example both sink.example and
        // qa.sink.example.
        if (!dom.Equals(pol.SandboxSinkDomain, StringComparison.OrdinalIgnoreCase) &&
            !dom.EndsWith("." + pol.SandboxSinkDomain, StringComparison.OrdinalIgnoreCase))
        {
            return SandboxSinkBehavior.None;
        }

        // Prefix groups are checked in order hard bounce, soft bounce, complaint: "spam-bounce@"
        // starts with "spam", not "bounce", so it is a complaint, while "550-test@" is a hard
        // bounce.
        if (local.StartsWith("bounce", StringComparison.OrdinalIgnoreCase) || local.StartsWith("hardbounce", StringComparison.OrdinalIgnoreCase) ||
            local.StartsWith("invalid", StringComparison.OrdinalIgnoreCase) || local.StartsWith("550", StringComparison.OrdinalIgnoreCase))
        {
            return SandboxSinkBehavior.Synthetic550HardBounce;
        }

        if (local.StartsWith("defer", StringComparison.OrdinalIgnoreCase) || local.StartsWith("softbounce", StringComparison.OrdinalIgnoreCase) ||
            local.StartsWith("throttl", StringComparison.OrdinalIgnoreCase) || local.StartsWith("ratelimit", StringComparison.OrdinalIgnoreCase) ||
            local.StartsWith("421", StringComparison.OrdinalIgnoreCase))
        {
            return SandboxSinkBehavior.Synthetic421SoftBounce;
        }

        if (local.StartsWith("complaint", StringComparison.OrdinalIgnoreCase) || local.StartsWith("fbl", StringComparison.OrdinalIgnoreCase) ||
            local.StartsWith("abuse", StringComparison.OrdinalIgnoreCase) || local.StartsWith("spam", StringComparison.OrdinalIgnoreCase))
        {
            return SandboxSinkBehavior.SyntheticFblComplaint;
        }

        return SandboxSinkBehavior.RoutineDelivery;
    }

    /// <inheritdoc />
    public (IReadOnlyList<string> Deliverable, IReadOnlyList<string> Suppressed) FilterOutboundRelayRecipients(string senderAddress, IReadOnlyList<string> recipients)
    {
        // Applies only when relay enforcement is on; unlike the API partition, every occurrence of
        // a suppressed address is counted and sent as its own webhook, and the raw strings are
        // returned.
        var pol = _policy;
        if (!pol.EnforceSuppressionOnSmtpRelay || recipients.Count == 0)
            return (recipients, Array.Empty<string>());

        var deliverable = new List<string>(recipients.Count);
        var suppressedDeliveries = new List<string>();
        var now = DateTimeOffset.UtcNow;

        foreach (var raw in recipients)
        {
            var lookup = NormalizeEmail(raw);
            if (lookup.Length > 0 && _suppressions.TryGetValue(lookup, out var entry))
            {
                if (entry.ExpiresAtUtc.HasValue && entry.ExpiresAtUtc.Value <= now)
                {
                    // Expired entries are removed here and the recipient stays deliverable.
                    _suppressions.TryRemove(lookup, out _);
                    deliverable.Add(raw);
                    continue;
                }

                Interlocked.Increment(ref entry.HitCount);
                RecordBucketIncrement(static b => Interlocked.Increment(ref b.SuppressedPreSend));
                suppressedDeliveries.Add(raw);

                EnqueueWebhookIfEnabled("suppressed", lookup, senderAddress, ExtractDomain(lookup), null, 250, entry.Diagnostic, entry.Reason);
            }
            else
            {
                deliverable.Add(raw);
            }
        }

        return (deliverable, suppressedDeliveries);
    }

    public (DateTimeOffset UntilUtc, string Reason)? GetActiveIspCooldown(string destinationDomain)
    {
        // Returns null whenever backoff is disabled, even if cooldown records still exist.
        var pol = _policy;
        if (!pol.EnableAdaptiveIspBackoff || string.IsNullOrWhiteSpace(destinationDomain))
            return null;

        var bare = destinationDomain.Trim().ToLowerInvariant();
        if (_ispCooldowns.TryGetValue(bare, out var cd))
        {
            if (cd.UntilUtc > DateTimeOffset.UtcNow)
                return (cd.UntilUtc, cd.Reason);
            // An expired record is removed on read, so the next caller skips the lookup cost.
            _ispCooldowns.TryRemove(bare, out _);
        }

        return null;
    }

    /// <summary>
    /// Records one delivery attempt to one destination domain for a list of recipients. Neither
    /// flag means success; if both are set the permanent branch wins. Suppressions made here are
    /// persisted through the dirty flag or at once, and the breaker is evaluated last.
    /// </summary>
    public async Task RecordOutboundWireOutcomeAsync(
        string senderAddress,
        IReadOnlyList<string> recipients,
        string destinationDomain,
        int smtpCode,
        string diagnostic,
        string? messageIdHeader,
        bool isPermanentFailure,
        bool isTransientFailure,
        CancellationToken cancellationToken = default)
    {
        // Policy is read once, so a policy change mid-call does not mix settings.
        var pol = _policy;
        var now = DateTimeOffset.UtcNow;
        var senderDomain = ExtractDomain(senderAddress);
        var shouldPersist = false;

        if (!isPermanentFailure && !isTransientFailure)
        {
            // Buckets count every recipient in the list, including any that do not normalize,
            // while the loops below skip those.
            RecordBucketIncrement(b => Interlocked.Add(ref b.Delivered, recipients.Count));

            foreach (var raw in recipients)
            {
                var bare = NormalizeEmail(raw);
                if (bare.Length > 0)
                {
                    // A success breaks the run of consecutive transient failures for that
                    // recipient.
                    _consecutiveSoftBounces.TryRemove(bare, out _);
                    EnqueueWebhookIfEnabled("delivered", bare, senderAddress, destinationDomain, messageIdHeader, smtpCode, diagnostic, null);

                    // Sink addresses that simulate complaints are first counted as delivered and
                    // then as complained, as a real complaint would follow a delivery.
                    var simulated = ResolveSandboxRecipient(bare);
                    if (simulated == SandboxSinkBehavior.SyntheticFblComplaint)
                    {
                        RecordBucketIncrement(static b => Interlocked.Increment(ref b.Complained));
                        if (pol.AutoSuppressFblComplaints)
                        {
                            UpsertSuppressionInMemory(bare, "SpamComplaint", "Sandbox simulated ARF abuse feedback report", senderDomain, now, null);
                            shouldPersist = true;
                        }

                        EnqueueWebhookIfEnabled("complained", bare, senderAddress, destinationDomain, messageIdHeader, 250, "Sandbox simulated ARF abuse complaint", "SpamComplaint");
                    }
                }
            }
        }
        else if (isPermanentFailure)
        {
            RecordBucketIncrement(b => Interlocked.Add(ref b.HardBounced, recipients.Count));
            // A zero-day setting means the hard-bounce suppression never expires.
            DateTimeOffset? expires = pol.HardBounceSuppressionDays <= 0 ? null : now.AddDays(pol.HardBounceSuppressionDays);

            foreach (var raw in recipients)
            {
                var bare = NormalizeEmail(raw);
                if (bare.Length == 0)
                    continue;

                EnqueueWebhookIfEnabled("bounced", bare, senderAddress, destinationDomain, messageIdHeader, smtpCode, diagnostic, "HardBounce");

                if (pol.AutoSuppressHardBounces)
                {
                    UpsertSuppressionInMemory(bare, "HardBounce", diagnostic, senderDomain, now, expires);
                    shouldPersist = true;
                    EnqueueWebhookIfEnabled("suppressed", bare, senderAddress, destinationDomain, messageIdHeader, smtpCode, diagnostic, "HardBounce");
                }
            }
        }
        else if (isTransientFailure)
        {
            RecordBucketIncrement(b => Interlocked.Add(ref b.SoftBounced, recipients.Count));

            // The cooldown is set or overwritten before handling recipients, so each new
            // rate-limit reply extends it from now.
            if (pol.EnableAdaptiveIspBackoff && LooksLikeIspRateLimitResponse(smtpCode, diagnostic))
            {
                var bareDest = destinationDomain.Trim().ToLowerInvariant();
                var until = now.AddMinutes(pol.IspCooldownMinutes);
                // For example, a 421 at 12:00 with a 10-minute setting blocks the domain until
                // 12:10.
                _ispCooldowns[bareDest] = new IspCooldownRecord(bareDest, now, until, smtpCode, TruncateDiagnostic(diagnostic, ArfSuppressionDays));

                _eventBus.Publish(new MailServerEvent(
                    now,
                    "AdaptiveIspBackoffActivated",
                    $"Adaptive ISP Backoff activated for '{bareDest}' until {until:HH:mm:ss} UTC ({pol.IspCooldownMinutes} min): {TruncateDiagnostic(diagnostic, 140)}"));
            }

            foreach (var raw in recipients)
            {
                var bare = NormalizeEmail(raw);
                if (bare.Length == 0)
                    continue;

                EnqueueWebhookIfEnabled("deferred", bare, senderAddress, destinationDomain, messageIdHeader, smtpCode, diagnostic, "SoftBounce");

                // With threshold 5, the fifth transient failure within 7 days of the previous one
                // escalates; removing the counter then starts the next run from zero.
                var count = IncrementSoftBounce(bare, now);
                if (pol.AutoSuppressConsecutiveSoftBounces && count >= pol.SoftBounceEscalationThreshold)
                {
                    var expires = now.AddDays(pol.SoftBounceSuppressionDays);
                    var escDiag = $"Escalated after {count} consecutive soft bounces: {diagnostic}";
                    UpsertSuppressionInMemory(bare, "SoftBounceEscalated", escDiag, senderDomain, now, expires);
                    _consecutiveSoftBounces.TryRemove(bare, out _);
                    shouldPersist = true;

                    EnqueueWebhookIfEnabled("suppressed", bare, senderAddress, destinationDomain, messageIdHeader, smtpCode, escDiag, "SoftBounceEscalated");
                }
            }
        }

        if (shouldPersist)
        {
            // Hot path: avoid synchronous disk + cluster I/O on every bounce. The background
            // flush loop persists + broadcasts once at most every few seconds.
            if (_bgSuppressionFlushTask is not null)
            {
                // Only the flag is set; the background loop writes within about 3 seconds.
                _suppressionsDirty = true;
            }
            else
            {
                // Without a running background loop, for example before StartAsync, the save
                // happens here under the lock.
                await _saveLock.WaitAsync(cancellationToken).ConfigureAwait(false);
                try { await SaveAndBroadcastSuppressionsAsync(cancellationToken).ConfigureAwait(false); }
                finally { _saveLock.Release(); }
            }
        }

        // Evaluated after every outcome, including successes, since a growing sample can change
        // the rates either way.
        await EvaluateAndTripCircuitBreakerIfNeededAsync(now, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Inbound ARF trap routing. MUST be invoked only after SPF/DKIM/DMARC verification passed
    /// and the reporter domain was proven authenticated — otherwise an attacker can spoof a
    /// recipient's abuse report and suppress arbitrary targets.
    /// </summary>
    public static string? VerifiedArfReporterDomain(MimeMessage report, string authServId)
    {
        // Takes the first From mailbox domain, trims it, removes a trailing dot and lowercases it;
        // only Authentication-Results stamped under authServId count, and they must authenticate
        // that exact domain, otherwise null.
        var reporterDomain = report.From.Mailboxes.FirstOrDefault()?.Domain?.Trim().TrimEnd('.').ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(reporterDomain))
            return null;

        var results = AuthenticationResultsReader.FindOwn(report.Headers, authServId);
        if (results is null || !results.FromDomainAuthenticated(reporterDomain))
            return null;

        return reporterDomain;
    }

    /// <inheritdoc />
    public async Task InspectInboundFeedbackReportIfEnabledAsync(string recipientMailboxAddress, ReadOnlyMemory<byte> rawMimeBytes, CancellationToken cancellationToken = default)
    {
        // Handles a received message as a possible complaint report only when complaint
        // suppression is enabled; each step below returns quietly when its test fails.
        var pol = _policy;
        if (!pol.AutoSuppressFblComplaints || rawMimeBytes.Length == 0)
            return;

        var recipient = (recipientMailboxAddress ?? string.Empty).Trim().ToLowerInvariant();
        // Lowercased once above, so ordinal prefix tests match any casing of these role mailboxes.
        var routeHit = recipient.StartsWith("abuse@", StringComparison.Ordinal) ||
                       recipient.StartsWith("postmaster@", StringComparison.Ordinal) ||
                       recipient.StartsWith("fbl@", StringComparison.Ordinal) ||
                       recipient.StartsWith("complaints@", StringComparison.Ordinal);

        // Messages to other mailboxes are parsed only when their header block mentions
        // feedback-report, keeping full MIME parsing off ordinary mail.
        if (!routeHit && !HeaderContainsFeedbackReport(rawMimeBytes.Span))
            return;

        try
        {
            // Wraps the existing array without copying when the memory is array-backed; otherwise
            // copies once.
            using var stream = MemoryMarshal.TryGetArray(rawMimeBytes, out var segment) && segment.Array is not null
                ? new MemoryStream(segment.Array, segment.Offset, segment.Count, writable: false)
                : new MemoryStream(rawMimeBytes.ToArray(), writable: false);

            var parsed = await MimeMessage.LoadAsync(stream, cancellationToken).ConfigureAwait(false);

            // Accepts either a top-level multipart/report with report-type=feedback-report or any
            // body part of type message/feedback-report.
            var isReport = string.Equals(parsed.Body?.ContentType?.MediaType, "multipart", StringComparison.OrdinalIgnoreCase) &&
                           string.Equals(parsed.Body?.ContentType?.MediaSubtype, "report", StringComparison.OrdinalIgnoreCase) &&
                           string.Equals(parsed.Body?.ContentType?.Parameters["report-type"], "feedback-report", StringComparison.OrdinalIgnoreCase);

            // With a matching top-level type but no such part, the loop below finds nothing and
            // the embedded message's To is used instead.
            var parts = parsed.BodyParts.Where(bp => bp.ContentType.IsMimeType("message", "feedback-report")).ToArray();
            if (!isReport && parts.Length == 0)
                return;

            var feedbackType = "abuse";
            string? originalRecipient = null;
            string? domain = null;

            // Each part is read as "Key: Value" lines; the last Feedback-Type wins, while the
            // first Original-Rcpt-To or Removal-Recipient and the first Reported-Domain win.
            foreach (var part in parts)
            {
                using var internalStream = new MemoryStream();
                if (part is MimePart mimePart && mimePart.Content is not null)
                    await mimePart.Content.DecodeToAsync(internalStream, cancellationToken).ConfigureAwait(false);
                else
                    await part.WriteToAsync(internalStream, cancellationToken).ConfigureAwait(false);

                var raw = Encoding.UTF8.GetString(internalStream.ToArray());
                // Splitting on LF and trimming each line also handles CRLF endings.
                foreach (var line in raw.Split('\n'))
                {
                    var trimmed = line.Trim();
                    var split = trimmed.IndexOf(':');
                    if (split <= 0)
                        continue;

                    var key = trimmed[..split].Trim();
                    var val = trimmed[(split + 1)..].Trim();

                    if (key.Equals("Feedback-Type", StringComparison.OrdinalIgnoreCase) && val.Length > 0)
                        feedbackType = val.ToLowerInvariant();
                    else if ((key.Equals("Original-Rcpt-To", StringComparison.OrdinalIgnoreCase) ||
                              key.Equals("Removal-Recipient", StringComparison.OrdinalIgnoreCase)) &&
                             val.Length > 0 &&
                             originalRecipient is null)
                    {
                        originalRecipient = NormalizeEmail(val);
                    }
                    else if (key.Equals("Reported-Domain", StringComparison.OrdinalIgnoreCase) && val.Length > 0 && domain is null)
                    {
                        domain = val.ToLowerInvariant();
                    }
                }
            }

            if (string.IsNullOrEmpty(originalRecipient))
            {
                // Fallback: the first To of the first attached message part.
                var msgPart = parsed.BodyParts.OfType<MessagePart>().FirstOrDefault()?.Message;
                var addr = msgPart?.To.Mailboxes.FirstOrDefault();
                if (addr is not null)
                    originalRecipient = NormalizeEmail(addr.Address);
            }

            if (string.IsNullOrEmpty(originalRecipient))
                return;

            // A missing Feedback-Type defaults to "abuse"; other types such as "not-spam" are
            // ignored.
            if (feedbackType != "abuse" && feedbackType != "fraud" && feedbackType != "other")
                return;

            // The authentication identifier is the SMTP server host name, so only results this
            // server added are trusted.
            var reporterDomain = VerifiedArfReporterDomain(parsed, _smtpOpts.Value.ServerHostName);
            if (reporterDomain is null)
            {
                _logger.LogInformation(
                    "Ignored unauthenticated ARF feedback report for <{Complainant}> received via <{Rcpt}>.",
                    originalRecipient, recipient);
                return;
            }

            var now = DateTimeOffset.UtcNow;
            // An active suppression of any reason is left as is: no overwrite, no counter, no
            // webhook.
            if (_suppressions.TryGetValue(originalRecipient, out var existing) &&
                (existing.ExpiresAtUtc is null || existing.ExpiresAtUtc.Value > now))
            {
                return;
            }

            var diag = $"Inbound ARF (RFC 5965) {feedbackType} report from {reporterDomain} received via <{recipient}>";
            // The report's Reported-Domain is preferred; otherwise the domain of the mailbox that
            // received the report.
            var senderDomain = domain ?? ExtractDomain(recipient);

            await _saveLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Complaint suppressions expire after ArfSuppressionDays, 180 days from now.
                UpsertSuppressionInMemory(originalRecipient, "SpamComplaint", diag, senderDomain, now, now.AddDays(ArfSuppressionDays));
                await SaveAndBroadcastSuppressionsAsync(cancellationToken).ConfigureAwait(false);
            }
            finally { _saveLock.Release(); }

            RecordBucketIncrement(static b => Interlocked.Increment(ref b.Complained));
            _eventBus.Publish(new MailServerEvent(now, "ArfComplaintSuppressed",
                $"ARF Feedback-Loop ({feedbackType}): automatically suppressed <{originalRecipient}>."));

            EnqueueWebhookIfEnabled("complained", originalRecipient, $"@{senderDomain}", ExtractDomain(originalRecipient), parsed.MessageId, 250, diag, "SpamComplaint");
            await EvaluateAndTripCircuitBreakerIfNeededAsync(now, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any parse or processing error is logged at debug level and the message is left
            // alone.
            _logger.LogDebug(ex, "Could not parse inbound ARF feedback-report candidate.");
        }
    }

    /// <summary>
    /// Checks the rolling stats against the limits and, if exceeded, writes a tripped policy and
    /// announces it once.
    /// </summary>
    private async Task EvaluateAndTripCircuitBreakerIfNeededAsync(DateTimeOffset now, CancellationToken ct)
    {
        var pol = _policy;
        // Fast exit without the lock; the same test repeats under the lock because two outcomes
        // can pass this line together.
        if (!pol.EnableBounceCircuitBreaker || pol.CircuitBreakerTripped)
            return;

        var stats = ComputeRolling24hStats(now);
        // Sample size is delivered plus hard plus soft bounces; complaints are not part of it.
        if (stats.SampleSize < pol.CircuitBreakerMinSample)
            return;

        string? tripReason = null;
        // Hard bounces are checked first: with minimum sample 50, 200 attempts and 12 hard bounces
        // give 6.00%, above a 5% limit, so the breaker trips even if complaints are also high.
        if (stats.HardBounceRatePercent > pol.MaxHardBouncePercent)
        {
            tripReason = $"24h Hard-Bounce-Rate ({stats.HardBounceRatePercent:F2}%, {stats.HardBounced}/{stats.SampleSize}) hat das Schutzlimit von {pol.MaxHardBouncePercent:F2}% überschritten.";
        }
        else if (stats.ComplaintRatePercent > pol.MaxComplaintPercent)
        {
            tripReason = $"24h Spam-Beschwerderate ({stats.ComplaintRatePercent:F2}%, {stats.Complained}/{stats.SampleSize}) hat das Schutzlimit von {pol.MaxComplaintPercent:F2}% überschritten.";
        }

        if (tripReason is null)
            return;

        await _saveLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var p = _policy;
            // Only the caller that finds the breaker still untripped writes it; the return inside
            // the try also skips the event and webhook below.
            if (!p.EnableBounceCircuitBreaker || p.CircuitBreakerTripped)
                return;

            var updated = new PolicyState
            {
                EnableSuppressionPreCheck = p.EnableSuppressionPreCheck,
                EnforceSuppressionOnSmtpRelay = p.EnforceSuppressionOnSmtpRelay,
                AllSuppressedBehavior = p.AllSuppressedBehavior,
                AutoSuppressHardBounces = p.AutoSuppressHardBounces,
                HardBounceSuppressionDays = p.HardBounceSuppressionDays,
                AutoSuppressConsecutiveSoftBounces = p.AutoSuppressConsecutiveSoftBounces,
                SoftBounceEscalationThreshold = p.SoftBounceEscalationThreshold,
                SoftBounceSuppressionDays = p.SoftBounceSuppressionDays,
                AutoSuppressFblComplaints = p.AutoSuppressFblComplaints,
                EnableOneClickUnsubscribe = p.EnableOneClickUnsubscribe,
                OneClickUnsubscribeCategories = p.OneClickUnsubscribeCategories,
                PublicBaseUrl = p.PublicBaseUrl,
                UnsubscribeHmacSecretHex = p.UnsubscribeHmacSecretHex,
                EnableBounceCircuitBreaker = p.EnableBounceCircuitBreaker,
                CircuitBreakerMinSample = p.CircuitBreakerMinSample,
                MaxHardBouncePercent = p.MaxHardBouncePercent,
                MaxComplaintPercent = p.MaxComplaintPercent,
                AllowCriticalWhenTripped = p.AllowCriticalWhenTripped,
                EnableAdaptiveIspBackoff = p.EnableAdaptiveIspBackoff,
                IspCooldownMinutes = p.IspCooldownMinutes,
                RequireDkimConfiguredForApiSend = p.RequireDkimConfiguredForApiSend,
                EnableSandboxSinkDomain = p.EnableSandboxSinkDomain,
                SandboxSinkDomain = p.SandboxSinkDomain,
                WebhookEnabled = p.WebhookEnabled,
                WebhookUrl = p.WebhookUrl,
                WebhookSecret = p.WebhookSecret,
                AllowInternalWebhookUrls = p.AllowInternalWebhookUrls,
                CircuitBreakerTripped = true,
                CircuitBreakerReason = tripReason,
                CircuitBreakerTrippedAtUtc = now,
                UpdatedAtUtc = now
            };
            await SaveAndBroadcastPolicyAsync(updated, ct).ConfigureAwait(false);
        }
        finally { _saveLock.Release(); }

        // The event and webhook go out after the lock is released, only from the call that tripped
        // it.
        _eventBus.Publish(new MailServerEvent(now, "ReputationCircuitBreakerTripped", tripReason));
        EnqueueWebhookIfEnabled("circuit_breaker", "server", _smtpOpts.Value.ServerHostName, null, null, 429, tripReason, "CircuitBreakerTripped");
    }

    public async Task<OutboundDnsblCheckResponseDto> CheckOutboundIpDnsblAsync(string? ipOrHostOverride = null, CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        // Target order: explicit override, then configured outbound bind address, then the SMTP
        // host name.
        var target = !string.IsNullOrWhiteSpace(ipOrHostOverride)
            ? ipOrHostOverride.Trim()
            : !string.IsNullOrWhiteSpace(_smtpOpts.Value.OutboundBindAddress)
                ? _smtpOpts.Value.OutboundBindAddress!.Trim()
                : (_smtpOpts.Value.ServerHostName ?? string.Empty).Trim();

        IPAddress? resolvedIpv4 = null;
        var resolvedFrom = target;

        // Only IPv4 literals are used directly; any other text is looked up as a host name.
        if (IPAddress.TryParse(target, out var parsed) && parsed.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            resolvedIpv4 = parsed;
        }
        else if (!string.IsNullOrWhiteSpace(target))
        {
            try
            {
                // Lookup errors are swallowed, so an unresolvable host ends in the
                // ArgumentException below.
                var dns = await _dns.QueryAsync(target, QueryType.A, QueryClass.IN, ct).ConfigureAwait(false);
                resolvedIpv4 = dns.Answers.ARecords().FirstOrDefault()?.Address;
            }
            catch { }
        }

        if (resolvedIpv4 is null)
            throw new ArgumentException("Bitte eine öffentliche IPv4-Adresse oder einen auflösbaren Mail-Hostnamen eingeben (z. B. 203.0.113.10 oder mail.firma.de).");

        var octets = resolvedIpv4.GetAddressBytes();
        var reversedIp = $"{octets[3]}.{octets[2]}.{octets[1]}.{octets[0]}";

        // One query per zone, all started at once; any exception in a zone, not only timeouts,
        // reports that zone as "Timeout".
        var parallelChecks = StandardDnsblZones.Select(async z =>
        {
            var sw = Stopwatch.StartNew();
            var qname = reversedIp + "." + z.ZoneSuffix;
            try
            {
                var resp = await _dns.QueryAsync(qname, QueryType.A, QueryClass.IN, ct).ConfigureAwait(false);
                sw.Stop();
                var addrs = resp.Answers.ARecords().Select(r => r.Address.ToString()).ToArray();
                if (addrs.Length == 0)
                    return new DnsblZoneCheckDto(z.ZoneSuffix, z.ProviderName, "Clean", Array.Empty<string>(), null, Math.Max(1, (int)sw.ElapsedMilliseconds));

                // Answers all in 127.255.255.x are treated as a notice about the resolver being
                // refused, not as a listing of the address.
                var allResolverNotice = addrs.All(a => a.StartsWith("127.255.255.", StringComparison.Ordinal));
                string? txtReason = null;
                try
                {
                    // TXT text is best effort; a failure leaves the reason null without changing
                    // the status.
                    var txt = await _dns.QueryAsync(qname, QueryType.TXT, QueryClass.IN, ct).ConfigureAwait(false);
                    txtReason = string.Join(" ", txt.Answers.TxtRecords().SelectMany(t => t.Text)).Trim();
                }
                catch { }

                if (allResolverNotice)
                    return new DnsblZoneCheckDto(z.ZoneSuffix, z.ProviderName, "ResolverBlocked", addrs, string.IsNullOrWhiteSpace(txtReason) ? "Offener DNS-Resolver wird vom RBL-Anbieter gedrosselt (kein IP-Listing)." : txtReason, Math.Max(1, (int)sw.ElapsedMilliseconds));

                return new DnsblZoneCheckDto(z.ZoneSuffix, z.ProviderName, "Listed", addrs, txtReason, Math.Max(1, (int)sw.ElapsedMilliseconds));
            }
            catch (Exception ex)
            {
                sw.Stop();
                return new DnsblZoneCheckDto(z.ZoneSuffix, z.ProviderName, "Timeout", Array.Empty<string>(), ex.Message, Math.Max(1, (int)sw.ElapsedMilliseconds));
            }
        });

        var results = await Task.WhenAll(parallelChecks).ConfigureAwait(false);
        // Only "Listed" counts toward the summary; "ResolverBlocked" and "Timeout" leave it
        // "Clean".
        var listedCount = results.Count(r => r.Status == "Listed");
        var summary = listedCount == 0 ? "Clean" : "Listed";

        return new OutboundDnsblCheckResponseDto(now, resolvedIpv4.ToString(), resolvedFrom, listedCount, summary, results);
    }

    /// <summary>
    /// Sends one test payload right away, skipping the channel and the WebhookEnabled flag; only a
    /// stored URL is required, and the attempt is recorded like any other.
    /// </summary>
    public async Task<WebhookDeliveryAttemptDto> SendTestWebhookAsync(CancellationToken ct = default)
    {
        var pol = _policy;
        if (string.IsNullOrWhiteSpace(pol.WebhookUrl))
            throw new ArgumentException("Bitte zuerst eine Webhook-URL hinterlegen und speichern.");

        var testPayload = new ReputationWebhookPayloadDto(
            Guid.CreateVersion7(),
            "test_ping",
            DateTimeOffset.UtcNow,
            "test-recipient@sink.evribex.local",
            "noreply@" + (_smtpOpts.Value.ServerHostName ?? "evribex.local"),
            "sink.evribex.local",
            $"<test-{Guid.NewGuid():N}@evribex.local>",
            250,
            "250 2.0.0 Reputation Shield Webhook Test Ping",
            "ManualTest");

        var attempt = await DeliverWebhookHttpAsync(testPayload, pol, ct).ConfigureAwait(false);
        return attempt;
    }

    #endregion

    #region Webhook Worker & Helpers

    private void EnqueueWebhookIfEnabled(string eventType, string recipient, string sender, string destinationDomain, string? messageId, int? smtpCode, string diagnostic, string? reason)
    {
        // Events raised while webhooks are off or without a URL are dropped, not kept for later.
        var pol = _policy;
        if (!pol.WebhookEnabled || string.IsNullOrWhiteSpace(pol.WebhookUrl))
            return;

        // Diagnostics are cut to 300 characters; on a full channel the oldest queued event is
        // discarded to make room.
        _webhookChannel.Writer.TryWrite(new ReputationWebhookPayloadDto(
            Guid.CreateVersion7(),
            eventType,
            DateTimeOffset.UtcNow,
            recipient,
            sender,
            destinationDomain,
            messageId,
            smtpCode,
            TruncateDiagnostic(diagnostic ?? string.Empty, 300),
            reason));
    }

    private async Task PumpWebhooksAsync(CancellationToken ct)
    {
        // Reads payloads one at a time, so deliveries are sequential and in queue order; each
        // payload is tried once with no retry.
        await foreach (var payload in _webhookChannel.Reader.ReadAllAsync(ct).ConfigureAwait(false))
        {
            try
            {
                // Policy is read again for each payload, so disabling webhooks stops queued events
                // and a changed URL or secret applies to events queued earlier.
                var pol = _policy;
                if (!pol.WebhookEnabled || string.IsNullOrWhiteSpace(pol.WebhookUrl))
                    continue;

                // DeliverWebhookHttpAsync turns its own failures into recorded attempts, so only
                // cancellation or unexpected errors reach the catches.
                await DeliverWebhookHttpAsync(payload, pol, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Reputation webhook dispatch error.");
            }
        }
    }

    /// <summary>
    /// Validates the URL, optionally rejects internal targets, signs the body and sends it with a
    /// 6-second limit; every outcome, including rejection, is recorded and returned.
    /// </summary>
    private async Task<WebhookDeliveryAttemptDto> DeliverWebhookHttpAsync(ReputationWebhookPayloadDto payload, PolicyState policy, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var targetUrl = policy.WebhookUrl;

        if (!Uri.TryCreate(targetUrl, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            var malformed = new WebhookDeliveryAttemptDto(DateTimeOffset.UtcNow, payload.EventType, payload.Recipient, targetUrl, false, null, 0, "Invalid webhook URL");
            RecordWebhookAttempt(malformed);
            return malformed;
        }

        // Outbound mail servers must not implicitly push telemetry to loopback / LAN APIs
        // when "internal webhooks" is disabled.
        var blockInternal = !policy.AllowInternalWebhookUrls;
        // The host is resolved here before sending; the external client's own handler applies its
        // policy again when connecting.
        if (blockInternal && await IsBlockedInternalHostAsync(uri.Host, ct).ConfigureAwait(false))
        {
            var blocked = new WebhookDeliveryAttemptDto(DateTimeOffset.UtcNow, payload.EventType, payload.Recipient, targetUrl, false, null, 0, "Blocked internal/loopback webhook target (enable AllowInternalWebhookUrls for LAN/Dev endpoints).");
            RecordWebhookAttempt(blocked);
            return blocked;
        }

        var jsonBytes = JsonSerializer.SerializeToUtf8Bytes(payload, WebhookJsonOpts);
        // The key is the UTF-8 text of the secret; receivers compute HMAC-SHA256 over the raw body
        // with that key and compare the hex result with the value after "sha256=".
        var secretBytes = Encoding.UTF8.GetBytes(policy.WebhookSecret ?? string.Empty);
        var signatureHex = Convert.ToHexStringLower(HMACSHA256.HashData(secretBytes, jsonBytes));

        using var httpReq = new HttpRequestMessage(HttpMethod.Post, uri);
        httpReq.Content = new ByteArrayContent(jsonBytes);
        httpReq.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        httpReq.Headers.TryAddWithoutValidation("X-Evribex-Event", payload.EventType);
        httpReq.Headers.TryAddWithoutValidation("X-Evribex-Signature", "sha256=" + signatureHex);
        httpReq.Headers.TryAddWithoutValidation("User-Agent", "Evribex-ReputationShield/1.0");

        // Per-attempt timeouts via linked token only. Do not mutate Timeout per request (would
        // mutate the shared singleton clients / break parallel dispatch).
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The limit covers the whole exchange, and cancelling the pump's token also cancels this
        // request through the link.
        linkedCts.CancelAfter(TimeSpan.FromSeconds(6));

        try
        {
            // The client choice follows the same policy flag as the internal-host check above.
            var client = policy.AllowInternalWebhookUrls
                ? InternalAllowedWebhookHttpClient.Value
                : ExternalWebhookHttpClient.Value;

            // Only the status code is used; the response body is not read.
            using var resp = await client.SendAsync(httpReq, linkedCts.Token).ConfigureAwait(false);
            sw.Stop();
            var attempt = new WebhookDeliveryAttemptDto(DateTimeOffset.UtcNow, payload.EventType, payload.Recipient, targetUrl, resp.IsSuccessStatusCode, (int)resp.StatusCode, Math.Max(1, (int)sw.ElapsedMilliseconds), resp.IsSuccessStatusCode ? null : $"HTTP {(int)resp.StatusCode}");
            RecordWebhookAttempt(attempt);
            return attempt;
        }
        catch (Exception ex)
        {
            sw.Stop();
            var failed = new WebhookDeliveryAttemptDto(DateTimeOffset.UtcNow, payload.EventType, payload.Recipient, targetUrl, false, null, Math.Max(1, (int)sw.ElapsedMilliseconds), ex.Message);
            RecordWebhookAttempt(failed);
            return failed;
        }
    }

    private void RecordWebhookAttempt(WebhookDeliveryAttemptDto attempt)
    {
        _recentWebhooks.Enqueue(attempt);
        // Trimming starts once more than 30 attempts are held and removes the oldest down to 25,
        // so the queue holds 25 to 30 entries and the snapshot shows 20.
        if (Interlocked.Increment(ref _recentWebhookCount) > 30)
        {
            while (_recentWebhookCount > 25 && _recentWebhooks.TryDequeue(out _))
                Interlocked.Decrement(ref _recentWebhookCount);
        }
    }

    private static async Task<bool> IsBlockedInternalHostAsync(string host, CancellationToken ct)
    {
        // Host names "localhost" and anything ending in ".local" are blocked without a lookup.
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || host.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
            return true;

        if (IPAddress.TryParse(host, out var ip))
            return IsPrivateOrLoopbackIp(ip);

        try
        {
            // Blocked if the name resolves to no address or to any private or loopback address
            // among several.
            var addrs = await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
            return addrs.Length == 0 || addrs.Any(IsPrivateOrLoopbackIp);
        }
        catch
        {
            // A failed lookup also counts as blocked, so unknown hosts are not contacted.
            return true;
        }
    }

    /// <summary>
    /// Webhook SSRF guard — delegates to the shared <see cref="WebhookService.IsPrivate"/>
    /// classifier so both webhook paths block the exact same set of internal ranges
    /// (incl. <c>0.0.0.0/8</c>, carrier-grade NAT and the IPv6 special ranges).
    /// </summary>
    public static bool IsPrivateOrLoopbackIp(IPAddress ip) => WebhookService.IsPrivate(ip);

    /// <summary>
    /// Creates an entry or overwrites reason, diagnostic (cut to 260 characters), expiry and
    /// creation time of an existing one; the sender domain is kept when the new one is null and the
    /// hit count is always kept.
    /// </summary>
    private void UpsertSuppressionInMemory(string normalizedEmail, string reason, string diagnostic, string? senderDomain, DateTimeOffset now, DateTimeOffset? expiresAtUtc)
    {
        _suppressions.AddOrUpdate(normalizedEmail,
            _ => new MutableSuppressionEntry
            {
                Email = normalizedEmail,
                Reason = reason,
                Diagnostic = TruncateDiagnostic(diagnostic, 260),
                SenderDomain = senderDomain,
                CreatedAtUtc = now,
                ExpiresAtUtc = expiresAtUtc
            },
            (_, existing) =>
            {
                existing.Reason = reason;
                existing.Diagnostic = TruncateDiagnostic(diagnostic, 260);
                existing.SenderDomain = senderDomain ?? existing.SenderDomain;
                // Resetting the creation time moves the entry to the top of listings and marks it
                // unflushed for KeepUnflushed.
                existing.CreatedAtUtc = now;
                existing.ExpiresAtUtc = expiresAtUtc;
                return existing;
            });
    }

    private void SweepExpiredInMemory(DateTimeOffset now)
    {
        // Enumeration of a concurrent dictionary tolerates the removals made inside the loop.
        foreach (var kvp in _suppressions)
        {
            if (kvp.Value.ExpiresAtUtc.HasValue && kvp.Value.ExpiresAtUtc.Value <= now)
                _suppressions.TryRemove(kvp.Key, out _);
        }
    }

    private void RecordBucketIncrement(Action<HourlyTelemetryBucket> mutator)
    {
        // For example Unix seconds 1,728,000,000 divided by 3600 gives hour 480,000.
        var hourEpoch = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 3600L;
        var bucket = _hourlyBuckets.GetOrAdd(hourEpoch, h => new HourlyTelemetryBucket { HourEpoch = h });
        mutator(bucket);

        // Pruning starts only beyond 48 buckets and then drops buckets more than 30 hours before
        // the current one: at hour 480,000 keys below 479,970 go.
        if (_hourlyBuckets.Count > 48)
        {
            var staleAfterEpoch = hourEpoch - 30;
            foreach (var kvp in _hourlyBuckets)
            {
                if (kvp.Key < staleAfterEpoch)
                    _hourlyBuckets.TryRemove(kvp.Key, out _);
            }
        }
    }

    /// <summary>
    /// Sums the current hour's bucket and the 23 before it, so the window spans 23 to 24 hours
    /// depending on the minute.
    /// </summary>
    private ReputationRollingStatsDto ComputeRolling24hStats(DateTimeOffset now)
    {
        var currentEpoch = now.ToUnixTimeSeconds() / 3600L;
        // Buckets outside the range, including any from the future, are skipped.
        var startEpoch = currentEpoch - 23L;

        long totalDelivered = 0, totalHardBounced = 0, totalSoftBounced = 0, totalComplained = 0, totalUnsubscribed = 0, totalPreSend = 0;
        foreach (var kvp in _hourlyBuckets)
        {
            if (kvp.Key < startEpoch || kvp.Key > currentEpoch)
                continue;
            var b = kvp.Value;
            totalDelivered += Volatile.Read(ref b.Delivered);
            totalHardBounced += Volatile.Read(ref b.HardBounced);
            totalSoftBounced += Volatile.Read(ref b.SoftBounced);
            totalComplained += Volatile.Read(ref b.Complained);
            totalUnsubscribed += Volatile.Read(ref b.Unsubscribed);
            totalPreSend += Volatile.Read(ref b.SuppressedPreSend);
        }

        // Example: 950 delivered, 30 hard, 20 soft give a sample of 1,000, a hard-bounce rate of
        // 3.00% and, with 2 complaints, a complaint rate of 0.200%.
        var sampleSize = totalDelivered + totalHardBounced + totalSoftBounced;
        var hardBounceRate = sampleSize > 0 ? Math.Round((double)totalHardBounced * 100.0 / sampleSize, 2) : 0;
        var complaintRate = sampleSize > 0 ? Math.Round((double)totalComplained * 100.0 / sampleSize, 3) : 0;

        return new ReputationRollingStatsDto(totalDelivered, totalHardBounced, totalSoftBounced, totalComplained, totalUnsubscribed, totalPreSend, sampleSize, hardBounceRate, complaintRate);
    }

    private static bool LooksLikeIspRateLimitResponse(int smtpCode, string diagnostic)
    {
        // Every 421 counts as a rate limit, whatever the text.
        if (smtpCode == 421)
            return true;
        // Only 450, 451 and 452 are checked further, and only when their reply text contains one
        // of the phrases below.
        if (smtpCode != 450 && smtpCode != 451 && smtpCode != 452)
            return false;
        if (string.IsNullOrWhiteSpace(diagnostic))
            return false;

        var d = diagnostic.ToLowerInvariant();
        // Matches enhanced status codes 4.7.0, 4.7.28 and 4.7.650 and common throttling phrases,
        // compared in lowercase.
        return d.Contains("4.7.0") || d.Contains("4.7.28") || d.Contains("4.7.650") ||
               d.Contains("rate") || d.Contains("throttl") || d.Contains("too many") ||
               d.Contains("try again later") || d.Contains("temporarily deferred") ||
               d.Contains("[ts01]") || d.Contains("[ts02]");
    }

    private static string NormalizeReason(string? raw)
    {
        // Maps input to the five known reasons ignoring case; anything else, including blank,
        // becomes "Manual".
        if (string.IsNullOrWhiteSpace(raw))
            return "Manual";
        var t = raw.Trim();
        if (t.Equals("HardBounce", StringComparison.OrdinalIgnoreCase))
            return "HardBounce";
        if (t.Equals("SoftBounceEscalated", StringComparison.OrdinalIgnoreCase))
            return "SoftBounceEscalated";
        if (t.Equals("SpamComplaint", StringComparison.OrdinalIgnoreCase))
            return "SpamComplaint";
        if (t.Equals("Unsubscribed", StringComparison.OrdinalIgnoreCase))
            return "Unsubscribed";
        return "Manual";
    }

    private static string NormalizeEmail(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return string.Empty;

        // The whole address, local part included, is lowercased, so addresses differing only in
        // case share one entry.
        var bare = MailDeliveryPipeline.ExtractBareEmail(raw).Trim().ToLowerInvariant();
        var at = bare.LastIndexOf('@');
        // Returns empty when there is no '@' or it is the first or last character: "user@" and
        // "@example.com" both become empty.
        if (at <= 0 || at >= bare.Length - 1)
            return string.Empty;
        return bare;
    }

    private static string ExtractDomain(string rawEmail)
    {
        // Returns the lowercase part after the last '@', or empty when the address does not
        // normalize.
        var bare = NormalizeEmail(rawEmail);
        var at = bare.LastIndexOf('@');
        if (at <= 0 || at >= bare.Length - 1)
            return string.Empty;
        return bare[(at + 1)..];
    }

    /// <summary>
    /// Cuts to at most maxLen characters and leaves shorter text unchanged.
    /// </summary>
    private static string TruncateDiagnostic(string text, int maxLen) => text.Length > maxLen ? text[..maxLen] : text;

    private int IncrementSoftBounce(string bare, DateTimeOffset now)
    {
        // Starts at 1 for a new recipient or after 7 quiet days, otherwise adds 1 up to a ceiling
        // of 1000, and stamps the current time.
        var count = _consecutiveSoftBounces.AddOrUpdate(
            bare,
            _ => new SoftBounceCounter(1, now),
            (_, prev) => (now - prev.LastSeenUtc) > SoftBounceEntryTtl
                ? new SoftBounceCounter(1, now)
                : new SoftBounceCounter(Math.Min(prev.Count + 1, 1000), now)).Count;

        // Opportunistically cap memory growth on long-tail recipient volume.
        if (_consecutiveSoftBounces.Count > MaxConsecutiveSoftBounceEntries)
        {
            // First pass removes counters not seen for 7 days.
            var cutoff = now - SoftBounceEntryTtl;
            foreach (var kvp in _consecutiveSoftBounces)
            {
                var val = kvp.Value;
                if (val.LastSeenUtc < cutoff)
                    _consecutiveSoftBounces.TryRemove(kvp.Key, out _);
            }

            if (_consecutiveSoftBounces.Count > MaxConsecutiveSoftBounceEntries)
            {
                // If still too many, the least recently seen are removed with 2,500 extra as
                // headroom: at 50,010 entries, 2,510 go and 47,500 stay.
                var overflow = _consecutiveSoftBounces.Count - MaxConsecutiveSoftBounceEntries + 2500;
                foreach (var kvp in _consecutiveSoftBounces.OrderBy(x => x.Value.LastSeenUtc).Take(overflow))
                    _consecutiveSoftBounces.TryRemove(kvp.Key, out _);
            }
        }

        return count;
    }

    /// <summary>
    /// Scans a bounded prefix of headers for Content-Type: message/feedback-report.
    /// Hot-path friendly ASCII scan — avoids loading full MIME for every deferred DSN.
    /// </summary>
    public static bool HeaderContainsFeedbackReport(ReadOnlySpan<byte> rawMime)
    {
        // Matches "feedback-report" ignoring ASCII case anywhere in the header block within the
        // first 32 KB, not only in a Content-Type value.
        var token = "feedback-report"u8;
        if (rawMime.Length < token.Length)
            return false;

        var windowLen = Math.Min(rawMime.Length, MaxFblHeaderScanBytes);
        var window = rawMime.Slice(0, windowLen);

        // The header block ends at the first blank line, CRLF or bare LF style, whichever comes
        // first.
        var headerEnd = window.IndexOf("\r\n\r\n"u8);
        var lfEnd = window.IndexOf("\n\n"u8);
        var cut = windowLen;
        if (headerEnd >= 0) cut = Math.Min(cut, headerEnd);
        if (lfEnd >= 0) cut = Math.Min(cut, lfEnd);
        var header = window.Slice(0, cut);

        var scan = header;
        while (scan.Length >= token.Length)
        {
            // Jumps to each possible 'f' and compares the remaining 14 bytes from there.
            var start = scan.IndexOfAny((byte)'f', (byte)'F');
            if (start < 0 || scan.Length - start < token.Length)
                return false;

            var match = true;
            for (var i = 1; i < token.Length; i++)
            {
                var b = scan[start + i];
                // Upper-case ASCII letters are folded to lower case by adding 32 before comparing.
                if (b is >= (byte)'A' and <= (byte)'Z')
                    b = (byte)(b + 32);
                if (b != token[i])
                {
                    match = false;
                    break;
                }
            }

            if (match)
                return true;

            // Restarts one byte past the failed candidate, so overlapping matches are still found.
            scan = scan.Slice(start + 1);
        }

        return false;
    }

    private static string Base64UrlEncode(ReadOnlySpan<byte> bytes)
    {
        // URL-safe base64 without padding, so tokens can sit in a URL path unescaped.
        return Convert.ToBase64String(bytes, Base64FormattingOptions.None)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    private static byte[] Base64UrlDecode(string input)
    {
        var s = input.Replace('-', '+').Replace('_', '/');
        // Padding is restored from the length: remainder 2 adds "==", 3 adds "=", 0 adds nothing,
        // and remainder 1 is left invalid so Convert.FromBase64String throws FormatException.
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }

        return Convert.FromBase64String(s);
    }

    #endregion
}
