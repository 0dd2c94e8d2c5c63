using Evribex.Protocols.Mapi.Wire;

namespace Evribex.Server.Mapi.Store;

/// <summary>
/// Time zones on appointments ([MS-OXOCAL] 2.2.1.39-2.2.1.43): PidLidTimeZoneStruct and the
/// TZDEFINITION blobs of PidLidTimeZoneDefinitionStartDisplay/EndDisplay/Recur, built from and
/// read back into <see cref="TimeZoneInfo"/>.
/// </summary>
public static class MapiTimeZones
{
    private const ushort RuleFlagRecurCurrent = 0x0001;   // TZRULE_FLAG_RECUR_CURRENT_TZREG
    private const ushort RuleFlagEffective = 0x0002;      // TZRULE_FLAG_EFFECTIVE_TZREG

    /// <summary>PidLidTimeZoneStruct: biases and the standard/daylight transitions of one year.</summary>
    public static byte[] TimeZoneStruct(TimeZoneInfo zone, int year)
    {
        var (bias, daylightBias, standardDate, daylightDate) = RuleOf(zone, year);
        var w = new MapiWriter(48);
        w.WriteUInt32((uint)bias);
        w.WriteUInt32(0);                       // standard bias
        w.WriteUInt32((uint)daylightBias);
        w.WriteUInt16(0);                       // standard year
        WriteSystemTime(w, standardDate);
        w.WriteUInt16(0);                       // daylight year
        WriteSystemTime(w, daylightDate);
        return w.ToArray();
    }

    /// <summary>
    /// A TZDEFINITION with one rule for the current year: the effective rule, also flagged as the
    /// recurrence's rule when <paramref name="recur"/> is set.
    /// </summary>
    public static byte[] Definition(TimeZoneInfo zone, bool recur)
    {
        var key = TimeZoneInfo.TryConvertIanaIdToWindowsId(zone.Id, out var windowsId) ? windowsId : zone.Id;
        int year = DateTime.UtcNow.Year;
        var (bias, daylightBias, standardDate, daylightDate) = RuleOf(zone, year);
        var w = new MapiWriter(128);
        w.WriteByte(2); w.WriteByte(1);                     // major, minor version
        w.WriteUInt16((ushort)(6 + key.Length * 2));        // cbHeader: reserved, cchKeyName, key, cRules
        w.WriteUInt16(2);                                   // reserved
        w.WriteUInt16((ushort)key.Length);
        w.WriteBytes(System.Text.Encoding.Unicode.GetBytes(key));
        w.WriteUInt16(1);                                   // cRules
        w.WriteByte(2); w.WriteByte(1);                     // rule major, minor version
        w.WriteUInt16(0x003E);                              // reserved
        w.WriteUInt16((ushort)(RuleFlagEffective | (recur ? RuleFlagRecurCurrent : 0)));
        w.WriteUInt16((ushort)year);
        w.WriteBytes(new byte[14]);                         // X
        w.WriteUInt32((uint)bias);
        w.WriteUInt32(0);                                   // standard bias
        w.WriteUInt32((uint)daylightBias);
        WriteSystemTime(w, standardDate);
        WriteSystemTime(w, daylightDate);
        return w.ToArray();
    }

