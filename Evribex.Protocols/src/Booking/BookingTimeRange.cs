using System.Globalization;

namespace Evribex.Protocols.Booking;

/// <summary>A timed slot offered for booking, as HH:mm start and end times of day.</summary>
public sealed record BookingTimeRange(string Start, string End)
{
	/// <summary>Parses HH:mm (24:00 accepted) to a time of day.</summary>
	public static bool TryParseTime(string value, out TimeSpan time)
	{
		time = TimeSpan.Zero;
		var v = (value ?? string.Empty).Trim();
		// 24:00 is accepted so a slot can run to the end of the day; TimeOnly cannot express it.
		if (v == "24:00")
		{
			time = TimeSpan.FromHours(24);
			return true;
		}
		if (!TimeOnly.TryParseExact(v, ["HH:mm", "H:mm"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var t))
		{
			return false;
		}
		time = t.ToTimeSpan();
		return true;
	}

	/// <summary>The slot's start and end as times of day, or false for an unusable range.</summary>
	public bool TryGet(out TimeSpan start, out TimeSpan end)
	{
		end = TimeSpan.Zero;
		// A range ending at or before its start is rejected, so slots never cross midnight.
		return TryParseTime(Start, out start) && TryParseTime(End, out end) && end > start;
	}
}
