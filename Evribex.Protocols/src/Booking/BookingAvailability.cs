/*
 * Works out which appointment start times an owner can offer and which busy intervals block them.
 * OpeningHours turns one local date into sorted, merged opening ranges. A date override takes
 * precedence, then a holiday, then the weekly window. Slots walks each local day around the
 * requested UTC range and steps through those ranges, converting each start to UTC. It drops
 * starts outside the notice and horizon limits, on capped days, repeated, or clashing with busy
 * time widened by buffers. BusyFromCalendars builds that busy list from raw calendar objects, and
 * IsFree asks Slots about a single start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evribex.Protocols.Calendar;

namespace Evribex.Protocols.Booking;

public static class BookingAvailability
{
    /// <summary>
    /// Indexed by the DayOfWeek value (Sunday is 0), which DayKey relies on; these are also the
    /// keys the weekly schedule is looked up by.
    /// </summary>
    public static readonly string[] DayKeys = ["sun", "mon", "tue", "wed", "thu", "fri", "sat"];

    public static string DayKey(DayOfWeek day) => DayKeys[(int)day];

    public static DateOnly LocalDate(DateTimeOffset utc, TimeZoneInfo zone) =>
        DateOnly.FromDateTime(ICalTimeZones.UtcToLocal(utc, zone));

    /// <summary>9:00–17:00 on Monday through Friday.</summary>
    public static Dictionary<string, List<BookingTimeRange>> DefaultWeek()
    {
        var week = new Dictionary<string, List<BookingTimeRange>>();
        foreach (var key in new[] { "mon", "tue", "wed", "thu", "fri" })
        {
            week[key] = [new BookingTimeRange("09:00", "17:00")];
        }
        return week;
    }

    /// <summary>
    /// The opening hours for one day, local to the owner's timezone, merged
    /// into sorted non-overlapping ranges. A date-specific override replaces
    /// the weekly window entirely; otherwise a date in the configured holiday
    /// region has no opening hours; otherwise the day's weekly window applies.
    /// </summary>
    public static List<(TimeSpan Start, TimeSpan End)> OpeningHours(BookingSchedule schedule, DateOnly day)
    {
        var key = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // When several overrides name the same date, the last one wins; an override whose Ranges
        // is null makes the day closed.
        var over = schedule.Overrides.LastOrDefault(o => o.Date == key);
        IEnumerable<BookingTimeRange> windows;
        if (over is not null)
        {
            windows = over.Ranges ?? [];
        }
        else if (BookingHolidays.IsHoliday(schedule.HolidayRegion, day))
        {
            windows = [];
        }
        else
        {
            // A missing or null weekly entry means the day is closed.
            windows = schedule.Weekly.TryGetValue(DayKey(day.DayOfWeek), out var r) && r is not null ? r : [];
        }

        var parsed = new List<(TimeSpan Start, TimeSpan End)>();
        foreach (var w in windows)
        {
            // Windows that are null or fail TryGet are dropped without error.
            if (w is not null && w.TryGet(out var s, out var e))
            {
                parsed.Add((s, e));
            }
        }

        var merged = new List<(TimeSpan Start, TimeSpan End)>();
        foreach (var w in parsed.OrderBy(x => x.Start))
        {
            // Touching or overlapping ranges join: 09:00–12:00 then 11:00–13:00 becomes
            // 09:00–13:00, and a following 13:00–14:00 extends it to 14:00; a range inside the
            // previous one changes nothing.
            if (merged.Count > 0 && w.Start <= merged[^1].End)
            {
                if (w.End > merged[^1].End)
                {
                    merged[^1] = (merged[^1].Start, w.End);
                }
            }
            else
            {
                merged.Add(w);
            }
        }
        return merged;
    }

    /// <summary>
    /// Every bookable slot start in [fromUtc, toUtc): offered on its day's
    /// local opening hours, at least the minimum notice and at most the
    /// horizon away, inside a day not at its per-day limit, a whole
    /// appointment plus buffers clear of every busy interval, and not
    /// already offered. Sorted, in UTC.
    /// </summary>
    public static List<DateTimeOffset> Slots(
        BookingAvailabilityRules rules,
        BookingSchedule schedule,
        IReadOnlyList<BusyInterval> busy,
        IReadOnlyDictionary<DateOnly, int> bookingsPerDay,
        DateTimeOffset nowUtc,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc)
    {
        var result = new List<DateTimeOffset>();
        // Step falls back to the duration when no interval is set, so 30-minute appointments are
        // offered at 09:00, 09:30, and so on.
        var duration = Math.Clamp(rules.DurationMinutes, 5, 1440);
        var step = rules.SlotIntervalMinutes > 0 ? Math.Clamp(rules.SlotIntervalMinutes, 5, 1440) : duration;
        var earliest = nowUtc.AddMinutes(Math.Max(0, rules.MinNoticeMinutes));
        var latest = nowUtc.AddDays(Math.Clamp(rules.HorizonDays, 1, 730));
        // The search range is the requested range intersected with [now + notice, now + horizon];
        // with now 10:00 and 120 minutes notice, a request from 08:00 starts at 12:00.
        var from = fromUtc > earliest ? fromUtc : earliest;
        var to = toUtc < latest ? toUtc : latest;
        if (to <= from)
        {
            return result;
        }

        var zone = schedule.Zone;
        var dur = TimeSpan.FromMinutes(duration);
        var before = TimeSpan.FromMinutes(Math.Max(0, rules.BufferBeforeMinutes));
        var after = TimeSpan.FromMinutes(Math.Max(0, rules.BufferAfterMinutes));
        // Sorted by start so a busy interval that starts past the appointment ends the scan early.
        var sortedBusy = busy.Where(b => b.EndUtc > b.StartUtc).OrderBy(b => b.StartUtc).ToList();
        var seen = new HashSet<DateTimeOffset>();

        // One extra local day on each side is scanned because a day's local hours can fall inside
        // the UTC range across the zone offset; starts outside the range are discarded further
        // down.
        for (var day = LocalDate(from, zone).AddDays(-1); day <= LocalDate(to, zone).AddDays(1); day = day.AddDays(1))
        {
            // The per-day cap is keyed by local date and skips the whole day once bookings reach
            // it; a MaxPerDay of zero or less disables the cap.
            if (rules.MaxPerDay > 0 && bookingsPerDay is not null &&
                bookingsPerDay.TryGetValue(day, out var taken) && taken >= rules.MaxPerDay)
            {
                continue;
            }
            var localStart = day.ToDateTime(TimeOnly.MinValue);
            foreach (var (open, close) in OpeningHours(schedule, day))
            {
                // A slot must end by closing time, so 09:00–17:00 with 60-minute appointments and
                // a 60-minute step ends with a 16:00 start.
                for (var offset = open; offset + dur <= close; offset += TimeSpan.FromMinutes(step))
                {
                    var startUtc = ICalTimeZones.LocalToUtc(localStart + offset, zone);
                    var endUtc = startUtc + dur;
                    // A DST gap can make the slot end run past closing.
                    if (ICalTimeZones.UtcToLocal(endUtc, zone) > localStart + close)
                    {
                        continue;
                    }
                    // The seen set stops two local times that convert to the same UTC instant from
                    // being offered twice.
                    if (startUtc < from || startUtc >= to || !seen.Add(startUtc))
                    {
                        continue;
                    }
                    // Buffers widen the checked interval: a 10:00–11:00 slot with 15 minutes
                    // before and 10 after is tested as 09:45–11:10.
                    if (Overlaps(sortedBusy, startUtc - before, endUtc + after))
                    {
                        continue;
                    }
                    result.Add(startUtc);
                }
            }
        }
        // Sorting guarantees ascending UTC order whatever order the days and windows produced.
        result.Sort();
        return result;
    }

    /// <summary>
    /// Runs Slots over start ± 1 minute and requires an exact match, so a start off the step grid
    /// counts as not free even inside opening hours.
    /// </summary>
    public static bool IsFree(
        BookingAvailabilityRules rules,
        BookingSchedule schedule,
        IReadOnlyList<BusyInterval> busy,
        IReadOnlyDictionary<DateOnly, int> bookingsPerDay,
        DateTimeOffset nowUtc,
        DateTimeOffset startUtc) =>
        Slots(rules, schedule, busy, bookingsPerDay, nowUtc, startUtc.AddMinutes(-1), startUtc.AddMinutes(1))
            .Contains(startUtc);

    /// <summary>
    /// Intervals are half-open: busy time ending exactly at s or starting exactly at e does not
    /// clash. The early break is only correct because the list is sorted by start.
    /// </summary>
    private static bool Overlaps(List<BusyInterval> sorted, DateTimeOffset s, DateTimeOffset e)
    {
        foreach (var b in sorted)
        {
            if (b.StartUtc >= e)
            {
                break;
            }
            if (b.EndUtc > s)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The busy intervals an owner's calendars impose: every occurrence unless
    /// the event shows as free, the owner has declined, or the event is
    /// cancelled. All-day events span whole days in the owner's timezone.
    /// </summary>
    public static List<BusyInterval> BusyFromCalendars(
        IEnumerable<string> calendarObjects,
        ISet<string> ownerAddresses,
        TimeZoneInfo ownerZone,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        string? ignoreUid = null)
    {
        var busy = new List<BusyInterval>();
        foreach (var raw in calendarObjects)
        {
            var obj = CalendarObject.Parse(raw);
            // Objects that fail to parse or have no master component contribute nothing.
            if (obj is null || obj.Master is null)
            {
                continue;
            }
            // Occurrences of the event with the given UID, matched case-insensitively, are left
            // out of the busy time.
            if (!string.IsNullOrEmpty(ignoreUid) && obj.Uid.Equals(ignoreUid, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Expansion is padded by a day on each side and capped at 5000 occurrences; the exact
            // clip to the range happens below.
            foreach (var occ in obj.Expand(fromUtc.AddDays(-1), toUtc.AddDays(1), 5000))
            {
                var comp = occ.Component;
                // An occurrence whose show-as value is the enum default is skipped as not busy.
                if (CalendarEventFields.GetShowAs(comp) == default)
                {
                    continue;
                }
                if (comp.GetText("STATUS").Equals("CANCELLED", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Only the first attendee whose email is one of the owner's addresses is checked,
                // and the DECLINED comparison is case-sensitive.
                var mine = CalendarEventFields.GetAttendees(comp).FirstOrDefault(a => ownerAddresses.Contains(a.Email));
                if (mine is not null && mine.PartStat == "DECLINED")
                {
                    continue;
                }
                var start = occ.StartUtc;
                var end = occ.EndUtc;
                // The UTC date parts of an all-day occurrence are read as local dates and mapped
                // to midnight-to-midnight in the owner's zone; a zero-length all-day event is
                // given one day.
                if (occ.AllDay)
                {
                    var startDate = DateOnly.FromDateTime(occ.StartUtc.UtcDateTime);
                    var endDate = DateOnly.FromDateTime(occ.EndUtc.UtcDateTime);
                    if (endDate <= startDate)
                    {
                        endDate = startDate.AddDays(1);
                    }
                    start = ICalTimeZones.LocalToUtc(startDate.ToDateTime(TimeOnly.MinValue), ownerZone);
                    end = ICalTimeZones.LocalToUtc(endDate.ToDateTime(TimeOnly.MinValue), ownerZone);
                }
                // A zero or negative length becomes one minute so the occurrence still blocks its
                // start.
                if (end <= start)
                {
                    end = start.AddMinutes(1);
                }
                // Occurrences wholly outside [fromUtc, toUtc) are dropped.
                if (end <= fromUtc || start >= toUtc)
                {
                    continue;
                }
                busy.Add(new BusyInterval(start, end));
            }
        }
        // Returned sorted by start, the order Overlaps needs, though Slots sorts again itself.
        return busy.OrderBy(b => b.StartUtc).ToList();
    }
}
