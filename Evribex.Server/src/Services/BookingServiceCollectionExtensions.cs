/*
 * Registers the booking services; the settings service is one singleton that is also run as a
 * hosted service, so injected callers and the background loop share the same instance and state.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Evribex.Server.Services;

public static class BookingServiceCollectionExtensions
{
    public static IServiceCollection AddEvribexBooking(this IServiceCollection services)
    {
        services.AddSingleton<BookingSettingsService>();
        services.AddHostedService(sp => sp.GetRequiredService<BookingSettingsService>());
        services.AddSingleton<BookingService>();
        services.AddHostedService<BookingReminderHostedService>();
        return services;
    }
}
