/*
 * Per-domain tracking update; null fields mean omitted, while each Clear flag requests removing
 * its setting.
 */
namespace Evribex.Server.Endpoints;

public sealed record ApiV1UpdateDomainTrackingRequestDto(
    string? CustomTrackingHost = null,
    bool ClearCustomTrackingHost = false,
    bool? TrackOpens = null,
    bool ClearTrackOpens = false,
    string? TrackClicks = null,
    bool ClearTrackClicks = false);
