/*
 * Stores a calendar event in the set of calendars a JMAP request names, and updates one user's
 * preferences for a calendar. SetAsync checks the targets, the permissions, private-event
 * protection and the storage limits before it writes anything. It then writes a copy to each
 * target, deletes the copies in calendars no longer named, and marks each touched calendar as
 * changed. SetPreferencesAsync checks the supplied fields and then applies only the keys that are
 * present. Both return a JMAP set-error object on failure and null on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Evribex.Core.Domain;
using Evribex.Protocols.Calendar;
using Evribex.Protocols.Jmap;
using Evribex.Server.Services;

// The calendar method handlers.

namespace Evribex.Server.Jmap;

public sealed partial class JmapCalendarsExtension
{
    private async Task<JsonObject> SetAsync(JmapCallContext ctx, JsonObject? calendarIds, View view, DavJmapObject obj, CalendarObject cal)
    {
        // Only entries whose value is a JSON true are kept, so {"a":true,"b":false} gives the set
        // {"a"}. The comparison is ordinal.
        var targets = (calendarIds ?? new JsonObject())
            .Where(kv => kv.Value is JsonValue value && value.GetValue<bool>())
            .Select(kv => kv.Key).ToHashSet(StringComparer.Ordinal);
        if (targets.Count == 0)
            return JmapJson.SetError("invalidProperties", "An event must be in at least one calendar.",
                new JsonArray("calendarIds"));
        var to = new List<DavCollectionAccess>();
        // The first unknown or read-only calendar ends the request before anything is stored.
        foreach (var cid in targets)
        {
            var c = view.Calendars.FirstOrDefault(x => x.Id == cid);
            if (c is null)
                return JmapJson.SetError("invalidProperties", $"Unknown calendar '{cid}'.", new JsonArray("calendarIds"));
            if (!c.CanWrite) return JmapJson.SetError("forbidden", "No permission to write to this calendar.");
            to.Add(c);
        }

        // The calendars this event is removed from with the request.
        var removed = obj.Copies.Where(r => !targets.Contains(r.Item1.Id)).ToList();
        // Remove permission is checked for every dropped copy before any write happens.
        if (removed.Any(r => !r.Item1.CanRemoveItems))
            return JmapJson.SetError("forbidden", "No permission to remove the event from a calendar.");
        // A private event of another user may not be changed.
        if (obj.Copies.Any(r => SharedCalendarDav.IsProtectedFrom(ctx.User, r.Item1.Owner.Id, r.Item2)))
            return JmapJson.SetError("forbidden", "Private events of others cannot be changed.");

        // The metadata and the ICS text are built once and shared by every copy.
        var meta = CalendarStore.Metadata(cal, obj.Uid);
        var ics = cal.ToIcs();
        // Limits are checked for all targets before the first write. This way a quota or size
        // failure leaves no calendar partly updated. The event's existing copy in that calendar is
        // passed, or null when the calendar is new to the event.
        foreach (var c in to)
        {
            var limit = await DavResourceLimits.CheckPutAsync(Store, c.Owner, c.Collection.Id,
                obj.Copies.FirstOrDefault(x => x.Item1.Id == c.Id).Item2,
                ics.Length, ctx.Ct).ConfigureAwait(false);
            if (limit == DavLimitViolation.ResourceTooLarge)
                return JmapJson.SetError("tooLarge", "The event exceeds 16777216 octets.");
            if (limit != DavLimitViolation.None)
                return JmapJson.SetError("overQuota", "The calendar storage of the account is full.");
        }

        foreach (var c in to)
        {
            // An existing copy keeps its Id and href, so it is overwritten in place. A new copy
            // gets a version-7 Guid and an href derived from the UID.
            var existing = obj.Copies.FirstOrDefault(x => x.Item1.Id == c.Id).Item2;
            var item = new DavResourceItem
            {
                Id = existing?.Id ?? Guid.CreateVersion7(),
                CollectionId = c.Collection.Id,
                PrincipalId = c.Owner.Id,
                HrefName = existing?.HrefName ?? DavJmapIndex.HrefFor(obj.Uid!, ".ics"),
                Uid = meta.Uid,
                ETag = "\"pending\"",
                ContentType = "text/calendar; charset=utf-8",
                RawData = ics,
                Summary = meta.Summary,
                SecondaryText = meta.Location,
                StartUtc = meta.Start,
                EndUtc = meta.End,
            };
            // On a conflict the event is stored once more at a freshly generated href, so no event is lost.
            var saved = await Store.PutDavItemAsync(item, null, existing is null, ctx.Ct).ConfigureAwait(false);
            // If the retry also fails, serverFail is returned, and copies already written to
            // earlier targets remain.
            if (!saved.Succeeded && !(await Store.PutDavItemAsync(item with { HrefName = Guid.CreateVersion7().ToString("N") + ".ics" },
                    null, true, ctx.Ct).ConfigureAwait(false)).Succeeded)
                return JmapJson.SetError("serverFail", "Could not store the event.");
            // The recorded usage is the size difference. A 3000-character ICS replacing a
            // 2000-character copy records +1000, and a new copy records +3000.
            DavResourceLimits.Record(c.Owner.Id, ics.Length - (existing?.RawData.Length ?? 0));
            Changed(c);
        }

        // Deletions run only after every target write has succeeded.
        foreach (var (c, existing) in removed)
        {
            await Store.DeleteDavItemAsync(c.Collection.Id, existing.HrefName, null, ctx.Ct).ConfigureAwait(false);
            Changed(c);
        }
        return null;
    }

    private async Task<JsonObject> SetPreferencesAsync(Principal user, DavCollectionAccess c, JsonObject obj, CancellationToken ct)
    {
        // An absent key leaves incl null, so the stored value is not touched.
        var incl = obj.ContainsKey("includeInAvailability") ? JmapJson.Str(obj, "includeInAvailability") : null;
        if (incl is not (null or "all" or "attending" or "none"))
            return JmapJson.SetError("invalidProperties", "includeInAvailability must be all, attending or none.",
                new JsonArray("includeInAvailability"));
        var tz = obj.ContainsKey("timeZone") ? JmapJson.Str(obj, "timeZone") : null;
        // A time zone name must be at most 64 characters and must resolve on the host system.
        if (tz is not null && (tz.Length > 64 || !TimeZoneInfo.TryFindSystemTimeZoneById(tz, out _)))
            return JmapJson.SetError("invalidProperties", "Unknown time zone.", new JsonArray("timeZone"));
        foreach (var key in new[] { "defaultAlertsWithTime", "defaultAlertsWithoutTime" })
            if (obj.ContainsKey(key) && DefaultAlertsError(obj[key]) is { } error)
                return JmapJson.SetError("invalidProperties", error, new JsonArray(key));

        var saved = await Prefs.UpdateAsync(user.Id, c.Collection.Id, e =>
        {
            // A present key without a usable value falls back to 0 for sortOrder and to true for
            // the flags.
            if (obj.ContainsKey("sortOrder")) e.SortOrder = JmapJson.Long(obj, "sortOrder") ?? 0;
            if (obj.ContainsKey("isSubscribed")) e.IsSubscribed = JmapJson.Bool(obj, "isSubscribed") ?? true;
            if (obj.ContainsKey("isVisible")) e.IsVisible = JmapJson.Bool(obj, "isVisible") ?? true;
            if (incl is not null) e.IncludeInAvailability = incl;
            // Whenever the key is present, tz is stored, so a null tz clears the time zone.
            if (obj.ContainsKey("timeZone")) e.TimeZone = tz;
            // Alerts are stored as serialized JSON object text. A present non-object value stores
            // null.
            if (obj.ContainsKey("defaultAlertsWithTime"))
                e.DefaultAlertsWithTime = obj["defaultAlertsWithTime"] is JsonObject os ? os.ToJsonString() : null;
            if (obj.ContainsKey("defaultAlertsWithoutTime"))
                e.DefaultAlertsWithoutTime = obj["defaultAlertsWithoutTime"] is JsonObject os ? os.ToJsonString() : null;
        }, ct).ConfigureAwait(false);
        // A false result from UpdateAsync is reported as overQuota.
        return saved ? null : JmapJson.SetError("overQuota", "Too many calendar preferences are stored for this account.");
    }
}
