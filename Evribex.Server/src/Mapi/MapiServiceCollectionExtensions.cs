/*
 * Registers the MAPI components in the dependency injection container as singletons, and adds
 * three background hosted services, one of which reuses the settings singleton.
 */
using Microsoft.Extensions.DependencyInjection;
using Evribex.Server.Mapi.Emsmdb;
using Evribex.Server.Mapi.Nspi;

namespace Evribex.Server.Mapi;

public static class MapiServiceCollectionExtensions
{
    public static IServiceCollection AddEvribexMapi(this IServiceCollection services)
    {
        services.AddSingleton<MapiSettingsService>();
        // The factory resolves the existing singleton, so the hosted lifecycle and injected
        // consumers share one instance rather than getting a second copy.
        services.AddHostedService(sp => sp.GetRequiredService<MapiSettingsService>());
        services.AddSingleton<MapiSessionRegistry>();
        services.AddSingleton<MapiAuth>();
        services.AddSingleton<NspiDirectory>();
        services.AddSingleton<MapiSubmitService>();
        services.AddSingleton<MapiServices>();

        services.AddSingleton<MapiOutboundQueue>();
        services.AddHostedService<MapiOutboundSender>();
        services.AddHostedService<MapiNotificationRelay>();
        // Returns the same collection so calls can be chained.
        return services;
    }
}
