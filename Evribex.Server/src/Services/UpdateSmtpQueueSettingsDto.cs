using System.Collections.Generic;

namespace Evribex.Server.Services
{
    /// <summary>Updatable subset of SMTP queue/relay tunables. Null = leave unchanged.</summary>
    public sealed record UpdateSmtpQueueSettingsDto(
        bool? OutboundQueuePaused = null,
        int? OutboundWorkerConcurrency = null,
        int? MaxDeliveryAttempts = null,
        int[]? RetryScheduleMinutes = null,
        int? MaxConcurrentConnectionsPerMxDomain = null,
        string[]? StrictThrottleDomains = null,
        int? StrictThrottleMaxConcurrency = null,
        int? OutboundConnectTimeoutSeconds = null,
        string? OutboundBindAddress = null,
        string? OutboundSmartHost = null,
        int? OutboundSmartPort = null,
        string? OutboundSmartHostTlsMode = null,
        string? OutboundSmartHostUsername = null,
        string? OutboundSmartHostPassword = null,
        bool ClearSmartHostPassword = false,
        bool? OutboundUseStartTls = null,
        bool? RequireOutboundTls = null,
        IReadOnlyList<SmtpCustomRouteDto>? OutboundCustomRoutes = null,
        long? MaxMessageSizeMb = null,
        int? MaxRecipientsPerTransaction = null,
        int? SessionIdleTimeoutSeconds = null,
        int? MaxConcurrentConnections = null,
        int? MaxConnectionsPerIp = null,
        int? TarpitDelayMs = null,
        bool? RequireTlsForAuth = null,
        string? OutboundTlsCertValidation = null,
        bool? AllowEmptySender = null,
        bool? AllowBareLfLineEndings = null,
        bool? DisconnectOnTooManyInvalidCommands = null,
        int? MaxInvalidCommands = null,
        bool? AddDeliveredToHeader = null,
        int? RuleLoopLimit = null,
        int? MaxRecipientDomainsPerMessage = null,
        bool? IpRangeRelayEnabled = null);
}
