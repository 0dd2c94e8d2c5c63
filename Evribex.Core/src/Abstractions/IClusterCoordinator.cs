namespace Evribex.Core.Abstractions;

/// <summary>
/// Abstraction boundary for multi-node coordination. It ships with a deterministic
/// single-node coordinator so the runtime and IMH code unify on one seam without
/// compromising single-node behavior.
/// </summary>
public interface IClusterCoordinator
{
    /// <summary>
    /// False when no backplane is in use; the single-node coordinator always reports false.
    /// </summary>
    bool IsClusterActive { get; }

    string NodeId { get; }

    /// <summary>
    /// Backplane implementation surfaced to operators for decentralization auditing.
    /// </summary>
    string BackplaneMode { get; }

    /// <summary>
    /// Number of healthy peer nodes observed by the router/control surface. Single-node
    /// coordinators report <c>1</c>.
    /// </summary>
    int ActivePeerCount { get; }

    /// <summary>
    /// The single-node coordinator always returns a key of at least 32 bytes.
    /// </summary>
    byte[] GetSessionSigningKey();

    Task InitializeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Null means no value is stored. The single-node coordinator always returns null, so callers
    /// must handle a miss.
    /// </summary>
    Task<string?> GetSharedValueAsync(string key, CancellationToken cancellationToken = default);

    Task SetSharedValueAsync(string key, string value, CancellationToken cancellationToken = default);

    /// <summary>
    /// Entries live only for ttl. A single-node call stores nothing.
    /// </summary>
    Task SetEphemeralAsync(string ns, string key, string value, TimeSpan ttl, CancellationToken cancellationToken = default);

    Task<string?> GetEphemeralAsync(string ns, string key, bool consumeOnRead = false, CancellationToken cancellationToken = default);

    Task DeleteEphemeralAsync(string ns, string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// A null result means the lock was not taken; disposing the returned handle releases it.
    /// </summary>
    Task<IAsyncDisposable?> TryAcquireLeaderLockAsync(long lockId, CancellationToken cancellationToken = default);

    Task BroadcastInvalidationAsync(string scope, CancellationToken cancellationToken = default);

    /// <summary>
    /// A single-node coordinator returns exactly one entry, describing this process.
    /// </summary>
    Task<IReadOnlyList<ClusterNodeStatus>> ListActiveNodesAsync(CancellationToken cancellationToken = default);

    /// <summary>High availability: roster entry for this process only.</summary>
    ClusterNodeOperationalState GetLocalOperationalState() => ClusterNodeOperationalState.Active;

    /// <summary>Updates operational state on the backplane (HA / rolling operations).</summary>
    Task SetNodeOperationalStateAsync(
        string nodeId,
        ClusterNodeOperationalState state,
        string? reason = null,
        CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>Leader lock <c>lock_id</c>s currently held by this process (control plane / debugging).</summary>
    IReadOnlyList<long> GetHeldLeaderLocks() => Array.Empty<long>();

    /// <summary>Best-effort release for planned leader step-down.</summary>
    Task ReleaseAllLeaderLocksAsync(CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>
    /// Peer replication observability when PostgreSQL (or equivalent durable backplane) is in use.
    /// Single-node coordinators return an empty list.
    /// </summary>
    Task<IReadOnlyList<ClusterReplicationPeerMetric>> GetReplicationTelemetryAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<ClusterReplicationPeerMetric>>(Array.Empty<ClusterReplicationPeerMetric>());
}
