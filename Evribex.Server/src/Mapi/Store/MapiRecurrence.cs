/*
 * Converts a MAPI recurrence blob into a RecurrenceRule, a list of deleted instance starts and a
 * list of modified instances, and holds writer helpers that encode one exception in the same
 * layout that Parse reads back. All times in the blob are wall-clock minutes since 1601-01-01,
 * turned into UTC through the series' TimeZoneInfo. Parse reads the fixed header, the deleted and
 * modified date arrays and the start and end dates. If enough bytes remain, it then reads the
 * exception records and their extended UTF-16 entries. Any MapiFormatException or
 * ArgumentException while reading yields null.
 */
using Evribex.Protocols.Calendar;
using Evribex.Protocols.Mapi.Wire;

namespace Evribex.Server.Mapi.Store;

/// <summary>
/// PR_RECURRENCE_PATTERN (0x36660102, a bounded binary) <->
/// <see cref="RecurrenceRule"/> with deleted instance dates and modified
/// occurrences. The MAPI blob carries no timezone (start/end times live on the
/// base event), so its wall-clock times are converted at the series' timezone.
/// </summary>
public static partial class MapiRecurrence
{
    public const ushort FreqDaily = 0x200A, FreqWeekly = 0x200B, FreqMonthly = 0x200C, FreqYearly = 0x200D;
    public const ushort PatternDay = 0, PatternWeek = 1, PatternMonth = 2, PatternMonthNth = 3, PatternMonthEnd = 4;
    public const uint EndAfterDate = 0x2021, EndAfterCount = 0x2022, EndNever = 0x2023, NoEndDate = 0x5AE980DF;

    /// <summary>What an exception can override (§2.2.1.44.1): subject, location,
    /// busy status, reminder delta & set, all-day. Meeting type, attachments,
    /// colour and body are only skipped when read.</summary>
    public const ushort AroSubject = 0x0001, AroMeetingType = 0x0002, AroReminderDelta = 0x0004,
        AroReminder = 0x0008, AroLocation = 0x0010, AroBusyStatus = 0x0020, AroAttachment = 0x0040,
        AroSubType = 0x0080, AroAppointmentColor = 0x0100, AroExceptionalBody = 0x0200;

    static readonly DateTime Epoch = new(1601, 1, 1);
    static readonly DateTime ClipNever = new(4500, 8, 31, 23, 59, 0, DateTimeKind.Utc);

    /// <summary>
    /// Truncates to whole minutes and clamps times before 1601 to 0; for example 1601-01-02 00:00
    /// gives 1440.
    /// </summary>
    static uint Minutes(DateTime local) => (uint)Math.Max(0, (local - Epoch).TotalMinutes);

    /// <summary>The wall-clock time a minute count since 1601-01-01 stands for.</summary>
    static DateTime FromMinutes(uint minutes) => Epoch.AddMinutes(minutes);

    /// <summary>
    /// Sets bit i for DayOfWeek i, with Sunday as bit 0, so Monday plus Wednesday gives 2 | 8 = 10
    /// and duplicate days collapse; MaskDays reads only bits 0 to 6 back.
    /// </summary>
    static uint DayMask(IEnumerable<DayOfWeek> days) => days.Aggregate(0u, (m, d) => m | (1u << (int)d));
    static IEnumerable<DayOfWeek> MaskDays(uint mask) =>
        Enumerable.Range(0, 7).Where(i => (mask & (1 << i)) != 0).Select(i => (DayOfWeek)i);

    /// <summary>Flags {ARO_*} for what an exception actually overrides.</summary>
    static ushort OverrideFlags(MapiException e) =>
        (ushort)((e.Subject is null ? 0 : AroSubject) | (e.Location is null ? 0 : AroLocation)
                | (e.BusyStatus is null ? 0 : AroBusyStatus) | (e.ReminderDelta is null ? 0 : AroReminderDelta)
                | (e.ReminderSet is null ? 0 : AroReminder) | (e.AllDay is null ? 0 : AroSubType));

