using System.Globalization;

namespace Evribex.Protocols.Calendar;

/// <summary>
/// A DATE or DATE-TIME value pulled off an iCalendar property, plus enough context (VALUE/TZID)
/// to render it back the way it was sent.
/// </summary>
public readonly record struct ICalDateTime(DateTime Value, bool IsDate, bool IsUtc, string? TzId)
{
    public static ICalDateTime? FromProperty(ICalProperty? p)
    {
        if (p is null)
            return null;
        var raw = p.Value.Trim();
        // A comma at position 0 is ignored, and the whole value is then parsed and fails.
        if (raw.IndexOf(',') is var comma && comma > 0)
            raw = raw[..comma]; // multi-value lists: ListFromProperty owns those
        var isDate = string.Equals(p.GetParam("VALUE"), "DATE", StringComparison.OrdinalIgnoreCase) ||
                     raw.Length == 8;
        return Parse(raw, isDate, p.GetParam("TZID"));
    }

    /// <summary>All values of a multi-valued date property (RDATE, EXDATE).</summary>
    public static IEnumerable<ICalDateTime> ListFromProperty(ICalProperty p)
    {
        var isDate = string.Equals(p.GetParam("VALUE"), "DATE", StringComparison.OrdinalIgnoreCase);
        var tz = p.GetParam("TZID");
        foreach (var raw in p.Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (Parse(raw, isDate || raw.Length == 8, tz) is { } dt)
                yield return dt;
    }

    public static ICalDateTime? Parse(string v, bool isDate = false, string? tzId = null)
    {
        v = v.Trim();
        if (isDate)
        {
            // Only the first eight characters are read, so a date-time under VALUE=DATE keeps its
            // date and loses its time.
            if (!DateTime.TryParseExact(v[..Math.Min(8, v.Length)], "yyyyMMdd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var d))
                return null;
            return new ICalDateTime(d, true, false, null);
        }
        var isUtc = v.EndsWith('Z');
        // A trailing Z marks UTC; TZID is then ignored, since the value is absolute.
        var stem = isUtc ? v[..^1] : v;
        // Seconds are optional on input but always written by Format.
        if (!DateTime.TryParseExact(stem, new[] { "yyyyMMdd'T'HHmmss", "yyyyMMdd'T'HHmm" },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
            return null;
        return new ICalDateTime(dt, false, isUtc, isUtc ? null : (string.IsNullOrWhiteSpace(tzId) ? null : tzId));
    }

    /// <summary>UTC instant — a TZID is resolved through <paramref name="zones"/>; dates and floating times are taken as UTC.</summary>
    public DateTimeOffset ToUtc(Func<string, TimeZoneInfo> zones)
    {
        // Dates count as midnight UTC, and floating times have no zone to apply.
        if (IsDate || IsUtc || TzId is null)
            return new DateTimeOffset(DateTime.SpecifyKind(Value, DateTimeKind.Unspecified), TimeSpan.Zero);
        return ICalTimeZones.LocalToUtc(Value, zones(TzId));
    }

    /// <summary>Format used when writing a date back out (preserving the original kind).</summary>
    public string Format()
    {
        if (IsDate)
            return Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        return IsUtc
            ? Value.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture)
            : Value.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture);
    }

    /// <summary>Applies this value to an ICalProperty, keeping the original VALUE=DATE / VALUE=DATE-TIME and TZID parameters.</summary>
    public ICalProperty ApplyTo(ICalProperty p)
    {
        p.Value = Format();
        // Clearing removes every other parameter, so only VALUE or TZID survive.
        p.Parameters.Clear();
        if (IsDate)
            p.SetParam("VALUE", "DATE");
        else if (!IsUtc && TzId is not null)
            p.SetParam("TZID", TzId);
        return p;
    }

    public static ICalDateTime Utc(DateTimeOffset utc) => new(utc.UtcDateTime, false, true, null);
    public static ICalDateTime Date(DateTime date) => new(date.Date, true, false, null);
}
