using System.Globalization;
using System.Text;

namespace Evribex.Protocols.Calendar;

/// <summary>An RRULE per RFC 5545 3.8.5.3, the subset useful for schedules: FREQ, INTERVAL, COUNT/UNTIL, BYDAY (optionally ordinal, e.g. 1MO), BYMONTHDAY, BYMONTH, BYSETPOS, WKST. Round-trips other parts verbatim so unknown rules are not damaged on save.</summary>
public sealed class RecurrenceRule
{
	public static readonly string[] Frequencies = ["DAILY", "WEEKLY", "MONTHLY", "YEARLY"];

	public string Freq { get; set; } = "WEEKLY";
	public int Interval { get; set; } = 1;
	public int? Count { get; set; }
	public ICalDateTime? Until { get; set; }
	public List<(int ordinal, DayOfWeek day)> ByDay { get; set; } = [];
	public List<int> ByMonthDay { get; set; } = [];
	public List<int> ByMonth { get; set; } = [];
	public List<int> BySetPos { get; set; } = [];
	public DayOfWeek WeekStart { get; set; } = DayOfWeek.Monday;
	public List<KeyValuePair<string, string>> OtherParts { get; } = [];

	/// <summary>Parses a value of the RRULE property, or null when it has no usable frequency.</summary>
	public static RecurrenceRule? Parse(string value)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			return null;
		}
		var r = new RecurrenceRule();
		foreach (var raw in value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
		{
			var eq = raw.IndexOf('=');
			if (eq <= 0)
			{
				continue;
			}
			var key = raw[..eq].ToUpperInvariant();
			var v = raw[(eq + 1)..];
			switch (key)
			{
				case "FREQ": r.Freq = v.ToUpperInvariant(); break;
				// Interval is clamped to 1..1000; a missing, zero or malformed value falls back to
				// 1.
				case "INTERVAL": r.Interval = int.TryParse(v, out var i) && i > 0 ? Math.Min(i, 1000) : 1; break;
				// Count is capped at 10000; a non-positive or malformed value clears it, so the
				// series is bounded only by UNTIL or the window.
				case "COUNT": r.Count = int.TryParse(v, out var c) && c > 0 ? Math.Min(c, 10000) : null; break;
				// An eight-character value is a date-only UNTIL, such as 20250131.
				case "UNTIL": r.Until = ICalDateTime.Parse(v, v.Length == 8); break;
				case "BYDAY":
					// A negative ordinal counts from the end of the month (-1FR is the last Friday).
					foreach (var d in v.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
					{
						if (d.Length >= 2 && ParseDay(d[^2..]) is { } day)
						{
							var ord = d.Length > 2 && int.TryParse(d[..^2], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var o) ? o : 0;
							// At most 77 distinct entries are kept, with ordinals within plus or
							// minus 53; a duplicate is dropped.
							if (ord >= -53 && ord <= 53 && r.ByDay.Count < 7 * 11 && !r.ByDay.Contains((ord, day)))
							{
								r.ByDay.Add((ord, day));
							}
						}
					}
					break;
				case "BYMONTHDAY": r.ByMonthDay = [.. ParseInts(v).Where(d => d is >= -31 and <= 31 and not 0).Distinct()]; break;
				case "BYMONTH": r.ByMonth = [.. ParseInts(v).Where(m => m is >= 1 and <= 12).Distinct()]; break;
				// At most 31 positions are kept, each within plus or minus 366.
				case "BYSETPOS": r.BySetPos = [.. ParseInts(v).Where(n => n is >= -366 and <= 366 and not 0).Distinct().Take(31)]; break;
				case "WKST": r.WeekStart = ParseDay(v) ?? DayOfWeek.Monday; break;
				default: r.OtherParts.Add(new(key, v)); break;
			}
		}
		// Any frequency outside the four supported ones makes the whole rule unusable.
		return Frequencies.Contains(r.Freq) ? r : null;
	}

	/// <summary>The canonical value of the property.</summary>
	public override string ToString()
	{
		var sb = new StringBuilder("FREQ=").Append(Freq);
		if (Interval > 1)
		{
			sb.Append(";INTERVAL=").Append(Interval);
		}
		if (ByMonth.Count > 0)
		{
			sb.Append(";BYMONTH=").Append(string.Join(',', ByMonth));
		}
		if (ByMonthDay.Count > 0)
		{
			sb.Append(";BYMONTHDAY=").Append(string.Join(',', ByMonthDay));
		}
		if (ByDay.Count > 0)
		{
			sb.Append(";BYDAY=").Append(string.Join(',', ByDay.Select(d => (d.ordinal != 0 ? d.ordinal.ToString(CultureInfo.InvariantCulture) : "") + DayCode(d.day))));
		}
		if (BySetPos.Count > 0)
		{
			sb.Append(";BYSETPOS=").Append(string.Join(',', BySetPos));
		}
		// COUNT and UNTIL are exclusive in the output; COUNT wins when both were set.
		if (Count is { } count and > 0)
		{
			sb.Append(";COUNT=").Append(count);
		}
		else if (Until is { } until)
		{
			sb.Append(";UNTIL=").Append(until.Format());
		}
		if (WeekStart != DayOfWeek.Monday)
		{
			sb.Append(";WKST=").Append(DayCode(WeekStart));
		}
		foreach (var p in OtherParts)
		{
			sb.Append(';').Append(p.Key).Append('=').Append(p.Value);
		}
		return sb.ToString();
	}

	public static string DayCode(DayOfWeek d) => d switch { DayOfWeek.Monday => "MO", DayOfWeek.Tuesday => "TU", DayOfWeek.Wednesday => "WE", DayOfWeek.Thursday => "TH", DayOfWeek.Friday => "FR", DayOfWeek.Saturday => "SA", _ => "SU" };
	public static DayOfWeek? ParseDay(string code) => code.ToUpperInvariant() switch { "MO" => DayOfWeek.Monday, "TU" => DayOfWeek.Tuesday, "WE" => DayOfWeek.Wednesday, "TH" => DayOfWeek.Thursday, "FR" => DayOfWeek.Friday, "SA" => DayOfWeek.Saturday, "SU" => DayOfWeek.Sunday, _ => null };

	/// <summary>
	/// Malformed entries become 0 and are dropped, the same as a literal 0.
	/// </summary>
	private static List<int> ParseInts(string v) => [.. v.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(x => int.TryParse(x, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n) ? n : 0).Where(n => n != 0)];

	/// <summary>The instances of a series in order, starting at the event's own start, bounded by <paramref name="stopAfterLocal"/> (local wall-clock time) and by UNTIL/COUNT; conversions go through <paramref name="toUtc"/> so area zones resolve correctly. The period enumeration is safety-capped, so a rule that never yields an instance (BYMONTH=2;BYMONTHDAY=31) ends instead of spinning.</summary>
	public IEnumerable<DateTime> Enumerate(DateTime start, DateTime stopAfterLocal, Func<DateTime, DateTimeOffset> toUtc)
	{
		var produced = 0;
		// The start always counts as the first instance, even if no BY-part matches it.
		yield return start;
		if (Count is { } limit && ++produced >= limit)
		{
			yield break;
		}
		// Walking starts at the beginning of the recurrence period (week, month, or year of the start) rather than the event itself; dates up to the start are skipped below.
		var periodAnchor = Freq switch { "WEEKLY" => start.Date.AddDays(-(((int)start.DayOfWeek - (int)WeekStart + 7) % 7)), "MONTHLY" => new DateTime(start.Year, start.Month, 1), "YEARLY" => new DateTime(start.Year, 1, 1), _ => start.Date };
		// The 20000-period cap ends rules that never produce a date, such as February 31.
		for (var periods = 0; periods < 20000; periods++)
		{
			foreach (var d in DaysInPeriod(periodAnchor, start))
			{
				var cand = d.Date + start.TimeOfDay;
				// Dates earlier in the first period than the start, and the start itself, are
				// skipped so nothing precedes or repeats it.
				if (cand <= start)
				{
					continue;
				}
				if (IsPastUntil(cand, toUtc) || cand > stopAfterLocal)
				{
					yield break;
				}
				yield return cand;
				if (Count is { } c && ++produced >= c)
				{
					yield break;
				}
			}
			periodAnchor = Freq switch { "DAILY" => periodAnchor.AddDays(Interval), "WEEKLY" => periodAnchor.AddDays(7 * Interval), "MONTHLY" => periodAnchor.AddMonths(Interval), _ => periodAnchor.AddYears(Interval) };
			// Stop once the next period begins past the bound or after UNTIL.
			if (periodAnchor > stopAfterLocal.AddDays(1) || IsPastUntil(periodAnchor, toUtc))
			{
				yield break;
			}
		}
	}

	private bool IsPastUntil(DateTime candidateLocal, Func<DateTime, DateTimeOffset> toUtc)
	{
		if (Until is not { } u)
		{
			return false;
		}
		if (u.IsDate)
		{
			// A date-only UNTIL includes every instance on that date whatever its time.
			return candidateLocal.Date > u.Value.Date;
		}
		if (u.IsUtc)
		{
			// A UTC UNTIL is compared in UTC, so the result follows the zone conversion, daylight
			// changes included.
			return toUtc(candidateLocal) > new DateTimeOffset(DateTime.SpecifyKind(u.Value, DateTimeKind.Unspecified), TimeSpan.Zero);
		}
		// A floating UNTIL is compared in local wall-clock time.
		return candidateLocal > u.Value;
	}

	private IEnumerable<DateTime> DaysInPeriod(DateTime anchor, DateTime start)
	{
		switch (Freq)
		{
			case "DAILY":
				if (MatchesFilters(anchor))
				{
					yield return anchor;
				}
				break;
			case "WEEKLY":
				// Without BYDAY a weekly rule repeats on the start's own weekday.
				var dows = ByDay.Count > 0 ? ByDay.Select(d => d.day).Distinct() : [start.DayOfWeek];
				// Days are ordered by offset from the week start, so output stays chronological
				// within the week.
				foreach (var dw in dows.Select(d => ((int)d - (int)WeekStart + 7) % 7).Order())
				{
					var d = anchor.AddDays(dw);
					if (ByMonth.Count == 0 || ByMonth.Contains(d.Month))
					{
						yield return d;
					}
				}
				break;
			case "MONTHLY":
				if (ByMonth.Count > 0 && !ByMonth.Contains(anchor.Month))
				{
					yield break;
				}
				foreach (var d in ApplySetPos(DaysInMonth(anchor.Year, anchor.Month, start)))
				{
					yield return d;
				}
				break;
			default:
				// A yearly rule without BYMONTH repeats in the start's month only.
				var months = ByMonth.Count > 0 ? ByMonth.Order().ToList() : [start.Month];
				var pool = new List<DateTime>();
				foreach (var m in months)
				{
					pool.AddRange(DaysInMonth(anchor.Year, m, start));
				}
				foreach (var d in ApplySetPos(pool))
				{
					yield return d;
				}
				break;
		}
	}

	private bool MatchesFilters(DateTime d)
		=> (ByMonth.Count == 0 || ByMonth.Contains(d.Month))
		   && (ByDay.Count == 0 || ByDay.Any(x => x.day == d.DayOfWeek))
		   && (ByMonthDay.Count == 0 || ByMonthDay.Any(md => md > 0 ? d.Day == md : d.Day == DateTime.DaysInMonth(d.Year, d.Month) + md + 1));

	/// <summary>The instances of a month per BYMONTHDAY/BYDAY (which intersect when both are given, RFC semantics), else the start's day (skipped in months too short for it).</summary>
	private List<DateTime> DaysInMonth(int year, int month, DateTime start)
	{
		var dim = DateTime.DaysInMonth(year, month);
		var days = new List<DateTime>();
		if (ByMonthDay.Count > 0)
		{
			foreach (var md in ByMonthDay)
			{
				var day = md > 0 ? md : dim + md + 1;
				if (day is >= 1 && day <= dim)
				{
					days.Add(new DateTime(year, month, day));
				}
			}
			if (ByDay.Count > 0)
			{
				days = [.. days.Where(d => ByDay.Any(x => x.day == d.DayOfWeek))];
			}
		}
		else if (ByDay.Count > 0)
		{
			foreach (var (ordinal, dow) in ByDay)
			{
				var same = Enumerable.Range(1, dim).Select(d => new DateTime(year, month, d)).Where(d => d.DayOfWeek == dow).ToList();
				if (ordinal == 0)
				{
					days.AddRange(same);
				}
				else if (ordinal > 0 && ordinal <= same.Count)
				{
					days.Add(same[ordinal - 1]);
				}
				else if (ordinal < 0 && -ordinal <= same.Count)
				{
					// -1 takes the last matching weekday; an ordinal beyond the month's count,
					// such as 5MO in a four-Monday month, adds nothing.
					days.Add(same[^-ordinal]);
				}
			}
		}
		else if (start.Day <= dim)
		{
			days.Add(new DateTime(year, month, start.Day));
		}
		return [.. days.Distinct().Order()];
	}

	/// <summary>Limits the set to the BYSETPOS-numbered entries (1-based, negative counts from the end).</summary>
	private IEnumerable<DateTime> ApplySetPos(List<DateTime> days)
	{
		if (BySetPos.Count == 0)
		{
			return days;
		}
		var picked = new List<DateTime>();
		foreach (var p in BySetPos)
		{
			// Example: with 4 days, position -1 gives index 3 and position 5 is ignored.
			var idx = p > 0 ? p - 1 : days.Count + p;
			if (idx >= 0 && idx < days.Count)
			{
				picked.Add(days[idx]);
			}
		}
		return [.. picked.Distinct().Order()];
	}
}
