using System.Xml;

namespace Evribex.Protocols.Calendar;

/// <summary>
/// A parsed iCalendar calendar object: VCALENDAR root plus helpers for the VEVENT family —
/// master, recurrence overrides (RECURRENCE-ID), deleted occurrences (EXDATE), RRULE
/// expansion and split-before-occurrence — exactly what scheduling and the protocol layer need.
/// </summary>
public sealed class CalendarObject
{
    public ICalComponent Root { get; }
    public Func<string, TimeZoneInfo> Zones { get; }

    private CalendarObject(ICalComponent root)
    {
        Root = root;
        Zones = ICalTimeZones.ResolverFor(root);
    }

    public static CalendarObject? Parse(string raw)
    {
        var parsed = ICalComponent.Parse(raw ?? string.Empty);
        return parsed is { Name: "VCALENDAR" } ? new CalendarObject(parsed) : null;
    }

    public static CalendarObject Create(string prodId)
    {
        var root = new ICalComponent("VCALENDAR");
        root.Set("VERSION", "2.0");
        root.Set("PRODID", prodId);
        root.Set("CALSCALE", "GREGORIAN");
        return new CalendarObject(root);
    }

    /// <summary>MS Teams meeting URL property.</summary>
    public const string TeamsUrlProperty = "X-MICROSOFT-SKYPETEAMSMEETINGURL";
    public const string TeamsIdProperty = "X-EVRIBEX-TEAMS-MEETING-ID";
    /// <summary>Invitation token property kept on the stored master; not copied to overrides.</summary>
    public const string InviteNonceProperty = "X-EVRIBEX-INVITE-NONCE";

    /// <summary>All VEVENTs (master first by convention).</summary>
    public IEnumerable<ICalComponent> Events => Root.Children.Where(c => c.Name == "VEVENT");

    /// <summary>The master VEVENT (the one without RECURRENCE-ID); for non-recurring the single VEVENT.</summary>
    public ICalComponent? Master => Events.FirstOrDefault(e => e.Get("RECURRENCE-ID") == null) ?? Events.FirstOrDefault();

    /// <summary>Recurrence-override VEVENTs.</summary>
    public IEnumerable<ICalComponent> Overrides => Events.Where(e => e.Get("RECURRENCE-ID") != null);

    public string Uid => Master?.GetText("UID") ?? string.Empty;

    /// <summary>True when the master carries an RRULE.</summary>
    public bool IsRecurring => Master?.Get("RRULE") != null;

    /// <summary>The master, creating a minimal VEVENT with <paramref name="uid"/> when absent.</summary>
    public ICalComponent EnsureMaster(string uid)
    {
        var existing = Master;
        if (existing is not null) return existing;
        var created = new ICalComponent("VEVENT");
        created.Set("UID", ICalText.Escape(uid));
        Root.Children.Add(created);
        return created;
    }

    public string ToIcs() => Root.Serialize();

    // ----- time helpers -----

    /// <summary>Event start, normalised date-time.</summary>
    public ICalDateTime? GetStart(ICalComponent ev) => ICalDateTime.FromProperty(ev.Get("DTSTART"));

    /// <summary>
    /// The event's start/end in UTC. A missing DTEND derives from DURATION, then from the
    /// all-day default (one day) or the start (RFC 5545 §3.6.1).
    /// </summary>
    public (DateTimeOffset Start, DateTimeOffset End, bool AllDay)? GetTimes(ICalComponent ev)
    {
        var start = GetStart(ev);
        if (start is not { } s) return null;
        var startUtc = s.ToUtc(Zones);
        var end = ICalDateTime.FromProperty(ev.Get("DTEND"));
        DateTimeOffset endUtc;
        if (end is { } e) endUtc = e.ToUtc(Zones);
        else if (ev.Get("DURATION") is { } dur && TryParseDuration(dur.Value, out var d)) endUtc = startUtc + d;
        else endUtc = s.IsDate ? startUtc.AddDays(1) : startUtc;
        // A DTEND before DTSTART is clamped so every event has a non-negative length; callers
        // subtract start from end to get the duration.
        if (endUtc < startUtc) endUtc = startUtc;
        return (startUtc, endUtc, s.IsDate);
    }

    /// <summary>TZID of a zoned event's DTSTART, or null for UTC/all-day.</summary>
    public string? GetTzId(ICalComponent ev)
        => GetStart(ev) is { IsDate: false, IsUtc: false, TzId: { } tz } ? tz : null;

