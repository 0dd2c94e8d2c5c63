using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Evribex.Server.Services.ConfigBackup;

/// <summary>
/// Minute timer that turns a pending settings change into a debounced configuration snapshot.
/// </summary>
public sealed class ConfigBackupHostedService : BackgroundService
{
    private readonly ConfigBackupService _backup;
    private readonly ILogger<ConfigBackupHostedService> _logger;

    public ConfigBackupHostedService(ConfigBackupService backup, ILogger<ConfigBackupHostedService> logger)
    {
        _backup = backup;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // One pass for a restore the previous process died inside, before the periodic
        // lane below can snapshot the live settings.
        try
        {
            await _backup.AuditPendingApplyReportAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Auditing the start-up configuration restore failed");
        }
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        // PeriodicTimer skips missed ticks rather than queueing them, so a slow snapshot never
        // triggers back-to-back runs. Cancellation ends the loop through an
        // OperationCanceledException.
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
        {
            try
            {
                if (_backup.HasPendingChange)
                    await _backup.RunDebouncedSnapshotAsync(DateTimeOffset.UtcNow, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Configuration snapshot check failed");
            }
        }
    }
}