    /// <summary>
    /// Cuts the text to 255 characters and writes two counts before the Latin-1 bytes: the first is
    /// one more than the byte count, the second is the byte count itself, which ReadAnsi uses.
    /// </summary>
    static void WriteAnsi(MapiWriter w, string s)
    {
        var b = System.Text.Encoding.Latin1.GetBytes(s.Length > 255 ? s[..255] : s);
        w.WriteUInt16((ushort)(b.Length + 1)); // cchSubject includes the null
        w.WriteUInt16((ushort)b.Length);
        w.WriteBytes(b);
    }

    /// <summary>
    /// Writes start, end and original start in that order, which Parse maps back as its first,
    /// second and third values. Fields follow in the order Parse reads them, and only when the
    /// flags announce them.
    /// </summary>
    static void WriteExceptionInfo(MapiWriter w, MapiException e, Func<DateTimeOffset, DateTime> toLocal)
    {
        w.WriteUInt32(Minutes(toLocal(e.StartUtc)));
        w.WriteUInt32(Minutes(toLocal(e.EndUtc)));
        w.WriteUInt32(Minutes(toLocal(e.OriginalStartUtc)));
        // These flags must match the fields written below, because the reader decides from them
        // alone which fields follow.
        ushort flags = OverrideFlags(e);
        w.WriteUInt16(flags);
        if (e.Subject is not null) WriteAnsi(w, e.Subject);
        if (e.ReminderDelta is { } d) w.WriteUInt32((uint)d);
        if (e.ReminderSet is { } r) w.WriteUInt32((uint)(r ? 1 : 0));
        if (e.Location is not null) WriteAnsi(w, e.Location);
        if (e.BusyStatus is { } b) w.WriteUInt32((uint)b);
        if (e.AllDay is { } a) w.WriteUInt32((uint)(a ? 1 : 0));
    }

    /// <summary>
    /// Parse reads the leading 4 as the size of a block when the minor version is at least 0x3009
    /// and skips the next 0 as that block; it then reads the second 0 as an empty block to skip.
    /// </summary>
    static void WriteExtendedException(MapiWriter w, MapiException e, Func<DateTimeOffset, DateTime> toLocal)
    {
        // One minimal UTF-16 block: level 4, no embedded message,
        // times + subject/location when overridden.
        w.WriteUInt32(4u); w.WriteUInt32(0u); w.WriteUInt32(0u);
        // Parse uses the same condition, taken from the subject and location flags, to decide
        // whether this part exists.
        if (e.Subject is not null || e.Location is not null)
        {
            w.WriteUInt32(Minutes(toLocal(e.StartUtc)));
            w.WriteUInt32(Minutes(toLocal(e.EndUtc)));
            w.WriteUInt32(Minutes(toLocal(e.OriginalStartUtc)));
            // The count is in UTF-16 code units, so Parse reads twice that many bytes.
            if (e.Subject is { } s) { w.WriteUInt16((ushort)s.Length); w.WriteBytes(System.Text.Encoding.Unicode.GetBytes(s)); }
            if (e.Location is { } l) { w.WriteUInt16((ushort)l.Length); w.WriteBytes(System.Text.Encoding.Unicode.GetBytes(l)); }
            // The reader skips this as an empty count-prefixed block.
            w.WriteUInt32(0u);
        }
    }

    /// <summary>
    /// The first count, which includes the null, is skipped; the second gives the number of bytes
    /// to decode.
    /// </summary>
    static string ReadAnsi(ref MapiReader r)
    {
        r.ReadUInt16(); var c = r.ReadUInt16();
        return System.Text.Encoding.Latin1.GetString(r.ReadBytes(c));
    }

