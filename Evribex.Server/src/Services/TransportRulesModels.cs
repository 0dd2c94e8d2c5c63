/*
 * Declares two immutable records holding the same seven settings: one with every value required,
 * one with every value optional.
 */
namespace Evribex.Server.Services;

/// <summary>
/// Every value must be given when constructing, and none of them may be null.
/// </summary>
public sealed record TransportRulesSnapshotDto(
    bool OutboundDisclaimerEnabled,
    bool OutboundDisclaimerExternalOnly,
    string OutboundDisclaimerText,
    string OutboundDisclaimerHtml,
    string InboundSystemSieve,
    int AutoBanThreshold,
    int AutoBanDurationMinutes
);

/// <summary>
/// Each parameter defaults to null, so a caller can pass any subset of the seven values by name.
/// </summary>
public sealed record UpdateTransportRulesDto(
    bool? OutboundDisclaimerEnabled = null,
    bool? OutboundDisclaimerExternalOnly = null,
    string? OutboundDisclaimerText = null,
    string? OutboundDisclaimerHtml = null,
    string? InboundSystemSieve = null,
    int? AutoBanThreshold = null,
    int? AutoBanDurationMinutes = null
);
