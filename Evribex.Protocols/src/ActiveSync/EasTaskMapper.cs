using System.Globalization;
using System.Xml.Linq;
using Evribex.Protocols.Calendar;

namespace Evribex.Protocols.ActiveSync;

/// <summary>
/// Mapping of a task item (iCalendar <c>VTODO</c>) to and from EAS
/// <c>AirSyncBase</c>/<c>Tasks</c> ApplicationData, for ActiveSync clients that
/// synchronise the Tasks class. Time values are exchanged as UTC plus a local
/// time; the offset between the two is kept in a custom VTODO property so the
/// local time can be rebuilt when rendering.
///
/// <para><see cref="ApplyFromEas"/> writes the client's values into the stored
/// task. A DATE-valued VTODO whose new value falls on midnight stays
/// DATE-valued.</para>
/// </summary>
public static class EasTaskMapper
{
    private static readonly XNamespace Tk = EasWbxmlCodec.NsTasks;
    private static readonly XNamespace Base = EasWbxmlCodec.NsAirSyncBase;

    /// <summary>
    /// Custom VTODO property recording the UTC offset (in minutes) EAS declared
    /// for the task's local time.
    /// </summary>
    public const string LocalOffsetProperty = "X-EVRIBEX-EAS-LOCAL-OFFSET";

    /// <summary>
    /// Custom VTODO property recording the EAS <c>Regenerate</c> flag of the
    /// task's recurrence — see <see cref="RecurrenceToEas"/> and
    /// <see cref="RecurrenceFromEas"/>.
    /// </summary>
    public const string RegenerateProperty = "X-EVRIBEX-EAS-REGENERATE";

    /// <summary>
    /// Custom VTODO property recording the EAS <c>DeadOccur</c> flag of the
    /// task's recurrence.
    /// </summary>
    public const string DeadOccurProperty = "X-EVRIBEX-EAS-DEADOCCUR";

    /// <summary>PRODID of generated task objects.</summary>
    public const string ProdId = "-//Evribex//EAS Tasks 1.3//DE";

    /// <summary>
    /// The stored object: the <c>VCALENDAR</c> to write back, and the
    /// <c>VTODO</c> within it (added when the file held none).
    /// </summary>
    public static (ICalComponent Calendar, ICalComponent Todo) ParseOrCreate(string? raw, string uid)
    {
        var cal = string.IsNullOrWhiteSpace(raw) ? null : ICalComponent.Parse(raw);
        if (cal is null)
        {
            cal = NewRoot();
        }
        // A parsed root that is not a VCALENDAR is replaced by a fresh, empty calendar, and its
        // content is not carried over.
        if (!cal.Name.Equals("VCALENDAR", StringComparison.OrdinalIgnoreCase))
        {
            cal = NewRoot();
        }
        // The master VTODO, the one without RECURRENCE-ID, is preferred. Only when it is absent is
        // the first override used.
        var todo = cal.Children.FirstOrDefault(c => c.Name == "VTODO" && c.Get("RECURRENCE-ID") is null)
                   ?? cal.Children.FirstOrDefault(c => c.Name == "VTODO");
        if (todo is null)
        {
            todo = new ICalComponent("VTODO");
            todo.SetText("UID", uid);
            cal.Children.Add(todo);
        }
        else if (todo.GetText("UID").Length == 0)
        {
            todo.SetText("UID", uid);
        }
        return (cal, todo);
    }

    private static ICalComponent NewRoot()
    {
        var cal = new ICalComponent("VCALENDAR");
        cal.Set("VERSION", "2.0");
        cal.Set("PRODID", ProdId);
        cal.Set("CALSCALE", "GREGORIAN");
        return cal;
    }

