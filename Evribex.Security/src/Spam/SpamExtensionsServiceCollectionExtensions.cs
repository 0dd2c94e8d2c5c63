using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Storage;

namespace Evribex.Security.Spam;

/// <summary>
/// Registration of the opt-in anti-spam instruments: spam traps (with their reputation in
/// <see cref="SpamTrapService"/>), GeoIP/ASN information from the MaxMind MMDB including its
/// update service, the client for a Pyzor server and the local AI classifier.
///
/// Singleton: the instruments are consumed as dependencies of the inbound inspector; apart from
/// the GeoIP update service nothing runs by itself.
/// </summary>
/// <remarks>
/// The switch <c>AntiSpamAndAvOptions.SpamTraps.Enabled</c> is NOT checked here: the services are
/// always registered. Enforcement is an opt-in decision of the caller (the inbound inspector).
/// </remarks>
public static class SpamExtensionsServiceCollectionExtensions
{
    public static IServiceCollection AddEvribexSpamExtensions(this IServiceCollection services)
    {
        // The AI client gets no HttpClient timeout of its own, so a call is bounded only by the
        // cancellation token and whatever limit the classifier applies itself.
        services.AddHttpClient("spam-ai", c => c.Timeout = System.Threading.Timeout.InfiniteTimeSpan);
        services.AddHttpClient("spam-geoip");
        // The Pyzor client is built with a null argument here rather than resolved from the
        // container, so the DI container supplies none of its dependencies.
        services.AddSingleton<PyzorClient>(_ => new PyzorClient(null));

        // The online classifier (FTRL) is registered by the server (its concrete type lives there).

        // Spam-trap inbox and its reputation
        services.AddSingleton<SpamTrapService>();
        // Reported-spam list: reputation of senders who already provably delivered spam
        services.AddSingleton<ReportedSpamReputationService>();
        // SMTP server uses the narrow interface
        services.AddSingleton<ISpamTrapRegistry>(sp =>
            sp.GetRequiredService<SpamTrapService>());

        // GeoIP/ASN: data load from file + update service
        services.AddSingleton<SpamGeoIpDatabase>();
        // A factory is used so that the HTTP client factory, secret protector and logger resolve
        // as optional and may be null, while the options and the database are required.
        services.AddSingleton<SpamGeoIpUpdateService>(sp => new SpamGeoIpUpdateService(
            sp.GetRequiredService<IOptions<AntiSpamAndAvOptions>>(),
            sp.GetRequiredService<SpamGeoIpDatabase>(),
            sp.GetRequiredService<IOptions<StorageOptions>>(),
            sp.GetService<IHttpClientFactory>(),
            sp.GetService<ISpamSecretProtector>(),
            sp.GetService<ILogger<SpamGeoIpUpdateService>>(),
            true));
        // The hosted service is registered as a forward to the same singleton, so the update loop
        // and every consumer share one instance rather than getting a second copy.
        services.AddSingleton<IHostedService>(sp => sp.GetRequiredService<SpamGeoIpUpdateService>());

        // Local AI classifier for the grey zone
        services.AddSingleton<AiSpamClassifier>(sp => new AiSpamClassifier(
            sp.GetRequiredService<IOptions<AntiSpamAndAvOptions>>(),
            () => sp.GetRequiredService<IHttpClientFactory>().CreateClient("spam-ai"),
            sp.GetService<ISpamSecretProtector>(),
            sp.GetService<System.TimeProvider>(),
            sp.GetService<IAiUsageStore>()));

        // SMTP anti-spam pipeline (spam traps, GeoIP/ASN, Pyzor, AI). Transport-agnostic:
        // no SMTP protocol types, all helpers are called from the inbound inspector.
        services.AddSingleton<SpamPipelineExtensions>();

        return services;
    }
}
