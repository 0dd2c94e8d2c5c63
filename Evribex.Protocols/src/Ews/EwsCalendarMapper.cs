/*
 * Converts calendar components between the iCalendar model and EWS CalendarItem XML in both
 * directions. Outbound helpers build occurrence lists, attendee and mailbox elements, and response
 * and free/busy names, and RecurrenceToEws turns an RRULE into a Recurrence pattern plus range.
 * Inbound, ApplyFromEws copies each payload element that is present onto a component, then calls
 * ApplyTimes, ApplyAttendees and, for a master, RecurrenceFromEws, in that order because the
 * recurrence reads the start that ApplyTimes has just stored. Both directions share the static
 * month and ordinal name tables, so names written out parse back to the same numbers.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Net;
using System.Xml.Linq;
using Evribex.Protocols.Calendar;

namespace Evribex.Protocols.Ews;

/// <summary>
/// Maps a CalendarObject to the EWS CalendarItem SOAP structure: both directions, the
/// RecurrenceRule-to-RecurrencePattern conversion, classification names, and the small text
/// helpers reminders and availability reuse. iCalendar property names recur throughout
/// (SUMMARY, DESCRIPTION, LOCATION, DTSTART, DTEND, RRULE).
/// </summary>
public static partial class EwsCalendarMapper
{
    /// <summary>
    /// Namespace for every element this mapper creates.
    /// </summary>
    private static readonly XNamespace T = EwsXml.T;
    /// <summary>
    /// The invariant MonthNames array has thirteen entries, the last one empty, so the slice keeps
    /// only the twelve real names; index 0 is January, hence the minus one and plus one conversions
    /// wherever it is used.
    /// </summary>
    private static readonly string[] MonthNames =
        [.. CultureInfo.InvariantCulture.DateTimeFormat.MonthNames[..12]];

    /// <summary>
    /// Position plus one is the EWS ordinal, so First is 1 and Fourth is 4; Last sits at index 4
    /// but is read as -1 rather than 5 when parsing.
    /// </summary>
    private static readonly string[] OrdinalNames = ["First", "Second", "Third", "Fourth", "Last"];

    /// <summary>
    /// Appends the EWS series elements for a recurring master: first and last occurrence, modified
    /// occurrences and deleted occurrences, each only when there is something to write.
    /// </summary>
    private static void AddSeriesOccurrences(List<XElement> list, CalendarObject cal,
        ICalComponent master, RecurrenceRule rule, EwsCalendarContext ctx)
    {
        // Without resolvable times on the master no series data can be computed, so nothing is
        // added.
        if (cal.GetTimes(master) is not { } first)
        {
            return;
        }
        // The window opens one day before the master's start and reaches ten years ahead, and only
        // the first expanded result is taken.
        var firstSeen = cal.Expand(first.Start.AddDays(-1), first.Start.AddYears(10), 1).FirstOrDefault();
        if (firstSeen is not null)
        {
            list.Add(OccurrenceElement("FirstOccurrence", firstSeen, ctx));
        }
        // Only a series bounded by COUNT or UNTIL gets a LastOccurrence; an open-ended rule has no
        // last instance.
        if (rule.Count is not null || rule.Until is not null)
        {
            // Bounded series are expanded over a hundred-year window with 5000 as the limit
            // argument, and the final result becomes LastOccurrence.
            var lastSeen = cal.Expand(first.Start.AddDays(-1), first.Start.AddYears(100), 5000).LastOrDefault();
            if (lastSeen is not null)
            {
                list.Add(OccurrenceElement("LastOccurrence", lastSeen, ctx));
            }
        }
        // Overrides that carry a RECURRENCE-ID and resolvable times and are not cancelled count as
        // modified; cancelled overrides are reported as deletions below instead, so one override
        // never appears in both lists.
        var modified = cal.Overrides
            .Select(o => (C: o, RecurrenceId:
                ICalDateTime.FromProperty(o.Get("RECURRENCE-ID"))?.ToUtc(cal.Zones), Times: cal.GetTimes(o)))
            .Where(x => x.RecurrenceId is not null && x.Times is not null
                && !x.C.GetText("STATUS").Equals("CANCELLED", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (modified.Count > 0)
        {
            // Each modified occurrence gets an item id derived from its original UTC start, plus
            // its new start and end and that original start.
            list.Add(new XElement(T + "ModifiedOccurrences", modified.Select(x => new XElement(T + "Occurrence",
                new XElement(T + "ItemId",
                    new XAttribute("Id", ctx.OccurrenceItemId(x.RecurrenceId!.Value)),
                    new XAttribute("ChangeKey", ctx.ChangeKey)),
                new XElement(T + "Start", EwsXml.FormatDateTime(x.Times!.Value.Start)),
                new XElement(T + "End", EwsXml.FormatDateTime(x.Times.Value.End)),
                new XElement(T + "OriginalStart", EwsXml.FormatDateTime(x.RecurrenceId.Value))))));
        }
        // Deleted starts come from every EXDATE value and from each cancelled override's
        // RECURRENCE-ID, all in UTC; Distinct drops an instance listed both ways, and the list is
        // sorted ascending.
        var deleted = master.GetAll("EXDATE")
            .SelectMany(ICalDateTime.ListFromProperty)
            .Select(d => d.ToUtc(cal.Zones))
            .Concat(cal.Overrides
                .Where(o => o.GetText("STATUS").Equals("CANCELLED", StringComparison.OrdinalIgnoreCase))
                .Select(o => ICalDateTime.FromProperty(o.Get("RECURRENCE-ID"))?.ToUtc(cal.Zones))
                .Where(d => d.HasValue).Select(d => d!.Value))
            .Distinct()
            .OrderBy(d => d)
            .ToList();
        if (deleted.Count > 0)
        {
            list.Add(new XElement(T + "DeletedOccurrences", deleted.Select(d =>
                new XElement(T + "DeletedOccurrence",
                    new XElement(T + "Start", EwsXml.FormatDateTime(d))))));
        }
    }

    /// <summary>
    /// The occurrence id and OriginalStart use the recurrence id when the occurrence has one,
    /// otherwise its own start, so an unmodified instance is identified by when it happens.
    /// </summary>
    private static XElement OccurrenceElement(string name, EventOccurrence o, EwsCalendarContext ctx) => new(T + name,
        new XElement(T + "ItemId",
            new XAttribute("Id", ctx.OccurrenceItemId(o.RecurrenceIdUtc ?? o.StartUtc)),
            new XAttribute("ChangeKey", ctx.ChangeKey)),
        new XElement(T + "Start", EwsXml.FormatDateTime(o.StartUtc)),
        new XElement(T + "End", EwsXml.FormatDateTime(o.EndUtc)),
        new XElement(T + "OriginalStart", EwsXml.FormatDateTime(o.RecurrenceIdUtc ?? o.StartUtc)));

    /// <summary>
    /// Falls back to the email when the name is empty or whitespace.
    /// </summary>
    private static string Display(CalendarAttendee a) =>
        string.IsNullOrWhiteSpace(a.Name) ? a.Email : a.Name;

    /// <summary>
    /// Writes one attendee group element, or nothing when the sequence is empty; the list is
    /// materialised first so the sequence is enumerated only once.
    /// </summary>
    private static void AddAttendees(List<XElement> list, string name, IEnumerable<CalendarAttendee> people)
    {
        var set = people.ToList();
        if (set.Count == 0)
        {
            return;
        }
        list.Add(new XElement(T + name, set.Select(a =>
            new XElement(T + "Attendee", Mailbox(a.Email, a.Name),
                new XElement(T + "ResponseType", ResponseName(a.PartStat))))));
    }

    /// <summary>
    /// The display name falls back to the email when blank; both values pass through
    /// EwsXml.Sanitize, and the routing type is fixed to SMTP.
    /// </summary>
    public static XElement Mailbox(string email, string name) => new(T + "Mailbox",
        new XElement(T + "Name", EwsXml.Sanitize(string.IsNullOrWhiteSpace(name) ? email : name)),
        new XElement(T + "EmailAddress", EwsXml.Sanitize(email)),
        new XElement(T + "RoutingType", "SMTP"),
        new XElement(T + "MailboxType", "Mailbox"));

    /// <summary>
    /// Returns the current user's response: Organizer for a non-meeting or when the user organises
    /// it, otherwise the matched attendee's status, otherwise Unknown.
    /// </summary>
    private static string MyResponse(List<CalendarAttendee> attendees, bool organizer, bool meeting,
        IReadOnlySet<string> me)
    {
        if (!meeting || organizer)
        {
            return "Organizer";
        }
        // Only the attendee email is lowercased here, so entries in the set must already be
        // lowercase to match.
        var mine = attendees.FirstOrDefault(a => me.Contains(a.Email.ToLowerInvariant()));
        return mine is null ? "Unknown" : ResponseName(mine.PartStat);
    }

    /// <summary>
    /// Matching is case-insensitive; any other status, such as NEEDS-ACTION, maps to
    /// NoResponseReceived.
    /// </summary>
    public static string ResponseName(string partStat) => partStat.ToUpperInvariant() switch
    {
        "ACCEPTED" => "Accept",
        "DECLINED" => "Decline",
        "TENTATIVE" => "Tentative",
        _ => "NoResponseReceived"
    };

    /// <summary>
    /// Anything not listed, including Busy itself, is written as Busy.
    /// </summary>
    public static string FreeBusyName(EventShowAs s) => s switch
    {
        EventShowAs.Free => "Free",
        EventShowAs.Tentative => "Tentative",
        EventShowAs.OutOfOffice => "OOF",
        EventShowAs.WorkingElsewhere => "WorkingElsewhere",
        _ => "Busy"
    };

    /// <summary>
    /// Inverse of FreeBusyName. Matching is case-sensitive, and any unknown string, such as NoData,
    /// reads as Busy.
    /// </summary>
    public static EventShowAs ParseFreeBusy(string s) => s switch
    {
        "Free" => EventShowAs.Free,
        "Tentative" => EventShowAs.Tentative,
        "OOF" => EventShowAs.OutOfOffice,
        "WorkingElsewhere" => EventShowAs.WorkingElsewhere,
        _ => EventShowAs.Busy
    };

    /// <summary>
    /// Maps iCalendar PRIORITY onto EWS importance; values above 9 also fall into Low.
    /// </summary>
    private static string ImportanceOf(ICalComponent c)
    {
        // A missing or unparseable value, or 0, which iCalendar uses for undefined, gives Normal.
        if (!int.TryParse(c.GetText("PRIORITY"), out var p) || p <= 0)
        {
            return "Normal";
        }
        // iCalendar's 1–9: 1-4 high, 5 medium, 6-9 low.
        return p <= 4 ? "High" : p >= 6 ? "Low" : "Normal";
    }

    /// <summary>
    /// Parses an iCalendar date-time and resolves it with every zone lookup answered by UTC, so a
    /// TZID on the value does not shift the result; unparseable input gives null.
    /// </summary>
    private static DateTimeOffset? ParseStamp(string v) =>
        ICalDateTime.Parse(v) is { } p ? p.ToUtc(_ => TimeZoneInfo.Utc) : null;

    // --- recurrence translation ---------------------------------------------------------------

    /// <summary>Translates an RRULE into an EWS RecurrencePattern in a display zone.</summary>
    public static XElement? RecurrenceToEws(RecurrenceRule rule, CalendarObject cal,
        ICalComponent master, TimeZoneInfo displayZone)
    {
        // A master without a start has no anchor for the pattern, so no recurrence is produced.
        var start = cal.GetStart(master);
        if (start is null)
        {
            return null;
        }
        var absolute = start.Value.ToUtc(cal.Zones);
        // Picks the zone for local fields: UTC for date-only starts, so their date is kept as
        // written; the start's own TZID for zoned times; and the display zone for UTC or zoneless
        // starts.
        var tz = start.Value.IsDate ? TimeZoneInfo.Utc
            : !start.Value.IsUtc && start.Value.TzId is not null ? cal.Zones(start.Value.TzId)
            : displayZone;
        var local = (start.Value.IsDate ? start.Value.Value
            : TimeZoneInfo.ConvertTime(absolute, tz).DateTime);
        // Intervals below 1 are written as 1.
        var interval = Math.Max(1, rule.Interval).ToString(CultureInfo.InvariantCulture);
        // Without BYDAY the start's weekday is used, so a plain weekly rule repeats on the day it
        // began.
        var days = (rule.ByDay.Count > 0 ? rule.ByDay.Select(d => d.day) : [local.DayOfWeek]).Distinct().ToList();
        // Sorting by (day+6)%7 puts Monday first and Sunday last, so BYDAY SU,MO is written as
        // "Monday Sunday".
        var dayNames = string.Join(' ', days.OrderBy(d => ((int)d + 6) % 7).Select(d => d.ToString()));
        // The ordinal comes from the first BYDAY entry with a non-zero ordinal, such as -1 in
        // -1FR, otherwise from the first BYSETPOS value; 0 means no ordinal and selects the
        // absolute patterns below.
        var ordinal = rule.ByDay.FirstOrDefault(d => d.ordinal != 0).ordinal is { } ord and not 0
            ? ord : rule.BySetPos.FirstOrDefault();
        // Uses BYMONTH when it is positive, otherwise the start month, so BYMONTH 3 gives March.
        var monthName = MonthNames[(rule.ByMonth.FirstOrDefault() is { } m and > 0 ? m : local.Month) - 1];
        var monthDay = (rule.ByMonthDay.FirstOrDefault() is { } md and > 0 ? md : local.Day)
            .ToString(CultureInfo.InvariantCulture);

        // DAILY with BYDAY becomes a weekly pattern with interval 1 on those days. With an
        // ordinal, monthly and yearly rules become relative patterns. Every other frequency,
        // including YEARLY without an ordinal, falls through to an absolute yearly pattern.
        // Neither yearly pattern carries an interval.
        var pattern = rule.Freq switch
        {
            "DAILY" when rule.ByDay.Count == 0
                => new XElement(T + "DailyRecurrence", new XElement(T + "Interval", interval)),
            "DAILY"
                => new XElement(T + "WeeklyRecurrence",
                    new XElement(T + "Interval", "1"),
                    new XElement(T + "DaysOfWeek", dayNames),
                    new XElement(T + "FirstDayOfWeek", rule.WeekStart.ToString())),
            "WEEKLY"
                => new XElement(T + "WeeklyRecurrence",
                    new XElement(T + "Interval", interval),
                    new XElement(T + "DaysOfWeek", dayNames),
                    new XElement(T + "FirstDayOfWeek", rule.WeekStart.ToString())),
            "MONTHLY" when ordinal != 0
                => new XElement(T + "RelativeMonthlyRecurrence",
                    new XElement(T + "Interval", interval),
                    new XElement(T + "DaysOfWeek", DayGroup(days)),
                    new XElement(T + "DayOfWeekIndex", OrdinalName(ordinal))),
            "MONTHLY"
                => new XElement(T + "AbsoluteMonthlyRecurrence",
                    new XElement(T + "Interval", interval),
                    new XElement(T + "DayOfMonth", monthDay)),
            "YEARLY" when ordinal != 0
                => new XElement(T + "RelativeYearlyRecurrence",
                    new XElement(T + "DaysOfWeek", DayGroup(days)),
                    new XElement(T + "DayOfWeekIndex", OrdinalName(ordinal)),
                    new XElement(T + "Month", monthName)),
            _ => new XElement(T + "AbsoluteYearlyRecurrence",
                new XElement(T + "DayOfMonth", monthDay),
                new XElement(T + "Month", monthName))
        };

        // The range starts on the local date of the series start, in the zone chosen above.
        var startStr = EwsXml.FormatDate(local.Date);
        // COUNT takes precedence over UNTIL. A timed UNTIL is converted into the same zone before
        // its date is taken, so in a zone behind UTC an end just after midnight UTC lands on the
        // previous local day.
        var range = rule.Count is { } c
            ? new XElement(T + "NumberedRecurrence",
                new XElement(T + "StartDate", startStr),
                new XElement(T + "NumberOfOccurrences", c.ToString(CultureInfo.InvariantCulture)))
            : rule.Until is { } until
                ? new XElement(T + "EndDateRecurrence",
                    new XElement(T + "StartDate", startStr),
                    new XElement(T + "EndDate", EwsXml.FormatDate(
                        (until.IsDate ? until.Value : TimeZoneInfo.ConvertTime(
                            until.ToUtc(cal.Zones), tz).DateTime).Date)))
                : new XElement(T + "NoEndRecurrence", new XElement(T + "StartDate", startStr));

        return new XElement(T + "Recurrence", pattern, range);
    }

    /// <summary>
    /// Translates an EWS Recurrence (pattern and range) into an RRULE, the inverse of
    /// <see cref="RecurrenceToEws"/>. <paramref name="local"/> is the series start in
    /// <paramref name="tz"/>; an end date closes at the end of that day there. Null when no
    /// known pattern is present.
    /// </summary>
    private static RecurrenceRule? RecurrenceFromEws(XElement recurrence, DateTime local, bool isDate, TimeZoneInfo tz)
    {
        // The first child with a known pattern name is used; other children, such as the range
        // elements, are passed over.
        var pattern = recurrence.Elements().FirstOrDefault(e => e.Name.LocalName is "DailyRecurrence" or "WeeklyRecurrence"
            or "RelativeMonthlyRecurrence" or "AbsoluteMonthlyRecurrence" or "RelativeYearlyRecurrence" or "AbsoluteYearlyRecurrence");
        if (pattern is null)
        {
            return null;
        }
        // Missing, non-numeric or non-positive intervals become 1.
        var rule = new RecurrenceRule
        {
            Interval = int.TryParse(EwsXml.Val(pattern, "Interval"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var interval)
                && interval > 0 ? interval : 1
        };
        var days = ParseDays(EwsXml.Val(pattern, "DaysOfWeek"));
        var ordinalName = EwsXml.Val(pattern, "DayOfWeekIndex");
        // Last maps to -1, and First to Fourth map to 1 to 4; an absent or unknown index gives
        // IndexOf's -1 plus 1, which is 0.
        var ordinal = ordinalName == "Last" ? -1 : Array.IndexOf(OrdinalNames, ordinalName) + 1;
        // Month is matched case-insensitively against the twelve names; no match yields 0, which
        // the cases below replace with the start month.
        var monthIndex = Array.FindIndex(MonthNames, n => n.Equals(EwsXml.Val(pattern, "Month"), StringComparison.OrdinalIgnoreCase)) + 1;
        // An unparseable DayOfMonth falls back to the start's day.
        var monthDay = int.TryParse(EwsXml.Val(pattern, "DayOfMonth"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var md) ? md : local.Day;
        switch (pattern.Name.LocalName)
        {
            case "DailyRecurrence":
                rule.Freq = "DAILY";
                break;
            case "WeeklyRecurrence":
                rule.Freq = "WEEKLY";
                // A weekly pattern without usable days repeats on the start's weekday; each day
                // gets ordinal 0.
                rule.ByDay = [.. (days.Count > 0 ? days : [local.DayOfWeek]).Select(d => new ValueTuple<int, DayOfWeek>(0, d))];
                // FirstDayOfWeek only changes the week start when it parses as a DayOfWeek name.
                if (Enum.TryParse<DayOfWeek>(EwsXml.Val(pattern, "FirstDayOfWeek"), out var weekStart))
                {
                    rule.WeekStart = weekStart;
                }
                break;
            case "RelativeMonthlyRecurrence":
                rule.Freq = "MONTHLY";
                // Relative patterns without days fall back to the start's weekday.
                ApplyRelative(rule, days.Count > 0 ? days : [local.DayOfWeek], ordinal);
                break;
            case "AbsoluteMonthlyRecurrence":
                rule.Freq = "MONTHLY";
                rule.ByMonthDay = [monthDay];
                break;
            case "RelativeYearlyRecurrence":
                rule.Freq = "YEARLY";
                ApplyRelative(rule, days.Count > 0 ? days : [local.DayOfWeek], ordinal);
                rule.ByMonth = [monthIndex > 0 ? monthIndex : local.Month];
                break;
            default:
                rule.Freq = "YEARLY";
                rule.ByMonthDay = [monthDay];
                rule.ByMonth = [monthIndex > 0 ? monthIndex : local.Month];
                break;
        }

        // The numbered range wins when it holds a positive count. Otherwise an end-date range is
        // tried, and with neither the rule stays open-ended.
        if (EwsXml.Child(recurrence, "NumberedRecurrence") is { } numbered
            && int.TryParse(EwsXml.Val(numbered, "NumberOfOccurrences"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var count) && count > 0)
        {
            rule.Count = count;
        }
        else if (EwsXml.Child(recurrence, "EndDateRecurrence") is { } ended
            && DateTime.TryParse(EwsXml.Val(ended, "EndDate")[..Math.Min(10, EwsXml.Val(ended, "EndDate").Length)],
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var endDate))
        {
            // Date-only series get a date UNTIL. Timed series close at 23:59:59 local on the end
            // date, converted to UTC, so in a zone two hours ahead of UTC the UNTIL time is
            // 21:59:59 UTC.
            rule.Until = isDate
                ? new ICalDateTime(endDate.Date, true, false, null)
                : new ICalDateTime(TimeZoneInfo.ConvertTimeToUtc(
                    DateTime.SpecifyKind(endDate.Date.AddDays(1).AddSeconds(-1), DateTimeKind.Unspecified), tz), false, true, null);
        }
        return rule;
    }

    /// <summary>
    /// Collapses a day set into an EWS group name when it matches exactly: all seven days, Monday
    /// to Friday, or Saturday and Sunday.
    /// </summary>
    private static string DayGroup(List<DayOfWeek> days)
    {
        var set = days.ToHashSet();
        if (set.Count == 7)
        {
            return "Day";
        }
        if (set.Count == 5 && !set.Contains(DayOfWeek.Saturday) && !set.Contains(DayOfWeek.Sunday))
        {
            return "Weekday";
        }
        if (set.Count == 2 && set.Contains(DayOfWeek.Saturday) && set.Contains(DayOfWeek.Sunday))
        {
            return "WeekendDay";
        }
        // Any other set is written as its first day alone.
        return days[0].ToString();
    }

    /// <summary>
    /// Negative ordinals become Last; positive ones are clamped into First..Fourth, so 5 becomes
    /// Fourth and 0 becomes First.
    /// </summary>
    private static string OrdinalName(int ordinal) =>
        ordinal < 0 ? "Last" : OrdinalNames[Math.Clamp(ordinal, 1, 4) - 1];

    /// <summary>
    /// A single day carries the ordinal in BYDAY itself, as in -1FR; several days are listed
    /// without ordinals and the ordinal goes into BYSETPOS. A missing ordinal (0) is treated as 1.
    /// </summary>
    private static void ApplyRelative(RecurrenceRule rule, List<DayOfWeek> days, int ordinal)
    {
        if (days.Count == 1)
        {
            rule.ByDay = [new ValueTuple<int, DayOfWeek>(ordinal == 0 ? 1 : ordinal, days[0])];
            return;
        }
        rule.ByDay = [.. days.Select(d => new ValueTuple<int, DayOfWeek>(0, d))];
        rule.BySetPos = [ordinal == 0 ? 1 : ordinal];
    }

    /// <summary>
    /// Splits a space-separated EWS day list, expanding Day, Weekday and WeekendDay into their days
    /// and dropping unknown tokens; duplicates are removed, keeping first-seen order.
    /// </summary>
    private static List<DayOfWeek> ParseDays(string raw)
    {
        var list = new List<DayOfWeek>();
        foreach (var token in raw.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            switch (token)
            {
                case "Day":
                    list.AddRange(Enum.GetValues<DayOfWeek>());
                    break;
                case "Weekday":
                    list.AddRange([DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday,
                        DayOfWeek.Thursday, DayOfWeek.Friday]);
                    break;
                case "WeekendDay":
                    list.AddRange([DayOfWeek.Saturday, DayOfWeek.Sunday]);
                    break;
                default:
                    if (Enum.TryParse<DayOfWeek>(token, out var d))
                    {
                        list.Add(d);
                    }
                    break;
            }
        }
        return list.Distinct().ToList();
    }

    // --- EWS item-to-object ------------------------------------------------------------------

    /// <summary>Applies the CalendarItem payload of a create or update to a calendar component.</summary>
    public static void ApplyFromEws(XElement item, CalendarObject cal, ICalComponent target,
        bool isMaster, TimeZoneInfo? zoneHint, string? zoneHintId)
    {
        // Each field changes only when its element is present, so a partial update leaves the
        // other stored values alone.
        if (EwsXml.Child(item, "Subject") is { } subject)
        {
            target.SetText("SUMMARY", subject.Value.Trim());
        }
        if (EwsXml.Child(item, "Body") is { } body)
        {
            target.SetText("DESCRIPTION", BodyText(body));
        }
        if (EwsXml.Child(item, "Location") is { } loc)
        {
            target.SetText("LOCATION", loc.Value.Trim());
        }
        if (EwsXml.Child(item, "Sensitivity") is { } sensitivity)
        {
            // Only Private and Confidential mark the event private; any other sensitivity clears
            // the flag.
            CalendarEventFields.SetPrivate(target,
                sensitivity.Value.Trim() is "Private" or "Confidential");
        }
        if (EwsXml.Child(item, "Categories") is { } categories)
        {
            CalendarEventFields.SetCategories(target,
                EwsXml.Children(categories, "String")
                    .Select(c => c.Value.Trim())
                    .Where(s => s.Length > 0));
        }
        // Normal removes PRIORITY, High stores 1, and any other value stores 9; ImportanceOf reads
        // these back as Normal, High and Low.
        if (EwsXml.Child(item, "Importance") is { } importance)
        {
            if (importance.Value.Trim() == "Normal")
            {
                target.Remove("PRIORITY");
            }
            else
            {
                target.Set("PRIORITY", importance.Value.Trim() == "High" ? "1" : "9");
            }
        }
        if (EwsXml.Child(item, "LegacyFreeBusyStatus") is { } free)
        {
            CalendarEventFields.SetShowAs(target, ParseFreeBusy(free.Value.Trim()));
        }
        // Reminder: an explicit false clears it; a minute count alone only updates an
        // existing reminder.
        var reminderSet = EwsXml.Bool(item, "ReminderIsSet");
        // Minutes are clamped to 0..40320, which is twenty-eight days.
        int? reminderMinutes = int.TryParse(EwsXml.Val(item, "ReminderMinutesBeforeStart"), out var rm)
            ? Math.Clamp(rm, 0, 60 * 24 * 28) : null;
        if (reminderSet == false)
        {
            CalendarEventFields.SetReminderMinutes(target, null, string.Empty);
        }
        else if (reminderSet == true || reminderMinutes is not null)
        {
            // A minute count sent without ReminderIsSet applies only when a reminder already
            // exists; when ReminderIsSet is true but no minutes are sent, the existing value or
            // else 15 is used.
            if (reminderSet == true
                || CalendarEventFields.GetReminderMinutes(target) is not null)
            {
                CalendarEventFields.SetReminderMinutes(target,
                    reminderMinutes ?? CalendarEventFields.GetReminderMinutes(target) ?? 15,
                    target.GetText("SUMMARY"));
            }
        }
        // Times are applied before the recurrence, so the rule is built from the newly stored
        // start.
        ApplyTimes(item, cal, target, zoneHint, zoneHintId);
        ApplyAttendees(item, target);
        if (isMaster && EwsXml.Child(item, "Recurrence") is { } recurrence)
        {
            var start = cal.GetStart(target);
            // Without a start no rule can be anchored, so the method stops and the stored RRULE is
            // left as it was.
            if (start is null)
            {
                return;
            }
            // Zoned timed starts use their own zone; date-only, UTC or zoneless starts use the
            // hint, or UTC when there is none.
            var tz = !start.Value.IsDate && !start.Value.IsUtc && start.Value.TzId is not null
                ? cal.Zones(start.Value.TzId) : zoneHint ?? TimeZoneInfo.Utc;
            var local = (start.Value.IsDate ? start.Value.Value
                : TimeZoneInfo.ConvertTime(start.Value.ToUtc(cal.Zones), tz).DateTime);
            var rule = RecurrenceFromEws(recurrence, local, start.Value.IsDate, tz);
            // A Recurrence element with no recognised pattern removes the RRULE, which ends the
            // series.
            if (rule is null)
            {
                target.Remove("RRULE");
            }
            else
            {
                target.Set("RRULE", rule.ToString());
            }
        }
    }

    private static void ApplyTimes(XElement item, CalendarObject cal, ICalComponent target,
        TimeZoneInfo? zoneHint, string? zoneHintId)
    {
        // The zone is taken from StartTimeZone, then MeetingTimeZone, then EndTimeZone, reading
        // the Id attribute, then TimeZoneName, then a TimeZone child value.
        var zoneEl = EwsXml.Child(item, "StartTimeZone") ?? EwsXml.Child(item, "MeetingTimeZone")
            ?? EwsXml.Child(item, "EndTimeZone");
        var iana = EwsTimeZones.ToIana(EwsXml.Attr(zoneEl, "Id"))
            ?? EwsTimeZones.ToIana(EwsXml.Attr(zoneEl, "TimeZoneName"))
            ?? EwsTimeZones.ToIana(EwsXml.Val(item, "TimeZone"));
        var current = cal.GetTimes(target);
        // Without a zone in the payload, the component's current TZID and then the hint id are
        // tried.
        iana ??= cal.GetTzId(target) ?? zoneHintId;
        var tz = iana is not null ? ICalTimeZones.Resolve(iana, cal.Root) : zoneHint ?? TimeZoneInfo.Utc;
        var hasStart = EwsXml.Child(item, "Start") is not null;
        var hasEnd = EwsXml.Child(item, "End") is not null;
        var allDay = EwsXml.Bool(item, "IsAllDayEvent");
        // A payload with nothing time-related leaves the stored times untouched; a zone element
        // alone still re-applies them in the new zone.
        if (!hasStart && !hasEnd && allDay is null && zoneEl is null)
        {
            return;
        }
        // A missing start falls back to the stored start, then to the current time.
        var start = EwsXml.ParseDateTime(EwsXml.Val(item, "Start"), tz) ?? current?.Start ?? DateTimeOffset.UtcNow;
        var end = EwsXml.ParseDateTime(EwsXml.Val(item, "End"), tz)
            // Without a new start the stored end stays; otherwise the stored length is kept.
            ?? (current is { } c && !hasStart ? c.End : start + (current is { } d ? d.End - d.Start : TimeSpan.FromHours(1)));
        // The payload flag wins, then the stored flag; otherwise the event is timed.
        var dayEvent = allDay ?? current?.AllDay ?? false;
        // An end before the start is raised to the start, giving zero length.
        if (end < start)
        {
            end = start;
        }
        if (dayEvent)
        {
            // All-day events norm to midnight alignment, end exclusive.
            var s0 = TimeZoneInfo.ConvertTime(start, tz).DateTime.Date;
            // e0 keeps its time of day so that a partial final day can be rounded up.
            var e0 = TimeZoneInfo.ConvertTime(end, tz).DateTime;
            // For example, 09:00 to 17:00 on one day gives an end date of the next midnight, while
            // an end already at midnight is kept.
            var endDate = e0.TimeOfDay > TimeSpan.Zero ? e0.Date.AddDays(1) : e0.Date;
            // An all-day event always spans at least one full day.
            if (endDate <= s0)
            {
                endDate = s0.AddDays(1);
            }
            // All-day dates are stored with zero offset and no zone id.
            cal.SetTimes(target, new DateTimeOffset(s0, TimeSpan.Zero),
                new DateTimeOffset(endDate, TimeSpan.Zero), true, null);
        }
        else
        {
            // Timed events keep the resolved zone id.
            cal.SetTimes(target, start, end, false, iana);
        }
    }

    // --- attendees ----------------------------------------------------------------------------

    private static void ApplyAttendees(XElement item, ICalComponent target)
    {
        (string name, string cuType, string so)[] groups =
        [
            ("RequiredAttendees", "REQ-PARTICIPANT", "INDIVIDUAL"),
            ("OptionalAttendees", "OPT-PARTICIPANT", "INDIVIDUAL"),
            ("Resources", "NON-PARTICIPANT", "RESOURCE")
        ];
        // Groups are processed in required, optional, resources order; when none of the three is
        // present, the attendees stay unchanged.
        if (!groups.Any(g => EwsXml.Child(item, g.name) is not null))
        {
            return;
        }
        var current = CalendarEventFields.GetAttendees(target);
        var result = new List<CalendarAttendee>();
        foreach (var (name, cuType, so) in groups)
        {
            var optional = cuType == "OPT-PARTICIPANT";
            var resource = so == "RESOURCE";
            var group = EwsXml.Child(item, name);
            // For a missing group, current resources are matched on the resource flag alone and
            // others also on the optional flag, skipping emails already collected.
            if (group is null)
            {
                // An absent group keeps its current attendees.
                result.AddRange(current.Where(a => a.IsResource == resource
                    && (resource || a.IsOptional == optional)
                    && !result.Any(r => r.Email.Equals(a.Email, StringComparison.OrdinalIgnoreCase))));
                continue;
            }
            foreach (var att in EwsXml.Children(group, "Attendee"))
            {
                var mailbox = EwsXml.Child(att, "Mailbox");
                // Emails are lowercased and an smtp: prefix is stripped, so a prefixed address
                // matches its plain form; entries without @, or already taken by an earlier group,
                // are skipped, so the first group wins.
                var email = EwsXml.Val(mailbox, "EmailAddress").Trim().ToLowerInvariant();
                if (email.StartsWith("smtp:", StringComparison.Ordinal))
                {
                    email = email[5..];
                }
                if (!email.Contains('@') || result.Any(r => r.Email.Equals(email, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                // The prior entry supplies the name when the payload name is empty or equals the
                // email, and supplies the participation status, defaulting to NEEDS-ACTION, so
                // re-sending a list does not reset replies.
                var prior = current.FirstOrDefault(c => c.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
                var cn = EwsXml.Val(mailbox, "Name");
                result.Add(new CalendarAttendee(email,
                    string.IsNullOrEmpty(cn) || cn == email ? prior?.Name ?? string.Empty : cn,
                    prior?.PartStat ?? "NEEDS-ACTION",
                    resource ? "NON-PARTICIPANT" : cuType,
                    true,
                    resource ? "RESOURCE" : prior?.CuType ?? so));
            }
        }
        // The built list replaces the whole attendee set.
        CalendarEventFields.SetAttendees(target, result);
    }

    /// <summary>
    /// Plain-text bodies only have CRLF normalised to LF and are trimmed; HTML bodies are first
    /// converted to text lines, then entity-decoded with WebUtility.HtmlDecode, then normalised and
    /// trimmed the same way.
    /// </summary>
    public static string BodyText(XElement body)
    {
        var text = body.Value;
        if (!EwsXml.Attr(body, "BodyType").Equals("HTML", StringComparison.OrdinalIgnoreCase))
        {
            return text.Replace("\r\n", "\n").Trim();
        }
        text = LinearHtmlText.HtmlToTextLines(text);
        return WebUtility.HtmlDecode(text).Replace("\r\n", "\n").Trim();
    }
}
