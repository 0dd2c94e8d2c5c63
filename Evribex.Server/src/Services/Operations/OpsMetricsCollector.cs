/*
 * Turns mail-trace and login events into throughput counters and samples server health gauges on a
 * timer. It keeps a per-minute history in memory, optionally saved to a JSON file, and exposes the
 * same numbers three ways: live lookups, OpenTelemetry observable instruments, and Prometheus
 * text. Events arrive through PumpEventsAsync into RecordEvent and Count. ExecuteAsync calls
 * SampleAsync every 10 seconds to fill the gauges. Both paths call RollMinute, which seals the
 * finished minute's counts and gauge values into the history list. Static instrument callbacks
 * read whichever instance was constructed last.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Npgsql;
using Evribex.Core.Abstractions;
using Evribex.Core.Diagnostics;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Smtp.Filters;
using Evribex.Server.Diagnostics;
using Evribex.Storage;

namespace Evribex.Server.Services.Operations;

/// <summary>
/// Collects the module's operational signals: counters fed in real time from the
/// message-trace and login event stream, gauges sampled by a background loop
/// (queue / disk / CPU / certificates / cluster / database), and a per-minute
/// history. Counters and gauges are also registered as OpenTelemetry instruments
/// and can be written in the Prometheus text format.
/// </summary>
public sealed class OpsMetricsCollector : BackgroundService
{
    /// <summary>
    /// Also caps the length of the history list. RollMinute drops the oldest points beyond this
    /// count, and History clamps its window to it.
    /// </summary>
    public const int HistoryMinutes = 1440; // 24 h of per-minute samples

    /// <summary>
    /// Source of the trace and login events that PumpEventsAsync subscribes to.
    /// </summary>
    private readonly IMailEventBus _bus;
    private readonly IMailStore _store;
    private readonly IClusterCoordinator _cluster;
    private readonly StorageOptions _storage;
    private readonly ILogger<OpsMetricsCollector> _logger;
    private readonly TimeProvider _time;
    private readonly bool _persist;
    private readonly string _historyPath;

    // Counter totals (monotonic since process start) and per-minute running totals.
    private readonly ConcurrentDictionary<string, long> _totals = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-key trailing counters read by GetValue; they hold event times in Unix seconds.
    /// </summary>
    private readonly ConcurrentDictionary<string, SlidingMinuteCounter> _rates = new(StringComparer.Ordinal);
    /// <summary>
    /// Last sampled gauge values. Null means the sample produced no value, which GetValue returns
    /// as null and AppendPrometheus then skips.
    /// </summary>
    private readonly ConcurrentDictionary<string, double?> _gauges = new(StringComparer.Ordinal);
    /// <summary>
    /// Counts for the minute still in progress, keyed by rate key or InboundExternalKey. RollMinute
    /// copies them into a history point and then clears them.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _minuteCounts = new(StringComparer.Ordinal);

    /// <summary>
    /// Guards _history, which is touched by the event pump, the sampler, and the read methods.
    /// </summary>
    private readonly Lock _historyLock = new();
    /// <summary>
    /// Ordered oldest-first, so RemoveFirst always drops the oldest minute.
    /// </summary>
    private readonly LinkedList<OpsHistoryPoint> _history = [];
    /// <summary>
    /// Start of the minute being filled, in Unix milliseconds, matching the value MinuteOf returns.
    /// RollMinute reads and swaps it with Interlocked so that only one thread seals a given minute.
    /// </summary>
    private long _currentMinute;

    // Process CPU is computed as the delta of TotalProcessorTime over the wall clock.
    private TimeSpan _lastCpu;
    /// <summary>
    /// Baseline for the CPU delta. Only SampleAsync updates it, and only when more than 500 ms have
    /// passed.
    /// </summary>
    private DateTimeOffset _lastCpuAt;

    /// <summary>
    /// Replaced as a whole list by SampleCertificatesAsync and read without a lock by Snapshot, the
    /// instruments and AppendPrometheus.
    /// </summary>
    private volatile IReadOnlyList<OpsCertificateInfo> _certificates = Array.Empty<OpsCertificateInfo>();

    /// <summary>Synthetic counter tracking inbound messages that arrived over port 25 only.</summary>
    internal const string InboundExternalKey = "_inbound_external";

    /// <summary>Live active-alert count.</summary>
    public Func<int>? AlertsFiringProvider { get; set; }

    // Latest instance — read by the static OTel observable callbacks.
    private static volatile OpsMetricsCollector? _current;
    /// <summary>
    /// Set once per process under InstrumentLock so the meter gets each instrument only once, even
    /// when more than one collector is built.
    /// </summary>
    private static bool _instrumentsRegistered;
    private static readonly Lock InstrumentLock = new();

    /// <summary>
    /// Does the setup in order: it loads saved history before publishing this instance to the
    /// static callbacks, then registers the instruments.
    /// </summary>
    public OpsMetricsCollector(
        IMailEventBus bus,
        IMailStore store,
        IClusterCoordinator cluster,
        IOptions<StorageOptions> storage,
        IConfiguration config,
        ILogger<OpsMetricsCollector> logger,
        TimeProvider? time = null)
    {
        _bus = bus;
        _store = store;
        _cluster = cluster;
        _storage = storage.Value;
        _logger = logger;
        _time = time ?? TimeProvider.System;
        // History is saved unless the setting is exactly "false", in any letter case. A missing
        // key counts as true.
        _persist = !string.Equals(config["Ops:PersistHistory"], "false", StringComparison.OrdinalIgnoreCase);
        _historyPath = Path.Combine(_storage.DataDirectory, "ops-metrics-history.json");
        _currentMinute = MinuteOf(_time.GetUtcNow());
        // Seeds the CPU baseline so the first SampleAsync measures from construction rather than
        // from process start.
        using (var proc = Process.GetCurrentProcess())
        {
            _lastCpu = proc.TotalProcessorTime;
        }
        _lastCpuAt = _time.GetUtcNow();
        if (_persist)
        {
            LoadHistory();
        }
        // Later instances replace earlier ones here, so the already registered callbacks follow
        // the newest collector.
        _current = this;
        RegisterInstruments();
    }

    /// <summary>
    /// Floors a time to its minute and returns Unix milliseconds. For example, 90 seconds past the
    /// epoch gives 90/60 = 1, so the result is 60000.
    /// </summary>
    private static long MinuteOf(DateTimeOffset t) => (t.ToUnixTimeSeconds() / 60) * 60_000;

    // --- event-driven counters ---------------------------------------------

    /// <summary>Map one trace event / login event onto the throughput counters.</summary>
    public void RecordEvent(ServerEvent e)
    {
        // Branch order matters. A rejected message counts only as rejected, whatever its
        // direction, and a delivered message counts as inbound before the outbound check is
        // reached. A null direction or status becomes empty, so it matches no branch.
        switch (e)
        {
            case MessageTraceRecordedEvent trace:
            {
                var direction = trace.Direction ?? "";
                var status = trace.Status ?? "";
                var inbound = direction.Equals("Inbound", StringComparison.OrdinalIgnoreCase);
                var internalFlow = direction.Equals("Internal", StringComparison.OrdinalIgnoreCase);
                var outbound = direction.Equals("Outbound", StringComparison.OrdinalIgnoreCase);
                // Internal deliveries count as mail in. Only Inbound ones also feed the
                // external-inbound bucket used as the spam-rate denominator.
                if ((inbound || internalFlow) && status.Equals("Delivered", StringComparison.OrdinalIgnoreCase))
                {
                    Count("mail_in_per_min");
                    if (inbound)
                    {
                        CountRaw(InboundExternalKey);
                    }
                }
                else if ((inbound || internalFlow) && status.Equals("Quarantined", StringComparison.OrdinalIgnoreCase))
                {
                    // A quarantined message counts both as received mail and as spam.
                    Count("mail_in_per_min");
                    Count("spam_per_min");
                }
                else if (status.Equals("Rejected", StringComparison.OrdinalIgnoreCase))
                {
                    Count("rejected_per_min");
                }
                else if (outbound && status.Equals("Delivered", StringComparison.OrdinalIgnoreCase))
                {
                    Count("mail_out_per_min");
                }
                else if (status.Equals("Deferred", StringComparison.OrdinalIgnoreCase))
                {
                    Count("deferred_per_min");
                }
                else if (status.Equals("Bounced", StringComparison.OrdinalIgnoreCase))
                {
                    Count("bounced_per_min");
                }
                break;
            }
            // Only failed logins count; successful ones fall through with no effect.
            case LoginActivityEvent { Success: false }:
                Count("auth_failures_per_min");
                break;
        }
    }

    /// <summary>
    /// Rolls the minute first, so an event arriving after a minute boundary lands in the new bucket
    /// rather than in the one being sealed. It then bumps three things: the trailing counter, the
    /// lifetime total under the catalog's mapped name, and the current minute's count.
    /// </summary>
    private void Count(string rateKey)
    {
        var now = _time.GetUtcNow();
        RollMinute(now);
        _rates.GetOrAdd(rateKey, _ => new SlidingMinuteCounter()).Add(now.ToUnixTimeSeconds());
        _totals.AddOrUpdate(OpsMetricCatalog.RateCounters[rateKey], 1, (_, v) => v + 1);
        _minuteCounts.AddOrUpdate(rateKey, 1, (_, v) => v + 1);
    }

    /// <summary>Record into the current per-minute bucket without a rate entry — used
    /// for the synthetic <see cref="InboundExternalKey"/> counter, which only ever
    /// feeds the spam-rate denominator.</summary>
    private void CountRaw(string key)
    {
        // Rolls the minute for the same reason as Count, but touches neither the totals nor the
        // trailing counter.
        RollMinute(_time.GetUtcNow());
        _minuteCounts.AddOrUpdate(key, 1, (_, v) => v + 1);
    }

    // --- gauges ------------------------------------------------------------

    public void SetGauge(string key, double? value) => _gauges[key] = value;

    /// <summary>Current value of any catalog metric, computed live — counters from
    /// their trailing-minute sum, derived gauges on the spot.</summary>
    public double? GetValue(string key)
    {
        // Rate counters never seen yet return 0 rather than null. Other keys fall to the derived
        // values or to the sampled gauges, and an unknown key gives null.
        if (OpsMetricCatalog.RateCounters.ContainsKey(key))
        {
            return _rates.TryGetValue(key, out var c) ? c.Sum(_time.GetUtcNow().ToUnixTimeSeconds()) : 0;
        }
        return key switch
        {
            "spam_rate_percent" => SpamRate(),
            "connections_total" => ConnectionsSnapshot().Values.Sum(),
            "alerts_firing" => AlertsFiringProvider?.Invoke() ?? 0,
            _ => _gauges.TryGetValue(key, out var v) ? v : null,
        };
    }

    /// <summary>
    /// Copies the shared connection counters into a new dictionary, so callers can enumerate it
    /// freely.
    /// </summary>
    public static IReadOnlyDictionary<string, int> ConnectionsSnapshot()
    {
        // Zero-fill every known protocol so the UI always lists all four rather
        // than showing them only after the first connection.
        var snap = ProtocolConnectionCounter.Snapshot();
        // The case-insensitive comparer makes a snapshot key such as "SMTP" update the zero-filled
        // "smtp" entry instead of adding a second one. Protocols outside the known list are still
        // added by the loop below.
        var result = KnownProtocols.ToDictionary(p => p, p => snap.TryGetValue(p, out var v) ? v : 0, StringComparer.OrdinalIgnoreCase);
        foreach (var (protocol, count) in snap)
        {
            result[protocol] = count;
        }
        return result;
    }

    private static readonly string[] KnownProtocols = ["smtp", "imap", "pop3", "managesieve"];

    /// <summary>
    /// Spam rate is (spam + rejected) divided by (spam + rejected + external inbound), over the
    /// sealed minutes of the last hour plus the current minute. For example, 3 spam, 1 rejected and
    /// 36 inbound give 4/40 = 10.0 percent. An hour with no traffic gives 0.
    /// </summary>
    private double SpamRate()
    {
        long spam = 0, blocked = 0, inbound = 0;
        // The cutoff is 59 minutes before the current minute, so 59 sealed minutes plus the live
        // bucket make a 60-minute window. At 10:30:20 the sealed points kept run from 9:31 to
        // 10:29.
        var cutoffMin = MinuteOf(_time.GetUtcNow()) - 59 * 60_000;
        lock (_historyLock)
        {
            foreach (var p in _history)
            {
                if (p.T >= cutoffMin)
                {
                    spam += (long?)p.V.GetValueOrDefault("_spam_count") ?? 0;
                    blocked += (long?)p.V.GetValueOrDefault("_rejected_count") ?? 0;
                    inbound += (long?)p.V.GetValueOrDefault(InboundExternalKey) ?? 0;
                }
            }
        }
        // Include the minute still in progress.
        spam += _minuteCounts.GetValueOrDefault("spam_per_min");
        blocked += _minuteCounts.GetValueOrDefault("rejected_per_min");
        inbound += _minuteCounts.GetValueOrDefault(InboundExternalKey);
        var denominator = spam + blocked + inbound;
        return denominator == 0 ? 0 : Math.Round(100.0 * (spam + blocked) / denominator, 1);
    }

    public OpsSnapshot Snapshot()
    {
        // Evaluates every catalog metric live through GetValue, so counters show trailing-minute
        // sums and not lifetime totals.
        var values = OpsMetricCatalog.All.ToDictionary(m => m.Key, m => GetValue(m.Key), StringComparer.Ordinal);
        var filters = SmtpFilterMetrics.Snapshot()
            .Select(kv => new { type = kv.Key.Type, verdict = kv.Key.Action, count = kv.Value })
            .ToList();
        // The totals are copied so the snapshot does not change as later events arrive.
        return new OpsSnapshot(
            _cluster.NodeId,
            _time.GetUtcNow(),
            values,
            ConnectionsSnapshot(),
            _certificates,
            new Dictionary<string, long>(_totals),
            new
            {
                calls = SmtpFilterMetrics.Calls,
                failures = SmtpFilterMetrics.Failures,
                averageLatencyMs = Math.Round(SmtpFilterMetrics.AverageLatencyMs, 1),
                verdicts = filters,
            });
    }

    /// <summary>
    /// The window is clamped to 1..1440 minutes, so a request for 5000 gives one day. Only sealed
    /// minutes are returned, since the bucket in progress is not in the list.
    /// </summary>
    public IReadOnlyList<OpsHistoryPoint> History(int minutes)
    {
        var cutoff = MinuteOf(_time.GetUtcNow()) - Math.Clamp(minutes, 1, HistoryMinutes) * 60_000L;
        lock (_historyLock)
        {
            // Returns new points that drop keys starting with an underscore, such as the raw spam
            // and inbound counts. That keeps helper data out of the API and leaves the stored
            // points untouched.
            return _history
                .Where(p => p.T > cutoff)
                .Select(p => new OpsHistoryPoint
                {
                    T = p.T,
                    V = p.V.Where(kv => !kv.Key.StartsWith('_')).ToDictionary(kv => kv.Key, kv => kv.Value),
                })
                .ToList();
        }
    }

    /// <summary>Seal the current minute into the history ring and start a new one.</summary>
    private void RollMinute(DateTimeOffset now)
    {
        var minute = MinuteOf(now);
        var current = Interlocked.Read(ref _currentMinute);
        // Returns without work when the minute has not advanced, or when another thread won the
        // swap. Only one caller seals each minute, and the sealed point is stamped with the old
        // minute.
        if (minute <= current || Interlocked.CompareExchange(ref _currentMinute, minute, current) != current)
        {
            return;
        }
        var point = new OpsHistoryPoint { T = current };
        foreach (var def in OpsMetricCatalog.All)
        {
            // Rate counters store that minute's raw count. Spam rate starts as null because it is
            // filled in only after the point is in the list. Every other metric stores its current
            // live value.
            point.V[def.Key] = OpsMetricCatalog.RateCounters.ContainsKey(def.Key)
                ? _minuteCounts.GetValueOrDefault(def.Key)
                : def.Key == "spam_rate_percent" ? null : GetValue(def.Key);
        }
        // Spam rate is a ratio over a window; storing per-minute counts lets the
        // history view recompute it exactly instead of averaging ratios.
        point.V["_spam_count"] = _minuteCounts.GetValueOrDefault("spam_per_min");
        point.V["_rejected_count"] = _minuteCounts.GetValueOrDefault("rejected_per_min");
        point.V[InboundExternalKey] = _minuteCounts.GetValueOrDefault(InboundExternalKey);
        // Cleared after copying, so the next minute's counts start from zero.
        _minuteCounts.Clear();
        lock (_historyLock)
        {
            _history.AddLast(point);
            // Trims from the front to keep at most HistoryMinutes points, for example 1440 points,
            // or 24 hours.
            while (_history.Count > HistoryMinutes)
            {
                _history.RemoveFirst();
            }
        }
        // Computed after the point is added, so the rate window includes the minute just sealed.
        point.V["spam_rate_percent"] = SpamRate();
    }

    // --- background loop ---------------------------------------------------

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The event pump runs alongside the sampling loop and is awaited only after the loop ends.
        var events = Task.Run(() => PumpEventsAsync(stoppingToken), stoppingToken);
        var tick = 0;
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
        try
        {
            // Tick 0 runs every cadence, because 0 is divisible by 3, 6 and 30. All gauges are
            // therefore filled right at startup instead of after up to five minutes.
            await SampleAsync(0, stoppingToken).ConfigureAwait(false);
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
            {
                tick++;
                await SampleAsync(tick, stoppingToken).ConfigureAwait(false);
                // 30 ticks of 10 seconds means the history is saved every 300 seconds.
                if (_persist && tick % 30 == 0) SaveHistory(); // every ~5 min
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        finally
        {
            // Saves once more on shutdown, so at most the last unsaved minutes are lost.
            if (_persist) SaveHistory();
        }
        try
        {
            // Cancellation of the pump is expected on shutdown and is swallowed.
            await events.ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
    }

    private async Task PumpEventsAsync(CancellationToken ct)
    {
        // The filter limits the subscription to the two event types RecordEvent handles.
        await foreach (var ev in _bus.SubscribeAsync(
            e => e is MessageTraceRecordedEvent or LoginActivityEvent, ct).ConfigureAwait(false))
        {
            // A failing event is logged at debug level and skipped, so one bad event does not end
            // the subscription.
            try { RecordEvent(ev); }
            catch (Exception ex) { _logger.LogDebug(ex, "Ops metric event failed."); }
        }
    }

    /// <summary>One sampling pass. CPU / memory run every 10 s, the queue every 30 s,
    /// disk / cluster every minute, certificates / database every 5 min. Public so
    /// tests can drive it without waiting on the timer.</summary>
    public async Task SampleAsync(int tick, CancellationToken ct)
    {
        var now = _time.GetUtcNow();
        // Sealing the minute here means quiet minutes still get history points, even when no
        // events arrive.
        RollMinute(now); // keeps the minute clock honest even on a quiet server

        // CPU + process memory (cheap — always on).
        try
        {
            using var proc = Process.GetCurrentProcess();
            _gauges["memory_bytes"] = proc.WorkingSet64;
            var cpu = proc.TotalProcessorTime;
            var wallMs = (now - _lastCpuAt).TotalMilliseconds;
            // Intervals of 500 ms or less are skipped and the baseline is kept, so back-to-back
            // calls do not divide by a tiny wall time.
            if (wallMs > 500)
            {
                // CPU time is spread across all cores. For example, 5000 ms of CPU over 10000 ms
                // on 2 cores gives 5000 / 20000 × 100 = 25 percent. The clamp keeps the result
                // within 0..100.
                var pct = (cpu - _lastCpu).TotalMilliseconds / (wallMs * Environment.ProcessorCount) * 100;
                _gauges["cpu_percent"] = Math.Round(Math.Clamp(pct, 0, 100), 1);
                _lastCpu = cpu;
                _lastCpuAt = now;
            }
        }
        catch (Exception ex) { _logger.LogDebug(ex, "CPU/memory sample failed."); }

        // Tick 3 is 30 seconds, tick 6 is one minute and tick 30 is five minutes, each at 10
        // seconds per tick.
        if (tick % 3 == 0)
        {
            await SampleQueueAsync(now, ct).ConfigureAwait(false);
        }
        if (tick % 6 == 0)
        {
            SampleDisk();
            try
            {
                var nodes = await _cluster.ListActiveNodesAsync(ct).ConfigureAwait(false);
                _gauges["cluster_nodes"] = nodes.Count;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // If listing the nodes fails, the coordinator's own peer count is used, so the
                // gauge keeps a value.
                _gauges["cluster_nodes"] = _cluster.ActivePeerCount;
            }
        }
        if (tick % 30 == 0)
        {
            await SampleCertificatesAsync(now, ct).ConfigureAwait(false);
            await SampleDatabaseSizeAsync(ct).ConfigureAwait(false);
        }
    }

    private async Task SampleQueueAsync(DateTimeOffset now, CancellationToken ct)
    {
        try
        {
            // Reads at most 5000 queue entries, so the gauges count at most that many.
            var items = await _store.ListActiveQueueAsync(5000, ct).ConfigureAwait(false);
            var outbound = items
                .Where(q => q.Status is QueueItemStatus.Queued or QueueItemStatus.InProgress or QueueItemStatus.Deferred)
                .ToList();
            _gauges["queue_size"] = outbound.Count;
            _gauges["queue_deferred"] = outbound.Count(q => q.Status == QueueItemStatus.Deferred);
            // An empty queue reports age 0. Max with 0 keeps an entry whose CreatedAtUtc lies in
            // the future from giving a negative age.
            _gauges["queue_oldest_age_minutes"] = outbound.Count == 0
                ? 0
                : Math.Round(Math.Max(0, (now - outbound.Min(q => q.CreatedAtUtc)).TotalMinutes), 1);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Queue sample failed.");
        }
    }

    /// <summary>
    /// Reports free space on the volume that holds the data directory. For example, 25 GB free of
    /// 100 GB gives 25.0 percent.
    /// </summary>
    private void SampleDisk()
    {
        try
        {
            var full = Path.GetFullPath(_storage.DataDirectory);
            var root = Path.GetPathRoot(full);
            if (string.IsNullOrEmpty(root))
            {
                return;
            }
            var drive = new DriveInfo(root);
            // A volume that is not ready, or has no size, leaves the previous values in place
            // rather than dividing by zero.
            if (!drive.IsReady || drive.TotalSize <= 0) return;
            _gauges["disk_free_bytes"] = drive.AvailableFreeSpace;
            _gauges["disk_free_percent"] = Math.Round(100.0 * drive.AvailableFreeSpace / drive.TotalSize, 1);
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Disk sample failed."); }
    }

    private async Task SampleCertificatesAsync(DateTimeOffset now, CancellationToken ct)
    {
        try
        {
            var certs = await _store.ListTlsCertificatesAsync(ct).ConfigureAwait(false);
            // Dates within a day of DateTimeOffset.MinValue are treated as unset and dropped. Each
            // domain, compared case-insensitively, keeps only its latest expiry. Days are rounded
            // to one decimal, so 36 hours left gives 1.5, and expired certificates give negative
            // days.
            var list = certs
                .Where(c => c.NotAfterUtc > DateTimeOffset.MinValue.AddDays(1))
                .GroupBy(c => c.DomainName, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.MaxBy(c => c.NotAfterUtc)!)
                .Select(c => new OpsCertificateInfo(c.DomainName, Math.Round((c.NotAfterUtc - now).TotalDays, 1), c.NotAfterUtc))
                .OrderBy(c => c.Days)
                .ToList();
            _certificates = list;
            // The list is sorted ascending, so the first entry is the soonest expiry. Having no
            // certificates sets the gauge to null rather than 0.
            _gauges["cert_min_days"] = list.Count == 0 ? null : list[0].Days;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Certificate sample failed.");
        }
    }

    /// <summary>On-disk message-store size. File storage sums the SQLite
    /// <c>.db</c>/<c>.db-wal</c>/<c>.sqlite</c>/<c>.sqlite-wal</c> files; a configured
    /// PostgreSQL or SQL Server store queries the size from the database instead
    /// (<c>pg_database_size</c> / <c>sys.database_files</c>).</summary>
    private async Task SampleDatabaseSizeAsync(CancellationToken ct)
    {
        try
        {
            // A PostgreSQL or SQL Server provider with a blank connection string falls through to
            // the file-based size.
            var bytes = _storage.Provider switch
            {
                StorageProviderType.PostgreSql when !string.IsNullOrWhiteSpace(_storage.PostgresConnectionString)
                    => await ScalarAsync(new NpgsqlConnection(_storage.PostgresConnectionString),
                        "SELECT pg_database_size(current_database())", ct).ConfigureAwait(false),
                StorageProviderType.SqlServer when !string.IsNullOrWhiteSpace(_storage.SqlServerConnectionString)
                    => await ScalarAsync(new SqlConnection(_storage.SqlServerConnectionString),
                        "SELECT CAST(SUM(CAST(size AS bigint)) * 8192 AS bigint) FROM sys.database_files", ct).ConfigureAwait(false),
                _ => SqliteSize(),
            };
            _gauges["db_size_bytes"] = bytes;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Database size sample failed.");
        }
    }

    /// <summary>
    /// Only files directly in the data directory are summed, with no subfolders. A missing
    /// directory gives null, and an empty directory gives 0.
    /// </summary>
    private long? SqliteSize()
    {
        var dir = Path.GetFullPath(_storage.DataDirectory);
        if (!Directory.Exists(dir)) return null;
        long total = 0;
        foreach (var file in Directory.EnumerateFiles(dir))
        {
            var name = Path.GetFileName(file);
            if (!(name.EndsWith(".db", StringComparison.OrdinalIgnoreCase) ||
                  name.EndsWith(".db-wal", StringComparison.OrdinalIgnoreCase) ||
                  name.EndsWith(".sqlite", StringComparison.OrdinalIgnoreCase) ||
                  name.EndsWith(".sqlite-wal", StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            // A file that disappears or is locked between listing and reading is skipped, and the
            // rest are still summed.
            try { total += new FileInfo(file).Length; }
            catch (IOException) { /* file churn during checkpoint */ }
        }
        return total;
    }

    /// <summary>
    /// Takes ownership of the connection and disposes it on every path. The query has 15 seconds,
    /// and a null or DBNull result gives null.
    /// </summary>
    private static async Task<long?> ScalarAsync(System.Data.Common.DbConnection conn, string sql, CancellationToken ct)
    {
        await using (conn)
        {
            await conn.OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.CommandTimeout = 15;
            var scalar = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            return scalar is null or DBNull ? null : Convert.ToInt64(scalar, CultureInfo.InvariantCulture);
        }
    }

    // --- persistence -------------------------------------------------------

    private void LoadHistory()
    {
        try
        {
            if (!File.Exists(_historyPath))
            {
                return;
            }
            // A file that deserializes to null leaves the history empty. Read and parse errors are
            // caught below and also start empty.
            var data = JsonSerializer.Deserialize<PersistedHistory>(File.ReadAllText(_historyPath));
            if (data is null)
            {
                return;
            }
            // Keeps only points from the last 24 hours. They are sorted oldest-first, because
            // RollMinute trims from the front. Only Points are read back, so totals restart from
            // zero in each process.
            var cutoff = MinuteOf(_time.GetUtcNow()) - 24 * 3600_000L;
            lock (_historyLock)
            {
                foreach (var p in data.Points.Where(p => p.T > cutoff).OrderBy(p => p.T))
                {
                    _history.AddLast(p);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not load the operations metrics history; starting empty.");
        }
    }

    private void SaveHistory()
    {
        try
        {
            PersistedHistory snapshot;
            lock (_historyLock)
            {
                // Only the copy is taken under the lock; serializing and writing happen after the
                // lock is released.
                snapshot = new PersistedHistory { Points = _history.ToList(), Totals = new Dictionary<string, long>(_totals) };
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_historyPath)!);
            // Writes to a temporary file and then moves it over the target, so a crash during the
            // write never leaves a half-written history file.
            var tmp = _historyPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(snapshot));
            File.Move(tmp, _historyPath, overwrite: true);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not save the operations metrics history.");
        }
    }

    private sealed class PersistedHistory
    {
        public List<OpsHistoryPoint> Points { get; set; } = [];
        public Dictionary<string, long> Totals { get; set; } = [];
    }

    // --- OpenTelemetry instruments -----------------------------------------

    private static void RegisterInstruments()
    {
        // Only the first caller gets past the flag. Instrument creation then runs outside the
        // lock, once per process.
        lock (InstrumentLock)
        {
            if (_instrumentsRegistered) return;
            _instrumentsRegistered = true;
        }
        var meter = EvribexTelemetry.Meter;
        foreach (var def in OpsMetricCatalog.All)
        {
            if (def.Type == "counter")
            {
                // Observable counters report the lifetime totals under the catalog's Prometheus
                // name, and 0 when no collector exists yet.
                meter.CreateObservableCounter(def.OtelName,
                    () => _current?._totals.GetValueOrDefault(def.PrometheusName) ?? 0,
                    description: def.Help);
            }
            else if (def.Key == "connections_total")
            {
                meter.CreateObservableGauge(def.OtelName,
                    () => ConnectionsSnapshot().Select(kv =>
                              new Measurement<int>(kv.Value,
                                  new KeyValuePair<string, object?>("protocol", kv.Key))),
                    description: def.Help);
            }
            else
            {
                // A metric whose value is null reports no measurement at all, rather than a zero.
                meter.CreateObservableGauge(def.OtelName, () =>
                {
                    var v = _current?.GetValue(def.Key);
                    return v is null ? [] : new[] { new Measurement<double>(v.Value) };
                }, description: def.Help);
            }
        }
        meter.CreateObservableGauge("evribex.tls.certificate.expiry_days", () =>
            _current?._certificates.Select(c =>
                new Measurement<double>(c.Days, new KeyValuePair<string, object?>("domain", c.Domain))) ?? [],
            description: "Days until the TLS certificate of a domain expires.");
        meter.CreateObservableCounter("evribex.smtp.filter.verdicts", () =>
            SmtpFilterMetrics.Snapshot().Select(kv => new Measurement<long>(kv.Value,
                new KeyValuePair<string, object?>("type", kv.Key.Type),
                new KeyValuePair<string, object?>("verdict", kv.Key.Action))),
            description: "Milter and MTA hook verdicts.");
        meter.CreateObservableCounter("evribex.smtp.filter.failures",
            () => SmtpFilterMetrics.Failures,
            description: "Milter and MTA hook calls that failed (timeout, unreachable, protocol error).");
    }

    // --- Prometheus exposition ---------------------------------------------

    /// <summary>
    /// Append the catalog (and CPU/memory) to a Prometheus text-format document.
    /// Metrics already written under the same name (by another producer) are
    /// skipped so the collector never duplicates them.
    /// </summary>
    public void AppendPrometheus(StringBuilder sb, ISet<string>? alreadyWritten = null)
    {
        // Formats values with up to three decimals in the invariant culture. For example, 12.34567
        // becomes "12.346" and 5.0 becomes "5".
        static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        void Head(StringBuilder w, string name, string type, string help)
        {
            w.Append("# HELP ").Append(name).Append(' ').AppendLine(help);
            w.Append("# TYPE ").Append(name).Append(' ').AppendLine(type);
        }

        foreach (var def in OpsMetricCatalog.All)
        {
            // Only catalog metrics are checked against alreadyWritten; the certificate and filter
            // series below are always written.
            if (alreadyWritten is not null && alreadyWritten.Contains(def.PrometheusName)) continue;
            if (def.Type == "counter")
            {
                Head(sb, def.PrometheusName, "counter", def.Help);
                sb.Append(def.PrometheusName).Append(' ')
                  .AppendLine(_totals.GetValueOrDefault(def.PrometheusName).ToString(CultureInfo.InvariantCulture));
            }
            else if (def.Key == "connections_total")
            {
                Head(sb, def.PrometheusName, "gauge", def.Help);
                foreach (var (protocol, count) in ConnectionsSnapshot().OrderBy(kv => kv.Key, StringComparer.Ordinal))
                {
                    sb.Append(def.PrometheusName).Append("{protocol=\"").Append(protocol).Append("\"} ")
                      .AppendLine(count.ToString(CultureInfo.InvariantCulture));
                }
            }
            else if (GetValue(def.Key) is { } v)
            {
                Head(sb, def.PrometheusName, "gauge", def.Help);
                sb.Append(def.PrometheusName).Append(' ').AppendLine(F(v));
            }
        }

        if (_certificates.Count > 0)
        {
            Head(sb, "evribex_tls_certificate_expiry_days", "gauge", "Days until the TLS certificate of a domain expires.");
            foreach (var c in _certificates)
            {
                // Backslashes and double quotes are removed from the domain before it goes into
                // the label value.
                sb.Append("evribex_tls_certificate_expiry_days{domain=\"").Append(c.Domain.Replace("\\", "").Replace("\"", ""))
                  .Append("\"} ").AppendLine(F(c.Days));
            }
        }

        var filters = SmtpFilterMetrics.Snapshot();
        // The header is written even when there are no verdicts, and the series are sorted by type
        // and then verdict so the output order is stable.
        Head(sb, "evribex_smtp_filter_verdicts_total", "counter", "Milter and MTA hook verdicts.");
        foreach (var kv in filters.OrderBy(kv => kv.Key.Type, StringComparer.Ordinal).ThenBy(kv => kv.Key.Action, StringComparer.Ordinal))
        {
            sb.Append("evribex_smtp_filter_verdicts_total{type=\"").Append(kv.Key.Type)
              .Append("\",verdict=\"").Append(kv.Key.Action).Append("\"} ")
              .AppendLine(kv.Value.ToString(CultureInfo.InvariantCulture));
        }
        Head(sb, "evribex_smtp_filter_failures_total", "counter", "Milter and MTA hook calls that failed (timeout, unreachable, protocol error).");
        sb.Append("evribex_smtp_filter_failures_total ")
          .AppendLine(SmtpFilterMetrics.Failures.ToString(CultureInfo.InvariantCulture));
    }
}
