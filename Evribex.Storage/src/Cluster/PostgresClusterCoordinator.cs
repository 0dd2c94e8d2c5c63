/*
 * Coordinates a group of nodes through one shared PostgreSQL database, with no other transport.
 * Every method that touches the tables first calls EnsureSchemaAsync, which creates both tables
 * once per instance behind a semaphore and a volatile flag. InitializeAsync then loads the session
 * signing key and writes the first heartbeat. Values live in cluster_ephemeral, keyed by namespace
 * and key, where a NULL expiry means permanent. Leader locks are session advisory locks kept on
 * dedicated connections tracked in _heldLocks, and each heartbeat publishes those lock ids and the
 * drain state and refreshes the active peer count. Events leave as pg_notify calls, and the hosted
 * service does the listening.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Npgsql;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;

namespace Evribex.Storage.Cluster;

/// <summary>
/// Cluster backplane on the shared PostgreSQL database: node roster and heartbeats in
/// <c>cluster_nodes</c>, shared and expiring values in <c>cluster_ephemeral</c>, leader locks as
/// session advisory locks, and events as NOTIFY on <see cref="PostgresClusterWireSerializer.NotifyChannel"/>
/// (the listening side is <see cref="PostgresClusterHostedService"/>).
/// </summary>
public sealed class PostgresClusterCoordinator : IClusterCoordinator, IAsyncDisposable
{
    /// <summary>A node whose last heartbeat is older than this no longer counts as active.</summary>
    internal static readonly TimeSpan NodeTimeout = TimeSpan.FromSeconds(45);
    /// <summary>
    /// GetSharedValueAsync and SetSharedValueAsync use this same namespace, so a shared value named
    /// like SigningKeyName is the stored signing key row.
    /// </summary>
    private const string SharedNamespace = "__shared";
    private const string SigningKeyName = "cluster.session-signing-key";

    private readonly NpgsqlDataSource _dataSource;
    private readonly MailEventBus _eventBus;
    private readonly ClusterOptions _options;
    /// <summary>
    /// Captured once at construction and written as started_at_utc on every heartbeat, so the
    /// roster start time stays fixed for the life of the process.
    /// </summary>
    private readonly DateTimeOffset _startedAt = DateTimeOffset.UtcNow;
    /// <summary>
    /// Keyed by a Guid made for each acquisition rather than by lock id. Each lease removes its own
    /// entry when disposed.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, AdvisoryLockLease> _heldLocks = new();
    /// <summary>
    /// Serializes schema creation so concurrent first callers run the DDL once; it works with
    /// _schemaReady as a double-checked fast path.
    /// </summary>
    private readonly SemaphoreSlim _schemaGate = new(1, 1);
    /// <summary>
    /// Guards _state, _drainStartedUtc and _drainReason together, so a heartbeat always reads a
    /// consistent triple.
    /// </summary>
    private readonly Lock _stateLock = new();
    /// <summary>
    /// Volatile so that the unlocked check in EnsureSchemaAsync sees the write made inside the
    /// gate.
    /// </summary>
    private volatile bool _schemaReady;
    /// <summary>
    /// Cached after the first load, either from the configured key's hash or from the database row.
    /// </summary>
    private byte[]? _signingKey;
    /// <summary>
    /// Starts at 1 (this node) and is replaced after each heartbeat by the count of recently seen
    /// rows, never below 1.
    /// </summary>
    private int _activePeers = 1;
    private ClusterNodeOperationalState _state = ClusterNodeOperationalState.Active;
    private DateTimeOffset? _drainStartedUtc;
    private string? _drainReason;

    public PostgresClusterCoordinator(NpgsqlDataSource dataSource, MailEventBus eventBus, IOptions<ClusterOptions> options)
    {
        _dataSource = dataSource;
        _eventBus = eventBus;
        _options = options.Value;
        // NodeId is fixed for the lifetime of the instance and keys this node's roster row and its
        // wire payloads.
        NodeId = _options.ResolveNodeId();
    }

    public bool IsClusterActive => true;
    public string NodeId { get; }
    public string BackplaneMode => "PostgreSQL-ListenNotify";
    public int ActivePeerCount => Volatile.Read(ref _activePeers);

    internal NpgsqlDataSource DataSource => _dataSource;

    public byte[] GetSessionSigningKey()
    {
        // Returns the cached key once InitializeAsync or any earlier call has loaded it.
        if (_signingKey is { } key) return key;
        // Only reached before InitializeAsync; loading once here keeps the contract synchronous.
        return LoadSigningKeyAsync(CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>
    /// The order matters because the key row and the heartbeat need the tables. The hosted service
    /// calls this again on every reconnect, and after the first success the schema step returns at
    /// once.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await EnsureSchemaAsync(cancellationToken).ConfigureAwait(false);
        await LoadSigningKeyAsync(cancellationToken).ConfigureAwait(false);
        await RecordHeartbeatAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<byte[]> LoadSigningKeyAsync(CancellationToken ct)
    {
        // A configured key takes precedence over the database. Its trimmed text is hashed with
        // SHA-256, so a configured string of any length gives 32 bytes, and every node with the
        // same setting derives the same bytes.
        if (!string.IsNullOrWhiteSpace(_options.SessionSigningKey))
            return _signingKey = SHA256.HashData(Encoding.UTF8.GetBytes(_options.SessionSigningKey.Trim()));

        // The first node to start stores a random key; every node then reads that same key, so
        // sessions signed on one node verify on all of them.
        await EnsureSchemaAsync(ct).ConfigureAwait(false);
        // Insert-if-absent and select run as one batch. A node that loses the race leaves its own
        // random value unused and reads the winner's. The row has a NULL expiry, so the heartbeat
        // cleanup never removes it.
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO cluster_ephemeral (ns, key, value, expires_at_utc) VALUES (@ns, @key, @value, NULL)
            ON CONFLICT (ns, key) DO NOTHING;
            SELECT value FROM cluster_ephemeral WHERE ns = @ns AND key = @key;
            """;
        cmd.Parameters.AddWithValue("ns", SharedNamespace);
        cmd.Parameters.AddWithValue("key", SigningKeyName);
        // 32 random bytes, Base64-encoded because the value column is TEXT.
        cmd.Parameters.AddWithValue("value", Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
        var stored = (string?)await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return _signingKey = Convert.FromBase64String(stored!);
    }

    private async Task EnsureSchemaAsync(CancellationToken ct)
    {
        // Fast path that skips the semaphore once the tables are known to exist.
        if (_schemaReady) return;
        await _schemaGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Rechecked inside the gate because another caller may have finished the DDL while
            // this one waited.
            if (_schemaReady) return;
            await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            // IF NOT EXISTS lets every node run this at startup against the same database. The
            // expiry index serves the heartbeat's delete of expired rows.
            cmd.CommandText = """
                CREATE TABLE IF NOT EXISTS cluster_nodes (
                    node_id TEXT PRIMARY KEY,
                    hostname TEXT NOT NULL,
                    started_at_utc TIMESTAMPTZ NOT NULL,
                    last_heartbeat_utc TIMESTAMPTZ NOT NULL,
                    operational_state INTEGER NOT NULL DEFAULT 0,
                    held_locks_json TEXT NOT NULL DEFAULT '[]',
                    drain_started_utc TIMESTAMPTZ NULL,
                    drain_reason TEXT NULL
                );
                CREATE TABLE IF NOT EXISTS cluster_ephemeral (
                    ns TEXT NOT NULL,
                    key TEXT NOT NULL,
                    value TEXT NOT NULL,
                    expires_at_utc TIMESTAMPTZ NULL,
                    PRIMARY KEY (ns, key)
                );
                CREATE INDEX IF NOT EXISTS idx_cluster_ephemeral_expiry ON cluster_ephemeral(expires_at_utc);
                """;
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            // Set only after the DDL succeeds, so a failure leaves the flag false and the next
            // call retries.
            _schemaReady = true;
        }
        finally
        {
            _schemaGate.Release();
        }
    }

    public Task<string?> GetSharedValueAsync(string key, CancellationToken cancellationToken = default)
        => GetEphemeralAsync(SharedNamespace, key, false, cancellationToken);

    public Task SetSharedValueAsync(string key, string value, CancellationToken cancellationToken = default)
        => UpsertValueAsync(SharedNamespace, key, value, null, cancellationToken);

    /// <summary>
    /// The expiry is computed from this node's clock but compared with the database's now() on read
    /// and cleanup. For example, a 5-minute ttl set at 12:00:00 local time reads as present until
    /// the database clock passes 12:05:00.
    /// </summary>
    public Task SetEphemeralAsync(string ns, string key, string value, TimeSpan ttl, CancellationToken cancellationToken = default)
        => UpsertValueAsync(ns, key, value, DateTimeOffset.UtcNow.Add(ttl), cancellationToken);

    /// <summary>
    /// On conflict, an existing row gets both the new value and the new expiry. Setting a shared
    /// value over an ephemeral one therefore makes it permanent.
    /// </summary>
    private async Task UpsertValueAsync(string ns, string key, string value, DateTimeOffset? expiresAtUtc, CancellationToken ct)
    {
        await EnsureSchemaAsync(ct).ConfigureAwait(false);
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO cluster_ephemeral (ns, key, value, expires_at_utc) VALUES (@ns, @key, @value, @exp)
            ON CONFLICT (ns, key) DO UPDATE SET value = excluded.value, expires_at_utc = excluded.expires_at_utc;
            """;
        cmd.Parameters.AddWithValue("ns", ns);
        cmd.Parameters.AddWithValue("key", key);
        cmd.Parameters.AddWithValue("value", value);
        // Typed explicitly as timestamptz so that the NULL of a permanent value still carries a
        // type; UtcDateTime hands Npgsql the UTC-kind DateTime that timestamptz expects.
        cmd.Parameters.Add(new NpgsqlParameter("exp", NpgsqlTypes.NpgsqlDbType.TimestampTz) { Value = expiresAtUtc.HasValue ? expiresAtUtc.Value.UtcDateTime : DBNull.Value });
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task<string?> GetEphemeralAsync(string ns, string key, bool consumeOnRead = false, CancellationToken cancellationToken = default)
    {
        await EnsureSchemaAsync(cancellationToken).ConfigureAwait(false);
        await using var conn = await _dataSource.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // A consuming read deletes and returns in one statement, so two nodes can never both
        // consume the same value.
        cmd.CommandText = consumeOnRead
            ? "DELETE FROM cluster_ephemeral WHERE ns = @ns AND key = @key AND (expires_at_utc IS NULL OR expires_at_utc > now()) RETURNING value;"
            : "SELECT value FROM cluster_ephemeral WHERE ns = @ns AND key = @key AND (expires_at_utc IS NULL OR expires_at_utc > now());";
        // Expired rows the heartbeat has not yet deleted are filtered out here. A consuming read
        // never deletes an expired row and leaves it for the cleanup.
        cmd.Parameters.AddWithValue("ns", ns);
        cmd.Parameters.AddWithValue("key", key);
        // When no row matched, ExecuteScalar yields null, and the as-cast turns that into a null
        // string.
        return await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
    }

    public async Task DeleteEphemeralAsync(string ns, string key, CancellationToken cancellationToken = default)
    {
        await EnsureSchemaAsync(cancellationToken).ConfigureAwait(false);
        await using var conn = await _dataSource.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Deletes regardless of expiry; a missing row is not an error.
        cmd.CommandText = "DELETE FROM cluster_ephemeral WHERE ns = @ns AND key = @key;";
        cmd.Parameters.AddWithValue("ns", ns);
        cmd.Parameters.AddWithValue("key", key);
        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A session advisory lock on a connection held for the life of the lease; closing the
    /// connection (dispose, crash, network loss) frees the lock for another node.
    /// </summary>
    public async Task<IAsyncDisposable?> TryAcquireLeaderLockAsync(long lockId, CancellationToken cancellationToken = default)
    {
        // On success the connection is not disposed. The advisory lock belongs to this session and
        // stays held only while the connection stays open, so ownership passes to the lease.
        var conn = await _dataSource.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT pg_try_advisory_lock(@id);";
            cmd.Parameters.AddWithValue("id", lockId);
            // pg_try_advisory_lock returns false at once when another session holds the id, so
            // this call never waits. Any result other than true closes the connection and yields
            // null.
            if (await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is not true)
            {
                await conn.DisposeAsync().ConfigureAwait(false);
                return null;
            }
        }
        catch
        {
            // Any failure, cancellation included, closes the connection so no session is left
            // holding the lock.
            await conn.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        var leaseId = Guid.NewGuid();
        // The release callback captures leaseId, so the lease removes exactly its own entry.
        var lease = new AdvisoryLockLease(lockId, conn, () => _heldLocks.TryRemove(leaseId, out _));
        _heldLocks[leaseId] = lease;
        return lease;
    }

    public async Task BroadcastInvalidationAsync(string scope, CancellationToken cancellationToken = default)
    {
        // The event carries this node's id as its origin, and receivers drop payloads from their
        // own node. A null from the serializer means nothing is sent.
        var payload = PostgresClusterWireSerializer.TrySerialize(NodeId, new ClusterInvalidationEvent(scope, NodeId));
        if (payload is null) return;
        await PublishWirePayloadAsync(payload, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Sends one serialized event to every listening node.</summary>
    internal async Task PublishWirePayloadAsync(string payload, CancellationToken ct)
    {
        // Each payload gets a short-lived pooled connection. pg_notify is called with bound
        // parameters, so the payload travels as a value rather than as statement text.
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT pg_notify(@channel, @payload);";
        cmd.Parameters.AddWithValue("channel", PostgresClusterWireSerializer.NotifyChannel);
        cmd.Parameters.AddWithValue("payload", payload);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes this node's roster row, drops expired values and recounts the active nodes.
    /// </summary>
    internal async Task RecordHeartbeatAsync(CancellationToken ct)
    {
        await EnsureSchemaAsync(ct).ConfigureAwait(false);
        ClusterNodeOperationalState state;
        DateTimeOffset? drainStarted;
        string? reason;
        // The snapshot is taken under the lock, and the lock is released before the awaited
        // database call.
        using (_stateLock.EnterScope())
        {
            state = _state;
            drainStarted = _drainStartedUtc;
            reason = _drainReason;
        }

        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // One batch does three jobs: it upserts this node's row using the database clock, deletes
        // expired ephemeral rows, and counts nodes seen within NodeTimeout. The count is the only
        // statement that returns rows, so it is the scalar that is read.
        cmd.CommandText = """
            INSERT INTO cluster_nodes (node_id, hostname, started_at_utc, last_heartbeat_utc, operational_state, held_locks_json, drain_started_utc, drain_reason)
            VALUES (@node, @host, @started, now(), @state, @locks, @drain, @reason)
            ON CONFLICT (node_id) DO UPDATE SET hostname = excluded.hostname, started_at_utc = excluded.started_at_utc,
                last_heartbeat_utc = excluded.last_heartbeat_utc, operational_state = excluded.operational_state,
                held_locks_json = excluded.held_locks_json, drain_started_utc = excluded.drain_started_utc, drain_reason = excluded.drain_reason;
            DELETE FROM cluster_ephemeral WHERE expires_at_utc IS NOT NULL AND expires_at_utc <= now();
            SELECT COUNT(*) FROM cluster_nodes WHERE last_heartbeat_utc > now() - @timeout;
            """;
        cmd.Parameters.AddWithValue("node", NodeId);
        cmd.Parameters.AddWithValue("host", Environment.MachineName);
        cmd.Parameters.AddWithValue("started", _startedAt.UtcDateTime);
        cmd.Parameters.AddWithValue("state", (int)state);
        // Lock ids are written distinct and sorted as a JSON array such as [7,42], which
        // ListActiveNodesAsync reads back as long[].
        cmd.Parameters.AddWithValue("locks", JsonSerializer.Serialize(GetHeldLeaderLocks()));
        cmd.Parameters.Add(new NpgsqlParameter("drain", NpgsqlTypes.NpgsqlDbType.TimestampTz) { Value = drainStarted.HasValue ? drainStarted.Value.UtcDateTime : DBNull.Value });
        cmd.Parameters.AddWithValue("reason", (object?)reason ?? DBNull.Value);
        // NodeTimeout is sent as an interval. With 45 seconds, a node last seen 50 seconds ago is
        // left out of the count.
        cmd.Parameters.AddWithValue("timeout", NodeTimeout);
        var count = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false));
        // The row just written is normally included in the count, and Math.Max keeps the value at
        // least 1.
        Volatile.Write(ref _activePeers, Math.Max(1, count));
    }

    /// <summary>
    /// Uses the same 45-second window as the heartbeat count and orders by node_id so callers get a
    /// stable list.
    /// </summary>
    public async Task<IReadOnlyList<ClusterNodeStatus>> ListActiveNodesAsync(CancellationToken cancellationToken = default)
    {
        await EnsureSchemaAsync(cancellationToken).ConfigureAwait(false);
        await using var conn = await _dataSource.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT node_id, hostname, started_at_utc, last_heartbeat_utc, operational_state, held_locks_json, drain_started_utc, drain_reason
            FROM cluster_nodes WHERE last_heartbeat_utc > now() - @timeout ORDER BY node_id;
            """;
        cmd.Parameters.AddWithValue("timeout", NodeTimeout);
        var list = new List<ClusterNodeStatus>();
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await r.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Timestamps are marked UTC before wrapping, so each DateTimeOffset has a zero offset.
            // A held_locks_json holding JSON null becomes an empty array.
            list.Add(new ClusterNodeStatus(
                r.GetString(0),
                r.GetString(1),
                new DateTimeOffset(DateTime.SpecifyKind(r.GetDateTime(2), DateTimeKind.Utc)),
                new DateTimeOffset(DateTime.SpecifyKind(r.GetDateTime(3), DateTimeKind.Utc)),
                (ClusterNodeOperationalState)r.GetInt32(4),
                JsonSerializer.Deserialize<long[]>(r.GetString(5)) ?? [],
                DrainStartedUtc: r.IsDBNull(6) ? null : new DateTimeOffset(DateTime.SpecifyKind(r.GetDateTime(6), DateTimeKind.Utc)),
                DrainReason: r.IsDBNull(7) ? null : r.GetString(7)));
        }
        return list;
    }

    public ClusterNodeOperationalState GetLocalOperationalState()
    {
        using var _ = _stateLock.EnterScope();
        return _state;
    }

    /// <summary>
    /// This node's state is changed in memory and written with the next heartbeat; another
    /// node's row is updated directly.
    /// </summary>
    public async Task SetNodeOperationalStateAsync(string nodeId, ClusterNodeOperationalState state, string? reason = null, CancellationToken ct = default)
    {
        // A null or blank nodeId means this node; any other id is trimmed before it is compared.
        var target = string.IsNullOrWhiteSpace(nodeId) ? NodeId : nodeId.Trim();
        // Reasons are flattened to one line and capped by OneLine.
        var cleanReason = reason is null ? null : OneLine(reason);
        // Matched case-insensitively against this node's id, while the SQL branch matches node_id
        // exactly.
        if (target.Equals(NodeId, StringComparison.OrdinalIgnoreCase))
        {
            using (_stateLock.EnterScope())
            {
                _state = state;
                if (state == ClusterNodeOperationalState.Active) { _drainStartedUtc = null; _drainReason = null; }
                else
                {
                    // Draining always restarts the drain clock. Any other non-active state keeps
                    // an existing start time and sets one only when none exists. A null reason
                    // keeps the previous reason.
                    if (state == ClusterNodeOperationalState.Draining || _drainStartedUtc is null) _drainStartedUtc = DateTimeOffset.UtcNow;
                    if (cleanReason is not null) _drainReason = cleanReason;
                }
            }
            // The heartbeat writes the change at once instead of waiting for the next scheduled
            // beat.
            await RecordHeartbeatAsync(ct).ConfigureAwait(false);
            return;
        }

        await EnsureSchemaAsync(ct).ConfigureAwait(false);
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // A state of 0 clears both drain fields. Any other state keeps an existing drain start or
        // sets now(), and a null reason keeps the stored one. An unknown node id updates no row
        // and raises no error.
        cmd.CommandText = """
            UPDATE cluster_nodes SET operational_state = @state,
                drain_started_utc = CASE WHEN @state = 0 THEN NULL ELSE COALESCE(drain_started_utc, now()) END,
                drain_reason = CASE WHEN @state = 0 THEN NULL ELSE COALESCE(@reason, drain_reason) END
            WHERE node_id = @node;
            """;
        cmd.Parameters.AddWithValue("state", (int)state);
        cmd.Parameters.AddWithValue("reason", (object?)cleanReason ?? DBNull.Value);
        cmd.Parameters.AddWithValue("node", target);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    private static string OneLine(string reason)
    {
        // CR and LF become spaces, then the text is trimmed and cut to 300 characters. For
        // example, a 450-character reason keeps its first 300.
        var t = reason.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return t.Length > 300 ? t[..300] : t;
    }

    /// <summary>
    /// Distinct and sorted so the roster JSON is stable. An empty map returns an empty array
    /// without running the query.
    /// </summary>
    public IReadOnlyList<long> GetHeldLeaderLocks()
        => _heldLocks.IsEmpty ? Array.Empty<long>() : _heldLocks.Values.Select(l => l.LockId).Distinct().OrderBy(id => id).ToArray();

    public async Task ReleaseAllLeaderLocksAsync(CancellationToken ct = default)
    {
        // Iterates a snapshot, since each dispose removes its entry while the loop runs. One
        // failing lease does not stop the rest from being released.
        foreach (var lease in _heldLocks.Values.ToArray())
        {
            try { await lease.DisposeAsync().ConfigureAwait(false); }
            catch { /* best-effort */ }
        }
    }

    /// <summary>Streaming replicas as the primary sees them in pg_stat_replication.</summary>
    public async Task<IReadOnlyList<ClusterReplicationPeerMetric>> GetReplicationTelemetryAsync(CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT COALESCE(application_name, ''), COALESCE(client_addr::text, ''), COALESCE(state, ''), COALESCE(sync_state, ''),
                   COALESCE(pg_wal_lsn_diff(pg_current_wal_lsn(), replay_lsn), 0)::bigint,
                   EXTRACT(EPOCH FROM replay_lag) * 1000.0, EXTRACT(EPOCH FROM write_lag) * 1000.0, EXTRACT(EPOCH FROM flush_lag) * 1000.0
            FROM pg_stat_replication;
            """;
        var list = new List<ClusterReplicationPeerMetric>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            list.Add(new ClusterReplicationPeerMetric(
                r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetInt64(4),
                r.IsDBNull(5) ? null : Convert.ToDouble(r.GetValue(5)),
                r.IsDBNull(6) ? null : Convert.ToDouble(r.GetValue(6)),
                r.IsDBNull(7) ? null : Convert.ToDouble(r.GetValue(7))));
        }
        return list;
    }

    /// <summary>
    /// Disposing the coordinator releases every held leader lock, while roster rows and stored
    /// values remain in the database.
    /// </summary>
    public async ValueTask DisposeAsync() => await ReleaseAllLeaderLocksAsync().ConfigureAwait(false);

    /// <summary>
    /// Owns the connection that holds one advisory lock; the lock lasts as long as that
    /// connection's session unless it is unlocked first.
    /// </summary>
    private sealed class AdvisoryLockLease(long lockId, NpgsqlConnection connection, Action onReleased) : IAsyncDisposable
    {
        private int _disposed;
        public long LockId { get; } = lockId;

        public async ValueTask DisposeAsync()
        {
            // The interlocked exchange makes dispose idempotent across threads: only the first
            // call unlocks, runs the callback and closes the connection.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            try
            {
                await using var cmd = connection.CreateCommand();
                cmd.CommandText = "SELECT pg_advisory_unlock(@id);";
                cmd.Parameters.AddWithValue("id", LockId);
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
            finally
            {
                // Runs even when the unlock failed, so the lease is always removed from the
                // coordinator's map.
                onReleased();
                // Closing the session releases the lock even if the unlock above failed.
                await connection.DisposeAsync().ConfigureAwait(false);
            }
        }
    }
}
