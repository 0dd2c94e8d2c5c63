/*
 * Runs for the host's lifetime: it awaits cluster initialization, starts cluster event listening
 * without awaiting it, waits five minutes, then checks every six hours whether an opted-in
 * blob-integrity scrub is due. A scrub covers at most 500 messages and runs only when no earlier
 * report exists or the last one is 24 hours old.
 */
using Evribex.Core.Events;
using Evribex.Security;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>
/// Background loop for NIS2 integrity: initializes cluster state, listens for
/// cluster events on the event bus, and periodically runs the opted-in daily
/// blob-integrity scrub.
/// </summary>
public sealed class Nis2IntegrityHostedService : BackgroundService
{
    private readonly Nis2ComplianceService _nis2;
    private readonly IMailEventBus _eventBus;
    private readonly ILogger<Nis2IntegrityHostedService> _logger;

    public Nis2IntegrityHostedService(
        Nis2ComplianceService nis2,
        IMailEventBus eventBus,
        ILogger<Nis2IntegrityHostedService> logger)
    {
        _nis2 = nis2;
        _eventBus = eventBus;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await _nis2.InitializeClusterAsync(stoppingToken).ConfigureAwait(false);
        // Not awaited, so listening proceeds alongside the scrub loop below.
        _nis2.ListenClusterAsync(_eventBus, stoppingToken);

        try
        {
            // Cancellation during this startup delay ends the service before any scrub.
            await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return; }

        using var timer = new PeriodicTimer(TimeSpan.FromHours(6));
        // The do-while makes the first check right after the delay instead of six hours later at
        // the first tick.
        do
        {
            try
            {
                // Scheduled blob-integrity scrub (best-effort, only when the
                // operator has opted in).
                if (_nis2.Settings.AutoDailyBlobScrub)
                {
                    var last = _nis2.LastScrubReport?.CheckedAtUtc;
                    // Example: a report 20 hours old skips this tick, and the next tick sees 26
                    // hours and scrubs.
                    if (last is null || DateTimeOffset.UtcNow - last.Value >= TimeSpan.FromHours(24))
                    {
                        await _nis2.RunIntegrityScrubAsync(maxMessages: 500, actor: "system:nis2-daily-scrub", ct: stoppingToken)
                            .ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                // Other failures are only logged, so later ticks still try again.
                _logger.LogWarning(ex, "Scheduled NIS2 blob integrity scrub encountered an error.");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
    }
}
