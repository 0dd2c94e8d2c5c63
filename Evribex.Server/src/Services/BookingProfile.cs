using Evribex.Protocols.Booking;
using Evribex.Protocols.Calendar;

namespace Evribex.Server.Services;

/// <summary>A principal's booking settings as one immutable value.</summary>
public sealed record BookingProfile
{
    public Guid PrincipalId { get; init; }
    public string Slug { get; init; } = string.Empty;
    public bool Enabled { get; init; } = true;
    public string DisplayName { get; init; } = string.Empty;
    public string Welcome { get; init; } = string.Empty;
    public string TimeZone { get; init; } = "Europe/Berlin";
    public string Language { get; init; } = "de";
    /// <summary>
    /// Each new profile gets its own default week from this initializer, but a with-expression
    /// shares the same dictionary with the copy, so replace it rather than editing it in place.
    /// </summary>
    public Dictionary<string, List<BookingTimeRange>> Weekly { get; init; } = BookingAvailability.DefaultWeek();
    /// <summary>
    /// Record equality compares these lists by reference, not by their contents.
    /// </summary>
    public List<BookingDateOverride> Overrides { get; init; } = new();
    public string HolidayRegion { get; init; } = string.Empty;
    public bool ShowOnDomainPage { get; init; }
    public bool AcceptTeamBookings { get; init; }
    public List<BookingEventType> EventTypes { get; init; } = new();
    public DateTimeOffset UpdatedAtUtc { get; init; }

    /// <summary>The availability model this profile describes: the zone,
    /// the weekly hours, the date overrides and the holiday region.</summary>
    public BookingSchedule Schedule() => new(
        ICalTimeZones.Resolve(TimeZone, null), Weekly, Overrides, HolidayRegion);
}
