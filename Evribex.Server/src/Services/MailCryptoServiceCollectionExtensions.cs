using Microsoft.Extensions.DependencyInjection;
using Evribex.Server.Services.Crypto;

namespace Evribex.Server.Services;

/// <summary>
/// DI wiring for the mail-crypto layer.
/// </summary>
public static class MailCryptoServiceCollectionExtensions
{
    /// <summary>
    /// Register the keystore, policy, key-discovery and crypto services plus the
    /// background key-maintenance service.
    /// </summary>
    public static IServiceCollection AddEvribexMailCrypto(this IServiceCollection services)
    {
        services.AddSingleton<MailCryptoKeyStore>();
        services.AddSingleton<MailCryptoPolicyService>();
        services.AddSingleton<MailCryptoKeyDiscovery>();
        services.AddSingleton<MailCryptoService>();
        // Registered only as a hosted service, so the host owns its single instance and it cannot
        // be injected by its own type.
        services.AddHostedService<MailCryptoBackgroundService>();
        return services;
    }
}
