/*
 * Holds the result of an outbound mail delivery check for one recipient domain: MX, MTA-STS,
 * TLS-RPT and DANE findings, per-hop probes and an overall verdict.
 */
namespace Evribex.Server.Services;

/// <summary>
/// Record equality compares MxRecords and Hops with their own Equals, which for ordinary lists
/// means by reference rather than by elements.
/// </summary>
public sealed record OutboundDeliveryTestResponseDto(
    DateTimeOffset CheckedAtUtc,
    int DurationMs,
    string TargetDomain,
    string RecipientAddress,
    string OurServerHostName,
    string RoutingMode,
    bool IsNullMx,
    IReadOnlyList<OutboundMxRecordDiagnosticDto> MxRecords,
    string? MtaStsTxt,
    string? MtaStsMode,
    bool? MtaStsMatchesMx,
    string? TlsRptTxt,
    bool DaneDnssecAuthenticated,
    int DaneTlsaCount,
    string DaneSummary,
    IReadOnlyList<OutboundHopProbeDto> Hops,
    string OverallStatus,
    string Summary);
