/*
 * Refreshes the sysop cluster snapshot on a fixed timer while the cluster is active; a failed
 * refresh clears the snapshot instead of ending the loop.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;

namespace Evribex.Server.Services;

public sealed partial class DeliveryInsightService : BackgroundService, IDeliveryOutcomeSink
{
    /// <summary>
    ///     Refreshes the cluster snapshot behind the sysop view once per
    ///     <see cref="ClusterSnapshotInterval" /> while the cluster is active, until stopped.
    /// </summary>
    private async Task RunClusterSnapshotRefreshAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(ClusterSnapshotInterval);
        // A do-while runs the first refresh at once, before the first tick.
        do
        {
            // With no cluster or an inactive one, this pass is skipped but the timer keeps
            // ticking.
            if (_cluster?.IsClusterActive == true)
            {
                try
                {
                    await RefreshClusterSnapshotAsync(stoppingToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Cancellation is not caught and ends the loop.
                    _clusterSnapshot = null;
                    _logger.LogDebug(ex, "Delivery Insight could not refresh the tracked queue items of the cluster.");
                }
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
    }
}
