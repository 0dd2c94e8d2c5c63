/*
 * Announces a change to a file space within a tenant; owner ID may be null.
 */
namespace Evribex.Core.Events;

public sealed record FileSpaceChangedEvent(Guid SpaceId, Guid TenantId, Guid? OwnerPrincipalId) : ServerEvent;
