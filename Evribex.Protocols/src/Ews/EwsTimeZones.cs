using System.Globalization;
using System.Xml.Linq;
using Evribex.Protocols.Calendar;

namespace Evribex.Protocols.Ews;

/// <summary>
/// EWS time-zone helpers. EWS names zones by their <i>Windows</i> id, so these methods
/// map between Windows and IANA ids, read the zone definitions the service sends back
/// (<see cref="FromDefinition"/>, <see cref="FromSerializable"/>) and build the
/// definitions it expects (<see cref="Definition"/>, <see cref="FullDefinition"/>).
/// </summary>
public static class EwsTimeZones
{
    /// <summary>Windows (EWS/.NET) zone id → IANA; null when unknown.</summary>
    public static string ToIana(string? windowsOrIanaId)
    {
        if (string.IsNullOrWhiteSpace(windowsOrIanaId)) return null;
        var id = windowsOrIanaId.Trim();
        // A Windows id is tried first; a value that is already an IANA id is resolved through the
        // host zone below.
        if (TimeZoneInfo.TryConvertWindowsIdToIanaId(id, out var iana)) return iana;
        // An IANA id in the Windows slot is accepted directly.
        if (TimeZoneInfo.TryFindSystemTimeZoneById(id, out var z) && z.HasIanaId) return z.Id;
        return null;
    }

    /// <summary>IANA/Windows id → a Windows id EWS accepts (UTC fallback).</summary>
    public static string ToWindows(string? tzId)
    {
        if (string.IsNullOrWhiteSpace(tzId)) return "UTC";
        var id = tzId.Trim();
        if (TimeZoneInfo.TryConvertIanaIdToWindowsId(id, out var win)) return win;
        // A known Windows id goes through unchanged; anything not recognised either way becomes
        // UTC.
        if (TimeZoneInfo.TryConvertWindowsIdToIanaId(id, out _)) return id; // already Windows
        return "UTC";
    }

    /// <summary>TimeZoneDefinition/@Id → the zone found through its IANA twin; null when
    /// unknown.</summary>
    public static TimeZoneInfo FromDefinition(XElement def)
    {
        var winId = EwsXml.Attr(def, "Id");
        // A missing or blank Id attribute reads as empty, so it returns null without a lookup.
        if (winId.Length == 0) return null;
        var iana = ToIana(winId);
        return iana is null ? null : ICalTimeZones.Resolve(iana);
    }

    /// <summary>An element carrying the zone's Windows id and display name (the id itself
    /// when the host does not know the zone).</summary>
    public static XElement Definition(string elementName, string tzId)
    {
        var winId = ToWindows(tzId);
        // The display name is the host's localized one and may differ between machines.
        var name = TimeZoneInfo.TryFindSystemTimeZoneById(winId, out var tz) ? tz.DisplayName : winId;
        return new XElement(EwsXml.T + elementName, new XAttribute("Id", winId), new XAttribute("Name", name));
    }