    /// <summary>
    /// Set start/end from UTC instants in the given representation while preserving the
    /// property's value type and TZID reference (shift/resize keeps the author's tzid — do not
    /// flatten to UTC). A zoned representation adds the matching VTIMEZONE when missing.
    /// </summary>
    public void SetTimes(ICalComponent ev, DateTimeOffset startUtc, DateTimeOffset endUtc, bool allDay, string? tzId)
    {
        // DURATION is dropped first so the event never carries both DURATION and DTEND after this
        // call.
        ev.Remove("DURATION"); // start/end replaces a duration-form event
        if (allDay)
        {
            var day = startUtc.UtcDateTime.Date;
            var endDay = endUtc.UtcDateTime.Date;
            // An all-day DTEND is exclusive, so a same-day or earlier end is widened to one day,
            // e.g. a start and end both on the 5th become the 5th and the 6th.
            if (endDay <= day) endDay = day.AddDays(1); // exclusive DTEND, at least one day
            ICalDateTime.Date(day).ApplyTo(ev.Set("DTSTART", ""));
            ICalDateTime.Date(endDay).ApplyTo(ev.Set("DTEND", ""));
            return;
        }
        if (endUtc < startUtc) endUtc = startUtc;
        var tz = string.IsNullOrWhiteSpace(tzId) ? null : ICalTimeZones.Resolve(tzId, Root);
        // An unknown or blank TZID falls back to UTC values, so no VTIMEZONE is ever added for a
        // zone that does not resolve.
        if (tz is null || tz == TimeZoneInfo.Utc)
        {
            ICalDateTime.Utc(startUtc).ApplyTo(ev.Set("DTSTART", ""));
            ICalDateTime.Utc(endUtc).ApplyTo(ev.Set("DTEND", ""));
            return;
        }
        // The VTIMEZONE is ensured before the zoned DTSTART and DTEND are written, so the TZID
        // they reference is always defined in the calendar.
        EnsureVTimeZone(tzId!, tz);
        new ICalDateTime(ICalTimeZones.UtcToLocal(startUtc, tz), false, false, tzId).ApplyTo(ev.Set("DTSTART", ""));
        new ICalDateTime(ICalTimeZones.UtcToLocal(endUtc, tz), false, false, tzId).ApplyTo(ev.Set("DTEND", ""));
    }

    public void EnsureVTimeZone(string tzId, TimeZoneInfo tz)
    {
        if (Root.Children.Any(c => c.Name == "VTIMEZONE" &&
                string.Equals(c.GetText("TZID"), tzId, StringComparison.OrdinalIgnoreCase))) return;
        // New VTIMEZONEs go after the existing ones and before the first other component; with
        // only VTIMEZONEs, or no children at all, the index is -1 and the zone is appended.
        var at = Root.Children.FindIndex(c => c.Name != "VTIMEZONE"); // after any existing VTIMEZONEs
        Root.Children.Insert(at < 0 ? Root.Children.Count : at, ICalTimeZones.BuildVTimeZone(tz, tzId));
    }

    /// <summary>
    /// The RECURRENCE-ID value (RFC 5545 §3.8.4.4) of the occurrence starting at
    /// <paramref name="recurrenceIdUtc"/>, in the same value type as the series DTSTART — a DATE
    /// series keeps DATE, a zoned series keeps tzid, so RECURRENCE-ID and EXDATE match the series.
    /// </summary>
    public ICalDateTime OccurrenceValue(DateTimeOffset recurrenceIdUtc)
    {
        var series = Master is { } m ? GetStart(m) : null;
        // A DATE series gets a DATE value, so the RECURRENCE-ID or EXDATE compares on the UTC
        // calendar day and not on an instant.
        if (series is { IsDate: true }) return ICalDateTime.Date(recurrenceIdUtc.UtcDateTime.Date);
        if (series is { IsUtc: false, TzId: { } zone })
            return new ICalDateTime(ICalTimeZones.UtcToLocal(recurrenceIdUtc, Zones(zone)), false, false, zone);
        return ICalDateTime.Utc(recurrenceIdUtc);
    }

