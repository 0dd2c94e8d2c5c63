using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Evribex.Server.Services;

/// <summary>
/// Hintergrunddienst zur S3-Bucket-Sicherheit: prüft den Bucket kurz nach dem Start und danach alle
/// sechs Stunden. Fehlt der Bucket, wird er angelegt (mit Object Lock, falls ein WORM-Modus
/// konfiguriert ist); Drift wie fehlendes Object Lock oder fehlende Versionierung wird gemeldet.
/// </summary>
public sealed class S3BucketGuardHostedService : BackgroundService
{
    private readonly S3BucketGuardService _guard;
    private readonly ILogger<S3BucketGuardHostedService> _logger;

    public S3BucketGuardHostedService(S3BucketGuardService guard, ILogger<S3BucketGuardHostedService> logger)
    {
        _guard = guard;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // For non-S3 backends the service ends at once and no timer is started.
        if (!_guard.IsS3Backend) return;

        try
        {
            // Kurzer Versatz nach dem Start vor der ersten Prüfung.
            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken).ConfigureAwait(false);

            using var timer = new PeriodicTimer(TimeSpan.FromHours(6));
            // The do-while runs the first check right after the delay, not after a six-hour tick.
            do
            {
                try
                {
                    await _guard.CheckAsync(ensureBucket: true, ct: stoppingToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
                {
                    // A failed check is only logged and the schedule goes on; cancellation on shutdown
                    // passes through and ends the loop.
                    _logger.LogWarning(ex, "S3 bucket check failed.");
                }
            }
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
