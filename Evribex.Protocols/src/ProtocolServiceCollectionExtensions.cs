/*
 * Registers the mail protocol layer with dependency injection. It binds the SMTP, IMAP,
 * ManageSieve and POP3 option types to configuration sections of the same names and adds shared
 * singletons for authentication, inbound calendar handling, mail delivery and JMAP. Each server
 * service is registered as a singleton and also as a hosted service that resolves to that same
 * singleton.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Evribex.Protocols.Auth;
using Evribex.Protocols.Calendar;
using Evribex.Protocols.Delivery;
using Evribex.Protocols.Imap;
using Evribex.Protocols.Jmap;
using Evribex.Protocols.ManageSieve;
using Evribex.Protocols.Pop3;
using Evribex.Protocols.Smtp;

namespace Evribex.Protocols;

public static class ProtocolServiceCollectionExtensions
{
    public static IServiceCollection AddEvribexProtocols(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<SmtpOptions>(configuration.GetSection("Smtp"));
        services.Configure<ImapOptions>(configuration.GetSection("Imap"));
        services.Configure<ManageSieveOptions>(configuration.GetSection("ManageSieve"));
        services.Configure<Pop3Options>(configuration.GetSection("Pop3"));
        services.AddSingleton<ProtocolAuthenticator>();
        services.AddSingleton<IInboundCalendarHandler, InboundCalendarProcessor>();
        services.AddSingleton<MailDeliveryPipeline>();
        services.AddSingleton<JmapService>();
        // These three registrations share one service type, so resolving
        // IEnumerable<IJmapExtension> yields all three in registration order.
        services.AddSingleton<IJmapExtension, JmapBlobExtension>();
        services.AddSingleton<IJmapExtension, JmapQuotaExtension>();
        services.AddSingleton<IJmapExtension, JmapSieveExtension>();
        services.AddSingleton<EsmtpServerService>();
        // The factory hands the host the existing singleton, so the started instance is the one
        // injected elsewhere; AddHostedService<EsmtpServerService>() alone would create a second
        // instance.
        services.AddHostedService(sp => sp.GetRequiredService<EsmtpServerService>());
        // Singleton: the outbound MX delivery service.
        services.AddSingleton<OutboundMxDeliveryService>();
        services.AddHostedService(sp => sp.GetRequiredService<OutboundMxDeliveryService>());
        services.AddSingleton<ImapServerService>();
        services.AddHostedService(sp => sp.GetRequiredService<ImapServerService>());
        services.AddSingleton<ManageSieveServerService>();
        services.AddHostedService(sp => sp.GetRequiredService<ManageSieveServerService>());
        services.AddSingleton<Pop3ServerService>();
        services.AddHostedService(sp => sp.GetRequiredService<Pop3ServerService>());
        return services;
    }
}
