/*
 * Records carrying a cancellation reason or a new start time; their optional fields default to
 * null.
 */
namespace Evribex.Server.Endpoints;

public sealed record BookingCancelDto(string? Reason = null, string? Language = null);
public sealed record BookingRescheduleDto(DateTimeOffset StartUtc, string? TimeZone = null, string? Language = null);
