namespace Evribex.Core.Domain;

/// <summary>
/// How a blob write is propagated to peer nodes.
/// </summary>
public enum PeerBlobReplicationMode
{
    /// <summary>
    /// Sync waits for peers before the write completes; Async returns first and replicates later.
    /// </summary>
    Sync,
    Async,
}
