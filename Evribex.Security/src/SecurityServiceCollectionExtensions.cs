/*
 * Registers the security services with dependency injection: it binds three options sections,
 * creates one SRS secret when registration runs, and registers mostly singletons, including an
 * ACME certificate manager and its renewal hosted service. The secret is looked up in this order:
 * configuration, then a key file in the data directory, then a newly generated key saved to that
 * file, and finally a random key kept only in memory.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Evribex.Core.Abstractions;
using Evribex.Core.Crypto;
using Evribex.Core.Events;
using Evribex.Security.Auth;
using Evribex.Security.EmailAuth;
using Evribex.Security.Inbound;
using Evribex.Security.Outbound;
using Evribex.Security.Spam;
using Evribex.Security.Tls;
using Evribex.Security.Webmail;

namespace Evribex.Security;

public static class SecurityServiceCollectionExtensions
{
    public static IServiceCollection AddEvribexSecurity(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<AcmeOptions>(configuration.GetSection("Acme"));
        services.Configure<OutboundGuardOptions>(configuration.GetSection("OutboundGuard"));
        services.Configure<AntiSpamAndAvOptions>(configuration.GetSection("AntiSpam"));
        // The secret is resolved once here and captured by the factory closure, so every
        // resolution of SenderRewriteScheme gets the same value for the life of the process.
        var srsSecret = ResolveOrCreateSrsSecret(configuration);
        services.AddSingleton<SenderRewriteScheme>(_ => new SenderRewriteScheme(
            srsSecret,
            21,
            8));
        services.AddSingleton<DkimSignerService>();
        services.AddSingleton<IDnsAuthResolver, LiveDnsAuthResolver>();
        services.AddSingleton<SpfDkimDmarcArcService>();
        services.AddSingleton<OnlineFtrlSpamClassifier>();
        services.AddSingleton<SmartGreylistTracker>();
        services.AddSingleton<ClamAvInstreamScanner>();
        services.AddSingleton<MultiEngineAntivirusScanner>();
        services.AddSingleton<SenderReachabilityVerifier>();
        services.AddEvribexSpamExtensions();
        services.AddSingleton<CompositeInboundMailInspector>();
        // Forwards the interface to the concrete singleton so both resolve to one shared instance
        // instead of two separate ones.
        services.AddSingleton<IInboundMailInspector>(sp => sp.GetRequiredService<CompositeInboundMailInspector>());
        services.AddSingleton<DynamicSniCertificateSelector>();
        services.AddSingleton<OutboundGuard>();
        services.AddSingleton<WebAuthnAndStepUpService>();
        services.AddSingleton<VapidWebPushService>();
        // TryAdd leaves any IAcmeSettingsSource registered earlier in place, so a host can supply
        // its own before calling this method.
        services.TryAddSingleton<IAcmeSettingsSource, StaticAcmeSettingsSource>();
        services.AddHttpClient("AcmeCertificateManager");
        // GetService returns null for the DNS challenge provider, cluster coordinator and settings
        // source when they are not registered, so the manager must cope with them being absent.
        services.AddSingleton(sp => new AcmeCertificateManager(
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("AcmeCertificateManager"),
            sp.GetRequiredService<IMailStore>(),
            sp.GetRequiredService<DynamicSniCertificateSelector>(),
            sp.GetRequiredService<MailEventBus>(),
            sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<AcmeOptions>>(),
            sp.GetService<IAcmeDnsChallengeProvider>(),
            sp.GetService<IClusterCoordinator>(),
            sp.GetService<IAcmeSettingsSource>()));
        services.AddHostedService<AcmeAutoRenewalHostedService>();
        return services;
    }

    public static string ResolveOrCreateSrsSecret(IConfiguration configuration)
    {
        // A configured value is accepted only if it is not blank, has at least 16 characters after
        // trimming, and matches neither of the two built-in placeholder strings.
        var s = configuration["Security:SrsSecret"]?.Trim();
        if (!string.IsNullOrWhiteSpace(s) &&
            s.Length >= 16 &&
            !s.Equals("evribex-default-srs-secret-change-in-prod-2026", StringComparison.Ordinal) &&
            !s.Equals("sharpmail-default-srs-secret-change-in-prod-2026", StringComparison.Ordinal))
            return s;

        var dataDir = configuration["Storage:DataDirectory"]?.Trim();
        if (!string.IsNullOrWhiteSpace(dataDir))
        {
            try
            {
                Directory.CreateDirectory(dataDir);
                var secretPath = Path.Combine(dataDir, "srs-secret.key");
                if (File.Exists(secretPath))
                {
                    var diskSecret = (File.ReadAllText(secretPath) ?? "").Trim();
                    // A key file is used only if it holds at least 32 characters after trimming.
                    if (diskSecret.Length >= 32)
                        return diskSecret;
                }

                // 32 random bytes encode to 64 lowercase hex characters, which passes the
                // 32-character check on the next startup.
                var generated = Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
                // Writing to a uniquely named temp file and then moving it without overwrite means
                // that if another process creates the key file first, the move throws IOException
                // and the handler below rereads that process's key.
                var temporaryPath = $"{secretPath}.{Guid.NewGuid():N}.tmp";
                File.WriteAllText(temporaryPath, generated);
                File.Move(temporaryPath, secretPath, overwrite: false);
                return generated;
            }
            catch (IOException)
            {
                try
                {
                    var secretPathFallback = Path.Combine(dataDir, "srs-secret.key");
                    if (File.Exists(secretPathFallback))
                    {
                        var diskSecret = (File.ReadAllText(secretPathFallback) ?? "").Trim();
                        if (diskSecret.Length >= 32)
                            return diskSecret;
                    }
                }
                catch
                {
                    // ignore fallback read errors
                }
            }
            catch
            {
                // ignore disk-secret bootstrap errors and fallback to runtime-random secret
            }
        }

        // This key is not saved, so a new one is generated each time the process starts.
        return Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
    }
}
