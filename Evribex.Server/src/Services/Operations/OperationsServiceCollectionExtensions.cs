/*
 * Registers the operations services: the metrics collector, the alert dispatcher, the alert
 * service, MTA filter settings and the SMTP filter pipeline. Each type that is also a hosted
 * service or an interface implementation is resolved from its own singleton, so a single instance
 * fills every role.
 */
using Microsoft.Extensions.DependencyInjection;
using Evribex.Protocols.Smtp.Filters;

namespace Evribex.Server.Services.Operations;

public static class OperationsServiceCollectionExtensions
{
    public static IServiceCollection AddEvribexOperations(this IServiceCollection services)
    {
        services.AddSingleton<OpsMetricsCollector>();
        services.AddHostedService(sp => sp.GetRequiredService<OpsMetricsCollector>());
        // Alert HTTP calls are limited to 30 seconds by the client itself.
        services.AddHttpClient("evribex-ops-alerts", c => c.Timeout = TimeSpan.FromSeconds(30));
        services.AddSingleton<OpsAlertDispatcher>();
        services.AddSingleton<IOpsAlertDispatcher>(sp => sp.GetRequiredService<OpsAlertDispatcher>());
        services.AddSingleton<OpsAlertService>();
        services.AddHostedService(sp => sp.GetRequiredService<OpsAlertService>());
        services.AddSingleton<MtaFilterSettingsService>();
        services.AddSingleton<ISmtpFilterConfigProvider>(sp => sp.GetRequiredService<MtaFilterSettingsService>());
        services.AddHostedService(sp => sp.GetRequiredService<MtaFilterSettingsService>());
        // The hook client imposes no time limit of its own, so any limit must come from the
        // caller.
        services.AddHttpClient("evribex-mta-hooks", c => c.Timeout = Timeout.InfiniteTimeSpan);
        services.AddSingleton<SmtpFilterPipeline>();
        return services;
    }
}
