/*
 * Extension methods that read and write calendar-event properties on an ICalComponent, working
 * directly on its Properties list and its Children. Getters are lenient: they fill in defaults,
 * fall back to standard properties when vendor ones are missing, and reduce addresses to
 * lower-case email through EmailFromCalAddress. Setters write a normalised form back, usually
 * "mailto:" plus a lower-case address. Show-as is mirrored into TRANSP and
 * X-MICROSOFT-CDO-BUSYSTATUS. A Teams link is written both as an X-property and as a CONFERENCE
 * property. Reminders live as VALARM child components.
 */
namespace Evribex.Protocols.Calendar;

/// <summary>
/// Semantic access to VEVENT properties: organizer, attendees, show-as,
/// categories, attachments — including all Outlook/Exchange X-properties.
/// </summary>
public static class CalendarEventFields
{
    // ---- organizer ----

    public static (string Email, string Name)? GetOrganizer(this ICalComponent ev)
    {
        // The result is null both when ORGANIZER is missing and when its value is empty once
        // "mailto:" is stripped, so callers cannot tell those two cases apart.
        var p = ev.Get("ORGANIZER");
        if (p is null) return null;
        var email = EmailFromCalAddress(p.Value);
        return email.Length > 0 ? (email, p.GetParam("CN") ?? string.Empty) : null;
    }

    public static void SetOrganizer(this ICalComponent ev, string email, string name)
    {
        // A blank email removes the organizer even if a name is given, so the name is never stored
        // on its own.
        if (string.IsNullOrWhiteSpace(email)) { ev.Remove("ORGANIZER"); return; }
        ev.Set("ORGANIZER", "mailto:" + email.Trim().ToLowerInvariant())
            .SetParam("CN", string.IsNullOrWhiteSpace(name) ? null : name.Trim());
    }

    // ---- attendees ----

    public static List<CalendarAttendee> GetAttendees(this ICalComponent ev) =>
        [.. ev.GetAll("ATTENDEE")
            .Select(p => new CalendarAttendee(
                EmailFromCalAddress(p.Value),
                p.GetParam("CN") ?? string.Empty,
                (p.GetParam("PARTSTAT") ?? "NEEDS-ACTION").ToUpperInvariant(),
                (p.GetParam("ROLE") ?? "REQ-PARTICIPANT").ToUpperInvariant(),
                !string.Equals(p.GetParam("RSVP"), "FALSE", StringComparison.OrdinalIgnoreCase),
                (p.GetParam("CUTYPE") ?? "INDIVIDUAL").ToUpperInvariant()))
            .Where(a => a.Email.Contains('@'))];

