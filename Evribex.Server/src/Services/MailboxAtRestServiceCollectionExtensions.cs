using Microsoft.Extensions.DependencyInjection;
using Evribex.Server.Services.Crypto.AtRest;

namespace Evribex.Server.Services;

/// <summary>
/// Wires the at-rest layer: <see cref="MailboxAtRestService"/> (also exposed as the
/// delivery layer's <see cref="Evribex.Protocols.Delivery.IMailboxAtRestEncryption"/>)
/// and <see cref="MailboxAtRestJobService"/>, registered both as a singleton and as a
/// hosted service.
/// </summary>
public static class MailboxAtRestServiceCollectionExtensions
{
    /// <summary>
    /// Register <see cref="MailboxAtRestService"/>, its
    /// <see cref="Evribex.Protocols.Delivery.IMailboxAtRestEncryption"/> mapping onto the same
    /// singleton, and <see cref="MailboxAtRestJobService"/> as a hosted service resolved from
    /// its own singleton registration.
    /// </summary>
    public static IServiceCollection AddEvribexMailboxAtRest(this IServiceCollection services)
    {
        services.AddSingleton<MailboxAtRestService>();
        // The factory returns the concrete singleton, so both service types share one instance and
        // its state.
        services.AddSingleton<Evribex.Protocols.Delivery.IMailboxAtRestEncryption>(sp => sp.GetRequiredService<MailboxAtRestService>());
        services.AddSingleton<MailboxAtRestJobService>();
        // Resolving through the factory lets the host run the same instance that other services
        // inject; a type-based hosted registration would build a second one.
        services.AddHostedService(sp => sp.GetRequiredService<MailboxAtRestJobService>());
        return services;
    }
}
