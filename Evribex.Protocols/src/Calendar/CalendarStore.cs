using Microsoft.Extensions.Logging;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;

namespace Evribex.Protocols.Calendar;

/// <summary>Store helpers for calendar resources: metadata extraction and iTIP scheduling.</summary>
public static class CalendarStore
{
    public const string ProdId = "-//garnonia GmbH//evribex Calendar 1.3//DE";

    /// <summary>UID plus display summary plus the event's full time window (UTC): the end covers
    /// the whole series (open-ended series run to year 9999) and any later override.</summary>
    public static (string Uid, string? Summary, string? Location, DateTimeOffset? Start, DateTimeOffset? End) Metadata(
        CalendarObject cal, string fallbackUid)
    {
        var master = cal.Master;
        var uid = cal.Uid.Length > 0 ? cal.Uid : fallbackUid;
        if (master is null) return (uid, string.Empty, string.Empty, null, null);
        var times = cal.GetTimes(master);
        if (times is null) return (uid, master.GetText("SUMMARY"), master.GetText("LOCATION"), null, null);
        var (start, end, _) = times.Value;
        var rule = RecurrenceRule.Parse(master.Get("RRULE")?.Value);
        // A series with neither COUNT nor UNTIL is open-ended, so its window end is fixed at the
        // last day of year 9999 without expanding it.
        if (rule is not null && rule.Count is null && rule.Until is null) end = new DateTimeOffset(9999, 12, 31, 0, 0, 0, TimeSpan.Zero); // infinite
        else if (rule is not null)
        {
            // Bounded series are expanded up to 300 years and 20,000 occurrences to find the last
            // end. A series longer than that reports the end of the last occurrence expanded.
            var last = cal.Expand(start, start.AddYears(300), 20_000).Max(o => (DateTimeOffset?)o.EndUtc);
            if (last is not null) end = last.Value;
        }
        foreach (var ov in cal.Overrides)
            if (cal.GetTimes(ov) is var t && t is not null && t.Value.End > end) end = t.Value.End;
        return (uid, master.GetText("SUMMARY"), master.GetText("LOCATION"), start, end);
    }

