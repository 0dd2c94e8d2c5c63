namespace Evribex.Server.Services;

/// <summary>
/// A node in the Fleet-Registry coordination DAG: the set of coordination locks the node
/// currently holds, when heartbeat / control beats last landed, and the node's advertised
/// operational state plus the replication lag against its parent.
/// </summary>
/// <param name="NodeId">The node's registry id.</param>
/// <param name="Hostname">The node's hostname.</param>
/// <param name="IsSelf">True when this is the locally running node.</param>
/// <param name="OperationalState">Worst-component operational state name.</param>
/// <param name="StartedAtUtc">When the node's process started.</param>
/// <param name="LastHeartbeatAtUtc">The node's most recent heartbeat (public control plane).</param>
/// <param name="HeartbeatAgeSeconds">Seconds since the most recent heartbeat, as of the read.</param>
/// <param name="HeloHostName">
/// The node's internal cluster-control-plane address. Null when the node has never sent a
/// control beat ("cluster details not yet learned").
/// </param>
/// <param name="HeloSource">
/// `"control"` once HELO data arrived on the internal control plane; `"heartbeat"` when the
/// node only ever shared a public heartbeat.
/// </param>
/// <param name="HeldLeaderLocks">Every coordination lock currently held, by name.</param>
/// <param name="ReplicationLagBytes">
/// Bytes the node's replay is behind its parent; null when there is no current measurement.
/// </param>
/// <param name="ReplicationLagMs">
/// Replay lag in milliseconds; null when there is no current measurement.
/// </param>
/// <param name="BlobStoreHealthy">Self-attested blob-store health.</param>
/// <param name="DrainStartedUtc">When a drain began; null when not draining.</param>
/// <param name="DrainReason">Caller-supplied operator reason; null when not draining.</param>
public sealed record ClusterDagNodeDto(
    string NodeId,
    string Hostname,
    bool IsSelf,
    string OperationalState,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset LastHeartbeatAtUtc,
    double HeartbeatAgeSeconds,
    string? HeloHostName,
    string? HeloSource,
    IReadOnlyList<LeaderLockInfoDto> HeldLeaderLocks,
    long? ReplicationLagBytes,
    double? ReplicationLagMs,
    bool BlobStoreHealthy,
    DateTimeOffset? DrainStartedUtc,
    string? DrainReason);

/// <summary>
/// One coordination lock a node currently holds.
/// </summary>
/// <param name="LockId">The lock row id.</param>
/// <param name="Name">The lock name.</param>
public sealed record LeaderLockInfoDto(long LockId, string Name);

/// <summary>
/// A failure-drill telemetry summary.
/// </summary>
/// <param name="Id">The drill row id.</param>
/// <param name="ExecutedAtUtc">When the drill ran.</param>
/// <param name="TriggeredBy">Who or what triggered the drill.</param>
/// <param name="TargetNodeId">The node designated the failing node.</param>
/// <param name="Passed">Final verdict.</param>
/// <param name="RtoMs">Measured recovery time in ms.</param>
/// <param name="RpoBytes">Measured data loss in bytes.</param>
/// <param name="RpoZeroVerified">Whether zero data loss was verified against the parent.</param>
/// <param name="ActiveNodeCount">Voting-set size at the time of the drill.</param>
public sealed record FailoverDrillSummaryDto(
    string Id,
    DateTimeOffset ExecutedAtUtc,
    string TriggeredBy,
    string TargetNodeId,
    bool Passed,
    long RtoMs,
    long RpoBytes,
    bool RpoZeroVerified,
    int ActiveNodeCount);
