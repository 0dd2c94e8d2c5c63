using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Core.Events;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>
/// Login activity log on its own SQLite file (login-activity.db): one fast indexed INSERT per
/// authentication event, written off the request path through a bounded channel. Always on, so
/// the admin UI has detail to show. Success events from background polling protocols
/// (IMAP LOGIN, POP3 USER, CalDAV/CardDAV Basic, XMPP SASL) are deduplicated per principal,
/// protocol and device when recorded within a short throttle window. The schema is created by
/// the background loop and old rows are pruned periodically (retention 90 days).
/// Private aggregation reads (IP / User-Agent circles) run on the same file without blocking
/// inserts' ack (the insert awaits the enqueue, not the write).
/// </summary>
public sealed partial class LoginActivityService : BackgroundService
{
    private const int RetentionDays = 90;
    private const long PollThrottleWindowMs = 60_000;
    private const int MaxPollThrottleEntries = 16_384;
    private readonly string _connString;
    private readonly ILogger<LoginActivityService> _logger;
    private readonly Channel<LoginActivityEvent> _channel =
        Channel.CreateBounded<LoginActivityEvent>(
            new BoundedChannelOptions(8192) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
    private readonly ConcurrentDictionary<PollThrottleKey, long> _pollThrottle = new();

    public LoginActivityService(IOptions<StorageOptions> storageOptions, IMailEventBus eventBus,
        ILogger<LoginActivityService> logger)
    {
        _logger = logger;
        var dataDir = storageOptions.Value.DataDirectory;
        Directory.CreateDirectory(dataDir);
        _connString = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(dataDir, "login-activity.db"),
            Pooling = true,
            Cache = SqliteCacheMode.Default,
            DefaultTimeout = 15
        }.ToString();
        // Service start does no I/O: the file's WAL/DDL is created by the background loop, and a
        // mail event is dropped (not queued database-first) until it signals itself ready, so a
        // storage fault can neither delay startup nor grow the channel without bound.
        if (eventBus is MailEventBus bus)
            bus.LocalEventPublished += evt =>
            {
                // The bounded DropOldest channel makes TryWrite never wait, so the publisher's
                // thread is never held up. With 8,192 events queued, the oldest queued event is
                // discarded.
                if (evt is LoginActivityEvent ev
                    && !ShouldThrottleBackgroundPoll(ev))
                    _channel.Writer.TryWrite(ev);
            };
    }

    /// <summary>Returns <see langword="true"/> when this success is a duplicate background poll (skip log).</summary>
    private bool ShouldThrottleBackgroundPoll(LoginActivityEvent e)
    {
        // Only successes that carry a principal over a non-interactive protocol are throttled.
        // Failures and web/admin/oauth sign-ins are always recorded. A null or blank protocol
        // counts as interactive, so the Trim below never sees null.
        if (!e.Success || e.PrincipalId is not { } principalId || IsInteractiveProtocol(e.Protocol))
            return false;
        var nowMs = e.TimestampUtc.ToUnixTimeMilliseconds();
        var protocol = e.Protocol.Trim().ToLowerInvariant();
        // Null and whitespace-only addresses both become empty, so they share one key.
        var ip = string.IsNullOrWhiteSpace(e.RemoteIp) ? string.Empty : e.RemoteIp.Trim();
        var ua = NormalizeClientInfo(e.ClientInfo) ?? string.Empty;
        var key = new PollThrottleKey(principalId, protocol, ip, ua);
        // The map stores each key's deadline (now + window), not its last-seen time. Example: a
        // success at 1,000,000 ms stores 1,060,000. A repeat at 1,030,000 is skipped, and one at
        // 1,060,000 is recorded and stores 1,120,000. Skipped events return here, so they never
        // push the deadline out.
        if (_pollThrottle.TryGetValue(key, out var lastAllowedMs) && nowMs < lastAllowedMs)
            return true;
        // Pruning happens only at the cap. Expired entries (deadline <= now) go first. If the map
        // is still full, the quarter with the earliest deadlines is dropped: 16,384 live entries
        // lose 4,096. Concurrent publishers can briefly push Count past the cap.
        if (_pollThrottle.Count >= MaxPollThrottleEntries)
        {
            foreach (var kv in _pollThrottle)
                if (kv.Value <= nowMs)
                    _pollThrottle.TryRemove(kv.Key, out _);
            if (_pollThrottle.Count >= MaxPollThrottleEntries)
            {
                // Max(1, …) guarantees at least one removal even for a tiny map.
                var dropCount = Math.Max(1, _pollThrottle.Count / 4);
                foreach (var kv in _pollThrottle.OrderBy(static kv => kv.Value).Take(dropCount))
                    _pollThrottle.TryRemove(kv.Key, out _);
            }
        }
        _pollThrottle[key] = nowMs + PollThrottleWindowMs;
        return false;
    }

