/*
 * Runs the data backup in the background. The backup service is initialized first, and if shutdown
 * cancels that step the method returns without starting anything else. After that a bus listener
 * runs alongside a loop driven by a one-minute timer, and each pass of the loop starts the
 * schedules that are due. At shutdown the loop ends and the listener task is awaited.
 */
using Microsoft.Extensions.Hosting;
using Evribex.Core.Events;

namespace Evribex.Server.Services.DataBackup;

/// <summary>
/// Starts the data backup: loads settings and status from the cluster, follows other nodes'
/// updates, and once a minute runs the schedules (and the automatic verification) that are due.
/// </summary>
public sealed class DataBackupHostedService : BackgroundService
{
    private static readonly TimeSpan Tick = TimeSpan.FromMinutes(1);
    private readonly DataBackupService _backup;
    private readonly IMailEventBus _bus;
    private readonly ILogger<DataBackupHostedService> _logger;

    public DataBackupHostedService(DataBackupService backup, IMailEventBus bus, ILogger<DataBackupHostedService> logger)
    {
        _backup = backup;
        _bus = bus;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await _backup.InitializeAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
        // The listener task is started but not awaited here, so it runs during the whole timer
        // loop. Its cancellation is observed only after the loop has ended.
        var listening = _backup.ListenAsync(_bus, stoppingToken);

        using var timer = new PeriodicTimer(Tick);
        try
        {
            // The do-while runs the first check at once instead of waiting a full minute for the
            // first tick.
            do
            {
                // A failed check is logged as a warning and the loop waits for the next tick. Only
                // cancellation of the stopping token ends the loop.
                try
                {
                    var runs = await _backup.RunDueSchedulesAsync(DateTimeOffset.UtcNow, stoppingToken).ConfigureAwait(false);
                    if (runs.Count > 0)
                        _logger.LogInformation("Data backup: {Count} scheduled run(s) started.", runs.Count);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
                catch (Exception ex) { _logger.LogWarning(ex, "Data backup schedule check failed."); }
            }
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        try { await listening.ConfigureAwait(false); }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }
}
