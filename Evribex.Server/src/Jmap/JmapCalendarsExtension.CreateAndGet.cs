/*
 * Creates and reads JMAP CalendarEvent objects that are stored as calendar data. CreateEventAsync
 * works on a copy of the input: it rejects server-set properties, fills in start, uid and
 * calendarIds where they are missing, and resolves attachment blobs. It then maps the JSON to a
 * calendar, plans meeting mail if asked, stores the event through SetAsync and only then sends the
 * mail. EventGetAsync renders every readable event with one shared Shape function and rewrites the
 * requested ids. It passes everything to StandardGet, which uses OccurrenceJson for ids not in the
 * list.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Evribex.Protocols.Calendar;
using Evribex.Protocols.Jmap;
using Evribex.Server.Services;

namespace Evribex.Server.Jmap;

public sealed partial class JmapCalendarsExtension : JmapGroupwareBase, IJmapExtension
{
    /// <summary>Creates a CalendarEvent. Server-set properties and
    /// <c>method</c> are refused; <c>utcStart</c>/<c>utcEnd</c> fill in
    /// <c>start</c>, <c>timeZone</c> and <c>duration</c> when no
    /// <c>start</c> is given. With <paramref name="schedule"/> only the
    /// organizer may send invitations for the new event.
    /// </summary>
    async Task<(JsonObject? Created, JsonObject? Error)> CreateEventAsync(
        View view, JsonObject js, JmapCallContext ctx, bool schedule)
    {
        // Later steps write start, timeZone, uid and calendarIds into js, so working on a clone
        // leaves the caller's object unchanged.
        js = js.DeepClone().AsObject();
        foreach (string key in new[] { "id", "baseEventId", "isOrigin", "utcStart", "utcEnd" })
        {
            // utcStart and utcEnd are skipped here, so they are accepted as input. Only id,
            // baseEventId or isOrigin fail, and the first one found is the one reported.
            if (js.ContainsKey(key) && key != "utcStart" && key != "utcEnd")
                return (null, JmapJson.SetError("invalidProperties",
                    key + " is server-set.", new JsonArray(key)));
        }
        if (js.ContainsKey("method"))
            return (null, JmapJson.SetError("invalidProperties",
                "method must not be set.", new JsonArray("method")));
        // Runs only when start is absent and utcStart parses. For example, 14:00Z with a zone at
        // +02:00 gives start 16:00. With no zone or an unrecognised zone, the UTC clock time 14:00
        // is kept.
        if (JmapJson.Str(js, "start") is null
            && JmapJson.TryParseUtc(JmapJson.Str(js, "utcStart"), out DateTimeOffset utcStart))
        {
            // Start is written without an offset as clock time in the given timeZone, or paired
            // with Etc/UTC when none is given, so it keeps the UTC instant.
            string? zone = JmapJson.Str(js, "timeZone");
            DateTime local = utcStart.UtcDateTime;
            if (zone is not null && TimeZoneInfo.TryFindSystemTimeZoneById(zone, out TimeZoneInfo? tz))
                local = TimeZoneInfo.ConvertTime(utcStart, tz).DateTime;
            js["start"] = local.ToString("yyyy-MM-dd'T'HH:mm:ss",
                CultureInfo.InvariantCulture);
            js["timeZone"] ??= "Etc/UTC";
            // A duration is set only when utcEnd parses and is strictly later. Ends 90 minutes
            // apart give a 90-minute duration; an equal or earlier end leaves duration unset.
            if (JmapJson.TryParseUtc(JmapJson.Str(js, "utcEnd"), out DateTimeOffset utcEnd)
                && utcEnd > utcStart)
                js["duration"] = JsCalendarMapper.FormatDuration(utcEnd - utcStart);
        }
        js["@type"] ??= "Event";

        // Marks a server-made uid, so the uid can be returned in the created result.
        bool generatedUid = false;
        if (string.IsNullOrWhiteSpace(JmapJson.Str(js, "uid")))
        {
            js["uid"] = Guid.NewGuid().ToString("D");
            generatedUid = true;
        }
        string uid = JmapJson.Str(js, "uid")!;
        // The id is derived from the uid, so reusing a uid yields the same id and is rejected
        // below as alreadyExists with existingId.
        string id = DavJmapIndex.IdForUid(uid);
        if (view.Events.ContainsKey(id))
        {
            var exists = JmapJson.SetError("alreadyExists",
                "An event with this uid exists.", null);
            exists["existingId"] = id;
            return (null, exists);
        }

        // If calendarIds is missing or empty, a writable calendar with slug "default" is chosen
        // first, then any writable calendar. If none is writable, the request fails.
        if (js["calendarIds"] is not JsonObject { Count: > 0 })
        {
            var target = view.Calendars.FirstOrDefault(c =>
                    c.Collection.Slug == "default" && c.CanWrite)
                ?? view.Calendars.FirstOrDefault(c => c.CanWrite);
            if (target is null)
                return (null, JmapJson.SetError("invalidProperties",
                    "calendarIds is required.", new JsonArray("calendarIds")));
            js["calendarIds"] = new JsonObject { [target.Id] = true };
        }

        // A null result is reported as attachments too large. Otherwise the mapper looks blob ids
        // up here, and an unknown id resolves to null.
        var blobs = await BlobsAsync(view, js, ctx).ConfigureAwait(false);
        if (blobs is null) return (null, AttachmentsTooLarge());

        var calendar = JsCalendarMapper.FromJsEvent(js, null,
            blobId => blobs.TryGetValue(blobId, out var blob) ? blob : null,
            out string? bad, out string[]? badProperties);
        if (calendar is null)
            return (null, JmapJson.SetError("invalidProperties", bad!,
                badProperties is null ? null : JmapJson.ToArray(badProperties)));

        var obj = new DavJmapObject { Id = id, Uid = uid };
        MeetingMailPlan? plan = null;
        // Scheduling is considered only when it was requested and the master component has
        // attendees.
        if (schedule && CalendarEventFields.GetAttendees(calendar.Master).Count > 0)
        {
            if (!await MeetingNotifications.IsOrganizerAsync(_calendars, view.Owner,
                    calendar, ctx.Ct).ConfigureAwait(false))
                return (null, JmapJson.SetError("forbidden",
                    "Only the organizer sends invitations for a new event.", null));
            plan = await MeetingNotifications.PlanAsync(_calendars, view.Owner, null,
                calendar, null, ctx.Ct).ConfigureAwait(false);
            if (plan is not null
                && !await MaySendForOwnerAsync(view, ctx).ConfigureAwait(false))
                return (null, SendForOwnerForbidden(view));
        }

        // The event is stored before mail goes out, so a failed write never sends invitations.
        var error = await SetAsync(ctx, js["calendarIds"] as JsonObject, view, obj, calendar).ConfigureAwait(false);
        if (error is not null) return (null, error);
        if (plan is not null)
            await MeetingNotifications.SendAsync(_mailer, view.Owner, calendar, plan,
                MailContext(ctx, calendar), ctx.Ct, ctx.User).ConfigureAwait(false);

        var created = new JsonObject { ["id"] = id, ["isOrigin"] = true };
        if (generatedUid) created["uid"] = uid;
        return (created, null);
    }

    /// <summary>CalendarEvent/get with the RecurrenceOverridesFilter,
    /// ReduceParticipants and <c>utcStart</c>/<c>utcEnd</c> properties.
    /// </summary>
    async Task<JsonObject> EventGetAsync(JsonObject args, JmapCallContext ctx)
    {
        var view = await LoadAsync(ctx.User, JmapJson.Str(args, "accountId"),
            ctx.Ct).ConfigureAwait(false);
        // The state string comes from the readable snapshot before any event is rendered.
        string state = DavJmapIndex.SnapshotOf(view.Readable).Encode();
        var properties = JmapJson.IdList(args["properties"]);
        // A null properties list counts as not asking for the UTC properties.
        bool wantUtc = properties is not null
            && (properties.Contains("utcStart") || properties.Contains("utcEnd"));
        JmapJson.TryParseUtc(JmapJson.Str(args, "recurrenceOverridesAfter"),
            out DateTimeOffset overridesAfter);
        JmapJson.TryParseUtc(JmapJson.Str(args, "recurrenceOverridesBefore"),
            out DateTimeOffset overridesBefore);
        // The override filter is on when either argument is present, whether or not its value
        // parsed.
        bool filterOverrides = JmapJson.Str(args, "recurrenceOverridesAfter") is not null
            || JmapJson.Str(args, "recurrenceOverridesBefore") is not null;
        bool reduce = JmapJson.Bool(args, "reduceParticipants").GetValueOrDefault();
        var me = await _calendars.MyAddressesAsync(ctx.User, ctx.Ct).ConfigureAwait(false);

        var list = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        // Events for which EventJson returns null are left out of the list.
        foreach (var (id, obj) in view.Events)
        {
            var json = EventJson(view, ctx.User, obj);
            if (json is not null) list[id] = Shape(json, obj);
        }
        if (args["ids"] is JsonArray ids)
        {
            // The id list is rewritten on a copy, so each requested id becomes its resolved form
            // without changing the caller's args.
            args = args.DeepClone().AsObject();
            args["ids"] = new JsonArray(ids
                .Select(node => ResolveEventId(view, node)).ToArray());
        }
        // Ids not found in the list are passed to OccurrenceJson, which shapes them with the same
        // Shape function.
        return JmapJson.StandardGet(view.AccountId, state, list, args, null,
            missing => OccurrenceJson(view, ctx.User, missing, Shape));

        // Captures the request options, so listed events and occurrences are shaped the same way.
        JsonObject Shape(JsonObject json, DavJmapObject obj) =>
            ShapeEvent(json, obj, wantUtc, filterOverrides, overridesAfter,
                overridesBefore, reduce, me);
    }
}
