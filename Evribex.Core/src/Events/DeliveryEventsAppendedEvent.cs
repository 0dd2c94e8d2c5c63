namespace Evribex.Core.Events;

/// <summary>
/// Raised when one or more entries have been appended to a tenant's delivery events.
/// </summary>
/// <param name="TenantId">The tenant whose delivery events were extended.</param>
/// <param name="Count">The number of entries appended.</param>
public sealed record DeliveryEventsAppendedEvent(Guid TenantId, int Count) : ServerEvent;