    /// <summary>
    /// Render a stored <c>VCALENDAR</c>/<c>VTODO</c> as an EAS ApplicationData
    /// element. Start and due are each UTC plus the local time at that moment,
    /// in the <c>LocalOffsetProperty</c> when present (else the fallback zone).
    /// </summary>
    public static XElement ToEas(string? rawIcs, string fallbackTitle, string fallbackUid,
        XNamespace applicationDataNs, TimeZoneInfo? fallbackZone = null)
    {
        var (cal, todo) = ParseOrCreate(rawIcs, fallbackUid);
        var zones = ICalTimeZones.ResolverFor(cal);
        var zone = fallbackZone ?? TimeZoneInfo.Utc;
        int? offsetMinutes = int.TryParse(todo.GetText(LocalOffsetProperty), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var o) ? o : null;

        var ad = new XElement(applicationDataNs + "ApplicationData");
        var description = todo.GetText("DESCRIPTION");
        ad.Add(new XElement(Base + "Body",
            new XElement(Base + "Type", "1"),
            new XElement(Base + "EstimatedDataSize",
                System.Text.Encoding.UTF8.GetByteCount(description).ToString(CultureInfo.InvariantCulture)),
            new XElement(Base + "Data", Sanitize(description))));
        var summary = todo.GetText("SUMMARY");
        ad.Add(new XElement(Tk + "Subject", Sanitize(summary.Length > 0 ? summary : fallbackTitle)));
        var priority = int.TryParse(todo.GetText("PRIORITY"), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var p29) ? p29 : 0;
        // iCalendar priorities 1 to 4 map to high (2), 6 to 9 to low (0), and 0, 5 or an
        // unreadable value to normal (1).
        ad.Add(new XElement(Tk + "Importance", priority is >= 1 and <= 4 ? "2" : priority >= 6 ? "0" : "1"));

        var start = Moment(todo.Get("DTSTART"), zones, zone, offsetMinutes);
        // When there is no DUE, due is start plus DURATION, with both the UTC and local parts
        // shifted by the same amount. A leading '+' is trimmed because the duration parser is
        // given only the unsigned form.
        var due = Moment(todo.Get("DUE"), zones, zone, offsetMinutes)
                  ?? (start is not null && CalendarObject.TryParseDuration(
                      todo.GetText("DURATION").TrimStart('+'), out var d)
                      ? (start.Value.Utc + d, start.Value.Local + d) : null);
        if (start is var (su, sl))
        {
            ad.Add(new XElement(Tk + "UtcStartDate", FormatEas(su)));
            ad.Add(new XElement(Tk + "StartDate", FormatEasLocal(sl)));
        }
        if (due is var (du, dl))
        {
            ad.Add(new XElement(Tk + "UtcDueDate", FormatEas(du)));
            ad.Add(new XElement(Tk + "DueDate", FormatEasLocal(dl)));
        }

        var categories = CalendarEventFields.GetCategories(todo);
        if (categories.Count > 0)
        {
            ad.Add(new XElement(Tk + "Categories",
                categories.Select(c => new XElement(Tk + "Category", Sanitize(c)))));
        }

        var recur = RecurrenceRule.Parse(todo.Get("RRULE")?.Value);
        // EAS anchors a recurrence at a local start, so a rule is sent only when the task has a
        // start or due date. Start is preferred.
        if (recur is not null && (start ?? due) is var anchor && anchor is not null)
        {
            var recurrence = RecurrenceToEas(recur, anchor.Value.Local, todo, zones);
            if (recurrence is not null)
            {
                ad.Add(recurrence);
            }
        }

        var completed = IsCompleted(todo);
        ad.Add(new XElement(Tk + "Complete", completed ? "1" : "0"));
        if (completed)
        {
            // A completed task with no readable COMPLETED date reports the current time.
            var when = ICalDateTime.FromProperty(todo.Get("COMPLETED"))?.ToUtc(zones) ?? DateTimeOffset.UtcNow;
            ad.Add(new XElement(Tk + "DateCompleted", FormatEas(when)));
        }

        ad.Add(new XElement(Tk + "Sensitivity", todo.GetText("CLASS").ToUpperInvariant() switch
        {
            "PRIVATE" => "2", "CONFIDENTIAL" => "3", _ => "0"
        }));

        var reminder = ReminderUtc(todo, zones, start?.Utc, due?.Utc);
        if (reminder is { } remindAt)
        {
            ad.Add(new XElement(Tk + "ReminderTime", FormatEas(remindAt)));
            ad.Add(new XElement(Tk + "ReminderSet", "1"));
        }
        else
        {
            ad.Add(new XElement(Tk + "ReminderSet", "0"));
        }
        return ad;
    }

