/*
 * Converts calendar events in both directions between the iCalendar model held by CalendarObject
 * and the ActiveSync ApplicationData XML element. ToEas reads the master VEVENT, its RRULE,
 * EXDATEs and RECURRENCE-ID overrides, and emits UTC times plus a base64 time-zone blob of 172
 * bytes. ApplyFromEas and ApplyOccurrenceFromEas go the other way and write into an existing
 * CalendarObject. Where the wire form is coarser, they keep earlier values, such as attendee
 * statuses and an RRULE whose EAS encoding did not change. All-day wire instants pass through
 * AllDayDate, which turns them into date-only values at midnight UTC.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Xml.Linq;
using Evribex.Protocols.Calendar;

namespace Evribex.Protocols.ActiveSync;

/// <summary>
/// Translates an EAS ApplicationData/Calendar element to/from a
/// <see cref="CalendarObject"/>. Time elements are normalised to UTC on the
/// wire, so EAS<->iCalendar TZID conversion happens here.
/// </summary>
public static class EasCalendarMapper
{
    /// <summary>
    /// Calendar-namespace name used for every event field that is written out.
    /// </summary>
    private static readonly XNamespace Cal = EasWbxmlCodec.NsCalendar;
    /// <summary>
    /// Only BodyElement builds names in this namespace. Reading ignores namespaces altogether,
    /// because Child and Element match on local name only.
    /// </summary>
    private static readonly XNamespace Base = EasWbxmlCodec.NsAirSyncBase;

    // =====================================================================
    // CalendarObject -> EAS
    // =====================================================================

    public static XElement ToEas(
        CalendarObject cal, string ownerEmail, string fallbackUid,
        XNamespace applicationDataNs)
    {
        // The element takes the caller's namespace. With no master VEVENT it is returned with no
        // children.
        var e = new XElement(applicationDataNs + "ApplicationData");
        var vevent = cal.Master;
        if (vevent is null) return e;

        // Missing times fall back to a one-hour slot starting now, so StartTime and EndTime are
        // always written.
        var times = cal.GetTimes(vevent)
                    ?? (DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddHours(1), false);
        string? tzid = cal.GetTzId(vevent);
        // An event without TZID is encoded as UTC. Otherwise the zone comes from the calendar's
        // own resolver and is serialised by EncodeTimeZone.
        var zone = tzid is null ? TimeZoneInfo.Utc : cal.Zones(tzid);
        e.Add(new XElement(Cal + "TimeZone", EncodeTimeZone(zone)));
        e.Add(new XElement(Cal + "AllDayEvent", times.AllDay ? "1" : "0"));

        string description = vevent.GetText("DESCRIPTION");
        // An empty DESCRIPTION produces no Body element.
        if (description.Length > 0) e.Add(BodyElement(X(description)));

        e.Add(new XElement(Cal + "BusyStatus",
            BusyCode(CalendarEventFields.GetShowAs(vevent))));

        var organizer = CalendarEventFields.GetOrganizer(vevent);
        var attendees = CalendarEventFields.GetAttendees(vevent);
        // An event counts as a meeting only when it has attendees; an organizer alone does not
        // make it one. With no ORGANIZER the owner is treated as organizer, and the email
        // comparison ignores case.
        bool scheduled = attendees.Count > 0;
        bool isOrganizer = organizer is null
            || organizer.Value.Email.Equals(ownerEmail, StringComparison.OrdinalIgnoreCase);
        // Organizer elements are written only for meetings, and OrganizerName is left out when
        // empty.
        if (scheduled && organizer is not null)
        {
            if (organizer.Value.Name.Length > 0)
                e.Add(new XElement(Cal + "OrganizerName", X(organizer.Value.Name)));
            e.Add(new XElement(Cal + "OrganizerEmail", X(organizer.Value.Email)));
        }

        // DTStamp is the send time, not the stored DTSTAMP.
        e.Add(new XElement(Cal + "DTStamp", FormatUtc(DateTimeOffset.UtcNow)));
        e.Add(new XElement(Cal + "EndTime", FormatUtc(times.End)));

        string location = vevent.GetText("LOCATION");
        if (location.Length > 0) e.Add(new XElement(Cal + "Location", X(location)));

        int? reminder = CalendarEventFields.GetReminderMinutes(vevent);
        if (reminder is { } rem)
            e.Add(new XElement(Cal + "Reminder",
                rem.ToString(CultureInfo.InvariantCulture)));

        // PRIVATE maps to 2 and CONFIDENTIAL to 3. PUBLIC, an absent CLASS or any other text gives
        // 0. ApplyFromEas reads both 1 and 2 back as PRIVATE.
        e.Add(new XElement(Cal + "Sensitivity",
            vevent.GetText("CLASS").ToUpperInvariant() switch
            {
                "PRIVATE" => "2",
                "CONFIDENTIAL" => "3",
                _ => "0",
            }));

        string summary = vevent.GetText("SUMMARY");
        // Subject is never empty. An event without SUMMARY gets the same placeholder that
        // ApplyFromEas writes for an empty Subject.
        e.Add(new XElement(Cal + "Subject", X(summary.Length > 0 ? summary : "(Termin)")));
        e.Add(new XElement(Cal + "StartTime", FormatUtc(times.Start)));
        e.Add(new XElement(Cal + "UID", X(cal.Uid.Length > 0 ? cal.Uid : fallbackUid)));

        bool cancelled =
            vevent.GetText("STATUS").Equals("CANCELLED", StringComparison.OrdinalIgnoreCase);
        // MeetingStatus comes from three flags. No attendees gives 0, or 5 if STATUS is CANCELLED.
        // The organizer's copy gives 1, or 5 if cancelled. An attendee's copy gives 3, or 7 if
        // cancelled.
        e.Add(new XElement(Cal + "MeetingStatus", !scheduled ? (cancelled ? "5" : "0")
            : isOrganizer ? (cancelled ? "5" : "1") : (cancelled ? "7" : "3")));

        // The name falls back to the email. PARTSTAT maps ACCEPTED to 3, TENTATIVE to 2, DECLINED
        // to 4 and anything else to 5. For AttendeeType a resource wins over optional, giving 3, 2
        // or 1.
        if (scheduled)
            e.Add(new XElement(Cal + "Attendees",
                attendees.Select(a => new XElement(Cal + "Attendee",
                    new XElement(Cal + "Email", X(a.Email)),
                    new XElement(Cal + "Name", X(a.Name.Length > 0 ? a.Name : a.Email)),
                    new XElement(Cal + "AttendeeStatus", a.PartStat switch
                    {
                        "ACCEPTED" => "3",
                        "TENTATIVE" => "2",
                        "DECLINED" => "4",
                        _ => "5",
                    }),
                    new XElement(Cal + "AttendeeType",
                        a.IsResource ? "3" : a.IsOptional ? "2" : "1")))));

        var categories = CalendarEventFields.GetCategories(vevent);
        if (categories.Count > 0)
            e.Add(new XElement(Cal + "Categories",
                categories.Select(c => new XElement(Cal + "Category", X(c)))));

        var rrule = RecurrenceRule.Parse(vevent.Get("RRULE")?.Value);
        // Recurrence defaults (weekday, day of month, month) use the start as seen in the event
        // zone. For example, a start at 23:30 UTC on a Monday in a UTC+1 zone is Tuesday 00:30
        // locally, so a WEEKLY rule without BYDAY gets the Tuesday bit 4. All-day starts are used
        // as their UTC date.
        var startLocal = times.AllDay
            ? times.Start.UtcDateTime
            : ICalTimeZones.UtcToLocal(times.Start, zone);
        if (rrule is not null)
        {
            // When the rule has no EAS form, no Recurrence is sent. EXDATEs and overrides are then
            // not sent either, because the Exceptions block is only built inside this branch.
            var rec = RecurrenceToEas(rrule, startLocal, cal);
            if (rec is not null)
            {
                e.Add(rec);
                var ex = new XElement(Cal + "Exceptions");
                // Each EXDATE value becomes a deleted exception keyed by its UTC time.
                // ListFromProperty expands several values held in one property.
                foreach (var d in vevent.GetAll("EXDATE")
                    .SelectMany(ICalDateTime.ListFromProperty))
                    ex.Add(new XElement(Cal + "Exception",
                        new XElement(Cal + "Deleted", "1"),
                        new XElement(Cal + "ExceptionStartTime",
                            FormatUtc(d.ToUtc(cal.Zones)))));
                // Overrides without a readable RECURRENCE-ID or without times are skipped.
                // ExceptionStartTime is always the original occurrence time from RECURRENCE-ID,
                // while StartTime and EndTime carry the moved times.
                foreach (var ov in cal.Overrides)
                {
                    var rid = ICalDateTime.FromProperty(ov.Get("RECURRENCE-ID"));
                    var t = cal.GetTimes(ov);
                    if (rid is null || t is null) continue;
                    var exc = new XElement(Cal + "Exception");
                    // A cancelled override is sent only as a deletion, with none of the other
                    // fields.
                    bool delOcc = ov.GetText("STATUS")
                        .Equals("CANCELLED", StringComparison.OrdinalIgnoreCase);
                    if (delOcc) exc.Add(new XElement(Cal + "Deleted", "1"));
                    exc.Add(new XElement(Cal + "ExceptionStartTime",
                        FormatUtc(rid.Value.ToUtc(cal.Zones))));
                    if (!delOcc)
                    {
                        // Subject is written even when empty, unlike the master's placeholder.
                        exc.Add(new XElement(Cal + "Subject", X(ov.GetText("SUMMARY"))));
                        exc.Add(new XElement(Cal + "StartTime", FormatUtc(t.Value.Start)));
                        exc.Add(new XElement(Cal + "EndTime", FormatUtc(t.Value.End)));
                        string oDesc = ov.GetText("DESCRIPTION");
                        if (oDesc.Length > 0) exc.Add(BodyElement(X(oDesc)));
                        string oLoc = ov.GetText("LOCATION");
                        if (oLoc.Length > 0) exc.Add(new XElement(Cal + "Location", X(oLoc)));
                        exc.Add(new XElement(Cal + "BusyStatus",
                            BusyCode(CalendarEventFields.GetShowAs(ov))));
                        exc.Add(new XElement(Cal + "AllDayEvent", t.Value.AllDay ? "1" : "0"));
                        if (CalendarEventFields.GetReminderMinutes(ov) is { } rm)
                            exc.Add(new XElement(Cal + "Reminder",
                                rm.ToString(CultureInfo.InvariantCulture)));
                    }
                    ex.Add(exc);
                }
                // An Exceptions element with no entries is not sent.
                if (ex.HasElements) e.Add(ex);
            }
        }

        // Meeting response state: present invitation, not the organiser's copy.
        if (scheduled)
        {
            // Every meeting is sent with ResponseRequested set, whoever owns the copy. The
            // organizer's copy reports ResponseType 1.
            e.Add(new XElement(Cal + "ResponseRequested", "1"));
            if (!isOrganizer)
            {
                // The owner's entry is found by case-insensitive email. When the owner is not
                // listed, mine is null and the switch falls through to 5.
                var mine = attendees.FirstOrDefault(a =>
                    a.Email.Equals(ownerEmail, StringComparison.OrdinalIgnoreCase));
                e.Add(new XElement(Cal + "ResponseType", mine?.PartStat switch
                {
                    "ACCEPTED" => "3",
                    "TENTATIVE" => "2",
                    "DECLINED" => "4",
                    _ => "5",
                }));
            }
            else
                e.Add(new XElement(Cal + "ResponseType", "1"));
        }

        return e;
    }

    /// <summary>
    /// EstimatedDataSize counts UTF-8 bytes, not characters. For example, "Grüße" is five
    /// characters but seven bytes, because ü and ß take two bytes each.
    /// </summary>
    private static XElement BodyElement(string text) =>
        new(Base + "Body",
            new XElement(Base + "Type", "1"),
            new XElement(Base + "EstimatedDataSize",
                System.Text.Encoding.UTF8.GetByteCount(text)
                    .ToString(CultureInfo.InvariantCulture)),
            new XElement(Base + "Data", text));

    /// <summary>
    /// Busy and any unlisted value map to 2. The reverse switches map every unknown code back to
    /// Busy.
    /// </summary>
    private static string BusyCode(EventShowAs s) => s switch
    {
        EventShowAs.Free => "0",
        EventShowAs.Tentative => "1",
        EventShowAs.OutOfOffice => "3",
        EventShowAs.WorkingElsewhere => "4",
        _ => "2",
    };

    /// <summary>
    /// Returns null when the rule carries parts this mapper does not model (OtherParts) or fits
    /// none of the cases, and ToEas then sends no Recurrence. Cases are tried from top to bottom,
    /// so a DAILY rule with BYDAY falls through to weekly type 1 with a day mask.
    /// </summary>
    private static XElement? RecurrenceToEas(
        RecurrenceRule r, DateTime startLocal, CalendarObject cal)
    {
        if (r.OtherParts.Count > 0) return null;
        var rec = new XElement(Cal + "Recurrence");
        string type;
        int? week = null, day = null, month = null, dom = null;
        switch (r.Freq)
        {
            case "DAILY" when r.ByDay.Count == 0:
                type = "0";
                break;
            case "DAILY" or "WEEKLY":
                type = "1";
                // Without BYDAY the weekday of the local start is used. For example, a WEEKLY rule
                // starting on a Wednesday gives mask 8.
                day = DayMask(r.ByDay.Count > 0
                    ? r.ByDay.Select(d => d.day) : [startLocal.DayOfWeek]);
                break;
            // A single BYDAY with an ordinal, such as 2TU, gives WeekOfMonth 2 and DayOfWeek 4.
            // Any negative ordinal is written as week 5.
            case "MONTHLY" when r.ByDay.Count == 1 && r.ByDay[0].ordinal != 0:
                type = "3";
                day = DayMask([r.ByDay[0].day]);
                week = r.ByDay[0].ordinal >= 0 ? r.ByDay[0].ordinal : 5;
                break;
            // Several weekdays with one BYSETPOS, such as BYDAY=MO,TU,WE,TH,FR;BYSETPOS=-1, give
            // mask 2+4+8+16+32 = 62 and week 5.
            case "MONTHLY" when r.ByDay.Count > 0 && r.BySetPos.Count == 1:
                type = "3";
                day = DayMask(r.ByDay.Select(d => d.day));
                week = r.BySetPos[0] is >= 0 ? r.BySetPos[0] : 5;
                break;
            // The last day of the month is sent as mask 127 (all seven days) with week 5.
            // RecurrenceFromEas turns exactly that pair back into BYMONTHDAY=-1.
            case "MONTHLY" when r.ByMonthDay.Count == 1 && r.ByMonthDay[0] == -1:
                type = "3";
                day = 127;
                week = 5;
                break;
            // Rule by day of month. Without BYMONTHDAY the local start day is used. Negative month
            // days other than -1 reach this case and are rejected by the dom check below.
            case "MONTHLY" when r.ByDay.Count == 0 && r.ByMonthDay.Count <= 1:
                type = "2";
                dom = r.ByMonthDay.Count == 1
                    ? r.ByMonthDay[0] : startLocal.Day;
                break;
            // Yearly rule by nth weekday. The month comes from BYMONTH, otherwise from the local
            // start.
            case "YEARLY" when r.ByDay.Count == 1 && r.ByDay[0].ordinal != 0 && r.ByMonth.Count <= 1:
                type = "6";
                month = r.ByMonth.Count == 1 ? r.ByMonth[0] : startLocal.Month;
                day = DayMask([r.ByDay[0].day]);
                week = r.ByDay[0].ordinal >= 0 ? r.ByDay[0].ordinal : 5;
                break;
            // Yearly rule by date. Month and day default to the local start, so a start on the
            // 14th of the seventh month gives MonthOfYear 7 and DayOfMonth 14.
            case "YEARLY" when r.ByDay.Count == 0
                && r.ByMonth.Count <= 1 && r.ByMonthDay.Count <= 1:
                type = "5";
                month = r.ByMonth.Count == 1 ? r.ByMonth[0] : startLocal.Month;
                dom = r.ByMonthDay.Count == 1 ? r.ByMonthDay[0] : startLocal.Day;
                break;
            // Any other shape, such as several BYMONTHDAY values or a frequency not listed, has no
            // EAS form.
            default:
                return null;
        }
        // Only a positive day of month can be sent. A zero or negative value makes the whole rule
        // unmappable.
        if (dom is < 1) return null;
        // Child elements are always added in this fixed order, which the string comparison in
        // ApplyFromEas depends on.
        rec.Add(new XElement(Cal + "Type", type));
        // COUNT takes precedence: Until is only written when the rule has no COUNT.
        if (r.Count is { } n)
            rec.Add(new XElement(Cal + "Occurrences",
                n.ToString(CultureInfo.InvariantCulture)));
        rec.Add(new XElement(Cal + "Interval",
            r.Interval.ToString(CultureInfo.InvariantCulture)));
        if (week is { } w)
            rec.Add(new XElement(Cal + "WeekOfMonth",
                w.ToString(CultureInfo.InvariantCulture)));
        if (day is { } d)
            rec.Add(new XElement(Cal + "DayOfWeek",
                d.ToString(CultureInfo.InvariantCulture)));
        if (month is { } m)
            rec.Add(new XElement(Cal + "MonthOfYear",
                m.ToString(CultureInfo.InvariantCulture)));
        // UNTIL is converted to UTC through the calendar's zone resolver.
        if (r.Count is null && r.Until is { } until)
            rec.Add(new XElement(Cal + "Until", FormatUtc(until.ToUtc(cal.Zones))));
        if (dom is { } md)
            rec.Add(new XElement(Cal + "DayOfMonth",
                md.ToString(CultureInfo.InvariantCulture)));
        return rec;
    }

    /// <summary>
    /// Sets bit (int)DayOfWeek for each day, with Sunday as bit 0. Monday and Wednesday give 2 | 8
    /// = 10, and repeated days leave the mask unchanged.
    /// </summary>
    private static int DayMask(IEnumerable<DayOfWeek> days) =>
        days.Aggregate(0, (acc, d) => acc | (1 << (int)d));

    /// <summary>
    /// Inverse of DayMask, returning days in Sunday-first order. Bits above the seventh are
    /// ignored, so 127 gives all seven days.
    /// </summary>
    private static List<DayOfWeek> DaysFromMask(int mask) =>
        Enumerable.Range(0, 7)
            .Where(i => (mask & (1 << i)) != 0)
            .Select(i => (DayOfWeek)i)
            .ToList();

    // =====================================================================
    // EAS -> CalendarObject
    // =====================================================================

    public static void ApplyFromEas(
        XElement appData, CalendarObject cal, string uid,
        string ownerEmail, string? ownerName, string? bodyText)
    {
        // Writes into the master VEVENT and creates it with the given UID if needed. Summary,
        // location, busy status, reminder and categories are overwritten even when their elements
        // are missing. Attendees, recurrence and exceptions are only touched when their elements
        // appear.
        var vevent = cal.EnsureMaster(uid);

        string tzBase64 = Child(appData, "TimeZone");
        var tzInfo = tzBase64.Length > 0 ? DecodeTimeZone(tzBase64) : null;
        // TZID stays null for UTC or for a blob that cannot be decoded, and times are then stored
        // as UTC. Otherwise the decoder's IANA or system id is used.
        string? tzid = tzInfo is null || ReferenceEquals(tzInfo.Value.Zone, TimeZoneInfo.Utc)
            ? null : tzInfo.Value.Id;
        var zone = tzInfo?.Zone ?? TimeZoneInfo.Utc;
        bool allDay = Child(appData, "AllDayEvent") == "1";

        var start = ParseUtc(Child(appData, "StartTime"));
        var end = ParseUtc(Child(appData, "EndTime"));
        if (start is not null)
        {
            // All-day wire instants become dates in the decoded zone. A missing EndTime gives one
            // day for all-day events and one hour otherwise. A missing StartTime leaves the stored
            // times untouched.
            var s = allDay ? AllDayDate(start.Value, zone) : start.Value;
            var e = end is not null
                ? (allDay ? AllDayDate(end.Value, zone) : end.Value)
                : (allDay ? s.AddDays(1) : s.AddHours(1));
            cal.SetTimes(vevent, s, e, allDay, tzid);
        }

        string summary = Child(appData, "Subject");
        vevent.SetText("SUMMARY", summary.Length > 0 ? summary : "(Termin)");
        var loc = Element(appData, "Location");
        // Location is either plain text or a structured element whose DisplayName is used. A
        // missing element clears LOCATION.
        string location = loc is null ? string.Empty
            : loc.HasElements ? Child(loc, "DisplayName") : loc.Value.Trim();
        vevent.SetText("LOCATION", location);
        // DESCRIPTION is only replaced when the caller extracted a body; null leaves it as it was.
        if (bodyText is not null) vevent.SetText("DESCRIPTION", bodyText);
        CalendarEventFields.SetShowAs(vevent, Child(appData, "BusyStatus") switch
        {
            "0" => EventShowAs.Free,
            "1" => EventShowAs.Tentative,
            "3" => EventShowAs.OutOfOffice,
            "4" => EventShowAs.WorkingElsewhere,
            _ => EventShowAs.Busy,
        });
        string sens = Child(appData, "Sensitivity");
        // Sensitivity 1 and 2 both become PRIVATE. For any other value an existing CLASS is reset
        // to PUBLIC, but an absent CLASS is not added.
        if (sens is "1" or "2") vevent.Set("CLASS", "PRIVATE");
        else if (sens == "3") vevent.Set("CLASS", "CONFIDENTIAL");
        else if (vevent.Get("CLASS") is not null) vevent.Set("CLASS", "PUBLIC");

        string rem = Child(appData, "Reminder");
        // A missing or non-numeric Reminder passes null to the helper, together with the event
        // summary.
        CalendarEventFields.SetReminderMinutes(vevent,
            int.TryParse(rem, NumberStyles.Integer, CultureInfo.InvariantCulture, out var rm)
                ? rm : null, summary);

        var cats = Element(appData, "Categories");
        // Categories are replaced as a whole, and a missing element clears them.
        CalendarEventFields.SetCategories(vevent,
            cats?.Elements().Select(c => c.Value.Trim()) ?? []);

        var atts = Element(appData, "Attendees");
        if (atts is not null)
        {
            // Previous attendees are indexed by email ignoring case. DistinctBy keeps the first of
            // any duplicates, so ToDictionary cannot throw on them.
            var old = CalendarEventFields.GetAttendees(vevent)
                .DistinctBy(a => a.Email, StringComparer.OrdinalIgnoreCase).ToDictionary(a => a.Email, StringComparer.OrdinalIgnoreCase);
            var result = new List<CalendarAttendee>();
            foreach (var a in atts.Elements().Where(e => e.Name.LocalName == "Attendee"))
            {
                // Emails are lower-cased. Lookups still match stored mixed-case addresses through
                // the case-insensitive comparer.
                string mail = Child(a, "Email").ToLowerInvariant();
                string eas = Child(a, "AttendeeStatus");
                // Only 2, 3 and 4 carry a definite status. Every other code takes the previous
                // PARTSTAT for this email, or NEEDS-ACTION for a new attendee.
                string partstat = eas switch
                {
                    "2" => "TENTATIVE",
                    "3" => "ACCEPTED",
                    "4" => "DECLINED",
                    _ => string.Empty,
                };
                // An unchanged entry echoes back EAS values that are coarser
                // than PARTSTAT (e.g. declined comes back as not-responded):
                // only emit a response when the client actually changed it.
                if (partstat.Length == 0)
                    partstat = old.TryGetValue(mail, out var o)
                        ? o.PartStat : "NEEDS-ACTION";
                string type = Child(a, "AttendeeType");
                // Type 3 marks a room. Otherwise a previously known CUTYPE is kept, else
                // INDIVIDUAL.
                string cutype = type == "3" ? "ROOM"
                    : old.TryGetValue(mail, out var p) ? p.CuType : "INDIVIDUAL";
                // Type 2 makes the role optional and every other type makes it required. The fifth
                // argument is true only while the status is NEEDS-ACTION.
                result.Add(new CalendarAttendee(mail, Child(a, "Name"), partstat,
                    type == "2" ? "OPT-PARTICIPANT" : "REQ-PARTICIPANT",
                    partstat is "NEEDS-ACTION", cutype));
            }
            // Entries without '@' are dropped. The owner is kept only when listed before, so
            // sending the owner plus one new guest stores just the guest.
            CalendarEventFields.SetAttendees(vevent,
                result.Where(a => a.Email.Contains('@')
                    && (!a.Email.Equals(ownerEmail, StringComparison.OrdinalIgnoreCase)
                        || old.ContainsKey(a.Email))));
        }
        // Child never returns null, so the pattern always matches and only the '@' test decides.
        // Without a usable OrganizerEmail, a meeting that still has no ORGANIZER gets the owner as
        // organizer.
        if (Child(appData, "OrganizerEmail") is { } orgMail
            && orgMail.Contains('@'))
            CalendarEventFields.SetOrganizer(vevent, orgMail,
                Child(appData, "OrganizerName"));
        else if (CalendarEventFields.GetAttendees(vevent).Count > 0
            && CalendarEventFields.GetOrganizer(vevent) is null)
            CalendarEventFields.SetOrganizer(vevent, ownerEmail, ownerName);
        // An event left without attendees loses ORGANIZER only when the organizer is the owner;
        // someone else's organizer is kept.
        if (CalendarEventFields.GetAttendees(vevent).Count == 0)
            if (CalendarEventFields.GetOrganizer(vevent) is { } org
                && org.Email.Equals(ownerEmail, StringComparison.OrdinalIgnoreCase))
                vevent.Remove("ORGANIZER");

        var rec = Element(appData, "Recurrence");
        // This is read after SetTimes, so it reflects the start just applied. Both encodings in
        // the keep check use it.
        var seriesStart = cal.GetStart(vevent)?.Value ?? DateTime.UtcNow;
        // No Recurrence element leaves recurrence and exceptions untouched. An empty element
        // removes RRULE, EXDATE, RDATE and every override VEVENT.
        if (rec is null) return;
        if (!rec.HasElements)
        {
            vevent.Remove("RRULE");
            vevent.Remove("EXDATE");
            vevent.Remove("RDATE");
            cal.Root.Children.RemoveAll(c =>
                c.Name == "VEVENT" && c.Get("RECURRENCE-ID") is not null);
            return;
        }
        // A Recurrence of unknown Type stops here, leaving the stored rule and exceptions
        // unchanged.
        var rule = RecurrenceFromEas(rec, allDay, zone, Child);
        if (rule is null) return;
        // Keep an existing RRULE when the EAS form reproduces it verbatim.
        var existing = RecurrenceRule.Parse(vevent.Get("RRULE")?.Value);
        // Both rules are encoded with the same start and compared as unformatted XML strings. When
        // they are equal, the stored RRULE text stays, keeping detail EAS cannot express:
        // BYSETPOS=-2 encodes as week 5 just like -1. A stored rule with no EAS form never matches
        // and is replaced.
        bool keep = existing is not null
            && RecurrenceToEas(existing, seriesStart, cal)?.ToString(
                   SaveOptions.DisableFormatting) is { } existingEas
            && RecurrenceToEas(rule, seriesStart, cal)
                   ?.ToString(SaveOptions.DisableFormatting) == existingEas;
        if (!keep)
            vevent.Set("RRULE", rule.ToString());

        var exceptions = Element(appData, "Exceptions");
        // Without an Exceptions element, EXDATEs and overrides stay as they are. Otherwise EXDATE
        // is cleared and rebuilt from the deleted entries, and every other entry creates or
        // updates an override keyed by its original occurrence time.
        if (exceptions is null) return;
        vevent.Remove("EXDATE");
        var keepOverrides = new HashSet<DateTimeOffset>();
        foreach (var exc in exceptions.Elements().Where(e => e.Name.LocalName == "Exception"))
        {
            var excStart = ParseUtc(Child(exc, "ExceptionStartTime"));
            if (excStart is null) continue;
            // For all-day series the occurrence key is the date from AllDayDate, matching what
            // OccurrenceId produces.
            var occ = allDay ? AllDayDate(excStart.Value, zone) : excStart.Value;
            if (Child(exc, "Deleted") == "1")
            {
                cal.AddExDate(occ);
                continue;
            }
            var ov = cal.GetOrCreateOverride(occ);
            // Only surviving occurrences are tracked, so an override for an occurrence now marked
            // deleted is removed at the end.
            keepOverrides.Add(occ);
            // Each field is only set when its element is present, so an exception that lists only
            // new times keeps the override's other values.
            if (Element(exc, "Subject") is not null) ov.SetText("SUMMARY", Child(exc, "Subject"));
            if (Element(exc, "Location") is { } oloc)
                ov.SetText("LOCATION", oloc.HasElements
                    ? Child(oloc, "DisplayName") : oloc.Value.Trim());
            if (Element(exc, "Body") is { } obody)
                ov.SetText("DESCRIPTION", Child(obody, "Data"));
            if (Element(exc, "BusyStatus") is not null)
                CalendarEventFields.SetShowAs(ov, Child(exc, "BusyStatus") switch
                {
                    "0" => EventShowAs.Free,
                    "1" => EventShowAs.Tentative,
                    "3" => EventShowAs.OutOfOffice,
                    "4" => EventShowAs.WorkingElsewhere,
                    _ => EventShowAs.Busy,
                });
            // A non-numeric Reminder is ignored here rather than clearing the reminder.
            if (Element(exc, "Reminder") is not null
                && int.TryParse(Child(exc, "Reminder"), out var orm))
                CalendarEventFields.SetReminderMinutes(ov, orm, ov.GetText("SUMMARY"));
            // Without its own AllDayEvent, an exception inherits the series flag.
            bool exAllDay = Element(exc, "AllDayEvent") is not null
                ? Child(exc, "AllDayEvent") == "1" : allDay;
            var exStart = ParseUtc(Child(exc, "StartTime"));
            var exEnd = ParseUtc(Child(exc, "EndTime"));
            // Times change only when both StartTime and EndTime parse.
            if (exStart is not null && exEnd is not null)
                cal.SetTimes(ov,
                    exAllDay ? AllDayDate(exStart.Value, zone) : exStart.Value,
                    exAllDay ? AllDayDate(exEnd.Value, zone) : exEnd.Value,
                    exAllDay, tzid);
        }
        // Overrides the client no longer lists are dropped.
        cal.Root.Children.RemoveAll(c =>
            c.Name == "VEVENT"
            && c.Get("RECURRENCE-ID") is { } rid
            && ICalDateTime.FromProperty(rid) is { } rd
            && !keepOverrides.Contains(rd.ToUtc(cal.Zones)));
    }

    /// <summary>
    /// Identity of the occurrence an EAS exception/reply refers to: the
    /// instance time, or its date for an all-day series.
    /// </summary>
    public static DateTimeOffset OccurrenceId(
        CalendarObject cal, DateTimeOffset instanceUtc)
    {
        // An all-day series is identified by date: AllDayDate in UTC turns both midnight UTC and
        // 23:00 UTC the day before into the same date. Timed series, or a calendar without a
        // master, use the instant unchanged.
        bool allDay = cal.Master is not null
            && cal.GetTimes(cal.Master) is { AllDay: true };
        return allDay
            ? AllDayDate(instanceUtc, TimeZoneInfo.Utc)
            : instanceUtc;
    }

    /// <summary>Applies an EAS exception/reply as a modified occurrence (RECURRENCE-ID override).</summary>
    public static ICalComponent ApplyOccurrenceFromEas(
        XElement appData, CalendarObject cal, DateTimeOffset instanceUtc, string? bodyText)
    {
        // Throws when there is no master. The override is found or created through OccurrenceId,
        // and only fields present in appData are changed.
        var master = cal.Master ?? throw new InvalidOperationException("No VEVENT.");
        var onId = OccurrenceId(cal, instanceUtc);
        var ov = cal.GetOrCreateOverride(onId);
        string? tzid = cal.GetTzId(master);
        // The master's zone is used to turn all-day wire instants into dates.
        var zone = tzid is null ? TimeZoneInfo.Utc : cal.Zones(tzid);
        if (Element(appData, "Subject") is not null)
            ov.SetText("SUMMARY", Child(appData, "Subject").Length > 0
                ? Child(appData, "Subject") : master.GetText("SUMMARY"));
        if (Element(appData, "Location") is { } loc)
            ov.SetText("LOCATION", loc.HasElements
                ? Child(loc, "DisplayName") : loc.Value.Trim());
        if (bodyText is not null) ov.SetText("DESCRIPTION", bodyText);
        if (Element(appData, "BusyStatus") is not null)
            CalendarEventFields.SetShowAs(ov, Child(appData, "BusyStatus") switch
            {
                "0" => EventShowAs.Free,
                "1" => EventShowAs.Tentative,
                "3" => EventShowAs.OutOfOffice,
                "4" => EventShowAs.WorkingElsewhere,
                _ => EventShowAs.Busy,
            });
        if (Element(appData, "Reminder") is not null)
            CalendarEventFields.SetReminderMinutes(ov,
                int.TryParse(Child(appData, "Reminder"), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var orm) ? orm : null,
                ov.GetText("SUMMARY"));
        // Sensitivity 1 or 2 gives PRIVATE and 3 gives CONFIDENTIAL. Other values leave the
        // override's CLASS alone, whereas the master path resets it to PUBLIC.
        string sens = Child(appData, "Sensitivity");
        if (sens is "1" or "2") ov.Set("CLASS", "PRIVATE");
        else if (sens == "3") ov.Set("CLASS", "CONFIDENTIAL");

        // The all-day flag comes from the element if present, otherwise from the master's times.
        bool allDay = Element(appData, "AllDayEvent") is not null
            ? Child(appData, "AllDayEvent") == "1"
            : cal.GetTimes(master) is { AllDay: true };
        var start = ParseUtc(Child(appData, "StartTime"));
        var end = ParseUtc(Child(appData, "EndTime"));
        if (start is not null)
        {
            var s = allDay ? AllDayDate(start.Value, zone) : start.Value;
            // Without EndTime the master's duration is reused: a 90-minute series moved to 10:00
            // ends at 11:30. With no master times, one hour is used.
            var e = end is not null
                ? (allDay ? AllDayDate(end.Value, zone) : end.Value)
                : s + (cal.GetTimes(master) is { } mt
                    ? mt.End - mt.Start : TimeSpan.FromHours(1));
            // All-day overrides are stored without TZID.
            cal.SetTimes(ov, s, e, allDay, allDay ? null : tzid);
        }
        var exAtts = Element(appData, "Attendees");
        // Attendees are replaced only when the element has children. Status comes from the
        // override's current list by email, else NEEDS-ACTION, and the fifth argument is always
        // true. Unlike ApplyFromEas, the owner is not filtered out.
        if (exAtts is not null && exAtts.HasElements)
        {
            var old = CalendarEventFields.GetAttendees(ov)
                .DistinctBy(a => a.Email, StringComparer.OrdinalIgnoreCase).ToDictionary(a => a.Email, StringComparer.OrdinalIgnoreCase);
            CalendarEventFields.SetAttendees(ov,
                exAtts.Elements().Where(e => e.Name.LocalName == "Attendee").Select(a =>
                {
                    string mail = Child(a, "Email").ToLowerInvariant();
                    string type = Child(a, "AttendeeType");
                    return new CalendarAttendee(mail,
                        Child(a, "Name"),
                        old.TryGetValue(mail, out var o) ? o.PartStat : "NEEDS-ACTION",
                        type == "2" ? "OPT-PARTICIPANT" : "REQ-PARTICIPANT",
                        true,
                        type == "3" ? "ROOM"
                        : old.TryGetValue(mail, out var p) ? p.CuType : "INDIVIDUAL");
                }).Where(a => a.Email.Contains('@')));
        }
        // DTSTAMP is refreshed on every applied occurrence.
        ov.Set("DTSTAMP", ICalDateTime.Utc(DateTimeOffset.UtcNow).Format());
        return ov;
    }

    private static RecurrenceRule? RecurrenceFromEas(
        XElement rec, bool allDay, TimeZoneInfo zone, Func<XElement, string, string> v)
    {
        int I(string name) => int.TryParse(v(rec, name),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
        var rule = new RecurrenceRule { Interval = Math.Max(1, I("Interval")) };
        int dow = I("DayOfWeek");
        int week = I("WeekOfMonth");
        int nth = week == 5 ? -1 : week;
        switch (v(rec, "Type"))
        {
            case "0":
                rule.Freq = "DAILY";
                // A daily rule with a day mask keeps its weekdays as BYDAY. RecurrenceToEas
                // encodes such a rule back as weekly type 1.
                if (dow > 0) rule.ByDay =
                    [.. DaysFromMask(dow).Select(d => (0, d))];
                break;
            case "1":
                rule.Freq = "WEEKLY";
                // A weekly rule with a zero mask gets an empty BYDAY list.
                rule.ByDay = [.. DaysFromMask(dow).Select(d => (0, d))];
                break;
            case "2":
                rule.Freq = "MONTHLY";
                // A DayOfMonth of 0, or a missing one, leaves BYMONTHDAY empty, so the day follows
                // DTSTART.
                if (I("DayOfMonth") > 0) rule.ByMonthDay = [I("DayOfMonth")];
                break;
            case "3" when dow == 127:
                rule.Freq = "MONTHLY";
                rule.ByMonthDay = [-1];
                break;
            case "3":
                rule.Freq = "MONTHLY";
                var days = DaysFromMask(dow);
                // One weekday gives an ordinal BYDAY: week 2 with mask 4 gives 2TU. Several
                // weekdays give plain BYDAY with the ordinal moved to BYSETPOS: mask 62 with week
                // 5 gives MO,TU,WE,TH,FR and BYSETPOS=-1.
                if (days.Count == 1) rule.ByDay = [(nth, days[0])];
                else
                {
                    rule.ByDay = [.. days.Select(d => (0, d))];
                    rule.BySetPos = [nth];
                }
                break;
            case "5":
                rule.Freq = "YEARLY";
                if (I("MonthOfYear") > 0) rule.ByMonth = [I("MonthOfYear")];
                if (I("DayOfMonth") > 0) rule.ByMonthDay = [I("DayOfMonth")];
                break;
            case "6":
                rule.Freq = "YEARLY";
                if (I("MonthOfYear") > 0) rule.ByMonth = [I("MonthOfYear")];
                var days2 = DaysFromMask(dow);
                // Only the lowest weekday of the mask is used for the yearly nth-weekday form.
                if (days2.Count >= 1) rule.ByDay = [(nth, days2[0])];
                break;
            default:
                return null;
        }
        // A positive Occurrences wins over Until. For all-day series Until becomes a date in the
        // series zone, otherwise a UTC date-time.
        if (I("Occurrences") > 0) rule.Count = I("Occurrences");
        else if (ParseUtc(v(rec, "Until")) is { } until)
            rule.Until = allDay
                ? ICalDateTime.Date(AllDayDate(until, zone).UtcDateTime)
                : ICalDateTime.Utc(until);
        return rule;
    }

    // =====================================================================
    // Date / text helpers
    // =====================================================================

    private static DateTimeOffset AllDayDate(DateTimeOffset utc, TimeZoneInfo zone)
    {
        // The wire value is midnight UTC; the client means "that calendar
        // day" in its own zone, which we store date-only.
        var local = ReferenceEquals(zone, TimeZoneInfo.Utc)
            ? utc.UtcDateTime.AddHours(12)
            : ICalTimeZones.UtcToLocal(utc, zone).AddHours(1);
        // Only the date is kept, at midnight with zero offset. The added hours let slightly early
        // wire values round forward: in UTC up to 12 hours, so 23:00 gives the next day. In other
        // zones local time is pushed one hour, so 23:30 local also becomes the next day.
        return new DateTimeOffset(local.Date, TimeSpan.Zero);
    }

    /// <summary>
    /// Every text value written into an element goes through the codec's sanitizer.
    /// </summary>
    internal static string X(string s) => EasWbxmlCodec.SanitizeXmlText(s);
    /// <summary>
    /// Returns the trimmed value of the first child whose local name matches ignoring case, in any
    /// namespace. A missing child gives the empty string, never null.
    /// </summary>
    internal static string Child(XElement parent, string name) =>
        parent.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value?.Trim() ?? string.Empty;
    /// <summary>
    /// Returns the first child matched ignoring case and namespace, or null.
    /// </summary>
    internal static XElement? Element(XElement parent, string name) =>
        parent.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Performs the same lookup as Child.
    /// </summary>
    internal static string ChildValue(XElement parent, string name) =>
        parent.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value?.Trim() ?? string.Empty;
    /// <summary>
    /// Performs the same lookup as Element.
    /// </summary>
    internal static XElement? ChildElement(XElement parent, string name) =>
        parent.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Always writes the compact UTC form: 14:30 at +01:00 becomes T133000Z on the same day.
    /// </summary>
    public static string FormatUtc(DateTimeOffset d) =>
        d.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns null for null, blank or unparsable text. The compact form and two ISO forms are
    /// tried exactly before the general parser. Values without an offset are read as UTC, and
    /// results are converted to UTC.
    /// </summary>
    public static DateTimeOffset? ParseUtc(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return null;
        var text = v.Trim();
        if (DateTimeOffset.TryParseExact(text,
            ["yyyyMMdd'T'HHmmss'Z'", "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
                "yyyy-MM-dd'T'HH:mm:ss'Z'"],
            CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal
                | DateTimeStyles.AssumeUniversal, out var exact))
            return exact;
        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var generic)
            ? generic
            : null;
    }

    // =====================================================================
    // SYSTEMTIME-based timezone serialiser (172 bytes, little-endian)
    // =====================================================================

    public static string EncodeTimeZone(TimeZoneInfo tz)
    {
        // Uses a zero-filled layout: bias at 0, standard name at 4, standard transition at 68,
        // standard bias at 84 (left 0), daylight name at 88, daylight transition at 152 and
        // daylight bias at 168.
        var buf = new byte[172];
        // Bias is the negated offset in minutes, so UTC+01:00 gives -60.
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(0),
            -(int)tz.BaseUtcOffset.TotalMinutes);
        WriteName(buf.AsSpan(4, 64), tz.StandardName);
        // Serialise the rule covering "now"; zones without daylight saving
        // carry no transitions.
        var rule = tz.SupportsDaylightSavingTime
            ? tz.GetAdjustmentRules().LastOrDefault(r =>
                r.DateEnd >= DateTime.UtcNow.Date && r.DaylightDelta != TimeSpan.Zero)
            : null;
        // The standard slot holds the end of daylight saving and the daylight slot holds its
        // start. The daylight bias is negated, so a one-hour shift gives -60. Without a current
        // rule these bytes stay zero, and DecodeTimeZone then reads the zone as having no DST.
        if (rule is not null)
        {
            WriteTransition(buf.AsSpan(68, 16), rule.DaylightTransitionEnd);
            WriteName(buf.AsSpan(88, 64), tz.DaylightName);
            WriteTransition(buf.AsSpan(152, 16), rule.DaylightTransitionStart);
            BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(168),
                -(int)rule.DaylightDelta.TotalMinutes);
        }
        return Convert.ToBase64String(buf);
    }

    private static void WriteName(Span<byte> target, string name)
    {
        // Names are cut to 31 UTF-16 units (62 bytes), so the 64-byte slot keeps a zero terminator
        // from the zeroed buffer.
        var s = name.Length > 31 ? name[..31] : name;
        System.Text.Encoding.Unicode.GetBytes(s).AsSpan().CopyTo(target);
    }

    private static void WriteTransition(Span<byte> t, TimeZoneInfo.TransitionTime tr)
    {
        // Year is written as 0 and seconds stay zero. The day field holds the week number for
        // floating rules and the day of month for fixed-date rules.
        BinaryPrimitives.WriteUInt16LittleEndian(t[..], 0);
        BinaryPrimitives.WriteUInt16LittleEndian(t[2..], (ushort)tr.Month);
        BinaryPrimitives.WriteUInt16LittleEndian(t[4..], (ushort)tr.DayOfWeek);
        BinaryPrimitives.WriteUInt16LittleEndian(t[6..],
            (ushort)(tr.IsFixedDateRule ? tr.Day : tr.Week));
        BinaryPrimitives.WriteUInt16LittleEndian(t[8..], (ushort)tr.TimeOfDay.Hour);
        BinaryPrimitives.WriteUInt16LittleEndian(t[10..], (ushort)tr.TimeOfDay.Minute);
    }

    /// <summary>
    /// Returns null for invalid base64 or a blob shorter than 172 bytes. Only the bias, the
    /// standard name and the month, week and weekday of the transitions are read.
    /// </summary>
    public static (TimeZoneInfo Zone, string Id)? DecodeTimeZone(string base64)
    {
        byte[] b;
        try { b = Convert.FromBase64String(base64.Trim()); }
        catch (FormatException) { return null; }
        if (b.Length < 172) return null;
        int bias = BinaryPrimitives.ReadInt32LittleEndian(b);
        ushort stdMonth = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(70));
        ushort dstMonth = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(154));
        ushort dstWeek = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(158));
        ushort dstDow = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(156));
        ushort stdWeek = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(74));
        string stdName = System.Text.Encoding.Unicode.GetString(b, 4, 64).TrimEnd('\0');
        // A bias of -60 gives an offset of +01:00. Daylight saving is assumed only when both
        // transition months are non-zero.
        var offset = TimeSpan.FromMinutes(-bias);
        bool hasDst = dstMonth != 0 && stdMonth != 0;
        // No DST with a zero offset is reported as UTC with the id "UTC".
        if (!hasDst && offset == TimeSpan.Zero)
            return (TimeZoneInfo.Utc, "UTC");

        // Prefer a curated IANA zone with the same offset and rule shape;
        // only then fall back to matching any system zone.
        foreach (var candidate in new[]
        {
            "Europe/Berlin", "Europe/Vienna", "Europe/Zurich", "Europe/London",
            "America/New_York", "America/Los_Angeles",
        })
        {
            // A candidate that resolves to UTC counts as unavailable and is skipped.
            var z = ICalTimeZones.Resolve(candidate);
            if (!ReferenceEquals(z, TimeZoneInfo.Utc) && Matches(z))
                return (z, candidate);
        }
        // Among matching system zones, one whose standard name equals the blob's name wins, else
        // the first match. No match returns null.
        var zones = TimeZoneInfo.GetSystemTimeZones().Where(Matches).ToList();
        var zone = zones.FirstOrDefault(z => z.StandardName.Equals(
            stdName, StringComparison.OrdinalIgnoreCase)) ?? zones.FirstOrDefault();
        if (zone is null) return null;
        // A Windows id is converted to IANA when a mapping exists; otherwise the system id is
        // returned unchanged.
        string id = zone.HasIanaId ? zone.Id
            : TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var iana) ? iana : zone.Id;
        return (zone, id);

        bool Matches(TimeZoneInfo z)
        {
            // The base offset must match. The current rule is chosen the same way as in
            // EncodeTimeZone.
            if (z.BaseUtcOffset != offset) return false;
            var rule = z.GetAdjustmentRules().LastOrDefault(
                r => r.DateEnd >= DateTime.UtcNow.Date && r.DaylightDelta != TimeSpan.Zero);
            // Without DST in the blob, a zone matches only if it has no current DST rule or does
            // not support DST. With DST, both transition months must match. For floating rules the
            // start week and weekday and the end week must also match; the end weekday is not
            // compared.
            if (!hasDst) return rule is null || !z.SupportsDaylightSavingTime;
            return rule is not null
                && rule.DaylightTransitionStart.Month == dstMonth
                && rule.DaylightTransitionEnd.Month == stdMonth
                && (rule.DaylightTransitionStart.IsFixedDateRule
                    || (rule.DaylightTransitionStart.Week == dstWeek
                        && (int)rule.DaylightTransitionStart.DayOfWeek == dstDow))
                && (rule.DaylightTransitionEnd.IsFixedDateRule
                    || rule.DaylightTransitionEnd.Week == stdWeek);
        }
    }
}
