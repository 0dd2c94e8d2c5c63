/*
 * Immutable status records for peer blob replication: one per peer endpoint, nested in an overall
 * summary that also holds local counts and running totals.
 */
namespace Evribex.Storage.Blobs;

/// <summary>
/// Null latency and timestamps can express a peer never reached or synced.
/// </summary>
public sealed record PeerBlobEndpointStatus(
    string PeerUrl,
    bool Reachable,
    double? LatencyMs,
    int PeerBlobCount,
    int MissingOnPeerCount,
    int MissingLocallyCount,
    DateTimeOffset? LastCheckedUtc,
    DateTimeOffset? LastSuccessfulSyncUtc,
    string? LastError);

public sealed record PeerBlobSyncStatus(
    bool Enabled,
    string Mode,
    string LocalNodeId,
    int LocalBlobCount,
    int PendingAsyncQueueDepth,
    long TotalReplicatedOut,
    long TotalReceivedIn,
    long TotalReadFailoverHydrations,
    long TotalReplicationFailures,
    bool AllPeersInSync,
    DateTimeOffset? LastReconcileUtc,
    IReadOnlyList<PeerBlobEndpointStatus> Peers);
