/*
 * Domain-creation input; Name defaults to empty, tracking fields to null, and OutboundDailyLimit
 * to 5000.
 */
namespace Evribex.Server.Endpoints;

public sealed record ApiV1CreateDomainRequestDto(
    string Name = "",
    string? PostmasterAddress = null,
    string? CustomTrackingHost = null,
    bool? TrackOpens = null,
    string? TrackClicks = null,
    int OutboundDailyLimit = 5000);