    /// <summary>
    /// The zone a TZDEFINITION names: its key looked up as a system zone, else a zone built from
    /// its effective rule. Null for a missing or malformed blob.
    /// </summary>
    public static TimeZoneInfo? FromDefinition(byte[]? definition)
    {
        if (definition is null || definition.Length < 6) return null;
        try
        {
            var r = new MapiReader(definition);
            r.ReadByte(); r.ReadByte();
            r.ReadUInt16();                                 // cbHeader
            r.ReadUInt16();                                 // reserved
            int cch = r.ReadUInt16();
            var key = System.Text.Encoding.Unicode.GetString(r.ReadBytes(cch * 2));
            if (key.Length > 0 && TimeZoneInfo.TryFindSystemTimeZoneById(key, out var found)) return found;
            int rules = r.ReadUInt16();
            (int Bias, int DaylightBias, SystemTime Standard, SystemTime Daylight)? chosen = null;
            for (int i = 0; i < rules; i++)
            {
                r.ReadByte(); r.ReadByte(); r.ReadUInt16();
                ushort flags = r.ReadUInt16();
                r.ReadUInt16();                             // year
                r.ReadBytes(14);
                int bias = r.ReadInt32(); r.ReadInt32(); int daylightBias = r.ReadInt32();
                var standard = ReadSystemTime(ref r);
                var daylight = ReadSystemTime(ref r);
                if (chosen is null || (flags & RuleFlagEffective) != 0) chosen = (bias, daylightBias, standard, daylight);
            }
            if (chosen is not { } c) return null;
            var offset = TimeSpan.FromMinutes(-c.Bias);
            var name = key.Length > 0 ? key : "MAPI " + offset;
            if (c.Daylight.Month == 0 || c.DaylightBias == 0)
                return TimeZoneInfo.CreateCustomTimeZone(name, offset, name, name);
            var adjustment = TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(
                DateTime.MinValue.Date, DateTime.MaxValue.Date, TimeSpan.FromMinutes(-c.DaylightBias),
                Transition(c.Daylight), Transition(c.Standard));
            return TimeZoneInfo.CreateCustomTimeZone(name, offset, name, name, name, [adjustment]);
        }
        catch (Exception ex) when (ex is MapiFormatException or ArgumentException or InvalidTimeZoneException)
        {
            return null;
        }
    }

    /// <summary>The IANA id of a zone, or null when it has none.</summary>
    public static string? IanaId(TimeZoneInfo zone)
    {
        if (zone.HasIanaId) return zone.Id;
        return TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var iana) ? iana : null;
    }

    private readonly record struct SystemTime(ushort Year, ushort Month, ushort DayOfWeek, ushort Day, ushort Hour, ushort Minute);

    /// <summary>Bias (UTC = local + bias, minutes), daylight bias and the two transitions of a year.</summary>
    private static (int Bias, int DaylightBias, SystemTime Standard, SystemTime Daylight) RuleOf(TimeZoneInfo zone, int year)
    {
        int bias = -(int)zone.BaseUtcOffset.TotalMinutes;
        var rule = zone.GetAdjustmentRules().FirstOrDefault(a =>
            a.DateStart.Year <= year && a.DateEnd.Year >= year && a.DaylightDelta != TimeSpan.Zero);
        if (rule is null) return (bias, 0, default, default);
        return (bias, -(int)rule.DaylightDelta.TotalMinutes,
            FromTransition(rule.DaylightTransitionEnd, year), FromTransition(rule.DaylightTransitionStart, year));
    }

    private static SystemTime FromTransition(TimeZoneInfo.TransitionTime t, int year) => t.IsFixedDateRule
        ? new SystemTime((ushort)year, (ushort)t.Month, 0, (ushort)t.Day, (ushort)t.TimeOfDay.Hour, (ushort)t.TimeOfDay.Minute)
        : new SystemTime(0, (ushort)t.Month, (ushort)t.DayOfWeek, (ushort)t.Week, (ushort)t.TimeOfDay.Hour, (ushort)t.TimeOfDay.Minute);

    private static TimeZoneInfo.TransitionTime Transition(SystemTime s)
    {
        var time = new DateTime(1, 1, 1, Math.Min((int)s.Hour, 23), Math.Min((int)s.Minute, 59), 0);
        return s.Year != 0
            ? TimeZoneInfo.TransitionTime.CreateFixedDateRule(time, s.Month, Math.Clamp((int)s.Day, 1, 31))
            : TimeZoneInfo.TransitionTime.CreateFloatingDateRule(time, s.Month, Math.Clamp((int)s.Day, 1, 5), (DayOfWeek)(s.DayOfWeek % 7));
    }

    private static void WriteSystemTime(MapiWriter w, SystemTime s)
    {
        w.WriteUInt16(s.Year); w.WriteUInt16(s.Month); w.WriteUInt16(s.DayOfWeek); w.WriteUInt16(s.Day);
        w.WriteUInt16(s.Hour); w.WriteUInt16(s.Minute); w.WriteUInt16(0); w.WriteUInt16(0);
    }

    private static SystemTime ReadSystemTime(ref MapiReader r)
    {
        var s = new SystemTime(r.ReadUInt16(), r.ReadUInt16(), r.ReadUInt16(), r.ReadUInt16(), r.ReadUInt16(), r.ReadUInt16());
        r.ReadUInt16(); r.ReadUInt16();
        return s;
    }
}
