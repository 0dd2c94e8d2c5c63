/*
 * Decodes a binary appointment recurrence blob into a PstRecurrence and renders it as an iCalendar
 * RRULE. Parse reads the blob field by field through the private Reader, whose bounds checks raise
 * PstFormatException on a short buffer. Dates are minutes since 1601, turned into local DateTime
 * by FromMinutes. Parsing has three stages: the fixed pattern header, an optional block with time
 * offsets and exception records, and an extended block whose UTF-16 subject and location replace
 * the earlier text. A failure in that last stage is swallowed, so the result keeps what was
 * already read. ToRRule only reads the parsed properties.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Evribex.Protocols.Migration.Pst;

/// <summary>Wiederholungsmuster (PidLidAppointmentRecur) eines Termins.</summary>
public sealed class PstRecurrence
{
    private static readonly DateTime Epoch = new(1601, 1, 1);

    public int RecurFrequency { get; init; }
    public int PatternType { get; init; }
    public uint Period { get; init; }
    public uint PatternSpecific1 { get; init; }  // Wochentage (Bitmaske) bzw. Monatstag
    public uint PatternSpecific2 { get; init; }  // n-te Woche / {1,2,3,4,5=letzte}
    public uint EndType { get; init; }          // 0x2021 = Datum, 0x2022 = Anzahl
    public uint OccurrenceCount { get; init; }
    public uint FirstDayOfWeek { get; init; }
    public List<DateTime> DeletedInstanceDates { get; } = new();
    public DateTime StartDate { get; init; }
    public DateTime EndDate { get; init; }
    public int StartTimeOffset { get; init; }   // Minuten ab Mitternacht
    public int EndTimeOffset { get; init; }
    public List<ExceptionInfo> Exceptions { get; } = new();

    public sealed class ExceptionInfo
    {
        public DateTime StartLocal { get; init; }
        public DateTime EndLocal { get; init; }
        public DateTime OriginalStartLocal { get; init; }
        public int OverrideFlags { get; init; }
        public string? Subject { get; set; }
        public string? Location { get; set; }
        public int? BusyStatus { get; init; }
        public bool? ReminderSet { get; init; }
        public int? ReminderDelta { get; init; }
        public int? SubType { get; init; }
    }

    /// <summary>Datum des Wiederholungsmusters → lokales DateTime (Minuten ab 1601).</summary>
    public static DateTime FromMinutes(uint m)
        => Epoch.AddMinutes(Math.Min(m, 1525252319u));

    /// <summary>Parst das Wiederholungsmuster aus dem PST-Binärformat (MS-OXOCAL).</summary>
    public static PstRecurrence Parse(byte[] blob)
    {
        var r = new Reader(blob);
        var readerVersion = r.U16();
        _ = r.U16(); // Schreiber-Version
        // Only reader version 0x3004 is accepted; the writer version read just before is ignored.
        if (readerVersion != 0x3004) throw new PstFormatException("Unbekannte Version des Wiederholungsmusters.");
        int frequency = r.U16();
        int patternType = r.U16();
        _ = r.U16(); // Kalendertyp
        _ = r.U32(); // Erstes Datum
        uint period = r.U32();
        _ = r.U32(); // Slidingflag
        uint ps1 = 0, ps2 = 0;
        // The pattern type decides how many pattern-specific fields follow: none for 0, one for 1,
        // 2, 4, 10 and 12, and two for 3 and 11. Any other type is rejected.
        switch (patternType)
        {
            case 0: break;
            case 1: case 2: case 4: case 10: case 12: ps1 = r.U32(); break; // Tag/Wochentag
            case 3: case 11: ps1 = r.U32(); ps2 = r.U32(); break;          // Monat (nth)
            default: throw new PstFormatException($"Unbekannter Wiederholungstyp {patternType}.");
        }
        uint endType = r.U32();
        uint occurrences = r.U32();
        uint firstDayOfWeek = r.U32();
        uint deletedCount = r.U32();
        // Counts above 10000 are rejected before the loop starts, so a corrupt count cannot drive
        // a huge list or a long run of reads.
        if (deletedCount > 10000) throw new PstFormatException("Zu viele Ausnahmen im Wiederholungsmuster.");
        var deleted = new List<DateTime>();
        for (int i = 0; i < deletedCount; i++) deleted.Add(FromMinutes(r.U32()));
        uint modifiedCount = r.U32();
        if (modifiedCount > 10000) throw new PstFormatException("Zu viele Ausnahmen im Wiederholungsmuster.");
        for (int i = 0; i < modifiedCount; i++) r.U32();
        var start = FromMinutes(r.U32());
        var end = FromMinutes(r.U32());

        var result = new PstRecurrence
        {
            RecurFrequency = frequency, PatternType = patternType, Period = period,
            PatternSpecific1 = ps1, PatternSpecific2 = ps2, EndType = endType,
            OccurrenceCount = occurrences, FirstDayOfWeek = firstDayOfWeek,
            StartDate = start, EndDate = end, StartTimeOffset = 0, EndTimeOffset = 0,
        };
        result.DeletedInstanceDates.AddRange(deleted);

        // A blob that stops right after the end date is returned as a complete pattern with zero
        // time offsets and no exceptions.
        if (r.AtEnd) return result;
        _ = r.U32();
        // bLen is compared with 0x3009 in the extended block; from that value on, each exception
        // there carries one more length-prefixed chunk.
        uint bLen = r.U32();
        int startOffset = (int)r.U32();
        int endOffset = (int)r.U32();
        // The object is rebuilt because the offsets are init-only. The start offset is clamped to
        // 0..2880 minutes and the end offset to 0..576000, so a negative value from the uint cast
        // becomes 0.
        result = new PstRecurrence
        {
            RecurFrequency = frequency, PatternType = patternType, Period = period,
            PatternSpecific1 = ps1, PatternSpecific2 = ps2, EndType = endType,
            OccurrenceCount = occurrences, FirstDayOfWeek = firstDayOfWeek,
            StartDate = start, EndDate = end,
            StartTimeOffset = Math.Clamp(startOffset, 0, 1440 * 2), EndTimeOffset = Math.Clamp(endOffset, 0, 1440 * 400),
        };
        result.DeletedInstanceDates.AddRange(deleted);
        int exceptionCount = r.U16();
        if (exceptionCount > 10000) throw new PstFormatException("Zu viele Ausnahmen im Wiederholungsmuster.");
        var enc = PstEncodings.Default;
        for (int i = 0; i < exceptionCount; i++)
        {
            var exStart = FromMinutes(r.U32());
            var exEnd = FromMinutes(r.U32());
            var originalStart = FromMinutes(r.U32());
            int flags = r.U16();
            string? exSubject = null, exLocation = null;
            int? exBusy = null, exReminderDelta = null, exSubType = null;
            bool? exReminderSet = null;
            // Each set flag bit adds one field, read in bit order, and clear bits consume nothing,
            // so this sequence keeps the reader aligned. Bits 0x0002, 0x0040 and 0x0100 are read
            // and discarded.
            if ((flags & 0x0001) != 0)
            {
                r.U16();
                int len = r.U16();
                // The first 16-bit value is skipped and the second gives the byte length of the
                // 8-bit text.
                exSubject = enc.GetString(r.Bytes(len));
            }
            if ((flags & 0x0002) != 0) r.U32();
            if ((flags & 0x0004) != 0) exReminderDelta = (int)r.U32();
            if ((flags & 0x0008) != 0) exReminderSet = r.U32() != 0;
            if ((flags & 0x0010) != 0)
            {
                r.U16();
                int len = r.U16();
                exLocation = enc.GetString(r.Bytes(len));
            }
            if ((flags & 0x0020) != 0) exBusy = (int)r.U32();
            if ((flags & 0x0040) != 0) r.U32();
            if ((flags & 0x0080) != 0) exSubType = (int)r.U32();
            if ((flags & 0x0100) != 0) r.U32();
            result.Exceptions.Add(new ExceptionInfo
            {
                StartLocal = exStart, EndLocal = exEnd, OriginalStartLocal = originalStart,
                OverrideFlags = flags, Subject = exSubject, Location = exLocation,
                BusyStatus = exBusy, ReminderDelta = exReminderDelta, ReminderSet = exReminderSet,
                SubType = exSubType,
            });
        }
        // Any PstFormatException in the extended block is swallowed, so a truncated tail keeps the
        // exceptions and the 8-bit texts parsed so far.
        try
        {
            var extLen = r.U32();
            // Capping at Remaining + 1 keeps the value within int range, yet still makes Take
            // throw when the length overruns the buffer, which ends this stage through the catch.
            r.Bytes((int)Math.Min(extLen, (uint)(r.Remaining + 1)));
            foreach (var ex in result.Exceptions)
            {
                uint wLen2;
                if (bLen >= 0x3009)
                {
                    var wLen = r.U32();
                    r.Bytes((int)Math.Min(wLen, (uint)(r.Remaining + 1)));
                }
                wLen2 = r.U32();
                r.Bytes((int)Math.Min(wLen2, (uint)(r.Remaining + 1)));
                // 17 is 0x0001 | 0x0010, the subject and location flags; only exceptions with
                // either flag have a Unicode text section.
                if ((ex.OverrideFlags & 17) != 0)
                {
                    r.U32(); r.U32(); r.U32();
                    uint cLen2;
                    if ((ex.OverrideFlags & 1) != 0)
                    {
                        int cchSub = r.U16();
                        // The 16-bit count is in UTF-16 code units, so twice as many bytes are
                        // read: a count of 5 reads 10 bytes.
                        var subBytes = r.Bytes(cchSub * 2);
                        ex.Subject = Encoding.Unicode.GetString(subBytes);
                    }
                    if ((ex.OverrideFlags & 16) != 0)
                    {
                        int cchLoc = r.U16();
                        var locBytes = r.Bytes(cchLoc * 2);
                        ex.Location = Encoding.Unicode.GetString(locBytes);
                    }
                    cLen2 = r.U32();
                    r.Bytes((int)Math.Min(cLen2, (uint)(r.Remaining + 1)));
                }
            }
        }
        catch (PstFormatException) { }

        return result;
    }

    private ref struct Reader
    {
        private readonly ReadOnlySpan<byte> _d;
        private int _p;
        public Reader(ReadOnlySpan<byte> d) => _d = d;
        public bool AtEnd => _p >= _d.Length;
        public int Remaining => _d.Length - _p;
        private ReadOnlySpan<byte> Take(int n)
        {
            // A negative or overlong request throws before the position moves, so each read either
            // completes or aborts the parse.
            if (n < 0 || _p + n > _d.Length) throw new PstFormatException("Wiederholungsmuster ist abgeschnitten.");
            var s = _d.Slice(_p, n); _p += n; return s;
        }
        public ushort U16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public uint U32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        public ReadOnlySpan<byte> Bytes(int n) => Take(n);
    }

    /// <summary>UTC-iCal-RRULE-Teil (ohne DTSTART/UNTIL-Rest) für den Eintrag.</summary>
    public string ToRRule(Func<DateTime, DateTime> localToUtc, bool allDay)
    {
        // Bit i selects Days[i], starting with Sunday, so 0x3E gives MO,TU,WE,TH,FR; an empty mask
        // yields an empty string and no BYDAY is added.
        string Mask(uint mask) => string.Join(',', Enumerable.Range(0, 7).Where(i => (mask & (1u << i)) != 0).Select(i => PstIcs.Days[i]));
        var parts = new List<string>();
        var yearly = RecurFrequency == 0x200D;
        // Types 10, 11 and 12 are handled like 2, 3 and 4; any other value except 0 or 1 falls
        // into the monthly/yearly branch.
        var kind = PatternType switch { 10 => 2, 11 => 3, 12 => 4, _ => PatternType };
        switch (kind)
        {
            case 0:
                parts.Add("FREQ=DAILY");
                // Daily periods are in minutes: Period 2880 gives INTERVAL=2, while 1440 or less
                // adds no INTERVAL.
                if (Period / 1440 > 1) parts.Add($"INTERVAL={Period / 1440}");
                break;
            case 1:
                parts.Add("FREQ=WEEKLY");
                if (Period > 1) parts.Add($"INTERVAL={Period}");
                if (Mask(PatternSpecific1) is { Length: > 0 } w) parts.Add("BYDAY=" + w);
                parts.Add("WKST=" + PstIcs.Days[FirstDayOfWeek % 7]);
                break;
            default:
                parts.Add(yearly ? "FREQ=YEARLY" : "FREQ=MONTHLY");
                // Yearly periods are in months: Period 24 gives INTERVAL=2, and anything under 24
                // yields 1, so no INTERVAL is added.
                uint interval = yearly ? Math.Max(1u, Period / 12) : Period;
                if (interval > 1) parts.Add($"INTERVAL={interval}");
                if (yearly) parts.Add($"BYMONTH={StartDate.Month}");
                if (kind == 3)
                {
                    if (Mask(PatternSpecific1) is { Length: > 0 } w3) parts.Add("BYDAY=" + w3);
                    // PatternSpecific2 of 5 or more becomes -1, the last matching day; 0 is raised
                    // to 1.
                    parts.Add($"BYSETPOS={(PatternSpecific2 >= 5 ? -1 : Math.Max(1u, PatternSpecific2))}");
                }
                else if (kind == 4 || PatternSpecific1 >= 31)
                {
                    // Kind 4, or a stored day of 31 or more, becomes the last day of each month.
                    parts.Add("BYMONTHDAY=-1");
                }
                else parts.Add($"BYMONTHDAY={Math.Max(1u, PatternSpecific1)}");
                break;
        }
        if (EndType == 0x2021)
        {
            // The end is the local end date plus the start time offset, converted through the
            // caller's localToUtc; all-day events use the bare date instead.
            var end = EndDate.AddMinutes(StartTimeOffset);
            parts.Add(allDay ? $"UNTIL={EndDate:yyyyMMdd}" : $"UNTIL={localToUtc(end):yyyyMMdd'T'HHmmss'Z'}");
        }
        else if (EndType == 0x2022 && OccurrenceCount > 0)
        {
            // The count is capped at 100000; a zero count adds no COUNT, leaving the rule
            // open-ended.
            parts.Add($"COUNT={Math.Min(OccurrenceCount, 100000u)}");
        }
        return string.Join(';', parts);
    }
}
