/*
 * Implements JMAP Calendar/set and the CalendarEvent helpers that shape get results, place
 * queryChanges and test query filters. CalendarSetAsync loads the account view once and takes its
 * state. It then runs every create, then every update, then every destroy, changing the same view
 * so that later entries see earlier ones. Each entry succeeds or fails on its own. It ends by
 * reloading the view for the new state. ShapeEvent applies per-request get options to event JSON,
 * and MatchEventFilter evaluates one filter condition against an event or one of its occurrences,
 * caching derived text and recurrence checks through its ref and dictionary parameters.
 */
using System.Text.Json.Nodes;
using Evribex.Core.Domain;
using Evribex.Protocols.Calendar;
using Evribex.Protocols.Jmap;
using Evribex.Server.Services;

namespace Evribex.Server.Jmap;

/// <summary>Calendar/set, and the CalendarEvent/get shaping, query filter and queryChanges the
/// method dispatch calls.</summary>
public sealed partial class JmapCalendarsExtension
{
    // ---- Calendar/set --------------------------------------------------

    private async Task<JsonObject> CalendarSetAsync(JsonObject args, JmapCallContext ctx)
    {
        // The view holds the calendars the caller can see in the requested account, together with
        // its owner and account id.
        var view = await LoadAsync(ctx.User, JmapJson.Str(args, "accountId"), ctx.Ct).ConfigureAwait(false);
        var state = CollectionState(view.Calendars.Select(c => (c.Id, CalendarJson(ctx.User, c))));
        // The state is taken before any change and returned as oldState.
        if (JmapJson.Str(args, "ifInState") is { } ifInState && ifInState != state)
            throw new JmapMethodException("stateMismatch");
        // The limit is checked before any change, so a request over 500 operations, as counted by
        // CountSetOps, changes nothing.
        if (CountSetOps(args) > 500)
            throw new JmapMethodException("requestTooLarge");
        var isOwnAccount = view.Owner.Id == ctx.User.Id;
        var created = new JsonObject();
        var updated = new JsonObject();
        var destroyed = new JsonArray();
        var notCreated = new JsonObject();
        var notUpdated = new JsonObject();
        var notDestroyed = new JsonObject();
        // These are the properties a client may not send on create or change on update.
        string[] serverSet = ["id", "isDefault", "myRights"];

        // A missing or non-object create argument becomes an empty object, so the loop does
        // nothing.
        foreach (var (cid, node) in args["create"] as JsonObject ?? new JsonObject())
        {
            // Calendars are created only in the caller's own account.
            if (!isOwnAccount)
            {
                notCreated[cid] = JmapJson.SetError("forbidden", "Calendars can only be created in your own account.");
                continue;
            }
            if (node is not JsonObject obj || string.IsNullOrWhiteSpace(JmapJson.Str(obj, "name")))
            {
                notCreated[cid] = JmapJson.SetError("invalidProperties", "name is required.", new JsonArray("name"));
                continue;
            }
            // Only the first server-set key found is reported. For example, a create of {"name":
            // "Work", "id": "x"} fails with invalidProperties on id.
            if (serverSet.FirstOrDefault(obj.ContainsKey) is { } p)
            {
                notCreated[cid] = JmapJson.SetError("invalidProperties", p + " is server-set.", new JsonArray(p));
                continue;
            }
            // A new calendar gets a fresh slug, an empty description if none is given, and a
            // default colour when color is absent.
            var collection = new DavCollection
            {
                PrincipalId = ctx.User.Id,
                Kind = DavCollectionKind.Calendar,
                Slug = NewSlug("jmap"),
                DisplayName = JmapJson.Str(obj, "name")!.Trim(),
                Description = JmapJson.Str(obj, "description") ?? "",
                Color = JmapJson.Str(obj, "color") ?? "#2563EB",
            };
            await Store.UpsertDavCollectionAsync(collection, ctx.Ct).ConfigureAwait(false);
            // Read back by slug for the id the store assigned.
            var stored = await Store.GetDavCollectionBySlugAsync(ctx.User.Id, DavCollectionKind.Calendar,
                collection.Slug, ctx.Ct).ConfigureAwait(false) ?? collection;
            // The creator holds every permission, normalised for this share kind.
            var calendar = new DavCollectionAccess(ctx.User, stored,
                SharePermissionEvaluator.Normalize(ShareKind, SharePermissions.All));
            // A rejected preference or share setting removes the new calendar again, so a failed
            // create leaves nothing behind.
            var err = await SetPreferencesAsync(ctx.User, calendar, obj, ctx.Ct).ConfigureAwait(false);
            if (err is null && obj["shareWith"] is JsonObject shareWith)
                err = await ApplyShareWithAsync(ctx.User, calendar, shareWith, FromRights, ctx.Ct).ConfigureAwait(false);
            if (err is not null)
            {
                notCreated[cid] = err;
                await Store.DeleteDavCollectionAsync(stored.Id, ctx.Ct).ConfigureAwait(false);
                // Both the collection and any preferences already written are removed, so the
                // rollback also undoes a SetPreferencesAsync that succeeded before
                // ApplyShareWithAsync failed.
                await Prefs.RemoveCollectionAsync(stored.Id, ctx.Ct).ConfigureAwait(false);
                continue;
            }
            // Later update and destroy entries of this call can name the new calendar.
            view.Calendars.Add(calendar);
            // The creation id is recorded against the new calendar's id, which lets Resolve map
            // references to it in this call's update and destroy entries.
            ctx.RecordCreated(cid, calendar.Id);
            var json = CalendarJson(ctx.User, calendar);
            // The created entry returns the server-set and defaulted values the client did not
            // send. includeInAvailability may be absent from the calendar JSON, so it is copied
            // only if present.
            created[cid] = new JsonObject
            {
                ["id"] = calendar.Id,
                ["isDefault"] = false,
                ["myRights"] = json["myRights"]!.DeepClone(),
                ["sortOrder"] = json["sortOrder"]!.DeepClone(),
                ["isSubscribed"] = json["isSubscribed"]!.DeepClone(),
                ["isVisible"] = json["isVisible"]!.DeepClone(),
                ["includeInAvailability"] = json["includeInAvailability"]?.DeepClone(),
            };
            Changed(calendar);
        }

        foreach (var (key, node) in args["update"] as JsonObject ?? new JsonObject())
        {
            // A key that does not resolve to a visible calendar is reported under its resolved id,
            // not the key as sent.
            var id = Resolve(ctx, key);
            var calendar = view.Calendars.FirstOrDefault(x => x.Id == id);
            if (calendar is null)
            {
                notUpdated[id] = JmapJson.SetError("notFound");
                continue;
            }
            if (node is not JsonObject patch)
            {
                notUpdated[id] = JmapJson.SetError("invalidPatch");
                continue;
            }
            // The patch applies to the JSON the client sees; the store changes follow from the
            // difference.
            var before = CalendarJson(ctx.User, calendar);
            // ApplyPatch returns null and an explanation when the patch cannot be applied. That
            // explanation is passed back as the invalidPatch description.
            var after = JmapJson.ApplyPatch(before, patch, out var patchError);
            if (after is null)
            {
                notUpdated[id] = JmapJson.SetError("invalidPatch", patchError);
                continue;
            }
            // A patch may name a server-set property only if it leaves the value unchanged.
            // Sending "isDefault": true for a non-default calendar is rejected, while resending
            // its current false is accepted.
            if (serverSet.FirstOrDefault(k => !JsonNode.DeepEquals(before[k], after[k])) is { } changedServerSet)
            {
                notUpdated[id] = JmapJson.SetError("invalidProperties", changedServerSet + " is server-set.",
                    new JsonArray(changedServerSet));
                continue;
            }
            // This block runs only when name, description or colour actually differs, so a patch
            // that touches only preferences needs no management right.
            if (!JsonNode.DeepEquals(before["name"], after["name"])
                || !JsonNode.DeepEquals(before["description"], after["description"])
                || !JsonNode.DeepEquals(before["color"], after["color"]))
            {
                // Name, description and colour belong to the calendar itself: owner or manager only.
                if (!calendar.IsOwner(ctx.User) && !calendar.CanManage)
                {
                    notUpdated[id] = JmapJson.SetError("forbidden", "Only the owner may change the calendar.");
                    continue;
                }
                var name = JmapJson.Str(after, "name") ?? "";
                if (name.Trim().Length == 0)
                {
                    notUpdated[id] = JmapJson.SetError("invalidProperties", "name must not be empty.", new JsonArray("name"));
                    continue;
                }
                // The record is copied with "with" and upserted. A removed description becomes an
                // empty string, but a removed colour keeps the stored colour.
                await Store.UpsertDavCollectionAsync(calendar.Collection with
                {
                    DisplayName = name.Trim(),
                    Description = JmapJson.Str(after, "description") ?? "",
                    Color = JmapJson.Str(after, "color") ?? calendar.Collection.Color,
                }, ctx.Ct).ConfigureAwait(false);
            }
            // Sharing is applied only when shareWith changed. A shareWith that the patch removed
            // reaches ApplyShareWithAsync as null.
            if (!JsonNode.DeepEquals(before["shareWith"], after["shareWith"])
                && await ApplyShareWithAsync(ctx.User, calendar, after["shareWith"] as JsonObject, FromRights, ctx.Ct)
                    .ConfigureAwait(false) is { } shareError)
            {
                notUpdated[id] = shareError;
                continue;
            }
            // The personal settings are written from the keys the patch touched.
            var prefs = new JsonObject();
            // A key the patch removed is written as null, and keys the patch left equal are not
            // written at all.
            foreach (var k in new[] { "sortOrder", "isSubscribed", "isVisible", "includeInAvailability",
                         "timeZone", "defaultAlertsWithTime", "defaultAlertsWithoutTime" })
                if (!JsonNode.DeepEquals(before[k], after[k]))
                    prefs[k] = after[k]?.DeepClone();
            if (prefs.Count > 0 && await SetPreferencesAsync(ctx.User, calendar, prefs, ctx.Ct).ConfigureAwait(false) is { } prefError)
            {
                notUpdated[id] = prefError;
                continue;
            }
            // A null value in updated means the server changed no properties beyond those the
            // patch set.
            updated[id] = null;
            Changed(calendar);
        }

        // Without onDestroyRemoveEvents set to true, only calendars that hold no items can be
        // destroyed.
        var removeEvents = JmapJson.Bool(args, "onDestroyRemoveEvents") ?? false;
        foreach (var node in args["destroy"] as JsonArray ?? new JsonArray())
        {
            // A null destroy entry is looked up as an empty id and ends in notFound.
            var id = Resolve(ctx, node?.GetValue<string>() ?? "");
            var calendar = view.Calendars.FirstOrDefault(x => x.Id == id);
            if (calendar is null)
            {
                notDestroyed[id] = JmapJson.SetError("notFound");
                continue;
            }
            // Only the owner may destroy, and the default calendar never can be.
            if (!calendar.IsOwner(ctx.User) || calendar.Collection.Slug == "default")
            {
                notDestroyed[id] = JmapJson.SetError("forbidden", "This calendar cannot be destroyed.");
                continue;
            }
            // The item list is fetched only to decide whether the calendar is empty.
            var items = await Store.ListDavItemsAsync(calendar.Collection.Id, false, ctx.Ct).ConfigureAwait(false);
            if (items.Count > 0 && !removeEvents)
            {
                notDestroyed[id] = JmapJson.SetError("calendarHasEvent");
                continue;
            }
            await Store.DeleteDavCollectionAsync(calendar.Collection.Id, ctx.Ct).ConfigureAwait(false);
            // Grants are matched to the calendar by slug, ignoring case, and they are removed
            // after the collection itself is deleted.
            foreach (var grant in Sharing.ListGrantsByOwner(ctx.User.Id, ShareKind)
                         .Where(g => string.Equals(g.ResourceId, calendar.Collection.Slug, StringComparison.OrdinalIgnoreCase)))
                await Sharing.RemoveGrantAsync(grant.Id, ctx.User, ctx.Ct).ConfigureAwait(false);
            await Prefs.RemoveCollectionAsync(calendar.Collection.Id, ctx.Ct).ConfigureAwait(false);
            // Removing the calendar from the view means a repeated id later in the same destroy
            // list gets notFound.
            view.Calendars.Remove(calendar);
            destroyed.Add(id);
            Changed(calendar);
        }

        // The view is reloaded so that newState reflects what the store now holds. The earlier
        // state is reported as oldState.
        var reloaded = await LoadAsync(ctx.User, view.AccountId, ctx.Ct).ConfigureAwait(false);
        return SetResponse(view.AccountId, state,
            CollectionState(reloaded.Calendars.Select(c => (c.Id, CalendarJson(ctx.User, c)))),
            created, updated, destroyed, notCreated, notUpdated, notDestroyed);
    }

