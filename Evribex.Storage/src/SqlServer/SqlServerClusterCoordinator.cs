/*
 * Coordinates the nodes of a cluster through tables in one shared SQL Server database, which are
 * created on first use. It keeps a roster row per node that the heartbeat refreshes, a key/value
 * table whose rows may expire, an append-only event table, and exclusive leader locks held by
 * dedicated open connections. Most public calls open a short-lived connection of their own and
 * first ensure the schema exists. Node state and held leases live in memory and reach the roster
 * only when RecordHeartbeatAndCleanupAsync runs. InitializeAsync is expected to run first: it
 * ensures the schema, loads the signing key and writes the first heartbeat.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Storage.Cluster;

namespace Evribex.Storage.SqlServer;

/// <summary>
/// Cluster backplane on the shared SQL Server database: node roster in <c>dbo.cluster_nodes</c>,
/// shared and expiring values in <c>dbo.cluster_ephemeral</c>, leader locks as session app locks
/// (sp_getapplock), and events as rows of <c>dbo.cluster_events</c> that
/// <see cref="SqlServerClusterHostedService"/> tails on every node.
/// </summary>
public sealed class SqlServerClusterCoordinator : IClusterCoordinator, IAsyncDisposable
{
    /// <summary>
    /// A node counts as active only while its last heartbeat is newer than 45 seconds on the server
    /// clock. Both the peer count and ListActiveNodesAsync use this window.
    /// </summary>
    private static readonly TimeSpan NodeTimeout = TimeSpan.FromSeconds(45);
    /// <summary>Event rows older than this are deleted by the heartbeat; tails read far newer rows.</summary>
    private static readonly TimeSpan EventRetention = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Namespace for values with no expiry, including the cluster signing key below. It shares the
    /// ephemeral table with caller namespaces, so a caller passing this name reaches the same rows.
    /// </summary>
    private const string SharedNamespace = "__shared";
    private const string SigningKeyName = "cluster.session-signing-key";

    private readonly ClusterOptions _options;
    private readonly DateTimeOffset _startedAt = DateTimeOffset.UtcNow;
    /// <summary>
    /// Keyed by a fresh Guid per acquisition, not by lock id. Each lease removes its own entry when
    /// disposed, and GetHeldLeaderLocks removes duplicate ids when reporting.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, AppLockLease> _heldLocks = new();
    /// <summary>
    /// Lets only one caller at a time run the schema batch; _schemaReady is volatile so the fast
    /// path can skip the semaphore once the batch has succeeded.
    /// </summary>
    private readonly SemaphoreSlim _schemaGate = new(1, 1);
    /// <summary>
    /// Guards _state, _drainStartedUtc and _drainReason together, so a heartbeat never writes a
    /// state paired with another state's drain fields.
    /// </summary>
    private readonly Lock _stateLock = new();
    private volatile bool _schemaReady;
    private byte[]? _signingKey;
    /// <summary>
    /// Starts at 1 and is never written below 1, because the local node always counts itself even
    /// before its first heartbeat.
    /// </summary>
    private int _activePeers = 1;
    private ClusterNodeOperationalState _state = ClusterNodeOperationalState.Active;
    private DateTimeOffset? _drainStartedUtc;
    private string? _drainReason;

    public SqlServerClusterCoordinator(string connectionString, IOptions<ClusterOptions> options)
    {
        ConnectionString = connectionString;
        _options = options.Value;
        NodeId = _options.ResolveNodeId();
    }

    public string ConnectionString { get; }
    public bool IsClusterActive => true;
    public string NodeId { get; }
    public string BackplaneMode => "SqlServer-EventTable";
    public int ActivePeerCount => Volatile.Read(ref _activePeers);

    private async Task<SqlConnection> OpenAsync(CancellationToken ct)
    {
        var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync(ct).ConfigureAwait(false);
        return conn;
    }

    /// <summary>
    /// Returns the cached key when loaded; otherwise it blocks the calling thread on the async
    /// load, including its database round trip.
    /// </summary>
    public byte[] GetSessionSigningKey()
    {
        if (_signingKey is { } key) return key;
        return LoadSigningKeyAsync(CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Order matters: the key load needs the schema, and the heartbeat puts this node in the roster
    /// and sets the peer count before other code reads them.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await EnsureSchemaAsync(cancellationToken).ConfigureAwait(false);
        await LoadSigningKeyAsync(cancellationToken).ConfigureAwait(false);
        await using var conn = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await RecordHeartbeatAndCleanupAsync(conn, cancellationToken).ConfigureAwait(false);
    }

    private async Task<byte[]> LoadSigningKeyAsync(CancellationToken ct)
    {
        // A configured key skips the database entirely. SHA-256 over its trimmed UTF-8 bytes
        // always yields 32 bytes, identical on every node with the same setting.
        if (!string.IsNullOrWhiteSpace(_options.SessionSigningKey))
            return _signingKey = SHA256.HashData(Encoding.UTF8.GetBytes(_options.SessionSigningKey.Trim()));

        // The first node stores a random key; all nodes read that one back.
        await EnsureSchemaAsync(ct).ConfigureAwait(false);
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // UPDLOCK and HOLDLOCK hold the key range from the check until the insert, so when nodes
        // start together only the first random value is stored. Every node then reads back that
        // same stored value. A NULL expiry keeps the row safe from heartbeat cleanup.
        cmd.CommandText = """
            IF NOT EXISTS (SELECT 1 FROM dbo.cluster_ephemeral WITH (UPDLOCK, HOLDLOCK) WHERE ns = @ns AND [key] = @key)
                INSERT INTO dbo.cluster_ephemeral (ns, [key], value, expires_at_utc) VALUES (@ns, @key, @value, NULL);
            SELECT value FROM dbo.cluster_ephemeral WHERE ns = @ns AND [key] = @key;
            """;
        cmd.Parameters.AddWithValue("@ns", SharedNamespace);
        cmd.Parameters.AddWithValue("@key", SigningKeyName);
        cmd.Parameters.AddWithValue("@value", Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
        var stored = (string?)await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // Overwrites any cached key; a row created here holds 32 random bytes as Base64.
        return _signingKey = Convert.FromBase64String(stored!);
    }

    private async Task EnsureSchemaAsync(CancellationToken ct)
    {
        // Double-checked: the unguarded read avoids the semaphore once the schema exists, and the
        // second check inside stops a waiter from rerunning the batch.
        if (_schemaReady) return;
        await _schemaGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_schemaReady) return;
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                IF OBJECT_ID(N'dbo.cluster_nodes', N'U') IS NULL
                    CREATE TABLE dbo.cluster_nodes (
                        node_id NVARCHAR(128) NOT NULL PRIMARY KEY,
                        hostname NVARCHAR(256) NOT NULL,
                        started_at_utc DATETIMEOFFSET(7) NOT NULL,
                        last_heartbeat_utc DATETIMEOFFSET(7) NOT NULL,
                        operational_state INT NOT NULL DEFAULT 0,
                        held_locks_json NVARCHAR(MAX) NOT NULL DEFAULT N'[]',
                        drain_started_utc DATETIMEOFFSET(7) NULL,
                        drain_reason NVARCHAR(300) NULL
                    );
                IF OBJECT_ID(N'dbo.cluster_ephemeral', N'U') IS NULL
                    CREATE TABLE dbo.cluster_ephemeral (
                        ns NVARCHAR(128) NOT NULL,
                        [key] NVARCHAR(256) NOT NULL,
                        value NVARCHAR(MAX) NOT NULL,
                        expires_at_utc DATETIMEOFFSET(7) NULL,
                        PRIMARY KEY (ns, [key])
                    );
                IF OBJECT_ID(N'dbo.cluster_events', N'U') IS NULL
                    CREATE TABLE dbo.cluster_events (
                        seq_id BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
                        origin_node NVARCHAR(128) NOT NULL,
                        payload NVARCHAR(MAX) NOT NULL,
                        created_at_utc DATETIMEOFFSET(7) NOT NULL DEFAULT SYSUTCDATETIME()
                    );
                """;
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            // Set only after the batch succeeds. If it throws, the flag stays false and the next
            // call retries; the finally still releases the gate.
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
    /// Expiry comes from the local clock but is compared with the server's SYSDATETIMEOFFSET, so
    /// clock skew between them shortens or lengthens the ttl. For example, a 30 s ttl from a node
    /// running 10 s slow lasts about 20 s.
    /// </summary>
    public Task SetEphemeralAsync(string ns, string key, string value, TimeSpan ttl, CancellationToken cancellationToken = default)
        => UpsertValueAsync(ns, key, value, DateTimeOffset.UtcNow.Add(ttl), cancellationToken);

    private async Task UpsertValueAsync(string ns, string key, string value, DateTimeOffset? expiresAtUtc, CancellationToken ct)
    {
        await EnsureSchemaAsync(ct).ConfigureAwait(false);
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // MERGE under HOLDLOCK makes the upsert atomic across nodes; a second write to the same
        // key replaces both value and expiry.
        cmd.CommandText = """
            MERGE dbo.cluster_ephemeral WITH (HOLDLOCK) AS t
            USING (SELECT @ns AS ns, @key AS [key]) AS s ON t.ns = s.ns AND t.[key] = s.[key]
            WHEN MATCHED THEN UPDATE SET value = @value, expires_at_utc = @exp
            WHEN NOT MATCHED THEN INSERT (ns, [key], value, expires_at_utc) VALUES (@ns, @key, @value, @exp);
            """;
        cmd.Parameters.AddWithValue("@ns", ns);
        cmd.Parameters.AddWithValue("@key", key);
        cmd.Parameters.AddWithValue("@value", value);
        // A null expiry is stored as NULL, meaning the row never expires. The type is set
        // explicitly because AddWithValue cannot infer a SQL type from DBNull.
        cmd.Parameters.Add("@exp", System.Data.SqlDbType.DateTimeOffset).Value = expiresAtUtc.HasValue ? expiresAtUtc.Value : DBNull.Value;
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task<string?> GetEphemeralAsync(string ns, string key, bool consumeOnRead = false, CancellationToken cancellationToken = default)
    {
        await EnsureSchemaAsync(cancellationToken).ConfigureAwait(false);
        await using var conn = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // OUTPUT on the DELETE makes a consuming read atomic across nodes.
        cmd.CommandText = consumeOnRead
            ? "DELETE FROM dbo.cluster_ephemeral OUTPUT DELETED.value WHERE ns = @ns AND [key] = @key AND (expires_at_utc IS NULL OR expires_at_utc > SYSDATETIMEOFFSET());"
            : "SELECT value FROM dbo.cluster_ephemeral WHERE ns = @ns AND [key] = @key AND (expires_at_utc IS NULL OR expires_at_utc > SYSDATETIMEOFFSET());";
        cmd.Parameters.AddWithValue("@ns", ns);
        cmd.Parameters.AddWithValue("@key", key);
        return await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
    }

    public async Task DeleteEphemeralAsync(string ns, string key, CancellationToken cancellationToken = default)
    {
        await EnsureSchemaAsync(cancellationToken).ConfigureAwait(false);
        await using var conn = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM dbo.cluster_ephemeral WHERE ns = @ns AND [key] = @key;";
        cmd.Parameters.AddWithValue("@ns", ns);
        cmd.Parameters.AddWithValue("@key", key);
        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A session-owned app lock on a connection kept open for the lease; closing the connection
    /// releases it, so a crashed node cannot keep the leadership.
    /// </summary>
    public async Task<IAsyncDisposable?> TryAcquireLeaderLockAsync(long lockId, CancellationToken cancellationToken = default)
    {
        // Not wrapped in a using: on success the connection must stay open for the lease's
        // lifetime and is owned by AppLockLease from then on.
        var conn = await OpenAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var cmd = conn.CreateCommand();
            // LockTimeout 0 returns immediately with a negative code when another session holds
            // the resource, so the caller never waits for leadership.
            cmd.CommandText = "EXEC @rc = sp_getapplock @Resource = @res, @LockMode = 'Exclusive', @LockOwner = 'Session', @LockTimeout = 0;";
            cmd.Parameters.AddWithValue("@res", LockResource(lockId));
            var rc = cmd.Parameters.Add("@rc", System.Data.SqlDbType.Int);
            rc.Direction = System.Data.ParameterDirection.Output;
            await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            // 0 = granted at once, 1 = granted after waiting; negative = not granted.
            if (rc.Value is not int code || code < 0)
            {
                await conn.DisposeAsync().ConfigureAwait(false);
                return null;
            }
        }
        catch
        {
            // Any failure before a lease exists closes the connection, so no lock is left attached
            // to an orphaned session.
            await conn.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        // The lease is registered only after the lock is granted, and its callback removes exactly
        // this entry even when the same lockId is held more than once.
        var leaseId = Guid.NewGuid();
        var lease = new AppLockLease(lockId, conn, () => _heldLocks.TryRemove(leaseId, out _));
        _heldLocks[leaseId] = lease;
        return lease;
    }

    /// <summary>
    /// Invariant culture gives every node the same resource name for one id; lock id 7 becomes
    /// "evribex-leader-7".
    /// </summary>
    private static string LockResource(long lockId) => "evribex-leader-" + lockId.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public async Task BroadcastInvalidationAsync(string scope, CancellationToken cancellationToken = default)
    {
        // When serialization yields null, nothing is published and the call returns without an
        // error.
        var payload = PostgresClusterWireSerializer.TrySerialize(NodeId, new ClusterInvalidationEvent(scope, NodeId));
        if (payload is null) return;
        await PublishWirePayloadAsync(payload, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Appends one serialized event for the other nodes' tails.</summary>
    public async Task PublishWirePayloadAsync(string payload, CancellationToken ct)
    {
        await EnsureSchemaAsync(ct).ConfigureAwait(false);
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // seq_id and created_at_utc are filled by the server, so event order is the identity
        // order, not the order of client clocks.
        cmd.CommandText = "INSERT INTO dbo.cluster_events (origin_node, payload) VALUES (@node, @payload);";
        cmd.Parameters.AddWithValue("@node", NodeId);
        cmd.Parameters.AddWithValue("@payload", payload);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes this node's roster row, deletes old event rows and expired values, and recounts the
    /// active nodes, on the caller's open connection.
    /// </summary>
    public async Task RecordHeartbeatAndCleanupAsync(SqlConnection conn, CancellationToken ct)
    {
        await EnsureSchemaAsync(ct).ConfigureAwait(false);
        ClusterNodeOperationalState state;
        DateTimeOffset? drainStarted;
        string? reason;
        // Copies the three fields under the lock so the row written below describes one consistent
        // state even if SetNodeOperationalStateAsync runs concurrently.
        using (_stateLock.EnterScope())
        {
            state = _state;
            drainStarted = _drainStartedUtc;
            reason = _drainReason;
        }

        await using var cmd = conn.CreateCommand();
        // One round trip upserts this node's row with the server time as heartbeat, deletes events
        // older than the retention, deletes expired values, and counts nodes heard within the
        // timeout. The count includes this node, because its row was refreshed earlier in the same
        // batch.
        cmd.CommandText = """
            MERGE dbo.cluster_nodes WITH (HOLDLOCK) AS t
            USING (SELECT @node AS node_id) AS s ON t.node_id = s.node_id
            WHEN MATCHED THEN UPDATE SET hostname = @host, started_at_utc = @started, last_heartbeat_utc = SYSDATETIMEOFFSET(),
                operational_state = @state, held_locks_json = @locks, drain_started_utc = @drain, drain_reason = @reason
            WHEN NOT MATCHED THEN INSERT (node_id, hostname, started_at_utc, last_heartbeat_utc, operational_state, held_locks_json, drain_started_utc, drain_reason)
                VALUES (@node, @host, @started, SYSDATETIMEOFFSET(), @state, @locks, @drain, @reason);
            DELETE FROM dbo.cluster_events WHERE created_at_utc < DATEADD(SECOND, -@retention, SYSUTCDATETIME());
            DELETE FROM dbo.cluster_ephemeral WHERE expires_at_utc IS NOT NULL AND expires_at_utc <= SYSDATETIMEOFFSET();
            SELECT COUNT(*) FROM dbo.cluster_nodes WHERE last_heartbeat_utc > DATEADD(SECOND, -@timeout, SYSDATETIMEOFFSET());
            """;
        cmd.Parameters.AddWithValue("@node", NodeId);
        cmd.Parameters.AddWithValue("@host", Environment.MachineName);
        cmd.Parameters.AddWithValue("@started", _startedAt);
        cmd.Parameters.AddWithValue("@state", (int)state);
        // Stored as a JSON array of sorted, distinct lock ids, for example [3,7], or [] when no
        // lock is held.
        cmd.Parameters.AddWithValue("@locks", JsonSerializer.Serialize(GetHeldLeaderLocks()));
        cmd.Parameters.Add("@drain", System.Data.SqlDbType.DateTimeOffset).Value = drainStarted.HasValue ? drainStarted.Value : DBNull.Value;
        cmd.Parameters.Add("@reason", System.Data.SqlDbType.NVarChar, 300).Value = (object?)reason ?? DBNull.Value;
        // Passed as whole seconds: 600 for event retention and 45 for the node timeout.
        cmd.Parameters.AddWithValue("@retention", (int)EventRetention.TotalSeconds);
        cmd.Parameters.AddWithValue("@timeout", (int)NodeTimeout.TotalSeconds);
        var count = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false));
        // A count of 0 from the query still gives a peer count of 1.
        Volatile.Write(ref _activePeers, Math.Max(1, count));
    }

    public async Task<IReadOnlyList<ClusterNodeStatus>> ListActiveNodesAsync(CancellationToken cancellationToken = default)
    {
        await EnsureSchemaAsync(cancellationToken).ConfigureAwait(false);
        await using var conn = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT node_id, hostname, started_at_utc, last_heartbeat_utc, operational_state, held_locks_json, drain_started_utc, drain_reason
            FROM dbo.cluster_nodes WHERE last_heartbeat_utc > DATEADD(SECOND, -@timeout, SYSDATETIMEOFFSET()) ORDER BY node_id;
            """;
        cmd.Parameters.AddWithValue("@timeout", (int)NodeTimeout.TotalSeconds);
        var list = new List<ClusterNodeStatus>();
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await r.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            list.Add(new ClusterNodeStatus(
                r.GetString(0),
                r.GetString(1),
                r.GetDateTimeOffset(2),
                r.GetDateTimeOffset(3),
                (ClusterNodeOperationalState)r.GetInt32(4),
                JsonSerializer.Deserialize<long[]>(r.GetString(5)) ?? [],
                DrainStartedUtc: r.IsDBNull(6) ? null : r.GetDateTimeOffset(6),
                DrainReason: r.IsDBNull(7) ? null : r.GetString(7)));
        }
        return list;
    }

    public ClusterNodeOperationalState GetLocalOperationalState()
    {
        using var _ = _stateLock.EnterScope();
        return _state;
    }

    public async Task SetNodeOperationalStateAsync(string nodeId, ClusterNodeOperationalState state, string? reason = null, CancellationToken ct = default)
    {
        // A blank id targets this node; the match against NodeId ignores case, so "NODE-A" and
        // "node-a" both take the local path.
        var target = string.IsNullOrWhiteSpace(nodeId) ? NodeId : nodeId.Trim();
        var cleanReason = reason is null ? null : OneLine(reason);
        if (target.Equals(NodeId, StringComparison.OrdinalIgnoreCase))
        {
            using (_stateLock.EnterScope())
            {
                _state = state;
                // Active clears drain data. Draining always restarts the drain clock, while other
                // non-active states set it only when missing. A null reason keeps the earlier
                // reason.
                if (state == ClusterNodeOperationalState.Active) { _drainStartedUtc = null; _drainReason = null; }
                else
                {
                    if (state == ClusterNodeOperationalState.Draining || _drainStartedUtc is null) _drainStartedUtc = DateTimeOffset.UtcNow;
                    if (cleanReason is not null) _drainReason = cleanReason;
                }
            }
            // An immediate heartbeat writes the new state to the roster instead of waiting for the
            // next scheduled one.
            await using var own = await OpenAsync(ct).ConfigureAwait(false);
            await RecordHeartbeatAndCleanupAsync(own, ct).ConfigureAwait(false);
            return;
        }

        await EnsureSchemaAsync(ct).ConfigureAwait(false);
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // For another node, only its roster row changes. A state value of 0 clears both drain
        // columns; any other value keeps an existing drain start, and a null reason keeps the
        // stored reason.
        cmd.CommandText = """
            UPDATE dbo.cluster_nodes SET operational_state = @state,
                drain_started_utc = CASE WHEN @state = 0 THEN NULL ELSE COALESCE(drain_started_utc, SYSDATETIMEOFFSET()) END,
                drain_reason = CASE WHEN @state = 0 THEN NULL ELSE COALESCE(@reason, drain_reason) END
            WHERE node_id = @node;
            """;
        cmd.Parameters.AddWithValue("@state", (int)state);
        // The 300-character size matches the drain_reason column and the clipping done in OneLine.
        cmd.Parameters.Add("@reason", System.Data.SqlDbType.NVarChar, 300).Value = (object?)cleanReason ?? DBNull.Value;
        cmd.Parameters.AddWithValue("@node", target);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    private static string OneLine(string reason)
    {
        // Line breaks become spaces, so "a\r\nb" becomes "a  b". The result is then clipped to 300
        // characters.
        var t = reason.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return t.Length > 300 ? t[..300] : t;
    }

    public IReadOnlyList<long> GetHeldLeaderLocks()
        => _heldLocks.IsEmpty ? Array.Empty<long>() : _heldLocks.Values.Select(l => l.LockId).Distinct().OrderBy(id => id).ToArray();

    public async Task ReleaseAllLeaderLocksAsync(CancellationToken ct = default)
    {
        // Takes a snapshot first, because each dispose removes its own entry from the dictionary.
        // A failing release is ignored so the remaining leases are still released.
        foreach (var lease in _heldLocks.Values.ToArray())
        {
            try { await lease.DisposeAsync().ConfigureAwait(false); }
            catch { /* best-effort */ }
        }
    }

    /// <summary>
    /// Disposal releases leader locks only; the roster row stays until its heartbeat ages out of
    /// the 45-second window.
    /// </summary>
    public async ValueTask DisposeAsync() => await ReleaseAllLeaderLocksAsync().ConfigureAwait(false);

    private sealed class AppLockLease(long lockId, SqlConnection connection, Action onReleased) : IAsyncDisposable
    {
        /// <summary>
        /// 0 while the lease is live and 1 once disposal has begun.
        /// </summary>
        private int _disposed;
        public long LockId { get; } = lockId;

        public async ValueTask DisposeAsync()
        {
            // The atomic exchange makes disposal run once; any later or concurrent call returns at
            // once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            try
            {
                // The explicit release runs on the lease's own session, which owns the lock. If it
                // throws, the finally block still unregisters the lease and closes the connection,
                // which also drops a session-owned lock.
                await using var cmd = connection.CreateCommand();
                cmd.CommandText = "EXEC sp_releaseapplock @Resource = @res, @LockOwner = 'Session';";
                cmd.Parameters.AddWithValue("@res", LockResource(LockId));
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
            finally
            {
                onReleased();
                await connection.DisposeAsync().ConfigureAwait(false);
            }
        }
    }
}
