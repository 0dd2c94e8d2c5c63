using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace Evribex.Protocols.Migration.Pst;

/// <summary>
/// Windows TIME_ZONE_INFORMATION decoded from a PST TimeZoneStruct: base offset in
/// minutes, standard/daylight bias and transition rules. This keeps DST transitions and
/// fixed offsets such as UTC-09:30 precise.
/// </summary>
public sealed class PstTimeZone
{
    public readonly record struct Rule(int Year, int Month, int DayOfWeek, int Day, int Hour, int Minute);

    public required string Id { get; init; }
    public int Bias { get; init; } // minutes; UTC = local + Bias
    public int StandardBias { get; init; }
    public int DaylightBias { get; init; }
    public Rule Standard { get; init; }
    public Rule Daylight { get; init; }

    /// <summary>
    /// A month of 0 marks an absent transition rule. Both rules must be present for daylight
    /// handling.
    /// </summary>
    public bool HasDaylight => Standard.Month is >= 1 and <= 12 && Daylight.Month is >= 1 and <= 12;

    public static PstTimeZone? Parse(byte[]? b, string name)
    {
        // Biases are read at offsets 0, 4 and 8, and the two SYSTEMTIME rules at 14 and 32; the
        // last rule ends at byte 44.
        if (b == null || b.Length < 48) return null;
        int bias = BinaryPrimitives.ReadInt32LittleEndian(b);
        // Rejects base offsets beyond ±1000 minutes (about ±16.7 hours) as not a time zone.
        if (bias is < -1000 or > 1000) return null;
        // Keep the identifier safe for an RFC 5545 TZID value.
        var id = new string((name ?? string.Empty).Where(c =>
            !char.IsControl(c) && c is not ('"' or ',' or ':' or ';')).ToArray()).Trim();
        // The generated name uses the UTC-offset sign, the opposite of Bias. Bias 300 gives
        // "PST-UTC-0500", and bias -570 gives "PST-UTC+0930".
        if (id.Length == 0) id = $"PST-UTC{(-bias >= 0 ? "+" : "-")}{Math.Abs(bias) / 60:D2}{Math.Abs(bias) % 60:D2}";
        return new PstTimeZone
        {
            Id = id.Length > 100 ? id[..100] : id,
            Bias = bias,
            StandardBias = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(4)),
            DaylightBias = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(8)),
            Standard = ReadRule(b.AsSpan(14)),
            Daylight = ReadRule(b.AsSpan(32)),
        };
    }

    /// <summary>
    /// Fixed UTC offset without usable rules. Its offset sign follows the PST UTC+/UTC-
    /// identifier convention because we do not have an authoritative IANA timezone name.
    /// </summary>
    public static PstTimeZone Fixed(TimeSpan utcOffset) =>
        new() { Id = "PST-UTC" + (utcOffset >= TimeSpan.Zero ? "+" : "-") +
                     Math.Abs(utcOffset.Hours).ToString("D2") + Math.Abs(utcOffset.Minutes).ToString("D2"),
                Bias = (int)-utcOffset.TotalMinutes };

    /// <summary>
    /// Offsets are the negated sum of the biases. Bias 300 with DaylightBias -60 gives a standard
    /// offset of -05:00 and a daylight offset of -04:00.
    /// </summary>
    public TimeSpan StandardOffset => TimeSpan.FromMinutes(-(Bias + StandardBias));
    public TimeSpan DaylightOffset => TimeSpan.FromMinutes(-(Bias + DaylightBias));

    // Nth-weekday-style rule -> concrete date in the given year (clamped to year bounds).
    private static DateTime Transition(int year, Rule r)
    {
        // A rule year from 1601 through 9000 names a one-off date. Otherwise the rule recurs and
        // the caller's year is used.
        if (r.Year is >= 1601 and <= 9000) year = r.Year;
        year = Math.Clamp(year, 1, 9998);
        var first = new DateTime(year, Math.Clamp(r.Month, 1, 12), 1,
            Math.Clamp(r.Hour, 0, 23), Math.Clamp(r.Minute, 0, 59), 0);
        // Days forward from the 1st to the first matching weekday. Day selects the Nth occurrence,
        // and 5 means "last": if the 5th lands in the next month, the loop steps back a week.
        int delta = ((r.DayOfWeek % 7) - (int)first.DayOfWeek + 7) % 7;
        var d = first.AddDays(delta + 7 * (Math.Clamp(r.Day, 1, 5) - 1));
        while (d.Month != first.Month) d = d.AddDays(-7);
        return d;
    }

    public bool IsDaylight(DateTime local)
    {
        if (!HasDaylight) return false;
        var st = Transition(local.Year, Standard);
        var dt = Transition(local.Year, Daylight);
        // When daylight starts before standard in the calendar year, daylight time is the span
        // between them. Otherwise it wraps the year end, as in southern-hemisphere zones.
        return dt < st ? (local >= dt && local < st) : (local >= dt || local < st);
    }

    /// <summary>Convert a local wall time to UTC using the rule-correct offset.</summary>
    public DateTime ToUtc(DateTime local) => DateTime.SpecifyKind(
        local - (IsDaylight(local) ? DaylightOffset : StandardOffset), DateTimeKind.Utc);

    /// <summary>Convert UTC to local; daylight time wins whenever either offset lands in it.</summary>
    public DateTime ToLocal(DateTime utc)
    {
        var s = utc + StandardOffset;
        var d = utc + DaylightOffset;
        if (!IsDaylight(s) && !IsDaylight(d)) return s;
        return d;
    }

    /// <summary>Append a VTIMEZONE component derived from the PST rules.</summary>
    public void AppendVTimezone(StringBuilder sb)
    {
        sb.Append("BEGIN:VTIMEZONE\r\n");
        sb.Append("TZID:").Append(Id).Append("\r\n");
        if (!HasDaylight)
        {
            // Without rules, one STANDARD block with equal from and to offsets describes a fixed
            // zone.
            sb.Append("BEGIN:STANDARD\r\nDTSTART:19700101T000000\r\n");
            sb.Append("TZOFFSETFROM:").Append(Off(StandardOffset)).Append("\r\nTZOFFSETTO:")
              .Append(Off(StandardOffset)).Append("\r\n");
            sb.Append("END:STANDARD\r\n");
        }
        else
        {
            AppendRule(sb, "STANDARD", Standard, DaylightOffset, StandardOffset);
            AppendRule(sb, "DAYLIGHT", Daylight, StandardOffset, DaylightOffset);
        }
        sb.Append("END:VTIMEZONE\r\n");
    }

    private static void AppendRule(StringBuilder sb, string kind, Rule r, TimeSpan from, TimeSpan to)
    {
        int anchorYear = 1970;
        // Year is forced to 0 so DTSTART is the rule's 1970 occurrence, a fixed anchor for the
        // RRULE.
        var dt = Transition(anchorYear, r with { Year = 0 }); // recurring date
        sb.Append("BEGIN:").Append(kind).Append("\r\n");
        sb.Append("DTSTART:").Append(dt.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture)).Append("\r\n");
        if (r.Year == 0)
        {
            // A Day of 5 or more means the last occurrence in the month, written as -1 in BYDAY.
            int week = r.Day >= 5 ? -1 : Math.Max(1, r.Day);
            sb.Append($"RRULE:FREQ=YEARLY;BYMONTH={r.Month};BYDAY={week}{PstIcs.Days[r.DayOfWeek % 7]}\r\n");
        }
        sb.Append("TZOFFSETFROM:").Append(Off(from)).Append("\r\nTZOFFSETTO:").Append(Off(to)).Append("\r\n");
        sb.Append("END:").Append(kind).Append("\r\n");
    }

    /// <summary>
    /// Built from the Hours and Minutes components, so -09:30 gives "-0930".
    /// </summary>
    private static string Off(TimeSpan t) => (t < TimeSpan.Zero ? "-" : "+") +
        Math.Abs(t.Hours).ToString("D2") + Math.Abs(t.Minutes).ToString("D2");

    // SYSTEMTIME layout: year, month, day of week, day, hour, minute as 16-bit values.
    internal static Rule ReadRule(ReadOnlySpan<byte> s) => new(
        BinaryPrimitives.ReadUInt16LittleEndian(s),
        BinaryPrimitives.ReadUInt16LittleEndian(s.Slice(2)),
        BinaryPrimitives.ReadUInt16LittleEndian(s.Slice(4)),
        BinaryPrimitives.ReadUInt16LittleEndian(s.Slice(6)),
        BinaryPrimitives.ReadUInt16LittleEndian(s.Slice(8)),
        BinaryPrimitives.ReadUInt16LittleEndian(s.Slice(10)));
}