    /// <summary>
    /// Replaces all attendees, preserving the existing properties (and thus
    /// all their parameters) of participants that remain in the list.
    /// </summary>
    public static void SetAttendees(
        this ICalComponent ev, IEnumerable<CalendarAttendee> attendees)
    {
        // Kept properties are keyed case-insensitively, so a change in address casing still reuses
        // the old property and its other parameters. When two existing attendees share an address,
        // the first one is kept.
        var existing = ev.GetAll("ATTENDEE")
            .GroupBy(p => EmailFromCalAddress(p.Value), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // This is the position of the first attendee, taken before removal. Properties ahead of it
        // stay where they are, so the new list goes into the same place. Example: [UID, ATTENDEE
        // a, ATTENDEE b, SUMMARY] gives 1; after removal [UID, SUMMARY] receives the attendees at
        // 1, 2 and so on.
        var insertAt = ev.Properties.FindIndex(p => p.Name == "ATTENDEE");
        ev.Remove("ATTENDEE");
        // With no earlier attendee, FindIndex returns -1 and the attendees are appended at the
        // end.
        if (insertAt < 0 || insertAt > ev.Properties.Count) insertAt = ev.Properties.Count;

        foreach (var a in attendees)
        {
            // Reusing the old property object keeps any parameters that the lines below do not
            // overwrite.
            var p = existing.TryGetValue(a.Email, out var kept)
                ? kept
                : new ICalProperty("ATTENDEE", string.Empty);
            // Even a reused property gets a rewritten value, so the address always ends up trimmed
            // and lower-case.
            p.Value = "mailto:" + a.Email.Trim().ToLowerInvariant();
            p.SetParam("CN", string.IsNullOrWhiteSpace(a.Name) ? null : a.Name.Trim());
            p.SetParam("ROLE", a.Role);
            p.SetParam("PARTSTAT", a.PartStat);
            p.SetParam("RSVP", a.Rsvp ? "TRUE" : "FALSE");

            // an existing CUTYPE is kept unless the attendee is a resource
            if (a.IsResource || p.GetParam("CUTYPE") is null)
                p.SetParam("CUTYPE", a.CuType.ToUpperInvariant());

            // The post-increment keeps attendees in the order the caller gave them, one after
            // another from the first slot.
            ev.Properties.Insert(insertAt++, p);
        }
    }

    /// <summary>
    /// Updates one participant's partstat (the free/busy state of a resource,
    /// or a personal acceptance). Returns false when the participant is unknown.
    /// </summary>
    public static bool SetPartStat(
        this ICalComponent ev, string email, string partStat, string? name = null)
    {
        // EmailFromCalAddress also lower-cases, so the equality test below ignores case and a
        // "mailto:" prefix. Only the first matching attendee is updated.
        var target = email.Trim().ToLowerInvariant();
        var p = ev.GetAll("ATTENDEE").FirstOrDefault(x =>
            EmailFromCalAddress(x.Value) == target);
        if (p is null) return false;

        p.SetParam("PARTSTAT", partStat.ToUpperInvariant());
        // Recording a reply clears the request for one, whatever it was before.
        p.SetParam("RSVP", "FALSE");
        // A name only fills in a missing CN; an existing display name is never overwritten.
        if (!string.IsNullOrWhiteSpace(name) && p.GetParam("CN") is null)
            p.SetParam("CN", name);
        return true;
    }

    // ---- show as ----

    /// <summary>The Outlook show-as value; falls back to the standard TRANSP/STATUS.</summary>
    public static EventShowAs GetShowAs(this ICalComponent ev)
    {
        // BUSYSTATUS takes precedence; INTENDEDSTATUS is read only when BUSYSTATUS is absent or
        // empty.
        var cdo = ev.GetText("X-MICROSOFT-CDO-BUSYSTATUS").ToUpperInvariant();
        if (cdo.Length == 0) cdo = ev.GetText("X-MICROSOFT-CDO-INTENDEDSTATUS").ToUpperInvariant();
        // Any code not listed, including an empty one, falls through to TRANSP and then STATUS.
        // Example: no CDO property and TRANSP:TRANSPARENT gives Free; an unknown code with nothing
        // else gives Busy.
        return cdo switch
        {
            "FREE" => EventShowAs.Free,
            "TENTATIVE" => EventShowAs.Tentative,
            "OOF" => EventShowAs.OutOfOffice,
            "WORKINGELSEWHERE" => EventShowAs.WorkingElsewhere,
            "BUSY" => EventShowAs.Busy,
            _ when ev.GetText("TRANSP").Equals("TRANSPARENT", StringComparison.OrdinalIgnoreCase)
                => EventShowAs.Free,
            _ when ev.GetText("STATUS").Equals("TENTATIVE", StringComparison.OrdinalIgnoreCase)
                => EventShowAs.Tentative,
            _ => EventShowAs.Busy,
        };
    }

    /// <summary>Sets show-as and keeps the standard TRANSP in step.</summary>
    public static void SetShowAs(this ICalComponent ev, EventShowAs showAs)
    {
        // Only Free becomes TRANSPARENT, so Tentative, OutOfOffice and WorkingElsewhere all block
        // time for clients that read only TRANSP.
        ev.Set("TRANSP", showAs == EventShowAs.Free ? "TRANSPARENT" : "OPAQUE");
        ev.Set("X-MICROSOFT-CDO-BUSYSTATUS", ShowAsCode(showAs));
    }

    /// <summary>
    /// These codes are exactly the ones GetShowAs recognises, so a set followed by a get returns
    /// the same value; any other enum value is written as BUSY.
    /// </summary>
    public static string ShowAsCode(EventShowAs s) => s switch
    {
        EventShowAs.Free => "FREE",
        EventShowAs.Tentative => "TENTATIVE",
        EventShowAs.OutOfOffice => "OOF",
        EventShowAs.WorkingElsewhere => "WORKINGELSEWHERE",
        _ => "BUSY",
    };

    /// <summary>
    /// The comparison is lenient: input is trimmed and lower-cased, and some aliases are accepted.
    /// ShowAsKey output such as "workingElsewhere" parses back to the same value. Null, blank or
    /// unknown text gives Busy.
    /// </summary>
    public static EventShowAs ParseShowAs(string? s) => (s ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "free" => EventShowAs.Free,
        "tentative" => EventShowAs.Tentative,
        "oof" or "outofoffice" or "away" => EventShowAs.OutOfOffice,
        "elsewhere" or "workingelsewhere" => EventShowAs.WorkingElsewhere,
        _ => EventShowAs.Busy,
    };

    /// <summary>Lower-case wire name used by the web API.</summary>
    public static string ShowAsKey(EventShowAs s) => s switch
    {
        EventShowAs.Free => "free",
        EventShowAs.Tentative => "tentative",
        EventShowAs.OutOfOffice => "oof",
        EventShowAs.WorkingElsewhere => "workingElsewhere",
        _ => "busy",
    };

    // ---- privacy ----

    public static bool IsPrivate(this ICalComponent ev)
    {
        // CONFIDENTIAL is treated as private as well, so SetPrivate(true) followed by IsPrivate is
        // true, but a CONFIDENTIAL event reads as private without ever holding PRIVATE.
        var cls = ev.GetText("CLASS").ToUpperInvariant();
        return cls is "PRIVATE" or "CONFIDENTIAL";
    }

    public static void SetPrivate(this ICalComponent ev, bool isPrivate)
    {
        // Clearing privacy writes PUBLIC only when a CLASS already exists; an event without CLASS
        // gets no new property.
        if (isPrivate) ev.Set("CLASS", "PRIVATE");
        else if (ev.Get("CLASS") is not null) ev.Set("CLASS", "PUBLIC");
    }

    // ---- categories ----

    public static List<string> GetCategories(this ICalComponent ev) =>
        [.. ev.GetAll("CATEGORIES")
            .SelectMany(p => ICalText.SplitList(p.Value))
            .Distinct(StringComparer.OrdinalIgnoreCase)];

    public static void SetCategories(this ICalComponent ev, IEnumerable<string> categories)
    {
        // Items are trimmed and empty ones dropped. Duplicates are removed ignoring case, keeping
        // the first spelling. At most 20 survive, in input order.
        var clean = categories
            .Select(c => c.Trim())
            .Where(c => c.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(20).ToList();

        if (clean.Count == 0) { ev.Remove("CATEGORIES"); return; }
        // Each category is escaped before the comma join, and the result is stored as a single
        // CATEGORIES value.
        ev.Set("CATEGORIES", string.Join(',', clean.Select(ICalText.Escape)));
    }

    // ---- sequence ----

    public static int GetSequence(this ICalComponent ev) =>
        int.TryParse(ev.GetText("SEQUENCE"), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var s) ? s : 0;

    /// <summary>
    /// The invariant culture keeps the number in plain digits, matching the invariant parse in
    /// GetSequence.
    /// </summary>
    public static void SetSequence(this ICalComponent ev, int seq) =>
        ev.Set("SEQUENCE", seq.ToString(System.Globalization.CultureInfo.InvariantCulture));

    // ---- attachments ----

    public static List<CalendarAttachment> GetAttachments(this ICalComponent ev) =>
        [.. ev.GetAll("ATTACH").Select(p =>
        {
            // The file name is taken from the first of three parameters that is present, with
            // "Anhang" as the default.
            var name = p.GetParam("FILENAME") ?? p.GetParam("X-FILENAME")
                       ?? p.GetParam("X-APPLE-FILENAME") ?? "Anhang";
            var contentType = p.GetParam("FMTTYPE") ?? "application/octet-stream";
            // A value counts as inline data if either marker is set. Anything else is kept as a
            // reference string in the fourth field, with no data.
            var binary = string.Equals(p.GetParam("VALUE"), "BINARY", StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.GetParam("ENCODING"), "BASE64", StringComparison.OrdinalIgnoreCase);
            if (!binary) return new CalendarAttachment(name, contentType, null, p.Value.Trim());
            try
            {
                return new CalendarAttachment(name, contentType,
                    Convert.FromBase64String(p.Value.Trim()), null);
            }
            catch (FormatException)
            {
                // Bad base64 yields an empty byte array instead of an exception, so the attachment
                // still appears in the list.
                return new CalendarAttachment(name, contentType, [], null);
            }
        })];

    /// <summary>Replaces inline (BASE64) attachments; URL-valued ones are kept.</summary>
    public static void SetInlineAttachments(
        this ICalComponent ev, IEnumerable<CalendarAttachment> files)
    {
        // The removal test matches the binary test in GetAttachments exactly, so every URL-valued
        // ATTACH stays untouched.
        ev.Properties.RemoveAll(p => p.Name == "ATTACH"
            && (string.Equals(p.GetParam("VALUE"), "BINARY", StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.GetParam("ENCODING"), "BASE64", StringComparison.OrdinalIgnoreCase)));

        // Entries without Data are skipped, so URL attachments passed back from GetAttachments are
        // not written a second time next to the ones kept above.
        foreach (var f in files.Where(f => f.Data is not null))
        {
            var p = new ICalProperty("ATTACH", Convert.ToBase64String(f.Data!));
            p.SetParam("FMTTYPE", f.ContentType);
            p.SetParam("ENCODING", "BASE64");
            p.SetParam("VALUE", "BINARY");
            p.SetParam("FILENAME", f.FileName);
            // The name goes into both parameters that GetAttachments reads first, so it
            // round-trips.
            p.SetParam("X-FILENAME", f.FileName);
            ev.Properties.Add(p);
        }
    }

    // ---- Microsoft Teams ----

    private static readonly string[] TeamsHosts = ["teams.microsoft.com", "teams.live.com"];

    /// <summary>The join link of an Outlook/Teams meeting, empty when none.</summary>
    public static string GetTeamsUrl(this ICalComponent ev)
    {
        // The X-property wins even if a CONFERENCE property holds a different Teams link.
        var skype = ev.GetText("X-MICROSOFT-SKYPETEAMSMEETINGURL");
        if (skype.Length > 0) return skype;
        // Only CONFERENCE values that pass IsTeamsJoinUrl count; other conference links are
        // ignored.
        return ev.GetAll("CONFERENCE").Select(p => p.Value.Trim())
            .FirstOrDefault(IsTeamsJoinUrl) ?? string.Empty;
    }

    public static bool IsTeamsJoinUrl(string? url) =>
        Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && TeamsHosts.Contains(uri.IdnHost.TrimEnd('.'), StringComparer.OrdinalIgnoreCase);

    public static void SetTeams(this ICalComponent ev, string joinUrl, string? meetingId)
    {
        // Removing the old Teams CONFERENCE first keeps repeated calls from adding duplicates;
        // non-Teams conference entries survive.
        ev.Properties.RemoveAll(p => p.Name == "CONFERENCE" && IsTeamsJoinUrl(p.Value));
        if (string.IsNullOrWhiteSpace(joinUrl))
        {
            // A blank URL clears all three Teams X-properties, and the CONFERENCE entry has
            // already been removed above.
            ev.Remove("X-MICROSOFT-SKYPETEAMSMEETINGURL");
            ev.Remove("X-EVRIBEX-TEAMS-MEETING-ID");
            ev.Remove("X-MICROSOFT-ONLINEMEETINGCONFLINK");
            return;
        }
        var url = joinUrl.Trim();
        ev.Set("X-MICROSOFT-SKYPETEAMSMEETINGURL", url);
        // A blank meeting id leaves any earlier X-EVRIBEX-TEAMS-MEETING-ID in place.
        if (!string.IsNullOrWhiteSpace(meetingId)) ev.Set("X-EVRIBEX-TEAMS-MEETING-ID", meetingId.Trim());

        var conf = new ICalProperty("CONFERENCE", url);
        conf.SetParam("VALUE", "URI");
        conf.SetParam("FEATURE", "AUDIO,VIDEO");
        conf.SetParam("LABEL", "Microsoft Teams");
        // The new CONFERENCE is appended at the end of the properties.
        ev.Properties.Add(conf);
    }

    // ---- reminders ----

    /// <summary>Minutes before start of the first display-alarm reminder, 0 = at start time, absent = none.</summary>
    public static int? GetReminderMinutes(this ICalComponent ev)
    {
        // Alarms are tried in child order; the first usable one decides the result.
        foreach (var alarm in ev.Children.Where(c => c.Name == "VALARM"))
        {
            var trigger = alarm.Get("TRIGGER");
            if (trigger is null) continue;
            // Absolute date-time triggers and triggers related to the end are skipped, because
            // neither gives an offset from the start.
            if (string.Equals(trigger.GetParam("VALUE"), "DATE-TIME", StringComparison.OrdinalIgnoreCase)) continue;
            if (string.Equals(trigger.GetParam("RELATED"), "END", StringComparison.OrdinalIgnoreCase)) continue;
            var spec = trigger.Value.Trim();
            // The sign is read here and stripped before parsing, because the duration parser
            // receives only the unsigned part.
            var negative = spec.StartsWith('-');
            if (CalendarObject.TryParseDuration(spec.TrimStart('-', '+'), out var d))
            {
                var minutes = (int)Math.Round(d.TotalMinutes);
                // A leading minus means before the start, which gives positive minutes. Example:
                // "-PT15M" gives 15, while "PT5M", after the start, gives -5.
                return negative ? minutes : -minutes;
            }
        }
        return null;
    }

    /// <summary>Replaces every reminder with one display alarm <paramref name="minutesBefore"/> before start (null = remove).</summary>
    public static void SetReminderMinutes(this ICalComponent ev, int? minutesBefore, string? description)
    {
        // Every VALARM is removed, whatever its ACTION, before the single new one is added.
        ev.Children.RemoveAll(c => c.Name == "VALARM");
        // Null or a negative value leaves the event with no alarm at all.
        if (minutesBefore is null or < 0) return;
        var alarm = new ICalComponent("VALARM");
        alarm.Set("ACTION", "DISPLAY");
        alarm.SetText("DESCRIPTION", string.IsNullOrWhiteSpace(description) ? "Erinnerung" : description!);
        // XmlConvert writes an xsd:duration. For example, 15 gives "-PT15M" and 1440 gives "-P1D";
        // 0 is written as "PT0S" rather than a negated zero.
        alarm.Set("TRIGGER", minutesBefore == 0 ? "PT0S" : "-" + System.Xml.XmlConvert.ToString(TimeSpan.FromMinutes(minutesBefore.Value)));
        ev.Children.Add(alarm);
    }

    // ---- the Teams meeting block inside the description ----

    /// <summary>The separator Outlook puts between a Teams invitation and its URL.</summary>
    public const string TeamsBlockMarker =
        "________________________________________________________________________________";

    /// <summary>Removes a trailing Teams invitation block from a description.</summary>
    public static string StripTeamsBlock(string description)
    {
        // Everything from the first marker onward is cut, including any text after a closing
        // marker, and trailing whitespace is trimmed.
        var i = description.IndexOf(TeamsBlockMarker, StringComparison.Ordinal);
        return i >= 0 ? description[..i].TrimEnd() : description;
    }

    /// <summary>A description with (optionally) the Outlook Teams block appended.</summary>
    public static string WithTeamsBlock(string description, string? teamsBlock)
    {
        // Stripping first keeps repeated calls from stacking blocks. Example: "Agenda" plus block
        // "Join" gives "Agenda\n\n" + marker + "\nJoin\n" + marker. An empty body gets no leading
        // blank lines.
        var body = StripTeamsBlock(description);
        return string.IsNullOrWhiteSpace(teamsBlock)
            ? body
            : (body.Length > 0 ? body + "\n\n" : string.Empty)
              + TeamsBlockMarker + "\n" + teamsBlock.Trim() + "\n" + TeamsBlockMarker;
    }

    /// <summary>
    /// The lower-case email address of a CAL-ADDRESS value, without the mailto: prefix.
    /// </summary>
    public static string EmailFromCalAddress(string value)
    {
        var v = value.Trim();
        // 7 is the length of "mailto:", and the prefix is matched ignoring case. Values without
        // the prefix are only trimmed and lower-cased, and GetAttendees drops those without '@'.
        if (v.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) v = v[7..];
        return v.Trim().ToLowerInvariant();
    }
}

/// <summary>An attendee (or resource) of a calendar event, with its RSVP/booking state.</summary>
public sealed record CalendarAttendee(
    string Email,
    string Name = "",
    string PartStat = "NEEDS-ACTION",
    string Role = "REQ-PARTICIPANT",
    bool Rsvp = true,
    string CuType = "INDIVIDUAL")
{
    /// <summary>True when the role marks an optional participant.</summary>
    public bool IsOptional =>
        Role.Equals("OPT-PARTICIPANT", StringComparison.OrdinalIgnoreCase)
        || Role.Equals("NON-PARTICIPANT", StringComparison.OrdinalIgnoreCase);

    /// <summary>True for resources (rooms, equipment) as opposed to people.</summary>
    public bool IsResource => CuType.Equals("ROOM", StringComparison.OrdinalIgnoreCase)
                           || CuType.Equals("RESOURCE", StringComparison.OrdinalIgnoreCase);
}

/// <summary>One (possibly recurring) occurrence of an event within a time window.</summary>
public sealed record EventOccurrence(
    DateTimeOffset StartUtc,
    DateTimeOffset EndUtc,
    bool AllDay,
    DateTimeOffset? RecurrenceIdUtc,
    ICalComponent Component,
    bool IsException);