    public static async Task<DavResourceItem?> FindByUidAsync(IMailStore store, Guid collectionId, string uid, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(uid)) return null;
        var items = await store.ListDavItemsAsync(collectionId, false, ct).ConfigureAwait(false);
        // The UID is trimmed and compared without regard to case, so stored UIDs differing only in
        // case or surrounding spaces match.
        return items.FirstOrDefault(i => i.Uid.Equals(uid.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Create or update a calendar resource from serialized iCal text; fires a groupware change event.</summary>
    public static async Task<DavResourceItem> SaveAsync(IMailStore store, IMailEventBus eventBus,
        DavCollection col, Guid principalId, DavResourceItem? existing, string hrefName, CalendarObject cal,
        CancellationToken ct)
    {
        // The href file name without extension is used as the UID when the calendar has none.
        var (uid, summary, location, start, end) = Metadata(cal, Path.GetFileNameWithoutExtension(hrefName));
        var item = new DavResourceItem
        {
            Id = existing?.Id ?? Guid.CreateVersion7(),
            CollectionId = col.Id,
            PrincipalId = principalId,
            HrefName = existing?.HrefName ?? hrefName,
            Uid = uid,
            ETag = "\"pending\"",
            ContentType = "text/calendar; charset=utf-8",
            RawData = cal.ToIcs(),
            Summary = summary,
            SecondaryText = location,
            StartUtc = start,
            EndUtc = end,
        };
        var (_, result) = await store.PutDavItemAsync(item, cancellationToken: ct).ConfigureAwait(false);
        eventBus.Publish(new GroupwareChangedEvent(principalId, DavCollectionKind.Calendar, col.Slug));
        return result;
    }

    /// <summary>
    /// Merge an incoming organizer message into the stored object. A lower SEQUENCE keeps the
    /// stored object unchanged; a message carrying only overrides replaces those overrides in
    /// the stored object; otherwise the incoming calendar (without METHOD) takes its place,
    /// keeping the stored master's alarms.
    /// </summary>
    public static CalendarObject MergeRequest(CalendarObject? stored, CalendarObject incoming)
    {
        var ev = incoming.Events.First();
        // RFC 5546 §2.1.4: lower SEQUENCE is ignored without state change
        var storedMaster = stored?.Master;
        // A lower SEQUENCE returns the stored object unchanged. An equal SEQUENCE still goes on to
        // merge.
        if (storedMaster is not null && CalendarEventFields.GetSequence(storedMaster) > CalendarEventFields.GetSequence(ev))
            return stored!;
        // When every incoming VEVENT carries a RECURRENCE-ID, the stored master and all other
        // overrides are kept and only matching instants are replaced.
        if (stored is not null && incoming.Events.All(e => e.Get("RECURRENCE-ID") is not null))
        {
            // single occurrence/override addressed: merge the override VEVENTs only
            foreach (var ov in incoming.Events)
            {
                // Each side's RECURRENCE-ID is resolved with its own zone resolver, so they match
                // by instant even when the two objects declare different VTIMEZONEs.
                var rid = ICalDateTime.FromProperty(ov.Get("RECURRENCE-ID"))!.Value.ToUtc(incoming.Zones);
                stored.Root.Children.RemoveAll(c => c.Name == "VEVENT" && c.Get("RECURRENCE-ID") is { } r &&
                    (ICalDateTime.FromProperty(r) is { } value) && value.ToUtc(stored.Zones) == rid);
                stored.Root.Children.Add(ov.Clone());
            }
            foreach (var tz in incoming.Root.Children.Where(c => c.Name == "VTIMEZONE"))
                if (!stored.Root.Children.Any(c => c.Name == "VTIMEZONE" && c.GetText("TZID") == tz.GetText("TZID")))
                    stored.Root.Children.Insert(0, tz.Clone());
            return stored;
        }
        var root = new ICalComponent("VCALENDAR");
        foreach (var p in incoming.Root.Properties.Where(p => p.Name != "METHOD"))
            root.Properties.Add(p.Clone());
        foreach (var child in incoming.Root.Children)
            root.Children.Add(child.Clone());

        // The rebuilt text is parsed again so the new object gets a zone resolver built from its
        // own VTIMEZONEs.
        var typed = CalendarObject.Parse(root.Serialize())!;
        // Preserve the local attendee's reminder overrides (VALARM) — an update from the
        // organizer must not wipe the user's own alarms.
        if (stored?.Master is { } prevMaster)
        {
            var keptAlarms = prevMaster.Children.Where(c => c.Name == "VALARM").Select(c => c.Clone()).ToList();
            // Stored alarms are added on top of any alarms the incoming master carries, so both
            // sets end up in the result.
            if (keptAlarms.Count > 0) typed.Master?.Children.AddRange(keptAlarms);
        }
        return typed;
    }

    /// <summary>Accepted only from the same organizer as the stored event.</summary>
    public static bool SameOrganizer(CalendarObject? stored, CalendarObject incoming)
    {
        var storedMaster = stored?.Master;
        // With nothing stored any organizer is accepted; with a stored event, a missing organizer
        // on either side is rejected.
        if (storedMaster is null) return true;
        var storedKey = CalendarEventFields.GetOrganizer(storedMaster)?.Email;
        var incomingEvent = incoming.Events.FirstOrDefault();
        var incomingKey = incomingEvent is null ? null : CalendarEventFields.GetOrganizer(incomingEvent)?.Email;
        return storedKey is not null && incomingKey is not null &&
               storedKey.Equals(incomingKey, StringComparison.OrdinalIgnoreCase);
    }

    public static string? FindCalendarPart(MimeMessage mime)
    {
        foreach (var part in mime.BodyParts.OfType<MimePart>())
        {
            if (!part.ContentType.IsMimeType("text", "calendar") && !part.ContentType.IsMimeType("application", "ics") &&
                part.FileName?.EndsWith(".ics", StringComparison.OrdinalIgnoreCase) != true) continue;
            if (part.Content is null) continue;
            if (part is TextPart tp) return tp.Text;
            using var ms = new MemoryStream();
            part.Content.DecodeTo(ms);
            // Non-text parts are decoded from their transfer encoding and read as UTF-8.
            return System.Text.Encoding.UTF8.GetString(ms.ToArray());
        }
        return null;
    }
}