    /// <summary>
    /// Expand the event into concrete occurrences within [from,to): master repeated per
    /// RRULE minus EXDATE, with overrides replacing or removing (STATUS:CANCELLED) single
    /// instances. Non-recurring events return at most the master. Date-values are expanded in
    /// their own zone domain. Capped at <paramref name="max"/> occurrences.
    /// </summary>
    public List<EventOccurrence> Expand(DateTimeOffset fromUtc, DateTimeOffset toUtc, int max = 2000)
    {
        var list = new List<EventOccurrence>();
        var master = Master;
        if (master is null) return list;
        var times = GetTimes(master);
        if (times is null) return list;
        var (start, end, allDay) = times.Value;

        // Overrides (mapped by original occurrence instant) and EXDATE exclusions (UTC date or instant).
        var overrideByRid = new Dictionary<DateTimeOffset, ICalComponent>();
        foreach (var ov in Overrides)
        {
            var rid = ICalDateTime.FromProperty(ov.Get("RECURRENCE-ID"));
            // Overrides are keyed by their RECURRENCE-ID as a UTC instant; if two overrides share
            // an instant, the one later in the document wins.
            if (rid is { } r) overrideByRid[r.ToUtc(Zones)] = ov;
        }

        var rule = RecurrenceRule.Parse(master.Get("RRULE")?.Value);
        // STATUS:CANCELLED on the master suppresses its own occurrences, with or without an
        // RRULE.
        var masterCancelled = master.GetText("STATUS").Equals("CANCELLED", StringComparison.OrdinalIgnoreCase);

        if (rule is null)
        {
            // non-recurring: the master when it lies within range
            if (!masterCancelled && end > fromUtc && start < toUtc && (end > start || start >= fromUtc))
                list.Add(new EventOccurrence(start, end, allDay, null, master, false));
        }
        else if (!masterCancelled)
        {
            var exset = new HashSet<DateTimeOffset>(master.GetAll("EXDATE").SelectMany(ICalDateTime.ListFromProperty).Select(d => d.ToUtc(Zones)));
            // For DATE series, EXDATEs are also compared by UTC date, so an EXDATE with any time
            // of day still removes that day.
            var exDatesDate = new HashSet<DateTime>(exset.Select(d => d.UtcDateTime.Date));
            var dtstart = GetStart(master)!.Value;
            var seriesTz = dtstart.IsDate || dtstart.IsUtc || dtstart.TzId is null ? TimeZoneInfo.Utc : Zones(dtstart.TzId);
            var duration = end - start;
            // The enumeration bound is toUtc in the series' local wall time, because the rule
            // iterates local values.
            var seriesLocalNow = dtstart.IsDate ? toUtc.UtcDateTime : ICalTimeZones.UtcToLocal(toUtc, seriesTz);
            // DATE and UTC series treat the local value as UTC directly; zoned series convert
            // through the zone, so the wall-clock time holds across DST changes.
            Func<DateTime, DateTimeOffset> asInstant = dtstart.IsDate || seriesTz == TimeZoneInfo.Utc
                ? l => new DateTimeOffset(DateTime.SpecifyKind(l, DateTimeKind.Unspecified), TimeSpan.Zero)
                : l => ICalTimeZones.LocalToUtc(l, seriesTz);

            foreach (var l in rule.Enumerate(dtstart.Value, seriesLocalNow, asInstant))
            {
                var occStart = asInstant(l);
                if (exset.Contains(occStart)) continue;
                if (dtstart.IsDate && exDatesDate.Contains(occStart.UtcDateTime.Date)) continue;
                // Occurrences that have an override are skipped here and added from the override
                // loop, so each instance appears once.
                if (overrideByRid.ContainsKey(occStart)) continue; // replaced by the override below
                var occEnd = occStart + duration;
                // zero-length occurrences: count the instant itself (`occEnd <= fromUtc` would
                // have culled a DURATION-PT0S series that anchors exactly at the range start)
                if (occEnd <= fromUtc && !(duration == TimeSpan.Zero && occStart >= fromUtc)) continue;
                // This runs after the EXDATE and override checks and relies on Enumerate yielding
                // ascending starts; the first start at or past toUtc ends the scan.
                if (occStart >= toUtc) break;
                list.Add(new EventOccurrence(occStart, occEnd, allDay, occStart, master, false));
                if (list.Count >= max) break;
            }
        }

        foreach (var (rid, ov) in overrideByRid)
        {
            // A cancelled override removes its instance, because the master occurrence with that
            // RECURRENCE-ID was already skipped.
            if (ov.GetText("STATUS").Equals("CANCELLED", StringComparison.OrdinalIgnoreCase)) continue; // deleted single instance
            var ovTimes = GetTimes(ov);
            if (ovTimes is null || ovTimes.Value.End <= fromUtc || ovTimes.Value.Start >= toUtc) continue;
            list.Add(new EventOccurrence(ovTimes.Value.Start, ovTimes.Value.End, ovTimes.Value.AllDay, rid, ov, true));
        }
        // Overrides are added after the capped series, so the list can exceed max before this
        // final sort and Take.
        return list.OrderBy(r => r.StartUtc).Take(max).ToList();
    }

    /// <summary>Delete one occurrence from a series: EXDATE + drop any override for it.</summary>
    public void AddExDate(DateTimeOffset recurrenceIdUtc)
    {
        var master = Master ?? throw new InvalidOperationException("No VEVENT.");
        // The EXDATE uses the series' own value type and zone, so it matches the instances that
        // RRULE generates.
        var ex = OccurrenceValue(recurrenceIdUtc); // series tz: local wall time for zoned series (RFC §3.8.5.1)
        // Any override for the deleted instant is removed too; otherwise Expand would still show
        // it.
        Root.Children.RemoveAll(c => c.Name == "VEVENT" && c.Get("RECURRENCE-ID") is { } rid &&
            (ICalDateTime.FromProperty(rid) is { } value) && value.ToUtc(Zones) == recurrenceIdUtc);
        var prop = ex.ApplyTo(new ICalProperty("EXDATE", ""));
        // The new EXDATE goes just after the last existing EXDATE or RRULE to keep the recurrence
        // properties together; with neither, it is appended.
        var after = master.Properties.FindLastIndex(p => p.Name is "EXDATE" or "RRULE");
        master.Properties.Insert(after < 0 ? master.Properties.Count : after + 1, prop);
    }