    /// <summary>Serializable time zone (Bias, StandardTime, DaylightTime) → a custom zone.
    /// UTC when no bias can be read; a fixed offset when the DST part is missing, invalid
    /// or has no delta.</summary>
    public static TimeZoneInfo FromSerializable(XElement tz)
    {
        if (tz is null || !int.TryParse(EwsXml.Val(tz, "Bias"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var bias))
            return TimeZoneInfo.Utc;

        var standard = EwsXml.Child(tz, "StandardTime");
        var daylight = EwsXml.Child(tz, "DaylightTime");
        // EWS biases are minutes to subtract from local time to get UTC, so the offset is their
        // negated sum; Bias 300 with StandardTime Bias 0 gives -05:00. A missing or unreadable
        // standard bias counts as 0.
        var baseOffset = TimeSpan.FromMinutes(-(bias + (int.TryParse(EwsXml.Val(standard, "Bias"), out var standardBias) ? standardBias : 0)));

        // Any unreadable part of either DST rule, or of the daylight bias, drops the zone to a
        // fixed offset rather than failing.
        if (standard is null || daylight is null
            || !TryRule(standard, out var toStandard) || !TryRule(daylight, out var toDaylight)
            || !int.TryParse(EwsXml.Val(daylight, "Bias"), out var daylightBias))
            return TimeZoneInfo.CreateCustomTimeZone("ews-fixed", baseOffset, "EWS", "EWS");

        // Delta is how far daylight runs ahead of standard: daylight Bias -60 against standard 0
        // gives +01:00.
        var delta = TimeSpan.FromMinutes(-(daylightBias - (int.TryParse(EwsXml.Val(standard, "Bias"), out var standardBias2) ? standardBias2 : 0)));
        // A zero delta would make an adjustment rule that changes nothing, so the zone stays a
        // fixed offset.
        if (delta == TimeSpan.Zero)
            return TimeZoneInfo.CreateCustomTimeZone("ews-fixed", baseOffset, "EWS", "EWS");

        // CreateAdjustmentRule and CreateCustomTimeZone throw ArgumentException on combinations
        // they reject, such as identical transitions or an offset out of range; those fall back to
        // a fixed offset.
        try
        {
            var rule = TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(
                DateTime.MinValue.Date, DateTime.MaxValue.Date, delta, toDaylight, toStandard);
            return TimeZoneInfo.CreateCustomTimeZone("ews-custom", baseOffset, "EWS", "EWS", "EWS DST", [rule]);
        }
        catch (ArgumentException)
        {
            return TimeZoneInfo.CreateCustomTimeZone("ews-fixed", baseOffset, "EWS", "EWS");
        }
    }

    /// <summary>Month / DayOrder / DayOfWeek / Time → a floating transition; the time
    /// defaults to 02:00.</summary>
    private static bool TryRule(XElement e, out TimeZoneInfo.TransitionTime transition)
    {
        transition = default;
        if (!int.TryParse(EwsXml.Val(e, "Month"), out var month) || month < 1 || month > 12) return false;
        // Week 5 means the last such weekday of the month, which is the range
        // CreateFloatingDateRule accepts.
        if (!int.TryParse(EwsXml.Val(e, "DayOrder"), out var week) || week < 1 || week > 5) return false;
        if (!Enum.TryParse<DayOfWeek>(EwsXml.Val(e, "DayOfWeek"), true, out var day)) return false;
        if (!TimeSpan.TryParse(EwsXml.Val(e, "Time"), CultureInfo.InvariantCulture, out var time))
            time = TimeSpan.FromHours(2);
        try
        {
            // Only the time of day counts, so it is attached to year 1, January 1; a Time of 24:00
            // or more passes TryParse but is rejected here.
            transition = TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1).Add(time), month, week, day);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>A <c>TimeZoneDefinition</c> for a Windows zone id: a Standard period, a
    /// Daylight period and a pair of recurring transitions when the currently active
    /// adjustment rule is a floating DST rule, otherwise a single transition to Standard.
    /// Null when the host does not know the zone.</summary>
    public static XElement FullDefinition(string windowsId)
    {
        if (!TimeZoneInfo.TryFindSystemTimeZoneById(windowsId, out var tz)) return null;

        // EWS biases have the opposite sign to UTC offsets: +01:00 is written as -PT1H.
        string Bias(TimeSpan offset) => System.Xml.XmlConvert.ToString(-offset);
        var now = DateTime.UtcNow;
        // Period ids carry the current UTC year, so the same zone yields different ids in
        // different years; Period and To references must come from this one helper to stay equal.
        string groupId(string kind) => $"trule:Microsoft/Registry/{windowsId}/{DateTime.UtcNow.Year}-{kind}";
        var rules = tz.GetAdjustmentRules();
        // Only the rule covering now is written, so past or future DST changes of the zone are not
        // expressed.
        var rule = rules.FirstOrDefault(r => r.DateStart <= now && r.DateEnd >= now);
        var t = EwsXml.T;

        var def = new XElement(t + "TimeZoneDefinition",
            new XAttribute("Id", windowsId), new XAttribute("Name", tz.DisplayName));
        var periods = new XElement(t + "Periods", new XElement(t + "Period",
            new XAttribute("Bias", Bias(tz.BaseUtcOffset)), new XAttribute("Name", "Standard"), new XAttribute("Id", groupId("Standard"))));
        var groups = new XElement(t + "TransitionsGroup", new XAttribute("Id", "0"));
        // Fixed-date DST rules have no RecurringDayTransition form here, so such zones are written
        // as standard time all year.
        if (rule is null || rule.DaylightDelta == TimeSpan.Zero
            || rule.DaylightTransitionStart.IsFixedDateRule || rule.DaylightTransitionEnd.IsFixedDateRule)
        {
            groups.Add(new XElement(t + "Transition",
                new XElement(t + "To", new XAttribute("Kind", "Period"), groupId("Standard"))));
        }
        else
        {
            periods.Add(new XElement(t + "Period",
                new XAttribute("Bias", Bias(tz.BaseUtcOffset + rule.DaylightDelta)),
                new XAttribute("Name", "Daylight"), new XAttribute("Id", groupId("Daylight"))));
            groups.Add(Rule(rule.DaylightTransitionStart, "Daylight"),
                       Rule(rule.DaylightTransitionEnd, "Standard"));
        }
        // The top-level transition always points at group 0, the only group built.
        def.Add(periods, new XElement(t + "TransitionsGroups", groups),
            new XElement(t + "Transitions", new XElement(t + "Transition",
                new XElement(t + "To", new XAttribute("Kind", "Group"), "0"))));
        return def;

        XElement Rule(TimeZoneInfo.TransitionTime tt, string to) =>
            new(t + "RecurringDayTransition",
                new XElement(t + "To", new XAttribute("Kind", "Period"), groupId(to)),
                new XElement(t + "TimeOffset", System.Xml.XmlConvert.ToString(tt.TimeOfDay.TimeOfDay)),
                new XElement(t + "Month", tt.Month),
                new XElement(t + "DayOfWeek", tt.DayOfWeek.ToString()),
                // the final week is written as -1
                new XElement(t + "Occurrence", tt.Week == 5 ? -1 : tt.Week));
    }

    /// <summary>UTC instant → the zone's wall-clock time, without offset.</summary>
    public static string FormatLocal(DateTimeOffset utc, TimeZoneInfo tz) =>
        TimeZoneInfo.ConvertTime(utc, tz)
                    .DateTime.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>xs:duration form of a time span.</summary>
    public static string XmlDuration(TimeSpan span) => System.Xml.XmlConvert.ToString(span);
}
