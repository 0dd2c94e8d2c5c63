// JSCalendar (RFC 8984) <-> VEVENT mapping for JMAP CalendarEvent (RFC 9671).

using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evribex.Protocols.Calendar;

namespace Evribex.Protocols.Jmap;

/// <summary>
/// Converts between JMAP CalendarEvent objects (JSCalendar, RFC 8984) and
/// iCalendar VEVENTs.
///
/// - All times are LocalDateTime strings, zone in a sibling <c>timeZone</c>;
///   UTC DTSTART is expressed as timeZone "Etc/UTC", floating times have none.
/// - Unmapped JSCalendar keys round-trip via one <c>JSPROP</c> property per key
///   whose value is the verbatim JSON and whose JSPTR parameter names the key.
/// - RRULE/EXRULE map to <c>recurrenceRules</c>/<c>excludedRecurrenceRules</c>.
///   EXDATE becomes an <c>excluded</c> override, RDATE an empty override, and
///   modified instances become sparse patches relative to the master
///   (<see cref="InstanceOf"/> builds the virtual expanded instance).
/// - Alarms map to JSCalendar <c>alerts</c> with OffsetTrigger/AbsoluteTrigger.
/// - Organizer and attendees map to Participants; keywords are sets -> map&lt;true&gt;.
/// </summary>
public static class JsCalendarMapper
{
    /// <summary>
    /// Shape of every LocalDateTime this mapper writes: start, until and the recurrence override
    /// keys. It has no offset and no fraction, so a key built by LocalKey or UtcToKey matches an
    /// override key string exactly. TryParseLocal also accepts up to seven fractional digits on
    /// input.
    /// </summary>
    public const string LocalFormat = "yyyy-MM-dd'T'HH:mm:ss";

    /// <summary>
    /// Checked first in FromJsEvent. A recurrenceOverrides object with more members is rejected as
    /// a whole before any component is built.
    /// </summary>
    public const int MaxRecurrenceOverrides = 1000;
    /// <summary>
    /// Applies to the master's links and, separately, to the links of each override. Any one of
    /// them over the limit rejects the event.
    /// </summary>
    public const int MaxLinks = 100;

    /// <summary>Accounted Blob/upload ∪ data: bytes per CalendarEvent/set.</summary>
    public const long MaxInlineAttachmentBytes = 12 * 1024 * 1024;
    /// <summary>
    /// Message for the shared budget below. The budget spans the master and every override of one
    /// call, so an attachment inherited by several overrides is counted once per override.
    /// </summary>
    private const string AttachmentsTooLarge =
        "The attachments of this event exceed 12 MB (overrides repeat the attachments they inherit).";

    /// <summary>
    /// One instance is created per FromJsEvent call and handed to each of its WriteEvent calls, so
    /// the master and all override components draw on the same cap.
    /// </summary>
    private sealed class AttachmentBudget
    {
        /// <summary>
        /// Running byte total. Resolved blobs count at their real length, data: URIs at an estimate
        /// taken from the base64 text.
        /// </summary>
        public long Used;
        public bool TryAdd(long bytes)
        {
            // The bytes are added before the check, so the call that crosses the cap returns false
            // and the caller aborts the whole conversion. For example, 10 MiB used plus a 3 MiB
            // blob gives 13 MiB, which is above the 12 MiB cap.
            Used += bytes;
            return Used <= MaxInlineAttachmentBytes;
        }
    }

    // --- VEVENT -> JSCalendar ---------------------------------------------

    public static JsonObject? ToJsEvent(CalendarObject cal, Func<byte[], string>? blobIdOf = null)
    {
        // Without a master component or a start value it can read, there is nothing to map, so the
        // method returns null rather than a partial object.
        ICalComponent? ev = cal.Master;
        if (ev is null || cal.GetStart(ev) is not { } dtstart)
            return null;

        // Only the mapped keys of the master. JSPROP keys are merged in later, once into the diff
        // base and once into the returned object.
        var obj = EventToJs(cal, ev, blobIdOf);

        // VCALENDAR.PRODID travels with the envelope.
        var prodId = cal.Root.GetText("PRODID");
        // Only the top-level object carries prodId. Strip removes it again, so it does not feed
        // the override diffs.
        if (!string.IsNullOrEmpty(prodId))
            obj["prodId"] = prodId;

        // Keys are LocalKey strings in the master's own representation. EXDATE, RDATE and
        // RECURRENCE-ID values given in other zones therefore land on the same key for the same
        // instant.
        var overrides = new JsonObject();

        // One EXDATE property can list several values, and each becomes its own excluded marker.
        foreach (var p in ev.GetAll("EXDATE"))
        {
            foreach (var d in ICalDateTime.ListFromProperty(p))
                overrides[LocalKey(cal, dtstart, d)] = new JsonObject { ["excluded"] = true };
        }

        foreach (var p in ev.GetAll("RDATE"))
        {
            // Period-valued RDATEs are skipped here and produce no override entry.
            if (string.Equals(p.GetParam("VALUE"), "PERIOD", StringComparison.OrdinalIgnoreCase))
                continue;
            foreach (var d in ICalDateTime.ListFromProperty(p))
            {
                string key = LocalKey(cal, dtstart, d);
                // An instant already marked excluded by an EXDATE keeps that marker. The empty
                // marker is added only for keys not yet present.
                if (!overrides.ContainsKey(key))
                    // Sparse marker so reverse mapping can re-add exactly this instance as RDATE.
                    overrides[key] = new JsonObject();
            }
        }

        // Overridden instances become sparse patches against the master,
        // ignoring the envelope keys.
        var masterJsStripped = Strip(obj);
        // The diff base gets the master's JSPROP keys just as each child gets its own in the next
        // steps, so both sides of every diff carry the same kind of keys.
        ApplyJsProps(ev, masterJsStripped);

        foreach (var child in cal.Overrides)
        {
            // A child whose RECURRENCE-ID is missing or can't be parsed is skipped and leaves no
            // entry in the result.
            if (child.Get("RECURRENCE-ID") is not { } rid || ICalDateTime.FromProperty(rid) is not { } recurrenceValue)
                continue;
            string key = LocalKey(cal, dtstart, recurrenceValue);
            // The child is mapped exactly like the master and stripped of the ignored keys, so
            // uid, timestamps and envelope keys are not compared.
            var childJs = Strip(EventToJs(cal, child, blobIdOf));
            ApplyJsProps(child, childJs);
            // Written after the EXDATE and RDATE passes, a child's patch replaces any marker
            // stored under the same key.
            overrides[key] = JmapJson.Diff(masterJsStripped, childJs, OverrideIgnore);
        }

        // The key is left out when there is nothing to report, so a plain single event carries no
        // recurrenceOverrides.
        if (overrides.Count > 0)
            obj["recurrenceOverrides"] = overrides;

        // Applied last, so a stored JSPROP restores its key on the returned object and wins over
        // any mapped value of the same name.
        ApplyJsProps(ev, obj);

        return obj;
    }

    private static JsonObject Strip(JsonObject js)
    {
        // Works on a deep clone, so removing the ignored keys leaves the caller's object
        // untouched.
        var clone = js.DeepClone().AsObject();
        foreach (string child in OverrideIgnore)
            clone.Remove(child);
        return clone;
    }

    /// <summary>Restores unmapped keys wholesale from JSPROP properties (lossless, nested values included).</summary>
    private static void ApplyJsProps(ICalComponent ev, JsonObject js)
    {
        foreach (var p in ev.GetAll("JSPROP"))
        {
            // The JSPTR parameter holds a JSON pointer. Leading slashes are dropped, so "/foo"
            // names the top-level key "foo".
            string key = (p.GetParam("JSPTR") ?? string.Empty).TrimStart('/');
            // A pointer left empty, or one still holding a slash such as "/a/b", addresses a
            // nested member and is not restored.
            if (key.Length == 0 || key.Contains('/'))
                continue; // only top-level keys are restored
            // The value is iCalendar TEXT-unescaped before parsing. A value that is not valid JSON
            // is dropped, and the key stays absent.
            try { js[key] = JsonNode.Parse(ICalText.Unescape(p.Value)); } catch (JsonException) { }
        }
    }

