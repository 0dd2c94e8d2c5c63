namespace Evribex.Core.Abstractions;

/// <summary>
/// One row from primary <c>pg_stat_replication</c> for an attached standby.
/// </summary>
/// <remarks>
/// Interpretation:
/// <list type="bullet">
/// <item><description><see cref="ReplayLagBytes"/> large ⇒ follower still applying WAL (soft lag).</description></item>
/// <item><description><see cref="ReplayLagMs"/> large ⇒ measurable staleness vs last observed apply time; operators correlate with DR/outage windows.</description></item>
/// </list>
/// </remarks>
public sealed record ClusterReplicationPeerMetric(
    string ApplicationName,
    string ClientAddr,
    string State,
    string SyncState,
    long ReplayLagBytes,
    double? ReplayLagMs,
    double? WriteLagMs,
    double? FlushLagMs);
