/*
 * Maps one calendar event to the child elements of an EWS CalendarItem. Times come from the opened
 * occurrence when there is one, otherwise from the shown component. The recurrence rule and UID
 * always come from the series master, and flags such as meeting, organizer and cancelled are
 * derived once and reused by several elements. Elements are appended in one fixed order. Only a
 * recurring series master gets the Recurrence element and its occurrence lists, through
 * RecurrenceToEws and AddSeriesOccurrences.
 */
using System.Globalization;
using System.Xml.Linq;
using Evribex.Protocols.Calendar;

namespace Evribex.Protocols.Ews;

public static partial class EwsCalendarMapper
{
    /// <summary>
    /// Builds the child elements of an EWS <c>CalendarItem</c> in schema order: the item part
    /// (ids, class, subject, sensitivity, body, times, categories, importance, reminder,
    /// attachments flag, modification time), then the calendar part (UID, start/end, all-day,
    /// free/busy, location, meeting flags, item type, my response, organizer and attendees,
    /// sequence, recurrence with its first/last, modified and deleted occurrences).
    /// </summary>
    /// <param name="cal">The whole calendar object (series master and overrides).</param>
    /// <param name="component">The component shown: the master, or the override of an opened occurrence.</param>
    /// <param name="occurrence">The opened occurrence, or null for the series or a single event.</param>
    /// <param name="ctx">Ids, the mailbox's own addresses and the display zone.</param>
    public static List<XElement> ToEws(CalendarObject cal, ICalComponent component, EventOccurrence? occurrence,
        EwsCalendarContext ctx)
    {
        var list = new List<XElement>();
        // A single event has no separate master, so the shown component serves as its own master.
        var master = cal.Master ?? component;
        var times = cal.GetTimes(component);
        // Start falls back from the occurrence to the component's times, then to the context's
        // modification time. End falls back to start, which gives a zero Duration.
        var start = occurrence?.StartUtc ?? times?.Start ?? ctx.LastModifiedUtc;
        var end = occurrence?.EndUtc ?? times?.End ?? start;
        var allDay = occurrence?.AllDay ?? times?.AllDay ?? false;
        // The rule is read from the master, so an override component is still recognised as part
        // of a recurring series.
        var rule = RecurrenceRule.Parse(master.Get("RRULE")?.Value);
        // The series master counts as such only when no occurrence is opened and the shown
        // component is the master object itself (reference equality).
        var isRecurringSeries = occurrence is null && rule is not null && ReferenceEquals(component, master);
        var attendees = CalendarEventFields.GetAttendees(component);
        var organizer = CalendarEventFields.GetOrganizer(component);
        var isMeeting = attendees.Count > 0;
        // Having no organizer counts as being the organizer. The organizer's email is lowercased
        // before it is looked up in MyAddresses.
        var iAmOrganizer = organizer is null || ctx.MyAddresses.Contains(organizer.Value.Email.ToLowerInvariant());
        var cancelled = component.GetText("STATUS").Equals("CANCELLED", StringComparison.OrdinalIgnoreCase);
        var description = component.GetText("DESCRIPTION");
        var attachments = CalendarEventFields.GetAttachments(component);
        var reminder = CalendarEventFields.GetReminderMinutes(component);
        // Missing or unparsable CREATED and DTSTAMP fall back to the context's modification time,
        // so every date element has a value.
        var created = ParseStamp(component.GetText("CREATED")) ?? ctx.LastModifiedUtc;
        var stamp = ParseStamp(component.GetText("DTSTAMP")) ?? ctx.LastModifiedUtc;

        // --- ItemType part ---
        list.Add(new XElement(T + "ItemId", new XAttribute("Id", ctx.ItemId), new XAttribute("ChangeKey", ctx.ChangeKey)));
        list.Add(new XElement(T + "ParentFolderId", new XAttribute("Id", ctx.ParentFolderId)));
        list.Add(new XElement(T + "ItemClass", "IPM.Appointment"));
        list.Add(new XElement(T + "Subject", EwsXml.Sanitize(component.GetText("SUMMARY"))));
        list.Add(new XElement(T + "Sensitivity", CalendarEventFields.IsPrivate(component) ? "Private" : "Normal"));
        list.Add(new XElement(T + "Body", new XAttribute("BodyType", "Text"), EwsXml.Sanitize(description)));
        list.Add(new XElement(T + "DateTimeReceived", EwsXml.FormatDateTime(created)));
        list.Add(new XElement(T + "Size", ctx.SizeBytes.ToString(CultureInfo.InvariantCulture)));
        list.Add(new XElement(T + "Categories",
            CalendarEventFields.GetCategories(component).Select(c => new XElement(T + "String", EwsXml.Sanitize(c)))));
        list.Add(new XElement(T + "Importance", ImportanceOf(component)));
        list.Add(new XElement(T + "IsSubmitted", "false"));
        list.Add(new XElement(T + "IsDraft", "false"));
        list.Add(new XElement(T + "IsFromMe", EwsXml.FormatBool(iAmOrganizer)));
        list.Add(new XElement(T + "DateTimeSent", EwsXml.FormatDateTime(stamp)));
        list.Add(new XElement(T + "DateTimeCreated", EwsXml.FormatDateTime(created)));
        // The due time is start minus the reminder; for example, a 10:00 start with 15 minutes
        // gives 09:45.
        if (reminder is { } minutes)
            list.Add(new XElement(T + "ReminderDueBy", EwsXml.FormatDateTime(start.AddMinutes(-minutes))));
        list.Add(new XElement(T + "ReminderIsSet", EwsXml.FormatBool(reminder is not null)));
        // With no reminder, 15 minutes is still reported, while ReminderIsSet says false.
        list.Add(new XElement(T + "ReminderMinutesBeforeStart", (reminder ?? 15).ToString(CultureInfo.InvariantCulture)));
        // Only attendees whose role is OPT-PARTICIPANT go to DisplayCc; every other role,
        // including CHAIR, goes to DisplayTo, joined with "; ".
        list.Add(new XElement(T + "DisplayTo", EwsXml.Sanitize(string.Join("; ",
            attendees.Where(a => !a.Role.Equals("OPT-PARTICIPANT", StringComparison.OrdinalIgnoreCase)).Select(Display)))));
        list.Add(new XElement(T + "DisplayCc", EwsXml.Sanitize(string.Join("; ",
            attendees.Where(a => a.Role.Equals("OPT-PARTICIPANT", StringComparison.OrdinalIgnoreCase)).Select(Display)))));
        list.Add(new XElement(T + "HasAttachments", EwsXml.FormatBool(attachments.Count > 0)));
        list.Add(new XElement(T + "LastModifiedTime", EwsXml.FormatDateTime(ctx.LastModifiedUtc)));

        // --- CalendarItemType part ---
        list.Add(new XElement(T + "UID", EwsXml.Sanitize(master.GetText("UID"))));
        // RecurrenceId and OriginalStart both carry the opened occurrence's recurrence id and
        // appear only when one is set.
        if (occurrence?.RecurrenceIdUtc is { } rid)
            list.Add(new XElement(T + "RecurrenceId", EwsXml.FormatDateTime(rid)));
        list.Add(new XElement(T + "DateTimeStamp", EwsXml.FormatDateTime(stamp)));
        list.Add(new XElement(T + "Start", EwsXml.FormatDateTime(start)));
        list.Add(new XElement(T + "End", EwsXml.FormatDateTime(end)));
        if (occurrence?.RecurrenceIdUtc is { } originalStart)
            list.Add(new XElement(T + "OriginalStart", EwsXml.FormatDateTime(originalStart)));
        list.Add(new XElement(T + "IsAllDayEvent", EwsXml.FormatBool(allDay)));
        list.Add(new XElement(T + "LegacyFreeBusyStatus", FreeBusyName(CalendarEventFields.GetShowAs(component))));
        var location = component.GetText("LOCATION");
        // Location is left out entirely when empty, not sent as an empty element.
        if (location.Length > 0)
            list.Add(new XElement(T + "Location", EwsXml.Sanitize(location)));
        list.Add(new XElement(T + "IsMeeting", EwsXml.FormatBool(isMeeting)));
        list.Add(new XElement(T + "IsCancelled", EwsXml.FormatBool(cancelled)));
        // True for occurrences and overrides of a recurring series, false on the series master
        // itself and on single events.
        list.Add(new XElement(T + "IsRecurring", EwsXml.FormatBool(rule is not null && !isRecurringSeries)));
        list.Add(new XElement(T + "MeetingRequestWasSent", EwsXml.FormatBool(isMeeting && iAmOrganizer)));
        list.Add(new XElement(T + "IsResponseRequested", EwsXml.FormatBool(isMeeting && attendees.Any(a => a.Rsvp))));
        // For example, a master with an RRULE gives RecurringMaster, an opened exception gives
        // Exception, an opened plain occurrence or an override under a ruled master gives
        // Occurrence, and an event without a rule gives Single.
        list.Add(new XElement(T + "CalendarItemType",
            isRecurringSeries ? "RecurringMaster"
            : occurrence is { IsException: true } ? "Exception"
            : occurrence is not null || rule is not null ? "Occurrence"
            : "Single"));
        list.Add(new XElement(T + "MyResponseType", MyResponse(attendees, iAmOrganizer, isMeeting, ctx.MyAddresses)));
        if (organizer is { } org)
            list.Add(new XElement(T + "Organizer", Mailbox(org.Email, org.Name)));
        // Resources are selected by CuType rather than role, so a room with role REQ-PARTICIPANT
        // is listed both here and under Resources.
        AddAttendees(list, "RequiredAttendees", attendees.Where(a =>
            a.Role.Equals("REQ-PARTICIPANT", StringComparison.OrdinalIgnoreCase) || a.Role.Equals("CHAIR", StringComparison.OrdinalIgnoreCase)));
        AddAttendees(list, "OptionalAttendees", attendees.Where(a =>
            a.Role.Equals("OPT-PARTICIPANT", StringComparison.OrdinalIgnoreCase)));
        AddAttendees(list, "Resources", attendees.Where(a =>
            a.CuType.Equals("ROOM", StringComparison.OrdinalIgnoreCase) || a.CuType.Equals("RESOURCE", StringComparison.OrdinalIgnoreCase)));
        // Written as an XML duration of end minus start; for example, 90 minutes gives PT1H30M.
        list.Add(new XElement(T + "Duration", System.Xml.XmlConvert.ToString(end - start)));
        list.Add(new XElement(T + "AppointmentSequenceNumber",
            CalendarEventFields.GetSequence(component).ToString(CultureInfo.InvariantCulture)));
        // AppointmentState bits: 1 = meeting, 2 = received, 4 = cancelled.
        var state = (isMeeting ? 1 : 0) | (isMeeting && !iAmOrganizer ? 2 : 0) | (cancelled ? 4 : 0);
        list.Add(new XElement(T + "AppointmentState", state.ToString(CultureInfo.InvariantCulture)));
        // The occurrence lists are added only when RecurrenceToEws produced an element, and they
        // follow it in schema order.
        if (isRecurringSeries && RecurrenceToEws(rule!, cal, master, ctx.DisplayZone) is { } recurrence)
        {
            list.Add(recurrence);
            AddSeriesOccurrences(list, cal, master, rule!, ctx);
        }
        // Online-meeting status is true exactly when the URL from GetTeamsUrl is non-empty.
        list.Add(new XElement(T + "IsOnlineMeeting", EwsXml.FormatBool(CalendarEventFields.GetTeamsUrl(component).Length > 0)));
        return list;
    }
}
