using Evribex.Protocols.Smtp;
using Xunit;

namespace Evribex.Tests.Protocols;

/// <summary>
/// Outbound routing rules the queue workers apply per envelope: which custom route wins, and when
/// a smart host or direct MX delivery is used instead.
/// </summary>
public sealed class OutboundRouteSelectionTests
{
    private static SmtpCustomRouteOption Route(string domain, string host, int priority = 100, params string[] senders) =>
        new() { Domain = domain, TargetHost = host, Priority = priority, SenderDomains = senders.ToList() };

    [Fact]
    public void SenderRestrictedRouteOnExplicitDomainBeatsPlainAndCatchAllRoutes()
    {
        var routes = new[]
        {
            Route("*", "catchall.relay"),
            Route("partner.example", "plain.relay"),
            Route("partner.example", "sales.relay", 100, "sales.example"),
        };

        Assert.Equal("sales.relay", OutboundMxDeliveryService.SelectRoute(routes, "amy@sales.example", "partner.example")!.TargetHost);
        Assert.Equal("plain.relay", OutboundMxDeliveryService.SelectRoute(routes, "amy@other.example", "partner.example")!.TargetHost);
        Assert.Equal("catchall.relay", OutboundMxDeliveryService.SelectRoute(routes, "amy@other.example", "unrelated.example")!.TargetHost);
        // A null sender (bounce) never matches a sender-restricted route.
        Assert.Equal("plain.relay", OutboundMxDeliveryService.SelectRoute(routes, "<>", "partner.example")!.TargetHost);
    }

    [Fact]
    public void DisabledRoutesAreIgnoredAndNoMatchFallsThroughToSmartHostOrDirectMx()
    {
        var disabled = Route("partner.example", "off.relay");
        disabled.Enabled = false;
        var opts = new SmtpOptions { OutboundCustomRoutes = [disabled] };

        Assert.Null(OutboundMxDeliveryService.SelectRoute(opts.OutboundCustomRoutes, "amy@sales.example", "partner.example"));
        Assert.Equal("DirectMx", OutboundMxDeliveryService.ResolveRouting(opts, "amy@sales.example", "partner.example").Mode);

        opts.OutboundSmartHost = "smarthost.example";
        Assert.Equal("SmartHost", OutboundMxDeliveryService.ResolveRouting(opts, "amy@sales.example", "partner.example").Mode);

        // An auto-MX route that bypasses the smart host sends the domain by MX again.
        opts.OutboundCustomRoutes = [new SmtpCustomRouteOption { Domain = "partner.example", TargetHost = "mx", BypassSmartHost = true }];
        Assert.Equal("DirectMx", OutboundMxDeliveryService.ResolveRouting(opts, "amy@sales.example", "partner.example").Mode);
    }
}