    /// <summary>
    /// Record struct equality compares all four fields by value, which makes it usable as the
    /// dictionary key.
    /// </summary>
    private readonly record struct PollThrottleKey(Guid PrincipalId, string Protocol, string ClientIp, string UserAgent);

    private static bool IsInteractiveProtocol(string protocol) =>
        string.IsNullOrWhiteSpace(protocol)
        || protocol.Trim().Equals("web", StringComparison.OrdinalIgnoreCase)
        || protocol.Trim().Equals("admin", StringComparison.OrdinalIgnoreCase)
        || protocol.Trim().Equals("oauth", StringComparison.OrdinalIgnoreCase);

    private static string? NormalizeClientInfo(string? clientInfo)
    {
        if (string.IsNullOrWhiteSpace(clientInfo))
            return null;
        var t = clientInfo.Trim();
        // Client strings are cut to 300 chars, so agents that differ only after that share a
        // throttle key.
        return t.Length > 300 ? t[..300] : t;
    }

    private readonly object _initLock = new();
    private volatile bool _schemaReady;
    private static readonly ConditionalWeakTable<object, object> s_initializedHandles = new();
    private static readonly object s_connInitMarker = new();

    private SqliteConnection OpenConnection()
    {
        var conn = new SqliteConnection(_connString);
        conn.Open();
        // EnsureSchema's pragmas are per-connection; re-apply on new handles only.
        object? handle = conn.Handle;
        if (handle is null || !s_initializedHandles.TryGetValue(handle, out _))
        {
            using var pragma = conn.CreateCommand();
            // journal_size_limit is 32 MiB. A negative cache_size is in KiB, so -4096 gives a 4
            // MiB page cache. journal_mode=WAL is not repeated here because it persists in the
            // file.
            pragma.CommandText = "PRAGMA busy_timeout=15000; PRAGMA synchronous=NORMAL; PRAGMA journal_size_limit=33554432; PRAGMA cache_size=-4096;";
            pragma.ExecuteNonQuery();
            if (handle is not null) s_initializedHandles.AddOrUpdate(handle, s_connInitMarker);
        }
        return conn;
    }

    public override void Dispose()
    {
        // No pooled handle may hold a file lock when the host's purge deletes the data folder.
        try { using var conn = new SqliteConnection(_connString); SqliteConnection.ClearPool(conn); }
        catch { /* best-effort */ }
        base.Dispose();
    }

    private void EnsureInitialized()
    {
        // Double-checked: the volatile flag gives lock-free reads once ready. A failed
        // EnsureSchema leaves it false, so the next caller retries.
        if (_schemaReady) return;
        lock (_initLock)
        {
            if (_schemaReady) return;
            EnsureSchema();
        }
    }