    private static JsonObject EventToJs(CalendarObject cal, ICalComponent ev, Func<byte[], string>? blobIdOf)
    {
        // Builds the mapped keys of a single component and serves the master and each override
        // child alike. A component without UID takes the calendar object's UID.
        var obj = new JsonObject
        {
            ["@type"] = "Event",
            ["uid"] = ev.GetText("UID").Length > 0 ? ev.GetText("UID") : cal.Uid,
        };

        string? summary = ev.GetText("SUMMARY");
        if (!string.IsNullOrEmpty(summary)) obj["title"] = summary;
        string? description = ev.GetText("DESCRIPTION");
        if (!string.IsNullOrEmpty(description)) obj["description"] = description;

        // Creation and change times are reduced to UTC. updated prefers LAST-MODIFIED and falls
        // back to DTSTAMP.
        if (Stamp(ev.Get("CREATED")) is { } created)
            obj["created"] = JmapJson.Utc(created);
        if ((Stamp(ev.Get("LAST-MODIFIED")) ?? Stamp(ev.Get("DTSTAMP"))) is { } modified)
            obj["updated"] = JmapJson.Utc(modified);

        // Zero is the JSCalendar default and is left out.
        int sequence = CalendarEventFields.GetSequence(ev);
        if (sequence > 0)
            obj["sequence"] = sequence;

        // The start comes from the calendar object's resolver. With no start, the start, timeZone
        // and duration keys are all absent.
        ICalDateTime? startValue = cal.GetStart(ev);
        if (startValue is { } start)
        {
            // A DATE start becomes midnight of that day, with showWithoutTime set and no timeZone
            // key.
            if (start.IsDate)
            {
                obj["start"] = start.Value.Date.ToString(LocalFormat, CultureInfo.InvariantCulture);
                obj["showWithoutTime"] = true;
            }
            else if (start.IsUtc)
            {
                // A UTC start keeps its clock time and is tagged Etc/UTC.
                obj["start"] = start.Value.ToString(LocalFormat, CultureInfo.InvariantCulture);
                obj["timeZone"] = "Etc/UTC";
            }
            else
            {
                // IanaOf translates a TZID to an IANA name. A start with no TZID is floating and
                // gets an explicit JSON null timeZone.
                obj["start"] = start.Value.ToString(LocalFormat, CultureInfo.InvariantCulture);
                obj["timeZone"] = start.TzId is null ? (string?)null : IanaOf(start.TzId, cal);
            }

            // Duration comes from DTEND first, then DURATION, then the one-day default for dates;
            // otherwise it stays zero.
            TimeSpan duration = TimeSpan.Zero;
            if (ICalDateTime.FromProperty(ev.Get("DTEND")) is { } end)
            {
                // Dates subtract calendar days, and same-zone values subtract wall clocks. Mixed
                // zones go through UTC: a 09:00 start in a zone at +02:00 (07:00Z) and a UTC end
                // of 10:00Z give three hours.
                if (start.IsDate)
                    duration = end.Value.Date - start.Value.Date;
                else if (end.IsUtc == start.IsUtc && string.Equals(end.TzId, start.TzId, StringComparison.OrdinalIgnoreCase))
                    duration = end.Value - start.Value;
                else
                    duration = end.ToUtc(cal.Zones) - start.ToUtc(cal.Zones);
            }
            else if (ev.Get("DURATION") is { } dur && CalendarObject.TryParseDuration(dur.Value, out var span))
                duration = span;
            else if (start.IsDate)
                duration = TimeSpan.FromDays(1); // RFC 5545 §3.6.1: DATE with no end is one day

            // A DTEND before the start would give a negative span, so it is clamped to zero. Zero
            // is then omitted, because PT0S is the JSCalendar default.
            if (duration < TimeSpan.Zero)
                duration = TimeSpan.Zero;

            if (duration != TimeSpan.Zero)
                obj["duration"] = FormatDuration(duration);
        }

        // STATUS is matched case-insensitively, and any other value adds no status key.
        string status = ev.GetText("STATUS").ToUpperInvariant();
        switch (status)
        {
            case "CANCELLED": obj["status"] = "cancelled"; break;
            case "TENTATIVE": obj["status"] = "tentative"; break;
            case "CONFIRMED": obj["status"] = "confirmed"; break;
        }

        // Only free is written, since busy is the JSCalendar default.
        if (CalendarEventFields.GetShowAs(ev) == EventShowAs.Free)
            obj["freeBusyStatus"] = "free";

        // PUBLIC and unknown classes add nothing, and CONFIDENTIAL maps to secret.
        string cls = ev.GetText("CLASS").ToUpperInvariant();
        switch (cls)
        {
            case "PRIVATE": obj["privacy"] = "private"; break;
            case "CONFIDENTIAL": obj["privacy"] = "secret"; break;
        }

        // Only 1 to 9 are kept. 0, which iCalendar uses for undefined, is dropped along with
        // out-of-range and non-numeric text.
        if (int.TryParse(ev.GetText("PRIORITY"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int priority)
            && priority > 0 && priority <= 9)
            obj["priority"] = priority;

        string? color = ev.GetText("COLOR");
        if (!string.IsNullOrEmpty(color))
            obj["color"] = color;

        // Each category string becomes a keyword key with the value true.
        if (CalendarEventFields.GetCategories(ev) is { Count: > 0 } categories)
        {
            var keywords = new JsonObject();
            foreach (string category in categories)
                keywords[category] = true;
            obj["keywords"] = keywords;
        }

        // A LOCATION text becomes one Location under the fixed key loc1. The reverse mapping joins
        // all location names with "; ".
        if (!string.IsNullOrEmpty(ev.GetText("LOCATION")))
            obj["locations"] = new JsonObject
            {
                ["loc1"] = new JsonObject
                {
                    ["@type"] = "Location",
                    ["name"] = ev.GetText("LOCATION"),
                },
            };

        var virtualLocations = new JsonObject();
        int vIndex = 0;
        // Each CONFERENCE becomes a VirtualLocation keyed v1, v2, ... in property order. The
        // pre-increment makes the keys start at 1.
        foreach (var p in ev.GetAll("CONFERENCE"))
        {
            var vl = new JsonObject { ["@type"] = "VirtualLocation", ["uri"] = p.Value.Trim() };
            if (p.GetParam("LABEL") is { Length: > 0 } label)
                vl["name"] = label;
            if (p.GetParam("FEATURE") is { Length: > 0 } feature)
            {
                var features = new JsonObject();
                // FEATURE is a comma list turned into a lowercase set: "AUDIO, VIDEO" gives
                // {"audio": true, "video": true}.
                foreach (string f in feature.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    features[f.ToLowerInvariant()] = true;
                vl["features"] = features;
            }
            virtualLocations[$"v{++vIndex}"] = vl;
        }

        // Teams meeting URL surfaces as an extra virtual location unless already listed.
        string teams = ev.GetText("X-MICROSOFT-SKYPETEAMSMEETINGURL");
        // The extension meeting URL is added under a fixed name only when no CONFERENCE already
        // has the identical uri. The comparison is exact, so a case difference counts as a
        // different uri.
        if (teams.Length > 0
            && !virtualLocations.Select(kv => kv.Value?["uri"]?.GetValue<string>()).Contains(teams))
            virtualLocations[$"v{++vIndex}"] = new JsonObject
            {
                ["@type"] = "VirtualLocation", ["uri"] = teams, ["name"] = "Microsoft Teams",
            };

        if (virtualLocations.Count > 0)
            obj["virtualLocations"] = virtualLocations;

        var links = new JsonObject();
        // A component URL becomes the link keyed url. WriteEvent puts the href of a non-enclosure
        // link back into URL.
        if (!string.IsNullOrEmpty(ev.GetText("URL")))
            links["url"] = new JsonObject { ["@type"] = "Link", ["href"] = ev.GetText("URL") };

        // Attachments are keyed att1, att2, ... in the order the attachment helper returns them.
        int attachmentIndex = 0;
        foreach (var a in CalendarEventFields.GetAttachments(ev))
        {
            var link = new JsonObject
            {
                ["@type"] = "Link",
                ["rel"] = "enclosure",
                ["title"] = a.FileName,
                ["contentType"] = a.ContentType,
            };
            // Inline data becomes a blob id when a blob callback is given, and a base64 data: URI
            // otherwise. In both cases size is the byte count; a URL attachment gets neither size
            // nor blobId.
            if (a.Data is not null)
            {
                // Blob id when available, otherwise an RFC 2397 data: URI.
                if (blobIdOf is not null)
                    link["blobId"] = blobIdOf(a.Data);
                else
                    link["href"] = "data:" + a.ContentType + ";base64," + Convert.ToBase64String(a.Data);
                link["size"] = a.Data.LongLength;
            }
            else
                // External attachment URL.
                link["href"] = a.Url;
            links[$"att{++attachmentIndex}"] = link;
        }
        if (links.Count > 0)
            obj["links"] = links;

        // The RRULE becomes a one-element recurrenceRules array. A rule without FREQ is not
        // written.
        if (ev.Get("RRULE") is { } rr)
        {
            var rule = RRuleToJs(rr.Value, cal, startValue);
            if (rule is not null)
                obj["recurrenceRules"] = new JsonArray(rule);
        }

        // Every EXRULE is converted, and those without FREQ are dropped from the list.
        var excludedRules = ev.GetAll("EXRULE")
            .Select(p => RRuleToJs(p.Value, cal, startValue))
            .Where(x => x is not null)
            .ToList();
        if (excludedRules.Count > 0)
            obj["excludedRecurrenceRules"] = new JsonArray(excludedRules.Select(x => (JsonNode)x!).ToArray());

        var alerts = new JsonObject();
        int alertIndex = 0;
        // Alarms without TRIGGER are skipped and use no positional index.
        foreach (var alarm in ev.Children.Where(c => c.Name == "VALARM"))
        {
            if (alarm.Get("TRIGGER") is not { } trg)
                continue;

            JsonObject trigger;
            // A DATE-TIME trigger becomes an AbsoluteTrigger in UTC. One that can't be parsed
            // drops the whole alarm.
            if (string.Equals(trg.GetParam("VALUE"), "DATE-TIME", StringComparison.OrdinalIgnoreCase))
            {
                if (ICalDateTime.FromProperty(trg) is not { } when)
                    continue;
                trigger = new JsonObject { ["@type"] = "AbsoluteTrigger", ["when"] = JmapJson.Utc(when.ToUtc(cal.Zones)) };
            }
            else
            {
                // The sign is removed before parsing and put back after formatting, but only for a
                // non-zero span. "-PT15M" stays "-PT15M", "-PT0S" becomes "PT0S" and "+PT5M"
                // becomes "PT5M".
                string offset = trg.Value.Trim();
                bool minus = offset.StartsWith('-');
                if (!CalendarObject.TryParseDuration(offset.TrimStart('-', '+'), out var d)) continue;
                trigger = new JsonObject
                {
                    ["@type"] = "OffsetTrigger",
                    ["offset"] = (minus && d != TimeSpan.Zero ? "-" : "") + FormatDuration(d),
                };
                // relativeTo is written only for RELATED=END, because start is the JSCalendar
                // default.
                if (string.Equals(trg.GetParam("RELATED"), "END", StringComparison.OrdinalIgnoreCase))
                    trigger["relativeTo"] = "end";
            }

            // Only EMAIL keeps its meaning; any other ACTION value maps to display.
            var entry = new JsonObject
            {
                ["@type"] = "Alert",
                ["trigger"] = trigger,
                ["action"] = alarm.GetText("ACTION").Equals("EMAIL", StringComparison.OrdinalIgnoreCase) ? "email" : "display",
            };
            if (Stamp(alarm.Get("ACKNOWLEDGED")) is { } acknowledged)
                entry["acknowledged"] = JmapJson.Utc(acknowledged);

            // Key preference: the stored alert id, then the alarm UID, else a positional key.
            string? alarmId = alarm.GetText("X-WR-ALARMUID");
            // The X-WR-ALARMUID that WriteEvent stores with the alert key comes first, so keys
            // survive a round trip. Next comes the alarm UID, and only then a positional key.
            // SafeKey limits both ids to key-safe characters.
            string key = !string.IsNullOrEmpty(alarmId)
                ? SafeKey(alarmId)
                : alarm.GetText("UID") is { Length: > 0 } alarmUid
                    ? SafeKey(alarmUid)
                    : $"alert{alertIndex + 1}";
            // The counter advances for every mapped alarm, including those with ids, so a
            // positional key shows the alarm's place among mapped alarms, such as alert3 for the
            // third.
            alertIndex++;
            alerts[key] = entry;
        }
        if (alerts.Count > 0)
            obj["alerts"] = alerts;

        var participants = new JsonObject();

        // Read once so that each attendee can be compared with the organizer.
        var organizerAddress = CalendarEventFields.GetOrganizer(ev);
        foreach (var a in CalendarEventFields.GetAttendees(ev))
        {
            var roles = new JsonObject();
            // ROLE maps to the role set. CHAIR adds chair, OPT-PARTICIPANT adds optional,
            // NON-PARTICIPANT gives informational without attendee, and anything else gives a
            // plain attendee.
            switch (a.Role)
            {
                case "CHAIR":
                    roles["attendee"] = true;
                    roles["chair"] = true;
                    break;
                case "OPT-PARTICIPANT":
                    roles["attendee"] = true;
                    roles["optional"] = true;
                    break;
                case "NON-PARTICIPANT":
                    roles["informational"] = true;
                    break;
                default:
                    roles["attendee"] = true;
                    break;
            }
            // An attendee with the organizer's address, compared case-insensitively, also gets the
            // owner role. The organizer is then found under the same key below and not added
            // again.
            if (organizerAddress is { } org && org.Email.Equals(a.Email, StringComparison.OrdinalIgnoreCase))
                roles["owner"] = true;

            var participant = Participant(a.Email, a.Name);
            participant["roles"] = roles;
            // CUTYPE ROOM maps to kind location, and unknown or missing types become individual.
            participant["kind"] = a.CuType switch
            {
                "GROUP" => "group", "RESOURCE" => "resource", "ROOM" => "location",
                "UNKNOWN" => "unknown", _ => "individual",
            };
            // PARTSTAT is lowercased, so ACCEPTED becomes accepted.
            participant["participationStatus"] = a.PartStat.ToLowerInvariant();
            // expectReply is set only while a reply is still pending.
            if (a.Rsvp && a.PartStat == "NEEDS-ACTION")
                participant["expectReply"] = true;
            // Keys come from the normalized address. Two attendees whose addresses differ only in
            // case or surrounding spaces collapse into one entry, and the later one wins.
            participants[ParticipantKey(a.Email)] = participant;
        }

        // The organizer address feeds replyTo and organizerCalendarAddress. WriteEvent reads
        // replyTo first when mapping back.
        if (organizerAddress is { } organizer)
        {
            obj["replyTo"] = new JsonObject { ["imip"] = "mailto:" + organizer.Email };
            obj["organizerCalendarAddress"] = "mailto:" + organizer.Email;

            string orgKey = ParticipantKey(organizer.Email);
            // An organizer who is not also an attendee is added as an owner-only participant,
            // which WriteEvent does not turn into an ATTENDEE.
            if (participants[orgKey] is not JsonObject)
            {
                var entry = Participant(organizer.Email, organizer.Name);
                entry["roles"] = new JsonObject { ["owner"] = true };
                participants[orgKey] = entry;
            }
        }

        if (participants.Count > 0)
            obj["participants"] = participants;

        return obj;
    }

    /// <summary>Stable participant key derived from email (JMAP only requires ASCII key characters).</summary>
    public static string ParticipantKey(string email) =>
        JmapJson.StableHash("p:" + email.Trim().ToLowerInvariant())[..12];

    private static JsonObject Participant(string email, string name)
    {
        // The name is omitted when blank. The address is written in three forms, which AddressOf
        // reads back in the order email, sendTo.imip, calendarAddress.
        var participant = new JsonObject { ["@type"] = "Participant" };
        if (!string.IsNullOrWhiteSpace(name))
            participant["name"] = name;
        participant["email"] = email;
        participant["calendarAddress"] = "mailto:" + email;
        participant["sendTo"] = new JsonObject { ["imip"] = "mailto:" + email };
        return participant;
    }

    private static string SafeKey(string s)
    {
        // Keeps ASCII letters, digits, '-' and '_', so "alarm.1" becomes "alarm1". An id that
        // keeps nothing, or more than 64 characters, falls back to a 12-character hash of the
        // original id.
        var cleaned = new string(s.Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_').ToArray());
        return cleaned.Length is > 0 and <= 64 ? cleaned : JmapJson.StableHash(s)[..12];
    }

    private static DateTimeOffset? Stamp(ICalProperty? p) =>
        ICalDateTime.FromProperty(p) is { } dt ? dt.ToUtc(_ => TimeZoneInfo.Utc) : null;

    /// <summary>TZID (Windows or IANA) to the IANA name JSCalendar requires (RFC 8984 §1.4.9).</summary>
    public static string IanaOf(string tzid, CalendarObject cal)
    {
        // Resolution order: the UTC aliases, the platform's Windows-to-IANA table, a system zone
        // lookup, then the calendar's own zone resolver. A name that no step resolves is returned
        // unchanged.
        if (tzid.Equals("UTC", StringComparison.OrdinalIgnoreCase) || tzid.Equals("Etc/UTC", StringComparison.OrdinalIgnoreCase))
            return "Etc/UTC";
        // A Windows id such as "W. Europe Standard Time" maps straight to its IANA name.
        if (TimeZoneInfo.TryConvertWindowsIdToIanaId(tzid, out string? iana))
            return iana;
        // A system zone found under this id gives its IANA id, or its Windows id mapped through
        // the same table.
        if (TimeZoneInfo.TryFindSystemTimeZoneById(tzid, out var zone))
        {
            if (zone.HasIanaId)
                return zone.Id;
            if (TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out string? fromWin))
                return fromWin;
        }

        var resolved = cal.Zones(tzid);
        // A result identical to TimeZoneInfo.Utc is not taken as a match, so an unknown TZID is
        // not turned into Etc/UTC.
        if (!ReferenceEquals(resolved, TimeZoneInfo.Utc))
        {
            if (resolved.HasIanaId)
                return resolved.Id;
            if (TimeZoneInfo.TryConvertWindowsIdToIanaId(resolved.Id, out string? fromWin))
                return fromWin;
        }

        return tzid; // unresolvable; passed through unchanged
    }

    private static string LocalKey(CalendarObject cal, ICalDateTime masterStart, ICalDateTime value)
    {
        // The key follows the master's form, whatever form the value has. A date master keeps only
        // the date part, at midnight.
        if (masterStart.IsDate)
            return value.Value.Date.ToString(LocalFormat, CultureInfo.InvariantCulture);
        DateTimeOffset utc = value.ToUtc(cal.Zones);
        // A UTC master takes the value's UTC clock.
        if (masterStart.IsUtc)
            return utc.UtcDateTime.ToString(LocalFormat, CultureInfo.InvariantCulture);
        // A zoned master takes the wall time in the master's zone. With the zone at +01:00, an
        // EXDATE of 08:00Z gives a key ending T09:00:00.
        if (masterStart.TzId is { } tzid)
            return ICalTimeZones.UtcToLocal(utc, cal.Zones(tzid)).ToString(LocalFormat, CultureInfo.InvariantCulture);
        // For a floating master, a UTC value keeps its UTC clock and any other value keeps its own
        // clock.
        return (value.IsUtc ? utc.UtcDateTime : value.Value).ToString(LocalFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>Reverse of <see cref="LocalKey"/>: recurrenceId local string + master start -> UTC instant.</summary>
    public static DateTimeOffset? KeyToUtc(CalendarObject cal, string key)
    {
        // An unparseable key, or a calendar without a master start, yields null. FromJsEvent
        // reports that as an invalid recurrence id.
        if (!TryParseLocal(key, out var local))
            return null;
        if (cal.Master is not { } master || cal.GetStart(master) is not { } start)
            return null;
        // Date, UTC and floating masters read the key as a UTC clock.
        if (start.IsDate || start.IsUtc || start.TzId is null)
            return new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), TimeSpan.Zero);
        // A zoned master converts the key's wall time through the master's zone.
        return ICalTimeZones.LocalToUtc(local, cal.Zones(start.TzId));
    }

    /// <summary>UTC instant -> recurrenceId key in the representation the master uses (date or local time).</summary>
    public static string UtcToKey(CalendarObject cal, DateTimeOffset utc)
    {
        // Precondition: the calendar has a master with a start. Neither is checked for null here.
        var master = cal.Master!;
        var start = cal.GetStart(master)!.Value;
        // Uses the same three forms as LocalKey: the date at midnight, the UTC clock for UTC or
        // floating masters, or the wall time in the master's zone.
        if (start.IsDate)
            return utc.UtcDateTime.Date.ToString(LocalFormat, CultureInfo.InvariantCulture);
        if (start.IsUtc || start.TzId is null)
            return utc.UtcDateTime.ToString(LocalFormat, CultureInfo.InvariantCulture);
        return ICalTimeZones.UtcToLocal(utc, cal.Zones(start.TzId)).ToString(LocalFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Accepts whole seconds or up to seven fractional digits. Offsets and a trailing Z are not
    /// accepted, so "T10:00:00Z" fails.
    /// </summary>
    public static bool TryParseLocal(string? s, out DateTime value) =>
        DateTime.TryParseExact(s, LocalFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out value)
        || DateTime.TryParseExact(s, "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture, DateTimeStyles.None, out value);

    // --- durations ---------------------------------------------------------

    public static string FormatDuration(TimeSpan d)
    {
        // Built from the day, hour, minute and second parts. One day, two hours and thirty minutes
        // give "P1DT2H30M", and ninety seconds give "PT1M30S". Callers pass non-negative spans:
        // EventToJs clamps, and alert offsets carry their sign separately.
        if (d == TimeSpan.Zero) return "PT0S";
        var sb = new StringBuilder("P");
        if (d.Days > 0) sb.Append(d.Days).Append('D');
        if (d.Hours > 0 || d.Minutes > 0 || d.Seconds > 0)
        {
            sb.Append('T');
            if (d.Hours > 0) sb.Append(d.Hours).Append('H');
            if (d.Minutes > 0) sb.Append(d.Minutes).Append('M');
            if (d.Seconds > 0) sb.Append(d.Seconds).Append('S');
        }
        return sb.ToString();
    }

    /// <summary>Parses RFC 5545 durations including weeks; negative durations are rejected.</summary>
    public static bool TryParseJsDuration(string? s, out TimeSpan span)
    {
        span = TimeSpan.Zero;
        if (string.IsNullOrWhiteSpace(s)) return false;
        string t = s.Trim();
        // Weeks are read here: for "P2W", the text between the first and last character is "2",
        // giving 14 days. Blank input returns false with a zero span.
        if (t.EndsWith('W') && int.TryParse(t[1..^1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int w))
        {
            span = TimeSpan.FromDays(7 * w);
            return true;
        }
        // Other forms go to the calendar parser, and a negative result is refused.
        return CalendarObject.TryParseDuration(t, out span) && span >= TimeSpan.Zero;
    }

    // --- RecurrenceRule ----------------------------------------------------

    private static JsonObject? RRuleToJs(string value, CalendarObject cal, ICalDateTime? start)
    {
        // Splits "NAME=value" parts on ';'. Names are uppercased, and a repeated name keeps its
        // first value. "FREQ=WEEKLY;BYDAY=MO,WE" becomes FREQ → WEEKLY and BYDAY → "MO,WE".
        var parts = value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => p.Split('=', 2))
            .Where(p => p.Length == 2)
            .GroupBy(p => p[0].ToUpperInvariant())
            .ToDictionary(g => g.Key, g => g.First()[1]);

        // A rule without FREQ can't be expressed, so callers drop it.
        if (!parts.TryGetValue("FREQ", out string? freq))
            return null;

        // Numeric list helper: signed integers are kept and anything else is dropped, so "-1,15,x"
        // gives [-1, 15].
        JsonArray Ints(string v) => new(v.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => int.TryParse(x, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int i) ? (JsonNode)i : null!)
            .Where(z => z is not null).ToArray());

        var rule = new JsonObject
        {
            ["@type"] = "RecurrenceRule",
            ["frequency"] = freq.ToLowerInvariant(),
        };

        // Unknown rule parts are ignored. FREQ was already written above.
        foreach (var (key, val) in parts)
        {
            switch (key)
            {
                // INTERVAL 1 is the default and is left out.
                case "INTERVAL" when int.TryParse(val, out int interval) && interval > 1:
                    rule["interval"] = interval;
                    break;
                case "COUNT" when int.TryParse(val, out int count):
                    rule["count"] = count;
                    break;
                case "RSCALE":
                    rule["rscale"] = val.ToLowerInvariant();
                    break;
                case "SKIP":
                    rule["skip"] = val.ToLowerInvariant();
                    break;
                case "WKST":
                    rule["firstDayOfWeek"] = val.ToLowerInvariant();
                    break;
                case "BYMONTHDAY":
                    rule["byMonthDay"] = Ints(val);
                    break;
                case "BYYEARDAY":
                    rule["byYearDay"] = Ints(val);
                    break;
                case "BYWEEKNO":
                    rule["byWeekNo"] = Ints(val);
                    break;
                case "BYHOUR":
                    rule["byHour"] = Ints(val);
                    break;
                case "BYMINUTE":
                    rule["byMinute"] = Ints(val);
                    break;
                case "BYSECOND":
                    rule["bySecond"] = Ints(val);
                    break;
                case "BYSETPOS":
                    rule["bySetPosition"] = Ints(val);
                    break;
                case "BYMONTH":
                    // Months stay strings, uppercased, so values with a letter suffix are kept as
                    // text.
                    rule["byMonth"] = new JsonArray(val.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => (JsonNode)x.Trim().ToUpperInvariant()).ToArray());
                    break;
                case "BYDAY":
                    // The last two characters are the weekday, and any prefix is the ordinal.
                    // "-1FR" gives day fr with nthOfPeriod -1, and "MO" gives day mo alone.
                    // Entries shorter than two characters are dropped, and an ordinal of 0 is not
                    // written.
                    rule["byDay"] = new JsonArray(val.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(d => d.Length >= 2).Select(d =>
                    {
                        var o = new JsonObject
                        {
                            ["@type"] = "NDay",
                            ["day"] = d[^2..].ToLowerInvariant(),
                        };
                        // JSCalendar: "nthOfPeriod" (e.g. 2 in "2TH", -1 in "-1FR").
                        if (d.Length > 2 && int.TryParse(d[..^2], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int nth)
                            && nth != 0)
                            o["nthOfPeriod"] = nth;
                        return (JsonNode)o;
                    }).ToArray());
                    break;
                case "UNTIL":
                    // An eight-character UNTIL is a DATE value; a UTC UNTIL is shown in the master's zone.
                    if (ICalDateTime.Parse(val, val.Length == 8, null) is { } until)
                    {
                        DateTime u = until.Value;
                        // A master in a zone at +01:00 with UNTIL 22:59:59Z gives until T23:59:59.
                        // For date, UTC or floating masters, the parsed clock is written as is.
                        if (until.IsUtc && start is { IsDate: false, IsUtc: false, TzId: { } tz })
                            u = ICalTimeZones.UtcToLocal(until.ToUtc(cal.Zones), cal.Zones(tz));
                        rule["until"] = u.ToString(LocalFormat, CultureInfo.InvariantCulture);
                    }
                    break;
            }
        }

        return rule;
    }

    // --- JSCalendar -> VEVENT ----------------------------------------------

    /// <summary>
    /// Builds a calendar object from a JSCalendar event. When <paramref name="existing"/>
    /// is given, its calendar properties, time zones and the event properties this
    /// mapping does not manage are kept.
    /// </summary>
    public static CalendarObject? FromJsEvent(
        JsonObject js,
        CalendarObject? existing,
        Func<string, (byte[] Data, string ContentType)?> resolveBlob,
        out string? error,
        out string[]? invalidProperties)
    {
        // Returns null with error and invalidProperties set at the first failure; on success both
        // stay null. The checks run in order: override count, link counts, @type, uid and start
        // presence, then whatever WriteEvent and the recurrence steps validate.
        error = null;
        invalidProperties = null;
        // Size limits on overrides and links are checked up front.
        if (js["recurrenceOverrides"] is JsonObject recurrenceOverrides && recurrenceOverrides.Count > MaxRecurrenceOverrides)
        {
            error = $"At most {MaxRecurrenceOverrides} recurrence overrides.";
            invalidProperties = ["recurrenceOverrides"];
            return null;
        }
        // && binds tighter than ||, so this rejects the event when the master's links exceed the
        // limit or when any single override's links do.
        if (js["links"] is JsonObject linkObjects && linkObjects.Count > MaxLinks
            || (js["recurrenceOverrides"] as JsonObject ?? new JsonObject())
                .Any(kv => kv.Value?["links"] is JsonObject l && l.Count > MaxLinks))
        {
            error = $"At most {MaxLinks} links per event.";
            invalidProperties = ["links"];
            return null;
        }
        var attachmentBudget = new AttachmentBudget();

        // A missing @type is accepted; only a different value is rejected.
        if (JmapJson.Str(js, "@type") is { } type && type != "Event")
        {
            error = "Only Event objects are supported.";
            invalidProperties = ["@type"];
            return null;
        }

        if (JmapJson.Str(js, "uid") is not { } uid || string.IsNullOrWhiteSpace(uid))
        {
            error = "uid is required.";
            invalidProperties = ["uid"];
            return null;
        }

        // Only presence is checked here. WriteEvent rejects a start that isn't a LocalDateTime.
        if (JmapJson.Str(js, "start") is null)
        {
            error = "start is required.";
            invalidProperties = ["start"];
            return null;
        }

        // A new calendar object is built, and content from existing is copied in through Clone.
        var cal = CalendarObject.Create("-//garnonia GmbH//evribex Calendar 1.3//DE");

        if (existing is not null)
        {
            // The envelope properties named here are left to the new object, and all other
            // calendar properties come over.
            foreach (var p in existing.Root.Properties.Where(p => p.Name is not ("VERSION" or "PRODID" or "CALSCALE" or "METHOD")))
                cal.Root.Properties.Add(p.Clone());
            // Existing VTIMEZONEs come over so that TZIDs kept from the old master still resolve.
            // EnsureVTimeZone can add more.
            foreach (var z in existing.Root.Children.Where(c => c.Name == "VTIMEZONE"))
                cal.Root.Children.Add(z.Clone());
        }

        var existingMaster = existing?.Master;
        // Starting from a clone of the old master keeps every property WriteEvent does not remove,
        // such as extension properties and non-alarm children.
        var ev = existingMaster?.Clone() ?? new ICalComponent("VEVENT");
        // Added before anything else so that cal.Master, KeyToUtc and OccurrenceValue see the new
        // master and the DTSTART that WriteEvent writes.
        cal.Root.Children.Add(ev);

        // With isOverride false, the master's unmapped keys are not written inside WriteEvent;
        // they are written from the full js after the overrides.
        if (!WriteEvent(js, ev, cal, existingMaster, resolveBlob, attachmentBudget, false, out error, out invalidProperties))
            return null;
        // Set after WriteEvent, because WriteEvent removes UID along with the other managed
        // properties.
        ev.Set("UID", ICalText.Escape(uid.Trim()));

        // Only the first recurrence rule is mapped to RRULE.
        if (js["recurrenceRules"] is JsonArray rulesArr && rulesArr.Count > 0)
        {
            // Only the first object in the array becomes an RRULE; further rules are ignored.
            foreach (var rule in rulesArr.OfType<JsonObject>().Take(1))
            {
                // JsToRRule reads the DTSTART written above to shape UNTIL. A null result carries
                // an error and fails the whole event.
                string? rruleValue = JsToRRule(rule, cal, ev, out error);
                if (rruleValue is null && error is not null)
                {
                    invalidProperties = ["recurrenceRules"];
                    return null;
                }
                if (rruleValue is not null)
                    ev.Properties.Add(new ICalProperty("RRULE", rruleValue));
            }
        }
        if (js["excludedRecurrenceRules"] is JsonArray xArr)
        {
            // Every excluded rule becomes its own EXRULE.
            foreach (var rule in xArr.OfType<JsonObject>())
            {
                string? rruleValue = JsToRRule(rule, cal, ev, out error);
                if (rruleValue is null && error is not null)
                {
                    invalidProperties = ["excludedRecurrenceRules"];
                    return null;
                }
                if (rruleValue is not null)
                    ev.Properties.Add(new ICalProperty("EXRULE", rruleValue));
            }
        }

        // Overrides: excluded -> EXDATE, empty -> RDATE when outside the rule,
        // otherwise a child VEVENT built from the patched virtual instance.
        if (js["recurrenceOverrides"] is JsonObject overrides)
        {
            // This is the base for the override instances: the event without ignored keys or
            // overrides, so a patch is applied to exactly what the master shows.
            var rootJs = Strip(js);
            rootJs.Remove("recurrenceOverrides");

            foreach (var kv in overrides)
            {
                string recurrenceKey = kv.Key;
                // The key is read against the DTSTART just written, so keys must be in the new
                // master's representation. A non-object value fails the whole event, like a bad
                // key.
                if (kv.Value is not JsonObject o || KeyToUtc(cal, recurrenceKey) is not { } ridUtc)
                {
                    error = "Invalid recurrence id '" + recurrenceKey + "'.";
                    invalidProperties = ["recurrenceOverrides"];
                    return null;
                }

                // The UTC instant is turned back into the master's value form. It supplies the
                // value and parameters for EXDATE, RDATE and RECURRENCE-ID.
                ICalDateTime templateRidCt = cal.OccurrenceValue(ridUtc);

                // excluded: true wins over every other key in the same override; those keys are
                // ignored.
                if (JmapJson.Bool(o, "excluded") is true)
                {
                    ev.Properties.Add(templateRidCt.ApplyTo(new ICalProperty("EXDATE", "")));
                    continue;
                }

                // An empty override keeps the instance; outside the rule's expansion it becomes an RDATE.
                if (o.Count == 0)
                {
                    // For an empty override, a two-second expansion window around the instant is
                    // searched for an occurrence starting exactly there. Without a rule or a
                    // match, the instance is added as an RDATE; a match needs nothing written.
                    if (!(cal.IsRecurring && cal.Expand(ridUtc.AddSeconds(-1), ridUtc.AddSeconds(1), 4).Any(occ => occ.StartUtc == ridUtc)))
                        ev.Properties.Add(templateRidCt.ApplyTo(new ICalProperty("RDATE", "")));
                    continue;
                }

                // The virtual instance is the master at this key's start. The patch then changes
                // only what it names, including start if the instance moved.
                var virt = rootJs.DeepClone().AsObject();
                virt["start"] = recurrenceKey;
                if (JmapJson.ApplyPatch(virt, o, out string? patchErr) is not { } merged)
                {
                    error = patchErr;
                    invalidProperties = ["recurrenceOverrides"];
                    return null;
                }
                // An existing child at the same instant is reused so that its unmanaged properties
                // survive. WriteEvent then takes CREATED and the show-as and meeting-URL state
                // from that child, or from the old master when there is none.
                ICalComponent? existingChild = existing?.FindOverride(ridUtc);
                ICalComponent child = existingChild?.Clone() ?? new ICalComponent("VEVENT");
                // With isOverride true, unmapped keys of the merged instance are stored as JSPROP
                // on the child itself.
                if (!WriteEvent(merged, child, cal, existingChild ?? existingMaster, resolveBlob, attachmentBudget, true, out error, out invalidProperties))
                    return null;
                child.Set("UID", ICalText.Escape(uid.Trim()));
                // RECURRENCE-ID keeps the original instant even when the patch moved start.
                ICalProperty rid = templateRidCt.ApplyTo(new ICalProperty("RECURRENCE-ID", ""));
                // RECURRENCE-ID goes right before DTSTART.
                int ridInsertAt = child.Properties.FindIndex(p => p.Name == "DTSTART");
                // Placed before DTSTART, or first if there is none.
                child.Properties.Insert(ridInsertAt < 0 ? 0 : ridInsertAt, rid);
                cal.Root.Children.Add(child);
            }
        }

        // Unmapped JSCalendar keys survive as verbatim JSPROP.
        foreach (var kv in js)
        {
            // Mapped keys and JSON nulls are skipped. recurrenceOverrides is a mapped key, so
            // per-override unmapped keys end up only on the child components.
            if (Mapped.Contains(kv.Key) || kv.Value is null)
                continue;
            // The value is stored as its JSON text, TEXT-escaped, and ApplyJsProps parses it back.
            var jsProp = new ICalProperty("JSPROP", ICalText.Escape(kv.Value.ToJsonString()));
            jsProp.SetParam("JSPTR", kv.Key);
            jsProp.SetParam("VALUE", "TEXT");
            ev.Properties.Add(jsProp);
        }

        return cal;
    }

    /// <summary>
    /// Writes one JSCalendar object onto a component. At the first invalid value it returns false
    /// with an error and leaves ev partly written; FromJsEvent then discards the whole calendar.
    /// old is the component ev was cloned from, the master an override inherits from, or null.
    /// </summary>
    private static bool WriteEvent(
        JsonObject js,
        ICalComponent ev,
        CalendarObject cal,
        ICalComponent? old,
        Func<string, (byte[] Data, string ContentType)?> resolveBlob,
        AttachmentBudget budget,
        bool isOverride,
        out string? error,
        out string[]? invalidProperties)
    {
        error = null;
        invalidProperties = null;
        // Read before anything is rewritten. A new component counts as busy.
        var prevShowAs = old is null ? EventShowAs.Busy : CalendarEventFields.GetShowAs(old);
        // Managed properties and alarms are cleared so the rewrite starts from nothing. ORGANIZER,
        // ATTENDEE, ATTACH and extension properties remain until the steps below replace them.
        ev.Properties.RemoveAll(p => ManagedIcal.Contains(p.Name));
        ev.Children.RemoveAll(c => c.Name == "VALARM");

        if (!TryParseLocal(JmapJson.Str(js, "start"), out DateTime local))
        {
            error = "start must be a LocalDateTime.";
            invalidProperties = ["start"];
            return false;
        }

        TimeSpan duration = TimeSpan.Zero;
        // A missing duration means zero. A negative or unparseable one rejects the event.
        if (JmapJson.Str(js, "duration") is { } durationJs && !TryParseJsDuration(durationJs, out duration))
        {
            error = "Invalid duration.";
            invalidProperties = ["duration"];
            return false;
        }

        // Only a JSON string counts as a zone. A null or missing timeZone gives a floating time.
        JsonValue? tzNode = js["timeZone"] as JsonValue;
        string? timeZone = tzNode is not null && tzNode.TryGetValue<string>(out string? tzs) ? tzs : null;
        bool dateOnly = JmapJson.Bool(js, "showWithoutTime") == true;

        // showWithoutTime takes precedence, and any timeZone is ignored for all-day events.
        if (dateOnly)
        {
            DateTime day = local.Date;
            // DTEND is exclusive and covers at least one whole day.
            DateTime end = day.AddDays(Math.Max(1, Math.Ceiling(duration.TotalDays)));
            ICalDateTime s = ICalDateTime.Date(day);
            s.ApplyTo(Add(ev, "DTSTART"));
            s = ICalDateTime.Date(end);
            s.ApplyTo(Add(ev, "DTEND"));
        }
        else if (timeZone is null)
        {
            // No time zone: floating local time.
            var sFloat = new ICalDateTime(local, false, false, null);
            sFloat.ApplyTo(Add(ev, "DTSTART"));
            var eFloat = new ICalDateTime(local + duration, false, false, null);
            eFloat.ApplyTo(Add(ev, "DTEND"));
        }
        else if (timeZone is "Etc/UTC" or "UTC" or "Etc/GMT" or "GMT")
        {
            // The UTC aliases become UTC values rather than a TZID.
            var s = ICalDateTime.Utc(new DateTimeOffset(local, TimeSpan.Zero));
            s.ApplyTo(Add(ev, "DTSTART"));
            var e = ICalDateTime.Utc(new DateTimeOffset(local + duration, TimeSpan.Zero));
            e.ApplyTo(Add(ev, "DTEND"));
        }
        else
        {
            // Any other name must be known to the system zone store; an unknown name rejects the
            // event.
            if (!TimeZoneInfo.TryFindSystemTimeZoneById(timeZone, out var tz))
            {
                error = "Unknown time zone '" + timeZone + "'.";
                invalidProperties = ["timeZone"];
                return false;
            }
            // Ensures that the calendar carries a VTIMEZONE for this TZID.
            cal.EnsureVTimeZone(timeZone, tz);

            var s = new ICalDateTime(local, false, false, timeZone);
            s.ApplyTo(Add(ev, "DTSTART"));
            // DTEND shares the zone and is the start plus the duration in wall-clock terms.
            var e = new ICalDateTime(local + duration, false, false, timeZone);
            e.ApplyTo(Add(ev, "DTEND"));
        }

        // CalDAV requires DTSTAMP on a VEVENT (RFC 4791 §4.2).
        var nowUtc = DateTimeOffset.UtcNow;
        (ICalDateTime.Utc(nowUtc)).ApplyTo(Add(ev, "DTSTAMP"));

        // created comes from the JSON, else from old, else now. DTSTAMP and LAST-MODIFIED are set
        // to now on every write.
        if (JmapJson.TryParseUtc(JmapJson.Str(js, "created"), out var created))
            (ICalDateTime.Utc(created)).ApplyTo(Add(ev, "CREATED"));
        else if (old?.Get("CREATED") is { } oldCreated)
            ev.Properties.Add(oldCreated.Clone());
        else
            (ICalDateTime.Utc(nowUtc)).ApplyTo(Add(ev, "CREATED"));

        (ICalDateTime.Utc(nowUtc)).ApplyTo(Add(ev, "LAST-MODIFIED"));

        // A missing or zero sequence leaves no SEQUENCE, because the property was removed with the
        // managed ones.
        if (JmapJson.Long(js, "sequence") is { } sequence and > 0)
            CalendarEventFields.SetSequence(ev, (int)sequence);

        // The JSON title and description fill SUMMARY and DESCRIPTION as TEXT.
        ev.SetText("SUMMARY", JmapJson.Str(js, "title"));
        ev.SetText("DESCRIPTION", JmapJson.Str(js, "description"));

        // STATUS was cleared above, so an absent or unknown status leaves none.
        switch (JmapJson.Str(js, "status"))
        {
            case "cancelled": ev.Set("STATUS", "CANCELLED"); break;
            case "tentative": ev.Set("STATUS", "TENTATIVE"); break;
            case "confirmed": ev.Set("STATUS", "CONFIRMED"); break;
        }

        // free sets free. Otherwise busy is set only for a new component or one that was free, so
        // another show-as value already on the clone stays.
        if (JmapJson.Str(js, "freeBusyStatus") == "free")
            CalendarEventFields.SetShowAs(ev, EventShowAs.Free);
        else if (old is null || prevShowAs == EventShowAs.Free)
            CalendarEventFields.SetShowAs(ev, EventShowAs.Busy); // RFC 5545 default is BUSY; drop stale FREE on downgrade

        // Unlike the forward mapping, public is written out explicitly as PUBLIC.
        switch (JmapJson.Str(js, "privacy"))
        {
            case "private": ev.Set("CLASS", "PRIVATE"); break;
            case "secret": ev.Set("CLASS", "CONFIDENTIAL"); break;
            case "public": ev.Set("CLASS", "PUBLIC"); break;
        }

        // A priority outside 1 to 9 is dropped, matching the forward range check.
        if (JmapJson.Long(js, "priority") is { } prio and > 0 and <= 9)
            ev.Set("PRIORITY", prio.ToString(CultureInfo.InvariantCulture));

        if (JmapJson.Str(js, "color") is { Length: > 0 } color)
            ev.SetText("COLOR", color);

        // Keywords with a false value are not written as categories.
        if (js["keywords"] is JsonObject keywords)
            CalendarEventFields.SetCategories(ev, keywords.Where(kv => kv.Value is JsonValue v && v.GetValue<bool>()).Select(kv => kv.Key));

        if (js["locations"] is JsonObject locs)
        {
            // The names of all locations, blanks skipped, are joined with "; " into the single
            // LOCATION text.
            var names = locs.Select(kv => kv.Value as JsonObject)
                .Where(o => o is not null)
                .Select(o => JmapJson.Str(o, "name"))
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .ToList()!;
            if (names.Count > 0)
                ev.SetText("LOCATION", string.Join("; ", names));
        }

        // A Teams link that is no longer listed drops the Teams properties.
        string existingTeams = old?.GetText("X-MICROSOFT-SKYPETEAMSMEETINGURL") ?? string.Empty;
        // Set when the JSON still lists the old meeting URL as a virtual location.
        bool teamsRetained = false;

        if (js["virtualLocations"] is JsonObject vls)
            foreach (var vl in vls.Select(kv => kv.Value).OfType<JsonObject>())
            {
                string uri = JmapJson.Str(vl, "uri") ?? string.Empty;
                if (string.IsNullOrWhiteSpace(uri)) continue;

                // An exact match keeps the extension meeting properties.
                if (existingTeams.Length > 0 && uri == existingTeams)
                    teamsRetained = true;

                var prop = new ICalProperty("CONFERENCE", uri);
                prop.SetParam("VALUE", "URI");
                // Feature keys are uppercased and comma-joined, reversing the forward split.
                if (vl["features"] is JsonObject features && features.Count > 0)
                    prop.SetParam("FEATURE", string.Join(",", features.Select(kv => kv.Key.ToUpperInvariant())));

                if (JmapJson.Str(vl, "name") is { Length: > 0 } label)
                    prop.SetParam("LABEL", label);

                ev.Properties.Add(prop);
            }

        // The old meeting URL is gone from the JSON, so the three extension properties tied to it
        // are removed.
        if (existingTeams.Length > 0 && !teamsRetained)
        {
            ev.Remove("X-MICROSOFT-SKYPETEAMSMEETINGURL");
            ev.Remove("X-EVRIBEX-TEAMS-MEETING-ID");
            ev.Remove("X-MICROSOFT-ONLINEMEETINGCONFLINK");
        }

        var inline = new List<CalendarAttachment>();
        // ATTACH is not in the managed set, so it is cleared here, and the links then rebuild
        // every attachment.
        ev.Remove("ATTACH");
        if (js["links"] is JsonObject links)
            foreach (var link in links.Select(kv => kv.Value).OfType<JsonObject>())
            {
                // The title falls back to a fixed default text, and the content type to
                // application/octet-stream. Enclosures and links with a blobId become attachments;
                // any other link with an href fills URL, and the first one wins.
                string rel = JmapJson.Str(link, "rel") ?? string.Empty;
                string? href = JmapJson.Str(link, "href");
                string title = JmapJson.Str(link, "title") ?? "Anhang";
                string contentType = JmapJson.Str(link, "contentType") ?? "application/octet-stream";

                // Enclosures become ATTACH: blobs and data: URIs inline, other
                // hrefs by URI with FMTTYPE/FILENAME; any other link fills URL.
                if (rel == "enclosure" || JmapJson.Str(link, "blobId") is not null)
                {
                    if (JmapJson.Str(link, "blobId") is { } blobId)
                    {
                        // A blob id that does not resolve fails the event.
                        if (resolveBlob(blobId) is not { } blob)
                        {
                            error = "Blob '" + blobId + "' not found.";
                            invalidProperties = ["links"];
                            return false;
                        }
                        if (!budget.TryAdd(blob.Data.Length))
                        {
                            error = AttachmentsTooLarge;
                            invalidProperties = ["links"];
                            return false;
                        }
                        // Content type: the link's own value first, then the blob's, then the
                        // default.
                        inline.Add(new CalendarAttachment(title, JmapJson.Str(link, "contentType") ?? blob.ContentType ?? contentType, blob.Data, null));
                    }
                    else
                    {
                        // Without a blobId, a data: URI is decoded inline and any other href
                        // becomes an ATTACH by reference.
                        if (href is not null && href.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                        {
                            int comma = href.IndexOf(',');
                            // The comma must come after "data:"; "data:," has it at index 5 and
                            // falls through to an ATTACH by reference. The size estimate is three
                            // bytes per four base64 characters after the comma (4000 characters
                            // count as 3000 bytes), charged before decoding.
                            if (comma > 5)
                            {
                                // Cap checked before decode.
                                if (!budget.TryAdd((href.Length - comma - 1) / 4 * 3))
                                {
                                    error = AttachmentsTooLarge;
                                    invalidProperties = ["links"];
                                    return false;
                                }
                                try
                                {
                                    // The media type is the text up to the first ';', such as
                                    // "image/png" from "data:image/png;base64,...". The payload is
                                    // decoded as base64 in every case, so other encodings end in
                                    // FormatException and an invalid data URI error.
                                    string typePart = href[5..comma].Split(';')[0];
                                    inline.Add(new CalendarAttachment(title, typePart, Convert.FromBase64String(href[(comma + 1)..]), null));
                                    continue;
                                }
                                catch (FormatException)
                                {
                                    error = "Invalid data URI.";
                                    invalidProperties = ["links"];
                                    return false;
                                }
                            }
                        }
                        // A data: URI without a usable comma also lands here and is stored by
                        // reference.
                        if (href is not null)
                        {
                            var attach = new ICalProperty("ATTACH", href);
                            attach.SetParam("FMTTYPE", contentType);
                            attach.SetParam("FILENAME", title);
                            ev.Properties.Add(attach);
                        }
                    }
                }
                else if (href is not null && ev.Get("URL") is null)
                    ev.Set("URL", href);
            }
        // Inline data is written through the attachment helper after all links are read.
        if (inline.Count > 0)
            CalendarEventFields.SetInlineAttachments(ev, inline);

        if (js["alerts"] is JsonObject alerts)
        {
            foreach (var kv in alerts)
            {
                // Alerts that are not objects, or that lack an object trigger, are skipped.
                if (kv.Value is not JsonObject alert || alert["trigger"] is not JsonObject trigger)
                    continue;

                var valarm = new ICalComponent("VALARM");
                // The alert key is stored twice. EventToJs reads X-WR-ALARMUID first, so the key
                // comes back unchanged.
                valarm.Set("X-WR-ALARMUID", kv.Key); // stable Alert id (bidirectional)
                valarm.Set("UID", kv.Key);
                valarm.Set("ACTION", JmapJson.Str(alert, "action") == "email" ? "EMAIL" : "DISPLAY");
                // The alarm description is the event title, or a fixed text when the title is
                // empty.
                valarm.SetText("DESCRIPTION", JmapJson.Str(js, "title") is { Length: > 0 } t0 ? t0 : "Reminder");

                if (JmapJson.Str(trigger, "@type") == "AbsoluteTrigger")
                {
                    // An AbsoluteTrigger without a parseable when drops the alarm: it was created
                    // above but is not added.
                    if (!JmapJson.TryParseUtc(JmapJson.Str(trigger, "when"), out var when))
                        continue;
                    var utcCt = ICalDateTime.Utc(when);
                    utcCt.ApplyTo(valarm.Set("TRIGGER", "")).SetParam("VALUE", "DATE-TIME");
                }
                else
                {
                    // The offset is written as given, with only a leading '+' removed, and
                    // defaults to PT0S. It is not validated here.
                    string offset = JmapJson.Str(trigger, "offset") ?? "PT0S";
                    var t = valarm.Set("TRIGGER", offset.StartsWith('+') ? offset[1..] : offset);
                    if (JmapJson.Str(trigger, "relativeTo") == "end")
                        t.SetParam("RELATED", "END");
                }

                if (JmapJson.TryParseUtc(JmapJson.Str(alert, "acknowledged"), out var acked))
                {
                    var utcAck = ICalDateTime.Utc(acked);
                    utcAck.ApplyTo(valarm.Set("ACKNOWLEDGED", ""));
                }

                ev.Children.Add(valarm);
            }
        }

        // replyTo takes precedence. When a replyTo object is present, its imip is used, and
        // organizerCalendarAddress is consulted only when there is no replyTo.
        var replyTo = js["replyTo"] as JsonObject;
        string? organizerAddress = replyTo is not null ? JmapJson.Str(replyTo, "imip") : JmapJson.Str(js, "organizerCalendarAddress");
        string? organizerEmail = organizerAddress is null ? null : CalendarEventFields.EmailFromCalAddress(organizerAddress);
        string organizerName = String.Empty;

        var attendees = new List<CalendarAttendee>();
        if (js["participants"] is JsonObject participants)
        {
            foreach (var participant in participants.Select(kv => kv.Value).OfType<JsonObject>())
            {
                // Participants without any address are skipped.
                string address = AddressOf(participant);
                if (address.Length == 0)
                    continue;

                // A missing roles object means a plain attendee.
                var roles = participant["roles"] as JsonObject ?? new JsonObject { ["attendee"] = true };
                if (roles.ContainsKey("owner"))
                {
                    // The first owner fills the organizer address when replyTo and
                    // organizerCalendarAddress gave none. The name is taken from an owner whose
                    // address equals the organizer address.
                    organizerEmail ??= address;
                    if (organizerEmail == address)
                        organizerName = JmapJson.Str(participant, "name") ?? string.Empty;
                }
                // Participants without any of the four attendee roles, such as owner-only entries,
                // are not written as ATTENDEE.
                if (!roles.ContainsKey("attendee") && !roles.ContainsKey("optional")
                    && !roles.ContainsKey("informational") && !roles.ContainsKey("chair"))
                    continue;

                // Precedence: chair, then optional, then informational without attendee, then
                // required.
                string role = roles.ContainsKey("chair") ? "CHAIR"
                    : roles.ContainsKey("optional") ? "OPT-PARTICIPANT"
                    : roles.ContainsKey("informational") && !roles.ContainsKey("attendee") ? "NON-PARTICIPANT"
                    : "REQ-PARTICIPANT";

                string calType = (JmapJson.Str(participant, "kind") ?? "individual") switch
                {
                    "group" => "GROUP", "resource" => "RESOURCE", "location" => "ROOM",
                    "unknown" => "UNKNOWN", _ => "INDIVIDUAL",
                };
                // A missing status means needs-action, uppercased back to iCalendar form.
                string partStat = (JmapJson.Str(participant, "participationStatus") ?? "needs-action").ToUpperInvariant();
                // expectReply defaults to true while the status is needs-action.
                attendees.Add(new CalendarAttendee(
                    address,
                    JmapJson.Str(participant, "name") ?? string.Empty,
                    partStat,
                    role,
                    JmapJson.Bool(participant, "expectReply") ?? partStat == "NEEDS-ACTION",
                    calType));
            }
        }

        // ORGANIZER and ATTENDEE are not managed, so a stale pair on the clone is removed here
        // when the JSON has neither.
        if (attendees.Count > 0 || organizerEmail is not null)
        {
            CalendarEventFields.SetOrganizer(ev, organizerEmail, organizerName);
            CalendarEventFields.SetAttendees(ev, attendees);
        }
        else
        {
            ev.Remove("ORGANIZER");
            ev.Remove("ATTENDEE");
        }

        // Overrides keep their unmapped keys as JSPROP.
        if (isOverride)
            foreach (var kv in js)
            {
                // This runs for overrides only. The master's unmapped keys are written once by
                // FromJsEvent from the full input.
                if (Mapped.Contains(kv.Key) || kv.Value is null)
                    continue;
                var jsProp = new ICalProperty("JSPROP", ICalText.Escape(kv.Value.ToJsonString()));
                jsProp.SetParam("JSPTR", kv.Key);
                jsProp.SetParam("VALUE", "TEXT");
                ev.Properties.Add(jsProp);
            }

        return true;
    }

    private static ICalProperty Add(ICalComponent ev, string name)
    {
        // Appended with an empty value, which callers fill along with the parameters through
        // ApplyTo, so the order of Add calls fixes the property order.
        var p = new ICalProperty(name, "");
        ev.Properties.Add(p);
        return p;
    }

    /// <summary>Participant.email, else sendTo.imip/calendarAddress (mailto: stripped).</summary>
    public static string AddressOf(JsonObject participant)
    {
        // Order: email, then sendTo.imip, then calendarAddress, with a mailto: prefix stripped by
        // the helper. Returns the empty string when none is present.
        string? raw = JmapJson.Str(participant, "email")
            ?? (participant["sendTo"] as JsonObject is { } sendTo ? JmapJson.Str(sendTo, "imip") : null)
            ?? JmapJson.Str(participant, "calendarAddress");
        return raw is null ? String.Empty : CalendarEventFields.EmailFromCalAddress(raw);
    }

    /// <summary>
    /// Inverse of RRuleToJs. Defaults are left out: gregorian rscale, omit skip, interval 1 and a
    /// Monday week start.
    /// </summary>
    private static string? JsToRRule(JsonObject rule, CalendarObject cal, ICalComponent master, out string? error)
    {
        error = null;
        string freq = (JmapJson.Str(rule, "frequency") ?? string.Empty).ToUpperInvariant();
        // The frequency is compared after uppercasing. Anything outside the seven RFC 5545
        // frequencies fails.
        if (freq is not ("YEARLY" or "WEEKLY" or "HOURLY" or "MONTHLY" or "DAILY" or "MINUTELY" or "SECONDLY"))
        {
            error = "Invalid recurrence frequency.";
            return null;
        }
        var sb = new StringBuilder("FREQ=").Append(freq);

        if (JmapJson.Str(rule, "rscale") is { } rscale and not "gregorian")
            sb.Append(";RSCALE=").Append(rscale.ToUpperInvariant());
        if (JmapJson.Str(rule, "skip") is { } skip and not "omit")
            sb.Append(";SKIP=").Append(skip.ToUpperInvariant());

        if (JmapJson.Long(rule, "interval") is { } interval and > 1)
            sb.Append(";INTERVAL=").Append(interval);

        // byMonth values are written as their strings.
        if (rule["byMonth"] is JsonArray byMonth && byMonth.Count > 0)
            sb.Append(";BYMONTH=").Append(string.Join(",", byMonth.Select(x => x?.GetValue<string>())));
        if (rule["byWeekNo"] is JsonArray byWeekNo && byWeekNo.Count > 0)
            sb.Append(";BYWEEKNO=").Append(JoinValues(rule["byWeekNo"]));
        if (rule["byYearDay"] is JsonArray byYearDay && byYearDay.Count > 0)
            sb.Append(";BYYEARDAY=").Append(JoinValues(rule["byYearDay"]));
        if (rule["byMonthDay"] is JsonArray byMonthDay && byMonthDay.Count > 0)
            sb.Append(";BYMONTHDAY=").Append(JoinValues(rule["byMonthDay"]));
        // Each NDay is written as ordinal then weekday, so {day: "fr", nthOfPeriod: -1} gives
        // "-1FR". A missing day defaults to mo, and an ordinal of 0 is left out.
        if (rule["byDay"] is JsonArray byDay && byDay.Count > 0)
            sb.Append(";BYDAY=")
              .Append(string.Join(",", byDay.OfType<JsonObject>().Select(d => (JmapJson.Long(d, "nthOfPeriod") is { } n && n != 0 ? n.ToString(CultureInfo.InvariantCulture) : string.Empty)
                  + (JmapJson.Str(d, "day") ?? "mo").ToUpperInvariant())));
        if (rule["byHour"] is JsonArray byHour && byHour.Count > 0)
            sb.Append(";BYHOUR=").Append(JoinValues(rule["byHour"]));
        if (rule["byMinute"] is JsonArray byMinute && byMinute.Count > 0)
            sb.Append(";BYMINUTE=").Append(JoinValues(rule["byMinute"]));
        if (rule["bySecond"] is JsonArray bySecond && bySecond.Count > 0)
            sb.Append(";BYSECOND=").Append(JoinValues(rule["bySecond"]));
        if (rule["bySetPosition"] is JsonArray bySetPos && bySetPos.Count > 0)
            sb.Append(";BYSETPOS=").Append(JoinValues(rule["bySetPosition"]));

        // A positive count takes precedence, and until is then ignored.
        if (JmapJson.Long(rule, "count") is { } count and > 0)
            sb.Append(";COUNT=").Append(count);
        else if (JmapJson.Str(rule, "until") is { } until)
        {
            if (!TryParseLocal(until, out var pl)) { error = "Invalid until."; return null; }

            // UNTIL follows the form of the master's DTSTART: a date for date masters, a UTC clock
            // with Z for UTC masters, the wall time converted to UTC for zoned masters, and a
            // plain clock otherwise. For example, a zone at +01:00 and until T23:59:59 give
            // 22:59:59Z.
            string? untilVal = cal.GetStart(master) is { } ms
                ? ms.IsDate ? pl.ToString("yyyyMMdd", CultureInfo.InvariantCulture)
                : ms.IsUtc ? pl.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture)
                : ms.TzId is { } tzid ? ICalTimeZones.LocalToUtc(pl, cal.Zones(tzid)).UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture)
                : pl.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture)
                : pl.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture);

            sb.Append(";UNTIL=").Append(untilVal);
        }
        // mo is the default and is left out.
        if (JmapJson.Str(rule, "firstDayOfWeek") is { } wkst and not "mo")
            sb.Append(";WKST=").Append(wkst.ToUpperInvariant());

        return sb.ToString();
    }