    /// <summary>
    /// A task counts as completed when its status, its percentage or its
    /// completion date says so.
    /// </summary>
    private static bool IsCompleted(ICalComponent todo)
        => todo.GetText("STATUS").Equals("COMPLETED", StringComparison.OrdinalIgnoreCase)
           || todo.GetText("PERCENT-COMPLETE") == "100"
           || todo.Get("COMPLETED") is not null;

    private static (DateTimeOffset Utc, DateTime Local)? Moment(ICalProperty? prop,
        Func<string?, TimeZoneInfo?> zones, TimeZoneInfo fallback, int? offsetMinutes)
    {
        var parsed = ICalDateTime.FromProperty(prop);
        if (parsed is null)
        {
            return null;
        }
        var dt = parsed.Value;
        if (dt.IsDate)
        {
            // All-day: the local moment is the same calendar day at midnight;
            // UTC follows from the declared offset (or the zone rule).
            var day = dt.Value.Date;
            var utc = offsetMinutes is { } off
                ? new DateTimeOffset(day, TimeSpan.Zero).AddMinutes(-off)
                : ICalTimeZones.LocalToUtc(day, fallback);
            return (utc, day);
        }
        // A value carrying a TZID already states its own wall-clock time, so that time is sent
        // unchanged as the local value.
        if (!dt.IsUtc && dt.TzId is not null)
        {
            return (dt.ToUtc(zones), dt.Value);
        }
        var instant = dt.ToUtc(zones);
        // A UTC or floating value has no zone of its own. Its local time is rebuilt from the
        // stored offset when there is one, else from the fallback zone.
        var local = offsetMinutes is { } off2 ? instant.UtcDateTime.AddMinutes(off2)
            : ICalTimeZones.UtcToLocal(instant, fallback);
        return (instant, local);
    }

