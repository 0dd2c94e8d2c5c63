using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Evribex.Core.Domain;
using Evribex.Core.Events;

namespace Evribex.Server.Services;

/// <summary>
/// Booking maintenance once a minute, plus checks of host calendars against standing
/// bookings: every 15th cycle for all hosts with upcoming confirmed bookings, and on
/// calendar change events for the host concerned.
/// </summary>
public sealed class BookingReminderHostedService : BackgroundService
{
    /// <summary>
    /// Both loops run side by side and catch per-item failures, so normally they end only when
    /// shutdown is requested.
    /// </summary>
    private readonly BookingService _booking;
    private readonly IMailEventBus _bus;
    private readonly ILogger<BookingReminderHostedService> _logger;

    public BookingReminderHostedService(BookingService booking, IMailEventBus bus, ILogger<BookingReminderHostedService> logger)
    {
        _booking = booking;
        _bus = bus;
        _logger = logger;
    }

    /// <summary>
    /// Runs before base.StartAsync, so the migration finishes before either loop in ExecuteAsync
    /// begins, and host startup waits for it.
    /// </summary>
    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        // A failed migration must never keep the booking service down — it is retried on
        // the next start.
        try { await _booking.MigrateTeamConsentAsync(cancellationToken).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Booking team consent migration failed; it is retried on the next start.");
        }

        await base.StartAsync(cancellationToken).ConfigureAwait(false);
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken) =>
        Task.WhenAll(RunTimerAsync(stoppingToken), WatchHostCalendarsAsync(stoppingToken));

    private async Task RunTimerAsync(CancellationToken stoppingToken)
    {
        // The first tick comes one minute after start, not at once; ticks missed during a long
        // cycle are not queued up.
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        try
        {
            var tick = 0;
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
            {
                // Caught per cycle, so one failed cycle leaves the timer running for the next.
                try
                {
                    await _booking.RunMaintenanceAsync(stoppingToken).ConfigureAwait(false);
                    // Every 15th cycle, re-check the calendars of all hosts with upcoming
                    // confirmed bookings.
                    if (++tick % 15 == 0)
                    {
                        // Distinct, so a host with several bookings is checked once per cycle;
                        // bookings already ended are skipped.
                        var hosts = _booking.AllBookings
                            .Where(b => b.IsConfirmed && b.EndUtc > DateTimeOffset.UtcNow)
                            .Select(b => b.HostId).Distinct().ToList();
                        foreach (var hostId in hosts)
                        {
                            await _booking.ReconcileHostCalendarAsync(hostId, stoppingToken).ConfigureAwait(false);
                        }
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Booking maintenance failed.");
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Reacts to calendar change events: a host whose calendar changed may now have an
    /// appointment over a standing booking. Only hosts with open bookings are checked.
    /// </summary>
    private async Task WatchHostCalendarsAsync(CancellationToken stoppingToken)
    {
        try
        {
            await foreach (var evt in _bus.SubscribeAsync(
                static e => e is GroupwareChangedEvent { Kind: DavCollectionKind.Calendar }, stoppingToken)
                .ConfigureAwait(false))
            {
                // Hosts without open bookings are skipped, so ordinary calendar edits cause no
                // check.
                if (evt is GroupwareChangedEvent changed && _booking.HostsOpenBookings(changed.PrincipalId))
                {
                    // Caught per event, so one failed check does not end the subscription.
                    try { await _booking.ReconcileHostCalendarAsync(changed.PrincipalId, stoppingToken).ConfigureAwait(false); }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        _logger.LogWarning(ex, "Booking check after a calendar change failed.");
                    }
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