    /// <summary>Comma-joined JSON values of an array node (empty for anything else).</summary>
    internal static string JoinValues(JsonNode? n) =>
        string.Join(",", (n as JsonArray ?? new JsonArray()).Select(x => x?.ToJsonString()));

    // --- Ein expandierter Virtual-Treffer als JmapJson ---

    /// <summary>Virtuelles Event fuer einen Expansions-Treffer (master minus RRULE/Overrides, mit start/recurrenceId).</summary>
    public static JsonObject InstanceOf(JsonObject masterJs, string recurrenceKey)
    {
        // Builds the event shown for one expanded instance: a deep clone without rules or
        // overrides, with start moved to the key, then the key's patch unless it is empty or
        // excluded. A failing patch leaves the unpatched instance.
        var js = masterJs.DeepClone().AsObject();
        var overrides = masterJs["recurrenceOverrides"] as JsonObject;
        var o = overrides?[recurrenceKey] as JsonObject;
        js.Remove("recurrenceRules");
        js.Remove("excludedRecurrenceRules");
        js.Remove("recurrenceOverrides");
        js["start"] = recurrenceKey;
        if (o is not null && o.Count > 0 && JmapJson.Bool(o, "excluded") is not true)
            js = JmapJson.ApplyPatch(js, o, out _) ?? js;
        // JSCalendar (RFC 8984 §4.3.2): recurrenceId in LocalDateTime, plus the master's time zone.
        js["recurrenceId"] = recurrenceKey;
        // recurrenceIdTimeZone copies a string timeZone, so a floating master gets none.
        if (masterJs["timeZone"] is JsonValue tz)
            js["recurrenceIdTimeZone"] = tz.DeepClone();
        return js;
    }

