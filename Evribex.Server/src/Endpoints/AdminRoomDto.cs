/*
 * Carries a room's settings as a positional record whose value-based equality compares every
 * field.
 */
namespace Evribex.Server.Endpoints;

/// <summary>
/// Only Id, Email and DisplayName must be given; MaxDurationMinutes defaults to 24 * 60 = 1440, one
/// day.
/// </summary>
public sealed record AdminRoomDto(
    Guid? Id,
    string Email,
    string DisplayName,
    Guid? DomainId = null,
    string Category = "room",
    string? Identifier = null,
    int Capacity = 0,
    string? Building = null,
    string? Floor = null,
    List<string>? Equipment = null,
    string? Description = null,
    bool AutoAccept = true,
    bool AllowConflicts = false,
    int MaxDurationMinutes = 24 * 60,
    int BookingWindowDays = 365,
    string AllowedBookers = "tenant",
    bool IsActive = true);
