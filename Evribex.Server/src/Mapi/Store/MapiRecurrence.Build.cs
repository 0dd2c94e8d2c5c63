using Evribex.Protocols.Calendar;
using Evribex.Protocols.Mapi.Wire;

namespace Evribex.Server.Mapi.Store;

public static partial class MapiRecurrence
{
    /// <summary>
    /// <see cref="RecurrenceRule"/> with deleted dates and exceptions → PidLidAppointmentRecur
    /// (an AppointmentRecurrencePattern, [MS-OXOCAL] 2.2.1.44.5), written in the order
    /// <see cref="Parse"/> reads it. Times are wall-clock minutes at <paramref name="tz"/>.
    /// Returns null for a rule the blob cannot express (a frequency below daily).
    /// </summary>
    public static MapiRecurrenceBlob? Build(RecurrenceRule rule, DateTimeOffset startUtc, DateTimeOffset endUtc,
        bool allDay, TimeZoneInfo tz, IReadOnlyList<DateTimeOffset> deletedUtc, IReadOnlyList<MapiException> exceptions)
    {
        DateTime ToLocal(DateTimeOffset utc) => TimeZoneInfo.ConvertTimeFromUtc(utc.UtcDateTime, tz);
        var startLocal = ToLocal(startUtc);
        var endLocal = ToLocal(endUtc);
        uint startDate = Minutes(startLocal.Date);
        uint startOffset = Minutes(startLocal) - startDate;
        uint endOffset = startOffset + (uint)Math.Max(0, (endLocal - startLocal).TotalMinutes);

        ushort freq, pattern;
        uint period, daySpecific = 0, nth = 0;
        var byDays = rule.ByDay.Count > 0 ? rule.ByDay : [(0, startLocal.DayOfWeek)];
        switch (rule.Freq.ToUpperInvariant())
        {
            case "DAILY":
                freq = FreqDaily; pattern = PatternDay;
                period = (uint)Math.Max(1, rule.Interval) * 1440u;
                break;
            case "WEEKLY":
                freq = FreqWeekly; pattern = PatternWeek;
                period = (uint)Math.Max(1, rule.Interval);
                daySpecific = DayMask(byDays.Select(d => d.day));
                break;
            case "MONTHLY" or "YEARLY":
                bool yearly = rule.Freq.Equals("YEARLY", StringComparison.OrdinalIgnoreCase);
                freq = yearly ? FreqYearly : FreqMonthly;
                period = (uint)Math.Max(1, rule.Interval) * (yearly ? 12u : 1u);
                if (rule.ByDay.Count > 0 && rule.ByDay[0].ordinal != 0)
                {
                    // The last such weekday (-1) is ordinal 5.
                    pattern = PatternMonthNth;
                    daySpecific = DayMask(rule.ByDay.Select(d => d.day));
                    nth = rule.ByDay[0].ordinal < 0 ? 5u : (uint)Math.Min(5, rule.ByDay[0].ordinal);
                }
                else if (rule.ByMonthDay is [-1])
                {
                    pattern = PatternMonthEnd;
                    daySpecific = 31;
                }
                else
                {
                    pattern = PatternMonth;
                    daySpecific = (uint)(rule.ByMonthDay.Count > 0 && rule.ByMonthDay[0] > 0 ? rule.ByMonthDay[0] : startLocal.Day);
                }
                break;
            default:
                return null;
        }

        // FirstDateTime: the start of the first period, relative to the pattern's origin.
        uint firstDateTime = freq switch
        {
            FreqDaily => startDate % period,
            FreqWeekly => (startDate - (uint)(((int)startLocal.DayOfWeek - (int)rule.WeekStart + 7) % 7) * 1440u) % (period * 10080u),
            _ => (uint)((startLocal.Year - 1601) * 12 + startLocal.Month - 1) % period,
        };

        // The end: a count, an UNTIL date, or none. The last instance dates the series end.
        uint endType = EndNever, occurrences = 10, endDate = NoEndDate;
        if (rule.Count is { } count || rule.Until is not null)
        {
            DateTime stop = rule.Until is { } until
                ? ToLocal(until.IsUtc ? new DateTimeOffset(until.Value, TimeSpan.Zero) : until.ToUtc(_ => tz))
                : ClipNever;
            var instances = rule.Enumerate(startLocal, stop,
                local => new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), tz)))
                .Take(10000).ToList();
            if (instances.Count == 0) instances.Add(startLocal);
            endType = rule.Count is not null ? EndAfterCount : EndAfterDate;
            occurrences = (uint)instances.Count;
            endDate = Minutes(instances[^1].Date);
        }

        // Deleted dates name every removed or moved occurrence by its original date; modified
        // dates name where the moved ones went. Both are local midnights, sorted.
        uint Midnight(DateTimeOffset utc) => Minutes(ToLocal(utc).Date);
        var deleted = deletedUtc.Select(Midnight).Concat(exceptions.Select(e => Midnight(e.OriginalStartUtc)))
            .Distinct().Order().ToList();
        var modified = exceptions.Select(e => Midnight(e.StartUtc)).Distinct().Order().ToList();
        var ordered = exceptions.OrderBy(e => e.OriginalStartUtc).ToList();

        var w = new MapiWriter(256);
        w.WriteUInt16(0x3004); w.WriteUInt16(0x3004);   // reader/writer version
        w.WriteUInt16(freq); w.WriteUInt16(pattern);
        w.WriteUInt16(0);                                // Gregorian
        w.WriteUInt32(firstDateTime);
        w.WriteUInt32(period);
        w.WriteUInt32(0);                                // no sliding
        if (pattern != PatternDay) w.WriteUInt32(daySpecific);
        if (pattern == PatternMonthNth) w.WriteUInt32(nth);
        w.WriteUInt32(endType);
        w.WriteUInt32(occurrences);
        w.WriteUInt32((uint)rule.WeekStart);
        w.WriteUInt32((uint)deleted.Count); foreach (var d in deleted) w.WriteUInt32(d);
        w.WriteUInt32((uint)modified.Count); foreach (var d in modified) w.WriteUInt32(d);
        w.WriteUInt32(startDate);
        w.WriteUInt32(endDate);
        w.WriteUInt32(0x3006);                           // reader version 2
        w.WriteUInt32(0x3009);                           // writer version 2: change highlights present
        w.WriteUInt32(startOffset);
        w.WriteUInt32(endOffset);
        w.WriteUInt16((ushort)ordered.Count);
        foreach (var e in ordered) WriteExceptionInfo(w, e, ToLocal);
        w.WriteUInt32(0);                                // reserved block 1
        foreach (var e in ordered) WriteExtendedException(w, e, ToLocal);
        w.WriteUInt32(0);                                // reserved block 2

        // Recurrence type for PidLidRecurrenceType: daily 1, weekly 2, monthly 3, yearly 4.
        int recurrenceType = freq switch { FreqDaily => 1, FreqWeekly => 2, FreqMonthly => 3, _ => 4 };
        var clipStart = DateTime.SpecifyKind(FromMinutes(startDate), DateTimeKind.Utc);
        var clipEnd = endDate == NoEndDate ? ClipNever : DateTime.SpecifyKind(FromMinutes(endDate), DateTimeKind.Utc);
        return new MapiRecurrenceBlob(w.ToArray(), recurrenceType, clipStart, clipEnd);
    }
}
