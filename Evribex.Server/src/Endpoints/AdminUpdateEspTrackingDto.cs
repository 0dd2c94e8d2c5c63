/*
 * Holds optional tenant, domain and tracking settings; every field defaults, so omitted values
 * stay null, and Clear flags request removal.
 */
namespace Evribex.Server.Endpoints;

public sealed record AdminUpdateEspTrackingDto(
    Guid? TenantId = null,
    Guid? DomainId = null,
    bool? DefaultTrackOpens = null,
    string? DefaultTrackClicks = null,
    string? CustomTrackingHost = null,
    bool ClearCustomTrackingHost = false,
    bool? TrackOpens = null,
    bool ClearTrackOpens = false,
    string? TrackClicks = null,
    bool ClearTrackClicks = false);
