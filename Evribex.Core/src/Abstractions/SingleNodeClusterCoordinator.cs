/*
 * Implements the coordinator contract for one process on its own: the shared and ephemeral stores
 * drop writes and read back null, every leader-lock request succeeds, and the node list holds only
 * this process. Local state is kept for the parts that still matter. The session signing key is
 * fixed at construction. Outstanding lock leases sit in a map, and each lease removes itself when
 * disposed. The operational state and its drain details are guarded by one lock, so
 * ListActiveNodesAsync reads a consistent snapshot.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace Evribex.Core.Abstractions;

public sealed class SingleNodeClusterCoordinator : IClusterCoordinator
{
    private readonly DateTimeOffset _startedAt = DateTimeOffset.UtcNow;
    private readonly byte[] _signingKey;
    private readonly Lock _stateLock = new();
    private readonly ConcurrentDictionary<Guid, SingleNodeLockLease> _heldLocks = new();
    private ClusterNodeOperationalState _operationalState = ClusterNodeOperationalState.Active;
    private DateTimeOffset? _drainStartedUtc;
    private string? _drainReason;

    public SingleNodeClusterCoordinator(ClusterOptions? options = null, string? persistenceDirectory = null)
    {
        // A configured secret is trimmed and hashed with SHA-256 into a 32-byte key, so the same
        // secret gives the same key across restarts. Without one, the key comes from the
        // persistence directory.
        NodeId = options?.ResolveNodeId() ?? Environment.MachineName;
        if (!string.IsNullOrWhiteSpace(options?.SessionSigningKey))
            _signingKey = SHA256.HashData(Encoding.UTF8.GetBytes(options.SessionSigningKey.Trim()));
        else
            _signingKey = LoadOrCreatePersistedSigningKey(persistenceDirectory);
    }

    public bool IsClusterActive => false;
    public string NodeId { get; }
    public string BackplaneMode => "SingleNode-InMemory";
    public int ActivePeerCount => 1;

    /// <summary>
    /// With no directory, a fresh random 32-byte key is returned, so signed sessions do not survive
    /// a restart.
    /// </summary>
    private static byte[] LoadOrCreatePersistedSigningKey(string? persistenceDirectory)
    {
        if (string.IsNullOrWhiteSpace(persistenceDirectory))
            return RandomNumberGenerator.GetBytes(32);

        try
        {
            Directory.CreateDirectory(persistenceDirectory);
            var path = Path.Combine(persistenceDirectory, "session-signing.key");
            if (File.Exists(path))
            {
                var existing = File.ReadAllText(path, Encoding.UTF8).Trim();
                if (!string.IsNullOrWhiteSpace(existing))
                {
                    var bytes = Convert.FromBase64String(existing);
                    // A stored key is used only if it decodes to at least 32 bytes. An empty or
                    // shorter value falls through and is replaced by a newly generated key.
                    if (bytes.Length >= 32)
                        return bytes;
                }
            }

            var key = RandomNumberGenerator.GetBytes(32);
            // The key is written to a uniquely named temp file and then moved over the target, so
            // a reader never sees a half-written key file.
            var tmpPath = Path.Combine(persistenceDirectory, $"session-signing.{Guid.NewGuid():N}.tmp");
            File.WriteAllText(tmpPath, Convert.ToBase64String(key), Encoding.UTF8);
            File.Move(tmpPath, path, overwrite: true);
            return key;
        }
        catch
        {
            // Any I/O or base64 failure falls back to a random key for this process only instead
            // of failing construction.
            return RandomNumberGenerator.GetBytes(32);
        }
    }

    public byte[] GetSessionSigningKey() => _signingKey;

    public Task InitializeAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task<string?> GetSharedValueAsync(string key, CancellationToken cancellationToken = default)
        => Task.FromResult<string?>(null);

    public Task SetSharedValueAsync(string key, string value, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    public Task SetEphemeralAsync(string ns, string key, string value, TimeSpan ttl, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    public Task<string?> GetEphemeralAsync(string ns, string key, bool consumeOnRead = false, CancellationToken cancellationToken = default)
        => Task.FromResult<string?>(null);

    public Task DeleteEphemeralAsync(string ns, string key, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    /// <summary>
    /// Each call gets its own Guid entry, so two acquisitions of the same lockId exist side by side
    /// as separate leases.
    /// </summary>
    public Task<IAsyncDisposable?> TryAcquireLeaderLockAsync(long lockId, CancellationToken cancellationToken = default)
    {
        var leaseId = Guid.NewGuid();
        var lease = new SingleNodeLockLease(lockId, () =>
        {
            // The lease's dispose callback removes only its own entry.
            _heldLocks.TryRemove(leaseId, out _);
            return;
        });
        _heldLocks[leaseId] = lease;
        return Task.FromResult<IAsyncDisposable?>(lease);
    }

    public Task BroadcastInvalidationAsync(string scope, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    public ClusterNodeOperationalState GetLocalOperationalState()
    {
        using var _ = _stateLock.EnterScope();
        return _operationalState;
    }

    public Task SetNodeOperationalStateAsync(
        string nodeId,
        ClusterNodeOperationalState state,
        string? reason = null,
        CancellationToken ct = default)
    {
        // A blank nodeId means this node. Any other node's ID is ignored, compared without regard
        // to case.
        var effective = string.IsNullOrWhiteSpace(nodeId) ? NodeId : nodeId.Trim();
        if (!effective.Equals(NodeId, StringComparison.OrdinalIgnoreCase))
            return Task.CompletedTask;

        using (_stateLock.EnterScope())
        {
            _operationalState = state;
            if (state == ClusterNodeOperationalState.Active)
            {
                // Going back to Active clears the drain time and reason and returns early, so a
                // reason passed along with Active is dropped.
                _drainStartedUtc = null;
                _drainReason = null;
                return Task.CompletedTask;
            }
            else if (state == ClusterNodeOperationalState.Draining)
            {
                // Draining restarts the timestamp on every call, while Maintenance keeps an
                // existing start. For example, Draining followed by Maintenance keeps the Draining
                // time.
                _drainStartedUtc = DateTimeOffset.UtcNow;
            }
            else if (state == ClusterNodeOperationalState.Maintenance && _drainStartedUtc is null)
            {
                _drainStartedUtc = DateTimeOffset.UtcNow;
            }

            // A null reason leaves the earlier reason in place.
            if (reason is not null)
            {
                var t = reason.Replace('\r', ' ').Replace('\n', ' ').Trim();
                // Line breaks become spaces and the text is cut to 300 characters, so a
                // 450-character reason keeps only its first 300.
                _drainReason = t.Length > 300 ? t[..300] : t;
            }
        }

        return Task.CompletedTask;
    }

    public IReadOnlyList<long> GetHeldLeaderLocks()
    {
        if (_heldLocks.IsEmpty)
            return Array.Empty<long>();
        // Distinct is needed because several leases can share a lockId. For example, leases for 7,
        // 3 and 7 give [3, 7].
        return _heldLocks.Values.Select(l => l.LockId).Distinct().OrderBy(id => id).ToArray();
    }

    public async Task ReleaseAllLeaderLocksAsync(CancellationToken ct = default)
    {
        // Each dispose removes its entry from the map, so a snapshot is taken before the loop.
        var leases = _heldLocks.Values.ToArray();
        foreach (var lease in leases)
        {
            try
            {
                await lease.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
                // best-effort
            }
        }

        // Clearing drops any entries still left after failed disposals.
        _heldLocks.Clear();
    }

    public Task<IReadOnlyList<ClusterReplicationPeerMetric>> GetReplicationTelemetryAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<ClusterReplicationPeerMetric>>(Array.Empty<ClusterReplicationPeerMetric>());

    public Task<IReadOnlyList<ClusterNodeStatus>> ListActiveNodesAsync(CancellationToken cancellationToken = default)
    {
        ClusterNodeOperationalState st;
        DateTimeOffset? drainedUtc;
        string? why;
        // The three fields are copied together under the lock, so the state, drain time and reason
        // all come from one moment.
        using (_stateLock.EnterScope())
        {
            st = _operationalState;
            drainedUtc = _drainStartedUtc;
            why = _drainReason;
        }

        // Returns a single entry for this node. Held locks are read outside the state lock.
        return Task.FromResult<IReadOnlyList<ClusterNodeStatus>>(
        [
            new ClusterNodeStatus(
                NodeId,
                Environment.MachineName,
                _startedAt,
                DateTimeOffset.UtcNow,
                st,
                GetHeldLeaderLocks(),
                null,
                null,
                true,
                drainedUtc,
                why)
        ]);
    }

    private sealed class SingleNodeLockLease : IAsyncDisposable
    {
        private readonly Action _onDisposed;
        private int _disposed;

        public SingleNodeLockLease(long lockId, Action onDisposed)
        {
            _onDisposed = onDisposed;
            LockId = lockId;
        }

        public long LockId { get; }

        public ValueTask DisposeAsync()
        {
            // The exchange makes the removal callback run at most once, even if the lease is
            // disposed repeatedly or concurrently.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                _onDisposed();
            return ValueTask.CompletedTask;
        }
    }
}
