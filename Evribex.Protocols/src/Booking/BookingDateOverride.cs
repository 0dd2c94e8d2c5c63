namespace Evribex.Protocols.Booking;

/// <summary>A specific ISO date (<c>YYYY-MM-DD</c>) that replaces the weekly recipe
/// with <paramref name="Ranges"/>. <paramref name="Label"/> names the override.</summary>
public sealed record BookingDateOverride(
    string Date, List<BookingTimeRange>? Ranges = null, string? Label = null);