    /// <summary>Speichert einen bearbeiteten Virtual-Treffer als Delta in master.recurrenceOverrides (Diff gegen virtuelle Basis).</summary>
    public static void SetOverride(JsonObject masterJs, string recurrenceKey, JsonObject instance)
    {
        // The key's old patch is dropped from a clone first. The new diff is then taken against
        // the master alone, and it replaces the old patch rather than stacking on it.
        var masterClone = masterJs.DeepClone().AsObject();
        if (masterClone["recurrenceOverrides"] is JsonObject conflict)
            conflict.Remove(recurrenceKey);
        // OverrideIgnore is passed to Diff, keeping recurrenceId and the other instance-only keys
        // from InstanceOf out of the comparison.
        var patch = JmapJson.Diff(InstanceOf(masterClone, recurrenceKey), instance, OverrideIgnore);
        // patch-Hilfsfelder fuer die Diff-Basis; in einem gespeicherten Override ohne Bedeutung
        patch.Remove("id"); patch.Remove("calendarIds"); patch.Remove("baseEventId");
        patch.Remove("isDraft"); patch.Remove("isOrigin");
        patch.Remove("utcStart"); patch.Remove("utcEnd");
        // recurrenceOverrides is created on the caller's object when it is missing.
        var overrides = masterJs["recurrenceOverrides"] as JsonObject ?? (JsonObject)(masterJs["recurrenceOverrides"] = new JsonObject());
        overrides[recurrenceKey] = patch;
    }

