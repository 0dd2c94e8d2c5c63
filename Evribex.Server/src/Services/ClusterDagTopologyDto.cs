using Evribex.Core.Abstractions;
using Evribex.Storage.Blobs;

namespace Evribex.Server.Services;

/// <summary>
/// Cluster DAG topology snapshot. Holds the local node's state, blob store health,
/// the cluster's <see cref="ClusterDagNodeDto"/> rows, the replication peers and the latest failover drill.
/// </summary>
public sealed record ClusterDagTopologyDto(
    DateTimeOffset TimestampUtc,
    string LocalNodeId,
    bool ClusterActive,
    string BackplaneMode,
    string StorageProvider,
    string BlobBackend,
    int ActivePeerCount,
    string LocalOperationalState,
    bool IsReadyForTraffic,
    int InFlightOperations,
    int DrainTimeoutSeconds,
    bool BlobStoreHealthy,
    double BlobStoreProbeLatencyMs,
    string BlobStoreError,
    IReadOnlyList<ClusterDagNodeDto> Nodes,
    IReadOnlyList<ClusterReplicationPeerMetric> ReplicationPeers,
    PeerBlobSyncStatus PeerBlobSync,
    FailoverDrillSummaryDto LatestDrill);

/// <summary>
/// Request to drain a node. Both the reason and the timeout are optional.
/// </summary>
public sealed record NodeDrainRequestDto(string? Reason = null, int? TimeoutSeconds = null);