    /// <summary>
    /// The instant an EAS client should be notified of a task, from the first
    /// usable <c>VALARM</c> in it: a date-time trigger as-is, a duration relative
    /// to <c>DUE</c> when the relation says the end, else to <c>DTSTART</c> or
    /// <c>DUE</c>.
    /// </summary>
    public static DateTimeOffset? ReminderUtc(ICalComponent todo,
        Func<string?, TimeZoneInfo?> zones, DateTimeOffset? startUtc, DateTimeOffset? dueUtc)
    {
        foreach (var alarm in todo.Children.Where(c => c.Name == "VALARM"))
        {
            var trigger = alarm.Get("TRIGGER");
            if (trigger is null)
            {
                continue;
            }
            if (string.Equals(trigger.GetParam("VALUE"), "DATE-TIME", StringComparison.OrdinalIgnoreCase))
            {
                // An alarm whose date-time trigger cannot be parsed is skipped, and the next
                // VALARM is tried.
                var at = ICalDateTime.Parse(trigger.Value);
                if (at is null)
                {
                    continue;
                }
                return at.Value.ToUtc(zones);
            }
            // A signed duration relative to a related endpoint.
            var text = trigger.Value.Trim();
            var negative = text.StartsWith('-');
            if (CalendarObject.TryParseDuration(text.TrimStart('-', '+'), out var offset))
            {
                // A trigger related to the end uses due and falls back to start; any other trigger
                // uses start and falls back to due. A trigger with no endpoint is skipped.
                var related = string.Equals(trigger.GetParam("RELATED"), "END", StringComparison.OrdinalIgnoreCase)
                    ? dueUtc ?? startUtc : startUtc ?? dueUtc;
                if (related is not null)
                {
                    return negative ? related.Value - offset : related.Value + offset;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// The EAS Tasks <c>Recurrence</c> element for a rule, or <c>null</c> for
    /// shapes EAS cannot express. A daily rule confined to weekdays is written
    /// with the weekly type.
    /// </summary>
    private static XElement? RecurrenceToEas(RecurrenceRule r, DateTime startLocal,
        ICalComponent todo, Func<string?, TimeZoneInfo?> zones)
    {
        if (r.OtherParts.Count > 0)
        {
            return null;
        }
        string type;
        int? weekOfMonth = null;
        int? dayOfMonth = null;
        int? monthOfYear = null;
        int? dayOfWeek = null;
        switch (r.Freq)
        {
            // A DAILY rule with BYDAY can only be expressed through EAS's weekly type with a day
            // mask. The order of the cases matters, because a plain DAILY rule must reach the next
            // case.
            case "DAILY" when r.ByDay.Count > 0:
            case "WEEKLY":
                type = "1";
                // Without BYDAY the rule recurs on the start's own weekday.
                dayOfWeek = r.ByDay.Count == 0
                    ? DayMask([startLocal.DayOfWeek])
                    : DayMask(r.ByDay.Select(d => d.day));
                break;
            case "DAILY":
                type = "0";
                break;
            // This case takes a single weekday with an ordinal. A plain weekday without one falls
            // through to later cases and usually to null.
            case "MONTHLY" when r.ByDay.Count == 1 && r.ByDay[0].ordinal != 0:
                type = "3";
                dayOfWeek = DayMask([r.ByDay[0].day]);
                // RRULE writes "last" as offset -1, and EAS WeekOfMonth 5 means last. Any other
                // negative offset is also sent as 5.
                weekOfMonth = r.ByDay[0].ordinal > 0 ? r.ByDay[0].ordinal : 5;
                break;
            case "MONTHLY" when r.ByDay.Count > 0 && r.BySetPos.Count == 1:
                // "The second-to-last weekday of every month": a set of
                // weekdays with one position inside it — BYDAY=MO,TU,WE,TH,FR;
                // BYSETPOS=-2.
                type = "3";
                dayOfWeek = DayMask(r.ByDay.Select(d => d.day));
                weekOfMonth = r.BySetPos[0] > 0 ? r.BySetPos[0] : 5;
                break;
            case "MONTHLY" when r.ByDay.Count == 0 && r.ByMonthDay.Count <= 1:
                type = "2";
                // A rule without BYMONTHDAY recurs on the start's own day.
                dayOfMonth = r.ByMonthDay.Count == 1 ? r.ByMonthDay[0] : startLocal.Day;
                break;
            case "YEARLY" when r.ByDay.Count == 1 && r.ByDay[0].ordinal != 0 && r.ByMonth.Count <= 1:
                type = "6";
                monthOfYear = r.ByMonth.Count == 1 ? r.ByMonth[0] : startLocal.Month;
                dayOfWeek = DayMask([r.ByDay[0].day]);
                weekOfMonth = r.ByDay[0].ordinal > 0 ? r.ByDay[0].ordinal : 5;
                break;
            case "YEARLY" when r.ByDay.Count == 0 && r.ByMonth.Count <= 1 && r.ByMonthDay.Count <= 1:
                type = "5";
                monthOfYear = r.ByMonth.Count == 1 ? r.ByMonth[0] : startLocal.Month;
                dayOfMonth = r.ByMonthDay.Count == 1 ? r.ByMonthDay[0] : startLocal.Day;
                break;
            default:
                return null;
        }
        // A negative BYMONTHDAY such as -1 (counting from the month end) has no EAS form, so the
        // rule is not sent at all.
        if (dayOfMonth is < 1)
        {
            return null;
        }
        var rec = new XElement(Tk + "Recurrence",
            new XElement(Tk + "Type", type),
            new XElement(Tk + "Start", FormatEasLocal(startLocal)));
        // When both COUNT and UNTIL are present, only Occurrences is written.
        switch (r.Count)
        {
            case null when r.Until is { } u:
                rec.Add(new XElement(Tk + "Until", FormatEas(u.ToUtc(zones))));
                break;
            case { } count:
                rec.Add(new XElement(Tk + "Occurrences", count.ToString(CultureInfo.InvariantCulture)));
                break;
        }
        rec.Add(new XElement(Tk + "Interval", r.Interval.ToString(CultureInfo.InvariantCulture)));
        if (dayOfMonth is { } dom)
        {
            rec.Add(new XElement(Tk + "DayOfMonth", dom.ToString(CultureInfo.InvariantCulture)));
        }
        if (dayOfWeek is { } dow)
        {
            rec.Add(new XElement(Tk + "DayOfWeek", dow.ToString(CultureInfo.InvariantCulture)));
        }
        if (weekOfMonth is { } woy)
        {
            rec.Add(new XElement(Tk + "WeekOfMonth", woy.ToString(CultureInfo.InvariantCulture)));
        }
        if (monthOfYear is { } moy)
        {
            rec.Add(new XElement(Tk + "MonthOfYear", moy.ToString(CultureInfo.InvariantCulture)));
        }
        // The two behaviour flags have no iCalendar form; they round-trip
        // through custom VTODO properties and default to off.
        rec.Add(new XElement(Tk + "Regenerate",
            todo.GetText(RegenerateProperty) == "1" ? "1" : "0"));
        rec.Add(new XElement(Tk + "DeadOccur",
            todo.GetText(DeadOccurProperty) == "1" ? "1" : "0"));
        return rec;
    }

    /// <summary>
    /// Bit n is set for DayOfWeek n: Sunday is 1, Monday 2, up to Saturday 64. For example, Monday
    /// to Friday gives 62.
    /// </summary>
    private static int DayMask(IEnumerable<DayOfWeek> days)
        => days.Aggregate(0, (acc, d) => acc | (1 << (int)d));

    private static List<DayOfWeek> DaysFromMask(int mask)
        => Enumerable.Range(0, 7).Where(i => (mask & (1 << i)) != 0).Select(i => (DayOfWeek)i).ToList();

    /// <summary>
    /// Result of applying an EAS <c>ApplicationData</c> to a task.
    /// <paramref name="StartUtc"/> / <paramref name="DueUtc"/> are the task's
    /// dates after the edit.
    /// </summary>
    public sealed record TaskSaveResult(string Ics, string Uid, string Summary,
        string Description, DateTimeOffset? StartUtc, DateTimeOffset? DueUtc);

    /// <summary>
    /// Apply an EAS <c>ApplicationData</c> to an existing stored task (or a new
    /// one). Start and due follow the client's dates; importance, the reminder
    /// and the recurrence are changed only as the client's elements state.
    /// </summary>
    /// <param name="bodyText">
    /// Plain text from the request's Body element, or <c>null</c> when the
    /// request carried none — in which case an existing description is kept.
    /// </param>
    public static TaskSaveResult ApplyFromEas(XElement appData, string? existingRaw,
        string uid, string? bodyText)
    {
        var (cal, todo) = ParseOrCreate(existingRaw, uid);
        var zones = ICalTimeZones.ResolverFor(cal);
        static string V(XElement parent, string name)
            => parent.Elements().FirstOrDefault(kw => kw.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value.Trim() ?? string.Empty;
        // Whether a prior date/date-time parsed as a date — checked before the
        // value is overwritten, so a DATE-valued task stays DATE-valued.
        bool WasDate(string prop) => ICalDateTime.FromProperty(todo.Get(prop)) is { IsDate: true } || todo.Get(prop) is null;
        // A local value at midnight keeps the task DATE-valued when it was so
        // (or had no value); otherwise the UTC instant is stored.
        void SetMoment(string prop, DateTimeOffset utc, DateTimeOffset? local)
        {
            // Both the EAS "local" value and the UTC value parse as UTC instants, so UtcDateTime
            // here is the client's wall-clock time, and midnight means an all-day date.
            if (local is { } loc && loc.UtcDateTime.TimeOfDay == TimeSpan.Zero && WasDate(prop))
            {
                // The date is taken from the local value, not from utc, because the UTC instant of
                // a local midnight can fall on the previous day (local 00:00 at +02:00 is 22:00
                // UTC the day before).
                ICalDateTime.Date(loc.UtcDateTime.Date).ApplyTo(todo.Set(prop, string.Empty));
            }
            else
            {
                todo.Set(prop, ICalDateTime.Utc(utc).Format());
            }
        }
        var now = DateTimeOffset.UtcNow;

        var summary = V(appData, "Subject");
        // A blank subject is stored with a default title, so SUMMARY is always present.
        todo.SetText("SUMMARY", summary.Length > 0 ? summary : "Aufgabe");
        if (bodyText is not null)
        {
            if (bodyText.Length > 0)
            {
                todo.SetText("DESCRIPTION", bodyText);
            }
            else
            {
                todo.Remove("DESCRIPTION");
            }
        }
        if (FindChild(appData, "Importance") is not null)
        {
            var prio = int.TryParse(todo.GetText("PRIORITY"), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var p31) ? p31 : 0;
            // The stored priority is kept whenever it already falls in the client's importance
            // band, so a round trip does not flatten 3 to 1. Normal leaves only an existing 5 in
            // place and otherwise removes PRIORITY.
            int? mapped = V(appData, "Importance") switch
            {
                "2" => prio is >= 1 and <= 4 ? prio : 1,
                "0" => prio >= 6 ? prio : 9,
                _ => prio == 5 ? 5 : null
            };
            if (mapped is { } m)
            {
                todo.Set("PRIORITY", m.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                todo.Remove("PRIORITY");
            }
        }

        var startUtc = EasCalendarMapper.ParseUtc(V(appData, "UtcStartDate"))
                       ?? EasCalendarMapper.ParseUtc(V(appData, "StartDate"));
        var dueUtc = EasCalendarMapper.ParseUtc(V(appData, "UtcDueDate"))
                     ?? EasCalendarMapper.ParseUtc(V(appData, "DueDate"));
        int? declaredOffset = null;
        if (dueUtc is { } edu && EasCalendarMapper.ParseUtc(V(appData, "DueDate")) is { } ed)
        {
            // The offset is local minus UTC as the client sent them, so DueDate 10:00 with
            // UtcDueDate 08:00 gives 120. Due is preferred over start, and a value beyond ±18
            // hours is dropped, which leaves the stored offset unchanged.
            declaredOffset = (int)Math.Round((ed - edu).TotalMinutes);
        }
        else if (startUtc is { } su2 && EasCalendarMapper.ParseUtc(V(appData, "StartDate")) is { } sd)
        {
            declaredOffset = (int)Math.Round((sd - su2).TotalMinutes);
        }
        if (declaredOffset is { } off && Math.Abs(off) <= 18 * 60)
        {
            todo.Set(LocalOffsetProperty, off.ToString(CultureInfo.InvariantCulture));
        }
        if (startUtc is { } s0)
        {
            SetMoment("DTSTART", s0, EasCalendarMapper.ParseUtc(V(appData, "StartDate")));
        }
        else
        {
            todo.Remove("DTSTART");
        }
        if (dueUtc is { } du)
        {
            SetMoment("DUE", du, EasCalendarMapper.ParseUtc(V(appData, "DueDate")));
            todo.Remove("DURATION");
        }
        else if (FindChild(appData, "UtcDueDate") is null && FindChild(appData, "DueDate") is null)
        {
            todo.Remove("DUE");
            todo.Remove("DURATION");
        }

        if (V(appData, "Complete") == "1")
        {
            var dateCompleted = EasCalendarMapper.ParseUtc(V(appData, "DateCompleted"))
                                ?? (ICalDateTime.FromProperty(todo.Get("COMPLETED"))?.ToUtc(zones) ?? now);
            todo.Set("STATUS", "COMPLETED");
            todo.Set("PERCENT-COMPLETE", "100");
            todo.Set("COMPLETED", ICalDateTime.Utc(dateCompleted).Format());
        }
        else
        {
            // Leaving a completed status would render the task as completed again, because
            // IsCompleted accepts any one of the three markers.
            if (IsCompleted(todo))
            {
                todo.Set("STATUS", "NEEDS-ACTION");
            }
            else if (todo.Get("STATUS") is null)
            {
                todo.Set("STATUS", "NEEDS-ACTION");
            }
            todo.Remove("COMPLETED");
            // A stale 100 would read back as completed on the next rendering.
            if (todo.GetText("PERCENT-COMPLETE") == "100")
            {
                todo.Set("PERCENT-COMPLETE", "0");
            }
        }

        var sens = V(appData, "Sensitivity");
        // EAS Personal (1) has no iCalendar counterpart and is stored as PRIVATE. Public (0) is
        // written only when a CLASS already exists.
        if (sens is "1" or "2")
        {
            todo.Set("CLASS", "PRIVATE");
        }
        else if (sens == "3")
        {
            todo.Set("CLASS", "CONFIDENTIAL");
        }
        else if (sens == "0" && todo.Get("CLASS") is not null)
        {
            todo.Set("CLASS", "PUBLIC");
        }

        // Categories are replaced by those the client sent; none clears them.
        CalendarEventFields.SetCategories(
            todo,
            FindChild(appData, "Categories")?.Elements().Select(c => c.Value.Trim())
                .Where(c => c.Length > 0) ?? []);

        // The alarm is replaced only when the client's reminder time differs
        // from the stored one.
        {
            var reminderOn = V(appData, "ReminderSet") == "1";
            var reminderAt = EasCalendarMapper.ParseUtc(V(appData, "ReminderTime"));
            if (reminderOn && reminderAt is { } alarmAt)
            {
                // The existing alarm is compared against the task's new DTSTART and DUE, which
                // have already been written above.
                var existingAlarm = ReminderUtc(todo, zones,
                    ICalDateTime.FromProperty(todo.Get("DTSTART"))?.ToUtc(zones),
                    ICalDateTime.FromProperty(todo.Get("DUE"))?.ToUtc(zones));
                // A client echoing the same reminder time therefore leaves a stored relative alarm
                // in its original form.
                if (existingAlarm != alarmAt)
                {
                todo.Children.RemoveAll(c => c.Name == "VALARM");
                var alarm = new ICalComponent("VALARM");
                alarm.Set("ACTION", "DISPLAY");
                alarm.SetText("DESCRIPTION", todo.GetText("SUMMARY"));
                alarm.Properties.Add(new ICalProperty("TRIGGER", ICalDateTime.Utc(alarmAt).Format())
                    .SetParam("VALUE", "DATE-TIME"));
                todo.Children.Add(alarm);
                }
            }
            else if (FindChild(appData, "ReminderSet") is not null)
            {
                todo.Children.RemoveAll(c => c.Name == "VALARM");
            }
        }

        // A missing Recurrence element removes the rule; one that cannot be
        // read keeps the stored rule.
        var recXml = FindChild(appData, "Recurrence");
        if (recXml is null)
        {
            todo.Remove("RRULE");
            todo.Remove(RegenerateProperty);
            todo.Remove(DeadOccurProperty);
        }
        else if (RecurrenceFromEas(recXml, V) is { } r)
        {
            todo.Set("RRULE", r.ToString());
            if (V(recXml, "Regenerate") == "1")
            {
                todo.Set(RegenerateProperty, "1");
            }
            else
            {
                todo.Remove(RegenerateProperty);
            }
            if (V(recXml, "DeadOccur") == "1")
            {
                todo.Set(DeadOccurProperty, "1");
            }
            else
            {
                todo.Remove(DeadOccurProperty);
            }
            // A recurrence needs an anchor. Without a start date, one is taken from due or from
            // the recurrence's local Start converted to UTC.
            if (todo.Get("DTSTART") is null)
            {
                // Anchor the rule at the task's start or due date, else at the
                // recurrence start shifted back by the declared offset.
                var gridStart = FindChild(recXml, "Start") is { } startEl
                    ? EasCalendarMapper.ParseUtc(startEl.Value.Trim())
                    : null;
                DateTimeOffset? anchor = startUtc ?? dueUtc
                    ?? (gridStart is { } g ? g - TimeSpan.FromMinutes(declaredOffset ?? 0) : null);
                if (anchor is { } gs)
                {
                    todo.Set("DTSTART", ICalDateTime.Utc(gs).Format());
                }
            }
        }

        todo.Set("DTSTAMP", ICalDateTime.Utc(now).Format());
        todo.Set("LAST-MODIFIED", ICalDateTime.Utc(now).Format());
        if (todo.Get("CREATED") is null)
        {
            todo.Set("CREATED", ICalDateTime.Utc(now).Format());
        }
        // SEQUENCE is incremented only when it already holds a readable non-negative value. It is
        // never added.
        var seq = int.TryParse(todo.GetText("SEQUENCE"), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var s) ? s : -1;
        if (seq >= 0)
        {
            todo.Set("SEQUENCE", (seq + 1).ToString(CultureInfo.InvariantCulture));
        }

        return new TaskSaveResult(cal.Serialize(), todo.GetText("UID"), todo.GetText("SUMMARY"),
            todo.GetText("DESCRIPTION"), ICalDateTime.FromProperty(todo.Get("DTSTART"))?.ToUtc(zones),
            ICalDateTime.FromProperty(todo.Get("DUE"))?.ToUtc(zones));
    }

    private static RecurrenceRule? RecurrenceFromEas(XElement rec, Func<XElement, string, string> v)
    {
        int I(string name) => int.TryParse(v(rec, name), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var n) ? n : 0;
        // An Interval that is missing, zero or negative becomes 1.
        var r = new RecurrenceRule { Interval = Math.Max(1, I("Interval")) };
        var dayMask = I("DayOfWeek");
        var week = I("WeekOfMonth");
        // WeekOfMonth 5 means the last week and becomes -1. A missing or unreadable week gives 0,
        // which means no ordinal.
        int? offset = week == 5 ? -1 : week;
        switch (v(rec, "Type"))
        {
            case "0":
                r.Freq = "DAILY";
                if (dayMask > 0)
                {
                    r.ByDay = DaysFromMask(dayMask).Select(d => (0, d)).ToList();
                }
                break;
            case "1":
                r.Freq = "WEEKLY";
                r.ByDay = DaysFromMask(dayMask).Select(d => (0, d)).ToList();
                break;
            case "2":
                r.Freq = "MONTHLY";
                if (I("DayOfMonth") > 0)
                {
                    r.ByMonthDay = [I("DayOfMonth")];
                }
                break;
            case "3":
                r.Freq = "MONTHLY";
                var days = DaysFromMask(dayMask);
                if (days.Count == 1)
                {
                    r.ByDay = [(offset ?? 0, days[0])];
                }
                else if (days.Count > 1)
                {
                    // A weekday set with one occurrence offset: EAS has no
                    // per-day offsets, so the offset goes to BYSETPOS.
                    r.ByDay = days.Select(d => (0, d)).ToList();
                    r.BySetPos = [offset ?? 0];
                }
                break;
            case "5":
                r.Freq = "YEARLY";
                if (I("MonthOfYear") > 0)
                {
                    r.ByMonth = [I("MonthOfYear")];
                }
                if (I("DayOfMonth") > 0)
                {
                    r.ByMonthDay = [I("DayOfMonth")];
                }
                break;
            case "6":
                r.Freq = "YEARLY";
                if (I("MonthOfYear") > 0)
                {
                    r.ByMonth = [I("MonthOfYear")];
                }
                var dows = DaysFromMask(dayMask);
                // The yearly-by-weekday type keeps only the lowest day in the mask.
                if (dows.Count >= 1)
                {
                    r.ByDay = [(offset ?? 0, dows[0])];
                }
                break;
            default:
                return null;
        }
        // Occurrences takes precedence over Until, matching how the rule is rendered.
        if (I("Occurrences") > 0)
        {
            r.Count = I("Occurrences");
        }
        else if (EasCalendarMapper.ParseUtc(v(rec, "Until")) is { } until)
        {
            r.Until = ICalDateTime.Utc(until);
        }
        return r;
    }

    /// <summary>UTC timestamp in the EAS form.</summary>
    public static string FormatEas(DateTimeOffset utc)
        => utc.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>Local wall-clock time in the EAS timestamp form.</summary>
    public static string FormatEasLocal(DateTime local)
        => local.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    internal static string? Sanitize(string? s) => EasWbxmlCodec.SanitizeXmlText(s);

    internal static XElement? FindChild(XElement parent, string name) =>
        parent.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase));
}