    /// <summary>Loescht einen einzelnen Treffer aus der Reihe (Override => {excluded: true}).</summary>
    public static void ExcludeOccurrence(JsonObject masterJs, string recurrenceKey)
    {
        var overrides = masterJs["recurrenceOverrides"] as JsonObject ?? (JsonObject)(masterJs["recurrenceOverrides"] = new JsonObject());
        // Replaces any patch already stored for this key.
        overrides[recurrenceKey] = new JsonObject { ["excluded"] = true };
    }

    /// <summary>UTC-Grenzen des Events.</summary>
    public static (DateTimeOffset start, DateTimeOffset end)? UtcSpan(JsonObject js)
    {
        // Returns null only for an unparseable start.
        if (!TryParseLocal(JmapJson.Str(js, "start"), out DateTime local))
            return null;

        // The parse result is not checked; a missing duration counts as zero.
        TryParseJsDuration(JmapJson.Str(js, "duration"), out TimeSpan duration);

        string? tzid = js["timeZone"] is JsonValue v && v.TryGetValue<string>(out string? s) ? s : null;
        bool dateOnly = JmapJson.Bool(js, "showWithoutTime") == true;
        // An all-day event with zero duration spans one day.
        if (dateOnly && duration == TimeSpan.Zero)
            duration = TimeSpan.FromDays(1);

        // Floating, all-day and unknown-zone events read their clock as UTC, and a known zone
        // converts through itself. For example, a zone at +02:00, a 10:00 start and PT1H give
        // 08:00Z to 09:00Z.
        DateTimeOffset start = tzid is null || dateOnly || !TimeZoneInfo.TryFindSystemTimeZoneById(tzid, out var tz1)
            ? new DateTimeOffset(local, TimeSpan.Zero) // Etc/UTC and all-day in UTC basis
            : ICalTimeZones.LocalToUtc(local, tz1);
        DateTimeOffset end = tzid is null || dateOnly || !TimeZoneInfo.TryFindSystemTimeZoneById(tzid, out var tz2)
            ? new DateTimeOffset(local + duration, TimeSpan.Zero)
            : ICalTimeZones.LocalToUtc(local + duration, tz2);

        return (start, end);
    }

