namespace Evribex.Storage.Blobs;

/// <summary>Manifest of fully uploaded blob hashes on a peer node.</summary>
public sealed record PeerBlobManifestDto(
    string NodeId,
    int Count,
    IReadOnlyList<string> Hashes);

/// <summary>Summary of a manual or startup peer reconciliation pass.</summary>
public sealed record PeerBlobReconcileResult(
    DateTimeOffset CompletedAtUtc,
    long DurationMs,
    int LocalBlobCount,
    int PushedCount,
    int PulledCount,
    int FailedCount,
    bool AllPeersReachable,
    bool AllPeersInSync,
    IReadOnlyList<PeerBlobEndpointStatus> Peers);
