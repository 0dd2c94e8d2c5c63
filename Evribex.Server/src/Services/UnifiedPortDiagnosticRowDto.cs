/*
 * Immutable per-port diagnostic row pairing local binding state with an optional external probe
 * result.
 */
namespace Evribex.Server.Services;

/// <summary>
/// DualStack and BindDisplay may be omitted, defaulting to false and null.
/// </summary>
public sealed record UnifiedPortDiagnosticRowDto(
    int Port,
    string Name,
    string Protocol,
    bool Required,
    bool LocalEnabled,
    bool LocalBound,
    int? LocalBoundPort,
    bool ExternalProbed,
    bool? ExternalOpen,
    int? LatencyMs,
    string Detail,
    bool DualStack = false,
    string? BindDisplay = null);
