/*
 * Bundles outbound delivery, retry, throttling, smart-host routing and inbound session limits into
 * one immutable positional record that holds data and has no behaviour; the smart-host password
 * appears only as a presence flag.
 */
using System.Net.Mime;

using Microsoft.Extensions.Options;

using Npgsql;
using NpgsqlTypes;

namespace Evribex.Server.Services;

/// <summary>
/// Trailing parameters have defaults, so a caller that omits them gets, for example,
/// MaxInvalidCommands 5 and AllowEmptySender true. Record equality compares the array members by
/// reference, so two snapshots built from separate arrays with identical contents are not equal.
/// </summary>
public sealed record SmtpQueueSettingsSnapshotDto(
    bool OutboundWorkerEnabled,
    bool OutboundQueuePaused,
    int OutboundWorkerConcurrency,
    int MaxDeliveryAttempts,
    int[] RetryScheduleMinutes,
    int MaxConcurrentConnectionsPerMxDomain,
    string[] StrictThrottleDomains,
    int StrictThrottleMaxConcurrency,
    int OutboundConnectTimeoutSeconds,
    string OutboundBindAddress,
    string OutboundSmartHost,
    int OutboundSmartPort,
    string OutboundSmartHostTlsMode,
    string OutboundSmartHostUsername,
    bool HasSmartHostPassword,
    bool OutboundUseStartTls,
    bool RequireOutboundTls,
    IReadOnlyList<SmtpCustomRouteDto> OutboundCustomRoutes,
    long MaxMessageSizeMb,
    int MaxRecipientsPerTransaction,
    int SessionIdleTimeoutSeconds,
    int MaxConcurrentConnections,
    int MaxConnectionsPerIp,
    int TarpitDelayMs,
    bool RequireTlsForAuth,
    string OutboundTlsCertValidation = "Opportunistic",
    bool AllowEmptySender = true,
    bool AllowBareLfLineEndings = false,
    bool DisconnectOnTooManyInvalidCommands = true,
    int MaxInvalidCommands = 5,
    bool AddDeliveredToHeader = true,
    int RuleLoopLimit = 5,
    int MaxRecipientDomainsPerMessage = 15,
    bool IpRangeRelayEnabled = false);