    // ---- CalendarEvent/get and /query helpers ---------------------------

    /// <summary>An id of the get request as it is looked up: ids pass unchanged; a non-string
    /// entry becomes an id that matches nothing and is reported in notFound.</summary>
    private static JsonNode? ResolveEventId(View view, JsonNode? node)
        => node is JsonValue v && v.TryGetValue<string>(out var id) ? id : "";

    /// <summary>An instance id that is not in the event list: the occurrence JSON shaped like
    /// the listed events, or null when no such occurrence exists.</summary>
    private static JsonObject? OccurrenceJson(View view, Principal user, string id,
        Func<JsonObject, DavJmapObject, JsonObject> shape)
    {
        // An id that is not a valid instance id, or whose base event is not in the view, gives
        // null. It is then reported like any unknown id.
        if (!TryParseInstanceId(id, out var baseId, out _) || !view.Events.TryGetValue(baseId, out var obj))
            return null;
        return InstanceJson(view, user, id) is { } js ? shape(js, obj) : null;
    }

    /// <summary>Applies the CalendarEvent/get options: the UTC mirrors, the
    /// recurrenceOverridesAfter/Before window and reduceParticipants.</summary>
    private static JsonObject ShapeEvent(JsonObject json, DavJmapObject obj, bool wantUtc, bool filterOverrides,
        DateTimeOffset overridesAfter, DateTimeOffset overridesBefore, bool reduce, HashSet<string> me)
    {
        if (wantUtc)
            json = WithUtc(json);
        if (filterOverrides && json["recurrenceOverrides"] is JsonObject overrides)
        {
            // The raw data is parsed only to turn override keys into UTC instants. If it cannot be
            // parsed, every override is kept.
            var cal = CalendarObject.Parse(obj.Primary.RawData);
            var kept = new JsonObject();
            foreach (var (key, value) in overrides)
            {
                var at = cal is null ? null : JsCalendarMapper.KeyToUtc(cal, key);
                // A key that cannot be placed in time is kept rather than silently dropped.
                var inWindow = at is not { } t
                    || ((overridesAfter == default || t >= overridesAfter)
                        && (overridesBefore == default || t < overridesBefore));
                if (inWindow)
                    kept[key] = value?.DeepClone();
            }
            json["recurrenceOverrides"] = kept;
        }
        if (reduce && json["participants"] is JsonObject participants)
        {
            // Only owners and the participants that are the user stay.
            var kept = new JsonObject();
            foreach (var (key, value) in participants)
            {
                // Participant entries that are not objects are dropped when reduceParticipants is
                // set.
                if (value is not JsonObject p)
                    continue;
                var isOwner = p["roles"] is JsonObject roles && JmapJson.Bool(roles, "owner") == true;
                // Addresses are lowercased before the lookup, so a participant is kept only if the
                // me set holds its address in lowercase.
                if (isOwner || me.Contains(JsCalendarMapper.AddressOf(p).ToLowerInvariant()))
                    kept[key] = p.DeepClone();
            }
            json["participants"] = kept;
        }
        return json;
    }