    /// <summary>Parse failure = null ("unknown pattern"), same as a malformed blob.</summary>
    public static MapiRecurrenceParsed? Parse(byte[] blob, TimeZoneInfo tz)
    {
        // Treats the minutes as wall time in tz. A time that tz skips makes ConvertTimeToUtc throw
        // ArgumentException, which turns the whole parse into null.
        DateTimeOffset FromUtcInstant(uint minutes) =>
            new(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(FromMinutes(minutes), DateTimeKind.Unspecified), tz));
        try
        {
            var r = new MapiReader(blob);
            r.ReadUInt16(); r.ReadUInt16(); // sig, template version
            ushort freq = r.ReadUInt16(), pattern = r.ReadUInt16();
            r.ReadUInt16(); // calendar type
            r.ReadUInt32(); // first date/time
            uint period = r.ReadUInt32(); r.ReadUInt32(); // slide
            uint day2 = 0, ord = 0;
            // PatternDay carries no pattern-specific field. Other patterns carry a day mask or a
            // day of month, and PatternMonthNth adds an ordinal.
            if (pattern != PatternDay) day2 = r.ReadUInt32();
            if (pattern == PatternMonthNth) ord = r.ReadUInt32();
            uint endType = r.ReadUInt32(), occ = r.ReadUInt32(), firstDow = r.ReadUInt32();
            int deletedCount = r.ReadCount32(4); var deleted = r.ReadUInt32Array(deletedCount);
            // The modified dates are discarded; modified instances are built from the exception
            // records instead.
            int modifiedCount = r.ReadCount32(4); r.ReadUInt32Array(modifiedCount);
            uint start = r.ReadUInt32(); uint end = r.ReadUInt32();
            uint startOffset = 0;
            var overrides = new List<MapiException>();
            // Without this section, startOffset stays 0 and there are no overrides. The third
            // value is the start offset in minutes and is added to date-only values below.
            if (r.Remaining >= 16)
            {
                r.ReadUInt32(); uint verMinor = r.ReadUInt32(); startOffset = r.ReadUInt32();
                if (r.Remaining >= 6)
                {
                    r.ReadUInt32(); int eiCount = r.ReadUInt16();
                    var ei = new List<(uint, uint, uint, ushort, string?, string?, int?, int?, bool?, bool?)>();
                    for (int i = 0; i < eiCount; i++)
                    {
                        // Fields follow in flag order. Meeting type, attachment and colour are
                        // read only to step past them.
                        uint os = r.ReadUInt32(), se = r.ReadUInt32(), e2 = r.ReadUInt32();
                        ushort flags = r.ReadUInt16();
                        string? subj = (flags & AroSubject) != 0 ? ReadAnsi(ref r) : null;
                        if ((flags & AroMeetingType) != 0) r.ReadUInt32();
                        int? delta = (flags & AroReminderDelta) != 0 ? r.ReadInt32() : null;
                        bool? rem = (flags & AroReminder) != 0 ? r.ReadUInt32() != 0 : null;
                        string? loc = (flags & AroLocation) != 0 ? ReadAnsi(ref r) : null;
                        int? busy = (flags & AroBusyStatus) != 0 ? r.ReadInt32() : null;
                        if ((flags & AroAttachment) != 0) r.ReadUInt32();
                        bool? allDay = (flags & AroSubType) != 0 ? r.ReadUInt32() != 0 : null;
                        if ((flags & AroAppointmentColor) != 0) r.ReadUInt32();
                        ei.Add((os, se, e2, flags, subj, loc, busy, delta, rem, allDay));
                    }
                    // Skips one count-prefixed block between the exception records and the
                    // extended entries.
                    if (r.Remaining >= 4) r.Skip(r.ReadCount32(1));
                    // Stops when fewer than 4 bytes remain, which keeps the ANSI texts for any
                    // entries left.
                    for (int i = 0; i < ei.Count && r.Remaining >= 4; i++)
                    {
                        if (verMinor >= 0x3009) r.Skip(r.ReadCount32(1));
                        r.Skip(r.ReadCount32(1)); // PR_EXTENDED_EXCEPTION_INFO
                        var x = ei[i];
                        // The UTF-16 subject and location replace the ANSI ones when their flags
                        // are set.
                        if ((x.Item4 & (AroSubject | AroLocation)) != 0)
                        {
                            r.Skip(12);
                            if ((x.Item4 & AroSubject) != 0) { var cc = r.ReadUInt16(); x.Item5 = System.Text.Encoding.Unicode.GetString(r.ReadBytes((int)cc * 2)); }
                            if ((x.Item4 & AroLocation) != 0) { var cc = r.ReadUInt16(); x.Item6 = System.Text.Encoding.Unicode.GetString(r.ReadBytes((int)cc * 2)); }
                            r.Skip(r.ReadCount32(1));
                        }
                        // x is a copy of the value tuple, so it has to be stored back.
                        ei[i] = x;
                    }
                    // Tuple items 3, 1 and 2 are the original start, start and end, matching the
                    // constructor order.
                    overrides.AddRange(ei.Select(x => new MapiException(
                        FromUtcInstant(x.Item3), FromUtcInstant(x.Item1), FromUtcInstant(x.Item2),
                        x.Item5, x.Item6, x.Item7, x.Item8, x.Item9, x.Item10)));
                }
            }

            var rule = new RecurrenceRule { WeekStart = (DayOfWeek)(firstDow % 7) };
            switch (freq)
            {
                case FreqDaily when pattern == PatternDay:
                    // The daily period is in minutes, so 2880 gives interval 2, and anything under
                    // 1440 gives 1.
                    rule.Freq = "DAILY"; rule.Interval = (int)Math.Max(1, period / 1440u); break;
                // A daily frequency with a non-day pattern uses a weekday mask and becomes WEEKLY,
                // with period taken as the week interval.
                case FreqDaily: // weekday mask
                case FreqWeekly:
                    rule.Freq = "WEEKLY"; rule.Interval = (int)Math.Max(1, period);
                    rule.ByDay = MaskDays(day2).Select(d => (0, d)).ToList(); break;
                case FreqMonthly or FreqYearly:
                    // A monthly period of 24 becomes YEARLY with interval 2. A yearly frequency
                    // with period 0 still gets interval 1.
                    bool yearly = freq == FreqYearly || (period % 12 == 0 && period >= 12);
                    rule.Freq = yearly ? "YEARLY" : "MONTHLY"; // YEARLY: period is in months
                    rule.Interval = (int)Math.Max(1, yearly ? period / 12 : period);
                    // The start date falls in the series' month, which YEARLY needs as BYMONTH.
                    if (yearly) rule.ByMonth = [FromMinutes(start).Month];
                    if (pattern == PatternMonthNth)
                        rule.ByDay = MaskDays(day2).Select(d => (ord >= 5 ? -1 : (int)ord, d)).ToList();
                    else if (pattern == PatternMonthEnd)
                        rule.ByMonthDay = [-1];
                    else if (day2 is >= 1 and <= 31)
                        rule.ByMonthDay = [(int)day2];
                    break;
                // Any other frequency makes the pattern unknown.
                default: return null;
            }
            // An occurrence count of 0 becomes 1, and anything above 10000 is cut to 10000.
            if (endType == EndAfterCount) rule.Count = (int)Math.Clamp(occ, 1u, 10000u);
            else if (endType == EndAfterDate && end != NoEndDate)
            {
                // end holds only the date; adding startOffset gives the wall time of the last
                // instance's start.
                var d = FromMinutes(end).AddMinutes(startOffset); // wall date for UNTIL
                rule.Until = new ICalDateTime(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(d, DateTimeKind.Unspecified), tz), false, true, null);
            }

            // Deleted entries are dates too, so each gets startOffset added to give the instance's
            // start before it is converted from tz to UTC.
            var dates = deleted.Select(d => new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(
                DateTime.SpecifyKind(FromMinutes(d).AddMinutes(startOffset), DateTimeKind.Unspecified), tz)))
                .ToList();
            return new MapiRecurrenceParsed(rule, dates, overrides);
        }
        catch (MapiFormatException) { return null; }
        catch (ArgumentException) { return null; }
    }
}