    private void EnsureSchema()
    {
        try
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                PRAGMA journal_mode=WAL;
                PRAGMA busy_timeout=15000;
                PRAGMA synchronous=NORMAL;
                PRAGMA journal_size_limit=33554432;
                CREATE TABLE IF NOT EXISTS login_activity (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    first_ms INTEGER NOT NULL,
                    last_ms INTEGER NOT NULL,
                    cnt INTEGER NOT NULL DEFAULT 1,
                    principal_id TEXT NULL,
                    tenant_id TEXT NULL,
                    account TEXT NOT NULL,
                    domain TEXT NOT NULL,
                    protocol TEXT NOT NULL,
                    method TEXT NULL,
                    success INTEGER NOT NULL,
                    remote_ip TEXT NULL,
                    client_info TEXT NULL,
                    failure_reason TEXT NULL
                );
                CREATE INDEX IF NOT EXISTS ix_login_account ON login_activity(account, last_ms DESC);
                CREATE INDEX IF NOT EXISTS ix_login_domain ON login_activity(domain, last_ms DESC);
                CREATE INDEX IF NOT EXISTS ix_login_activity_last_ms ON login_activity(last_ms);
                """;
            cmd.ExecuteNonQuery();
            _schemaReady = true;
        }
        catch (Exception ex)
        {
            // Non-fatal: the panel lives in its own file, so when it is unavailable the admin
            // simply sees an empty activity log instead of a failed server start.
            _logger.LogWarning(ex, "Login activity log unavailable (login-activity.db).");
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Initialize off the host's start path: opening and schema creation are storage I/O and
        // must never delay "server started" (or any other AddHostedService start) behind it.
        try
        {
            // Schema I/O runs on the thread pool, so a slow or locked file never stalls the host's
            // startup.
            await Task.Run(EnsureInitialized, stoppingToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Background initialization of login-activity.db failed.");
        }
        var sincePrune = 0;
        try
        {
            await foreach (var e in _channel.Reader.ReadAllAsync(stoppingToken).ConfigureAwait(false))
            {
                // Not initialized yet (file fault or slow first boot): drop the event, keep the
                // loop alive, and poll for readiness — never queue unboundedly behind a dead DB.
                if (!_schemaReady)
                {
                    EnsureInitialized();
                    if (!_schemaReady) continue;
                }
                try
                {
                    Persist(e);
                    // Counts only events whose Persist did not throw. A retention sweep runs after
                    // every 500 of them.
                    if (++sincePrune >= 500)
                    {
                        sincePrune = 0;
                        Prune();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not persist login activity for {Account}.", e.Account);
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    private void Prune()
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM login_activity WHERE last_ms < $cut;";
        // Cut is now minus 90 days on last_ms. A merged row survives as long as its latest attempt
        // is recent.
        cmd.Parameters.AddWithValue("$cut", DateTimeOffset.UtcNow.AddDays(-RetentionDays).ToUnixTimeMilliseconds());
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// One attempt: folded into the latest row of the same account, protocol, method, outcome,
    /// address, client and reason when that row's last attempt lies within the merge window;
    /// otherwise a new row.
    /// </summary>
    private void Persist(LoginActivityEvent e)
    {
        long ms = e.TimestampUtc.ToUnixTimeMilliseconds();
        string account = e.Account.Trim().ToLowerInvariant();
        string protocol = (e.Protocol ?? string.Empty).Trim().ToLowerInvariant();
        string? clientInfo = NormalizeClientInfo(e.ClientInfo);
        using var conn = OpenConnection();
        using (var upd = conn.CreateCommand())
        {
            upd.CommandText = """
                UPDATE login_activity SET cnt = cnt + 1, last_ms = MAX(last_ms, $ms)
                WHERE id = (SELECT id FROM login_activity
                            WHERE account = $account AND protocol = $protocol AND success = $success
                              AND IFNULL(method,'') = IFNULL($method,'') AND IFNULL(remote_ip,'') = IFNULL($ip,'')
                              AND IFNULL(client_info,'') = IFNULL($client,'') AND IFNULL(failure_reason,'') = IFNULL($reason,'')
                              AND last_ms >= $since
                            ORDER BY last_ms DESC LIMIT 1);
                """;
            BindEvent(upd);
            upd.Parameters.AddWithValue("$since", ms - (long)MergeWindow.TotalMilliseconds);
            if (upd.ExecuteNonQuery() > 0) return;
        }
        using var ins = conn.CreateCommand();
        ins.CommandText = """
            INSERT INTO login_activity (first_ms, last_ms, cnt, principal_id, tenant_id, account, domain, protocol, method, success, remote_ip, client_info, failure_reason)
            VALUES ($ms, $ms, 1, $pid, $tid, $account, $domain, $protocol, $method, $success, $ip, $client, $reason);
            """;
        BindEvent(ins);
        ins.Parameters.AddWithValue("$pid", (object?)e.PrincipalId?.ToString() ?? DBNull.Value);
        ins.Parameters.AddWithValue("$tid", (object?)e.TenantId?.ToString() ?? DBNull.Value);
        ins.Parameters.AddWithValue("$domain", DomainOf(account));
        ins.ExecuteNonQuery();

        void BindEvent(SqliteCommand c)
        {
            c.Parameters.AddWithValue("$ms", ms);
            c.Parameters.AddWithValue("$account", account);
            c.Parameters.AddWithValue("$protocol", protocol);
            c.Parameters.AddWithValue("$success", e.Success ? 1 : 0);
            c.Parameters.AddWithValue("$method", (object?)e.Method ?? DBNull.Value);
            c.Parameters.AddWithValue("$ip", string.IsNullOrWhiteSpace(e.RemoteIp) ? DBNull.Value : e.RemoteIp.Trim());
            c.Parameters.AddWithValue("$client", (object?)clientInfo ?? DBNull.Value);
            c.Parameters.AddWithValue("$reason", (object?)e.FailureReason ?? DBNull.Value);
        }
    }

    /// <summary>Matches the 15-minute background poll cadence (IMAP IDLE, CalDAV/CardDAV sync),
    /// small enough to keep the aggregation tiny and the log readable.</summary>
    private static readonly TimeSpan MergeWindow = TimeSpan.FromMinutes(15);

    /// <param name="activeOnly">Only activity of the last 30 days; with no accounts and no domain it covers the whole server.</param>
    /// <param name="includeDeviceSignature">False leaves the client signature (user agent / device) out of the rows.</param>
    public LoginActivitySummaryDto GetSummary(IReadOnlyCollection<string> accounts, string domain, int recentLimit = 25,
        bool serverWide = false, bool activeOnly = false, bool includeDeviceSignature = true)
    {
        var empty = new LoginActivitySummaryDto(0, 0, 0, 0,
            Array.Empty<LoginActivityItemDto>(), Array.Empty<LoginActivityItemDto>(), Array.Empty<(string, int)>());
        if (!_schemaReady) EnsureInitialized();
        if (!_schemaReady) return empty;
        var names = (accounts ?? Array.Empty<string>())
            .Select(a => a.Trim().ToLowerInvariant()).Where(a => a.Length > 0).Distinct().ToList();
        var dom = (domain ?? string.Empty).Trim().ToLowerInvariant();
        serverWide |= activeOnly && names.Count == 0 && dom.Length == 0;
        // With no accounts, no domain and no server-wide flag, return nothing rather than the
        // whole table.
        if (!serverWide && names.Count == 0 && dom.Length == 0) return empty;

        using var conn = OpenConnection();
        // Only generated parameter names ($a0, $a1…) go into the SQL text. The values are bound by
        // Bind, lowercased and without duplicates.
        var filter = serverWide
            ? "1 = 1"
            : names.Count > 0
                ? "account IN (" + string.Join(",", names.Select((_, i) => "$a" + i)) + ")"
                : "domain = $dom";
        long day30 = DateTimeOffset.UtcNow.AddDays(-30).ToUnixTimeMilliseconds();
        if (activeOnly) filter += " AND last_ms >= $active";
        void Bind(SqliteCommand c)
        {
            if (activeOnly) c.Parameters.AddWithValue("$active", day30);
            if (serverWide) return;
            if (names.Count > 0)
                for (var i = 0; i < names.Count; i++) c.Parameters.AddWithValue("$a" + i, names[i]);
            else
                c.Parameters.AddWithValue("$dom", dom);
        }

        long day1 = DateTimeOffset.UtcNow.AddDays(-1).ToUnixTimeMilliseconds();
        int successes30 = 0, failures1d = 0, failures30d = 0, distinctIps30 = 0;

        using (var cmd = conn.CreateCommand())
        {
            // Sums use cnt so merged rows count every attempt. IFNULL turns the NULL that SUM
            // returns over no rows into 0. COUNT(DISTINCT) skips NULL addresses.
            cmd.CommandText = $"""
                SELECT
                  IFNULL(SUM(CASE WHEN success = 1 AND last_ms >= $d30 THEN cnt END), 0),
                  IFNULL(SUM(CASE WHEN success = 0 AND last_ms >= $d1 THEN cnt END), 0),
                  IFNULL(SUM(CASE WHEN success = 0 AND last_ms >= $d30 THEN cnt END), 0),
                  COUNT(DISTINCT CASE WHEN last_ms >= $d30 THEN remote_ip END)
                FROM login_activity WHERE {filter};
                """;
            Bind(cmd);
            cmd.Parameters.AddWithValue("$d1", day1);
            cmd.Parameters.AddWithValue("$d30", day30);
            using var r = cmd.ExecuteReader();
            if (r.Read())
            {
                successes30 = r.GetInt32(0);
                failures1d = r.GetInt32(1);
                failures30d = r.GetInt32(2);
                distinctIps30 = r.GetInt32(3);
            }
        }

        // The limit is interpolated, so it is clamped first: 0 becomes 1 and 500 becomes 200.
        var recent = Read(conn, $"SELECT * FROM login_activity WHERE {filter} ORDER BY last_ms DESC LIMIT {Math.Clamp(recentLimit, 1, 200)};", Bind);

        // Successful sessions, merged across the server's protocols into one entry per
        // (account, client, protocol): the background polls (15-min idle + scheduled/device syncs)
        // re-authenticate over and over, so raw rows would be dozens of identical entries a day.
        // Each merged entry spans first-to-last and carries the summed attempt count ("last ×5").
        var sessions = Read(conn, $"""
            SELECT MIN(first_ms) AS first_ms, MAX(last_ms) AS last_ms, SUM(cnt) AS cnt, MAX(principal_id) AS principal_id, account,
                   protocol, MAX(method) AS method, 1 AS success, remote_ip, client_info, NULL AS failure_reason
            FROM login_activity WHERE {filter} AND success = 1
            GROUP BY account, protocol, IFNULL(client_info,''), IFNULL(remote_ip,'')
            ORDER BY last_ms DESC LIMIT 30;
            """, Bind);

        var ips = new List<(string ip, int n)>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = $"""
                SELECT remote_ip, SUM(cnt) AS n FROM login_activity
                WHERE {filter} AND success = 0 AND last_ms >= $d30 AND remote_ip IS NOT NULL
                GROUP BY remote_ip ORDER BY n DESC LIMIT 10;
                """;
            Bind(cmd);
            cmd.Parameters.AddWithValue("$d30", day30);
            using var r = cmd.ExecuteReader();
            while (r.Read()) ips.Add((r.GetString(0), r.GetInt32(1)));
        }

        if (!includeDeviceSignature)
            (recent, sessions) = (recent.Select(i => i with { ClientInfo = null }).ToList(), sessions.Select(i => i with { ClientInfo = null }).ToList());
        return new LoginActivitySummaryDto(successes30, failures1d, failures30d, distinctIps30, recent, sessions, ips);
    }

    /// <summary>
    /// Columns are read by name, so every query passed here must expose these exact aliases.
    /// </summary>
    private static List<LoginActivityItemDto> Read(SqliteConnection conn, string sql, Action<SqliteCommand> bind)
    {
        var list = new List<LoginActivityItemDto>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        bind(cmd);
        using var r = cmd.ExecuteReader();
        static string? N(SqliteDataReader r, string col) => r.IsDBNull(r.GetOrdinal(col)) ? null : r.GetString(r.GetOrdinal(col));
        while (r.Read())
        {
            list.Add(new LoginActivityItemDto(
                DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(r.GetOrdinal("first_ms"))),
                DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(r.GetOrdinal("last_ms"))),
                r.GetInt32(r.GetOrdinal("cnt")),
                Guid.TryParse(N(r, "principal_id"), out var pid) ? pid : null,
                r.GetString(r.GetOrdinal("account")),
                r.GetString(r.GetOrdinal("protocol")),
                N(r, "method"),
                r.GetInt32(r.GetOrdinal("success")) == 1,
                N(r, "remote_ip"),
                N(r, "client_info"),
                N(r, "failure_reason")));
        }
        return list;
    }

    private static string DomainOf(string address) =>
        address.LastIndexOf('@') is >= 0 and var at ? address[(at + 1)..] : string.Empty;
}

/// <summary>Retention-sweep modes.</summary>
public static class SweepModes
{
    public const string DeleteFuture = "delete-future";
    public const string KeepLatest = "keep-latest";
    public const string OlderThan = "older-than";
    /// <summary>
    /// Ordinal match against the three constants only. Null or any other string gives false.
    /// </summary>
    public static bool IsPersistent(string mode) => mode == DeleteFuture || mode == KeepLatest || mode == OlderThan;
}
