/*
 * Wires the external-archive subsystem into dependency injection: options bound from the
 * ArchiveSources section, then singletons for the secret store, ingest sink, journal connector,
 * source service, journal ingress gateway and sync scheduler. Each concrete type is registered
 * once, and its interface or hosted-service registration resolves that same instance through a
 * factory, so each of these components exists once per container.
 */
using Evribex.Core.Abstractions;

namespace Evribex.Server.Services.ArchiveSources;

public static class ArchiveSourcesServiceCollectionExtensions
{
    /// <summary>
    /// Registers the external-archive subsystem: its options, secret store,
    /// ingest sink, journal connector, source service, journal ingress gateway
    /// and sync scheduler.
    /// </summary>
    public static IServiceCollection AddEvribexArchiveSources(this IServiceCollection services)
    {
        services.AddOptions<ArchiveSourcesOptions>().BindConfiguration(ArchiveSourcesOptions.SectionName);
        services.AddSingleton<ArchiveSecretStore>();
        services.AddSingleton<IArchiveSecretStore>(sp => sp.GetRequiredService<ArchiveSecretStore>());
        services.AddSingleton<ArchiveIngestSink>();
        services.AddSingleton<IArchiveIngestSink>(sp => sp.GetRequiredService<ArchiveIngestSink>());
        services.AddSingleton<IArchiveConnector, JournalArchiveConnector>();
        services.AddSingleton<ArchiveSourceService>();
        services.AddSingleton<JournalIngestGateway>();
        services.AddSingleton<IJournalIngestGateway>(sp => sp.GetRequiredService<JournalIngestGateway>());
        // The host starts the singleton gateway, so the instance it runs is the one injected as
        // IJournalIngestGateway.
        services.AddHostedService(sp => sp.GetRequiredService<JournalIngestGateway>());
        services.AddSingleton<ArchiveSyncScheduler>();
        services.AddHostedService(sp => sp.GetRequiredService<ArchiveSyncScheduler>());
        return services;
    }
}
