namespace Evribex.Protocols.Booking;

/// <summary>A typed schedule. Weekly rules map weekdays to
/// <see cref="BookingTimeRange"/>s. <paramref name="Overrides"/> replace the weekly
/// recipe for a single ISO date. <paramref name="HolidayRegion"/> names the
/// holiday region in <paramref name="Zone"/>.</summary>
public sealed record BookingSchedule(
    TimeZoneInfo Zone,
    IReadOnlyDictionary<string, List<BookingTimeRange>> Weekly,
    IReadOnlyList<BookingDateOverride> Overrides,
    string HolidayRegion = "");

/// <summary>Someone else's claimed span of time, as UTC instants.</summary>
public readonly record struct BusyInterval(DateTimeOffset StartUtc, DateTimeOffset EndUtc);
