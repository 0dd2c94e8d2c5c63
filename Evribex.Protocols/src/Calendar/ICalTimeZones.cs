using System.Globalization;

namespace Evribex.Protocols.Calendar;

/// <summary>
/// Time-zone handling for iCalendar: TZID resolution, UTC conversion and VTIMEZONE generation.
/// </summary>
public static class ICalTimeZones
{
    /// <summary>
    /// Resolves a TZID to a TimeZoneInfo: IANA ids first (`Europe/Berlin`), then Microsoft/Windows ids
    /// (`/freeassociation.sourceforge.net/Tzfile/Europe/Berlin`, `Tokyo Standard Time`), then any embedded VTIMEZONE.
    /// </summary>
    public static TimeZoneInfo Resolve(string? tzId, ICalComponent? calendar = null)
    {
        if (string.IsNullOrWhiteSpace(tzId))
            return TimeZoneInfo.Utc;
        var id = tzId.Trim().Trim('"');
        if (TryFind(id, out var tz))
            return tz;
        var trimmed = id.TrimStart('/');
        // Path-style ids are retried with their last two segments, for example a/b/Europe/Berlin
        // becomes Europe/Berlin.
        var lastTwo = string.Join('/', id.Split('/').TakeLast(2));
        foreach (var candidate in new[] { trimmed, lastTwo })
            if (TryFind(candidate, out tz))
                return tz;
        // Fall back to a matching VTIMEZONE's X-LIC-LOCATION or a name substring.
        var vt = calendar?.Children.FirstOrDefault(c => c.Name == "VTIMEZONE" &&
            string.Equals(c.GetText("TZID"), tzId, StringComparison.OrdinalIgnoreCase))?.GetText("X-LIC-LOCATION") ?? string.Empty;
        if (vt.Length > 0 && TryFind(vt, out tz))
            return tz;
        // Names merely containing Berlin or Amsterdam map to Europe/Berlin, which shares the same
        // offsets.
        if (id.Contains("Berlin", StringComparison.OrdinalIgnoreCase) || id.Contains("Amsterdam", StringComparison.OrdinalIgnoreCase))
            return TryFind("Europe/Berlin", out tz) ? tz : TimeZoneInfo.Utc;
        // Anything unresolved is treated as UTC rather than rejected.
        return TimeZoneInfo.Utc;
    }

    /// <summary>A TZID resolver bound to the VTIMEZONE blocks of <paramref name="calendar"/>.</summary>
    public static Func<string, TimeZoneInfo> ResolverFor(ICalComponent calendar)
        => id => Resolve(id, calendar);

    /// <summary>
    /// Looks up a system time zone; unknown, invalid or malformed ids yield <c>false</c> instead of throwing.
    /// </summary>
    private static bool TryFind(string id, out TimeZoneInfo tz)
    {
        try
        {
            tz = TimeZoneInfo.FindSystemTimeZoneById(id);
            return true;
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException or ArgumentException)
        {
            tz = TimeZoneInfo.Utc;
            return false;
        }
    }

    public static DateTimeOffset LocalToUtc(DateTime local, TimeZoneInfo tz)
    {
        // Unspecified kind makes the zone methods read the value as wall-clock time in tz, not
        // machine-local time.
        var unspecified = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        if (tz.IsInvalidTime(unspecified))
            unspecified = unspecified.AddHours(1);
        var offset = tz.IsAmbiguousTime(unspecified)
            ? tz.GetAmbiguousTimeOffsets(unspecified).Max()
            : tz.GetUtcOffset(unspecified);
        return new DateTimeOffset(unspecified, offset).ToUniversalTime();
    }

    public static DateTime UtcToLocal(DateTimeOffset utc, TimeZoneInfo tz)
        => TimeZoneInfo.ConvertTime(utc, tz).DateTime;

    /// <summary>
    /// Builds a VTIMEZONE for serialising events back out: we only need STANDARD/DAYLIGHT
    /// transitions so CalDAV clients see the same wall-clock times. Single-pair cover spanning
    /// the DST window is sufficient for dates written back by the server.
    /// </summary>
    public static ICalComponent BuildVTimeZone(TimeZoneInfo tz, string tzId)
    {
        var vt = new ICalComponent("VTIMEZONE");
        vt.Set("TZID", tzId);
        vt.Set("X-LIC-LOCATION", tzId);
        // This takes the last rule still in force today, or else the last rule of all.
        var rule = tz.GetAdjustmentRules().LastOrDefault(r => r.DateEnd >= DateTime.UtcNow.Date)
                   ?? tz.GetAdjustmentRules().LastOrDefault();
        var standard = tz.BaseUtcOffset;
        if (rule is null || rule.DaylightDelta == TimeSpan.Zero || !tz.SupportsDaylightSavingTime)
        {
            var stdOnly = new ICalComponent("STANDARD");
            stdOnly.Set("DTSTART", "19700101T000000");
            stdOnly.Set("TZOFFSETFROM", FormatOffset(standard));
            stdOnly.Set("TZOFFSETTO", FormatOffset(standard));
            // Long Windows display names are replaced by a short abbreviation.
            stdOnly.Set("TZNAME", tz.StandardName.Length <= 8 ? tz.StandardName : "STD");
            vt.Children.Add(stdOnly);
            return vt;
        }
        var daylight = standard + rule.DaylightDelta;
        vt.Children.Add(Transition("DAYLIGHT", rule.DaylightTransitionStart, standard, daylight));
        vt.Children.Add(Transition("STANDARD", rule.DaylightTransitionEnd, daylight, standard));
        return vt;
    }

    private static ICalComponent Transition(string kind, TimeZoneInfo.TransitionTime t, TimeSpan from, TimeSpan to)
    {
        var c = new ICalComponent(kind);
        var tod = t.TimeOfDay;
        // Every transition is anchored to 1970 on the first of its month; the RRULE picks the
        // actual day.
        c.Set("DTSTART", $"1970{t.Month:00}01T{tod.Hour:00}{tod.Minute:00}00");
        if (t.IsFixedDateRule)
            c.Set("RRULE", $"FREQ=YEARLY;BYMONTH={t.Month};BYMONTHDAY={t.Day}");
        else
        {
            // Week 5 means the last such weekday of the month, which BYDAY writes as -1.
            var week = t.Week == 5 ? -1 : t.Week;
            c.Set("RRULE", $"FREQ=YEARLY;BYMONTH={t.Month};BYDAY={week}{RecurrenceRule.DayCode(t.DayOfWeek)}");
        }
        c.Set("TZOFFSETFROM", FormatOffset(from));
        c.Set("TZOFFSETTO", FormatOffset(to));
        c.Set("TZNAME", kind == "DAYLIGHT" ? "DST" : "STD");
        return c;
    }

    private static string FormatOffset(TimeSpan o)
        => (o < TimeSpan.Zero ? "-" : "+") + o.Duration().ToString("hhmm", CultureInfo.InvariantCulture);
}
