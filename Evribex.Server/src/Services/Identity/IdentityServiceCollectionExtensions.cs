using Evribex.Core.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Evribex.Server.Services.Identity;

/// <summary>DI wiring for the identity-sources layer (spec: Identity sources).</summary>
public static class IdentityServiceCollectionExtensions
{
    /// <summary>
    /// Registers the identity sources catalog, the LDAP transport and sync worker,
    /// external credential verification, OIDC sign-in, the OAuth authorization server,
    /// bearer-token and Kerberos authentication, and directory password handling.
    /// The LDAP connector is registered with TryAddSingleton so an earlier
    /// registration (e.g. a test replacement) wins.
    /// </summary>
    public static IServiceCollection AddEvribexIdentitySources(this IServiceCollection services)
    {
        services.AddSingleton<IdentitySourceService>();
        // Resolving the registered singleton makes the hosted service and injected consumers share
        // one instance; AddHostedService<T>() alone would construct a second one with separate
        // state.
        services.AddHostedService(sp => sp.GetRequiredService<IdentitySourceService>());
        // The production LDAP transport used by the sync worker.
        services.TryAddSingleton<ILdapConnector, SdsLdapConnector>();
        services.AddSingleton<ExternalAccountProvisioner>();
        services.AddSingleton<IdentityCredentialVerifier>();
        // Forwarding the interface to the concrete singleton keeps one instance behind both
        // registrations.
        services.AddSingleton<IExternalCredentialVerifier>(
            sp => sp.GetRequiredService<IdentityCredentialVerifier>());
        services.AddSingleton<LdapSyncService>();
        // Same shared-instance pattern as the identity source worker.
        services.AddHostedService(sp => sp.GetRequiredService<LdapSyncService>());
        services.AddSingleton<OidcSignInService>();
        // The name is the lookup key for IHttpClientFactory.CreateClient. Requests longer than 15
        // seconds are cancelled.
        services.AddHttpClient("evribex-oidc", c => c.Timeout = TimeSpan.FromSeconds(15));
        services.AddSingleton<OAuthAuthorizationServer>();
        services.AddHostedService(sp => sp.GetRequiredService<OAuthAuthorizationServer>());
        services.AddSingleton<BearerTokenAuthenticator>();
        services.AddSingleton<Evribex.Core.Abstractions.IBearerTokenAuthenticator>(
            sp => sp.GetRequiredService<BearerTokenAuthenticator>());
        services.AddSingleton<KerberosService>();
        services.AddSingleton<Evribex.Core.Abstractions.IKerberosAcceptor>(
            sp => sp.GetRequiredService<KerberosService>());
        services.AddSingleton<DirectoryPasswordService>();
        return services;
    }
}
