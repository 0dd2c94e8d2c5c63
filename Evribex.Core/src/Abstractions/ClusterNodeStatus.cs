namespace Evribex.Core.Abstractions;

/// <summary>Per-node snapshot.</summary>
public sealed record ClusterNodeStatus(
    string NodeId,
    string Hostname,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset LastHeartbeatAtUtc,
    ClusterNodeOperationalState OperationalState = ClusterNodeOperationalState.Active,
    IReadOnlyList<long>? HeldLeaderLocks = null,
    long? ReplicationLagBytes = null,
    double? ReplicationLagMs = null,
    bool BlobStoreHealthy = true,
    DateTimeOffset? DrainStartedUtc = null,
    string? DrainReason = null);
