using System.Collections.Generic;

namespace Evribex.Protocols.Smtp;

/// <summary>
/// One per-domain outbound relay route (<c>Smtp:OutboundCustomRoutes</c>): mail for <see cref="Domain"/>
/// (optionally only from <see cref="SenderDomains"/>) goes to <see cref="TargetHost"/> instead of the
/// smart host or the recipient's MX.
/// </summary>
public sealed class SmtpCustomRouteOption
{
    /// <summary>Stable id of the route, so one route can be named (and deleted) apart from its domain.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Destination domain pattern; <c>*</c> wildcards are allowed.</summary>
    public string Domain { get; set; } = string.Empty;

    /// <summary>Relay host (<c>host</c>, <c>host:port</c> or a list); empty or an auto-MX word resolves MX.</summary>
    public string TargetHost { get; set; } = string.Empty;

    public int TargetPort { get; set; } = 25;

    /// <summary>Transport security towards the relay (for example <c>StartTlsOptional</c>).</summary>
    public string TlsMode { get; set; } = "StartTlsOptional";

    public string? Username { get; set; }

    public string? Password { get; set; }

    public string Description { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;

    /// <summary>Envelope-sender domain patterns; empty means every sender.</summary>
    public List<string>? SenderDomains { get; set; } = new();

    /// <summary>Lower values win among matching routes.</summary>
    public int Priority { get; set; } = 100;

    /// <summary>Deliver by MX for this domain even when a smart host is configured.</summary>
    public bool BypassSmartHost { get; set; }
}
