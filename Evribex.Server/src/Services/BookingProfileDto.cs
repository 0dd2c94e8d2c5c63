/*
 * Holds booking profile settings in one immutable record whose fields are all optional.
 */
using System.Collections.Generic;
using Evribex.Protocols.Booking;

namespace Evribex.Server.Services
{
    /// <summary>
    /// Every parameter defaults to null, so callers name only the fields they supply.
    /// </summary>
    public sealed record BookingProfileDto(string? Slug = null, bool? Enabled = null, string? DisplayName = null, string? Welcome = null, string? TimeZone = null, string? Language = null, Dictionary<string, List<BookingTimeRange>>? Weekly = null, List<BookingDateOverride>? Overrides = null, string? HolidayRegion = null, bool? ShowOnDomainPage = null, bool? AcceptTeamBookings = null);
}
