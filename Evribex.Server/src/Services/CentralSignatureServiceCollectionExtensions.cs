using Microsoft.Extensions.DependencyInjection;
using Evribex.Security.Outbound;

namespace Evribex.Server.Services;

/// <summary>
/// DI registration for the optional central-signature service and its
/// <see cref="ICentralSignatureApplier"/> integration point.
/// </summary>
/// <remarks>
/// Registers <see cref="CentralSignatureService"/> as a singleton, exposes it through the
/// <see cref="ICentralSignatureApplier"/> interface, and wires the same instance as a hosted service.
/// </remarks>
public static class CentralSignatureServiceCollectionExtensions
{
    /// <summary>
    /// Registers the central-signature service, its <see cref="ICentralSignatureApplier"/>
    /// integration point, and the hosted worker.
    /// </summary>
    /// <param name="services">The service collection to populate.</param>
    /// <returns>The same <paramref name="services"/> instance, for chaining.</returns>
    public static IServiceCollection AddEvribexCentralSignatures(this IServiceCollection services)
    {
        // The concrete singleton must be registered, because both factories below resolve it with
        // GetRequiredService, which throws if it is absent. Because all three registrations
        // resolve this one registration, the applier interface and the hosted worker get the same
        // instance. Registering the worker type separately would create a second instance whose
        // state the applier would not see.
        services.AddSingleton<CentralSignatureService>();

        // Registering the service under the interface too lets consumers resolve the applier
        // directly without knowing the concrete service type.
        services.AddSingleton<ICentralSignatureApplier>(
            static sp => sp.GetRequiredService<CentralSignatureService>());

        // The same singleton instance also runs as a hosted service.
        services.AddHostedService(static sp => sp.GetRequiredService<CentralSignatureService>());

        return services;
    }
}
