namespace Evribex.Server.Services.ConfigAsCode;

/// <summary>The full set of as-code kinds, in base dependency order.</summary>
public static class ConfigHandlers
{
    public const string AccountKind = "Account";

    /// <summary>
    /// The position in this list is the base dependency order. Each call builds new handler
    /// instances.
    /// </summary>
    public static IReadOnlyList<IConfigKindHandler> All() =>
    [
        // Base: tenant and domain first.
        new TenantHandler(),
        new DomainHandler(),
        new AccountHandler(),
        new DistributionListHandler(),
        new GalRuleHandler(),
        new ResourceRuleHandler(),
        new ShareHandler(),

        // Mail transport: connector, routes, rules.
        TransportHandlers.Smtp(),
        new RouteHandler(),
        TransportHandlers.TransportRules(),
        TransportHandlers.Spam(),
        TransportHandlers.MtaFilters(),

        // Platform.
        new FirewallRuleHandler(),
        new TlsHandler(),
        new IdentitySourceHandler(),
        new ApiKeyHandler(),
        new WebhookHandler(),

        // Services: global config.
        ServiceHandlers.Notifications(),
        ServiceHandlers.OpsAlerts(),
        ServiceHandlers.DnsFailover(),
        ServiceHandlers.Pop3(),
        ServiceHandlers.Files(),

        // Services: collections.
        ServiceHandlers.Booking(),
        ServiceHandlers.Archive(),
    ];
}