    /// <summary>The override VEVENT covering the occurrence starting at <paramref name="recurrenceIdUtc"/>, if any.</summary>
    public ICalComponent? FindOverride(DateTimeOffset recurrenceIdUtc)
        => Overrides.FirstOrDefault(o => o.Get("RECURRENCE-ID") is { } rid &&
            ICalDateTime.FromProperty(rid) is { } value && value.ToUtc(Zones) == recurrenceIdUtc);

    /// <summary>The override covering the occurrence, creating it (from the series, RRULE removed,
    /// same duration) when absent.</summary>
    public ICalComponent GetOrCreateOverride(DateTimeOffset recurrenceIdUtc)
    {
        var existing = FindOverride(recurrenceIdUtc);
        if (existing is not null) return existing;
        var master = Master ?? throw new InvalidOperationException("No VEVENT.");
        var ov = master.Clone();
        ov.Remove("RRULE");
        ov.Remove("RDATE");
        ov.Remove("EXDATE");
        // The override is copied from the master, so series-only properties and the invite nonce
        // are stripped from the copy.
        ov.Remove(InviteNonceProperty);
        var (_, _, allDay) = GetTimes(master)!.Value;
        var duration = GetTimes(master)!.Value.End - GetTimes(master)!.Value.Start;
        SetTimes(ov, recurrenceIdUtc, recurrenceIdUtc + duration, allDay, GetTzId(master));
        // RECURRENCE-ID must join the series on type (DATE vs DATE-TIME) AND tz reference.
        var ridProp = OccurrenceValue(recurrenceIdUtc).ApplyTo(new ICalProperty("RECURRENCE-ID", ""));
        var dtstartAt = ov.Properties.FindIndex(p => p.Name == "DTSTART");
        // RECURRENCE-ID goes right before DTSTART, or first when the copy has no DTSTART.
        ov.Properties.Insert(dtstartAt < 0 ? 0 : dtstartAt, ridProp);
        Root.Children.Add(ov);
        return ov;
    }

    /// <summary>Split a series before <paramref name="occurrenceUtc"/> (future-only edit):
    /// truncate this series' RRULE with UNTIL (format per its start value type) and remove
    /// overrides at/after it.</summary>
    public void TruncateBefore(DateTimeOffset occurrenceUtc)
    {
        var master = Master ?? throw new InvalidOperationException("No VEVENT.");
        var rule = RecurrenceRule.Parse(master.Get("RRULE")?.Value);
        if (rule is null) return;
        var dtstart = GetStart(master)!.Value;
        // COUNT and UNTIL cannot both be set, so COUNT is cleared before UNTIL is set.
        rule.Count = null;
        // UNTIL is inclusive, so it is set one day (DATE series) or one second before the split
        // point to leave that occurrence out; e.g. a split at 10:00:00Z gives 09:59:59Z.
        rule.Until = dtstart.IsDate
            ? ICalDateTime.Date(occurrenceUtc.UtcDateTime.Date.AddDays(-1))
            : ICalDateTime.Utc(occurrenceUtc.AddSeconds(-1));
        master.Set("RRULE", rule.ToString());
        Root.Children.RemoveAll(c => c.Name == "VEVENT" && c.Get("RECURRENCE-ID") is { } rid &&
            (ICalDateTime.FromProperty(rid) is { } value) && value.ToUtc(Zones) >= occurrenceUtc);
    }

    /// <summary>Parse an RFC 5545 §3.3.6 DURATION into a TimeSpan (e.g. P1W, -PT15M).</summary>
    public static bool TryParseDuration(string v, out TimeSpan span)
    {
        span = TimeSpan.Zero;
        try
        {
            // A leading '+' is allowed by the DURATION grammar, but XmlConvert rejects it. Week
            // forms like P2W are parsed by hand before the XML duration parser is used.
            var text = v.Trim().TrimStart('+');
            var weeks = System.Text.RegularExpressions.Regex.Match(text, @"^(-?)P(\d+)W$");
            if (weeks.Success)
            {
                span = TimeSpan.FromDays(7d * long.Parse(weeks.Groups[2].Value));
                if (weeks.Groups[1].Length > 0) span = span.Negate();
                return true;
            }
            span = System.Xml.XmlConvert.ToTimeSpan(text);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or OverflowException) { return false; }
    }
}