    /// <summary>The changes queryChanges places: created and updated events are re-placed at their
    /// current index (StandardQueryChanges also lists them as removed), destroyed ones removed.
    /// Expanded queries list instance ids, which the change log does not track, so they cannot
    /// be calculated.</summary>
    private static (IReadOnlyCollection<string> Created, IReadOnlyCollection<string> Destroyed)? QueryChangesFor(
        string since, IReadOnlyList<string>? ids,
        (List<string> Created, List<string> Updated, List<string> Destroyed)? changes, bool expand)
    {
        // Null means the changes cannot be calculated. This happens both for expanded queries and
        // when there is no change log for the given since state.
        if (expand || changes is not { } c)
            return null;
        // Created and updated ids are returned together as the set to re-place, and destroyed ids
        // are returned as the set to remove.
        return ([.. c.Created, .. c.Updated], c.Destroyed);
    }

    /// <summary>One filter condition against an event (or one of its occurrences).</summary>
    private bool MatchEventFilter(JsonObject row, DavJmapObject o, CalendarObject cal, JsonObject js,
        ref string? locationsText, ref string? participantsText, ref string? virtualText,
        Dictionary<(bool, DateTimeOffset), bool> boundCache)
        => MatchEventFilter(row, o, cal, js, null, ref locationsText, ref participantsText, ref virtualText, boundCache);