    // --- key sets ---------------------------------------------------------

    /// <summary>JSCalendar keys this mapping owns; all other keys round-trip as JSPROP.</summary>
    private static readonly HashSet<string> Mapped = new()
    {
        "@type", "uid", "title", "description", "descriptionContentType", "created", "updated",
        "sequence", "start", "timeZone", "duration", "showWithoutTime", "status", "freeBusyStatus",
        "privacy", "priority", "color", "keywords", "locations", "virtualLocations", "links",
        "recurrenceRules", "excludedRecurrenceRules", "recurrenceOverrides", "alerts",
        "participants", "replyTo", "organizerCalendarAddress",
        "prodId", "method", "recurrenceId", "recurrenceIdTimeZone",
        "excluded", "id", "calendarIds", "isOrigin", "utcStart", "utcEnd", "baseEventId",
    };

    /// <summary>
    /// Component properties owned by this mapping; they are removed and rewritten
    /// by <see cref="WriteEvent"/>, everything else on an existing component is kept.
    /// </summary>
    private static readonly HashSet<string> ManagedIcal = new()
    {
        "UID", "SUMMARY", "DESCRIPTION", "DTSTART", "DTEND", "DURATION", "STATUS", "CLASS", "PRIORITY",
        "COLOR", "CATEGORIES", "LOCATION", "CONFERENCE", "URL", "RRULE", "EXRULE", "EXDATE", "RDATE",
        "RECURRENCE-ID", "SEQUENCE", "CREATED", "LAST-MODIFIED", "DTSTAMP", "JSPROP",
    };

    /// <summary>Keys excluded when diffing an override against the master.</summary>
    private static readonly HashSet<string> OverrideIgnore = new()
    {
        "@type", "uid", "recurrenceRules", "excludedRecurrenceRules", "recurrenceOverrides",
        "recurrenceId", "recurrenceIdTimeZone",
        "prodId", "created", "updated", "method",
    };
}
