/*
 * Immutable value record that groups the results of one diagnostics check, from lookups and
 * reachability flags to port counts and per-port rows.
 */
namespace Evribex.Server.Services;

/// <summary>
/// Only the last two parameters are optional; omitting them gives a null caller IP and the
/// ProbeMode "ExternalPortal".
/// </summary>
public sealed record NetworkDiagnosticsSnapshotDto(
    DateTimeOffset CheckedAtUtc,
    string ServerHostName,
    string PortalEndpoint,
    bool PortalReachable,
    string PortalError,
    string ObservedPublicIp,
    bool IsPublicIp,
    IReadOnlyList<string> HostnameIps,
    IReadOnlyList<string> PtrRecords,
    bool PtrMatchesHostname,
    bool HostnameResolvesToCallerIp,
    bool FcrDnsValid,
    bool AllRequiredOpen,
    int RequiredOpenCount,
    int RequiredTotalCount,
    OutboundPort25SelfTestDto OutboundPort25,
    IReadOnlyList<UnifiedPortDiagnosticRowDto> Ports,
    string? CallerSourceIp = null,
    string ProbeMode = "ExternalPortal");
