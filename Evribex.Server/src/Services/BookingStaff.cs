using Evribex.Core.Domain;
using Evribex.Protocols.Booking;

namespace Evribex.Server.Services;

/// <summary>
/// A staff member a booking can be placed on: the principal, the weekly schedule (the staff
/// member's business hours), the zone those hours are wall-clock in, the display name and the
/// language.
/// </summary>
public sealed record BookingStaff(Principal Principal, BookingSchedule Schedule, string TimeZoneId,
    string Name, string Language)
{
    /// <summary>The principal id in "N" format.</summary>
    public string Key => Principal.Id.ToString("N");
}
