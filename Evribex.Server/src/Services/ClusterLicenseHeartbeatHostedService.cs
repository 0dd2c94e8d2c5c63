using Evribex.Core.Abstractions;

namespace Evribex.Server.Services;

/// <summary>
/// Keeps the licence state current: loads it at start, then on every round the node that holds the
/// heartbeat leader lock sends the licence heartbeat to the portal (<see cref="ClusterLicenseService.SyncWithPortalAsync"/>,
/// which sends nothing in community mode, without a key); the other nodes reload what it persisted.
/// </summary>
public sealed class ClusterLicenseHeartbeatHostedService : BackgroundService
{
    private static readonly TimeSpan StartDelay = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan Interval = TimeSpan.FromHours(6);

    private readonly ClusterLicenseService _license;
    private readonly IClusterCoordinator _cluster;
    private readonly ILogger<ClusterLicenseHeartbeatHostedService> _logger;

    public ClusterLicenseHeartbeatHostedService(
        ClusterLicenseService license,
        IClusterCoordinator cluster,
        ILogger<ClusterLicenseHeartbeatHostedService> logger)
    {
        _license = license;
        _cluster = cluster;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await _license.EnsureInitializedAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Licence state could not be loaded at start; retried on the next round.");
        }

        try
        {
            await Task.Delay(StartDelay, stoppingToken).ConfigureAwait(false);
            using var timer = new PeriodicTimer(Interval);
            do
            {
                await RunOnceAsync(stoppingToken).ConfigureAwait(false);
            } while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // normal shutdown
        }
    }

    /// <summary>One round: heartbeat on the leader node, reload from shared storage elsewhere.</summary>
    public async Task RunOnceAsync(CancellationToken ct)
    {
        try
        {
            await _license.EnsureInitializedAsync(ct).ConfigureAwait(false);
            await using var lease = await _cluster
                .TryAcquireLeaderLockAsync(ClusterLicenseService.ClusterLicenseHeartbeatLockId, ct).ConfigureAwait(false);
            if (lease is null)
            {
                await _license.ReloadFromSharedStorageAsync(ct).ConfigureAwait(false);
                return;
            }
            await _license.SyncWithPortalAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Licence heartbeat round failed.");
        }
    }
}
