using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Evribex.Server.Endpoints;
using Evribex.Server.Services;
using Evribex.Security;
using Evribex.Protocols.Jmap;
using MimeKit;
using Evribex.Core.Domain;

namespace Evribex.Server.Jmap;

/// <summary>
/// Registrerar JMAP-groupwaren: samlingsinställningar, tillståndsspårning,
/// identitetspolicy, push-klient, kontakter, kalendrar, filer (även som
/// kvotkälla), push-tjänst och principaler.
/// </summary>
public static class JmapGroupwareRegistration
{
    public static IServiceCollection AddEvribexJmapGroupware(
        this IServiceCollection services)
    {
        services.AddSingleton<JmapCollectionPrefs>();
        // Resolving the registered singleton makes the background lifecycle and injected consumers
        // share one instance; AddHostedService<JmapCollectionPrefs>() would build a second one.
        services.AddHostedService(sp => sp.GetRequiredService<JmapCollectionPrefs>());
        services.AddSingleton<JmapStateTracker>();
        // Webmail-lagrets identitetspolicy; en displayName-ändring
        // invaliderar katalogen.
        services.AddSingleton<IJmapIdentityPolicy, JmapIdentityPolicy>();
        // Clients fetched by this name time out each push request after 15 seconds.
        services.AddHttpClient("evribex-jmap-push",
            c => c.Timeout = TimeSpan.FromSeconds(15));
        // An IEnumerable<IJmapExtension> yields extensions in registration order, so moving these
        // lines changes that order.
        services.AddSingleton<IJmapExtension, JmapContactsExtension>();
        services.AddSingleton<IJmapExtension, JmapCalendarsExtension>();
        // Fil-extension: samma instans som JMAP-extension…
        services.AddSingleton<JmapFileNodeExtension>();
        services.AddSingleton<IJmapExtension>(
            sp => sp.GetRequiredService<JmapFileNodeExtension>());
        // …och som kvotkälla.
        services.AddSingleton<IJmapQuotaSource>(
            sp => sp.GetRequiredService<JmapFileNodeExtension>());
        services.AddSingleton<JmapPushService>();
        // Forwarding to the singleton keeps the extension entry and the hosted service on the same
        // push state.
        services.AddSingleton<IJmapExtension>(sp =>
            sp.GetRequiredService<JmapPushService>());
        // Push-tjänsten körs även som hosted service.
        services.AddHostedService(sp =>
            sp.GetRequiredService<JmapPushService>());
        services.AddSingleton<IJmapExtension, JmapPrincipalsExtension>();
        return services;
    }
}

/// <summary>Identitetspolicy åt webmail-lagret: avgör om namn får ändras
/// och invaliderar katalogen när visningsnamnet ändrats.</summary>
public sealed class JmapIdentityPolicy(
    Evribex.Server.Services.DirectoryService directory,
    Evribex.Server.Services.WebmailUserSettingsService settings,
    IServiceProvider services) : Evribex.Protocols.Jmap.IJmapIdentityPolicy
{
    /// <summary>
    /// Reuses the settings endpoints' rule, so webmail and those endpoints decide alike.
    /// </summary>
    public bool NamesEditable(Evribex.Core.Domain.Principal user)
        => UserSettingsEndpoints.NamesEditable(user, directory, settings, services);

    public void DisplayNameChanged(Evribex.Core.Domain.Principal user)
        => directory.Invalidate();
}