    /// <summary>
    /// The occurrence, when given, supplies the times in place of the master's. The ref strings are
    /// built at most once and kept in the caller's variables, so later conditions checked with the
    /// same references reuse them.
    /// </summary>
    private bool MatchEventFilter(JsonObject row, DavJmapObject o, CalendarObject cal, JsonObject js,
        EventOccurrence? occurrence, ref string? locationsText, ref string? participantsText, ref string? virtualText,
        Dictionary<(bool, DateTimeOffset), bool> boundCache)
    {
        if (row["inCalendars"] is JsonArray inCalendars)
        {
            var ids = inCalendars.Select(n => n?.GetValue<string>()).ToHashSet(StringComparer.Ordinal);
            // An event matches if any of its copies lies in one of the listed calendars. Null
            // entries in inCalendars never match an id.
            if (!o.Copies.Any(c => ids.Contains(c.Access.Id)))
                return false;
        }
        // Time bounds: after = ends after, before = starts before (UTC).
        DateTimeOffset? start, end;
        if (occurrence is not null)
        {
            start = occurrence.StartUtc;
            end = occurrence.EndUtc;
        }
        else
        {
            // A calendar with no master leaves both times null, so any after or before condition
            // then fails for it.
            var times = cal.Master is null ? null : cal.GetTimes(cal.Master);
            start = times?.Start;
            end = times?.End;
        }
        if (JmapJson.TryParseUtc(JmapJson.Str(row, "after"), out var after))
        {
            // A recurring event without expansion matches when any occurrence ends after the bound.
            var hit = occurrence is null && cal.Master?.Get("RRULE") is not null
                ? Bounded(boundCache, true, after, () => cal.Expand(after, DateTimeOffset.MaxValue.AddDays(-1), 1).Count > 0)
                : end is { } e && e > after;
            if (!hit)
                return false;
        }
        if (JmapJson.TryParseUtc(JmapJson.Str(row, "before"), out var before))
        {
            // The before bound is strict: an event starting exactly at the bound does not match,
            // and one with no start never does.
            if (start is not { } s || s >= before)
                return false;
        }
        if (JmapJson.Str(row, "uid") is { } uid && !string.Equals(uid, o.Uid, StringComparison.Ordinal))
            return false;
        var title = JmapJson.Str(js, "title") ?? "";
        var description = JmapJson.Str(js, "description") ?? "";
        locationsText ??= string.Join("\n", (js["locations"] as JsonObject ?? new JsonObject())
            .Select(kv => kv.Value is JsonObject l ? JmapJson.Str(l, "name") + " " + JmapJson.Str(l, "description") : ""));
        virtualText ??= string.Join("\n", (js["virtualLocations"] as JsonObject ?? new JsonObject())
            .Select(kv => kv.Value is JsonObject l ? JmapJson.Str(l, "name") + " " + JmapJson.Str(l, "uri") : ""));
        participantsText ??= string.Join("\n", (js["participants"] as JsonObject ?? new JsonObject())
            .Select(kv => kv.Value is JsonObject p ? JmapJson.Str(p, "name") + " " + JsCalendarMapper.AddressOf(p) : ""));
        // All text conditions are case-insensitive substring checks on the assembled text.
        static bool Has(string hay, string needle) => hay.Contains(needle, StringComparison.OrdinalIgnoreCase);
        if (JmapJson.Str(row, "title") is { } t && !Has(title, t))
            return false;
        if (JmapJson.Str(row, "description") is { } d && !Has(description, d))
            return false;
        // The location condition matches either physical locations (name and description) or
        // virtual ones (name and uri).
        if (JmapJson.Str(row, "location") is { } l && !Has(locationsText, l) && !Has(virtualText, l))
            return false;
        // Free text must appear in at least one of title, description, locations, virtual
        // locations or participants.
        if (JmapJson.Str(row, "text") is { } text
            && !Has(title, text) && !Has(description, text) && !Has(locationsText, text)
            && !Has(virtualText, text) && !Has(participantsText, text))
            return false;
        var participants = (js["participants"] as JsonObject ?? new JsonObject())
            .Select(kv => kv.Value).OfType<JsonObject>().ToList();
        if (JmapJson.Str(row, "owner") is { } owner
            && !participants.Any(p => p["roles"] is JsonObject r && JmapJson.Bool(r, "owner") == true
                && Has(JmapJson.Str(p, "name") + " " + JsCalendarMapper.AddressOf(p), owner)))
            return false;
        // The attendee condition checks every participant, including owners, against name plus
        // address.
        if (JmapJson.Str(row, "attendee") is { } attendee
            && !participants.Any(p => Has(JmapJson.Str(p, "name") + " " + JsCalendarMapper.AddressOf(p), attendee)))
            return false;
        // A participant with no participationStatus counts as needs-action. The condition matches
        // if any participant has the requested status.
        if (JmapJson.Str(row, "participationStatus") is { } status
            && !participants.Any(p => string.Equals(JmapJson.Str(p, "participationStatus") ?? "needs-action", status, StringComparison.OrdinalIgnoreCase)))
            return false;
        return true;

        // Bounded caches results under an (isAfter, instant) key. Only the after check uses it,
        // with isAfter set to true.
        static bool Bounded(Dictionary<(bool, DateTimeOffset), bool> cache, bool isAfter, DateTimeOffset at, Func<bool> compute)
        {
            if (!cache.TryGetValue((isAfter, at), out var hit))
                cache[(isAfter, at)] = hit = compute();
            return hit;
        }
    }
}
