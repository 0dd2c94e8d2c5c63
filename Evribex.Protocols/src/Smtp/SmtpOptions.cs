using System;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Evribex.Protocols.Smtp;

/// <summary>
/// Each initializer is the value used when nothing overrides it. Enabled, IpRangeRelayEnabled,
/// OutboundWorkerEnabled and OutboundQueuePaused default to false.
/// </summary>
public sealed class SmtpOptions
{
    /// <summary>
    /// Shared name for the configuration section, so code that reads it does not repeat the
    /// literal.
    /// </summary>
    public const string SectionName = "Smtp";

    /// <summary>Master switch for starting the SMTP or submission listeners.</summary>
    public bool Enabled { get; set; }

    /// <summary>Fully qualified server name used in the SMTP 220 greeting and EHLO response.</summary>
    public string ServerHostName { get; set; } = "mail.evribex.com";

    /// <summary>HELO/EHLO name announced during MX-to-MX outbound delivery. Defaults to ServerHostName.</summary>
    public string HeloHostname { get; set; } = string.Empty;
    /// <summary>
    /// Falls back to ServerHostName when HeloHostname is null, empty or whitespace, so "
    /// mx1.example.org " yields "mx1.example.org". Otherwise the trimmed value is used, and
    /// ServerHostName is returned untrimmed.
    /// </summary>
    public string EffectiveHeloHostname => string.IsNullOrWhiteSpace(HeloHostname) ? ServerHostName : HeloHostname.Trim();

    /// <summary>Interface binding for inbound listeners: 0.0.0.0 = all, ::0 = all IPv6, specific IP.</summary>
    public string BindAddress { get; set; } = "0.0.0.0";

    /// <summary>Port 25: inbound SMTP from external senders.</summary>
    public int MxPort { get; set; } = 25;

    /// <summary>Port 465: submission listener with implicit TLS from connect.</summary>
    public int SmtpsPort { get; set; } = 465;

    /// <summary>Port 587: submission listener with optional STARTTLS.</summary>
    public int SubmissionPort { get; set; } = 587;

    public bool AllowBareLfLineEndings { get; set; } = false;

    /// <summary>Maximum accepted message size in bytes (RFC 1870 SIZE extension). Default 50 MB.</summary>
    public long MaxMessageSizeBytes { get; set; } = 50 * 1024 * 1024;

    /// <summary>Maximum recipients per RCPT phase within a single MAIL transaction.</summary>
    public int MaxRecipientsPerTransaction { get; set; } = 100;

    /// <summary>Maximum distinct recipient domains per message.</summary>
    public int MaxRecipientDomainsPerMessage { get; set; } = 15;

    // ── TLS ──────────────────────────────────────────────────────────────────

    /// <summary>Require TLS before AUTH on submission.</summary>
    public bool RequireTlsForAuth { get; set; } = true;

    /// <summary>Timeout for TLS handshake in seconds.</summary>
    public int TlsHandshakeTimeoutSeconds { get; set; } = 15;

    /// <summary>Accept an empty reverse path (MAIL FROM:&lt;&gt;).</summary>
    public bool AllowEmptySender { get; set; } = true;

    /// <summary>Disconnect a session after enough RFC-invalid commands to defeat trivial scanners.</summary>
    public bool DisconnectOnTooManyInvalidCommands { get; set; } = true;

    /// <summary>Threshold when DisconnectOnTooManyInvalidCommands is enabled.</summary>
    public int MaxInvalidCommands { get; set; } = 5;

    public bool AddDeliveredToHeader { get; set; } = true;

    /// <summary>Whether the webmail decrypts PGP/MIME messages live with the unlocked master key.</summary>
    public bool EnableEncryption { get; set; }

    /// <summary>The decryption policy the webmail reports for messages it reads.</summary>
    public string DecryptionPolicy { get; set; } = "DecryptAndDelete";

    /// <summary>Whether the webmail verifies S/MIME signatures of messages it reads.</summary>
    public bool EnableSignatureVerification { get; set; } = true;
    public int RuleLoopLimit { get; set; } = 5;

    // ── Abuse protection ─────────────────────────────────────────────────────

    /// <summary>Tarpit delay in milliseconds after repeated bad commands.</summary>
    public int TarpitDelayMs { get; set; } = 2000;

    /// <summary>Hard cap on connections per client IP.</summary>
    public int MaxConnectionsPerIp { get; set; } = 48;

    /// <summary>Hard cap on total concurrent inbound connections across all ports.</summary>
    public int MaxConcurrentConnections { get; set; } = 1024;

    /// <summary>Idle read timeout per session in seconds.</summary>
    public int SessionIdleTimeoutSeconds { get; set; } = 120;

    // ── IP range relay (host / VLAN trust) ───────────────────────────────────

    /// <summary>Master opt-in for the IP-range relay trust class.</summary>
    public bool IpRangeRelayEnabled { get; set; }
    public bool OutboundWorkerEnabled { get; set; }
    public bool OutboundQueuePaused { get; set; }
    public string OutboundBindAddress { get; set; }
    public int OutboundWorkerConcurrency { get; set; } = 4;
    public int MaxDeliveryAttempts { get; set; } = 8;
    /// <summary>
    /// Entries are minutes. The default lists five intervals while MaxDeliveryAttempts defaults to
    /// eight, so check the two together when changing either.
    /// </summary>
    public int[] RetryScheduleMinutes { get; set; } = [1, 5, 15, 60, 240];
    public int MaxConcurrentConnectionsPerMxDomain { get; set; } = 3;
    public string[] StrictThrottleDomains { get; set; } = ["t-online.de", "gmx.de", "gmx.net", "web.de", "1und1.de", "ionos.de"];
    /// <summary>
    /// The default of 2 is below the MaxConcurrentConnectionsPerMxDomain default of 3.
    /// </summary>
    public int StrictThrottleMaxConcurrency { get; set; } = 2;

    /// <summary>Global default for outbound TLS certificate validation.</summary>
    public string OutboundTlsCertValidation { get; set; } = "Opportunistic";
    public bool EnableOutboundMtaStsAndDane { get; set; } = true;

    /// <summary>
    /// Connect timeout (and per-command ceiling) for outbound SMTP.
    /// </summary>
    public int OutboundConnectTimeoutSeconds { get; set; } = 20;
    /// <summary>
    /// Starts empty rather than null, so the default can be enumerated without a null check.
    /// </summary>
    public System.Collections.Generic.List<SmtpCustomRouteOption> OutboundCustomRoutes { get; set; } = [];
    public string? OutboundSmartHost { get; set; }
    public int OutboundSmartPort { get; set; } = 25;
    public string? OutboundSmartHostUsername { get; set; }
    public string? OutboundSmartHostPassword { get; set; }
    public string OutboundSmartHostTlsMode { get; set; } = "StartTlsOptional";
    public bool OutboundUseStartTls { get; set; } = true;
    public bool RequireOutboundTls { get; set; }
    public bool OutboundAcceptInvalidRemoteCertInDev { get; set; }
}
